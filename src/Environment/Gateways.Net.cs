using System.Collections.Generic;
using Net;
using Net.Combat;
using Net.Wire;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Environment
{
    /// <summary>
    /// Gateways agree on what has been done to a gate bar. Hits are counted where the attacker is
    /// simulated, or on the server when no attacker is known. A client sends each blow it counted to
    /// the server, which lands it, logs it in the gate's record and sends it to every machine.
    /// A machine that joins later asks once for the record, and rebuilds the same condition from the
    /// same blows with the same seeds.
    ///
    /// A gate is found by where it stands. Every machine has the same scenes, so a gate at a spot is
    /// the same gate on every machine.
    /// </summary>
    public static class Gateways
    {
        /// <summary>
        /// These codes must be the same on every machine.
        /// </summary>
        public const byte ReqUse = 48, ReqBlow = 49, ReqAsk = 50;
        public const byte EvBlow = 48, EvState = 49, EvReset = 51;

        static readonly Dictionary<WorldKey, GateRecord> Records = new();
        static readonly Dictionary<WorldKey, GateBar> Live = new();

        // How much of a blow reaches the bar itself, and how many ordinary blows a record keeps.
        const float BarBite = 0.45f;
        const int MostBlows = 600;

        static bool _hooked;

        /// <summary>
        /// Runs before scenes load, so statics start empty even when the domain is not reloaded,
        /// and _hooked false lets Hook register again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Records.Clear();
            Live.Clear();
            AskedAt.Clear();
            _hooked = false;
        }

        /// <summary>Where a gate stands. Scenes are never saved, so a gate keeps its key by where it
        /// was made, which every machine runs the same way. Grid it so a rebuild that moves the gate
        /// by a fraction does not strand the record, and so a gate that moved a lot is a new one.</summary>
        public static WorldKey KeyAt(Vector2 middle) =>
            WorldKey.Of($"gate:{Mathf.RoundToInt(middle.x * 32f)},{Mathf.RoundToInt(middle.y * 32f)}");

        /// <summary>This gate's record, made empty the first time it is asked for.</summary>
        public static GateRecord Record(WorldKey key)
        {
            if (!Records.TryGetValue(key, out GateRecord record))
                Records[key] = record = new GateRecord(key);
            return record;
        }

        /// <summary>A bar has just showed. First said of this gate, asked of the server when that is
        /// not who decides what happened to it.</summary>
        internal static GateRecord Shown(GateBar bar, out bool first)
        {
            Hook();
            BarLogs.Hook();
            Live[bar.Key] = bar;

            // Read before Record makes the entry, or every gate would be first.
            first = !Records.ContainsKey(bar.Key);
            GateRecord record = Record(bar.Key);
            if (Authority.IsClient && !record.known) Ask(bar.Key);
            return record;
        }

        /// <summary>The bar is leaving its scene; keep the record for when it comes back, but stop
        /// caring about the bar itself.</summary>
        internal static void Gone(GateBar bar)
        {
            // Shown may already have put a newer bar under the same key; only this bar's own entry
            // is removed.
            if (Live.TryGetValue(bar.Key, out GateBar live) && live == bar) Live.Remove(bar.Key);
        }

        static void Forget(Scene was, Scene now)
        {
            // Leaving a valid scene clears the records, for when the same level comes back.
            if (was.IsValid()) { Records.Clear(); AskedAt.Clear(); }
        }

        /// <summary>The gates reset, everywhere: every bar here is restored, the records of bars that
        /// are not here are dropped, and everyone else is told.</summary>
        public static void ResetAll()
        {
            // Only the deciding machine resets; the others act on EvReset.
            if (!Authority.Decides) return;

            // First, wipe the condition off every gate that is here.
            foreach (GateBar bar in new List<GateBar>(Live.Values)) if (bar != null) bar.Restore();

            // Then the records of gates whose bars are not here are dropped.
            foreach (WorldKey key in new List<WorldKey>(Records.Keys)) if (!Live.ContainsKey(key)) Records.Remove(key);

            // Then the state of every bar here is told, and everyone else hears of the reset.
            foreach (GateBar bar in Live.Values) if (bar != null) Told(bar);

            if (!Authority.Online) return;
            BitWriter payload = BitWriter.Rent();
            // The reset event carries nothing; hearing it is the whole message.
            NetEvents.ToAll(EvReset, payload);
            payload.Return();
        }

        static void OnResetHeard(uint tick, ref BitReader r)
        {
            // The deciding machine already restored everything in ResetAll.
            if (Authority.Decides) return;
            foreach (GateBar bar in new List<GateBar>(Live.Values))
            {
                if (bar == null) continue;
                bar.Restore();
                // Forget that it was asked, so the record is asked for again.
                bar.Record.known = false;
                AskedAt.Remove(bar.Key);
            }
            foreach (WorldKey key in new List<WorldKey>(Records.Keys))
                if (!Live.ContainsKey(key)) Records.Remove(key);
        }

        /// <summary>A client standing at a gate asks again, now and then, until the answer comes: the
        /// first time may have been sent while the link was still making its way. One request every
        /// two seconds is nothing; leaving the visuals mismatched until the next blow is worse.</summary>
        const float AskEvery = 2f;
        internal static void AskAgain(GateBar bar)
        {
            if (!Authority.IsClient || bar.Record == null || bar.Record.known) return;
            // At most one ask per gate every two seconds, counted in unscaled time so pausing does
            // not stop it.
            if (AskedAt.TryGetValue(bar.Key, out float last) && Time.unscaledTime - last < AskEvery) return;
            Ask(bar.Key);
        }

        static void Hook()
        {
            // Handlers are registered once; registering again would run each one twice.
            if (_hooked) return;
            _hooked = true;
            SceneManager.activeSceneChanged += Forget;
            Requests.Handle(ReqUse, OnUse);
            Requests.Handle(ReqBlow, OnBlow);
            Requests.Handle(ReqAsk, OnAsk);
            NetEvents.On(EvBlow, OnBlowHeard, true);
            NetEvents.On(EvState, OnStateHeard, true);
            NetEvents.On(EvReset, OnResetHeard, true);
            Authority.Changed += OnRole;
        }

        static void OnRole(Role role)
        {
            if (role != Role.Client) return;
            // Every gate here asks again, once, for the record this machine does not know yet.
            foreach (GateBar bar in new List<GateBar>(Live.Values))
                if (bar != null && bar.Record is { known: false })
                {
                    // Cleared so a late answer from the new server replaces the blows instead of
                    // adding to them.
                    bar.Record.blows.Clear(); // whatever a dead host said is no better than none
                    Ask(bar.Key);
                }
        }

        // Blows are counted where the attacker is simulated, or where decisions are made when no
        // attacker is known; anywhere else the blow is heard from the server instead. A client sends
        // what it counted to the server, which lands it.
        internal static void Hit(GateBar bar, byte part, Breakable breaks, float damage, Vector2 at, Vector2 way)
        {
            Character by = breaks.LastBy;
            // With an attacker, only the machine that simulates it counts the blow. With none,
            // only the deciding machine does.
            if (by != null ? !Authority.Simulates(by) : !Authority.Decides) return;

            bool axe = breaks.LastWith != null && breaks.LastWith.AxeEdge;
            // With no weapon the frame number stands in for the swing, so one part hit twice in
            // one frame without a weapon counts once.
            int swing = breaks.LastWith != null ? breaks.LastWith.AttackId : Time.frameCount;

            if (Authority.IsClient)
            {
                BitWriter payload = BitWriter.Rent();
                payload.U64(bar.Key.Value);
                // This order must match what OnBlow reads: key, part, swing, damage, kind, axe,
                // then position.
                payload.Bits(part, 2);
                payload.VarS(swing);
                payload.F16(damage);
                payload.Bits((uint)breaks.LastKind, 3);
                payload.Bool(axe);
                WriteAt(payload, at, way);
                Requests.Send(ReqBlow, payload, null, null);
                payload.Return();
            }
            else Land(bar, by, part, damage, breaks.LastKind, axe, at, way, swing);
        }

        /// <summary>Count a blow and, if it tore the bar, say so; sent to every machine.</summary>
        static void Land(GateBar bar, Character by, byte part, float damage, WoundKind kind, bool axe, Vector2 at, Vector2 way, int swing)
        {
            GateRecord record = bar.Record;
            // An identity hash, not an overridden GetHashCode, so two characters that compare
            // equal still count apart. Blows with no attacker all share owner 0.
            int owner = by != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(by) : 0;

            // A piece's hits arrive more than once, and a blow could already have smashed it: a sweep
            // of one part by one swing counts once.
            if (record.counted.Contains((owner, swing, part)) || !bar.Takes(part)) return;
            record.counted.Add((owner, swing, part));
            // Only the 64 latest (owner, swing, part) entries are remembered, and the oldest goes
            // first, so a swing older than that could count again.
            if (record.counted.Count > 64) record.counted.RemoveAt(0);

            // For example, an axe blow of 40 deals 60 and clamps to strikethrough 1. A blunt blow
            // of 20 deals 18, strikethrough 0.6, and 0.27 on the bar itself.
            float strength = axe ? 1.5f
                             : kind == WoundKind.Blunt ? 0.9f : kind == WoundKind.Cut ? 0.4f : 0.3f;
            float dealt = Mathf.Clamp(damage, 0f, 90f) * strength;
            float strikethrough = Mathf.Clamp01(dealt / 30f);

            Add(bar, new GateBlow
            {
                part = part,
                at = at,
                way = way,
                kind = kind,
                strength = part == 2 ? strikethrough * BarBite : strikethrough,
                share = bar.Share(part, dealt),
                seed = NetRandom.Fresh()
            });

            // Once the bar is down and carries its log, a blow on a wing reaches the log as well,
            // heavily at a blunt blow, lightly otherwise.
            if (part < 2 && record.down && record.hasLog)
            {
                // For example, a blunt blow of 20 on a wing gives the log a share of 18 * 0.6 =
                // 10.8 and strength 0.6 * 0.7 * 0.45 = 0.189.
                float weight = kind == WoundKind.Blunt ? 0.6f : 0.22f;
                Add(bar, new GateBlow
                {
                    part = 2,
                    at = bar.BarPixel(part, at),
                    way = way,
                    kind = WoundKind.Blunt,
                    strength = strikethrough * 0.7f * BarBite,
                    share = bar.Share(2, dealt * weight),
                    seed = NetRandom.Fresh()
                });
            }

            Settle(bar, way);
        }

        /// <summary>A part whose quota is met is shattered into the record; a wing that goes while the
        /// bar still carries its log takes the log down with it, and a log that gives out is gone.
        /// Told to everyone when anything gave.</summary>
        static void Settle(GateBar bar, Vector2 way)
        {
            GateRecord record = bar.Record;
            bool given = false;
            for (byte part = 0; part < 2; part++)
            {
                // The smashed flag makes a wing's shatter land in the record once, however often
                // Settle runs.
                if (record.smashed[part] || !bar.GivenOut(part)) continue;
                record.smashed[part] = true;
                Add(bar, new GateBlow { part = part, shatter = true, way = way, seed = NetRandom.Fresh() });
                given = true;
                // A wing giving way while the log rests on it drops the log as fallen, not broken.
                if (record.hasLog)
                {
                    record.down = record.hasLog = false;
                    record.gone = true;
                    BarLogs.Lay(bar.Fallen, true);
                }
            }

            if (record.down && record.hasLog && bar.GivenOut(2))
            {
                record.down = record.hasLog = false;
                record.gone = record.broken = true;
                Add(bar, new GateBlow { part = 2, shatter = true, way = way, seed = NetRandom.Fresh() });
                given = true;
            }

            if (given) Told(bar);
        }

        /// <summary>A bar coming out of repair carries the rebuild, once for all viewers.</summary>
        internal static void Renewed(GateBar bar) => Add(bar, new GateBlow { part = 2, fresh = true });

        static void Add(GateBar bar, GateBlow blow)
        {
            // A blow past the cap is still shown here and sent, but a machine that joins later
            // never sees it.
            if (Kept(bar.Record, blow)) bar.Record.blows.Add(blow);
            bar.Lay(blow, true);

            if (!Authority.Online) return;
            BitWriter payload = BitWriter.Rent();
            payload.U64(bar.Key.Value);
            WriteBlow(payload, blow);
            NetEvents.ToAll(EvBlow, payload);
            payload.Return();
        }

        // A client asks the server to use the gate; the answer says what became of the log the
        // actor carries: 1 spends it, 2 hands back the bar's log.
        internal static void Use(GateBar bar, Character actor)
        {
            if (Authority.IsClient)
            {
                BitWriter payload = BitWriter.Rent();
                payload.U64(bar.Key.Value);
                Requests.Send(ReqUse, payload, null, (Deny result, ref BitReader data) =>
                {
                    if (result != Deny.None) return;
                    // A reply without a full status byte, or an actor no longer carrying anything,
                    // changes nothing.
                    if (data.BitsLeft < 8 || actor == null || actor.Carrying == null) return;
                    byte status = data.U8();
                    if (status == 1) actor.Carrying.Spend();
                    else if (status == 2 && BarLogs.Log != null)
                        actor.Carrying.Take(BarLogs.Log);
                });
                payload.Return();
            }
            else bar.Toggle(actor);
        }

        internal static void Told(GateBar bar)
        {
            bar.Showed(true);
            // Shown here always, but only the deciding machine sends the flags, and only when
            // online.
            if (!Authority.Online || !Authority.Decides) return;
            BitWriter payload = BitWriter.Rent();
            payload.U64(bar.Key.Value);
            payload.U8(bar.Record.Flags);
            NetEvents.ToAll(EvState, payload);
            payload.Return();
        }

        // Where a blow lands, in halves of a unit, and its direction of travel - enough for the
        // splinters to leave along the swing.
        static void WriteAt(BitWriter w, Vector2 at, Vector2 way)
        {
            // Halves of a unit, held to 0..4000, so only 0..2000 units survive; a negative
            // coordinate reads back as 0. For example, x = 12.3 goes as 25 and reads as 12.5.
            w.VarU((uint) Mathf.Clamp(Mathf.RoundToInt(at.x * 2f), 0, 4000));
            w.VarU((uint) Mathf.Clamp(Mathf.RoundToInt(at.y * 2f), 0, 4000));
            // The direction goes as a signed byte in the low bits; ReadAt casts back through
            // sbyte. For example, -1 goes as -127.
            w.U8((byte) (sbyte) Mathf.Clamp(Mathf.RoundToInt(way.x * 127f), -127, 127));
            w.U8((byte) (sbyte) Mathf.Clamp(Mathf.RoundToInt(way.y * 127f), -127, 127));
        }

        static void ReadAt(ref BitReader r, out Vector2 at, out Vector2 way)
        {
            at = new Vector2(r.VarU() * 0.5f, r.VarU() * 0.5f);
            way = new Vector2((sbyte) r.U8() / 127f, (sbyte) r.U8() / 127f);
        }

        static void WriteBlow(BitWriter w, GateBlow b)
        {
            // This field order must match ReadBlow exactly. Part has two bits, so only 0..3
            // survive.
            w.Bits(b.part, 2);
            w.Bool(b.shatter);
            w.Bool(b.fresh);
            w.U32((uint) b.seed);
            WriteAt(w, b.at, b.way);
            if (b.shatter || b.fresh) return; // a shatter or a rebuild carries nothing more
            w.Bits((uint) b.kind, 3);
            // Strength is kept in 256 steps. For example, 0.27 goes as 69 and reads as about
            // 0.2706.
            w.U8((byte) Mathf.RoundToInt(Mathf.Clamp01(b.strength) * 255f));
            w.F16(b.share);
        }

        static GateBlow ReadBlow(ref BitReader r)
        {
            GateBlow b = new()
            {
                part = (byte) r.Bits(2),
                shatter = r.Bool(), fresh = r.Bool(),
                seed = (int) r.U32()
            };
            ReadAt(ref r, out b.at, out b.way);
            if (b.shatter || b.fresh) return b;
            b.kind = (WoundKind) r.Bits(3);
            b.strength = r.U8() / 255f;
            b.share = r.F16();
            return b;
        }

        // ---- serving -------------------------------------------------------------------------

        static readonly Dictionary<WorldKey, float> AskedAt = new();

        static GateBar Near(PlayerSlot who, WorldKey key, float slack, out Character body)
        {
            body = who?.Body;
            if (body == null || !Live.TryGetValue(key, out GateBar bar) || bar == null) return null;
            return bar.Within(body.transform.position, slack) ? bar : null;
        }

        static Deny OnUse(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            GateBar bar = Near(who, new WorldKey(args.U64()), 0.8f, out Character body);
            if (bar == null) return Deny.TooFar;
            if (!bar.CanInteract(body)) return Deny.NotAllowed;
            // A status of 0 means the toggle did nothing, and the client is refused.
            byte status = bar.Toggle(body); // what this toggle came to is what the client expects
            if (status == 0) return Deny.NotAllowed;
            reply.U8(status);
            return Deny.None;
        }

        static Deny OnBlow(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            WorldKey key = new(args.U64());
            byte part = (byte) args.Bits(2);
            int swing = args.VarS();
            float damage = args.F16();
            WoundKind kind = (WoundKind) args.Bits(3);
            bool axe = args.Bool();
            ReadAt(ref args, out Vector2 at, out Vector2 way);

            // A blow is taken from further off than a use (2.5 against 0.8), since the swing
            // reaches past the body.
            GateBar bar = Near(who, key, 2.5f, out Character body);
            if (bar == null) return Deny.TooFar;
            // Kind has three bits but only 0..4 is taken. Mathf.Clamp in Land holds infinite
            // damage to 90 but passes NaN through, so NaN is refused here.
            if ((int) kind > 4 || float.IsNaN(damage)) return Deny.Invalid;
            Land(bar, body, part, damage, kind, axe, at, way, swing);
            return Deny.None;
        }

        static Deny OnAsk(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            WorldKey key = new(args.U64());
            // A gate nothing has been recorded for answers as an empty record, without keeping one.
            if (!Records.TryGetValue(key, out GateRecord record)) record = new GateRecord(key);
            reply.U8(record.Flags);
            reply.VarU((uint) record.blows.Count);
            foreach (GateBlow blow in record.blows) WriteBlow(reply, blow);
            return Deny.None;
        }

        static void Ask(WorldKey key)
        {
            AskedAt[key] = Time.unscaledTime;
            BitWriter payload = BitWriter.Rent();
            payload.U64(key.Value);
            Requests.Send(ReqAsk, payload, null, (Deny result, ref BitReader data) =>
            {
                if (result != Deny.None) return;
                GateRecord record = Record(key);
                byte flags = data.U8();
                uint count = data.VarU();
                // A reply that claims more than 856 blows is dropped whole, before anything is
                // cleared, so the record stays unknown and AskAgain asks again later.
                if (count > 856) return;
                // Blows are replaced before the flags are set, and the record is marked known only
                // after both.
                record.blows.Clear();
                for (int i = 0; i < count; i++) record.blows.Add(ReadBlow(ref data));
                record.SetFlags(flags);
                record.known = true;

                if (Live.TryGetValue(key, out GateBar bar) && bar != null) bar.Replay();
            });
            payload.Return();
        }

        // ---- hearing -------------------------------------------------------------------------

        // A blow heard before this machine's record is known is dropped: the server's answer to the
        // request carries every blow it has logged.
        static void OnBlowHeard(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;
            WorldKey key = new(r.U64());
            GateBlow blow = ReadBlow(ref r);
            GateRecord record = Record(key);
            // Dropped because the answer to Ask will carry this blow too.
            if (!record.known) return;

            if (Kept(record, blow)) record.blows.Add(blow);
            if (Live.TryGetValue(key, out GateBar bar) && bar != null) bar.Lay(blow, true);
        }

        // A long record keeps only so many ordinary blows. A shatter or a rebuild is always kept:
        // it is a point of the record rather than detail on one.
        static bool Kept(GateRecord record, GateBlow blow) =>
            blow.shatter || blow.fresh || record.blows.Count < MostBlows;

        static void OnStateHeard(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;
            WorldKey key = new(r.U64());
            Record(key).SetFlags(r.U8());
            if (Live.TryGetValue(key, out GateBar bar) && bar != null) bar.Showed(true);
        }
    }
}
