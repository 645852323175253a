using System;
using System.Collections.Generic;
using Net.Replication;
using Net.Wire;
using UnityEngine;
namespace Net.Items {
    /// <summary>How one piece comes off a character.</summary>
    public struct TakeOffArgs {
        /// <summary>The piece to take off.</summary>
        public ContentId Piece;

        public void Write(BitWriter w) => w.U16(Piece.Value);

        public static TakeOffArgs Read(ref BitReader r)
        {
            TakeOffArgs a = new TakeOffArgs { Piece = new ContentId(r.U16()) };
            // A take-off naming no piece is refused at read, although Write sends whatever Piece
            // holds.
            if (a.Piece.IsNone) throw new WireException("Take off nothing");
            return a;
        }
    }

    public static class AimWire
    {
        /// <summary>
        /// Reserved for "no direction": real directions are clamped to 254, so none can read back
        /// as Facing.
        /// </summary>
        public const byte Facing = 255;

        /// <summary>A direction quantised to 8 bits; a zero vector is
        /// <see cref="Facing"/>.</summary>
        public static byte Dir(Vector2 d) =>
            d.sqrMagnitude < 1e-8f
                ? Facing
                : (byte)Math.Min(254, (int)Quant.Angle8(d.normalized));

        public static Vector2 Dir(byte b)
            => b == Facing ? Vector2.zero : Quant.Angle8(b);
    }

    /// <summary>What is written or engraved on an item.</summary>
    public sealed class WrittenText
    {
        public ushort Version;
        public string Title = "";
        public string Body = "";
        public string Author = "";
        public string Seal = "";
        public int Day;
    }

    public static class TextWire
    {
        public static void Write(BitWriter w, WrittenText t)
        {
            w.U16(t.Version);
            w.Str8(t.Title ?? "", 255);
            w.Str16(t.Body ?? "", 4096);
            w.Str8(t.Author ?? "", 255);
            w.Str8(t.Seal ?? "", 255);
            // VarU carries no sign, so a negative day is sent as 0.
            w.VarU((uint)Math.Max(0, t.Day));
        }

        /// <summary>
        /// Day is clamped to int.MaxValue before the cast, so a large value cannot turn negative.
        /// The length caps must stay equal to those in Write.
        /// </summary>
        public static WrittenText Read(ref BitReader r) => new WrittenText
        {
            Version = r.U16(),
            Title = r.Str8(255),
            Body = r.Str16(4096),
            Author = r.Str8(255),
            Seal = r.Str8(255),
            Day = (int)Math.Min(r.VarU(), int.MaxValue)
        };
    }

    /// <summary>The rows of a bag, with their counts.</summary>
    public static class BagWire
    {
        /// <summary>
        /// 16,777,216, the largest count ReadFull accepts in one row.
        /// </summary>
        public const uint MostPerRow = 1u << 24;

        public static void WriteFull(BitWriter w, IReadOnlyList<BagDelta> rows)
        {
            // ReadFull refuses more than 1024 rows, so a longer list written here fails on the
            // reading side.
            w.VarU((uint)rows.Count);
            foreach (BagDelta row in rows)
            {
                BagDelta r = row;
                r.Key.Write(w);
                w.VarU(r.Count);
            }
        }

        public static void ReadFull(ref BitReader r, List<BagDelta> into)
        {
            uint n = r.VarU();
            if (n > 1024u) throw new WireException("Bag with " + n + " rows");
            // Duplicates are checked only among rows added by this call; rows already in the list
            // are not compared. At 1024 rows this is about 524,000 comparisons at most.
            int first = into.Count;
            for (int i = 0; i < (int)n; i++)
            {
                BagDelta row = new BagDelta { Key = ItemKey.Read(ref r), Count = r.VarU() };
                // A row must count 1 to MostPerRow, and a unique item exactly 1.
                if (row.Count == 0 || row.Count > MostPerRow || (row.Key.IsUnique && row.Count != 1))
                    throw new WireException("Bad bag row " + row.Key);
                for (int k = first; k < into.Count; k++)
                    if (into[k].Key == row.Key) throw new WireException("Bag row twice " + row.Key);
                // If a later row throws, the rows read before it stay in the list.
                into.Add(row);
            }
        }
    }

    /// <summary>What a body holds in its belt slots and hands.</summary>
    public sealed class Loadout
    {
        public const int Slots = 5;
        public const sbyte None = -1;

        public readonly ContentId[] Slot = { ContentId.None, ContentId.None, ContentId.None, ContentId.None, ContentId.None };
        public sbyte Main = None;
        public sbyte Off = None;
        public sbyte Arm = None;
        public ContentId MainLoose = ContentId.None;
        public ContentId OffLoose = ContentId.None;
        public ContentId ArmLoose = ContentId.None;
        /// <summary>The belt order, 3 bits each on the wire.</summary>
        public readonly byte[] Keys = { 0, 1, 2, 3, 4 };
        public readonly byte[][] States = new byte[8][];
        public bool Sheathed;

        public void Clear()
        {
            for (int k = 0; k < Slots; k++) { Slot[k] = ContentId.None; Keys[k] = (byte)k; }
            Main = Off = Arm = None;
            MainLoose = OffLoose = ArmLoose = ContentId.None;
            Sheathed = false;
            for (int u = 0; u < States.Length; u++) States[u] = null;
        }

        public void CopyFrom(Loadout o)
        {
            for (int k = 0; k < Slots; k++) { Slot[k] = o.Slot[k]; Keys[k] = o.Keys[k]; }
            Main = o.Main; Off = o.Off; Arm = o.Arm;
            MainLoose = o.MainLoose; OffLoose = o.OffLoose; ArmLoose = o.ArmLoose;
            Sheathed = o.Sheathed;
            // Only the array references are copied, so both loadouts share the same state bytes.
            for (int u = 0; u < States.Length; u++) States[u] = o.States[u];
        }

        /// <summary>Two loadouts that arm a body the same. <paramref name="keys"/>
        /// also compares the belt order, <paramref name="sheathed"/> the sheathed flag.</summary>
        public bool SameAs(Loadout o, bool keys = true, bool sheathed = true)
        {
            if (o == null) return false;
            for (int k = 0; k < Slots; k++)
                if (Slot[k] != o.Slot[k] || (keys && Keys[k] != o.Keys[k])) return false;
            // States are not compared.
            return Main == o.Main && Off == o.Off && Arm == o.Arm
                && MainLoose == o.MainLoose && OffLoose == o.OffLoose && ArmLoose == o.ArmLoose
                && (!sheathed || Sheathed == o.Sheathed);
        }

        /// <summary>The things a loadout puts in hands.</summary>
        public void Things(List<ContentId> into)
        {
            for (int k = 0; k < Slots; k++) if (!Slot[k].IsNone) into.Add(Slot[k]);
            if (!MainLoose.IsNone) into.Add(MainLoose);
            if (!OffLoose.IsNone) into.Add(OffLoose);
            if (!ArmLoose.IsNone) into.Add(ArmLoose);
        }

        /// <summary>Internally consistent: hands point at filled slots, no two at the
        /// same one, and the belt order names each slot once.</summary>
        public bool Valid()
        {
            if (!Hand(Main, MainLoose) || !Hand(Off, OffLoose) || !Hand(Arm, ArmLoose)) return false;
            // The None guards matter because two empty hands both hold None and would otherwise
            // count as sharing a slot.
            if ((Main != None && (Main == Off || Main == Arm)) || (Off != None && Off == Arm)) return false;
            // A bitmask of belt positions already seen. Five keys below Slots with no repeat must
            // be a permutation; {0,1,2,3,4} gives 0b11111.
            int atSea = 0;
            for (int k = 0; k < Slots; k++)
            {
                // The range test runs before the shift, so a key of 5 to 7 is refused rather than
                // setting a stray bit.
                if (Keys[k] >= Slots || (atSea & (1 << Keys[k])) != 0) return false;
                atSea |= 1 << Keys[k];
            }
            return true;
        }

        private bool Hand(sbyte slot, ContentId loose)
            => slot == None || (slot >= 0 && slot < Slots && !Slot[slot].IsNone && loose.IsNone);

        public void Write(BitWriter w, bool states = false)
        {
            int occupied = 0;
            // Bit k is set when slot k is filled, and ids follow only for set bits; slots 0 and 2
            // filled give 0b101 = 5, then two U16 values.
            for (int k = 0; k < Slots; k++) if (!Slot[k].IsNone) occupied |= 1 << k;
            w.U8((byte)occupied);
            for (int k = 0; k < Slots; k++) if (!Slot[k].IsNone) w.U16(Slot[k].Value);
            WriteHand(w, Main, MainLoose);
            WriteHand(w, Off, OffLoose);
            WriteHand(w, Arm, ArmLoose);
            w.Bool(Sheathed);
            // Three bits hold 0 to 7, enough for keys 0 to 4.
            for (int k = 0; k < Slots; k++) w.Bits(Keys[k], 3);

            w.Bool(states);
            if (!states) return;
            int any = 0;
            // Null and empty states are both left out of the mask, so an empty array reads back as
            // null.
            for (int u = 0; u < States.Length; u++) if (States[u] != null && States[u].Length > 0) any |= 1 << u;
            w.U8((byte)any);
            for (int u = 0; u < States.Length; u++)
                if ((any & (1 << u)) != 0) { byte[] b = States[u]; w.VarU((uint)b.Length); w.Bytes(b, 0, b.Length); }
        }

        private static void WriteHand(BitWriter w, sbyte slot, ContentId loose)
        {
            // One byte per hand: 254 followed by a loose id, 0 for an empty hand, or slot + 1 (1
            // to 5). A loose thing is written in preference to a slot.
            if (!loose.IsNone) { w.U8(254); w.U16(loose.Value); return; }
            w.U8(slot == None ? (byte)0 : (byte)(slot + 1));
        }

        public void Read(ref BitReader r)
        {
            // Clear first, so slots missing from the mask and states not sent come back as none
            // and null rather than as whatever the previous read left.
            Clear();
            int occupied = r.U8();
            // Five slots use bits 0 to 4, so any mask of 32 or more is bad.
            if (occupied >= 1 << Slots) throw new WireException("Bad loadout slots");
            for (int k = 0; k < Slots; k++) if ((occupied & (1 << k)) != 0) Slot[k] = new ContentId(r.U16());
            ReadHand(ref r, out Main, out MainLoose);
            ReadHand(ref r, out Off, out OffLoose);
            ReadHand(ref r, out Arm, out ArmLoose);
            Sheathed = r.Bool();
            for (int k = 0; k < Slots; k++) Keys[k] = (byte)r.Bits(3);

            if (r.Bool())
            {
                int any = r.U8();
                for (int u = 0; u < States.Length; u++)
                    if ((any & (1 << u)) != 0)
                    {
                        uint len = r.VarU();
                        // The length is capped before allocating.
                        if (len > 4096) throw new WireException("Thing state of " + len + " bytes");
                        States[u] = new byte[(int)len];
                        r.Bytes(States[u], 0, (int)len);
                    }
            }
            // Read overwrites every field before this check, so a loadout that fails it is left
            // holding the rejected data.
            if (!Valid()) throw new WireException("Inconsistent loadout");
        }

        private static void ReadHand(ref BitReader r, out sbyte slot, out ContentId loose)
        {
            byte b = r.U8();
            loose = ContentId.None;
            slot = None;
            if (b == 254) { loose = new ContentId(r.U16()); return; }
            if (b > 0)
            {
                // Only 1 to 5 map to slots 0 to 4; 6 to 253 and 255 are rejected.
                if (b > Slots) throw new WireException("Bad loadout hand " + b);
                slot = (sbyte)(b - 1);
            }
        }
    }

    /// <summary>Pairs what a body holds with what it is asked to hold, by identity
    /// rather than by position.</summary>
    public static class LoadoutMatch
    {
        /// <summary>
        /// Eight places: five slots, then the main, off and arm loose hands. `from` must have at
        /// least this many entries.
        /// </summary>
        public const int Places = Loadout.Slots + 3;

        /// <summary>Slots first, then the loose hands.</summary>
        public static ContentId At(Loadout l, int place)
            => place < Loadout.Slots ? l.Slot[place]
             : place == Loadout.Slots ? l.MainLoose
             : place == Loadout.Slots + 1 ? l.OffLoose
             : l.ArmLoose;

        /// <summary>Whether <paramref name="have"/> holds exactly what
        /// <paramref name="want"/> holds, filling <paramref name="from"/> with which of
        /// <paramref name="have"/>'s places answers each of <paramref name="want"/>'s.
        /// <paramref name="leftOver"/>, when wanted, is what <paramref name="have"/>
        /// holds that <paramref name="want"/> never asked for.</summary>
        public static bool Match(Loadout have, Loadout want, int[] from, List<int> leftOver = null)
        {
            Plan(have, want, from, null, leftOver, out var missing, out var extra);
            // Things may sit in different places and still match; only what is missing or extra
            // fails.
            return missing == 0 && extra == 0;
        }

        /// <summary>The pairing <see cref="Match"/> decides, listing in
        /// <paramref name="make"/> the places of <paramref name="world"/> nothing in
        /// <paramref name="mine"/> answers, and in <paramref name="drop"/> the places of
        /// <paramref name="mine"/> nothing in <paramref name="world"/> asks for.</summary>
        public static void Plan(Loadout mine, Loadout world, int[] from,
            List<int> make, List<int> drop)
            => Plan(mine, world, from, make, drop, out _, out _);

        private static void Plan(Loadout have, Loadout want, int[] from,
            List<int> make, List<int> drop, out int missing, out int extra)
        {
            const int n = Places;
            // What a place of `have` already answers for a place of `want`, so nothing
            // is paired twice.
            bool[] taken = new bool[n];
            missing = 0;
            extra = 0;
            for (int p = 0; p < n; p++) from[p] = -1;
            // The pairing in place first: a thing that is already where it is asked
            // for is not moved.
            for (int p = 0; p < n; p++)
            {
                ContentId asked = At(want, p);
                if (!asked.IsNone && At(have, p) == asked) { from[p] = p; taken[p] = true; }
            }
            // Second pass: each unanswered want takes the first unused held place with the same
            // id. Two identical wanted things therefore need two held ones.
            for (int p = 0; p < n; p++)
            {
                ContentId asked = At(want, p);
                if (asked.IsNone || from[p] >= 0) continue;
                for (int q = 0; q < n; q++)
                    if (!taken[q] && At(have, q) == asked) { from[p] = q; taken[q] = true; break; }
                // `make` lists places of `want`, while `drop` below lists places of `have`.
                if (from[p] < 0) { missing++; make?.Add(p); }
            }
            for (int q = 0; q < n; q++)
                if (!taken[q] && !At(have, q).IsNone) { extra++; drop?.Add(q); }
        }
    }

    /// <summary>Keeps each player's loadout in agreement between the server and the
    /// client that owns the body.</summary>
    public static class LoadoutNet
    {
        /// <summary>
        /// At most ten notices a second from one client.
        /// </summary>
        public const float NoticeEvery = 0.1f;

        private static int _frame;
        private static bool _sentAny;
        private static bool _kept;
        private static ulong _sentStamp;
        /// <summary>
        /// Starts well in the past so the first notice is not held back by NoticeEvery.
        /// </summary>
        private static float _sentAt = -10f;
        private static Player.CharacterInventory _sentFor;
        private static Player.CharacterInventory _worldFor;

        // ---- the server's answer, per player ------------------------------------------

        // What has been agreed with each peer.
        private static readonly Dictionary<ulong, Loadout> Agreed = new Dictionary<ulong, Loadout>();
        // The body `Agreed` was remembered for.
        private static readonly Dictionary<ulong, Player.PlayerMovement> AgreedFor = new Dictionary<ulong, Player.PlayerMovement>();
        // A remote's notice held back until it can be retried.
        private static readonly Dictionary<ulong, Loadout> Held = new Dictionary<ulong, Loadout>();
        // The stamp at which a body last matched the agreed loadout.
        private static readonly Dictionary<ulong, ulong> Checked = new Dictionary<ulong, ulong>();
        // The last appearance answer per body, so appearance is polled rather than hooked.
        private static readonly Dictionary<Player.PlayerMovement, ulong> Looks = new Dictionary<Player.PlayerMovement, ulong>();
        // The last loadout stamp per body.
        private static readonly Dictionary<Player.PlayerMovement, ulong> Hands = new Dictionary<Player.PlayerMovement, ulong>();
        private static readonly LoadoutAgreement Agreement = new LoadoutAgreement();
        private static readonly ActionBucket NoticeBucket = new ActionBucket(12.0, 20.0);

        // Scratch, for the comparisons that decide and send nothing.
        private static readonly Loadout Scratch = new Loadout();
        /// <summary>
        /// Shared by every notice: Hold and Remember copy it because the next notice overwrites it.
        /// </summary>
        private static readonly Loadout Notice = new Loadout();

        private static readonly Loadout Sent = new Loadout();
        private static readonly Loadout Mine = new Loadout();
        private static readonly Loadout World = new Loadout();
        private static readonly CorrectionGate Gate = new CorrectionGate();

        private static double Now => Time.unscaledTimeAsDouble;

        internal static Deny OnNotice(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Read first, so a malformed notice throws before a rate token is spent or the body is
            // arranged.
            Notice.Read(ref args);
            Player.CharacterInventory inv = who?.Body != null ? Player.CharacterInventory.Of(who.Body) : null;
            if (inv == null || !who.Body.IsAlive) return Deny.Gone;
            if (!NoticeBucket.Take(who.Peer, Now)) return Deny.TooSoon;

            // Taken before arranging, so a visible change made by the notice touches the body's
            // entity at once.
            ulong looks = LooksOf(who.Body);
            bool applied = inv.ArrangeLoadout(Notice);
            switch (Agreement.Notice(who.Peer, Now, applied, inv.Throwing))
            {
                case NoticeOutcome.Accept:
                    Remember(who, Notice);
                    if (LooksOf(who.Body) != looks) NetEntities.Touch(who.BodyId);
                    return Deny.None;
                case NoticeOutcome.Defer:
                    Hold(who.Peer, Notice);
                    return Deny.None;
                default:
                    Correct(who, inv);
                    return Deny.Invalid;
            }
        }

        /// <summary>Whether <paramref name="body"/>'s belt still matches what the server
        /// last agreed with its remote player.</summary>
        public static bool InStep(Player.Character body)
            => RemoteSlotOf(body) is { } who && InStep(who);

        internal static bool InStep(PlayerSlot who)
        {
            if (who == null || who.IsLocal) return false;
            if (who.Body == null || !Authority.Online || Authority.IsClient) return false;
            Player.CharacterInventory inv = Player.CharacterInventory.Of(who.Body);
            if (inv == null) return false;
            // An agreement remembered for another body of the same peer does not count.
            if (!Agreed.TryGetValue(who.Peer, out Loadout agreed)
                || !AgreedFor.TryGetValue(who.Peer, out Player.PlayerMovement bodyAgreed)
                || !ReferenceEquals(bodyAgreed, who.Body)) return false;
            inv.CaptureLoadout(Scratch, false);
            // Belt order and the sheathed flag are ignored; only what sits in slots and hands
            // counts.
            return Scratch.SameAs(agreed, keys: false, sheathed: false);
        }

        private static PlayerSlot RemoteSlotOf(Player.Character body)
        {
            if (body is null || !Authority.Online || Authority.IsClient) return null;
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i] is { IsLocal: false } candidate
                    && ReferenceEquals(candidate.Body, body)) return candidate;
            return null;
        }

        /// <summary>Takes what the body currently wears as agreed with its player.</summary>
        public static void Agree(Player.Character body)
            => Agree(RemoteSlotOf(body));

        internal static void Agree(PlayerSlot who)
        {
            if (who == null || who.IsLocal) return;
            if (who.Body == null || !Authority.Online || Authority.IsClient) return;
            Player.CharacterInventory inv = Player.CharacterInventory.Of(who.Body);
            if (inv == null) return;
            var agreed = new Loadout();
            inv.CaptureLoadout(agreed, false);
            Remember(who, agreed);
            Agreement.Granted(who.Peer, Now);
        }

        // ---- polling -------------------------------------------------------------------

        /// <summary>Five frames, and the server's half of the arrangement.</summary>
        internal static void ServerTick()
        {
            var all = Roster.All;
            // WatchHands runs every frame; the rest runs every fifth.
            WatchHands(all);
            if (++_frame % 5 != 0) return;

            // Prunes destroyed bodies once either map outgrows twice the roster plus 8; ten
            // players allow 28 entries. `!key` uses Unity's destroyed-object test.
            if (Looks.Count > all.Count * 2 + 8 || Hands.Count > all.Count * 2 + 8)
            {
                var gone = new List<Player.PlayerMovement>();
                foreach (Player.PlayerMovement key in Looks.Keys) if (!key) gone.Add(key);
                foreach (Player.PlayerMovement key in Hands.Keys) if (!key) gone.Add(key);
                // A key is removed from both maps; removing a key that is absent does nothing.
                foreach (Player.PlayerMovement key in gone) { Looks.Remove(key); Hands.Remove(key); }
            }

            for (int i = 0; i < all.Count; i++)
            {
                PlayerSlot who = all[i];
                Player.PlayerMovement body = who?.Body;
                if (body == null || !body.IsAlive) continue;
                Player.CharacterInventory inv = Player.CharacterInventory.Of(body);
                if (inv == null) continue;
                // Local bodies are watched too, so their visible changes also touch their
                // entities.
                Watch(who, body);
                if (who.IsLocal) continue;

                ulong peer = who.Peer;
                bool same = SameAsAgreed(who, inv, out ulong stamp);

                switch (Agreement.Tick(peer, Now, same, inv.Throwing))
                {
                    case AgreementStep.Correct:
                        // A correction replaces any held notice.
                        Held.Remove(peer);
                        Correct(who, inv);
                        continue;
                    case AgreementStep.RetryDeferred:
                        bool arranged = Held.TryGetValue(peer, out Loadout heard)
                            && inv.ArrangeLoadout(heard);
                        Held.Remove(peer);
                        if (Agreement.Retried(peer, arranged) == NoticeOutcome.Accept)
                        {
                            Remember(who, heard);
                            NetEntities.Touch(who.BodyId);
                        }
                        else Correct(who, inv);
                        continue;
                }

                // The cache is updated only on a tick that neither corrected nor retried.
                if (same) Checked[peer] = stamp;
            }
        }

        /// <summary>Whether the body's belt still carries what was agreed with it. A
        /// stamp confirmed before is answered from the cache.</summary>
        private static bool SameAsAgreed(PlayerSlot who, Player.CharacterInventory inv, out ulong stamp)
        {
            stamp = inv.LoadoutStamp();
            AgreedFor.TryGetValue(who.Peer, out Player.PlayerMovement bodyAgreed);
            if (!ReferenceEquals(bodyAgreed, who.Body)
                || !Agreed.TryGetValue(who.Peer, out Loadout agreed)) return false;
            // The cached stamp skips the capture while nothing has moved since the last match.
            // Remember clears it whenever the agreement changes.
            if (Checked.TryGetValue(who.Peer, out ulong at) && at == stamp) return true;
            inv.CaptureLoadout(Scratch, false);
            return Scratch.SameAs(agreed, keys: false, sheathed: false);
        }

        private static void Hold(ulong peer, Loadout notice)
        {
            // The held instance is reused, so only the latest notice per peer is kept.
            if (!Held.TryGetValue(peer, out Loadout held)) Held[peer] = held = new Loadout();
            held.CopyFrom(notice);
        }

        private static void Remember(PlayerSlot slot, Loadout l)
        {
            if (!Agreed.TryGetValue(slot.Peer, out Loadout agreed)) Agreed[slot.Peer] = agreed = new Loadout();
            agreed.CopyFrom(l);
            // The body is recorded so a new body for the same peer is not taken as agreed.
            AgreedFor[slot.Peer] = slot.Body;
            Checked.Remove(slot.Peer);
        }

        /// <summary>Corrects <paramref name="slot"/> toward what the server says it is
        /// wearing, and remembers it as <i>agreed</i> so the next poll does not ask the
        /// same question.</summary>
        public static void Correct(PlayerSlot slot, Player.CharacterInventory inv)
        {
            if (slot == null || inv == null) return;
            var agreed = new Loadout();
            // Captured with true and written with states, so the owner also receives thing states.
            inv.CaptureLoadout(agreed, true);
            Remember(slot, agreed);
            Agreement.Corrected(slot.Peer);

            var b = BitWriter.Rent();
            agreed.Write(b, states: true);
            NetEvents.ToOwner(slot, 19, b);
            b.Return();
        }

        /// <summary>Remembers a body's visible state and touches the body's entity the
        /// moment it changes.</summary>
        private static void Watch(PlayerSlot who, Player.PlayerMovement body)
        {
            ulong now = LooksOf(body);
            if (Looks.TryGetValue(body, out ulong before) && before == now) return;
            bool known = Looks.ContainsKey(body);
            Looks[body] = now;
            // The first answer for a body is not a change.
            if (known && !who.BodyId.IsNone) NetEntities.Touch(who.BodyId);
        }

        private static void WatchHands(IReadOnlyList<PlayerSlot> all)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Player.PlayerMovement body = all[i]?.Body;
                if (body == null || !body.IsAlive) continue;
                Player.CharacterInventory inv = Player.CharacterInventory.Of(body);
                if (inv == null) continue;
                ulong stamp = inv.LoadoutStamp();
                // Only a stamp change calls Watch here. ServerTick watches every body again every
                // fifth frame, so a visible change that leaves the stamp as it was is still
                // noticed within five frames.
                if (Hands.TryGetValue(body, out ulong seen) && seen == stamp) continue;
                Hands[body] = stamp;
                Watch(all[i], body);
            }
        }

        // FNV-1a, 64 bits.
        private static ulong Mix(ulong h, int v) => (h ^ (uint)v) * 1099511628211ul;

        /// <summary>Everything a replica renders of a body: the weapon and off-hand,
        /// all five belt slots, the shield, every worn armour piece, and the visor's
        /// closed flag.</summary>
        private static ulong LooksOf(Player.PlayerMovement body)
        {
            ulong h = 14695981039346656037ul; // the FNV-1a offset basis
            var inv = Player.CharacterInventory.Of(body);
            // Unity's bool test is false for a missing or destroyed inventory.
            if (inv)
            {
                // Ids are identity hashes, so swapping in a different object with the same content
                // still changes the hash. A missing or destroyed object counts as 0.
                h = Mix(h, Id(inv.CurrentWeaponHeld));
                h = Mix(h, Id(inv.OffHandHeld));
                for (int s = 0; s < Loadout.Slots; s++) h = Mix(h, Id(inv.InSlot(s)));
            }
            h = Mix(h, Id(Player.Shield.On(body)));
            // Without an inventory, the outfit comes from the body itself.
            var outfit = inv ? inv.Outfit : body.GetComponent<Player.Outfit>();
            if (outfit)
            {
                foreach (Player.ArmorPiece p in outfit.Worn) h = Mix(h, Id(p));
            }
            Player.Visor v = Player.Visor.Movable(body, true);
            return Mix(h, v && v.closed ? 1 : 0);
        }

        // Two holders told apart by identity.
        private static int Id(UnityEngine.Object o)
            => !o ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);

        // ---- lifecycle -----------------------------------------------------------------

        internal static void Forget(ulong peer)
        {
            // Looks and Hands are keyed by body, not by peer; they are left to the pruning in
            // ServerTick.
            Agreed.Remove(peer);
            AgreedFor.Remove(peer);
            Checked.Remove(peer);
            Held.Remove(peer);
            Agreement.Forget(peer);
            NoticeBucket.Forget(peer);
        }

        internal static void Unserve()
        {
            Agreed.Clear();
            AgreedFor.Clear();
            Checked.Clear();
            Held.Clear();
            Looks.Clear();
            Hands.Clear();
            Agreement.Clear();
            NoticeBucket.Clear();
        }

        // ---- the client ----------------------------------------------------------------

        /// <summary>Whether the own body's hands are busy or its throw is in flight.</summary>
        private static bool Busy(Player.CharacterInventory own)
            => own.HandsBusy || StandIn.OwnThrowInFlight;

        internal static void ClientTick(Player.CharacterInventory own)
        {
            // A null Character fails the pattern, so an inventory without a Character parent still
            // ticks.
            if (own == null || own.GetComponentInParent<Player.Character>() is { IsAlive: false }) return;

            bool busy = Busy(own);

            // A correction kept while there was no living body is applied to the first own body
            // that ticks.
            if (_kept)
            {
                _kept = false;
                _worldFor = own;
                if (Gate.Arrived(busy)) PutWorld(own);
            }
            else if (Gate.Due(busy) && ReferenceEquals(own, _worldFor))
                PutWorld(own);

            // No notice is sent while the hands are busy or a throw is in flight.
            if (busy) return;

            ulong stamp = own.LoadoutStamp();
            // An unchanged stamp since the last send means nothing is sent.
            if (ReferenceEquals(own, _sentFor) && _sentAny && stamp == _sentStamp) return;
            if (Time.unscaledTime - _sentAt < NoticeEvery) return;

            own.CaptureLoadout(Mine, false);
            // Compared with belt order and sheathed flag, so a change to either alone is still
            // reported.
            if (ReferenceEquals(own, _sentFor) && _sentAny && Mine.SameAs(Sent))
            {
                _sentStamp = stamp; // a drag and back does not cost a packet
                return;
            }

            Sent.CopyFrom(Mine);
            // Recorded before sending. A TooSoon answer clears _sentAny, so the same loadout is
            // sent again.
            _sentAny = true;
            _sentFor = own;
            _sentAt = Time.unscaledTime;
            _sentStamp = stamp;

            var b = BitWriter.Rent();
            // Notices never carry states.
            Mine.Write(b);
            Requests.Send(Act.Notice, b, null, OnNoticeAnswered);
            b.Return();
        }

        private static void OnNoticeAnswered(Deny result, ref BitReader payload)
        {
            // Only the server's own rate limit is retried.
            if (result == Deny.TooSoon) _sentAny = false;
        }

        /// <summary>
        /// Lets the next tick send even when nothing changed, subject to NoticeEvery.
        /// </summary>
        internal static void TellAgain()
        {
            _sentAny = false;
        }

        /// <summary>A correction arrived: it is put on the own body once its throw has
        /// resolved, at once when nothing is thrown, and kept for later while there is
        /// no living body to put it on.</summary>
        internal static void OnCorrection(uint tick, ref BitReader r)
        {
            World.Read(ref r);

            Player.CharacterInventory own = BagNet.Own;
            // World keeps only the latest correction; one arriving later overwrites it.
            if (own == null || own.GetComponentInParent<Player.Character>() is { IsAlive: false }) { _kept = true; return; }
            _kept = false;
            _worldFor = own;
            if (Gate.Arrived(Busy(own))) PutWorld(own);
        }

        /// <summary>Puts on <paramref name="own"/> what the world says it wears.
        /// Nothing is sent: the world already has this.</summary>
        private static void PutWorld(Player.CharacterInventory own)
        {
            // Cleared so the Due path does not apply the same correction twice.
            _worldFor = null;
            own.CaptureLoadout(Mine, false);
            // Belt order and the sheathed flag are ignored here; a match applies nothing.
            if (Mine.SameAs(World, keys: false, sheathed: false))
            {
                _sentAny = false; // the next drag is worth reporting afresh
                return;
            }

            own.ApplyLoadout(World);
            // Sent records the result, so ClientTick does not report the correction back as a
            // notice.
            own.CaptureLoadout(Sent, false);
            _sentAny = true;
            _sentFor = own;
            _sentStamp = own.LoadoutStamp();
        }

        internal static void ResetClient()
        {
            _sentAny = false;
            _kept = false;
            _sentFor = null;
            _worldFor = null;
            _sentAt = -10f;
            _sentStamp = 0;
            Gate.Clear();
        }

        /// <summary>
        /// Runs before the first scene loads, so statics start clean even when the domain is not
        /// reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Unserve();
            ResetClient();
            _frame = 0;
        }
    }

    /// <summary>Which interactables a player may use online, and how.</summary>
    public static class NetInteractables
    {
        private static readonly Dictionary<Type, NetUse> Types = new Dictionary<Type, NetUse>();
        private static readonly Dictionary<Type, NetUse> Resolved = new Dictionary<Type, NetUse>();

        static NetInteractables() => Defaults();

        private static void Defaults()
        {
            Types[typeof(Player.ItemPickup)] = NetUse.Object;
            Types[typeof(Player.WeaponPickup)] = NetUse.Object;
            Types[typeof(Player.Shield)] = NetUse.Object;
            Types[typeof(Player.LooseArmor)] = NetUse.Object;
            Types[typeof(Interaction.Bed)] = NetUse.Object;
            Types[typeof(Environment.LadderEnd)] = NetUse.Anchored;
            Types[typeof(Environment.HeavyPile)] = NetUse.Anchored;
            Types[typeof(BasicInteractable)] = NetUse.Anchored;
        }

        /// <summary>Allows an interactable type online.</summary>
        public static void Allow(Type type, NetUse use)
        {
            // Types that are not interactables are ignored without error.
            if (type == null || !typeof(Interaction.IInteractable).IsAssignableFrom(type)) return;
            Types[type] = use;
            // The cache is cleared because a new entry can change the answer for subclasses.
            Resolved.Clear();
        }

        /// <summary>The answer of the nearest type in the object's class hierarchy that
        /// has one, computed once per type and then only looked up.</summary>
        public static NetUse UseOf(Interaction.IInteractable interactable)
        {
            if (interactable == null) return NetUse.None;
            // Self-requesting interactables answer Here whatever is registered, and this answer is
            // not cached.
            if (interactable is Interaction.IRequestsItself) return NetUse.Here;
            Type key = interactable.GetType();
            if (Resolved.TryGetValue(key, out NetUse known)) return known;
            known = NetUse.None;
            // The nearest registered base type wins: a subclass of WeaponPickup with no entry of
            // its own gets Object. Interfaces are not searched.
            for (Type type = key; type != null; type = type.BaseType)
            {
                if (!Types.TryGetValue(type, out NetUse use)) continue;
                known = use;
                break;
            }
            // A None answer is cached too.
            Resolved[key] = known;
            return known;
        }

        /// <summary>Offline, everything; online, what is allowed.</summary>
        public static bool Usable(Interaction.IInteractable interactable)
            => !Authority.Online || UseOf(interactable) != NetUse.None;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // The static constructor may not run again, so defaults are restored here. Types added
            // by Allow are dropped.
            Types.Clear();
            Resolved.Clear();
            Defaults();
        }
    }
}
