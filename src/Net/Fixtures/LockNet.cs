using System.Collections.Generic;
using Audio;
using Interaction;
using Law;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Fixtures
{
    /// <summary>
    /// Doors and chests over the network. A key holder turns the lock; the rest lockpick. The
    /// lockpick runs client-timed; the server checks reach, the attempt and the soonest finish,
    /// and answers each look with whether the pick is watched.
    /// </summary>
    public static class LockNet
    {
        private const float KeyReach = 2.5f;   // the interaction's own reach, verified per turn
        private const float PickReach = 3.5f;  // its reach plus headroom for movement in a phase
        private const float TurnHeard = 12f;   // the click's hearing radius

        /// <summary>
        /// One lockpick attempt. picks is the count available in the chosen set, and slips are
        /// counted against it.
        /// </summary>
        private sealed class Attempt
        {
            public WorldKey key;
            public float since;
            public ItemData set;
            public int picks;
            public int slips;
        }

        /// <summary>
        /// One attempt per player slot. A new start replaces any earlier attempt.
        /// </summary>
        private static readonly Dictionary<PlayerSlot, Attempt> Picking = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]        private static void Boot()
        {
            Requests.Handle(52, OnTurn);
            Requests.Handle(53, OnPickStart);
            Requests.Handle(54, OnPickLook);
            Requests.Handle(55, OnPickDone);
            NetEvents.On(53, OnTurned);
            // Unsubscribing first keeps a single handler if Boot runs again.
            Roster.Left -= Gone;
            Roster.Left += Gone;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]        private static void ResetStatics() { Picking.Clear(); }
        /// <summary>
        /// A player leaving drops their attempt.
        /// </summary>
        private static void Gone(PlayerSlot slot) => Picking.Remove(slot);

        // ------------------------------------------------------------------ common knowledge

        /// <summary>Whether a lockpick of this lock by this character is watched. A lock
        /// with an owner passes whether it belongs to the picker on to the judgement.</summary>
        public static bool Watched(Lock target, Character picker)
        {
            // A null result means the lock has no owner, which selects the two-argument judgement.
            if (target.TheirsTo(picker) is bool home)
                return Justice.Picking(picker, target.transform.position, home);
            return Justice.Picking(picker, target.transform.position);
        }
        /// <summary>The soonest a pick may finish: 0.3 s per pin, at least one, plus a
        /// 0.4 s ready phase.</summary>
        public static float Soonest(Lock target) =>
            0.3f * Mathf.Max(1, target.pins) + 0.4f;

        // ------------------------------------------------------------------ key verbs (authoritative, keyed)

        /// <summary>The key holder's turn — lock when open, unlock when locked.</summary>
        public static void Turn(Lock target) => Send(52, target, null);

        /// <summary>Begins a lockpick attempt.</summary>
        public static void PickStarted(Lock target) => Send(53, target, null);

        /// <summary>One ready-phase look. The watcher is judged server-side at call time (a player
        /// walking near mid-prove counts). <paramref name="seen"/> receives the answer
        /// (true = watched).</summary>
        public static void PickLook(Lock target, bool slipped, System.Action<bool> seen)
        {
            var req = BitWriter.Rent();
            req.U64(target.NetKey.Value);
            req.Bool(slipped);
            Requests.Send(54, req, null, (Deny result, ref BitReader payload) =>
            {
                // seen is invoked only on an accepted reply carrying at least a byte. On a denial
                // it never fires.
                if (result == Deny.None && payload.BitsLeft >= 8) seen?.Invoke(payload.U8() != 0);
            });
            req.Return();
        }

        public static void PickDone(Lock target)
        {
            Send(55, target, (Deny result, ref BitReader _) =>
            {
                // On a refusal, a lock still open on this side is closed again. A destroyed lock
                // is skipped.
                if (result != Deny.None && target != null && !target.locked) target.Relock();
            });
        }

        private static void Send(byte req, Lock target, ReplyHandler done)
        {
            // A null or keyless lock sends nothing, so done never runs.
            if (target == null || target.NetKey.IsNone) return;
            var w = BitWriter.Rent();
            w.U64(target.NetKey.Value);
            Requests.Send(req, w, null, done);
            w.Return();
        }

        // ------------------------------------------------------------------ the noise (authoritative, broadcast)

        /// <summary>Server: the turn committed (a click or a snap).</summary>
        public static void Heard(Lock target, bool opened)
        {
            if (!Authority.Online || !Authority.Decides || target == null || target.NetKey.IsNone) return;
            var w = BitWriter.Rent();
            w.U64(target.NetKey.Value);
            w.Bool(opened);
            // Only peers within TurnHeard of the lock receive event 53.
            NetEvents.ToRadius(target.transform.position, TurnHeard, 53, w);
            w.Return();
        }

        private static void OnTurned(uint tick, ref BitReader r)
        {
            var key = new WorldKey(r.U64());
            bool opened = r.Bool();
            // The deciding side ignores the broadcast. Unknown keys and non-lock fixtures are
            // dropped.
            if (Authority.Decides || FixtureTable.Live(key) is not Lock target || target == null) return;
            GameSounds.At(opened ? "World/Lock/Open" : "World/Lock/Snap", target.transform.position,
                            0.7f, 6f, AudioBus.World);
        }
        // ------------------------------------------------------------------ server handlers

        private static Lock Near(PlayerSlot who, ref BitReader args, float reach, out Character body)
        {
            var key = new WorldKey(args.U64());
            body = who?.Body;
            if (body == null || !body.IsAlive) return null;
            if (FixtureTable.Live(key) is not Lock target || target == null || !target.isActiveAndEnabled) return null;
            // Distance uses only x and y, compared squared. A reach of 2.5 gives a limit of 6.25.
            return ((Vector2)body.transform.position - (Vector2)target.transform.position).sqrMagnitude <= reach * reach ? target : null;
        }

        private static Deny OnTurn(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var target = Near(who, ref args, KeyReach, out var body);
            if (target == null) return Deny.TooFar;
            if (!target.Turns(body)) return Deny.NotAllowed;
            if (target.locked) target.UnlockWithKey(); else target.LockWithKey();
            return Deny.None;
        }

        private static Deny OnPickStart(PlayerSlot who, ref BitReader args, BitWriter reply)
        {   var target = Near(who, ref args, PickReach, out var body);
            if (target == null) return Deny.TooFar;
            if (!target.locked) return Deny.Gone;
            var best = Picklocks.Best(CharacterInventory.Of(body), out var picks);
            if (best == null) return Deny.NotAllowed;
            // since is server time, so Soonest is measured from the server's acceptance, not the
            // client's start.
            Picking[who] = new Attempt { key = target.NetKey, since = Time.time, set = best, picks = picks };
            return Deny.None;
        }

        private static Deny OnPickLook(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var target = Near(who, ref args, PickReach, out var body);
            // Read before any early return. The payload order is key, then slipped.
            bool slipped = args.Bool();
            if (target == null || !Picking.TryGetValue(who, out var a) || a.key != target.NetKey)
                return Deny.TooFar;
            if (slipped)
            {
                Noise.Make(target.transform.position, target.noise, NoiseKind.Impact, body);
                // When slips reach the pick count, the set is spent and the attempt ends. With 3
                // picks, the third slip spends it.
                if (++a.slips >= a.picks) { Picklocks.Spend(CharacterInventory.Of(body), a.set); Picking.Remove(who); }
            }
            bool seen = Watched(target, body);
            if (seen) Picking.Remove(who);   // watched = a no: the success would have to be refused
            reply.U8((byte)(seen ? 1 : 0));
            return Deny.None;
        }

        private static Deny OnPickDone(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var target = Near(who, ref args, PickReach, out _);
            if (target == null) return Deny.TooFar;
            if (!Picking.TryGetValue(who, out var a) || a.key != target.NetKey) return Deny.Invalid;
            // A denial for being too soon keeps the attempt, so a later PickDone can still
            // succeed.
            if (Time.time - a.since < Soonest(target)) return Deny.TooSoon;
            Picking.Remove(who);
            if (!target.locked) return Deny.None;   // overlapping peers; the later prove is a no-op
            target.Unlock();
            return Deny.None;
        }
    }
}
