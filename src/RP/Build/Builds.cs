using System;
using System.Collections.Generic;
using Core;
using Interaction;
using Modes.Rp;
using Net;
using Net.Wire;
using Player;
using RP.Camp;
using Storage;
using Work.Glue;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RP.Build
{
    /// <summary>
    /// Builds is what holds the network's ear to the player-built structures: the
    /// book itself, the answer to "what does this tile hold", and the views that make
    /// a shelter a thing that is there.
    ///
    /// The Campfires pattern, applied to structures: one book on the host, its
    /// published facts copied on clients, no scene objects travelling, and every
    /// change shown through Tell or Removed.
    /// </summary>
    public static class Builds
    {
        // The book itself, and on a client the facts the host has told.
        // Restore edits the one book in place rather than making another.
        public static readonly BuildBook Book = new BuildBook();
        public static readonly Dictionary<uint, BuildState> Told = new Dictionary<uint, BuildState>();

        private static readonly Dictionary<uint, BuildView> Views = new Dictionary<uint, BuildView>();
        private static readonly List<BuildState> Gone = new List<BuildState>();
        /// <summary>
        /// One list serves both ForFires and Fires, and each call clears it, so use the result
        /// before the next call.
        /// </summary>
        private static readonly List<ValueTuple<Footprint, float>> Taken = new List<ValueTuple<Footprint, float>>();

        // The rules and size of the published facts, rebuilt by replaying them.
        private static readonly BuildBook ClientMirror = new BuildBook();

        /// <summary>
        /// Below zero marks "no step yet", so the first step dries and smokes nothing.
        /// </summary>
        private static double _lastDry = -1.0;
        private static double _lastRot;

        public static bool Active { get { return Campfires.Active; } }
        public static double Now { get { return Campfires.Now; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Book.Clear();
            Told.Clear();
            Views.Clear();
            Changed = null;
            Removed = null;
        }

        /// <summary>
        /// What this game knows right now: the one book, or on a client the
        /// host's published facts.
        /// </summary>
        public static IReadOnlyDictionary<uint, BuildState> Known
        {
            get
            {
                // A client answers only from what the host has told it.
                return Authority.IsClient ? Told : Book.Builds;
            }
        }

        public static BuildState Get(uint id)
        {
            BuildState b;
            return Known.TryGetValue(id, out b) ? b : null;
        }

        /// <summary>The structures, as the fire rules see them: every footprint, with the same margin.</summary>
        public static List<ValueTuple<Footprint, float>> ForFires()
        {
            Taken.Clear();
            foreach (var b in Known.Values)
                Taken.Add(new ValueTuple<Footprint, float>(b.Footprint, 0.5f));
            return Taken;
        }

        /// <summary>The fires, as the place rules see them (a shape may not cut one down).</summary>
        public static List<ValueTuple<Footprint, float>> Fires()
        {
            Taken.Clear();
            foreach (var f in Campfires.Known.Values)
                Taken.Add(new ValueTuple<Footprint, float>(CampBook.FootprintAt(f.X, f.Y), 0.5f));
            return Taken;
        }

        /// <summary>
        /// The one place's-refusal string, or null. The build preview asks this and
        /// Place asks this; there is no second list of what a spot may hold.
        /// </summary>
        public static string CannotPlace(Player.Character who, BuildKind kind, Vector2 at, bool turned)
        {
            if (!Active || who == null) return "There is no such thing to build.";
            string faction = FactionQuery.FactionOf(who);
            ulong actor = Dressing.ActorOf(who);
            // A client checks against a copy of the told facts, so its preview asks the same rules
            // the host will.
            return (Authority.IsClient ? Mirror() : Book)
                .CannotPlace(kind, at.x, at.y, turned, actor, faction, new WorldGround(who), Fires());
        }

        /// <summary>
        /// A client mirror, rebuilt from the facts every time one arrives: rules and
        /// size only, which is every question a place may be asked from a preview.
        /// </summary>
        private static BuildBook Mirror()
        {
            // The mirror is rebuilt on every call, so its cost grows with the number of told
            // structures.
            ClientMirror.Clear();
            foreach (var b in Told.Values) ClientMirror.Put(b);
            return ClientMirror;
        }

        /// <summary>The host places a structure; why holds the refusal.</summary>
        public static bool Place(Player.Character who, BuildKind kind, Vector2 at, bool turned, out string why)
        {
            // Set first so every early return still carries a refusal.
            why = "There is no such thing to build.";
            if (!Active || who == null || !Authority.Decides) return false;
            var spec = BuildSpecs.Of(kind);
            if (spec == null) return false;
            // Only a kind that joins keeps the turn.
            bool joined = turned && spec.Joins;

            var b = Book.Place(kind, at.x, at.y, joined, Dressing.ActorOf(who), FactionQuery.FactionOf(who),
                Now, new WorldGround(who), out why, Fires());
            if (b == null) return false;

            // Sasov leaders have the structure given outright and raised at once.
            if (FactionWorld.LeadsSasov(who))
            {
                // Given and raised before Tell, so the first news clients hear is already the
                // finished structure.
                BuildBook.Give(b);
                Raised(b, who);
            }

            Tell(b);
            return true;
        }

        /// <summary>
        /// After a raising: the owner's body, or the worker if it is the owner,
        /// is handed the key of a structure that stores things.
        /// </summary>
        public static void Raised(BuildState b, Player.Character worker)
        {
            // Only structures that store things have a key; a Store of zero or less gives none.
            if (b == null || b.Spec.Store <= 0) return;
            // The owner's body comes first. Failing that, the worker gets the key only if it is
            // the owner, and otherwise nobody does.
            Player.Character owner = CampOffers.BodyOf(b.Owner)
                ?? (Dressing.ActorOf(worker) == b.Owner ? worker : null);
            var inv = owner != null ? owner.GetComponentInChildren<Player.CharacterInventory>() : null;
            if (inv != null) KeyItems.Give(inv, b.KeyId, Loc.T("the log shed"), 1);
        }

        /// <summary>Show a changed structure and tell everyone watching.</summary>
        public static void Tell(BuildState b)
        {
            if (b == null) return;
            Show(b);
            if (Changed != null) Changed(b);
        }

        public static event Action<BuildState> Changed;
        public static event Action<uint> Removed;

        // ----------------------------------------------- Facts and the views

        /// <summary>Remove a structure; where this machine decides, its store is spilled first.</summary>
        public static void Forget(uint id)
        {
            // Spill reads the structure from the book, so it must run before Remove or nothing
            // spills.
            if (Authority.Decides) Spill(id);
            Book.Remove(id);
            Unshow(id);
            if (Removed != null) Removed(id);
        }

        private static void Spill(uint id)
        {
            var state = Book.Get(id);
            if (state == null || state.Spec == null || state.Spec.Store <= 0) return;
            // The store is found only through a hash of "build/" and the id.
            var c = Chest.Find(new WorldKey(Fnv.Hash64("build/" + id)));
            if (c == null) return;
            Storage.StorageModel model = c.Model;
            // Items land half a footprint plus 0.5 below the centre, just outside the structure.
            Vector2 at = new Vector2(state.X, state.Y - state.Footprint.HalfY - 0.5f);
            for (int i = 0; i < model.Count; i++)
            {
                var stack = model[i];
                var def = stack.Count > 0 && !string.IsNullOrEmpty(stack.Id)
                    ? Saving.Content.Item("item/" + stack.Id) : null;
                if (def == null) continue;
                Net.Items.WorldItems.Spawn(def, stack.Count,
                    at + new Vector2((i % 4 - 1.5f) * 0.30f, -(i / 4) * 0.25f), default,
                    Net.Items.Instances.Of(def, stack.Tag));
            }
            // Emptied after spawning so the contents cannot be dropped a second time.
            model.Clear();
        }

        public static void Heard(BuildState b)
        {
            if (b == null) return;
            Told[b.Id] = b;
            Show(b);
        }

        public static void HeardGone(uint id)
        {
            Told.Remove(id);
            Unshow(id);
        }

        /// <summary>New book, fresh views: a restart's, or the load's.</summary>
        public static void Restore(List<BuildState> builds)
        {
            // The keys are copied first because the book is cleared next; only the old book's
            // views are removed.
            foreach (uint id in new List<uint>(Book.Builds.Keys)) Unshow(id);
            Book.Clear();
            foreach (var b in builds)
            {
                Book.Put(b);
                Show(b);
            }
        }

        private static void Show(BuildState b)
        {
            BuildView v;
            // A destroyed view compares equal to null in Unity, so it is made again here.
            if (!Views.TryGetValue(b.Id, out v) || v == null) Views[b.Id] = v = BuildView.Make(b);
            v.Shown(b);
        }

        private static void Unshow(uint id)
        {
            BuildView v;
            if (Views.TryGetValue(id, out v) && v != null) UnityEngine.Object.Destroy(v.gameObject);
            Views.Remove(id);
        }

        /// <summary>A world come up fresh shows its book.</summary>
        public static void ShowAll()
        {
            foreach (var b in Known.Values) Show(b);
        }

        public static void ForgetAll()
        {
            foreach (var v in Views.Values) if (v != null) UnityEngine.Object.Destroy(v.gameObject);
            Views.Clear();
            Told.Clear();
        }

        // ------------------------------------------------------ The clock

        /// <summary>The host's step: visits, smoking and drying, gardens, and once a minute rot.</summary>
        internal static void Step()
        {
            double now = Now;
            foreach (var p in Roster.All)
                if (p != null && p.Body != null && p.Body.IsAlive)
                    Book.Visit(Dressing.ActorOf(p.Body), p.Body.transform.position.x, p.Body.transform.position.y, now);
            if (!Authority.Online)
            {
                var mine = Roster.Local != null ? Roster.Local.Body : null;
                if (mine != null && mine.IsAlive)
                    Book.Visit(Dressing.ActorOf(mine), mine.transform.position.x, mine.transform.position.y, now);
            }

            // Elapsed is 0 on the first step, when the clock goes backwards, or after a gap of
            // more than 48*60 = 2880, so a long pause does no catch-up work.
            double elapsed = _lastDry < 0 || now < _lastDry || now - _lastDry > 48 * 60
                ? 0
                : now - _lastDry;
            _lastDry = now;
            float rain = Campfires.Rain;
            foreach (var b in Book.Builds.Values)
            {
                // Tell when smoking or drying changed it, or when a smoker's fuel ran out.
                bool smoked = b.Spec.Smokes && b.Fuel > 0;
                bool drafting = b.Fuel > 0;
                bool wallsChanged = b.Spec.Smokes
                    ? BuildBook.Smoke(b, elapsed)
                    : b.Rack != null && BuildBook.Dry(b, elapsed, rain);
                if (wallsChanged) Tell(b);
                else if (smoked && drafting && b.Fuel <= 0) Tell(b);
                // A garden bed may be told a second time in the same step.
                if (b.Kind == BuildKind.GardenBed && Garden.Step(b, elapsed, rain, World.Growing.On, now))
                    Tell(b);
            }
            // Rot runs at most once per 60 of Now; _lastRot starts at 0.
            if (now >= _lastRot && now - _lastRot < 60) return;
            _lastRot = now;
            // Rot takes structures out of the book itself; this loop only updates the views and
            // listeners.
            Book.Rot(now, Gone);
            foreach (var g in Gone)
            {
                Unshow(g.Id);
                if (Removed != null) Removed(g.Id);
            }
        }
    }

    /// <summary>The clock: a 2-second Update beside the other RP books' clocks, dormant when the game isn't on.</summary>
    public sealed class BuildRunner : MonoBehaviour
    {
        private static BuildRunner _runner;
        private float _due;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Guarded so there is one runner and one sceneLoaded handler.
            if (_runner != null) return;
            var go = new GameObject("Builds") { hideFlags = HideFlags.HideAndDontSave };
            // Kept across scene loads so the clock never stops.
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<BuildRunner>();
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // After a load, ShowAll remakes any view that is missing.
            if (Builds.Active) Builds.ShowAll();
        }

        private void Update()
        {
            if (!Builds.Active || !Authority.Decides) return;
            // _due starts at 0, so the first active frame steps at once, then every 2 seconds of
            // scaled time.
            if ((_due -= Time.deltaTime) > 0) return;
            _due = 2f;
            Builds.Step();
        }
    }
}
