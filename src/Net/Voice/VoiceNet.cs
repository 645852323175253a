using System.Collections.Generic;
using UnityEngine;
using Net.Chat;
using Core;
using Net.Replication;
using Net.Session;
using Net.Wire;

namespace Net.Voice
{
    // Talk. Off until <see cref="OnLive"/> hooks the channel, and off again at once when the link ends.
    //
    // Who hears whom is the server's verdict: it knows where each player stands, so it passes a frame
    // only to those in earshot. Earshot scales with how loud the speaker is trying to be.
    public static class VoiceNet
    {
        // Headroom on the earshot, for a listener's copy of a body lagging behind the server's.
        private const float Slack = 1.1f;

        // How often one speaker's talk makes a noise in the world, in seconds.
        private const float NoiseEvery = 0.5f;

        /// <summary>
        /// The 32 spare bytes hold the header. The relay's is the longest at 19 bytes: kind 1, peer
        /// 8, body 4, effort 1, gain 1, seq 2 and length 2, ahead of at most MaxBytes of voice.
        /// </summary>
        private static readonly BitWriter Out = new(VoiceWire.MaxBytes + 32);
        /// <summary>
        /// Shared by both receive handlers. A frame is read in and handed on before the next
        /// message arrives, and ReadUp refuses any length over MaxBytes, so this buffer is never
        /// overrun.
        /// </summary>
        private static readonly byte[] In = new byte[VoiceWire.MaxBytes];

        // The last sequence we passed on, per speaker, so a reordered frame is not read as live.
        private static readonly Dictionary<ulong, ushort> LastSeq = new();
        /// <summary>
        /// The Time.time of each speaker's last world noise, which throttles Player.Noise.Make to
        /// once every NoiseEvery seconds.
        /// </summary>
        private static readonly Dictionary<ulong, float> LastNoise = new();

        // One player object's worth of eardrums each, so two speakers overlapping are both heard rather
        // than the later one cutting the earlier off.
        private static readonly Dictionary<ulong, Audio.VoiceSpeaker> Speakers = new();
        /// <summary>
        /// Mutes by connection. Drop clears them when the link ends; the Steam-id list in
        /// MutedSteam is the one that outlives it.
        /// </summary>
        private static readonly HashSet<ulong> MutedPeers = new();

        // Server-side only, reused so deciding who hears a frame does not allocate.
        private static readonly System.Collections.Generic.List<PlayerSlot> Near = new(16);

        /// <summary>True while a link is up and the voice handler is registered.</summary>
        public static bool Live { get; private set; }

        /// <summary>True while our own voice is being sent on.</summary>
        public static bool Speaking { get; internal set; }

        /// <summary>The voice volume slider, kept as a preference.</summary>
        public static float Volume
        {
            // Clamped on read as well as write, so a stored value outside 0 to 1 is still read
            // back inside it. It defaults to full volume.
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(VolumePref, 1f));
            set
            {
                PlayerPrefs.SetFloat(VolumePref, Mathf.Clamp01(value));
            }
        }

        /// <summary>How loud the player is trying to be.</summary>
        public static Effort Effort
        {
            // The stored int is clamped before the cast, so a stray value still gives Whisper,
            // Talk or Shout. Talk is the default.
            get => (Effort)Mathf.Clamp(PlayerPrefs.GetInt(EffortPref, (int)Effort.Talk), 0, 2);
            set => PlayerPrefs.SetInt(EffortPref, (int)value);
        }

        /// <summary>A live mic test: capture and echo, with no network on the other end.</summary>
        /// <remarks>
        /// Nothing is sent to or heard from anyone. What you hear is your own voice, played through the
        /// speakers.
        /// </remarks>
        public static bool Testing
        {
            get => _testing;
            set
            {
                // A test asked for before Steam is ready stays off, and the getter reads false.
                // When a test ends during a live link, the microphone object is kept, because the
                // link's capture uses it.
                _testing = value && Core.Steam.Ready;

                // Open the microphone to hear yourself at once.
                if (_testing && _pump == null)
                    MakePump();
                else if (!_testing && !Live && _pump != null)
                    DropPump();

                // Ending the test also cuts off any echo still playing.
                if (!_testing && _self != null)
                    _self.Silence();
            }
        }
        private static bool _testing;
        private static Audio.VoiceSpeaker _self;

        /// <summary>Plays a take of our own voice back through the local speakers.</summary>
        internal static void HearSelf(byte[] take, int count)
        {
            if (_self == null)
            {
                // Made on first use and kept across scene loads. ResetStatics forgets it, and Drop
                // does not touch it.
                _self = new GameObject("Voice test").AddComponent<Audio.VoiceSpeaker>();
                Object.DontDestroyOnLoad(_self.gameObject);
            }
            _self.HearSelf(take, count);
        }

        /// <summary>Whether other players' voices are heard.</summary>
        /// <remarks>
        /// Governs what is heard, not what is said: your own voice still goes out.
        /// </remarks>
        public static bool HearOthers
        {
            // Defaults to on: others are heard until this is turned off.
            get => PlayerPrefs.GetInt(HearPref, 1) != 0;
            set
            {
                PlayerPrefs.SetInt(HearPref, value ? 1 : 0);

                // Off means silence now, not when the clip happens to end.
                if (!value)
                {
                    // This silences only the speakers that exist now. New frames never reach a
                    // speaker while this is off, because Heard checks it.
                    foreach (var s in Speakers.Values)
                        if (s != null) s.Silence();
                }
            }
        }

        // ----- Lifecycle ------------------------------------------------------

        // Every static above is reset here, for play sessions that skip the domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Live = false;
            Speaking = false;
            MicLevel = 0f;
            _testing = false;
            _self = null;
            _hub = null;
            _pump = null;
            LastSeq.Clear();
            LastNoise.Clear();
            Speakers.Clear();
            MutedPeers.Clear();
            // Set to null rather than cleared, so the next read loads the lists again from prefs.
            _mutedSteam = null;
            _levels = null;
        }

        /// <summary>
        /// BeforeSceneLoad runs after SubsystemRegistration, so the handlers are hooked onto
        /// statics that are already reset.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Unsubscribed before it is subscribed, so hooking twice does not double the handlers.
            NetSession.Live -= OnLive;
            NetSession.Live += OnLive;
            NetSession.Ended -= OnEnded;
            NetSession.Ended += OnEnded;
        }

        // The microphone mode setting.
        public static Mic MicMode
        {
            // Defaults to Off, so the microphone carries nothing until a mode is chosen.
            get => (Mic)Mathf.Clamp(PlayerPrefs.GetInt(MicPref, (int)Mic.Off), 0, (int)Mic.Open);
            set => PlayerPrefs.SetInt(MicPref, (int)value);
        }
        public enum Mic : byte { Off = 0, PushToTalk = 1, Open = 2 }

        // Gain applied to the microphone, 0 to 2.
        public static float MicGain
        {
            get => Mathf.Clamp(PlayerPrefs.GetFloat(MicGainPref, 1f), 0f, 2f);
            set => PlayerPrefs.SetFloat(MicGainPref, Mathf.Clamp(value, 0f, 2f));
        }

        // The microphone's level, so the settings can show it while you set it.
        public static float MicLevel { get; internal set; }

        /// <summary>Your own microphone, switched off.</summary>
        public static bool SelfMuted
        {
            get => PlayerPrefs.GetInt(SelfMutedPref, 0) != 0;
            set => PlayerPrefs.SetInt(SelfMutedPref, value ? 1 : 0);
        }

        public static float Gate
        {
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(GatePref, 0f));
            set => PlayerPrefs.SetFloat(GatePref, Mathf.Clamp01(value));
        }
        public static bool ShowNames
        {
            get => PlayerPrefs.GetInt(NamesPref, 1) != 0;
            set => PlayerPrefs.SetInt(NamesPref, value ? 1 : 0);
        }
        public static float ReleaseDelay
        {
            get => Mathf.Clamp(PlayerPrefs.GetFloat(ReleasePref, 0.25f), 0f, 1f);
            set => PlayerPrefs.SetFloat(ReleasePref, Mathf.Clamp(value, 0f, 1f));
        }

        // ----- Per-player volume ----------------------------------------------

        public static float LevelOf(ulong peer)
        {
            var steam = SteamOf(peer);
            // A peer with no known Steam id always plays at 1, unchanged.
            return steam != 0 && Levels.TryGetValue(steam, out var l) ? l : 1f;
        }

        // Keyed by Steam id, as mutes are.
        public static void SetLevel(ulong peer, float level)
        {
            var steam = SteamOf(peer);
            // A peer missing from the chat roster has no Steam id, so its level is neither stored
            // nor applied.
            if (steam == 0)
                return;

            level = Mathf.Clamp(level, 0f, 2f);
            // Exactly 1 is the default, so it is removed rather than stored, and the pref holds
            // only changed levels.
            if (Mathf.Approximately(level, 1f))
                Levels.Remove(steam);
            else
                Levels[steam] = level;

            // The whole pref is rewritten on every change. Each entry is "id:gain" in the
            // invariant culture, matching the parse in Levels, so a level of 1.257 is stored as
            // "1.26".
            var list = new List<string>(Levels.Count);
            foreach (var kv in Levels)
                list.Add(kv.Key + ":" + kv.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(LevelsPref, string.Join(",", list));
        }

        // Separate from the mute: muting silences who is heard, this shapes how loud. The number is a
        // gain: 1 unchanged, 0 silent, 2 boosted.
        public const string LevelsPref = "Voice.Levels";

        // Held client-side only: the settings belong to the listener and never cross the network.
        private static Dictionary<ulong, float> _levels;
        private static Dictionary<ulong, float> Levels
        {
            get
            {
                // Parsed from the pref once per run, then kept and changed in memory.
                if (_levels != null) return _levels;
                _levels = new();
                foreach (var p in PlayerPrefs.GetString(LevelsPref, "").Split(','))
                {
                    var c = p.IndexOf(':');
                    // A colon at position 0 or no colon at all skips the part, which also covers
                    // the single empty part of an empty pref.
                    if (c <= 0) continue;
                    // Id 0 is skipped because SteamOf uses 0 to mean "unknown".
                    if (ulong.TryParse(p.Substring(0, c), out var s) && s != 0
                        && float.TryParse(p.Substring(c + 1), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var f))
                        _levels[s] = Mathf.Clamp(f, 0f, 2f);
                }
                return _levels;
            }
        }

        // This peer AND the same account under another one. The list is by Steam id so it holds between
        // sessions and because it is that person you mean, not one connection of theirs.
        public static bool Muted(ulong peer)
        {
            // The connection mute is checked first, so it holds even for a peer whose Steam id is
            // not known.
            if (MutedPeers.Contains(peer))
                return true;
            var steam = SteamOf(peer);
            return steam != 0 && MutedSteam.Contains(steam);
        }

        public static void SetMuted(ulong peer, bool muted)
        {
            var steam = SteamOf(peer);
            if (muted)
            {
                // The connection is always muted. The account is muted too when its Steam id is
                // known.
                MutedPeers.Add(peer);
                if (steam != 0) MutedSteam.Add(steam);

                // Speech already playing is cut off now, not when the clip ends.
                if (Speakers.TryGetValue(peer, out var s) && s != null)
                    s.Silence();
            }
            else
            {
                MutedPeers.Remove(peer);
                if (steam != 0) MutedSteam.Remove(steam);
            }
            // Only Steam ids are saved. Connection mutes end with the link.
            PlayerPrefs.SetString(MutedPref, string.Join(",", MutedSteam));
        }
        public const string NamesPref = "Voice.Names";

        public const string MicPref = "Voice.Microphone";
        public const string VolumePref = "Voice.Volume";
        public const string MutedPref = "Voice.Muted";
        public const string HearPref = "Voice.Hear";
        public const string EffortPref = "Voice.Effort";
        public const string MicGainPref = "Voice.MicGain";

        public const string SelfMutedPref = "Voice.SelfMuted";
        public const string GatePref = "Voice.Gate";
        public const string ReleasePref = "Voice.Release";

        public static bool Heard(ulong peer)
        {
            return Speakers.TryGetValue(peer, out var s) && s != null && s.Sounding;
        }

        /// <summary>Who is talking right now and is alive enough to mark.</summary>
        /// <remarks>
        /// Fills a caller's list rather than returning one, so it can be polled every frame without
        /// allocating.
        /// </remarks>
        public static void Talking(List<Audio.VoiceSpeaker> into)
        {
            into.Clear();
            foreach (var s in Speakers.Values)
                if (s != null && s.Sounding && s.Who != null && s.Who.IsAlive)
                    into.Add(s);
        }

        // New peers appear whenever someone joins, so this is read on demand rather than cached: a cached
        // one would be stale the first time another player connected.
        private static ulong SteamOf(ulong peer)
        {
            // 0 stands for "no Steam id known" everywhere in this class.
            return Net.Chat.ChatNet.Inbox.People.TryGet(peer, out Net.Chat.Person p) ? p.SteamId : 0UL;
        }
        private static HashSet<ulong> _mutedSteam;
        private static HashSet<ulong> MutedSteam
        {
            get
            {
                if (_mutedSteam != null) return _mutedSteam;
                _mutedSteam = new();
                // The same list format as the levels, but with bare ids. Parts that are zero or do
                // not parse are skipped.
                foreach (var part in PlayerPrefs.GetString(MutedPref, "").Split(','))
                    if (ulong.TryParse(part, out var id) && id != 0)
                        _mutedSteam.Add(id);
                return _mutedSteam;
            }
        }

        // ----- Link -----------------------------------------------------------

        private static INetHub _hub;
        private static GameObject _pump;

        private static void OnLive(Role role)
        {
            // Drop runs first, so a second Live leaves no handler, speaker or sequence from the
            // previous link.
            Drop();

            _hub = NetHub.Impl;
            if (_hub == null)
                return;

            // 9 is the voice message kind.
            if (_hub.IsServer)
                _hub.Register(9, FromClient);
            else
                _hub.Register(9, FromServer);

            // Live is set even without a local player: a station with no player of its own still
            // relays.
            Live = true;

            // Only a station with a player of its own captures.
            if (!Authority.HasLocalPlayer)
                return;

            // The microphone object may already be open from the mic test, and is then reused.
            if (_pump == null)
                MakePump();
        }

        // The open microphone. Its own object, kept across scene loads.
        private static void MakePump()
        {
            _pump = new GameObject("Voice");
            Object.DontDestroyOnLoad(_pump);
            _pump.AddComponent<VoiceCapture>();
        }

        private static void DropPump()
        {
            if (_pump != null) Object.Destroy(_pump);
            // Unity's Destroy takes effect at the end of the frame. Clearing the field now lets a
            // MakePump in the same frame make a fresh object.
            _pump = null;
        }

        private static void OnEnded(string why)
        {
            Drop();
        }

        private static void Drop()
        {
            _hub?.Register(9, null);
            _hub = null;
            Live = false;
            Speaking = false;
            // Recording stops whoever was speaking.
            Core.Steam.Recording(false);

            // The open microphone exists only for the link that called for it, unless the mic test holds it.
            if (!_testing) DropPump();

            // Speakers are destroyed, not only silenced. Their peers belonged to the ended link,
            // and a new link starts its sequences afresh because LastSeq is cleared.
            foreach (var s in Speakers.Values)
                if (s != null) Object.Destroy(s.gameObject);
            Speakers.Clear();
            LastSeq.Clear();
            LastNoise.Clear();
            MutedPeers.Clear();
        }

        /// <summary>Whether this game's rules permit talking at all.</summary>
        public static bool Allowed => Modes.GameModes.Allows(Modes.Feature.Chat) && !Modes.Brawl.ArenaRules.IsRanked;

        /// <summary>Whether our microphone may carry our speech at this moment.</summary>
        public static bool CanSpeak
        {
            get
            {
                // Each condition ends the check in turn. A player with no body, or a dead body,
                // never speaks.
                if (!Live || !Authority.HasLocalPlayer || !Allowed) return false;
                var me = Roster.Local?.Body;
                return me != null && me.IsAlive;
            }
        }

        // ----- Speaking -------------------------------------------------------

        /// <summary>One frame of our own, for the server to pass on or a listen-server player to the speakers.</summary>
        internal static void Send(Effort effort, float gain, ushort seq, byte[] frames, int count)
        {
            var hub = _hub;
            // An empty frame, or no link, sends nothing.
            if (hub == null || count <= 0) return;

            if (hub.IsServer)
            {
                // The server is also a player: it has the originals already, so it passes its own frame on directly.
                if (Roster.Local is { } me) PassOn(me, effort, gain, seq, frames, count);
                return;
            }

            // Out is shared with PassOn, so it is reset before every write.
            Out.Reset();
            VoiceWire.WriteUp(Out, effort, gain, seq, frames, count);

            // A frame that does not reach the server is lost, and the talk moves on: a queued second of
            // someone's mouth arriving late would be worse than the gap it left.
            hub.SendToServer(Channel.Unreliable, Out);
        }

        // A client's frame, turned into a world position's. The client does not say where it is standing;
        // the roster's body does.
        private static void FromClient(ulong from, ref BitReader r)
        {
            int count = VoiceWire.ReadUp(ref r, out var effort, out var gain, out var seq, In);
            // The speaker is found by the sending connection, not by anything in the frame.
            var who = Roster.ByPeer(from);
            if (who != null && count > 0)
                PassOn(who, effort, gain, seq, In, count);
        }

        private static void PassOn(PlayerSlot who, Effort effort, float gain, ushort seq, byte[] frames, int count)
        {
            var body = who.Body;
            // A frame from a dead or bodiless speaker is neither relayed nor recorded in LastSeq.
            if (body == null || !body.IsAlive || !Allowed) return;

            // A player muted on chat by the server is muted on voice as well.
            var chat = Net.Chat.ChatServer.Current;
            // The chat mute is checked before the sequence is recorded, so a muted speaker's
            // frames leave LastSeq untouched.
            if (chat != null && chat.MutedFor(who, Time.realtimeSinceStartupAsDouble) > 0d) return;

            // A frame reordered into a stale one is dropped rather than played out of turn.
            if (LastSeq.TryGetValue(who.Peer, out var last) && !VoiceWire.Newer(seq, last))
                return;
            // Newer works across the wrap: with last 65535 and seq 0, (short)(0 - 65535) is 1, so
            // the frame counts as newer.
            LastSeq[who.Peer] = seq;

            var at = (Vector2)body.transform.position;
            // At Talk, 14 becomes a reach of 15.4.
            float heard = VoiceWire.RangeOf(effort);

            // The radius is judged on the listener's own copy of this body, which is one replication hop
            // and one interpolation delay behind the truth. The margin is the disagreement that distance
            // can produce.
            float reach = heard * Slack;

            Near.Clear();
            var replication = ReplicationRuntime.Server;
            foreach (var to in Roster.All)
            {
                // Speakers never get their own voice back. A slot with no body is skipped even
                // when it has a spectator view.
                if (to == null || to == who || to.Body == null) continue;

                // Judged on where someone is watching from, not just where their body is standing: a
                // spectator hears what they are watching.
                var watching = replication != null && replication.SpectatorOf(to.Peer, out var from)
                    ? from : (Vector2)to.Body.transform.position;

                // Squared distances are compared, which avoids a square root: 15.4 squared is
                // 237.16.
                if ((watching - at).sqrMagnitude <= reach * reach)
                    Near.Add(to);
            }

            var bodyId = NetEntities.IdOf(body.gameObject).Value;

            // The frame is written once, and the same bytes go to every listener in range.
            Out.Reset();
            VoiceWire.WriteDown(Out, who.Peer, bodyId, effort, gain, seq, frames, count);
            foreach (var to in Near)
            {
                // A listen-server player in range plays the frame directly, with no wire.
                if (to.IsLocal)
                    Heard(who.Peer, body, effort, gain, frames, count);
                else
                    _hub.Send(to.Peer, Channel.Unreliable, Out);
            }

            // The noise this talk makes, at most once every NoiseEvery seconds per speaker.
            float now = Time.time;
            // This uses scaled game time, unlike the realtime clock of the chat mute.
            if (!LastNoise.TryGetValue(who.Peer, out var when) || now - when >= NoiseEvery)
            {
                LastNoise[who.Peer] = now;
                // The noise reaches 0.7 of the hearing range: 9.8 at Talk and 42 at Shout.
                Player.Noise.Make(at, heard * 0.7f, Player.NoiseKind.Voice, body);
            }
        }

        // ----- Listening ------------------------------------------------------

        private static void FromServer(ulong from, ref BitReader r)
        {
            int count = VoiceWire.ReadDown(ref r, out ulong peer, out uint bodyId,
                out var effort, out var gain, out var seq, In);
            // Frames with no voice bytes are ignored.
            if (count <= 0) return;

            if (LastSeq.TryGetValue(peer, out var last) && !VoiceWire.Newer(seq, last))
                return;
            // The sequence is recorded before the body and mute checks in Heard, so a frame that
            // is dropped there still moves it on.
            LastSeq[peer] = seq;

            // The body can be gone by the time the frame lands, a frame in flight when its owner died: then
            // there is a voice with nowhere to come from, and silence is right.
            var anchor = NetEntities.Find(new NetId(bodyId));
            var body = anchor != null ? anchor.GetComponent<Player.Character>() : null;

            Heard(peer, body, effort, gain, In, count);
        }

        private static void Heard(ulong peer, Player.Character body, Effort effort, float gain, byte[] frames, int count)
        {
            // Every drop happens before a speaker object exists, so a muted or unheard peer never
            // gets one. Headless stations play nothing.
            if (body == null || !HearOthers || Muted(peer) || Core.Headless.Active) return;

            // One object per peer, made on first hearing them: with a single shared speaker, two people
            // talking over each other would cut the first off rather than mix with them.
            if (!Speakers.TryGetValue(peer, out var speaker) || speaker == null)
            {
                speaker = new GameObject("Voice " + peer).AddComponent<Audio.VoiceSpeaker>();
                Object.DontDestroyOnLoad(speaker.gameObject);
                Speakers[peer] = speaker;
            }

            // Set on reused speakers as well as new ones.
            speaker.Peer = peer;
            // The listener's level for this player, capped at the wire's gain ceiling.
            var scaled = Mathf.Min(gain * LevelOf(peer), VoiceWire.MaxGain);
            speaker.Hear(body, effort, scaled, frames, count);
        }
    }
}
