/*
 * Runs the roadside travel service: each enabled post registers itself in a shared static list,
 * and while the game is offline it watches the player's distance to mark itself found and to spawn
 * or remove its driver and horse. Talking to the driver goes through TravelTalk, which writes a
 * dialogue script listing the other found posts. Picking one runs the <<travel>> command, which
 * finds the post nearest the conversation and starts its Journey. The journey shows a loading
 * card, moves the player, waits for the ground to load, lets the destination's Arrive place its
 * driver, horse and the player, and advances the world clock. The static Travelling flag blocks
 * new journeys, spawning and talk until it ends.
 */
namespace World
{
    using Alpha;
    using Animals;
    using Camera;
    using Core;
    using Dialogue;
    using Environment;
    using Interaction;
    using Net;
    using Player;
    using Story;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using UI.Pixel;
    using UnityEngine;

    /// <summary>
    /// Jano, a man with a horse by the road, who takes the player free of charge to any other travel post they know of, and no other.
    /// </summary>
    public class TravelPost : MonoBehaviour
    {
        public const string Speaker = "Jano";
        public const string DriverName = "Jano Dopravák";
        /// <summary>
        /// Passed to Outfitter.Dress as the looks value, so the driver's appearance does not change
        /// between spawns.
        /// </summary>
        const int DriverLooks = 1438041;                         // fixed, so Jano looks the same every time
        const float RoadSpeed = 8f;                              // km/h
        /// <summary>
        /// Multiplies the straight-line distance to stand in for road length; see MinutesTo.
        /// </summary>
        const float Winding = 1.3f;                              // road against the air
        /// <summary>
        /// Metres per world unit, used only in MinutesTo.
        /// </summary>
        const float Metres = 1.45f;
        const float FoundWithin = 16f;
        /// <summary>
        /// MakeWithin and DropBeyond leave a band from 60 to 90 units where Update neither spawns
        /// nor removes, so standing near one edge does not create and destroy the driver every
        /// check.
        /// </summary>
        const float MakeWithin = 60f;
        const float DropBeyond = 90f;
        /// <summary>
        /// Search radius handed to NavGrid.Place when finding a free spot, and the base size of the
        /// area loaded on arrival.
        /// </summary>
        const float Clear = 8f;
        static readonly List<TravelPost> Registered = new();

        public static IReadOnlyList<TravelPost> All => Registered;
        public static bool Travelling { get; private set; }

        /// <summary>The name in his list. Empty means the village, town, castle, church or inn on the map nearest to him.</summary>
        [Tooltip("Its name in Jano's list. Empty = the village, town, castle, church or inn on the map nearest it.")]
        public string displayName;

        /// <summary>
        /// Together with the story flag and the nearby map marker, this is one of three ways Found
        /// can become true.
        /// </summary>
        [Tooltip("Known from the start, without coming by it.")]
        public bool knownFromStart;
        public GameObject npcPrefab;
        public GameObject horsePrefab;

        /// <summary>Where the horse stands, from the post.</summary>
        [Tooltip("Where the horse stands, from the post.")]
        public Vector2 horseAt = new(2.2f, 0.3f);

        /// <summary>
        /// Cached result of the Place lookup; _placeLooked stops it being searched again once
        /// markers exist.
        /// </summary>
        MapMarker _place;
        bool _placeLooked;
        NpcBrain _driver;
        Horse _horse;
        /// <summary>
        /// Set once the player has taken the horse, so Make does not spawn another until the player
        /// has gone beyond DropBeyond or arrives here by travel.
        /// </summary>
        bool _taken;
        float _nextLook;
        bool _journeying;
        /// <summary>
        /// Stand spot chosen on arrival when the post itself lies in a private area; null means the
        /// post position is used.
        /// </summary>
        Vector2? _stand;

        /// <summary>
        /// Spaces become underscores so the id fits as a single argument in the
        /// &lt;&lt;travel&gt;&gt; command line.
        /// </summary>
        public string Id => name.Replace(' ', '_');
        string Flag => "travel post " + Id;
        /// <summary>
        /// Falls back from the display name to the nearest place marker's name, then to the object
        /// name.
        /// </summary>
        public string Name => !string.IsNullOrEmpty(displayName) ? displayName : Place is { } part && part != null ? part.Name : name;

        MapMarker Place
        {
            get
            {
                // If no markers are registered yet, nothing is cached, so a later call can still
                // search once they exist.
                if (_placeLooked || MapMarker.All.Count == 0) return _place;
                _placeLooked = true;
                // Only markers within 150 units count, compared as squared distances to avoid
                // square roots.
                var best = 150f * 150f;
                foreach (var part in MapMarker.All)
                    if (part != null && ((int)part.kind <= (int)MapMarker.Kind.Church || part.kind == MapMarker.Kind.Inn))
                    {
                        var away = ((Vector2)(part.transform.position - transform.position)).sqrMagnitude;
                        if (away < best) { best = away; _place = part; }
                    }
                return _place;
            }
        }

        /// <summary>
        /// The post is known when it starts known, when the player has been within FoundWithin or
        /// arrived here, or when its nearest map place is known.
        /// </summary>
        public bool Found
            => knownFromStart || StoryFlags.Is(Flag) || (Place != null && Place.Known);

        public Vector2 Position => transform.position;
        Vector2 Stand => _stand ?? Position;

        // ---------------------------------------------- bookkeeping ---

        void OnEnable() => Registered.Add(this);

        /// <summary>
        /// Also clears Travelling if this post's journey was still running, so other posts are not
        /// left blocked.
        /// </summary>
        void OnDisable()
        {
            Registered.Remove(this);
            Drop();
            if (_journeying) Travelling = _journeying = false;
        }

        void Update()
        {
            // In online play the post spawns nothing and removes anything it had spawned.
            if (Authority.Online)
            {
                if (_driver != null || _horse != null) Drop();
                return;
            }
            if (Time.time < _nextLook || Travelling) return;
            // Checks run twice a second, not every frame.
            _nextLook = Time.time + .5f;

            var player = PlayerMovement.Find();
            if (player == null) return;

            // Once the player rides, leads or holds the horse, it is theirs and no longer his to put away.
            if (_horse != null && (_horse.Rider != null || _horse.Led || _horse.Held))
            {
                _horse = null;
                _taken = true;
            }

            var distance = Vector2.Distance(player.transform.position, Position);
            if (distance < FoundWithin && !StoryFlags.Is(Flag))
                StoryFlags.Set(Flag, 1);

            // The first Make call spawns only the driver; the horse follows on the next check half
            // a second later.
            if (distance < MakeWithin) Make();
            else if (distance > DropBeyond)
            {
                Drop();
                _taken = false;
            }
        }

        /// <summary>
        /// With both false the method returns right after creating the driver; Arrive passes true
        /// so driver and horse appear together.
        /// </summary>
        void Make(bool both = false)
        {
            if (_driver == null && npcPrefab != null)
            {
                _driver = MakeDriver();
                if (!both) return;
            }
            // _taken keeps a horse the player has claimed from being replaced by a fresh one.
            if (_horse == null && horsePrefab != null && !_taken)
            {
                // Beside where he stands.
                NavGrid.Place(Stand + horseAt, Clear, out var at);
                _horse = RandomHorse.Make(horsePrefab, at, 0.6f, null);
            }
        }

        NpcBrain MakeDriver()
        {
            // Finds a walkable point within Clear of the stand spot, and the same point becomes
            // the driver's home below.
            NavGrid.Place(Stand, Clear, out var at);
            var body = BodyKit.Make(npcPrefab, at);
            body.name = DriverName;
            var brain = body.GetComponent<NpcBrain>();
            if (brain != null)
            {
                brain.faction = Core.Enums.Faction.Civilian;
                // A wander radius of one keeps him close to his post.
                brain.wanderRadius = 1f;
            }
            var outfit = Outfitter.Dress(brain, NpcKit.Find("peasant"), null, DriverLooks);
            if (outfit != null)
            {
                // He drives a horse. He is not about to draw anything off it.
                outfit.weapon = null;
                outfit.offHand = null;
                outfit.carried = new GameObject[0];
            }
            var speaker = body.GetComponent<DialogueSpeaker>();
            if (speaker == null) speaker = body.AddComponent<DialogueSpeaker>();
            speaker.speakerName = Speaker;
            speaker.displayName = DriverName;

            // He speaks through the dialogue manager, which runs <<travel>>.
            var talk = new GameObject("Travel Talk");
            talk.transform.SetParent(body.transform, false);
            talk.AddComponent<TravelTalk>().post = this;

            BodyKit.Wake(body);
            if (brain != null) brain.SetHome(at);
            return brain;
        }

        void Drop()
        {
            // A driver under script control, as during a conversation, is left in place and still
            // referenced.
            if (_driver != null && !_driver.IsScripted)
            {
                Destroy(_driver.gameObject);
                _driver = null;
            }
            // The horse is only his to put away until the player has it.
            if (_horse != null && _horse.Rider == null && !_horse.Led && !_horse.Held) Destroy(_horse.gameObject);
            // The reference is cleared either way, so a horse the player holds is forgotten rather
            // than destroyed.
            _horse = null;
        }

        // ------------------------------------------------ the fare ---

        /// <summary>The other posts the player knows of, nearest to this one first.</summary>
        public List<TravelPost> Destinations()
        {
            // Posts not yet found are left out, and so is this one.
            var all = new List<TravelPost>();
            foreach (var post in Registered)
                if (post != null && post != this && post.Found) all.Add(post);
            all.Sort((a, b) => Vector2.Distance(Position, a.Position).CompareTo(Vector2.Distance(Position, b.Position)));
            return all;
        }

        /// <summary>
        /// Example: 1000 units apart gives 1000 × 1.45 × 1.3 = 1885 m, 1.885 km at 8 km/h is 0.236
        /// h, or about 14.1 minutes.
        /// </summary>
        public float MinutesTo(TravelPost to)
            => Vector2.Distance(Position, to.Position) * Metres * Winding / 1000f / RoadSpeed * 60f;

        /// <summary>
        /// Matches the underscored Id, not the display name; returns null when no registered post
        /// has it.
        /// </summary>
        public static TravelPost Find(string id)
        {
            foreach (var post in Registered)
                if (post != null && post.Id == id) return post;
            return null;
        }

        /// <summary>He takes the player to <paramref name="to"/> and the clock goes on without them while he does.</summary>
        public void Take(TravelPost to)
        {
            // Ignored while online, for an unknown or identical destination, and while any journey
            // is running.
            if (Authority.Online) return;
            if (to == null || to == this || Travelling) return;
            StartCoroutine(Journey(to));
        }

        IEnumerator Journey(TravelPost to)
        {
            // The command runs inside a conversation, so the journey waits for it to end, then
            // gives up if the player changed or died meanwhile.
            var began = PlayerMovement.Find();
            while (DialogueManager.InConversation) yield return null;
            var player = PlayerMovement.Find();
            if (player == null || !player.IsAlive || player != began) yield break;
            Travelling = _journeying = true;

            var minutes = MinutesTo(to);
            // The card shows the time rounded to five minutes, at least five: 14.1 minutes gives
            // round(2.83) × 5 = 15. The clock later advances by the unrounded value.
            var spent = Mathf.Max(5, Mathf.RoundToInt(minutes / 5f) * 5);
            var card = new LoadingCard { Title = to.Name, Sub = Loc.F("{0} minutes on the road", spent) };
            LoadingScreen.Show(card);
            // Wait for the screen to be down, two seconds at most.
            var pause = Time.realtimeSinceStartup + 2f;
            while (!LoadingScreen.IsDown && Time.realtimeSinceStartup < pause) yield return null;

            // Faults are logged and not rethrown, so the coroutine still reaches the end where the
            // loading screen is hidden and Travelling cleared.
            try
            {
                // The player is taken off a busy mount and lets go of a led animal before being
                // moved, so neither is left behind in a half state.
                if (player.Riding != null && player.Riding.Busy) player.Riding.OffNow();
                if (player.Leading != null) player.Leading.Release();
                Teleport.Place(player.transform, to.Position);
                if (CameraMovement.Active != null) CameraMovement.Active.Snap();
            }
            catch (Exception fault) { Debug.LogException(fault); }

            // Wait, five seconds at most, for the ground and the village there to load.
            var want = new Rect(to.Position - Vector2.one * Clear * 1.5f, Vector2.one * (Clear * 3f));
            NavGrid.Want(want);
            pause = Time.realtimeSinceStartup + 5f;
            while ((!NavGrid.Known(want) || VillageStream.Busy) && Time.realtimeSinceStartup < pause) yield return null;

            try
            {
                to.Arrive(player);
                WorldClock.Instance?.Advance(minutes);
            }
            catch (Exception fault) { Debug.LogException(fault); }

            yield return LoadingScreen.Settle(0f);
            LoadingScreen.Hide();
            Travelling = _journeying = false;
        }

        /// <summary>
        /// Runs on the destination post. Any spare horse is removed and _taken reset, so Make(true)
        /// can spawn a fresh driver and horse here for the player to arrive beside.
        /// </summary>
        void Arrive(PlayerMovement player)
        {
            StoryFlags.Set(Flag, 1);
            if (_horse != null && _horse.Rider == null && !_horse.Led && !_horse.Held) Destroy(_horse.gameObject);
            _horse = null;
            _taken = false;

            // Where he stands: outside any private area.
            if (_driver == null) _stand = OffYards(Position);
            Make(true);

            // The player lands a unit below the stand spot, or 1.1 below the horse, snapped to a
            // walkable point within Clear.
            NavGrid.Place(_horse == null ? Stand + Vector2.down : (Vector2)_horse.transform.position + Vector2.down * 1.1f, Clear, out var at);
            Teleport.Place(player.transform, at);
            if (CameraMovement.Active != null) CameraMovement.Active.Snap();
        }

        /// <summary>A walkable place to stand outside any <see cref="PrivateArea"/>, by a road edge if one is near.</summary>
        static Vector2 OffYards(Vector2 at)
        {
            // The first pass accepts only points within one unit of a road edge; the second drops
            // that need. Each pass tries radii from 1.5 to 24 in steps of 1.5, at sixteen angles
            // 22.5° apart, nearest radius first.
            if (PrivateArea.At(at) == null) return at;
            for (var ring = 0; ring < 2; ring++)
            for (var radius = 1.5f; radius <= 24f; radius += 1.5f)
            for (var step = 0; step < 16; step++)
            {
                var angle = step * Mathf.PI / 8f;
                var where = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                if (PrivateArea.At(where) != null || !NavGrid.Walkable(where)) continue;
                if (ring == 0 && Road.EdgeDistance(where) > 1f) continue;
                return where;
            }
            // With nothing suitable found, the original point is used.
            return at;
        }

        // ---------------------------------------------- dialogue command ---

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Commands()
        {
            // Registered once after the first scene load. The argument is the destination id, and
            // the departure post is the one nearest the conversation's point, else the player,
            // else the world origin.
            DialogueManager.RegisterCommand("travel", (conversation, command) =>
            {
                var post = Find(command.Arg(0, ""));
                var at = conversation != null && conversation.Near is { } near ? near : (Vector2)(PlayerMovement.Find() is { } p ? p.transform.position : Vector3.zero);
                var from = Nearest(at);
                if (post == null || from == null) Debug.LogWarning("[Travel] <<travel " + command.Arg(0, "") + ">>: no such post here.");
                else from.Take(post);
                return false;
            });
        }

        /// <summary>
        /// Null entries count as infinitely far; returns null when no posts are registered.
        /// </summary>
        static TravelPost Nearest(Vector2 at)
        {
            TravelPost best = null;
            var nearest = float.MaxValue;
            foreach (var post in Registered)
            {
                var gap = post != null ? (post.Position - at).sqrMagnitude : float.MaxValue;
                if (gap < nearest) { nearest = gap; best = post; }
            }
            return best;
        }

        void OnDrawGizmos()
        {
            // Draws the post and, as a box, where the horse is set relative to it.
            Gizmos.color = new Color(.8f, .6f, .2f, .9f);
            Gizmos.DrawWireSphere(transform.position, .6f);
            Gizmos.DrawWireCube(transform.position + (Vector3)horseAt, new Vector3(1.6f, .6f));
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(.8f, .6f, .2f, .3f);
            // Shows the radius within which walking up marks the post found.
            Gizmos.DrawWireSphere(transform.position, FoundWithin);
        }
    }

    /// <summary>
    /// Lets the player talk to Jano and pick where to be taken.
    /// </summary>
    public class TravelTalk : MonoBehaviour, IInteractable
    {
        public TravelPost post;
        Character _body;
        DialogueScript _script;
        /// <summary>
        /// _enabled is what the Interactable setter writes; _talking blocks a second conversation
        /// while one runs.
        /// </summary>
        bool _talking, _enabled = true;

        /// <summary>
        /// Closed while any journey runs, in online play, in another conversation, if the driver is
        /// dead or a bandit, or while the player is on a busy mount.
        /// </summary>
        public bool Interactable
        {
            get
            {
                if (!_enabled || !isActiveAndEnabled || _talking || post == null || DialogueManager.InConversation) return false;
                if (TravelPost.Travelling || Authority.Online) return false;
                if (_body != null && (!_body.IsAlive || _body.faction == Core.Enums.Faction.Bandit)) return false;
                var player = PlayerMovement.Find();
                return player != null && (player.Riding == null || !player.Riding.Busy);
            }
            set => _enabled = value;
        }

        public string InteractionText => Loc.T("Talk");
        public Vector3? PromptAt => transform.position + Vector3.up * 1.6f;

        void Awake()
        {
            _body = GetComponentInParent<Character>();
            // A small trigger circle on the talk object so the player can interact with the
            // driver.
            var trigger = gameObject.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            trigger.radius = .5f;
        }

        void OnDestroy()
        {
            // The script asset is created at runtime, so it is destroyed with this component.
            if (_script != null) Destroy(_script);
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted()
        {
            if (Interactable) StartCoroutine(Talk());
        }

        IEnumerator Talk()
        {
            // Rebuilt every time, because it lists where the player has actually been, and that changes.
            if (_script == null)
            {
                _script = ScriptableObject.CreateInstance<DialogueScript>();
                _script.name = TravelPost.Speaker;
            }
            // The same script object is reused; only its source is rewritten and recompiled on
            // each talk.
            _script.source = Write(post.Destinations());
            _script.Compile();

            var player = PlayerMovement.Find();
            var conversation = DialogueManager.Play(_script, near: transform.position);
            // No hold or look-at is applied if the dialogue manager did not start the
            // conversation.
            if (conversation == null) yield break;
            _talking = true;

            // Only characters this coroutine took control of are released afterwards, so control
            // held by other scripts is left alone.
            var heldPlayer = Hold(player);
            var heldThem = Hold(_body);
            if (_body != null && player != null)
            {
                _body.ScriptLookAt(player.transform);
                player.ScriptLookAt(_body.transform);
            }
            while (!conversation.IsOver) yield return null;

            if (heldPlayer && player != null) player.ReleaseScriptControl(false);
            if (heldThem && _body != null && _body.IsScripted) _body.ReleaseScriptControl(true);
            _talking = false;
        }

        /// <summary>
        /// Returns false for null or already scripted characters, which tells the caller not to
        /// release them later.
        /// </summary>
        static bool Hold(Character character)
        {
            if (character == null || character.IsScripted) return false;
            character.TakeScriptControl();
            return true;
        }

        /// <summary>
        /// Each destination becomes an option whose branch speaks one line, runs &lt;&lt;travel
        /// id&gt;&gt; and ends. A final option leaves without travelling. With no destinations,
        /// only one line and an end are written.
        /// </summary>
        string Write(List<TravelPost> places)
        {
            const string who = TravelPost.Speaker;
            var script = new StringBuilder("=== start ===\n");
            if (places.Count == 0)
            {
                Line(script, who, "You haven't been anywhere yet that I could take you, so have a look round the country first, and when you know where you want to go, come back and I'll take you.");
                script.Append("-> END\n");
                return script.ToString();
            }
            Line(script, who, "Well, where's it to be? I'll take you anywhere a horse can get through, and you needn't reach for your purse, I don't take a single denar off my friends.");
            foreach (var destination in places)
            {
                script.Append("+ \"").Append(Escape(destination.Name)).Append("\"\n");
                script.Append("    ");
                Line(script, who, "Get up on the horse then, before it changes its mind, and hold on, the road's a rough one.");
                script.Append("    <<travel ").Append(destination.Id).Append(">>\n");
                script.Append("    -> END\n");
            }
            script.Append("+ \"").Append(Escape(Loc.T("Nowhere, I only stopped by."))).Append("\"\n");
            script.Append("    ");
            Line(script, who, "Then don't keep me standing here for nothing, the horse wants feeding and so do I.");
            script.Append("    -> END\n");
            return script.ToString();
        }

        static void Line(StringBuilder script, string who, string english)
        {
            // Text is localized before escaping, so translated lines get the same escaping.
            script.Append(who).Append(": \"").Append(Escape(Loc.T(english))).Append("\"\n");
        }

        static string Escape(string text)
            => text.Replace("\\", "").Replace("\"", "\\\"").Replace("{", "\\{").Replace("}", "\\}");
    }
}
