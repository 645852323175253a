using System;
using System.Collections.Generic;
using Audio;
using Core;
using Dialogue;
using Net;
using Net.Npcs;
using UI.Pixel;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Player
{
    /// <summary>
    /// What enemies say to each other. A brain's state changes all the time: somebody
    /// chases, somebody else circles and waits, everybody goes quiet, somebody spots you.
    /// This watches those edges and, for the ones worth hearing, has one of the people
    /// near enough to hear it say out loud what they're doing.
    /// One quiet line at a time per person and a gap between anyone - ten people shouting
    /// is not a fight, it is a street.
    /// </summary>
    public class BarkCaller : MonoBehaviour
    {
        [Tooltip("Seconds between one person's words to themselves, picked between these.")]
        public Vector2 mutterEvery = new Vector2(30f, 80f);

        [Tooltip("Seconds between taunts from somebody circling the player.")]
        public Vector2 tauntEvery = new Vector2(6f, 14f);

        readonly Dictionary<NpcBrain, float> _nextMutter = new Dictionary<NpcBrain, float>();
        readonly Dictionary<NpcBrain, float> _nextTaunt = new Dictionary<NpcBrain, float>();

        /// <summary>The bark a state change can ask for, once, per situation still current.</summary>
        readonly HashSet<(NpcBrain brain, string situation)> _cried = new HashSet<(NpcBrain, string)>();

        [Tooltip("Only people this close to the player say anything.")]
        public float range = 12f;

        [Tooltip("Seconds somebody keeps quiet after saying something.")]
        public float quiet = 7f;

        [Tooltip("Seconds between one bark starting and the next, anywhere.")]
        public float between = 0.6f;

        [Tooltip("How near the player has to pass for a greeting, and how often the same person greets them.")]
        public float greetRange = 2.4f;
        public float greetEvery = 90f;

        [Tooltip("The chance a greeting is said at all, when it could be.")]
        [Range(0f, 1f)] public float greetChance = 0.5f;

        readonly List<NpcBrain> _people = new List<NpcBrain>();
        readonly Dictionary<NpcBrain, NpcBrain.State> _was = new Dictionary<NpcBrain, NpcBrain.State>();
        readonly Dictionary<Character, float> _quietUntil = new Dictionary<Character, float>();
        readonly Dictionary<Character, float> _greeted = new Dictionary<Character, float>();

        /// <summary>The same per-listener clocks, by listener, for when there is more than one player.
        /// Alone everyone shares one field, and the game is what it always was.</summary>
        readonly Dictionary<Character, float> _nextAnyFor = new Dictionary<Character, float>();

        /// <summary>Seconds between sweeps that forget people who are gone.</summary>
        private const float PruneEvery = 60f;

        float _nextPrune;

        static readonly List<Character> Gone = new List<Character>();
        static readonly List<NpcBrain> GoneBrains = new List<NpcBrain>();
        static readonly List<(NpcBrain, string)> GoneCries = new List<(NpcBrain, string)>();

        /// <summary>Whether it was raining last time anyone looked - somebody notices it when it starts or stops.</summary>
        bool _wasRaining;

        float _nextLook, _nextScan, _nextAny;
        static BarkCaller _instance;

        void Awake()
        {
            _instance = this;
            // These are static events. OnDestroy must unsubscribe, or the event would keep calling
            // a destroyed component.
            Damagable.AnyDamaged += OnDamaged;
            Damagable.AnyDied += OnDied;
        }

        void OnDestroy()
        {
            Damagable.AnyDamaged -= OnDamaged;
            Damagable.AnyDied -= OnDied;
            // The reference is only cleared if this component is the one it points to.
            if (_instance == this) _instance = null;
        }

        static Character Player => Story.StoryTargets.Player;

        /// <summary>Raised on the host when a line naming its listener is said.</summary>
        public static event Action<NpcBrain, BarkRef, bool, Character, string> SaidNamed;

        /// <summary>Somebody says a line out loud, with the listener's name in it.</summary>
        public static bool RemarkNamed(NpcBrain who, string situation, string name, Character to = null,
            bool urgent = false)
            => _instance != null && who != null && !string.IsNullOrEmpty(name)
               && _instance.SayNamed(who, situation, name, to, urgent);

        /// <summary>Put a listener's name into a line that names somebody.</summary>
        public static string Fill(string line, string name)
            => line?.IndexOf("{name}", StringComparison.Ordinal) >= 0
                ? line.Replace("{name}", name ?? "")
                : line;

        /// <summary>Play a named line on a brain that already chose it.</summary>
        public static bool HearNamed(NpcBrain who, string line, string name, bool urgent) => Hear(who, Fill(line, name), urgent);

        bool SayNamed(NpcBrain who, string situation, string name, Character to, bool urgent)
        {
            if (Authority.IsClient || !who.IsAlive || who.Downed || who.mute || Dying(who)) return false;

            // Who it is said to, and whose heads it is said in and cools the next bark against.
            Character listener = to != null ? to : ListenerOf(who);
            if (listener == null
                || ((Vector2)who.transform.position - (Vector2)listener.transform.position).sqrMagnitude > range * range) return false;

            float now = Time.time;
            // Urgent lines skip both the speaker's quiet and the shared gap. Range, mute, downed
            // and dying still apply.
            if (_quietUntil.TryGetValue(who, out float since) && now < since && !urgent) return false;
            // Online the gap is kept per listener, so lines addressed to different players don't
            // hold each other up.
            if (now < NextAnyFor(listener) && !urgent) return false;
            // 36 is six units squared. This only applies when the listener is the player at this
            // screen.
            if (Heard(listener) && DialogueManager.InConversation && !DialogueManager.Aside
                && ((Vector2)who.transform.position - (Vector2)listener.transform.position).sqrMagnitude < 36f) return false;

            string voice = Voices.VoiceOf(who);
            DialogueSpeaker speaker = who.GetComponentInChildren<DialogueSpeaker>(true);
            string line = Barks.Line(situation, Barks.Temper(who.Courage, who.aggression), who.BarkRole,
                null, speaker != null ? speaker.Id : null, null, out BarkRef chosen);
            if (string.IsNullOrEmpty(line)) return false;

            string said = Fill(line, name);
            // Online the host still counts the line as said, but only plays and shows it if its
            // own player is within range.
            float out_ = HereNear(who) ? Show(who, said, voice, urgent) : 0f;
            // Same timing as Say: the clip length plus 0.8 to 1.3 times quiet, counted from the
            // start of the line.
            _quietUntil[who] = now + quiet * Random.Range(0.8f, 1.3f) + out_;
            SetNextAny(listener, now + between);
            // Only online, and only when a concrete line was chosen. A handler that throws is
            // logged rather than undoing a bark that has already played.
            if (Authority.Online && SaidNamed != null && !chosen.IsNone)
            {
                try { SaidNamed(who, chosen, urgent, listener, name); }
                catch (Exception error) { Debug.LogException(error); }
            }
            return true;
        }

        /// <summary>Raised on the host when a line is said.</summary>
        public static event Action<NpcBrain, BarkRef, bool, Character> Said;

        static void RaiseSaid(NpcBrain who, BarkRef line, bool urgent, Character to)
        {
            if (Said == null || line.IsNone) return;
            try { Said(who, line, urgent, to); }
            catch (Exception error) { Debug.LogException(error); }
        }

        /// <summary>
        /// Alone this is the player and always was. Online it is the body this client
        /// controls, the one its camera looks at.
        /// </summary>
        static Character Own => Authority.Online ? Roster.Local?.Body : Player;

        /// <summary>
        /// Offline every line is shown, and range is left to the caller.
        /// </summary>
        bool HereNear(NpcBrain who)
            => !Authority.Online || (Own != null && who != null
                                                 && ((Vector2)who.transform.position - (Vector2)Own.transform.position).sqrMagnitude
                                                 <= range * range);

        /// <summary>Whether the listener is the one at this screen.</summary>
        static bool Heard(Character listener) => !Authority.Online || listener != null && listener == Own;

        float NextAnyFor(Character listener)
        {
            if (!Authority.Online) return _nextAny;
            // A listener with no entry has never been spoken to, so 0 leaves them free.
            return listener != null && _nextAnyFor.TryGetValue(listener, out float next) ? next : 0f;
        }

        void SetNextAny(Character listener, float next)
        {
            if (!Authority.Online) { _nextAny = next; return; }
            // With no listener nothing is recorded, and the next line is not held back.
            if (listener != null) _nextAnyFor[listener] = next;
        }

        /// <summary>
        /// Somebody says a line they have not just chosen themselves - the house has
        /// put the words in their mouth. Only heard this close to the player, like the
        /// brain's own chatter.
        /// </summary>
        public static bool Hear(NpcBrain who, string line, bool urgent)
        {
            // Hear keeps no cooldowns and sets none. The words are already chosen, and only range
            // and the conversation check decide.
            if (_instance == null || who == null || !who.IsAlive || string.IsNullOrEmpty(line)) return false;

            Character player = Own;
            if (player == null) return false;
            float distance = ((Vector2)who.transform.position - (Vector2)player.transform.position).sqrMagnitude;
            if (distance > _instance.range * _instance.range) return false;

            // Urgent lines here do talk over a conversation.
            if (!urgent && DialogueManager.InConversation && !DialogueManager.Aside && distance < 36f) return false;

            Show(who, line, Voices.VoiceOf(who), urgent);
            return true;
        }

        void Prune()
        {
            Gone.Clear();
            // Dictionaries can't be changed while they are being enumerated, so destroyed keys are
            // gathered first and removed after. Unity's == null is true for destroyed objects,
            // which is how they are found. The shared lists are cleared after each use so they
            // hold nothing between sweeps.
            foreach (Character c in _quietUntil.Keys) if (c == null) Gone.Add(c);
            foreach (Character c in Gone) _quietUntil.Remove(c);
            Gone.Clear();
            foreach (Character c in _greeted.Keys) if (c == null) Gone.Add(c);
            foreach (Character c in Gone) _greeted.Remove(c);
            Gone.Clear();
            foreach (Character c in _nextAnyFor.Keys) if (c == null) Gone.Add(c);
            foreach (Character c in Gone) _nextAnyFor.Remove(c);
            Gone.Clear();

            GoneBrains.Clear();
            foreach (NpcBrain b in _was.Keys) if (b == null) GoneBrains.Add(b);
            foreach (NpcBrain b in GoneBrains) _was.Remove(b);
            GoneBrains.Clear();
            foreach (NpcBrain b in _nextMutter.Keys) if (b == null) GoneBrains.Add(b);
            foreach (NpcBrain b in GoneBrains) _nextMutter.Remove(b);
            GoneBrains.Clear();
            foreach (NpcBrain b in _nextTaunt.Keys) if (b == null) GoneBrains.Add(b);
            foreach (NpcBrain b in GoneBrains) _nextTaunt.Remove(b);
            GoneBrains.Clear();

            GoneCries.Clear();
            // Keyed on the brain half of the pair: every situation belonging to a destroyed brain
            // goes.
            foreach ((NpcBrain, string) key in _cried) if (key.Item1 == null) GoneCries.Add(key);
            foreach ((NpcBrain, string) key in GoneCries) _cried.Remove(key);
            GoneCries.Clear();
        }

        /// <summary>Forgets the host's listeners between plays.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetNetStatics() => Said = null;

        /// <summary>
        /// Somebody runs, gives up, or begs - a state change is worth a line if the
        /// player is there to hear it, and nothing is riding on it.
        /// </summary>
        void ChangedMore(NpcBrain who, NpcBrain.State before, NpcBrain.State now, Character player, bool wasFighting)
        {
            switch (now)
            {
                case NpcBrain.State.Chase or NpcBrain.State.Circle or NpcBrain.State.Attack:
                    if (!wasFighting && who.Target != player && Random.value < 0.5f) Say(who, "call_allies", true);
                    break;
                case NpcBrain.State.Regroup:
                    Say(who, "regroup");
                    break;
                case NpcBrain.State.BackOff:
                    if (Random.value < 0.4f) Say(who, "backoff");
                    break;
                case NpcBrain.State.SeekWeapon:
                    Say(who, "disarmed", true);
                    break;
                case NpcBrain.State.Care:
                    Say(who, "help_friend");
                    break;
            }
        }

        /// <summary>
        /// Things true of a person right now that nothing in the brain's states announces -
        /// it is burning, or it has been cut down, or the fight is simply still on.
        /// </summary>
        void Ongoing(NpcBrain who, Character player, float now)
        {
            Cry(who, "on_fire", Burning.IsBurning(who));
            Cry(who, "downed", who.Downed);

            if (who.IsFighting) Taunting(who, player, now);
            else _nextTaunt.Remove(who);

            // Muttering only out of a fight - a brawl already has all the talk it needs.
            if (!who.IsFighting) Muttering(who, player, now);
        }

        /// <summary>A condition's bark once while it holds - first sight of the fire, first going down.</summary>
        void Cry(NpcBrain who, string situation, bool on)
        {
            // Clearing the pair when the condition ends lets the same cry fire again the next time
            // it starts.
            if (!on) { _cried.Remove((who, situation)); return; }
            // The pair is recorded even if Say refused, so the cry is not retried while the
            // condition holds. It can only come again after the condition clears.
            if (_cried.Add((who, situation))) Say(who, situation, true);
        }

        /// <summary>
        /// Somebody circling the player yells something while they wait for a gap: that the
        /// player is winded, that they themselves are bleeding, or just a taunt.
        /// </summary>
        void Taunting(NpcBrain who, Character player, float now)
        {
            // The clock only advances while circling this listener. At other times the pending
            // time is kept.
            if (who.Target != player || who.Current != NpcBrain.State.Circle) return;

            if (!_nextTaunt.TryGetValue(who, out float next))
            {
                // The first taunt in a fight comes after half an interval: with 6 to 14, that is 3
                // to 7 s.
                _nextTaunt[who] = now + Random.Range(tauntEvery.x, tauntEvery.y) * 0.5f;
                return;
            }
            if (now < next) return;

            _nextTaunt[who] = now + Random.Range(tauntEvery.x, tauntEvery.y);
            Stamina stamina = player.Stamina;
            // A winded player takes precedence over the speaker's own bleeding.
            Say(who, stamina != null && stamina.Winded ? "enemy_tired"
                     : Bleeding(who) ? "bleeding"
                     : "taunt");
        }

        /// <summary>
        /// Below 35% of maximum, for example 30 of 100. A maximum of zero counts as not bleeding
        /// and avoids the division.
        /// </summary>
        static bool Bleeding(NpcBrain who)
            => who.Health != null && who.Health.MaxHealth > 0f && who.Health.Health / who.Health.MaxHealth < 0.35f;

        /// <summary>
        /// Wandering and standing alone stops being silent - each person gets a line to
        /// themselves now and then, while idle or on patrol.
        /// </summary>
        void Muttering(NpcBrain who, Character player, float now)
        {
            if (!_nextMutter.TryGetValue(who, out float next))
            {
                // The first mutter comes anywhere from 0.3 of the shortest interval: with 30 to 80
                // that is 9 to 80 s. People found together therefore don't all speak at once.
                _nextMutter[who] = now + Random.Range(mutterEvery.x * 0.3f, mutterEvery.y);
                return;
            }
            if (now < next) return;

            // The clock is rewound before the state check. Someone who is investigating or fleeing
            // when their turn comes loses it and waits a full interval.
            _nextMutter[who] = now + Random.Range(mutterEvery.x, mutterEvery.y);

            NpcBrain.State state = who.Current;
            if (state != NpcBrain.State.Idle && state != NpcBrain.State.Patrol) return;

            Say(who, Mutter(who));
        }

        /// <summary>
        /// What somebody with nothing else to do says. The task they are standing at
        /// comes first - a guard beside a cold forge who says so is what the scene is
        /// for, and it is the one that fits. Otherwise the weather, the light, or nothing
        /// special at all, which is what most of it should be.
        /// </summary>
        static string Mutter(NpcBrain who)
        {
            string verb = who.TryGetComponent(out SpotUser user) && user.HoldsBody && user.Spot != null
                ? Doing(user.Spot.task) : null;
            // A person at a known task speaks about it seven times in ten. Otherwise they fall
            // through to weather and time.
            if (verb != null && Random.value < 0.7f) return verb;

            // Weather and time are tried 45% of the time. Anything not matched ends as the plain
            // idle line.
            if (Random.value < 0.45f)
            {
                // The first match wins. Snow is checked before rain, and weather before the time
                // of day.
                World.WeatherSystem weather = World.WeatherSystem.Instance;
                if (weather != null)
                {
                    if (weather.Snow > 0.3f) return Random.value < 0.5f ? "snow" : "cold";
                    if (weather.Rain > 0.3f) return "rain";
                    if (weather.Fog > 0.4f) return "fog";
                    if (weather.Wind > 0.6f) return "wind";
                }

                World.WorldClock clock = World.WorldClock.Instance;
                if (clock != null)
                    switch (clock.Period)
                    {
                        case World.DayPeriod.Dawn: return "dawn";
                        case World.DayPeriod.Dusk: return "dusk";
                        case World.DayPeriod.Night: return Random.value < 0.4f ? "sleepy" : "night";
                    }
            }

            return "idle";
        }

        static string Doing(Spot.Task task) => task switch
        {
            Spot.Task.Eat => "eat",
            Spot.Task.Drink => "drink",
            Spot.Task.Pray => "pray",
            Spot.Task.WarmHands => "warm_hands",
            Spot.Task.Hammer => "work_hammer",
            Spot.Task.Chop => "work_chop",
            Spot.Task.Sweep => "work_sweep",
            Spot.Task.Dig => "work_dig",
            Spot.Task.Stir => "work_stir",
            Spot.Task.Scrub => "work_scrub",
            Spot.Task.Cheer => "cheer",
            Spot.Task.Rest => "rest",
            _ => null
        };

        /// <summary>
        /// When the rain starts or stops, a few of the ones out there say so - just enough
        /// that the weather reads as something happening rather than a number changing.
        /// Capped per change, and the turn back needs the rain well down, so rain hovering
        /// at the edge doesn't fire the same line over and over.
        /// </summary>
        void RainTurns(Character player)
        {
            World.WeatherSystem weather = World.WeatherSystem.Instance;
            if (weather == null) return;

            // Rain has to pass 0.3 to count as started but fall to 0.15 or below to count as
            // stopped. Rain sitting at 0.2 therefore stays whatever it last was, so a value
            // wobbling around one threshold cannot flip the state every scan.
            bool raining = _wasRaining ? weather.Rain > 0.15f : weather.Rain > 0.3f;
            if (raining == _wasRaining) return;
            _wasRaining = raining;

            int spoke = 0;
            foreach (NpcBrain who in _people)
            {
                if (who == null || !who.IsAlive || who.IsFighting) continue;
                // Each bystander has an even chance of being passed over, so who remarks on the
                // weather varies.
                if (Random.value < 0.5f) continue;
                // The counter only grows when Say actually produced a line, so refusals from range
                // or cooldown don't use up the cap of two speakers per change.
                if (Say(who, raining ? "rain_starts" : "rain_stops") && ++spoke >= 2) break;
            }
        }

        /// <summary>
        /// The static must be reset between plays for when statics survive entering play mode.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _instance = null;

        /// <summary>Makes sure there is one of these in every game.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Appear()
        {
            // This only runs after a scene has loaded, and only if none exists yet. It is kept
            // across scene loads.
            if (_instance != null || FindAnyObjectByType<BarkCaller>() != null) return;
            GameObject host = new GameObject("Bark Caller");
            DontDestroyOnLoad(host);
            host.AddComponent<BarkCaller>();
        }

        void Update()
        {
            // Only the host or an offline game decides barks. Clients just play what they are
            // told.
            if (Authority.IsClient) return;

            float now = Time.time;

            // Forgetting the gone about a minute apart. Only online: alone nothing here outlives the scene.
            if (Authority.Online && now >= _nextPrune) { _nextPrune = now + PruneEvery; Prune(); }

            // Finding them is a scan of every character, once in a while. What is worth acting on
            // is checked a few times a second, which is what a state change needs.
            if (now >= _nextLook)
            {
                // The list is rebuilt every 2 s. Someone who appears in between is not heard from
                // until the next rebuild. Someone destroyed in between is skipped by the null
                // checks.
                _nextLook = now + 2f;
                _people.Clear();
                foreach (Character character in Character.All)
                    if (character is NpcBrain brain) _people.Add(brain);
            }
            if (now < _nextScan) return;
            // The per-person checks run four times a second.
            _nextScan = now + 0.25f;

            // Alone this is the survivor and everything addresses them - the game it always was.
            // Online each person is spoken about to the player they face or stand nearest.
            bool many = Authority.Online;
            Character player = many ? null : Player;
            if (!many && player == null) return;

            foreach (NpcBrain who in _people)
            {
                if (who == null || !who.IsAlive) continue;

                Character listener = many ? ListenerOf(who) : player;
                NpcBrain.State now2 = who.Current;
                // The state is recorded before the listener check. A change that happens while
                // nobody is there to hear it is absorbed, not announced later. A person seen for
                // the first time only has their state stored.
                bool had = _was.TryGetValue(who, out NpcBrain.State before);
                _was[who] = now2;

                if (listener == null) continue;
                if (had && now2 != before) Changed(who, before, now2, listener);
                Greet(who, listener, now);
                Ongoing(who, listener, now);
            }
            RainTurns(player);
        }

        void Changed(NpcBrain who, NpcBrain.State before, NpcBrain.State now, Character player)
        {
            // BackOff counts as fighting, so going from backing off to chasing is not a fresh
            // sighting.
            bool wasFighting = before == NpcBrain.State.Chase || before == NpcBrain.State.Circle
                                                              || before == NpcBrain.State.Attack
                                                              || before == NpcBrain.State.BackOff;

            ChangedMore(who, before, now, player, wasFighting);

            // ChangedMore has already run. Its call_allies needs the target not to be this
            // listener and spot_enemy needs it to be, so at most one of the two is tried.
            switch (now)
            {
                case NpcBrain.State.Chase or NpcBrain.State.Circle or NpcBrain.State.Attack:
                    // Somebody confronting the player has words of their own for it.
                    if (!wasFighting && who.Target == player && who.Confronting != player)
                    {
                        Say(who, who.Grudge == player ? "grudge_seen" : "spot_enemy", true);
                        // The player's own reaction runs whether or not the line was said.
                        PlayerBarks.Fight(player);
                    }
                    break;

                case NpcBrain.State.Investigate:
                    Say(who, Random.value < 0.5f ? "investigate" : "heard_noise");
                    break;

                case NpcBrain.State.Flee:
                    Say(who, "flee", true);
                    break;

                case NpcBrain.State.Retreat:
                    Say(who, "retreat");
                    break;

                case NpcBrain.State.Startled:
                    Say(who, "startled", true);
                    break;

                case NpcBrain.State.Idle or NpcBrain.State.Patrol:
                    // Giving up a search takes precedence. fight_over is only said when the target
                    // is gone or dead, not when the fight merely paused.
                    if (before == NpcBrain.State.Investigate)
                        Say(who, Random.value < 0.5f ? "nothing_there" : "give_up_search");
                    else if (wasFighting && (who.Target == null || !who.Target.IsAlive))
                        Say(who, "fight_over");
                    break;
            }
        }

        /// <summary>
        /// Somebody who isn't in a fight and wouldn't start one with this player walks past
        /// close enough - sometimes they throw out "ho there, stranger" instead of saying
        /// nothing, unless their brain already greets this player itself (GreetKnown).
        /// </summary>
        void Greet(NpcBrain who, Character player, float now)
        {
            // The greet range compares squares, so 2.4 is measured in world units.
            if (who.IsFighting || who.Current == NpcBrain.State.Flee) return;
            if (Factions.StartsFightsWith(who, player)) return;
            if (((Vector2)who.transform.position - (Vector2)player.transform.position).sqrMagnitude > greetRange * greetRange) return;
            if (_greeted.TryGetValue(who, out float last) && now - last < greetEvery) return;

            // The time is stamped before the known-greeting and chance checks. A lost roll or a
            // brain-owned greeting still waits greetEvery, 90 s by default, before this person is
            // considered again.
            _greeted[who] = now;
            if (who.GreetKnown(player)) return;
            if (Random.value > greetChance) return;

            // Past the midpoint of night, the night greeting is used.
            bool night = World.WorldClock.Instance != null && World.WorldClock.Instance.Night01 > 0.5f;
            Say(who, night ? "greet_night" : "greet");
        }

        /// <summary>
        /// Who a line is said to: alone the player; online the living player they are after,
        /// or else the one standing nearest.
        /// </summary>
        static Character ListenerOf(NpcBrain who)
        {
            if (!Authority.Online) return Player;
            // A living player being chased is preferred over whoever happens to stand nearest.
            if (who != null && who.Target is PlayerMovement target && target.IsAlive) return target;
            if (who == null) return null;
            return PlayerBodies.Nearest((Vector2)who.transform.position, out _);
        }

        /// <summary>Says a line unless that person has just said one.</summary>
        public static bool Remark(NpcBrain who, string situation, bool urgent = false)
            => _instance != null && who != null && _instance.Say(who, situation, urgent);

        bool Say(NpcBrain who, string situation, bool urgent = false)
        {
            if (Authority.IsClient || who == null || !who.IsAlive || who.Downed || who.mute || Dying(who)
                || DialogueView.Silenced(who))
                return false;

            Character listener = ListenerOf(who);
            if (listener == null || ((Vector2)who.transform.position - (Vector2)listener.transform.position).sqrMagnitude > range * range)
                return false;

            float now = Time.time;
            if (_quietUntil.TryGetValue(who, out float quietSince) && now < quietSince && !urgent) return false;
            if (now < NextAnyFor(listener) && !urgent) return false;

            // Not while the player is holding a conversation - somebody shouting
            // over it is worse than somebody waiting to be heard.
            if (Heard(listener) && DialogueManager.InConversation && !DialogueManager.Aside
                && ((Vector2)who.transform.position - (Vector2)listener.transform.position).sqrMagnitude < 36f) return false;

            // The mind may rewrite the situation or cancel it. An empty result means silence and
            // sets no timers.
            situation = NpcMinds.Bark(who, situation);
            if (string.IsNullOrEmpty(situation)) return false;

            string voice = Voices.VoiceOf(who);
            DialogueSpeaker speaker = who.GetComponentInChildren<DialogueSpeaker>(true);
            string line = Barks.Line(situation, Barks.Temper(who.Courage, who.aggression), who.BarkRole,
                said => Voices.Has(said, voice), speaker != null ? speaker.Id : null, Holds(who, listener),
                out BarkRef chosen);
            if (string.IsNullOrEmpty(line)) return false;

            float out_ = HereNear(who) ? Show(who, line, voice, urgent) : 0f;

            // The speaker stays quiet for the clip's length plus 0.8 to 1.3 times quiet. With
            // quiet 7 and a 2 s clip, that is 7.6 to 11.1 s from now. Online, a line the host does
            // not show still sets the timers.
            _quietUntil[who] = now + quiet * Random.Range(0.8f, 1.3f) + out_;
            SetNextAny(listener, now + between);
            if (Authority.Online) RaiseSaid(who, chosen, urgent, listener);
            return true;
        }

        /// <summary>
        /// Which bark fits being shot at: the plain one when already fighting the shooter,
        /// or when the shooter is close or in sight; the hidden one otherwise.
        /// </summary>
        public static string ShotAt(NpcBrain who, Character shooter)
        {
            // 100 is ten units squared. A shooter this close, or in sight, is not hidden.
            if (who == null || shooter == null || who.IsFighting || shooter == who.Target) return "shot_at";
            if (((Vector2)shooter.transform.position - (Vector2)who.transform.position).sqrMagnitude <= 100f
                || who.Sees(shooter)) return "shot_at";
            return "shot_at_hidden";
        }

        // Flags for the line to be picked by: whether the one they face holds a sword,
        // whether they hold one themselves, and whether the faced one's weapon is drawn.
        static string Holds(NpcBrain who, Character listener)
        {
            // Measured against whoever they are fighting, or failing that the listener.
            ProceduralWeapon weapon = ProceduralWeapon.Wielded(
                who.Target != null ? who.Target : listener);
            bool theirSword = IsSword(weapon);
            bool oursSword = IsSword(ProceduralWeapon.Wielded(who));
            string flags = theirSword && oursSword ? "sword own_sword"
                         : theirSword ? "sword"
                         : oursSword ? "own_sword"
                         : null;
            // The drawn flag is appended only for a real weapon that is out of its sheath, for
            // example "sword own_sword drawn".
            if (weapon == null || !weapon.IsWeapon || weapon.IsSheathed) return flags;
            return flags == null ? "drawn" : flags + " drawn";
        }

        /// <summary>A sword that isn't a small one and has a sheathed look.</summary>
        static bool IsSword(ProceduralWeapon weapon)
            => weapon != null && weapon.weaponType == Core.Enums.WeaponType.Sword
               && weapon.sheathedSprite != null && weapon.Size != Core.Enums.WeaponSize.Small;

        /// <summary>Still alive in name, but with no health left - the death is on its way.</summary>
        static bool Dying(Character who) => who.Health != null && who.Health.Health <= 0f;

        static float Show(NpcBrain who, string line, string voice, bool urgent)
        {
            AudioClip clip = Voices.Clip(line, voice);
            VoicePlayer said = clip != null
                ? Voices.Say(who, clip, urgent ? 1f : 0.85f, 26f, 1f, true) : null;
            // The text is still shown when there is no clip, with a length of 0.
            DialogueView.Say(who, line, said != null ? said.Length : 0f);
            return said != null ? said.Length : 0f;
        }

        void OnDamaged(Damagable hurt, Character attacker, float damage)
        {
            if (Authority.IsClient || hurt == null || !(hurt.Owner is NpcBrain who) || damage <= 0f) return;
            // A hit that kills isn't followed by a scream - Say keeps the dying quiet.
            if (Random.value < 0.35f + damage / 40f)
                Say(who, who.Courage < 0.25f ? "beg" : "hurt", true);
        }

        void OnDied(Damagable dead)
        {
            Character body = dead != null ? dead.Owner : null;
            if (body != null)
            {
                // The dead say nothing more.
                Voices.Stop(body);
                DialogueView.Hush(body);
            }
            if (body == null || Authority.IsClient) return;

            foreach (NpcBrain who in _people)
            {
                if (who == null || who == body || !who.IsAlive) continue;
                // 64 is eight units squared.
                if (((Vector2)who.transform.position - (Vector2)body.transform.position).sqrMagnitude > 64f) continue;

                // The killer's remark takes precedence. Allies react only if the dead body wasn't
                // their target.
                if (who.Target == body && Random.value < 0.6f) Say(who, "killed_enemy");
                else if (Factions.AreAllies(who, body) && Random.value < 0.5f)
                    Say(who, who.IsFighting ? "ally_died" : "friend_dead");
            }
        }
    }
}
