/*
 * Keeps the host's registry of replicated NPC brains, runs their per-frame upkeep, and on every
 * peer turns incoming gesture and body events into animation. Brains that wake while serving are
 * queued in Waking, then given an id, a binding and a store claim by Track on the next server
 * frame. ByObject, ById and Tracks index the same NpcTrack objects and are emptied together when
 * replication starts or stops. At most every 0.1 seconds the server frame re-signs what each NPC
 * holds, sends bandage and drag edges, ages corpses, forgets tracks whose brain is gone, and then
 * watches player bodies' tending. NpcNetRunner, added beside the session, calls this each
 * LateUpdate alongside the other subsystems' frames.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net.Bodies;
using Net.Replication;
using Net.Session;
using Net.Wire;
using Player;
using Saving;
using UnityEngine;

namespace Net.Npcs
{
    public static class NpcNet
    {
        /// <summary>
        /// Keyed by the brain's GameObject; Forget finds the entry by value, so the key need not
        /// still be alive.
        /// </summary>
        static readonly Dictionary<GameObject, NpcTrack> ByObject = new Dictionary<GameObject, NpcTrack>();
        /// <summary>
        /// Keyed by the raw id value, and holds only tracks that were given a non-None id.
        /// </summary>
        static readonly Dictionary<uint, NpcTrack> ById = new Dictionary<uint, NpcTrack>();
        static readonly List<NpcTrack> Tracks = new List<NpcTrack>();
        /// <summary>
        /// Brains seen waking, or already present when serving began; ServerFrame drains this list
        /// on every frame.
        /// </summary>
        static readonly List<NpcBrain> Waking = new List<NpcBrain>();
        /// <summary>
        /// Reused buffer that AllBrains clears and refills on each read, so an earlier result
        /// changes under a caller who kept it.
        /// </summary>
        static readonly List<NpcBrain> Brains = new List<NpcBrain>();
        /// <summary>
        /// One writer shared by every outgoing event; each send resets it, then writes and sends in
        /// one go.
        /// </summary>
        static readonly BitWriter Scratch = new BitWriter(64);
        /// <summary>
        /// Not reset by Clear, so the missing-key warning is logged at most once between runtime
        /// resets.
        /// </summary>
        static bool _warnedUnkeyed;
        /// <summary>
        /// Time before which the throttled part of ServerFrame is skipped.
        /// </summary>
        static float _nextSlow;

        /// <summary>
        /// Seconds a corpse lies after a player was last near it, unless CorpseFor sets another
        /// span; CorpseNear is that nearness distance.
        /// </summary>
        public const float CorpseSeconds = 600f;
        public const float CorpseNear = 34f;

        /// <summary>
        /// True only on the host; every tracking and sending path checks this first.
        /// </summary>
        public static bool Serving => ReplicationRuntime.Server != null;

        public static List<NpcBrain> AllBrains
        {
            get
            {
                Brains.Clear();
                foreach (NpcTrack t in Tracks)
                    if (t.Brain != null) Brains.Add(t.Brain);
                return Brains;
            }
        }

        public static int Count => Tracks.Count;

        internal static List<NpcTrack> Tracked => Tracks;

        /// <summary>
        /// Runs when the runtime resets, so tables and the warning flag from an earlier play
        /// session do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Clear();
            _warnedUnkeyed = false;
        }

        /// <summary>
        /// Each handler is unsubscribed before it is added, so a second Boot leaves one
        /// subscription, not two. Event 129 carries gestures and 130 carries body events.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            NetEntities.RegisterAdapter(NpcAdapter.Instance);
            ReplicationRuntime.Started -= OnStarted;
            ReplicationRuntime.Started += OnStarted;
            ReplicationRuntime.Stopped -= OnStopped;
            ReplicationRuntime.Stopped += OnStopped;
            Character.Woke -= OnWoke;
            Character.Woke += OnWoke;
            NpcBrain.Gestured -= OnGestured;
            NpcBrain.Gestured += OnGestured;
            NetEvents.On(129, OnGesture, true);
            NetEvents.On(130, OnBodyEvent, true);
        }

        static void OnStarted()
        {
            // Starts empty, so no tracks from a previous run survive a restart.
            Clear();
            NetSession s = NetSession.Instance;
            if (s == null) return;
            // Beside the session, so it only runs while replicated.
            if (!s.TryGetComponent(out NpcNetRunner _)) s.gameObject.AddComponent<NpcNetRunner>();
            // Only the host queues the NpcBrains that already exist; clients only add the runner.
            if (!Serving) return;
            foreach (Character c in Character.All)
                if (c is NpcBrain b) Waking.Add(b);
        }

        static void OnStopped() { Clear(); }

        static void Clear()
        {
            ByObject.Clear();
            ById.Clear();
            Tracks.Clear();
            Waking.Clear();
            Brains.Clear();
            // PlayerTends is cleared too, so after a restart the first tending a player does is
            // sent as a fresh begin.
            PlayerTends.Clear();
        }

        static void OnWoke(Character c)
        {
            // Puppets are left out: they mirror the host and are never tracked themselves.
            if (c is NpcBrain b && Serving && c.NetMode != BodyMode.Puppet) Waking.Add(b);
        }

        // Makes a brain replicated: an id, an archetype, and a row its state lands in. Asking
        // for an id the brain already holds just hands that id back.
        public static NetId Track(NpcBrain brain, Binding? binding = null, string key = null)
        {
            // None on a client, for a missing brain, or for a puppet.
            if (!Serving || brain == null || brain.NetMode == BodyMode.Puppet) return NetId.None;
            // Already tracked with an id: answered, not rebound.
            if (ByObject.TryGetValue(brain.gameObject, out NpcTrack had) && !had.Id.IsNone) return had.Id;

            Binding b;
            if (binding.HasValue) b = binding.Value;
            else
            {
                // With no binding given, the brain must have a world key. A key value of 255, for
                // example, yields the store key "w:00000000000000ff".
                WorldKey key2 = SceneEntities.KeyOf(brain.gameObject);
                if (key2.IsNone)
                {
                    if (!_warnedUnkeyed)
                    {
                        _warnedUnkeyed = true;
                        Debug.LogWarning($"[net] NPC {brain.name} has no world key (no SaveKey, not a scene object): not replicated");
                    }
                    return NetId.None;
                }
                b = Binding.Scene(key2);
                if (key == null) key = "w:" + key2.Value.ToString("x16");
            }

            // Already dead in the store: it is not brought back.
            if (key != null && NpcStore.Book.IsDead(key, NpcStore.Now, b.Kind == BindingKind.Body))
            {
                // The store's record wins: an NPC it lists as dead is destroyed instead of
                // tracked. The roster flag passed to IsDead is true for body bindings.
                Object.Destroy(brain.gameObject);
                return NetId.None;
            }

            // The track is registered before the id is requested, so it is in Tracks even when
            // NetEntities.Add answers None.
            var t = new NpcTrack(brain) { Key = key, Roster = b.Kind == BindingKind.Body };
            ByObject[brain.gameObject] = t;
            Tracks.Add(t);

            NetId id = NetEntities.Add(brain.gameObject, EntityKind.Npc, in b);
            t.Id = id;
            if (!id.IsNone)
            {
                ById[id.Value] = t;
                // A body replicates the brain, not itself, so it carries the brain's id.
                var body = NetBody.Of(brain);
                // The body learns the brain's id, so IdOf gives the same answer from either
                // object.
                if (body is not null) body.Id = id;
            }
            // The store claims the track whether or not an id was issued.
            NpcStore.Claim(t);
            return id;
        }

        // A world that loaded its NPCs again makes the ones we replicated stale: their
        // rows hold what was in memory, not what is on disk now.
        internal static void Restored()
        {
            // Only the host reconciles against the reloaded store.
            if (!Serving) return;
            Dropped.Clear();
            foreach (NpcTrack t in Tracks)
            {
                if (t.Brain == null || t.Key == null) continue;
                // Tracks the store now lists as dead are collected first and handled after the
                // scan.
                if (NpcStore.Book.IsDead(t.Key, NpcStore.Now, t.Roster)) Dropped.Add(t);
                else NpcStore.Claim(t);
            }
            foreach (NpcTrack t in Dropped)
            {
                if (!t.Id.IsNone) NetEntities.Remove(t.Id, DespawnReason.Destroyed);
                Object.Destroy(t.Brain.gameObject);
                // Clearing Brain means the next throttled pass sees a null brain and forgets the
                // track.
                t.Brain = null;
            }
            Dropped.Clear();
        }

        // Sets how long a tracked brain's corpse lies, near players or not. False if it is not tracked.
        public static bool CorpseFor(NpcBrain brain, float seconds)
        {
            if (brain == null || !ByObject.TryGetValue(brain.gameObject, out NpcTrack t)) return false;
            // CorpseAnyway stops nearby players from refreshing the corpse timer, so the span
            // counts from death.
            t.CorpseFor = seconds;
            t.CorpseAnyway = true;
            return true;
        }

        // Removes an NPC, its replicated row and whatever corpse it left.
        public static void Drop(NpcBrain brain)
        {
            if (brain == null) return;
            // Only the replicated row is removed here; the track itself is forgotten on a later
            // pass, once its destroyed brain reads as null.
            if (ByObject.TryGetValue(brain.gameObject, out NpcTrack t) && !t.Id.IsNone)
                NetEntities.Remove(t.Id, DespawnReason.Destroyed);
            // The corpse is looked up from the brain's children before the brain is destroyed.
            GameObject corpse = CorpseOf(brain);
            Object.Destroy(brain.gameObject);
            if (corpse != null) Object.Destroy(corpse);
        }

        // Put an NPC away: a living one with a key has its state kept in the store, then it is dropped.
        public static void Shelve(NpcBrain brain)
        {
            // Only a living, tracked brain with a non-empty key is kept in the store, inside a
            // ContentRefs scope; any other brain is simply dropped.
            if (brain != null && brain.IsAlive && ByObject.TryGetValue(brain.gameObject, out NpcTrack t) && !string.IsNullOrEmpty(t.Key))
                using (SaveWorld.ContentRefs()) NpcStore.Book.Keep(NpcStore.RecordOf(t));
            Drop(brain);
        }

        internal static NpcTrack TrackOf(GameObject go)
        {
            return go != null && ByObject.TryGetValue(go, out NpcTrack t) ? t : null;
        }

        internal static NpcTrack TrackOf(NetId id)
        {
            return ById.TryGetValue(id.Value, out NpcTrack t) ? t : null;
        }

        public static string KeyOf(NpcBrain brain)
        {
            return brain != null && ByObject.TryGetValue(brain.gameObject, out NpcTrack t) ? t.Key : null;
        }

        public static NpcBrain ByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A linear scan that matches only living brains, so a dead NPC's key answers null.
            foreach (NpcTrack t in ByObject.Values)
                if (t.Brain != null && t.Brain.IsAlive && t.Key == key) return t.Brain;
            return null;
        }

        // A body the replicator knows is its brain's own, so both say that id: whichever of the two a
        // caller starts from answers the same on a host and on a client.
        public static NetId IdOf(Character c)
        {
            if (c == null) return NetId.None;
            // Order: the tracked brain's id, then the id its body carries, then whatever id the
            // registry holds for the object.
            if (ByObject.TryGetValue(c.gameObject, out NpcTrack t)) return t.Id;
            NetBody body = NetBody.Of(c);
            if (body != null && !body.Id.IsNone) return body.Id;
            return NetEntities.IdOf(c.gameObject);
        }

        // The same id, falling back to the registry's id of the body or its parent.
        public static uint IdOfAny(Character c)
        {
            if (c == null) return 0u;
            NetId own = IdOf(c);
            if (!own.IsNone) return own.Value;
            EntityRegistry reg = ReplicationRuntime.Registry;
            // 0 when no id is found anywhere.
            return reg == null ? 0u : reg.IdOfOrParent(c.gameObject).Value;
        }

        public static Character CharacterOf(uint id)
        {
            // 0 stands for no id. The character is searched under the found object, so the id can
            // belong to a parent.
            if (id == 0u) return null;
            GameObject go = NetEntities.Find(new NetId(id));
            return go != null ? go.GetComponentInChildren<Character>() : null;
        }

        internal static void ServerFrame(float now)
        {
            if (!Serving) return;
            // Waking is drained every frame; only the work below is throttled.
            if (Waking.Count > 0)
            {
                for (int i = 0; i < Waking.Count; i++)
                {
                    NpcBrain b = Waking[i];
                    // Tracking skips one that is inactive or still being spawned.
                    if (b != null && b.isActiveAndEnabled && !RosterSpawner.Spawning(b)) Track(b);
                }
                // Cleared even for brains skipped as inactive or still spawning, so those are not
                // tracked from this queue.
                Waking.Clear();
            }
            if (now < _nextSlow) return;
            // The slow part runs at most once per 0.1 seconds of game time.
            _nextSlow = now + 0.1f;

            // A scene unloaded under the ones we were holding.
            Dropped.Clear();
            foreach (NpcTrack t in Tracks)
            {
                // A null brain means it was destroyed, for example by a scene unloading; such
                // tracks are removed after the loop, because Forget edits Tracks.
                if (t.Brain == null) { Dropped.Add(t); continue; }
                Held(t);
                BodyEvents(t);
                Corpse(t, now);
            }
            foreach (NpcTrack t in Dropped) Forget(t);
            PlayersTending();
        }

        /// <summary>
        /// Any tool other than Stitch begins as a bandage.
        /// </summary>
        static BodyEventKind Begun(Bandaging.Tool tool)
        {
            return tool == Bandaging.Tool.Stitch ? BodyEventKind.StitchBegin : BodyEventKind.BandageBegin;
        }

        // The player-bodied characters. They are not NpcTracks, so the tending they do is found by
        // watching each character's bandaging.
        static readonly Dictionary<Character, (Character who, Bandaging.Tool tool)> PlayerTends =
            new Dictionary<Character, (Character, Bandaging.Tool)>();

        /// <summary>
        /// Characters to remove from PlayerTends, gathered first because a dictionary cannot change
        /// while it is enumerated.
        /// </summary>
        static readonly List<Character> TendGone = new List<Character>();

        static void PlayersTending()
        {
            foreach (PlayerSlot slot in Roster.All)
            {
                Character c = slot?.Body;
                if (c == null || c.Bandaging == null) continue;
                uint body = IdOfAny(c);
                Bandaging bd = c.Bandaging;
                // The patient counts only while bandaging is active and the tender is alive;
                // otherwise who is null.
                Character who = bd.Active && c.IsAlive ? bd.Patient : null;
                var now = (who, bd.Using);
                PlayerTends.TryGetValue(c, out var before);
                // A body with no id sends nothing and records nothing, so its tending is picked up
                // once it has an id.
                if (body == 0) continue;
                // Kneeling on one and freshening the same dressing is no change worth sending.
                if (who != before.who || (who != null && now.Using != before.tool))
                {
                    // A change of patient or tool sends an end before the new begin, so a receiver
                    // never holds two dressings at once.
                    if (before.who != null) SendPlayerBody(body, BodyEventKind.BandageEnd);
                    // Tending oneself sends 0 as the other id; OnBodyEvent maps 0 back to the body
                    // itself.
                    if (who != null) SendPlayerBody(body, Begun(now.Using), who == c ? 0 : IdOfAny(who));
                    // The remembered state changes only when something was sent.
                    PlayerTends[c] = now;
                }
            }
            foreach (var kv in PlayerTends)
                if (kv.Key == null || !kv.Key.IsAlive) TendGone.Add(kv.Key);
            foreach (Character c in TendGone) PlayerTends.Remove(c);
            TendGone.Clear();
        }

        static void SendPlayerBody(uint body, BodyEventKind kind, uint other = 0)
        {
            Scratch.Reset();
            // The Npc field here holds a player body's id; receivers resolve it the same way as an
            // NPC's.
            var ev = new BodyEvent { Npc = body, Kind = kind, Other = other };
            ev.Write(Scratch);
            // Sent only to peers interested in that body.
            NetEvents.ToInterest(new NetId(body), 130, Scratch);
        }

        static void Forget(NpcTrack t)
        {
            Tracks.Remove(t);
            if (!t.Id.IsNone) ById.Remove(t.Id.Value);
            // ByObject is searched by value, so the entry is found even when the brain object is
            // already gone.
            GameObject found = null;
            foreach (var kv in ByObject) if (kv.Value == t) { found = kv.Key; break; }
            if (found is not null) ByObject.Remove(found);
            // TalkNet is told as well, so it can release whatever it holds for this id.
            TalkNet.Forget(t.Id);
        }

        // What an NPC carries is sent only when it changes. A signature of what is in hand and on
        // the belt, and only a change being sent.
        static void Held(NpcTrack t)
        {
            CharacterInventory inv = t.Inventory;
            if (inv == null) return;
            // An order-sensitive hash of the two hands, the shield and belt slots 0 to 4.
            int sig = 17;
            sig = sig * 31 + Sig(inv.CurrentWeaponHeld);
            sig = sig * 31 + Sig(inv.OffHandHeld);
            sig = sig * 31 + Sig(Shield.On(t.Brain));
            for (int i = 0; i < 5; i++) sig = sig * 31 + Sig(inv.InSlot(i));
            // An unchanged signature does nothing.
            if (t.HeldKnown && sig == t.HeldSignature) return;
            bool seen = t.HeldKnown;
            t.HeldSignature = sig;
            t.HeldKnown = true;
            // Rearmed runs on every change, including the first signature.
            t.Rearmed();
            // The first signature only records a baseline; later changes touch the id so
            // replication sends the entity again.
            if (seen && !t.Id.IsNone) NetEntities.Touch(t.Id);
        }

        // A held thing by its identity; an empty hand answers 0.
        static int Sig(Component c) { return c != null ? RuntimeHelpers.GetHashCode(c) : 0; }

        // What a body is doing to another, as it is noticed. On a transition, the two edges.
        static void BodyEvents(NpcTrack t)
        {
            // An NPC without an id has nothing to address events to.
            if (t.Id.IsNone) return;

            // One bandage open at a time, so the edge carries which one and a change of it is its own end.
            Bandaging bd = t.Bandaging;
            bool tendActive = bd != null && bd.Active && bd.Patient != null;
            Character tendWho = tendActive ? bd.Patient : null;
            // While idle the tool reads as Bandage, so an idle tool change never counts as a
            // transition.
            Bandaging.Tool tendWhat = tendActive ? bd.Using : Bandaging.Tool.Bandage;
            if (tendActive != t.WasBandaging || tendWho != t.BandagingWho || tendWhat != t.BandagingTool)
            {
                if (t.WasBandaging) SendBody(t, BodyEventKind.BandageEnd);
                if (tendActive) SendBody(t, Begun(tendWhat), tendWho == t.Brain ? 0u : IdOfAny(tendWho));
                t.WasBandaging = tendActive;
                t.BandagingWho = tendWho;
                t.BandagingTool = tendWhat;
            }

            Dragging dg = t.Dragging;
            // Only an active drag counts; Holding may be a character, a component under one, or
            // something else.
            Object drag = dg != null && dg.Active ? dg.Holding : null;
            bool dragging = drag != null;
            if (dragging != t.WasDragging || drag != t.DraggingWhat)
            {
                if (t.WasDragging) SendBody(t, BodyEventKind.DragEnd);
                // When the held thing has no Character above it, a change sends only the end edge
                // and no begin.
                Character dragCh = drag as Character ?? (drag as Component)?.GetComponentInParent<Character>();
                if (dragging && dragCh != null) SendBody(t, BodyEventKind.DragBegin, IdOfAny(dragCh));
                t.WasDragging = dragging;
                t.DraggingWhat = drag;
            }
        }

        static void SendBody(NpcTrack t, BodyEventKind kind, uint other = 0)
        {
            Scratch.Reset();
            // Npc is the tracked brain's id, the same id the body carries.
            var ev = new BodyEvent { Npc = t.Id.Value, Kind = kind, Other = other };
            ev.Write(Scratch);
            NetEvents.ToInterest(t.Id, 130, Scratch);
        }

        static void Corpse(NpcTrack t, float now)
        {
            NpcBrain brain = t.Brain;
            // A living brain resets the death clock, so death timing restarts if it dies again.
            if (brain.IsAlive) { t.DeadSince = -1f; return; }
            if (t.DeadSince < 0f)
            {
                // The first dead frame starts both the death time and the last-seen-near time.
                t.DeadSince = now;
                t.SeenDeadAt = now;
            }
            if (!t.DeathTold)
            {
                // The store records the death once, with the x and y where the body lies.
                t.DeathTold = true;
                var at = brain.transform.position;
                NpcStore.Book.Died(t.Key, NpcStore.Now, at.x, at.y);
            }
            PlayerBodies.Nearest(brain.transform.position, out float bodyD);
            // A player within CorpseNear keeps pushing the timer forward unless CorpseAnyway is
            // set.
            if (bodyD <= CorpseNear && !t.CorpseAnyway) t.SeenDeadAt = now;
            // A negative CorpseFor means unset. By default, if a player leaves at time 100,
            // removal comes at 700 or later; with CorpseFor set to 30, removal comes 30 seconds
            // after death.
            if (now - t.SeenDeadAt < (t.CorpseFor >= 0 ? t.CorpseFor : CorpseSeconds)) return;
            // The row ends, and the ragdoll's corpse goes with the brain.
            if (!t.Id.IsNone) NetEntities.Remove(t.Id, DespawnReason.Destroyed);
            // The corpse is found before the brain is destroyed; the track goes on the next pass,
            // once Brain reads null.
            GameObject corpse = CorpseOf(brain);
            Object.Destroy(brain.gameObject);
            if (corpse != null) Object.Destroy(corpse);
        }

        // What was left of a body when it went down: the ragdoll's corpse root.
        internal static GameObject CorpseOf(Character body)
        {
            if (body == null) return null;
            // Inactive children are searched too; with no ragdoll or corpse root, the answer is
            // null.
            Ragdoll r = body.GetComponentInChildren<Ragdoll>(true);
            Transform t = r != null ? r.CorpseRoot : null;
            return t != null ? t.gameObject : null;
        }

        /// <summary>
        /// Scratch list shared by Restored and ServerFrame, cleared before and after each use.
        /// </summary>
        static readonly List<NpcTrack> Dropped = new List<NpcTrack>();

        static void OnGestured(NpcBrain who, int kind, Vector2 at, Vector2? beckon)
        {
            // Only the host broadcasts gestures, and only for NPCs with an id.
            if (!Serving || who == null) return;
            NetId id = IdOf(who);
            if (id.IsNone) return;
            Scratch.Reset();
            // The beckon point is sent with a flag, so a missing beckon is told apart from a zero
            // vector.
            var g = new Gesture { Npc = id.Value, Kind = (GestureKind)kind, At = at, HasBeckon = beckon.HasValue, Beckon = beckon ?? default };
            g.Write(Scratch);
            NetEvents.ToInterest(id, 129, Scratch);
        }

        /// <summary>
        /// Runs on receivers; gestures for characters without BodyLanguage are ignored.
        /// </summary>
        static void OnGesture(uint tick, ref BitReader r)
        {
            Gesture g = Gesture.Read(ref r);
            BodyLanguage bl = CharacterOf(g.Npc)?.GetComponentInChildren<BodyLanguage>();
            if (bl == null) return;
            switch (g.Kind)
            {
                // Wave and Point both greet; the flag is true only for Wave.
                case GestureKind.Wave: case GestureKind.Point: bl.Greet(g.At, g.Kind == GestureKind.Wave); break;
                // A beckon is passed along only when the flag says one was sent.
                case GestureKind.Signal: bl.Signal(g.At, g.HasBeckon ? g.Beckon : (Vector2?)null); break;
            }
        }

        // One tick's worth of what the character did, arriving from the host. The host
        // decides whose actions these are; here it is only shown.
        static void OnBodyEvent(uint tick, ref BitReader r)
        {
            BodyEvent ev = BodyEvent.Read(ref r);
            Character c = CharacterOf(ev.Npc);
            // Events for unknown characters are dropped; for dead ones only the end edges pass.
            if (c == null) return;
            // A dead character still accepts end edges, so a bandage or drag left open at death is
            // closed.
            if (!c.IsAlive && ev.Kind != BodyEventKind.BandageEnd && ev.Kind != BodyEventKind.DragEnd) return;
            // A failure while showing an event is logged, so the reader's caller never sees it.
            try
            {
                switch (ev.Kind)
                {
                    case BodyEventKind.BandageBegin:
                    case BodyEventKind.StitchBegin:
                        // A character this peer owns is skipped; only other peers' characters are
                        // shown tending.
                        if (!Authority.IsOwner(c)) c.GetComponentInChildren<Bandaging>(true)
                             ?.Show(ev.Other == 0 ? c : CharacterOf(ev.Other), ev.Kind == BodyEventKind.StitchBegin ? Bandaging.Tool.Stitch : Bandaging.Tool.Bandage);
                        break;
                    case BodyEventKind.BandageEnd:
                        if (!Authority.IsOwner(c)) c.GetComponentInChildren<Bandaging>(true)?.Stop();
                        break;
                    case BodyEventKind.DragBegin:
                        Character whom = CharacterOf(ev.Other);
                        Dragging dg = c.GetComponentInChildren<Dragging>(true);
                        // Grabbing is applied whoever owns the body, and only when both characters
                        // resolve.
                        if (dg != null && whom != null) dg.Grab(whom);
                        break;
                    case BodyEventKind.DragEnd:
                        c.GetComponentInChildren<Dragging>(true)?.Release();
                        break;
                }
            }
            catch (System.Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order values.
    /// </summary>
    [DefaultExecutionOrder(31400)]
    public sealed class NpcNetRunner : MonoBehaviour
    {
        /// <summary>
        /// Time before which TalkNet's server frame is skipped.
        /// </summary>
        float _nextTalk;

        void LateUpdate()
        {
            ServerReplication runtime = ReplicationRuntime.Server;
            if (runtime != null)
            {
                using (Admin.PerfClock.Time(Admin.PerfClock.Slot.Repl))
                {
                    float now = Time.time;
                    // The spawner runs before NpcNet, so brains it finishes spawning this frame
                    // can be tracked in the same pass.
                    using (Admin.PerfClock.Named(nameof(RosterSpawner))) RosterSpawner.ServerFrame();
                    using (Admin.PerfClock.Named(nameof(NpcNet))) NpcNet.ServerFrame(now);
                    using (Admin.PerfClock.Named(nameof(LawNet))) LawNet.ServerFrame(now);
                    using (Admin.PerfClock.Named(nameof(AnimalNet))) AnimalNet.ServerFrame(now);
                    using (Admin.PerfClock.Named(nameof(HorseNet))) HorseNet.ServerFrame(now);
                    using (Admin.PerfClock.Named(nameof(TankNet))) TankNet.ServerFrame(now);
                    using (Admin.PerfClock.Named(nameof(MountNet))) MountNet.ServerFrame();
                    // Talk runs at most once per 0.2 seconds.
                    if (now >= _nextTalk)
                    {
                        _nextTalk = now + 0.2f;
                        TalkNet.ServerFrame();
                    }
                }
            }
            else if (ReplicationRuntime.Client != null) { TalkNet.ClientFrame(); AnimalNet.ClientFrame(); TankNet.ClientFrame(); }
            // Runs on both host and client whenever replication is running, after the
            // role-specific work above.
            if (ReplicationRuntime.Running) { MountNet.LocalFrame(); HorseNet.SeatFrame(); }
        }
    }
}
