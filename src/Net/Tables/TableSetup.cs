using System;
using System.Collections.Generic;
using Net.Wire;

namespace Net.Tables
{
    /// Everything a table needs before it can play.
    public sealed class TableSetup
    {
        /// The most seats a table has.
        public const int MaxSeats = 4;
        /// The most dice one seat brings.
        public const int MaxPouch = 64;
        /// The most dice named for the house or for the NPCs.
        public const int MaxDiceNames = 16;
        /// The most coins one seat sits down with.
        public const int MaxCoins = 16777216;
        /// The longest name or dice name on the wire, in bytes.
        public const int NameBytes = 64;

        /// The least a seat sits down with in Karnoffel and in Prsi.
        public const int KarnoffelStake = 3;
        public const int PrsiStake = 2;

        /// The least a seat sits down with for each game; nothing for the rest.
        public static int LeastCoins(TableKind game) => game switch
        {
            TableKind.Hazard => 1,
            TableKind.Karnoffel => KarnoffelStake,
            TableKind.Prsi => PrsiStake,
            _ => 0,
        };

        /// A seat's pouch from the dice it carries: no empty names, at most two of each and at
        /// most MaxPouch in all; null when nothing is left.
        public static string[] PouchOf(IEnumerable<string> carried)
        {
            var pouch = new List<string>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string name in carried ?? Array.Empty<string>())
            {
                // Empty names are skipped, and once MaxPouch names are in, the rest are skipped
                // rather than ending the loop.
                if (string.IsNullOrEmpty(name) || pouch.Count >= MaxPouch) continue;
                counts.TryGetValue(name, out int held);
                // A third copy of a name is dropped. Names are compared by ordinal, so case
                // counts.
                if (held >= 2) continue;
                counts[name] = held + 1;
                pouch.Add(name);
            }
            // An empty pouch is null, as Read gives back for a count of 0.
            return pouch.Count > 0 ? pouch.ToArray() : null;
        }

        public TableKind Game;
        public string[] Names;
        public SeatKind[] Kinds;
        /// Each seat's own sit-down.
        public int[] Coins;
        /// What each seat brought to the table, as dice names.
        public string[][] Pouches;
        /// Dice named for the house and for the NPCs; null for none.
        public string[] HouseDice;
        public string[] TheirDice;
        public int Pack = -1;
        public float Stubborn = 0.3f;
        public int Ante = 3;
        public int OfferedBy = -1;
        public int OfferedPack = -1;
        public float Persuasion = 0.55f;

        /// How many seats the table has.
        public int Seats => Names?.Length ?? 0;
        public bool IsHuman(int seat) => Kinds is { } && seat >= 0 && seat < Kinds.Length && Kinds[seat] == SeatKind.Human;

        /// Why this setup cannot be played, or null when it can.
        public string Problem()
        {
            int n = Seats;
            var (least, most) = Game switch
            {
                TableKind.Hazard => (3, 3),
                TableKind.Karnoffel => (4, 4),
                _ => (2, 4),
            };
            // Hazard takes exactly 3 seats, Karnoffel exactly 4, and the rest 2 to 4.
            if (n < least || n > most) return $"{Game} is played by {(least == most ? least.ToString() : $"{least}-{most}")}, not {n}";
            if (Kinds == null || Kinds.Length != n || Coins == null || Coins.Length != n)
                return "every seat needs a kind and its coins";
            int leastCoins = LeastCoins(Game);
            for (int i = 0; i < n; i++)
            {
                if (Kinds[i] == SeatKind.Empty) return $"seat {i} is empty";
                if (Coins[i] < leastCoins || Coins[i] > MaxCoins)
                    return $"seat {i} sits down with {Coins[i]} (the stake is {leastCoins}, the most {MaxCoins})";
            }
            // Null pouches are allowed. Otherwise there must be one entry per seat, null or not.
            if (Pouches is { } && Pouches.Length != n)
                return "pouches are given per seat";
            // A negative OfferedBy means no offer. Otherwise it must be a human seat at the table.
            if (OfferedBy >= n || (OfferedBy >= 0 && !IsHuman(OfferedBy)))
                return $"seat {OfferedBy} cannot offer a pack";
            return Limits();
        }

        /// Why this setup breaks the wire's limits, or null when it fits.
        private string Limits()
        {
            if (Seats > MaxSeats) return $"{Seats} seats, at most {MaxSeats}";
            for (int i = 0; i < Seats; i++)
            {
                // Limits also runs alone from Write, so missing coins count as 0 here.
                int coin = Coins?[i] ?? 0;
                if (coin < 0 || coin > MaxCoins) return $"seat {i} sits down with {coin}";
                if (Pouches?[i]?.Length > MaxPouch) return $"seat {i} brings {Pouches[i].Length} dice, at most {MaxPouch}";
            }
            if ((HouseDice?.Length ?? 0) > MaxDiceNames || (TheirDice?.Length ?? 0) > MaxDiceNames)
                return $"more than {MaxDiceNames} named dice for the house or the NPCs";
            return null;
        }

        /// The setup on the wire; refused when it breaks the limits.
        public void Write(BitWriter w)
        {
            // Only the wire's limits are enforced here. A setup that Problem() refuses can still
            // be written.
            string refused = Limits();
            if (refused != null) throw new ArgumentException("table setup: " + refused);
            int n = Seats;
            w.U8((byte)Game);
            // Three bits hold up to 7, so MaxSeats must stay at 7 or below.
            w.Bits((uint)n, 3);
            for (int i = 0; i < n; i++)
            {
                w.Str8(Names[i] ?? "", NameBytes);
                // Missing kinds go as Npc.
                w.Bits((uint)(Kinds?[i] ?? SeatKind.Npc), 2);
                w.VarU((uint)Math.Max(0, Coins?[i] ?? 0));
                string[] home = Pouches?[i];
                // A null pouch goes as count 0 and reads back as null.
                w.VarU((uint)(home?.Length ?? 0));
                for (int s = 0; home != null && s < home.Length; s++) w.Str8(home[s] ?? "", NameBytes);
            }
            Names8(w, HouseDice);
            Names8(w, TheirDice);
            w.VarS(Pack);
            w.F32(Stubborn);
            w.VarS(Ante);
            w.VarS(OfferedBy);
            w.VarS(OfferedPack);
            w.F32(Persuasion);
        }

        /// Reads what <see cref="Write"/> wrote, checking every count before it is used.
        /// <c>r.Bits(3)</c>'s top value is 7, so a seat count of 5..7 is caught here.
        public static TableSetup Read(ref BitReader r)
        {
            var t = new TableSetup { Game = (TableKind)r.U8() };
            // This check holds only while Hazard is the highest TableKind value.
            if ((byte)t.Game > (byte)TableKind.Hazard) throw new WireException($"table setup: unknown game {(byte)t.Game}");
            int n = (int)r.Bits(3);
            if (n > MaxSeats) throw new WireException($"table setup: {n} seats");
            t.Names = new string[n];
            t.Kinds = new SeatKind[n];
            t.Coins = new int[n];
            t.Pouches = new string[n][];
            for (int i = 0; i < n; i++)
            {
                t.Names[i] = r.Str8(NameBytes);
                t.Kinds[i] = (SeatKind)(byte)r.Bits(2);
                // Count refuses before the cast, so a wire value above int's range never turns
                // negative.
                t.Coins[i] = Count(r.VarU(), MaxCoins, "coins");
                int pouch = Count(r.VarU(), MaxPouch, "dice in a pouch");
                t.Pouches[i] = pouch == 0 ? null : new string[pouch];
                for (int s = 0; s < pouch; s++) t.Pouches[i][s] = r.Str8(NameBytes);
            }
            t.HouseDice = Names8(ref r);
            t.TheirDice = Names8(ref r);
            t.Pack = r.VarS();
            t.Stubborn = r.F32();
            t.Ante = r.VarS();
            t.OfferedBy = r.VarS();
            t.OfferedPack = r.VarS();
            t.Persuasion = r.F32();
            return t;
        }

        /// A count off the wire, refused above its limit.
        private static int Count(uint v, int most, string what)
        {
            // Compared as uint, so any wire value above the limit is refused.
            if (v > (uint)most) throw new WireException($"table setup: {v} {what}");
            return (int)v;
        }

        private static void Names8(BitWriter w, string[] names)
        {
            w.VarU((uint)(names?.Length ?? 0));
            for (int i = 0; names != null && i < names.Length; i++) w.Str8(names[i] ?? "", NameBytes);
        }

        private static string[] Names8(ref BitReader r)
        {
            int n = Count(r.VarU(), MaxDiceNames, "dice names");
            if (n == 0) return null;
            var names = new string[n];
            for (int i = 0; i < n; i++) names[i] = r.Str8(NameBytes);
            return names;
        }
    }

    /// The coins at a table: what each seat holds, and the pot.
    public sealed class TableLedger
    {
        private readonly int[] held;
        public TableLedger(int seats) => held = new int[seats];

        public int Seats => held.Length;
        /// The pot in the middle.
        public int Pot { get; private set; }
        /// The pot and every seat's coins together.
        public long Total
        {
            // Summed as a long, so adding every holding and the pot cannot overflow int.
            get { long v = Pot; foreach (int h in held) v += h; return v; }
        }

        public int Held(int seat) => held[seat];

        /// One seat's own sit-down.
        public void Sit(int seat, int groschen)
        {
            // A negative sit-down is refused. A positive one adds to what the seat already holds.
            if (groschen < 0) throw new ArgumentOutOfRangeException(nameof(groschen));
            held[seat] += groschen;
        }

        /// Gets up, taking what is held.
        public int Stand(int seat)
        {
            int v = held[seat];
            held[seat] = 0;
            return v;
        }

        /// Coins moving between seat and pot; a negative seat is the pot.
        public bool Move(int from, int to, int amount)
        {
            // A refused move changes nothing. An amount of 0 always succeeds, and the pot may move
            // to itself.
            if (amount < 0 || (from < 0 ? Pot : held[from]) < amount) return false;
            if (from < 0) Pot -= amount; else held[from] -= amount;
            if (to < 0) Pot += amount; else held[to] += amount;
            return true;
        }

        /// Takes the host's holdings as they are, but only when none is negative and they add
        /// up to the same total.
        public bool Follow(Func<int, int> seatHolds, int potHolds)
        {
            if (potHolds < 0) return false;
            long sum = potHolds;
            for (int seat = 0; seat < held.Length; seat++)
            {
                // SeatHolds is called twice per seat, here and when copying, so it must give the
                // same value both times.
                int h = seatHolds(seat);
                if (h < 0) return false;
                sum += h;
            }
            // Coins may be moved around but never made or lost: the total must match.
            if (sum != Total) return false;
            // Nothing is written until every value has passed, so a refusal leaves the ledger as
            // it was.
            for (int seat = 0; seat < held.Length; seat++) held[seat] = seatHolds(seat);
            Pot = potHolds;
            return true;
        }
    }

    /// Who plays at a table, which seat is this one's, and who decides.
    public sealed class TableSeating
    {
        public readonly TableSetup Setup;
        public readonly int LocalSeat;
        /// Who decides at this table; a solo table when none is given.
        public readonly ITableAuthority Authority;

        public TableSeating(TableSetup setup, int localSeat, ITableAuthority authority)
        {
            Setup = setup ?? throw new ArgumentNullException(nameof(setup));
            // A seat outside the setup becomes -1.
            LocalSeat = localSeat >= 0 && localSeat < setup.Seats ? localSeat : -1;
            Authority = authority ?? new SoloTable();
        }
    }
}
