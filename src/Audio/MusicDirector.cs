namespace Audio
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Audio;

    /// <summary>
    /// Chooses the music, moment to moment. Out in the world that is tense
    /// enemies in the area; inside a Music Zone it is whatever that place wants.
    /// Land in the middle of a fight and the zone is not what decides - the
    /// fight is, because playing calm music over a sword fight is worse than
    /// playing nothing.
    ///
    /// A track is one file or a Music Cue. Three decks let it crossfade. When a
    /// track wants to play in a situation it is manifestly not for - the sun
    /// has gone down on a song about the sun - it gives up gracefully rather
    /// than holding on over a new mood.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public class MusicDirector : MonoBehaviour
    {
        /// <summary>The mood out in the world when nothing is going on.</summary>
        [Tooltip("The mood out in the world when nothing is going on.")]
        public MusicMood worldMood = MusicMood.Explore;
        /// <summary>The music out in the world.</summary>
        [Tooltip("What plays anywhere without a Music Zone.")]
        [Header("Music")] public MusicSet worldMusic;

        [Range(0f, 1f)] public float volume = 0.6f;
        /// <summary>Where the music runs; empty uses the Music bus.</summary>
        public AudioMixerGroup output;

        /// <summary>Enemies further than this from the player do not change the music.</summary>
        [Tooltip("Enemies further than this from the player do not change the music.")]
        [Header("Danger")] [Min(1f)] public float dangerRange = 20f;
        /// <summary>How long the fight music holds on after the last sign of a fight, so short pauses do not drop it.</summary>
        [Tooltip("Seconds the fight music holds on after the last sign of a fight, so short pauses do not drop it.")]
        [Min(0f)] public float combatLinger = 6f;
        /// <summary>How long the tense music holds on after nothing is searching any more.</summary>
        [Tooltip("Seconds the tense music holds on after nothing is searching any more.")]
        [Min(0f)] public float tenseLinger = 10f;
        /// <summary>Fade the music out when the player dies.</summary>
        [Tooltip("Fade the music out when the player dies.")]
        public bool silentWhenDead = true;

        /// <summary>How long a switch between two places takes.</summary>
        [Tooltip("Seconds for a change of place or mood.")]
        [Header("Transitions")] [Min(0f)] public float crossfade = 4f;
        /// <summary>How quickly the old music gets out of the way when a fight starts.</summary>
        [Tooltip("Seconds the old music takes to get out of the way when a fight starts. Short - a fight cuts in.")]
        [Min(0f)] public float combatCut = 1.2f;
        /// <summary>How long the fight music takes to fade out once the fight is over.</summary>
        [Tooltip("Seconds the fight music takes to fade after the fight is over.")]
        [Min(0f)] public float combatFadeOut = 5f;
        /// <summary>Silence after a fight before the calm music starts again.</summary>
        [Tooltip("Silence after a fight before the calmer music comes back, between these seconds.")]
        public Vector2 silenceAfterCombat = new Vector2(3f, 8f);
        /// <summary>Fade to use out of a track whose time or weather no longer fits.</summary>
        [Tooltip("When the time of day or the weather rules out the track playing, it fades over this long - unless it is nearly over anyway, then it finishes.")]
        [Min(0f)] public float timeChangeFade = 8f;
        /// <summary>Coming back to the same sort of place within this many seconds resumes the old track.</summary>
        [Tooltip("Coming back to calm music within this many seconds picks the old track up where it stopped.")]
        [Min(0f)] public float resumeWithin = 120f;
        /// <summary>How many tracks are remembered so the same one is not picked twice running.</summary>
        [Tooltip("The last this many tracks are not picked again while anything else can play.")]
        [Range(0, 8)] public int noRepeat = 3;
        /// <summary>Silence at the start of a scene before any music.</summary>
        [Tooltip("Silence when the scene starts, before the first track.")]
        [Min(0f)] public float startDelay = 2f;

        public static MusicDirector Instance { get; private set; }

        /// <summary>The mood the world is in right now.</summary>
        public MusicMood Mood { get; private set; }
        /// <summary>What the surroundings are asking for.</summary>
        public MusicMood Danger { get; private set; }
        /// <summary>The music set in effect right now.</summary>
        public MusicSet Set { get; private set; }
        /// <summary>The Music Zone the player is in, or null.</summary>
        public MusicZone Zone { get; private set; }

        /// <summary>True when nothing is allowed to play - a Music Zone is silent, or a scene turned the music off.</summary>
        public bool Silent { get; private set; }
        /// <summary>What is playing right now - a clip or a Music Cue - or null after silence.</summary>
        public UnityEngine.Object Playing => _current == null ? null : _current.Player.Sound;
        /// <summary>How far into the current track it is, in seconds.</summary>
        public float PlayingTime => _current == null ? 0f : (float)_current.Player.Time;
        /// <summary>How long the current track is, in seconds.</summary>
        public float PlayingLength => _current == null ? 0f : (float)_current.Player.Length;
        /// <summary>Seconds of silence left before the next track, or 0 with one playing.</summary>
        public float SilenceLeft => _nextAt > 0f ? Mathf.Max(0f, _nextAt - Now) : 0f;
        /// <summary>True while a scene or an event is choosing the music.</summary>
        public bool IsOverridden => _overrides.Count > 0;

        /// <summary>Fired when the mood changes - Calm to Combat and back.</summary>
        public static event Action<MusicMood> MoodChanged;
        /// <summary>Fired when a new track starts.</summary>
        public static event Action<UnityEngine.Object> TrackChanged;

        /// <summary>
        /// Unscaled time keeps fades, lingers and gaps running while game time is slowed or
        /// stopped.
        /// </summary>
        static float Now => Time.unscaledTime;

        /// <summary>
        /// Cleared at load so a play session started without a domain reload does not keep the
        /// previous instance or its subscribers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; MoodChanged = null; TrackChanged = null; }

        void Awake()
        {
            Instance = this;
            Mood = worldMood;
            // Three decks let a new track fade in while up to two older ones are still fading out.
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject($"Music Deck {i + 1}");
                go.transform.SetParent(transform, false);
                _decks.Add(new Deck { Player = new CuePlayer(go.transform) });
            }
            _stinger = MakeSource("Music Stinger");
        }

        void OnDestroy()
        {
            foreach (var d in _decks) d.Player.Stop();
            if (Instance == this) Instance = null;
        }

        void Start()
        {
            // Headless runs disable the component before anything is scheduled.
            if (Core.Headless.Active) { enabled = false; return; }
            Resolve(out var set, out var mood, out var silent, out var clip, out _);
            Set = set; Mood = mood; Silent = silent; _overrideClip = clip;
            // A _nextFade of -1 means the playlist's own fadeIn is used.
            _nextAt = Now + startDelay;
            _nextFade = -1f;
        }

        AudioSource MakeSource(string label)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            // Non-spatial and given the highest AudioSource priority. ignoreListenerPause keeps it
            // sounding while the listener is paused.
            s.playOnAwake = false; s.loop = false; s.spatialBlend = 0f;
            s.priority = 0; s.volume = 1f;
            s.outputAudioMixerGroup = output != null ? output : AudioMix.Group(AudioBus.Music);
            s.ignoreListenerPause = true;
            return s;
        }

        AudioMixerGroup Output => output != null ? output : AudioMix.Group(AudioBus.Music);

        // ---------- Overrides (scenes, cutscenes, events) ----------------- //

        /// <summary>
        /// Take over the music until Release is called with the same key. A
        /// scene asks for a track of its own; a cutscene silences the world;
        /// a town event wants something bright. Mood demands in the same hold
        /// still apply - a fight interrupts a town theme - unless fixMood is
        /// set, which is for the moment a line wants music and nothing else.
        /// </summary>
        public void Play(object key, MusicSet set = null, UnityEngine.Object clip = null,
                         bool silent = false, bool fixMood = false, MusicMood mood = MusicMood.Explore,
                         int priority = 0, float fade = -1f)
        {
            if (key == null) return;
            // Playing again with a key already held replaces that hold and gives it a fresh Order,
            // so it becomes the newest of its priority.
            _overrides.RemoveAll(o => Equals(o.Key, key));
            _overrides.Add(new Override { Key = key, Set = set, Clip = clip, Silent = silent, HasMood = fixMood, Mood = mood, Priority = priority, Order = ++_order, Fade = fade });
            Tick(true);
        }

        /// <summary>Stop overriding the music - the strongest hold left, or the normal music, takes over.</summary>
        public void Release(object key, float fade = -1f)
        {
            // An unknown key changes nothing, not even the pending release fade.
            if (_overrides.RemoveAll(o => Equals(o.Key, key)) == 0) return;
            // Read once by the next Resolve, and used only if no hold is left.
            _releaseFade = fade;
            Tick(true);
        }

        /// <summary>
        /// Make the music quieter while something else is playing over it - a
        /// line of dialogue. Ducks stack: the quietest holder wins, and each
        /// one releases on its own.
        /// </summary>
        public void Duck(object key, float level)
        {
            if (key != null) _ducks[key] = Mathf.Clamp01(level);
        }

        /// <summary>Let go of a Duck.</summary>
        public void Unduck(object key)
        {
            if (key != null) _ducks.Remove(key);
        }

        /// <summary>
        /// A musical hit - found / survived / the boss down - over the current
        /// music, which dips while it plays.
        /// </summary>
        public void Stinger(AudioClip clip, float stingerVolume = 1f, float duckTo = 0.35f)
        {
            if (clip == null) return;
            // Output is read again for each stinger so a changed output field applies.
            _stinger.outputAudioMixerGroup = Output;
            // Scaled by the master volume only, not by ducking or fades.
            _stinger.PlayOneShot(clip, stingerVolume * volume);
            // The stinger source is its own duck key. A second stinger overwrites the level and
            // moves the release to its own length.
            Duck(_stinger, duckTo);
            _unduckStingerAt = Now + clip.length;
        }

        /// <summary>Move on to whatever the zone wants next, now.</summary>
        public void Skip()
        {
            // The next track is due 0.5 s into the 1.5 s fade, so the two overlap.
            FadeOut(1.5f);
            _nextAt = Now + 0.5f;
            _nextFade = -1f;
        }

        void Update()
        {
            // -1 means no stinger duck is pending.
            if (_unduckStingerAt > 0f && Now >= _unduckStingerAt)
            {
                _unduckStingerAt = -1f;
                Unduck(_stinger);
            }

            if (Now >= _nextTick) Tick(false);

            // A non-positive _nextAt means nothing is scheduled.
            if (_nextAt > 0f && Now >= _nextAt)
            {
                _nextAt = -1f;
                StartNext(_nextFade);
            }

            WatchTrack();
            Mix(Time.unscaledDeltaTime);
        }

        void Tick(bool now)
        {
            // Sensing runs every 0.25 s. Play and Release call Tick directly so their change
            // applies at once.
            _nextTick = Now + 0.25f;
            SenseDanger();
            Resolve(out var set, out var mood, out var silent, out var clip, out var fade);

            // Nothing changes while set, mood, silence and clip are all the same.
            if (set == Set && mood == Mood && silent == Silent && clip == _overrideClip) return;
            Change(set, mood, silent, clip, fade);
        }

        // ---------- What the music should be ------------------------------ //

        void Resolve(out MusicSet set, out MusicMood mood, out bool silent, out UnityEngine.Object clip, out float fade)
        {
            // The highest priority wins. Among equals, the hold added or renewed most recently
            // wins.
            Override hold = null;
            foreach (var o in _overrides)
                if (hold == null || o.Priority > hold.Priority
                    || (o.Priority == hold.Priority && o.Order > hold.Order)) hold = o;

            Zone = FindZone();

            set = hold?.Set != null ? hold.Set : Zone != null && Zone.music != null ? Zone.music : worldMusic;
            clip = hold?.Clip;
            silent = hold != null ? hold.Silent : Zone != null && Zone.silent;
            // -1 means no fade was asked for, and Change then picks one by mood.
            fade = hold != null ? hold.Fade : _releaseFade >= 0f ? _releaseFade : Zone != null ? Zone.crossfade : -1f;
            // Cleared on every Resolve so a release fade never carries into a later change.
            _releaseFade = -1f;

            // What the place is like, left alone.
            MusicMood rest = Zone != null ? Zone.restMood : worldMood;
            // And what whatever is going on around here wants, which is allowed
            // to put combat over a place that would otherwise be quiet.
            mood = hold != null && hold.HasMood ? hold.Mood : (Danger > rest ? Danger : rest);

            // Death silences only the normal music; a held override keeps playing.
            if (silentWhenDead && _player != null && !_player.IsAlive && hold == null) silent = true;

            // With no set, or nothing in it that fits right now, there is
            // silence rather than the music of the last place.
            if (silent || clip != null) return;
            if (set == null) { silent = true; return; }

            // If Combat is wanted but only a tense track is allowed, mood becomes Tense. With
            // nothing allowed at any step, the place is silent and mood stays as wanted.
            mood = set.Resolve(mood, MusicSet.Now(), MusicSet.Raining(), out bool any);
            if (!any) silent = true;
        }

        MusicZone FindZone()
        {
            if (_player == null) return null;
            Vector2 p = _player.transform.position;
            MusicZone best = null;
            foreach (var z in MusicZone.All)
            {
                // Among zones holding the player, the highest priority wins, and on a tie the one
                // entered most recently.
                if (!z.Check(p)) continue;
                if (best == null || z.priority > best.priority
                    || (z.priority == best.priority && z.EnteredAt > best.EnteredAt)) best = z;
            }
            return best;
        }

        void SenseDanger()
        {
            // The player is looked up again whenever it is missing or disabled.
            if (_player == null || !_player.isActiveAndEnabled) _player = FindPlayer();
            // A missing or dead player sets Calm straight away, and the linger timestamps are left
            // as they were.
            if (_player == null || !_player.IsAlive) { Danger = MusicMood.Calm; return; }

            Vector2 at = _player.transform.position;
            // Distances are compared squared to skip a square root, so 20 becomes 400.
            float range = dangerRange * dangerRange;
            bool fighting = false, aware = false;

            var all = Player.Character.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (!(all[i] is Player.NpcBrain brain) || brain == _player || !brain.IsAlive) continue;
                if (((Vector2)brain.transform.position - at).sqrMagnitude > range) continue;
                switch (brain.Current)
                {
                    case Player.NpcBrain.State.SeekWeapon:
                    case Player.NpcBrain.State.Chase:
                    case Player.NpcBrain.State.Circle:
                    case Player.NpcBrain.State.Attack:
                    case Player.NpcBrain.State.BackOff:
                        // Only an enemy aiming at the player counts as a fight. One chasing
                        // someone else makes the music tense.
                        if (brain.Target == _player) fighting = true; else if (brain.Target != null) aware = true;
                        break;
                    case Player.NpcBrain.State.Startled:
                    case Player.NpcBrain.State.Investigate:
                        aware = true;
                        break;
                }
            }

            if (fighting) _lastCombat = Now;
            if (aware || fighting) _lastTense = Now;

            // Every fight sign also refreshes _lastTense. With the defaults, a last fight sign at
            // t = 10 keeps Combat until 16 and Tense until 20, then Calm.
            Danger = Now - _lastCombat < combatLinger ? MusicMood.Combat
                   : Now - _lastTense < tenseLinger ? MusicMood.Tense
                   : MusicMood.Calm;
        }

        static Player.Character FindPlayer()
        {
            var all = Player.Character.All;
            for (int i = 0; i < all.Count; i++) if (Player.PlayerMovement.Mine(all[i])) return all[i];
            return null;
        }

        // ---------- Changing ---------------------------------------------- //

        void Change(MusicSet set, MusicMood mood, bool silent, UnityEngine.Object clip, float fade)
        {
            MusicMood was = Mood;
            bool wasSilent = Silent;
            // True when the music moves into Combat from another mood or from silence. It selects
            // combatCut for the fade out, and the combat playlist's own fadeIn brings the fight
            // music in.
            bool ended = mood == MusicMood.Combat && (was != MusicMood.Combat || wasSilent);
            // True when leaving Combat while music was audible. This path fades with combatFadeOut
            // and leaves a gap instead of starting a track at once.
            bool cooled = was == MusicMood.Combat && mood != MusicMood.Combat && !wasSilent;

            Set = set;
            Mood = mood;
            Silent = silent;
            _overrideClip = clip;
            if (mood != was) MoodChanged?.Invoke(mood);

            // Already playing music that fits this place and mood - leave it be.
            if (!silent && clip == null && _current != null && _current.Target > 0f
                && _current.Mood == mood && set != null && set.For(mood).Find(_current.Player.Sound) != null)
            {
                // The deck takes the new set so a later resume point is stored under the set now
                // in effect.
                _current.Set = set;
                _nextAt = -1f;
                return;
            }

            // An explicit fade always wins. Leaving a fight with the defaults gives a 5 s fade, so
            // the next track is due 5 × 0.6 = 3 s plus 3–8 s of silence, 6–11 s later.
            float fadeOut = fade >= 0f ? fade : ended ? combatCut : cooled ? combatFadeOut : crossfade;
            FadeOut(fadeOut);

            if (silent) { _nextAt = -1f; return; }

            if (clip != null)
            {
                // A scripted moment is not improvised - it starts now.
                Begin(null, clip, 1f, 0f, mood, set, fade >= 0f ? fade : crossfade, true);
                _nextAt = -1f;
            }
            else if (cooled)
            {
                // A fight does not end into the next track. Silence, then
                // something quiet - the contrast is the point.
                _nextAt = Now + fadeOut * 0.6f + UnityEngine.Random.Range(silenceAfterCombat.x,
                            Mathf.Max(silenceAfterCombat.x, silenceAfterCombat.y));
                _nextFade = -1f;
            }
            else
            {
                _nextAt = -1f;
                // Entering combat passes -1 so the combat playlist's own fadeIn is used instead of
                // crossfade.
                StartNext(ended ? -1f : fade >= 0f ? fade : crossfade);
            }
        }

        // ---------- Playing ----------------------------------------------- //

        void StartNext(float fadeIn)
        {
            if (Silent) return;

            if (_overrideClip != null)
            {
                Begin(null, _overrideClip, 1f, 0f, Mood, Set, fadeIn >= 0f ? fadeIn : crossfade, true);
                return;
            }
            if (Set == null) return;

            var playlist = Set.For(Mood);
            MusicTime now = MusicSet.Now();
            bool raining = MusicSet.Raining();
            float fade = fadeIn >= 0f ? fadeIn : playlist.fadeIn;

            // The place was left and comes back shortly: pick up the old track.
            if (Mood <= MusicMood.Explore && _resume.TryGetValue(new ValueTuple<MusicSet, MusicMood>(Set, Mood), out var r) && Now - r.At <= resumeWithin)
            {
                // The resume point is used up here even if it proves unusable, so a stale one is
                // never tried twice.
                _resume.Remove(new ValueTuple<MusicSet, MusicMood>(Set, Mood));
                var prev = playlist.Find(r.Sound);
                // Resuming needs more than 10 s left. A 180 s track stopped at 175 s gets a fresh
                // pick instead.
                if (prev != null && prev.Allowed(now, raining) && r.Time < r.Length - 10f)
                {
                    // A resumed track starts mid-way, so it fades in over at least 2 s. The saved
                    // seed is passed back with it.
                    Begin(prev, prev.Sound, prev.volume * playlist.volume, r.Time, Mood, Set, Mathf.Max(fade, 2f), false, r.Seed);
                    return;
                }
            }

            var track = Pick(playlist, now, raining);
            if (track != null)
                Begin(track, track.Sound, track.volume * playlist.volume, track.startAt, Mood, Set, fade, false);
        }

        readonly List<MusicTrack> _candidates = new List<MusicTrack>();

        MusicTrack Pick(MusicPlaylist playlist, MusicTime now, bool raining)
        {
            _candidates.Clear();
            UnityEngine.Object prev = _recent.Count > 0 ? _recent[_recent.Count - 1] : null;
            // First pass: anything allowed now that is not in the recent list.
            foreach (var t in playlist.tracks)
                if (t != null && t.Allowed(now, raining) && !_recent.Contains(t.Sound)) _candidates.Add(t);
            // Everything is fresh and nothing else is allowed: only then the last one.
            if (_candidates.Count == 0)
                foreach (var t in playlist.tracks) if (t != null && t.Allowed(now, raining) && t.Sound != prev) _candidates.Add(t);
            // Last resort: the track just played, so a single-track playlist still repeats.
            if (_candidates.Count == 0)
                foreach (var t in playlist.tracks) if (t != null && t.Allowed(now, raining)) _candidates.Add(t);
            // Null when nothing in the playlist is allowed right now, and then StartNext starts
            // nothing.
            return _candidates.Count > 0 ? _candidates[UnityEngine.Random.Range(0, _candidates.Count)] : null;
        }

        void Begin(MusicTrack track, UnityEngine.Object sound, float level, float from, MusicMood mood, MusicSet set, float fadeIn, bool loop, int seed = 0)
        {
            if (sound == null) return;
            var deck = FreeDeck();
            deck.Player.Output = Output;
            // A cue under tense or fighting music loops until the mood changes.
            bool wantLoop = loop || (sound is MusicCue && mood >= MusicMood.Tense);
            // Scripted clips always arrive with loop set and repeat. A negative start is clamped
            // to 0.
            deck.Player.Play(sound, Mathf.Max(0f, from), wantLoop, seed);
            // Track, playlist and set volumes multiply, each up to 1.5: 0.8 × 1 × 1.2 = 0.96. The
            // master volume, ducking and fade are applied later in Mix.
            deck.Level = level * (set != null ? set.volume : 1f);
            deck.Mood = mood;
            deck.Set = set;
            // A fade of zero or less starts the deck at full gain and marks the speed infinite,
            // which Mix treats as a cut.
            deck.Gain = fadeIn <= 0f ? 1f : 0f;
            deck.Target = 1f;
            deck.Speed = fadeIn <= 0f ? float.PositiveInfinity : 1f / fadeIn;
            deck.Started = true;
            _current = deck;

            // Moving the sound to the end keeps the list oldest first. The cap is at least 1, so
            // even with noRepeat at 0 the last sound is kept out of the first pick pass.
            _recent.Remove(sound);
            _recent.Add(sound);
            while (_recent.Count > Mathf.Max(1, noRepeat)) _recent.RemoveAt(0);

            TrackChanged?.Invoke(sound);
        }

        Deck FreeDeck()
        {
            // A stopped deck is taken first. Otherwise the quietest is stolen, and on a tie the
            // first in order.
            foreach (var d in _decks) if (!d.Started) return d;
            // Quietest first, so the one being crossfaded out is the one taken.
            Deck quiet = _decks[0];
            foreach (var d in _decks) if (d.Gain < quiet.Gain) quiet = d;
            Stop(quiet);
            return quiet;
        }

        void FadeOut(float seconds)
        {
            if (_current == null) return;
            // Remember must run while _current still points at this deck. Clearing _current
            // afterwards stops WatchTrack from acting on a sound that is leaving.
            Remember(_current);
            _current.Target = 0f;
            _current.Speed = seconds <= 0f ? float.PositiveInfinity : 1f / seconds;
            _current = null;
        }

        void Remember(Deck deck)
        {
            var p = deck.Player;
            // Only calm and explore tracks with a set are remembered, and never an endless one.
            if (deck.Set == null || deck.Mood > MusicMood.Explore || p.Sound == null || p.Endless) return;
            // Too little played to be worth resuming.
            if (p.Time < 5d) return;
            // There is one resume point per set and mood, and a newer one replaces the older.
            _resume[new ValueTuple<MusicSet, MusicMood>(deck.Set, deck.Mood)] = new Resume { Sound = p.Sound, Time = (float)p.Time, Length = (float)p.Length, Seed = p.Seed, At = Now };
        }

        static void Stop(Deck deck)
        {
            deck.Player.Stop();
            deck.Started = false;
            deck.Gain = 0f;
            deck.Target = 0f;
        }

        /// <summary>
        /// Watches the track that is playing: when its time or the weather no
        /// longer fit the situation it is playing, it fades and the next one
        /// gets chosen - rather than some clips running over the top of a new
        /// mood because they were started just before it changed.
        /// </summary>
        void WatchTrack()
        {
            if (_current == null || Silent) return;
            var p = _current.Player;
            UnityEngine.Object clip = p.Sound;
            if (clip == null || clip == _overrideClip) return;

            float left = (float)(p.Length - p.Time);
            // Tense and fighting music must not stop on its own.
            bool endless = _current.Mood >= MusicMood.Tense;

            // Tense and fighting music hands over 2 s before a non-looping sound ends, overlapping
            // the two, so the mood does not fall silent.
            if (endless && !p.Endless && !p.Done && left < 2f)
            {
                // About to run out: hand over to the next track without a gap.
                FadeOut(2f);
                StartNext(2f);
            }
            else if (p.Done && !AudioListener.pause)
            {
                // Reached only once the sound has finished and the listener is not paused. The
                // deck is freed and the next start is scheduled.
                Stop(_current);
                _current = null;
                var playlist = Set != null ? Set.For(Mood) : null;
                var gap = playlist != null ? playlist.silenceBetween : Vector2.zero;
                // Tense and fighting moods get no gap. Otherwise the wait is random within the
                // playlist's silenceBetween, with the upper bound never below the lower.
                _nextAt = Now + (endless ? 0f : UnityEngine.Random.Range(gap.x, Mathf.Max(gap.x, gap.y)));
                _nextFade = -1f;
            }
            else
            {
                var track = Set != null ? Set.For(Mood).Find(clip) : null;
                // A ruled-out track is only wound down when more than twice timeChangeFade is
                // left. With 8 s that means over 16 s; anything shorter plays out.
                if (track != null && !track.Allowed(MusicSet.Now(), MusicSet.Raining()) && left > timeChangeFade * 2f)
                {
                    // The day or the weather moved on - wind it down.
                    FadeOut(timeChangeFade);
                    // FadeOut has just saved a resume point. Dropping it keeps the ruled-out track
                    // from being picked up again on return.
                    _resume.Remove(new ValueTuple<MusicSet, MusicMood>(Set, Mood));
                    // The next track comes 2 s after the fade has fully ended.
                    _nextAt = Now + timeChangeFade + 2f;
                    _nextFade = -1f;
                }
            }
        }

        void Mix(float dt)
        {
            float duckTarget = 1f;
            // With no ducks held the target stays 1.
            foreach (var level in _ducks.Values) duckTarget = Mathf.Min(duckTarget, level);
            // The duck level moves 2 per second, so going from 1 down to a stinger's 0.35 takes
            // about 0.33 s.
            _duck = Mathf.MoveTowards(_duck, duckTarget, dt * 2f);

            foreach (var d in _decks)
            {
                if (!d.Started) continue;
                // An infinite Speed means a cut. Snapping straight to the target avoids
                // multiplying infinity by a zero frame time, which would give NaN.
                d.Gain = float.IsPositiveInfinity(d.Speed) ? d.Target : Mathf.MoveTowards(d.Gain, d.Target, d.Speed * dt);
                // The gain runs through a quarter sine so a fade sounds even. At gain 0.5 the deck
                // plays at sin(45°), about 0.71 of its level, not half.
                d.Player.Volume = volume * d.Level * _duck * Mathf.Sin(d.Gain * Mathf.PI * 0.5f);
                d.Player.Update();
                // A deck fully faded out is stopped and free for reuse.
                if (d.Target <= 0f && d.Gain <= 0f) Stop(d);
            }
        }

        readonly List<Deck> _decks = new List<Deck>();
        readonly List<Override> _overrides = new List<Override>();
        readonly Dictionary<ValueTuple<MusicSet, MusicMood>, Resume> _resume = new Dictionary<ValueTuple<MusicSet, MusicMood>, Resume>();
        readonly List<UnityEngine.Object> _recent = new List<UnityEngine.Object>();
        readonly Dictionary<object, float> _ducks = new Dictionary<object, float>();
        float _lastCombat = float.NegativeInfinity, _lastTense = float.NegativeInfinity;
        float _duck = 1f;
        float _releaseFade = -1f;
        float _unduckStingerAt = -1f;
        Deck _current;
        UnityEngine.Object _overrideClip;
        float _nextAt;
        float _nextFade;
        float _nextTick;
        int _order;
        Player.Character _player;
        AudioSource _stinger;

        class Deck
        {
            public CuePlayer Player;
            public float Gain, Target, Speed;
            public float Level;
            public MusicSet Set;
            public MusicMood Mood;
            public bool Started;
        }

        class Override
        {
            public object Key;
            public int Priority, Order;
            public MusicSet Set;
            public UnityEngine.Object Clip;
            public bool Silent, HasMood;
            public MusicMood Mood;
            public float Fade;
        }

        struct Resume { public UnityEngine.Object Sound; public float Time, Length; public int Seed; public float At; }
    }

    /// <summary>
    /// One track in a playlist: a file, or a Music Cue, with when it may play.
    /// </summary>
    [Serializable]
    public class MusicTrack
    {
        public AudioClip clip;
        /// <summary>
        /// A song put together as it plays, used instead of the clip. In calm and
        /// exploring music it plays once through, intro to ending; while tense or
        /// fighting it keeps going until the mood changes.
        /// </summary>
        [Tooltip("A song put together as it plays, used instead of the clip. In calm and exploring music it plays once through, intro to ending; while tense or fighting it keeps going until the mood changes.")]
        public MusicCue cue;
        [Range(0f, 1.5f)] public float volume = 1f;
        /// <summary>The parts of the day it may start in.</summary>
        [Tooltip("The parts of the day it may start in.")]
        public MusicTime when = MusicTime.Any;
        public MusicWeather weather;
        /// <summary>Seconds into the clip it starts - to skip a long intro.</summary>
        [Tooltip("Seconds into the clip it starts - to skip a long intro.")]
        [Min(0f)] public float startAt;

        /// <summary>
        /// A cue takes precedence over the clip when both are set.
        /// </summary>
        public UnityEngine.Object Sound => cue != null ? (UnityEngine.Object)cue : clip;

        public bool Allowed(MusicTime now, bool raining)
        {
            // when is a set of flags; the track needs at least one part of the day in common with
            // now.
            if (Sound == null || (when & now) == 0) return false;
            // Any plays in all weather and Wet needs rain. Any other setting needs it dry.
            return weather == MusicWeather.Any || (weather == MusicWeather.Wet) == raining;
        }
    }

    [Serializable]
    public class MusicPlaylist
    {
        public List<MusicTrack> tracks = new List<MusicTrack>();
        /// <summary>Silence between one track ending and the next starting, picked between these seconds. Quiet stretches make the music mean more when it comes back.</summary>
        [Tooltip("Silence between one track ending and the next starting, picked between these seconds. Quiet stretches make the music mean more when it comes back.")]
        public Vector2 silenceBetween;
        /// <summary>Seconds a fresh track takes to fade in.</summary>
        [Tooltip("Seconds a fresh track takes to fade in.")]
        [Min(0f)] public float fadeIn = 2f;
        [Range(0f, 1.5f)] public float volume = 1f;

        public bool HasAny(MusicTime now, bool raining)
        {
            foreach (var t in tracks) if (t != null && t.Allowed(now, raining)) return true;
            return false;
        }

        public MusicTrack Find(UnityEngine.Object sound)
        {
            foreach (var t in tracks) if (t != null && t.Sound == sound) return t;
            return null;
        }
    }

    /// <summary>
    /// One place's music: a playlist for each mood it can be in. A place with
    /// no fighting is just calm and explore; a town has a bright calm and a
    /// quiet night; a dungeon is all tense and combat.
    /// </summary>
    [CreateAssetMenu(menuName = "Audio/Music Set", fileName = "New Music Set")]
    public class MusicSet : ScriptableObject
    {
        /// <summary>Resting, towns, nights - the quietest music of the place.</summary>
        [Tooltip("Resting, towns, nights - the quietest music of the place.")]
        public MusicPlaylist calm = new MusicPlaylist { silenceBetween = new Vector2(25f, 70f), fadeIn = 4f };
        /// <summary>Wandering about.</summary>
        [Tooltip("Wandering about.")]
        public MusicPlaylist explore = new MusicPlaylist { silenceBetween = new Vector2(30f, 90f), fadeIn = 3f };
        /// <summary>Something has noticed you, or a fight is going on nearby.</summary>
        [Tooltip("Something has noticed you, or a fight is going on nearby.")]
        public MusicPlaylist tense = new MusicPlaylist { fadeIn = 2f };
        /// <summary>Fighting.</summary>
        [Tooltip("Fighting.")]
        public MusicPlaylist combat = new MusicPlaylist { fadeIn = 0.4f };

        [Range(0f, 1.5f)] public float volume = 1f;

        /// <summary>
        /// Any value other than the three named moods uses the combat playlist.
        /// </summary>
        public MusicPlaylist For(MusicMood mood) => mood switch
        {
            MusicMood.Calm => calm, MusicMood.Explore => explore, MusicMood.Tense => tense, _ => combat,
        };

        // What stands in for a mood this place has nothing for: each mood steps
        // down to quieter music, and calm borrows from explore.
        static readonly MusicMood[] FromCombat = { MusicMood.Combat, MusicMood.Tense, MusicMood.Explore, MusicMood.Calm };
        static readonly MusicMood[] FromTense = { MusicMood.Tense, MusicMood.Explore, MusicMood.Calm };
        static readonly MusicMood[] FromExplore = { MusicMood.Explore, MusicMood.Calm };
        static readonly MusicMood[] FromCalm = { MusicMood.Calm, MusicMood.Explore };

        /// <summary>The mood to use, given what is wanted - and whether any track qualifies at all right now.</summary>
        public MusicMood Resolve(MusicMood wanted, MusicTime now, bool raining, out bool any)
        {
            foreach (var mood in wanted switch
            {
                MusicMood.Combat => FromCombat,
                MusicMood.Tense => FromTense,
                MusicMood.Explore => FromExplore,
                _ => FromCalm,
            })
            {
                if (For(mood).HasAny(now, raining)) { any = true; return mood; }
            }
            any = false;
            // When nothing qualifies, the wanted mood comes back unchanged with any false.
            return wanted;
        }

        /// <summary>The part of the day, from the world clock - or Day with none.</summary>
        public static MusicTime Now()
        {
            var clock = World.WorldClock.Instance;
            // No world clock counts as Day.
            if (clock == null) return MusicTime.Day;
            return clock.Period switch
            {
                World.DayPeriod.Night => MusicTime.Night,
                World.DayPeriod.Dawn => MusicTime.Dawn,
                World.DayPeriod.Dusk => MusicTime.Dusk,
                _ => MusicTime.Day,
            };
        }

        /// <summary>
        /// Rain above 0.2 counts as raining, and no weather system counts as dry.
        /// </summary>
        public static bool Raining() => World.WeatherSystem.Instance != null && World.WeatherSystem.Instance.Rain > 0.2f;
    }
}
