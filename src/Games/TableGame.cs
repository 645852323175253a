using System;
using System.Collections.Generic;
using Audio;
using Net.Tables;
using UI.Pixel;
using UnityEngine;

namespace Games {
    /// <summary>
    /// A game played around a table of pixels (Karnoffel, Prší, Hazard, Ambsace).
    /// </summary>
    public abstract class TableGame : IPixelGame, ITableSeats {
        public int Width => TableW;
        public int Height => TableH + Footer;
        public bool Done { get; protected set; }
        public virtual bool UsesMouse => false;
        public bool Autopilot;
        public event Action<int> PlayerCoin;

        /// <summary>Which seat sits at the bottom of the screen.</summary>
        public int LocalSeat { get; }

        /// <summary>Who answers for the seats' decisions.</summary>
        public ITableAuthority Authority { get; }

        /// <summary>Decisions answered since play began.</summary>
        public int Decided { get; private set; }

        public bool Finished { get; protected set; }

        protected const int Footer = 22; // hint bar

        protected readonly int TableW;
        protected readonly int TableH;
        protected readonly string[] Names;
        protected readonly int[] Coins;
        protected int Pot;

        protected float T;
        protected System.Random Rules;

        /// <summary>
        ///  Cosmetic randomness: its own stream when decisions are recorded, so it never
        ///  disturbs Rules; otherwise it shares Rules.
        /// </summary>
        protected readonly System.Random Fx;
        protected readonly TableSetup Setup;

        readonly int _seed;
        readonly bool[] _human;
        bool _housed;

        /// <summary>
        ///  Speech above each seat, fading after its hold time. Nobody's turn waits on them.
        /// </summary>
        readonly string[] _said;

        readonly float[] _saidAt;
        readonly float[] _saidFor;

        /// <summary>A headline shown across the middle of the table.</summary>
        string _headline;

        Color32 _headlineColour;
        float _headlineFor;

        public bool Heard = true;

        protected readonly Func<int> SeedDraw;

        protected TableGame(int width, int height, string[] names, int seed, TableSeating seating = null) {
            TableW = width;
            TableH = height;
            Names = names;
            _seed = seed;
            Setup = seating?.Setup;
            Authority = seating?.Authority ?? new SoloTable();
            LocalSeat = seating?.LocalSeat ?? 0;
            Rules = new System.Random(seed);
            // When decisions are recorded, Fx gets its own stream derived from the seed, so
            // cosmetic draws never shift the rule draws. The multiply may wrap in unchecked
            // arithmetic, and any int still seeds it.
            Fx = Authority.Recorded ? new System.Random(seed * 31 + 1438) : Rules;
            Coins = new int[names.Length];
            _human = new bool[names.Length];
            for (int i = 0; i < names.Length; i++) _human[i] = Setup != null ? Setup.IsHuman(i) : i == 0;
            // A Setup.Coins list shorter than the seats leaves the rest at 0, and negative entries
            // become 0.
            if (Setup?.Coins != null) for (int i = 0; i < names.Length; i++) Coins[i] = Mathf.Max(0, i < Setup.Coins.Length ? Setup.Coins[i] : 0);
            else {
                Coins[0] = Mathf.Max(0, Brought);
                // Next(40) gives 0 to 39, so bots start with 25 to 64 coins. These draws advance
                // Rules before play begins.
                for (int i = 1; i < names.Length; i++) Coins[i] = 25 + Rules.Next(40);
            }
            _said = new string[names.Length]; _saidAt = new float[names.Length]; _saidFor = new float[names.Length];
            SeedDraw = DrawSeed;
        }

        public int SeatCount => Names.Length;
        public bool IsHuman(int seat) => seat >= 0 && seat < _human.Length && _human[seat];
        /// <summary>
        /// The seat &gt;= 0 test means a LocalSeat of -1 never matches the pot's -1.
        /// </summary>
        public bool IsLocal(int seat) => seat >= 0 && seat == LocalSeat;
        public float Clock => T;

        /// <summary>Displaying a seat: the screen always draws itself facing the bottom, whatever chair is yours.</summary>
        protected int View(int seat) => LocalSeat > 0 ? (seat - LocalSeat + Names.Length) % Names.Length : seat;

        /// <summary>The first human seat, or 0 if there is none.</summary>
        protected int Lead {
            get {
                for (int i = 0; i < _human.Length; i++) if (_human[i]) return i;
                return 0;
            }
        }

        /// <summary>True when there is a human seat and every human seat has fewer than <paramref name="least"/> coins.</summary>
        protected bool HumansBroke(int least) {
            // With no human seat at all, this returns false.
            bool any = false;
            for (int i = 0; i < _human.Length; i++) {
                if (!_human[i]) continue;
                if (Coins[i] >= least) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        ///  A seat's next decision, answered by the authority; <paramref name="ai"/> supplies the bots' choice.
        /// </summary>
        protected bool Decide(int seat, DecisionKind kind, Func<int> ai, out int value) {
            // A false answer leaves Decided unchanged, so it counts only answered decisions.
            if (!Authority.Decide(this, seat, kind, ai, out value)) return false;
            Decided++;
            return true;
        }

        protected void Act(int seat, DecisionKind kind, int value) => Authority.Act(this, seat, kind, value);

        bool ITableSeats.Legal(int seat, DecisionKind kind, int value) => Legal(seat, kind, value);

        /// <summary>What a game will take from a seat.</summary>
        protected virtual bool Legal(int seat, DecisionKind kind, int value) =>
            kind == DecisionKind.Again && value == 1 && seat == Lead && CanPlayOn;

        /// <summary>Whether another round may be played.</summary>
        protected virtual bool CanPlayOn => true;

        /// <summary>
        ///  A seed for a hand's deal: drawn from Rules when decisions are recorded, 0 otherwise.
        /// </summary>
        protected int DrawSeed() {
            // When decisions aren't recorded, the seed is 0 and Drawn ignores it, dealing straight
            // from Rules.
            return Authority.Recorded ? Rules.Next() : 0;
        }

        /// <summary>The random stream a hand is dealt from.</summary>
        protected System.Random Drawn(int seed) => Authority.Recorded ? new System.Random(seed) : Rules;

        protected void RoundStarts() => Authority.Round(this);

        /// <summary>The round's state, written out as bytes.</summary>
        byte[] ITableSeats.RoundState() {
            Net.Wire.BitWriter w = new Net.Wire.BitWriter(128);
            WriteRound(w);
            // The writer's buffer can be longer than what was written, so only ByteLength bytes
            // are copied.
            byte[] a = new byte[w.ByteLength];
            System.Array.Copy(w.Buffer, a, a.Length);
            return a;
        }

        public void Resume(byte[] state) {
            // A null or empty state leaves the table as constructed.
            if (state == null || state.Length == 0) return;
            Net.Wire.BitReader r = new Net.Wire.BitReader(state, 0, state.Length);
            ReadRound(ref r);
        }

        protected virtual void WriteRound(Net.Wire.BitWriter w) {
            // ReadRound must read fields in exactly this order. Overrides should call base first
            // on both sides and keep their own fields in matching order.
            for (int i = 0; i < Coins.Length; i++) w.VarS(Coins[i]);
            w.VarS(Pot);
        }

        protected virtual void ReadRound(ref Net.Wire.BitReader r) {
            for (int i = 0; i < Coins.Length; i++) Coins[i] = Coin(r.VarS());
            Pot = Coin(r.VarS());
            // Coins in the air were already taken from their source, and Coins and Pot never count
            // them. Clearing the flights stops pre-restore coins from landing on top of restored
            // stacks.
            _flying.Clear();
        }

        static int Coin(int v) {
            // A negative count in the state is treated as malformed and throws.
            if (v < 0) throw new Net.Wire.WireException($"table round: {v} coins");
            return v;
        }

        protected int SeatOf(int v, bool none = false) {
            // -1 is accepted only when none is true; any other out-of-range seat throws.
            if (v < 0 || v >= Names.Length) { if (!none || v != -1) throw new Net.Wire.WireException($"table round: seat {v}"); }
            return v;
        }

        /// <summary>The coins in a seat's stack.</summary>
        public int CoinsOf(int seat) => Coins[seat];

        /// <summary>The coins in the pot.</summary>
        public int PotCoins => Pot;

        /// <summary>
        /// Coins on their way into a seat and not in it yet.
        /// </summary>
        public int Owed(int to) { int t = 0; foreach (Flying b in _flying) if (b.Into == to) t += b.Carries; return t; }

        /// <summary>Whatever this table still holds of anyone's stack, mid-pour.</summary>
        public int InFlight { get { int t = 0; foreach (Flying b in _flying) t += b.Carries; return t; } }

        /// <summary>
        ///  A payment and its flight: the source loses the coins at once, the
        ///  destination gains them as they land. The toss is split into up to
        ///  eight coins.
        /// </summary>
        protected void Pay(int from, int to, int amount) {
            // Zero or negative amounts move nothing and start no flight.
            if (amount <= 0) return;
            // A negative from means the pot. The source is debited now; the destination is only
            // credited in Step when each coin lands.
            if (from < 0) { Pot -= amount; } else { Coins[from] -= amount; if (IsLocal(from)) PlayerCoin?.Invoke(-amount); }
            // Example: 20 coins split into 8 parts, 20/8 = 2 remainder 4, so four coins carry 3
            // and four carry 2. 3 coins become three parts of 1.
            int parts = Mathf.Clamp(amount, 1, 8);
            Vector2 a = from < 0 ? PotAt : SeatAt(from), b = to < 0 ? PotAt : SeatAt(to);
            for (int i = 0; i < parts; i++)
                _flying.Add(new Flying {
                    From = a + new Vector2(Fx.Next(-3, 4), -6), To = b + new Vector2(Fx.Next(-2, 3), 0),
                    At = T + i * 0.06f, Length = 0.45f, Into = to, Carries = amount / parts + (i < amount % parts ? 1 : 0)
                });
        }

        readonly List<Flying> _flying = new List<Flying>();

        sealed class Flying { public Vector2 From, To; public float At, Length; public int Into, Carries; }

        /// <summary>True while a payment is still in the air.</summary>
        protected bool Paying => _flying.Count > 0;

        protected void Say(int seat, string text, float hold = 2.6f) { _said[seat] = text; _saidAt[seat] = T; _saidFor[seat] = hold; }

        protected void Announce(string text, Color32 colour, float hold = 1.6f) { _headline = text; _headlineColour = colour; _headlineAt = T; _headlineFor = hold; }
        float _headlineAt = -99;
        /// <summary>
        /// The extra 0.3 s matches the headline's draw test in Paint, so Announcing stays true
        /// until the headline stops drawing.
        /// </summary>
        protected bool Announcing => T - _headlineAt < _headlineFor + 0.3f;

        /// <summary>The seat after this one, clockwise around the table.</summary>
        protected int Next(int seat) => (seat + 1) % Names.Length;

        protected abstract Vector2 SeatAt(int seat);

        protected readonly List<(string, string)> Hints = new List<(string, string)>();
        protected string ConfirmKey = "E", AltKey = "Q";

        public void Step(float dt, in GameInput input) {
            // Authority.House replaces Rules on the first Step, not in the constructor, so the
            // bots' starting coins were already drawn from the seeded stream. When decisions
            // aren't recorded, Fx still holds the original stream after the swap.
            if (!_housed) {
                _housed = true;
                if (Authority.House != null) Rules = Authority.House;
            }
            T += dt;
            // The list is walked backwards so RemoveAt doesn't skip the entry after a removed one.
            for (int i = _flying.Count - 1; i >= 0; i--) {
                Flying b = _flying[i];
                if (T - b.At >= b.Length) {
                    // A negative Into means the pot.
                    if (b.Into < 0) Pot += b.Carries; else Coins[b.Into] += b.Carries;
                    if (b.Into >= 0 && IsLocal(b.Into)) PlayerCoin?.Invoke(b.Carries);
                    _flying.RemoveAt(i);
                }
            }
            // Hints are cleared before Play, so Play has to add them again every frame.
            Hints.Clear();
            Play(dt, in input);
        }

        public PixelPaint Paint() {
            PixelPaint p = new PixelPaint(Width, Height);
            Under(p);
            for (int i = 0; i < Names.Length; i++) {
                Vector2 o = SeatAt(i);
                GameArt.Stack(p, Mathf.RoundToInt(o.x), Mathf.RoundToInt(o.y), Coins[i]);
            }
            GameArt.Stack(p, Mathf.RoundToInt(PotAt.x), Mathf.RoundToInt(PotAt.y), Pot);
            Draw(p);
            Names_(p);
            foreach (Flying b in _flying) {
                float a = Mathf.Clamp01((T - b.At) / b.Length);
                // Coins later in a stagger haven't launched yet and aren't drawn.
                if (a <= 0) continue;
                float t = Ease.Smooth(a);
                // A coin aims 8 px above its target and arcs up to 16 px at the midpoint of its
                // flight.
                Vector2 o = Vector2.Lerp(b.From, b.To + new Vector2(0, -8), t);
                o.y -= Mathf.Sin(a * Mathf.PI) * 16;
                GameArt.Coin(p, Mathf.RoundToInt(o.x) - 4, Mathf.RoundToInt(o.y), (int)(a * 8));
            }
            for (int i = 0; i < Names.Length; i++) {
                float s = T - _saidAt[i];
                if (_said[i] == null || s > _saidFor[i]) continue;
                // The bubble pops in over 0.25 s with an overshoot and shrinks away during its
                // last 0.2 s.
                float sh = Mathf.Min(Ease.Back(s / 0.25f), Mathf.Clamp01((_saidFor[i] - s) / 0.2f));
                Vector2 o = BubbleAt(i, out bool down);
                GameArt.Bubble(p, _said[i], Mathf.RoundToInt(o.x), Mathf.RoundToInt(o.y), down, sh, 120);
            }
            if (_headline != null && T - _headlineAt < _headlineFor + 0.3f)
                GameArt.Headline(p, _headline, TableW / 2, TableH / 2 - 14, T - _headlineAt, _headlineColour, _headlineFor);
            // Hints laid out right to left along the bottom bar.
            int x = TableW - 6;
            // Hints are walked last to first, so the last one added sits rightmost. Each call
            // returns the x for the next hint.
            for (int i = Hints.Count - 1; i >= 0; i--) x = GameArt.Hint(p, Hints[i].Item1, Hints[i].Item2, x, TableH + 2);
            return p;
        }

        void Names_(PixelPaint p) {
            for (int i = 0; i < Names.Length; i++) {
                Vector2 o = SeatAt(i);
                string s = IsLocal(i) ? $"You  {Coins[i]}g" : $"{Names[i]}  {Coins[i]}g";
                int w = PixelText.Width(s, PixelArt.Body);
                GameArt.Said(p, s, PixelArt.Body, Mathf.RoundToInt(o.x) - w / 2,
                    Mathf.RoundToInt(o.y) + 3, PixelUI.PaperLight, 0, PixelText.Align.Left);
            }
            if (Pot > 0) {
                string s = $"Pot {Pot}g";
                int w = PixelText.Width(s, PixelArt.Body);
                GameArt.Said(p, s, PixelArt.Body, Mathf.RoundToInt(PotAt.x) - w / 2,
                    Mathf.RoundToInt(PotAt.y) + 3, GameArt.Gold, 0, PixelText.Align.Left);
            }
        }

        protected abstract Vector2 PotAt { get; }
        protected abstract Vector2 BubbleAt(int seat, out bool tailDown);
        protected abstract void Play(float dt, in GameInput input);
        protected abstract void Draw(PixelPaint p);
        protected abstract void Under(PixelPaint p);

        /// <summary>Coins a player sits down with.</summary>
        public static int Brought = 60;

        public static TableGame Create(TableSetup setup, int seed, int localSeat, ITableAuthority authority,
                byte[] roundState = null) {
            TableGame g = Make(setup, seed, localSeat, authority);
            // Heard is false only for a host whose LocalSeat is negative.
            g.Heard = !(authority is TableHost) || g.LocalSeat >= 0;
            // Resume runs after construction, so saved stacks and pot overwrite the starting coins
            // the constructor generated.
            g.Resume(roundState);
            return g;
        }

        static TableGame Make(TableSetup setup, int seed, int localSeat, ITableAuthority authority) {
            string why = setup == null ? "no setup" : setup.Problem();
            if (why != null) throw new ArgumentException("table setup: " + why);
            TableSeating meet = new TableSeating(setup, localSeat, authority);
            // A Pack index out of range gives a null deck.
            CardDeck pack = setup.Pack >= 0 && setup.Pack < CardDeck.All.Length ? CardDeck.All[setup.Pack] : null;
            switch (setup.Game) {
                case TableKind.Hazard: return new HazardGame(null, seed, House(setup.HouseDice), DiceNamed(setup.TheirDice), meet);
                case TableKind.Karnoffel: return new KarnoffelGame(null, seed, pack, setup.Stubborn, meet);
                case TableKind.Ambsace: return new AmbsaceGame(null, seed, setup.Ante, House(setup.HouseDice), DiceNamed(setup.TheirDice), meet);
                // Any other TableKind falls through to Prší.
                default: return new PrsiGame(null, seed, pack, setup.Stubborn, meet);
            }
        }

        /// <summary>House dice as named, with a bone die wherever none is named.</summary>
        static Die[] House(string[] names) {
            Die[] d = DiceNamed(names);
            // A null array from DiceNamed stays null; only the unnamed entries inside it become
            // bone dice.
            for (int i = 0; d != null && i < d.Length; i++) if (d[i] == null) d[i] = Die.Bone;
            return d;
        }

        public static Die[] DiceNamed(string[] names) {
            // Returns null rather than an empty array when no names are given.
            if (names == null || names.Length == 0) return null;
            Die[] d = new Die[names.Length];
            for (int i = 0; i < names.Length; i++) d[i] = string.IsNullOrEmpty(names[i]) ? null : Die.Named(names[i]);
            return d;
        }
    }

    public static class TableSounds {
        static float _cardAt;

        /// <summary>Card sounds closer together than 45 ms are dropped, so a run of them doesn't pile up.</summary>
        public static void Card(string set, float volume) {
            // Uses unscaledTime so the spacing holds under a paused or scaled timescale. The timer
            // is static and shared by every table.
            if (Time.unscaledTime - _cardAt < 0.045f) return;
            _cardAt = Time.unscaledTime;
            GameSounds.UI(set, volume, 1);
        }

        public static void Knock(bool rim, float hard) =>
            GameSounds.UI(rim ? "World/Dice/Rim" : "World/Dice/Knock", Mathf.Lerp(0.2f, 1f, hard), UnityEngine.Random.Range(0.94f, 1.06f));
    }
}
