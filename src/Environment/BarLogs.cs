using System.Collections.Generic;
using Net;
using Net.Wire;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using WorldKey = Net.Wire.WorldKey;

namespace Environment
{
    /// <summary>
    /// Logs on the floor that can be picked up, carried and laid down again.
    /// The host decides: it keeps which logs are gone and where laid-down ones lie, tells every
    /// client when one changes, and answers a client's request for the whole list. The same code
    /// runs in single player and on the host. Online, any other heavy put down is laid the same
    /// way, lying as its own body.
    /// </summary>
    public static class BarLogs
    {
        /// <summary>
        /// Message ids on the wire. Host and clients must agree on them, and each one is tied to
        /// its handler in Hook. Requests 52 to 55 are the locks' (LockNet).
        /// </summary>
        public const byte ReqTake = 51;
        public const byte ReqLay = 56;
        public const byte ReqList = 57;
        public const byte EvLog = 50;

        // The game's own log, looked up by name on first access.
        private static Heavy _log;
        /// <summary>
        /// Logs now in the scene, by key. A key can be taken over by a newer log, which is why
        /// Unregister checks which log it is.
        /// </summary>
        private static readonly Dictionary<WorldKey, GateLog> Live = new Dictionary<WorldKey, GateLog>();
        /// <summary>
        /// Every log whose state differs from how the scene starts it, as the host knows it.
        /// Clients get the whole of it through ReqList and apply each entry.
        /// </summary>
        private static readonly Dictionary<WorldKey, LogState> Changed = new Dictionary<WorldKey, LogState>();
        /// <summary>
        /// Host-side count of logs a remote player is carrying, by slot. OnLay refuses a lay when
        /// this is not above zero.
        /// </summary>
        private static readonly Dictionary<PlayerSlot, int> Held = new Dictionary<PlayerSlot, int>();
        private static bool _hooked;
        private static bool _asked;
        /// <summary>
        /// Gives laid logs distinct keys: "glog:laid:1", "glog:laid:2" and so on. Forget does not
        /// reset it, so keys keep counting across scenes.
        /// </summary>
        private static int _laid;                                    // ours, in the key

        /// <summary>
        /// Runs at subsystem registration, so the statics start empty on every play, even without a
        /// domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Live.Clear(); Changed.Clear(); Held.Clear();
            _log = null; _hooked = _asked = false; _laid = 0;
        }

        /// <summary>
        /// Hooked at the start, so the world process answers a heavy put down wherever no gate has
        /// shown.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() => Hook();

        public static Heavy Log
        {
            get
            {
                // A destroyed log tests false here, so it is looked up again.
                if (_log) return _log;
                foreach (Heavy h in Heavy.All)
                    if (h && h.name == "BarLog") return _log = h;
                // A miss is not cached, so the next access searches again.
                return null;
            }
        }

        /// <summary>Whether a body is carrying the log right now.</summary>
        public static bool Carries(Character who) => who != null && who.Carrying != null && Log != null && who.Carrying.Load == Log;

        private sealed class LogState
        {
            public Vector2 at;
            public bool present, spawned;
            /// <summary>The id of the heavy laid there; 0 for the log.</summary>
            public byte heavy;
        }

        /// <summary>
        /// True only on the online host for another player's body. That player's carrying lives on
        /// their own machine, so the host only keeps the count in Held.
        /// </summary>
        private static bool Remote(Character who) => Authority.Online && Authority.Decides && who is PlayerMovement pm && !PlayerMovement.Mine(pm);

        internal static void Hook()
        {
            // Called from Register and Lay as well, so the handlers must only be added once.
            if (_hooked) return;
            _hooked = true;
            // Taken off first: these outlive the statics reset on every play.
            Carrying.LaidDown -= OnLaidDown;
            Carrying.LaidDown += OnLaidDown;
            SceneManager.activeSceneChanged -= Forget;
            SceneManager.activeSceneChanged += Forget;
            Requests.Handle(ReqTake, OnTake);
            Requests.Handle(ReqLay, OnLay);
            Requests.Handle(ReqList, OnList);
            NetEvents.On(EvLog, OnLogHeard, true);
            // A new authority may hold a different list, so the next Register or AskAgain asks
            // again.
            Authority.Changed += _ => _asked = false;
        }

        private static void Forget(Scene was, Scene now)
        {
            // Only leaving a valid scene clears the state. Live is left to Unregister.
            if (!was.IsValid()) return;
            Changed.Clear(); Held.Clear(); _asked = false;
        }

        internal static void Register(GateLog log)
        {
            Hook();
            Live[log.Key] = log;
            LogState state;
            // A scene log the host marked as gone is hidden as soon as it appears, so a taken log
            // stays taken.
            if (!log.Spawned && Changed.TryGetValue(log.Key, out state) && !state.present) { log.Gone(); return; }
            if (Authority.IsClient && !_asked) AskAll();
        }

        /// <summary>
        /// Removes the entry only if it is this very log, so an older log going away cannot drop a
        /// newer one under the same key.
        /// </summary>
        internal static void Unregister(GateLog log) { if (Live.TryGetValue(log.Key, out var here) && here == log) Live.Remove(log.Key); }

        /// <summary>Lay a fresh log (or the heavy given) on the floor here, spawned at the laying's place, and say so.</summary>
        public static void Lay(Vector2 at, bool fell, Heavy what = null)
        {
            // Only the deciding side lays logs. Clients ask for it through ReqLay.
            if (!Authority.Decides) return;
            Hook();
            WorldKey key = WorldKey.Of("glog:laid:" + (++_laid));
            // Must be recorded before Tell, which sends only what Changed holds.
            Changed[key] = new LogState { at = at, present = true, spawned = true, heavy = what != null ? what.Id : (byte)0 };
            GateLog.Spawn(key, at, fell, what);
            Tell(key);
        }

        /// <summary>The host takes the nearest log within reach of a place - false when there is none.</summary>
        public static bool TakeNear(Vector2 at, float within)
        {
            if (!Authority.Decides) return false;
            GateLog best = null;
            // Squared distances are compared: within 2 gives a reach of 4. Because the test is
            // strict, a log exactly at `within` is not taken.
            float keep = within * within;
            foreach (GateLog g in Live.Values)
            {
                if (!g || !g.isActiveAndEnabled) continue;
                float d = ((Vector2)g.transform.position - at).sqrMagnitude;
                if (d < keep) { keep = d; best = g; }
            }
            if (!best) return false;
            Remove(best);
            return true;
        }

        private static void Remove(GateLog log)
        {
            WorldKey key = log.Key;
            // The position is read before Gone hides the log.
            Changed[key] = new LogState { at = (Vector2)log.transform.position, present = false, spawned = log.Spawned };
            log.Gone();
            Tell(key);
            // A spawned log has no scene copy to hide, so once told it needs no record. A scene
            // log keeps its absent record so Register can hide it.
            if (log.Spawned) Changed.Remove(key);
        }

        internal static void PickUp(GateLog log, Character who)
        {
            Heavy heavy = log.Heavy;
            if (who == null || who.Carrying == null || heavy == null) return;
            if (Authority.IsClient)
            {
                WorldKey key = log.Key;
                var w = BitWriter.Rent();
                w.U64(key.Value);
                // The client takes the log only once the host grants it. `who` is checked again
                // because it may be gone by the time the reply comes. A granted log its carry
                // cannot take is laid down again where it stands, as the host has already taken it
                // out of the world.
                Requests.Send(ReqTake, w, null, (Deny result, ref BitReader payload) => { if (result == Deny.None && who != null && who.Carrying != null && !who.Carrying.Take(heavy)) OnLaidDown(who, heavy, who.transform.position); });
                w.Return();
                return;
            }
            // On the host and in single player, the log goes only if the carry accepted it.
            if (!who.Carrying.Take(heavy)) return;
            Remove(log);
        }

        /// <summary>Use it up: a fire taking one. False when the body is not carrying one.</summary>
        internal static bool Spend(Character who)
        {
            if (!Carries(who)) return false;
            // For a remote player only the host's count drops. Their own carry is not touched
            // here.
            if (Remote(who)) { Count(who, -1); return true; }
            who.Carrying.Spend();
            return true;
        }

        /// <summary>Give a log to a body: it takes it if it can, else one is laid loose at the given place.</summary>
        internal static void Give(Character who, Vector2 orLaid)
        {
            // With nobody able to carry it, the log is laid loose.
            if (who == null || who.Carrying == null || Log == null) { Lay(orLaid, false); return; }
            if (Remote(who)) { Count(who, 1); return; }
            if (!who.Carrying.Take(Log)) Lay(orLaid, false);
        }

        private static void Count(Character who, int by)
        {
            var slot = Roster.ByBody(who);
            if (slot == null) return;
            Held.TryGetValue(slot, out int n);
            // Never below zero: spending more than is held leaves 0.
            Held[slot] = Mathf.Max(0, n + by);
        }

        private static void OnLaidDown(Character who, Heavy what, Vector2 at)
        {
            // Offline, a laid-down heavy is not recorded here: its body is spawned where it was put
            // down.
            if (what == null || !Authority.Online) return;
            if (Authority.Decides) { Lay(at, false, what); return; }
            var w = BitWriter.Rent();
            w.F32(at.x); w.F32(at.y); w.U8(what.Id);
            Requests.Send(ReqLay, w, null, null);
            w.Return();
        }

        private static void Tell(WorldKey key)
        {
            // Only the online host sends. In single player the change is recorded and nothing
            // more.
            if (!Authority.Online || !Authority.Decides || !Changed.TryGetValue(key, out var state)) return;
            var w = BitWriter.Rent();
            Write(w, key, state);
            NetEvents.ToAll(EvLog, w);
            w.Return();
        }

        /// <summary>
        /// The field order must match Read: key, present, spawned, x, y, heavy.
        /// </summary>
        private static void Write(BitWriter w, WorldKey key, LogState state)
        {
            w.U64(key.Value);
            w.Bool(state.present); w.Bool(state.spawned);
            w.F32(state.at.x); w.F32(state.at.y);
            w.U8(state.heavy);
        }

        private static void Read(ref BitReader r, out WorldKey key, out LogState state)
        {
            key = new WorldKey(r.U64());
            state = new LogState { present = r.Bool(), spawned = r.Bool() };
            // C# evaluates arguments left to right, so x is read before y.
            state.at = new Vector2(r.F32(), r.F32());
            state.heavy = r.U8();
        }

        private static void Apply(WorldKey key, LogState state)
        {
            Changed[key] = state;
            Live.TryGetValue(key, out var here);
            if (!state.present) { if (here != null) here.Gone(); return; }
            // A scene log that is present needs nothing. A spawned one missing here is made again.
            if (state.spawned && !here) GateLog.Spawn(key, state.at, false, Heavy.Of(state.heavy));
        }

        internal static void AskAgain() { if (Authority.IsClient && !_asked && Live.Count > 0) AskAll(); }

        private static void AskAll()
        {
            var w = BitWriter.Rent();
            // _asked stays false when Send returns 0, so the next Register or AskAgain tries
            // again.
            _asked = Requests.Send(ReqList, w, null, (Deny result, ref BitReader payload) =>
            {
                // A refusal clears _asked so the list is asked for again later.
                if (result != Deny.None) { _asked = false; return; }
                uint count = payload.VarU();
                // The count comes off the wire; at most 4096 entries are read.
                for (int i = 0; i < count && i < 4096; i++)
                {
                    Read(ref payload, out WorldKey key, out LogState state);
                    Apply(key, state);
                }
            }) != 0;
            w.Return();
        }

        private static void OnLogHeard(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;        // might be an echo of ours
            Read(ref r, out WorldKey key, out LogState state);
            Apply(key, state);
        }

        private static Deny OnTake(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            WorldKey key = new WorldKey(args.U64());
            Character body = who != null ? who.Body : null;
            // No body, an unknown key, or a destroyed or inactive log all give Gone.
            if (body == null || !Live.TryGetValue(key, out var log) || !log || !log.isActiveAndEnabled) return Deny.Gone;
            // Within 2.2 units (squared, 4.84) and also reachable by the log's own test.
            if (((Vector2)body.transform.position - (Vector2)log.transform.position).sqrMagnitude > 2.2f * 2.2f || !log.Reaches(body)) return Deny.TooFar;
            // The host only counts the log. The client takes it into its carry when this reply
            // arrives.
            if (log.Heavy == Log) Count(body, 1);
            Remove(log);
            return Deny.None;
        }

        private static Deny OnLay(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            Vector2 at = new Vector2(args.F32(), args.F32());
            Heavy what = Heavy.Of(args.U8());
            Character body = who != null ? who.Body : null;
            // The player must be holding at least one counted log; another heavy must be one that
            // lies where it is put down.
            int n = 0;
            if (body == null || what == null || (what == Log ? !Held.TryGetValue(who, out n) || n <= 0 : what.lies == null)) return Deny.NotAllowed;
            // NaN makes the distance comparison false, so it is refused separately. The reach is 3
            // units (squared, 9).
            if (float.IsNaN(at.x) || float.IsNaN(at.y) || ((Vector2)body.transform.position - at).sqrMagnitude > 3f * 3f) return Deny.TooFar;
            if (what == Log) Held[who] = n - 1;
            Lay(at, false, what);
            return Deny.None;
        }

        private static Deny OnList(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Count first, then entries, as AskAll reads them.
            reply.VarU((uint)Changed.Count);
            foreach (var kvp in Changed) Write(reply, kvp.Key, kvp.Value);
            return Deny.None;
        }
    }
}
