using System;
using System.Collections.Generic;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// One loose end to end: numbering it, asking the server or telling the others, judging a
    /// request, and keeping the arrows by key so a loose the judge refused can be taken back.
    /// </summary>
    public static class Shots
    {
        /// <summary>Most to catch up a judged loose (seconds).</summary>
        public const float CatchUpCap = .15f;

        /// <summary>How far from where the judge puts him the shooter may loose (across and
        /// along), and from how high.</summary>
        private const float Across = 1.5f, Along = .75f, MostHeight = 16f, ReadyGrace = 1f;
        /// <summary>
        /// Keep prunes the book once it holds this many, so it never grows past it.
        /// </summary>
        private const int MostKept = 256;

        /// <summary>
        /// Arrows are keyed by ShotKey.Packed; only networked looses are kept, and only they can be
        /// found or taken back.
        /// </summary>
        private static readonly Dictionary<ulong, Arrow> Flying = new Dictionary<ulong, Arrow>();
        /// <summary>
        /// The last loose number handed to each shooter on this machine.
        /// </summary>
        private static readonly Dictionary<Character, ushort> Numbers = new Dictionary<Character, ushort>();
        private static readonly Dictionary<Character, LooseGate> Gates = new Dictionary<Character, LooseGate>();
        private static readonly List<ulong> Stale = new List<ulong>();
        private static readonly List<Character> Gone = new List<Character>();                  // Destroyed keys to forget
        private static readonly List<Arrow> Made = new List<Arrow>(8);                          // The last volley made here, in order
        private static readonly BitWriter Out = new BitWriter(128);

        public static int LoosesSent { get; private set; }
        public static int LoosesTaken { get; private set; }
        public static int LoosesRefused { get; private set; }
        public static int ShotsSent { get; private set; }
        public static int ShotsHeard { get; private set; }

        /// <summary>Statics outlive a play session when the domain is not reloaded: start clean.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Clear();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removing before adding means a second Boot never subscribes twice.
            ReplicationRuntime.Started -= Clear;
            ReplicationRuntime.Started += Clear;
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;

            // Request and event share the id 102, which Send and Tell must use as well.
            Requests.Handle(102, OnLoose);
            NetEvents.On(102, OnShot, false);
        }

        private static void Clear()
        {
            Flying.Clear();
            // Numbering starts again at 1 after a clear, and LooseGate lets a fresh 1 through.
            Numbers.Clear();
            Gates.Clear();
            Made.Clear();
            ShotsHeard = ShotsSent = LoosesRefused = LoosesTaken = LoosesSent = 0;
        }

        /// <summary>The weapon a body is loosing from: what he carries if it is ready, or the weapon
        /// he wields. Everything the wire later asks of it goes through this.</summary>
        public static IShooting ShootingOf(Character body)
        {
            if (body == null) return null;
            // A carried weapon counts only when it is ready. Otherwise the wielded weapon is used,
            // or null if it does not shoot.
            if (body.Carrying != null && body.Carrying.Ready(1f)) return body.Carrying;
            return ProceduralWeapon.Wielded(body) as IShooting;
        }

        /// <summary>This body's loose goes over the wire: every body's when the server judges,
        /// otherwise every body's but a player's.</summary>
        public static bool Networked(Character shooter)
        {
            if (!Authority.Online || ReferenceEquals(shooter, null)) return false;
            return CombatNet.ServerJudged || !(shooter is PlayerMovement);
        }

        /// <summary>True when this body's loose goes over the wire and he is a puppet here.</summary>
        public static bool Told(Character shooter) => Networked(shooter) && Authority.IsPuppet(shooter);

        /// <summary>How long, in seconds, a loose waits on the other side.</summary>
        public static float Patience => Authority.Decides ? .6f : Mathf.Clamp(2f * CombatNet.OneWay + .21f, .25f, .6f);

        /// <summary>Next loose number for this shooter and the seed that all his machines give it.</summary>
        public static ushort Next(Character shooter, out int seed)
        {
            ushort next = 1;
            if (!ReferenceEquals(shooter, null))
            {
                if (Numbers.TryGetValue(shooter, out var last)) next = (ushort)(last + 1);
                // Wrapping past 65535 lands on 0, which no key may hold, so the count goes to 1.
                if (next == 0) next = 1;
                // Past 64 shooters, entries for bodies that compare equal to null are dropped.
                if (Numbers.Count > 64) Forget(Numbers);
                Numbers[shooter] = next;
            }
            var id = IdOf(shooter);
            // Without an id no other machine can rebuild the fan, so a local random seed serves.
            // It is never zero, as Seed's is not.
            seed = id != 0 ? ShotMath.Seed(id, next) : UnityEngine.Random.Range(1, int.MaxValue);
            return next;
        }

        // Local side: is this the server, or an owner's client shooting a body of his.

        /// <summary>
        /// A body just loosed its bow here: key its arrows, then tell the others or ask the server.
        /// </summary>
        public static void Loosed(Character shooter, IShooting weapon, ushort loose, in ArrowFlight aimed, IReadOnlyList<Arrow> arrows)
        {
            var id = IdOf(shooter);
            var net = Networked(shooter);
            for (var i = 0; i < arrows.Count; i++)
            {
                var arrow = arrows[i];
                if (arrow == null) continue;
                // With no id the key is default, which IsNone, so Keep ignores the arrow.
                arrow.Key = id != 0 ? new ShotKey(id, loose, (byte)i) : default;
                if (net) Keep(arrow);
            }
            if (!Authority.Online) return;
            if (!net)
            {
                if (Authority.IsPuppet(shooter))
                    for (var i = 0; i < arrows.Count; i++) if (arrows[i] != null) arrows[i].FlyFor(CombatNet.OneWay);
                return;
            }
            // Nothing keyed, nothing to send.
            if (id == 0) return;
            if (Authority.IsClient)
            {
                // A client asks only for bodies it owns; the server tells only for bodies it both
                // decides and simulates.
                if (Authority.IsOwner(shooter)) Send(id, loose, in aimed, arrows.Count);
            }
            else if (Authority.Decides && Authority.Simulates(shooter))
                Tell(id, loose, ReplicationRuntime.ServerTickNow, in aimed, arrows.Count, weapon != null ? weapon.Spread(arrows.Count) : 0f, weapon != null ? weapon.Variance(arrows.Count) : 0f);
        }

        // The requester's side and the answer.

        /// <summary>Asks, and lets go: if the answer is not to fly, the arrows are gone.</summary>
        private static void Send(uint id, ushort loose, in ArrowFlight aimed, int count)
        {
            // The count is capped so that LooseWord.Read does not refuse it.
            var pending = new PendingLoose { id = id, loose = loose, count = Math.Min(count, LooseWord.MostArrows) };
            var now = ReplicationRuntime.ServerTickNow;
            // Lag is how far the rendered world trails the server tick; with no render tick it is
            // zero.
            var rendered = NetEntities.Impl != null && NetEntities.Impl.RenderTick > 0 ? NetEntities.Impl.RenderTick : now;
            Out.Reset();
            new LooseWord { Body = pending.id, Loose = pending.loose, Tick = now, Lag = (float)Math.Max(0d, now - rendered), Flight = aimed, Count = (byte)pending.count }.Write(Out);
            // The answer arrives later. On any denial, Answered destroys the arrows already flying
            // here.
            Requests.Send(102, Out, null, pending.Answered);
            LoosesSent++;
        }

        // Outcome.
        private static void Unloose(uint id, ushort loose, int count)
        {
            for (var i = 0; i < count; i++)
            {
                var key = new ShotKey(id, loose, (byte)i).Packed;
                if (!Flying.TryGetValue(key, out var arrow)) continue;
                Flying.Remove(key);
                // An arrow already destroyed is just unbooked.
                if (arrow != null) UnityEngine.Object.Destroy(arrow.gameObject);
            }
        }

        /// <summary>To every client interested in the shooter: one word.</summary>
        private static void Tell(uint id, ushort loose, double tick, in ArrowFlight aimed, int count, float spread, float variance)
        {
            Out.Reset();
            new ShotWord { Shooter = id, Loose = loose, Tick = tick, Flight = aimed, Count = (byte)count,
                           Spread = Mathf.Clamp(spread, 0f, 90f), Variance = Mathf.Clamp01(variance) }.Write(Out);
            NetEvents.ToInterest(new NetId(id), 102, Out);
            ShotsSent++;
        }

        // Judge.
        private static Deny OnLoose(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // A malformed word throws here, before anything is touched.
            var w = LooseWord.Read(ref args);
            var body = who != null ? who.Body : null;
            // The body named in the word must be the requester's own, and alive.
            if (body == null || !body.IsAlive || IdOf(body) != w.Body) return Deny.Gone;
            if (!Networked(body)) return Deny.NotAllowed;

            var gate = GateOf(body);
            // An accepted number moves the gate even if a later check refuses the loose, so the
            // client's next number still follows in order.
            if (!gate.Next(w.Loose)) return Refuse(body, in w, "out of order", Deny.TooSoon);

            var shooting = ShootingOf(body);
            var now = ReplicationRuntime.ServerTickNow;
            var hz = ReplicationRuntime.TickHz;
            var received = Time.unscaledTimeAsDouble;
            var why = Check(body, shooting, in w, now, hz, gate, received);
            if (why != null) return Refuse(body, in w, why, Deny.Invalid);

            // Only a fully accepted loose spends a token and sets the last tick.
            gate.Took(w.Tick, received, shooting.LeastGap);
            Launch(body, shooting, in w, now, hz);
            LoosesTaken++;
            return Deny.None;
        }
        private static string Check(Character body, IShooting weapon, in LooseWord w, double now, float hz, LooseGate gate, double received)
        {
            if (weapon == null || weapon.Ammunition == null) return "nothing to loose";
            if (w.Count > weapon.MostArrows) return "more arrows than the string takes";
            if (!weapon.Ready(1f)) return "nothing drawn";
            // The stamp is what the catch-up is measured by: at most two ticks ahead, a second behind.
            if (w.Tick > now + 2f || w.Tick < now - hz) return "stamped out of time";
            var speed = w.Flight.Velocity.magnitude;
            // There is 2% plus 0.1 of slack: a top speed of 50 allows up to 51.1. Below 0.05
            // counts as no speed at all.
            if (speed < .05f || speed > weapon.MostSpeed * 1.02f + .1f) return "faster than the weapon looses";
            var ammunition = weapon.Ammunition;
            if (!Arrow.LoosesSo(speed, w.Flight.Rise, ammunition.maxArcAngle, weapon.MostSpeed)) return "steeper than it looses";
            if (w.Flight.Height > MostHeight) return "loosed from too high";
            // Where he stood at the stamped tick; without that record the bounds get some grace.
            var bufferGrace = LagComp.At(body, w.Tick, out var judged) ? 0f : ReadyGrace;
            // Position is checked before the rate, so refusals for misplacement never depend on
            // the rate gate.
            return Mathf.Abs(w.Flight.Ground.x - judged.x) > Across + bufferGrace || Mathf.Abs(w.Flight.Ground.y - judged.y) > Along + bufferGrace ? "not where he stood" : gate.Quick(w.Tick, received, weapon.LeastGap, hz) ? "quicker than it can be drawn" : null;
        }
        private static Deny Refuse(Character body, in LooseWord w, string why, Deny deny) { LoosesRefused++; Debug.Log($"[Combat] loose {w.Loose} of {body.name} refused: {why}"); return deny; }
        private static void Launch(Character body, IShooting weapon, in LooseWord w, double now, float hz)
        {
            var spread = weapon.Spread(w.Count);
            var variance = weapon.Variance(w.Count);
            // This is the same seed Next gave the client, so the server's fan matches the one it
            // drew.
            var seed = ShotMath.Seed(w.Body, w.Loose);
            // A late loose flies the part it missed, up to the cap, and is judged against the
            // world as the shooter saw it.
            var age = ShotMath.Age(now, w.Tick, hz, CatchUpCap);
            // The rewind is the view lag (capped) plus whatever lateness the catch-up did not
            // cover. For example, at 60 Hz with 15 ticks late and a 0.15 s cap, 9 ticks are flown
            // and 6 are added to the rewind.
            var rewind = Math.Max(0.0, Math.Min(w.Lag, Firearms.FirearmNet.MostViewLag(body, hz))) + Math.Max(0.0, now - w.Tick - age * hz);
            weapon.Loosed(w.Count, w.Flight.Velocity.magnitude);
            Made.Clear();
            for (var i = 0; i < w.Count; i++)
            {
                var arrow = Make(weapon.Ammunition, in w.Flight);
                if (arrow == null) continue;
                var flight = ShotMath.Scattered(in w.Flight, seed, i, spread, variance);
                arrow.Loose(in flight, body);
                arrow.Key = new ShotKey(w.Body, w.Loose, (byte)i);
                arrow.JudgeAsSeen(w.Tick, rewind);
                Keep(arrow);
                Made.Add(arrow);
            }
            // Clients are told the client's stamp, so every machine ages the volley from the same
            // tick.
            Tell(w.Body, w.Loose, w.Tick, in w.Flight, w.Count, spread, variance);
            FlyMade(age);
        }

        // Everyone elses loose.

        /// <summary>
        /// The shot of a shooter we do not own, told by the server. A shooter this client owns,
        /// or a shot already made here, is left alone.
        /// </summary>
        private static void OnShot(uint tick, ref BitReader r)
        {
            // Reading comes first, so a malformed word throws even where it is then ignored.
            var w = ShotWord.Read(ref r);
            if (!Authority.IsClient) return;
            ShotsHeard++;
            var body = NpcNet.CharacterOf(w.Shooter);
            // The owner made his own arrows when he loosed.
            if (body == null || Authority.IsOwner(body)) return;
            // If arrow 0 of this loose is booked, the whole volley already exists here.
            if (Find(new ShotKey(w.Shooter, w.Loose, 0)) != null) return;   // Already made here

            var weapon = ShootingOf(body);
            if (weapon == null) return;
            weapon.Loosed(w.Count, w.Flight.Velocity.magnitude);
            if (weapon.Ammunition == null) return;
            var seed = ShotMath.Seed(w.Shooter, w.Loose);
            // Told volleys catch up by at most 0.25 s, against the judge's CatchUpCap.
            var age = ShotMath.Age(ReplicationRuntime.ServerTickNow, w.Tick, ReplicationRuntime.TickHz, .25f);
            Made.Clear();
            for (var i = 0; i < w.Count; i++)
            {
                var arrow = Make(weapon.Ammunition, in w.Flight);
                if (arrow == null) continue;
                var flight = ShotMath.Scattered(in w.Flight, seed, i, w.Spread, w.Variance);
                arrow.Loose(in flight, body);
                arrow.Key = new ShotKey(w.Shooter, w.Loose, (byte)i);
                Keep(arrow);
                Made.Add(arrow);
            }
            FlyMade(age);
        }

        private static void FlyMade(float age)
        {
            // Made is shared by Launch and OnShot and is emptied after every volley.
            for (var i = 0; i < Made.Count; i++) if (Made[i] != null) Made[i].FlyFor(age);
            Made.Clear();
        }

        // The arrows here, and what they become.

        /// <summary>One arrow at the loose place and height.</summary>
        private static Arrow Make(Arrow prefab, in ArrowFlight f)
        {
            if (prefab == null) return null;
            // The arrow is placed at the ground point raised by the height, with z held at 0.
            return UnityEngine.Object.Instantiate(prefab, new Vector3(f.Ground.x, f.Ground.y + f.Height, 0f), Quaternion.identity);
        }

        // Who flies.

        /// <summary>The arrow with this key, if it is still flying here.</summary>
        public static Arrow Find(ShotKey key)
        {
            if (key.IsNone) return null;
            return Flying.TryGetValue(key.Packed, out var arrow) && arrow != null ? arrow : null;
        }

        /// <summary>
        /// An arrow ended: handed to <see cref="CombatRuntime"/>, which settles what every machine
        /// sees of it.
        /// </summary>
        public static void Landed(Arrow arrow, ArrowFate fate, Character victim, Hurtbox part, Vector2 point) =>
            CombatRuntime.Landed(arrow, fate, victim, part, point);
        private static void Keep(Arrow arrow)
        {
            if (arrow == null || arrow.Key.IsNone) return;
            if (Flying.Count >= MostKept) Prune();
            Flying[arrow.Key.Packed] = arrow;
        }
        private static void Prune()
        {
            Stale.Clear();
            // Arrows still flying or awaiting a verdict survive the prune.
            foreach (var kv in Flying) if (kv.Value == null || (kv.Value.Current != Arrow.State.Flying && !kv.Value.Awaiting)) Stale.Add(kv.Key);
            foreach (var key in Stale) Flying.Remove(key);
            // If nothing could be pruned, the whole book is dropped rather than grown.
            if (Flying.Count >= MostKept) Flying.Clear();
            Stale.Clear();
        }

        // Bookkeeping the dead leave behind.
        private static LooseGate GateOf(Character body)
        {
            if (Gates.TryGetValue(body, out var gate)) return gate;
            if (Gates.Count > 64) Forget(Gates);
            Gates[body] = gate = new LooseGate();
            return gate;
        }
        private static void Forget<T>(Dictionary<Character, T> book)
        {
            Gone.Clear();
            foreach (var body in book.Keys) if (body == null) Gone.Add(body);
            foreach (var body in Gone) book.Remove(body);
            Gone.Clear();
        }
        /// <summary>
        /// Both checks are needed: a reference that is null, and an object that compares equal to
        /// null.
        /// </summary>
        private static uint IdOf(Character c) => !ReferenceEquals(c, null) && c != null ? NpcNet.IdOfAny(c) : 0u;

        /// <summary>One request waits for its answer; which loose it was waits with it.</summary>
        private sealed class PendingLoose { public uint id; public ushort loose; public int count; public void Answered(Deny result, ref BitReader payload) { if (result != Deny.None) Unloose(id, loose, count); } }
    }
}
