using System;
using System.Collections.Generic;
using Core;
using Net.Tables;
using UI.Pixel;
using UnityEngine;

namespace Games
{
    /// <summary>
    /// A table game played with a pair of dice per seat: players pick two from the pouch they carried in,
    /// throw them, and crooked dice build suspicion until someone calls it out.
    /// </summary>
    public abstract partial class DiceGame : TableGame
    {
        protected readonly Die[][] Pairs;

        /// <summary>
        /// The two faces each seat's dice show while lying in the hand.
        /// </summary>
        protected readonly int[][]    Shows;
        protected Dice     Thrown;
        /// <summary>True once a seat has been called out for cheating.</summary>
        public     bool    Caught     { get; private set; }
        /// <summary>The seat caught cheating (-1 while nobody has been).</summary>
        public     int     CaughtSeat { get; private set; } = -1;
        protected  int     ThrownBy   = -1;
        protected  bool    InTray;
        protected  bool    Holding;
        protected  float   Power;
        private    float   _aimT;
        /// <summary>Whose throw is being aimed.</summary>
        private    int     _aimSeat;
        /// <summary>The packed roll, held while the suspicion decision is still waited on.</summary>
        private int  _rolled;
        private bool _hasRoll;
        private bool _raised;
        /// <summary>One press, one throw: the throw is not decided once per frame of it.</summary>
        private bool _acted;
        /// <summary>Decided once per throw.</summary>
        private  float     _strength = -1f;
        private readonly Func<int> _aiDice;
        private readonly Func<int> _aiThrow;
        private readonly Func<int> _aiRoll;
        private readonly Func<int> _aiRaise;

        /// <summary>What each one carries in.</summary>
        private readonly List<Die>[] _pouches;
        /// <summary>What the local seat carries in.</summary>
        private readonly List<Die>   _pouch;
        /// <summary>The packed pair each seat picked off its pouch, or -1.</summary>
        private readonly int[]       _picks;
        private readonly List<int>   _toChoose = new List<int>();
        private readonly List<int>   _picked   = new List<int>();
        private int    _cursor;
        private float  _chooseT;
        private float  _pickedAt = -1f;
        /// <summary>Yours, while you are choosing them.</summary>
        private bool   _choosing;
        /// <summary>Suspicion each seat has built up: a warning past 0.45, caught at 1.</summary>
        private readonly float[] _suspicion;
        private readonly bool[]  _warned;

        protected abstract Vector2 HandAt(int seat);

        protected DiceGame(int width, int height, string[] names, int seed, Die[] house, Die[] theirs,
            TableSeating seating = null) : base(width, height, names, seed, seating)
        {
            house ??= new[] { Die.Bone, Die.Bone };
            int n  = Names.Length;
            Pairs    = new Die[n][];
            Shows    = new int[n][];
            _pouches = new List<Die>[n];
            _suspicion = new float[n];
            _warned    = new bool[n];
            _picks     = new int[n];
            for (int s = 0; s < n; s++) _picks[s] = -1;
            for (int s = 0; s < n; s++)
            {
                // Setup pouches take precedence. Without Setup, only seat 0 carries the gambler's
                // dice.
                _pouches[s] = Setup != null ? Pouch(Setup.Pouches?[s])
                            : s == 0        ? new List<Die>(Gambler.Pouch)   // the gambler's own pouch
                            :                 new List<Die>();                // someone else's, with nothing in it
            }
            // Without a local seat, the local pouch is empty.
            _pouch = LocalSeat >= 0 ? _pouches[LocalSeat] : new List<Die>();
            for (int s = 0; s < n; s++)
            {
                if (IsHuman(s))
                {
                    // A single die from the pouch, else the house pair, until a pick replaces it.
                    List<Die> bag = _pouches[s];
                    // An empty pouch plays the house pair. A single-die house doubles its one die.
                    Pairs[s] = new[] { bag.Count == 1 ? bag[0] : house[0],
                                       house.Length > 1 ? house[1] : house[0] };
                    continue;
                }
                // Others play the pair given for them, else a random one.
                int t = NpcOrdinal(s) * 2;
                if (theirs != null && t >= 0 && t < theirs.Length && theirs[t] != null)
                    Pairs[s] = new[] { theirs[t], t + 1 < theirs.Length && theirs[t + 1] != null ? theirs[t + 1] : theirs[t] };
                else
                {
                    Die one = Die.Any(Rules, 0.3f, false);   // possibly a house special
                    // 65% of random pairs are the same die twice.
                    Pairs[s] = new[] { one, Rules.NextDouble() < 0.65 ? one : Die.Any(Rules, 0.3f, false) };
                }
            }
            for (int s = 0; s < n; s++) Shows[s] = new[] { 1 + Rules.Next(6), 1 + Rules.Next(6) };   // the faces shown before the first throw

            // Players with two or more dice choose a pair.
            for (int s = 0; s < n; s++) if (IsHuman(s) && _pouches[s].Count >= 2) _toChoose.Add(s);
            _choosing = _toChoose.Contains(LocalSeat);
            _aiDice   = () => AutoDice(_toChoose[0]);
            // Strength is uniform between 0.35 and 0.95.
            _aiThrow  = () => Decisions.Bits(0.35f + (float)Rules.NextDouble() * 0.6f);
            _aiRoll   = () =>
            {
                Die[] pair = Pairs[_aimSeat];
                // The third packed value is random only when Authority.Recorded, else 0.
                return DiceRoll.Pack(pair[0].Roll(Rules), pair[1].Roll(Rules),
                                     Authority.Recorded ? Rules.Next(1 << 26) : 0);
            };
            _aiRaise  = () =>
            {
                Die[] pair = Pairs[_aimSeat];
                DiceRoll.Unpack(_rolled, out int a, out int b, out _);
                // The suspicion added is the sum of what each die raises for its own face.
                return Decisions.Bits(pair[0].Raises(a, Rules) + pair[1].Raises(b, Rules));
            };
        }

        /// <summary>How many non-human seats come before this one.</summary>
        private  int NpcOrdinal(int seat)
        {
            int n = 0;
            for (int s = 0; s < seat; s++) if (!IsHuman(s)) n++;
            return n;
        }
        /// <summary>The dice named in a pouch list, in order; unknown names are skipped.</summary>
        private static List<Die> Pouch(string[] names)
        {
            var pouch = new List<Die>();
            if (names != null) for (int i = 0; i < names.Length; i++) { Die d = Die.Named(names[i]); if (d != null) pouch.Add(d); }
            return pouch;
        }
        protected override void Under(PixelPaint p) { GameArt.Tray(p, TrayRect, 7); }   // the felt tray

        protected override bool Legal(int seat, DecisionKind kind, int value)
        {
            switch (kind)
            {
                // NaN fails both comparisons, so it is rejected along with anything outside 0 to
                // 1.
                case DecisionKind.Throw: { float f = Decisions.Float(value); return f >= 0f && f <= 1f; }   // how hard is a number, not a yes or no
                case DecisionKind.Dice:
                {
                    // Only the seat whose turn it is to choose, with two different dice from its pouch.
                    if (_toChoose.Count == 0 || _toChoose[0] != seat) return false;
                    DicePick.Unpack(value, out int a, out int b);
                    // Two different slots are required, but both may hold the same die, which
                    // Chose greets with "My own.".
                    return a != b && a < _pouches[seat].Count && b < _pouches[seat].Count;
                }
                default:        return base.Legal(seat, kind, value);
            }
        }

        /// <summary>Runs the choosing of pairs; true while anyone still has to choose.</summary>
        protected bool Choosing(float dt, in GameInput input)
        {
            if (_toChoose.Count == 0) return false;
            _chooseT += dt;
            // Your input is read only until you have picked two.
            if (_choosing && _pickedAt < 0f) Picking(in input);
            // A local seat is decided a moment after its pick; a recorded one right away.
            int seat = _toChoose[0];
            // Other seats are decided as soon as Decide answers. The local seat waits 0.7s after
            // its pick, or, before any pick, is decided straight away only when
            // Authority.Recorded.
            if ((!IsLocal(seat) || (_pickedAt >= 0f ? T - _pickedAt > 0.7f : Authority.Recorded))
                && Decide(seat, DecisionKind.Dice, _aiDice, out int pick))
                Chose(seat, pick);
            return true;
        }

        private void Picking(in GameInput input)
        {
            Hints.Add((Core.Controls.SideCap, "Look"));
            Hints.Add((input.ConfirmKey ?? ConfirmKey, _picked.Contains(_cursor) ? "Put back" : "Pick"));

            bool pick = false;
            if (Autopilot)
            {
                // Looked at a moment at a time, so the hand visibly moves between them rather than snapping.
                if (_chooseT < 0.35f) return;
                _chooseT = 0f;
                int target = AutoPick();
                // Autopilot moves the cursor one slot per 0.35s toward the target and picks once
                // there.
                if (_cursor != target) _cursor += target > _cursor ? 1 : -1; else pick = true;
            }
            else
            {
                // Adding Count - 1 keeps the modulo non-negative: cursor 0 of 5 dice goes to 4.
                // Count is at least 2 here, since only such seats choose.
                if (input.Left)  _cursor = (_cursor + _pouch.Count - 1) % _pouch.Count;
                if (input.Right) _cursor = (_cursor + 1) % _pouch.Count;
                // A negative mouse x skips hit-testing. Each die answers within 9 px of its spot.
                for (int i = 0; i < _pouch.Count && input.Mouse.x >= 0; i++)
                {
                    Vector2 p = PouchAt(i);
                    if (Mathf.Abs(input.Mouse.x - p.x) > 9f || Mathf.Abs(input.Mouse.y - p.y) > 9f) continue;
                    if (input.MouseMoved) _cursor = i;
                    pick |= input.Click;
                }
                pick |= input.Confirm;
            }
            if (!pick) return;
            // Picking a chosen die puts it back, and a third pick is ignored. At two, _pickedAt is
            // set, so Picking stops and the pair is final.
            if (_picked.Contains(_cursor)) _picked.Remove(_cursor);
            else if (_picked.Count < 2)    _picked.Add(_cursor);
            if (_picked.Count == 2) { _pickedAt = T; Act(LocalSeat, DecisionKind.Dice, DicePick.Pack(_picked[0], _picked[1])); }
        }

        /// <summary>Puts the two chosen dice in the seat's pair and records the pick.</summary>
        private void Chose(int seat, int pick)
        {
            DicePick.Unpack(pick, out int a, out int b);
            List<Die> bag = _pouches[seat];
            Pairs[seat] = new[] { bag[a], bag[b] };
            _picks[seat] = pick;
            Say(seat, Pairs[seat][0] == Pairs[seat][1] ? "My own." : "These two.", 1.6f);
            _toChoose.Remove(seat);
            if (IsLocal(seat)) _choosing = false;
        }
        private int AutoPick()
        {
            int first = -1;
            for (int i = 0; i < _pouch.Count; i++)
                if (!_picked.Contains(i) && (first < 0 || _pouch[i].Crooked && !_pouch[first].Crooked)) first = i;
            return first;
        }
        /// <summary>Of what was carried in: crooked dice first, else the first ones in the pouch.</summary>
        private int AutoDice(int seat)
        {
            List<Die> bag = _pouches[seat];
            int a = -1, b = -1;
            // With crooked flags [no, yes, no, yes], a = 1 and then b = 3. With none crooked, a =
            // 0 and b = 1.
            for (int i = 0; i < bag.Count; i++) if (a < 0 || bag[i].Crooked && !bag[a].Crooked) a = i;
            for (int i = 0; i < bag.Count; i++) if (i != a && (b < 0 || bag[i].Crooked && !bag[b].Crooked)) b = i;
            return DicePick.Pack(a, b);
        }

        protected void Ready()
        {
            Holding = false;
            Power   = 0f;
            _aimT   = 0f;
            _strength = -1f;
            _hasRoll = _raised = _acted = false;
        }

        /// <summary>
        /// A seat's throw, decided in steps: how hard (a player holds and releases; others after a moment),
        /// then what was rolled, then how much suspicion crooked dice add. Each step is asked once, not per
        /// frame. True when they have thrown.
        /// </summary>
        protected bool Aim(float dt, in GameInput input, int seat)
        {
            _aimT    += dt;
            _aimSeat  = seat;
            // -1 means not yet decided. A decided strength lies in 0 to 1.
            if (_strength < 0f)
            {
                if (IsHuman(seat))
                {
                    if (IsLocal(seat) && !_acted)
                    {
                        // Autopilot holds from 0.3s to 1.1s. Power ping-pongs at 1.6 per second:
                        // at 0.5s it is 0.8, and at 0.9s it is 0.56.
                        bool pressed = Autopilot ? _aimT > 0.3f && _aimT < 1.1f : input.Holding || input.Confirm;
                        bool release = Autopilot ? _aimT >= 1.1f : Holding && (input.Released || !input.Holding && !input.Confirm);
                        if (!Holding) Hints.Add((input.ConfirmKey ?? ConfirmKey, "Hold to throw"));
                        // Power is updated only on pressed frames, so the release frame throws
                        // with the last value shown.
                        if (pressed) { Holding = true; Power = Mathf.PingPong(_aimT * 1.6f, 1f); return false; }
                        if (Holding && release)
                        {
                            _acted = true;
                            Act(seat, DecisionKind.Throw, Decisions.Bits(Power));
                        }
                    }
                }
                else if (_aimT < 0.9f) return false;
                // Decide may not have an answer yet. Returning false retries next frame, and
                // _acted keeps the local Act from being sent again.
                if (!Decide(seat, DecisionKind.Throw, _aiThrow, out int bits)) return false;
                _strength = Decisions.Float(bits);
            }
            Die[] pair = Pairs[seat];
            // The roll is decided once per throw.
            if (!_hasRoll)
            {
                if (!Decide(seat, DecisionKind.Roll, _aiRoll, out int rolled)) return false;
                _rolled = rolled;
                _hasRoll = true;
            }
            DiceRoll.Unpack(_rolled, out int a, out int b, out int reach);
            // A player throwing crooked dice adds to his suspicion.
            if (!_raised && IsHuman(seat) && (pair[0].Crooked || pair[1].Crooked))
            {
                if (!Decide(seat, DecisionKind.Suspicion, _aiRaise, out int extra)) return false;
                _suspicion[seat] += Decisions.Float(extra);
            }
            Throw(seat, _strength, pair[0].Spots[a], pair[1].Spots[b], reach);
            // Clears the step state so the next Aim starts a fresh throw.
            _strength = -1f;
            _hasRoll = _raised = _acted = false;
            return true;
        }

        protected bool Landed { get { return Thrown != null && Thrown.Done; } }
        /// <summary>
        /// Only valid while Thrown is set.
        /// </summary>
        protected int  Total  { get { return Thrown.Rolled[0] + Thrown.Rolled[1]; } }

        /// <summary>Advances the thrown dice.</summary>
        protected void Rolls(float dt) { if (Thrown != null) Thrown.Advance(dt); }
        /// <summary>Warns about or calls out a player whose suspicion is high enough. Returns whether anyone has been caught.</summary>
        protected bool Suspected()
        {
            int n = Names.Length;
            for (int w = 0; w < n; w++)
            {
                float k = _suspicion[w];
                if (!IsHuman(w)) continue;
                // Only the first seat to reach 1 is caught. Once Caught is set, later seats are
                // never caught, and this seat's warning check is skipped.
                if (k >= 1f && !Caught)
                {
                    Caught = true;
                    CaughtSeat = w;
                    // Next(n - 1) gives 0 to n - 2, so the offset runs 1 to n - 1 and wraps past
                    // the caught seat. With n = 4 and w = 2 the speaker is seat 3, 0 or 1.
                    int a = (w + 1 + Fx.Next(n - 1)) % n;   // anyone but the seat that was caught
                    Say(a, "These dice are crooked - cheat!", 3f);
                    Announce("Crooked dice!", PixelUI.BloodLight, 2.6f);
                    return true;
                }
                // A warning fires once per seat, from 0.45 up, and is voiced by another seat
                // picked the same way as the accuser.
                if (k >= 0.45f && !_warned[w]) { _warned[w] = true; Say((w + 1 + Fx.Next(n - 1)) % n, "Those bones love you tonight...", 2.6f); }
            }
            return Caught;
        }

        /// <summary>Each seat's pick, shown faces, suspicion and warning.</summary>
        protected override void WriteRound(Net.Wire.BitWriter w)
        {
            base.WriteRound(w);
            for (int s = 0; s < Names.Length; s++)
            {
                // Signed, because -1 means no pick.
                w.VarS(_picks[s]);
                // Faces 1 to 6 fit in 3 bits. ReadRound rejects 0 and 7.
                w.Bits((uint)Shows[s][0], 3);
                w.Bits((uint)Shows[s][1], 3);
                w.F32(_suspicion[s]);
                w.Bool(_warned[s]);
            }
        }
        protected override void ReadRound(ref Net.Wire.BitReader r)
        {
            base.ReadRound(ref r);
            for (int s = 0; s < Names.Length; s++)
            {
                // Fields are read in the order WriteRound writes them.
                int pick = r.VarS();
                // The pair out of the seat's own pouch.
                if (pick >= 0)
                {
                    DicePick.Unpack(pick, out int a, out int b);
                    // A pick must index this side's pouch for that seat, or the round is rejected.
                    if (a >= _pouches[s].Count || b >= _pouches[s].Count)
                        throw new Net.Wire.WireException($"dice round: seat {s} picked {a} and {b} of {_pouches[s].Count}");
                    Pairs[s] = new[] { _pouches[s][a], _pouches[s][b] };
                }
                _picks[s] = pick;
                Shows[s] = new[] { Face(r.Bits(3)), Face(r.Bits(3)) };
                float k = r.F32();
                // The negated test also rejects NaN.
                if (!(k >= 0 && k < 1000)) throw new Net.Wire.WireException($"dice round: suspicion {k}");
                _suspicion[s] = k;
                _warned[s]    = r.Bool();
            }
            _toChoose.Clear();      // a loaded round has no choosing left
            _picked.Clear();
            _choosing = false;
            InTray = false;
            Ready();                // ...and no dice thrown yet
        }
        private static int Face(uint v) { if (v < 1 || v > 6) throw new Net.Wire.WireException($"dice round: face {v}"); return (int)v; }

        /// <summary>Each seat's pair lying in the hand with its names, and the thrown dice in the tray; seats still choosing show nothing.</summary>
        protected void DrawDice(PixelPaint p, int caster)
        {
            for (int s = 0; s < Names.Length; s++)
                if (_toChoose.Contains(s)) continue;
                else
                {
                    Vector2 at = HandAt(s);
                    bool you = s == caster;
                    // The thrower's pair leaves the hand while its dice are in the tray.
                    if (!InTray || s != ThrownBy)
                    {
                        // The held pair bobs 4 to 7 px above the hand.
                        float lift = you && Holding ? 4f + Mathf.Abs(Mathf.Sin(T * 26f)) * 3f : 0f;
                        Dice.Lying(p, Pairs[s][0], Pairs[s][1], at, Shows[s][0], Shows[s][1], lift);
                    }
                    Color32 c = you ? GameArt.GoldLight : new Color32(184, 168, 144, 255);
                    // The same die twice is named once; two different dice get a line each.
                    Die[] pair = Pairs[s];
                    // Pairs compare by reference. Pouch dice from one inventory slot are the same
                    // Die, so they name once with x2.
                    string name = pair[0] == pair[1] ? pair[0].Name + " x2" : pair[0].Name;
                    int w = PixelText.Width(name, PixelArt.Body);
                    GameArt.Said(p, name, PixelArt.Body, Mathf.RoundToInt(at.x) - w / 2, Mathf.RoundToInt(at.y) + 10, c);
                    if (pair[0] != pair[1])
                    {
                        w = PixelText.Width(pair[1].Name, PixelArt.Body);
                        GameArt.Said(p, pair[1].Name, PixelArt.Body, Mathf.RoundToInt(at.x) - w / 2, Mathf.RoundToInt(at.y) + 19, c);
                    }
                }
            if (InTray && Thrown != null) Thrown.Paint(p);
        }

        protected static readonly RectInt TrayRect = new RectInt(100, 42, 120, 78);
    }

    /// <summary>The gambler's dice as inventory items.</summary>
    public static class DiceItems
    {
        public static Player.ItemData Item(Die die)
        {
            return die != null && !string.IsNullOrEmpty(die.Item) ? Saving.Content.Item("item/" + die.Item) : null;
        }
        public static Die Of(Player.ItemData item) { return item != null ? Die.OfItem(item.name) : null; }

        /// <summary>The die goes to his bag as an item; failing that, to the loose pile - so nothing is lost.</summary>
        public static void Give(Die die, Player.CharacterInventory inventory)
        {
            if (die == null) return;
            Player.ItemData item = Item(die);
            // Falls back to the loose pile when there is no item, no inventory, or AddItem reports
            // failure. The warning is logged only for a missing item.
            if (item != null && inventory != null && inventory.AddItem(item, 1).Item1) return;
            if (item == null) Debug.LogWarning("[Dice] no item called " + die.Item + " for the " + die.Name + " - sync the Dialogue Studio's items. Kept loose for now.");
            Gambler.Loose.Add(die);
        }
        /// <summary>Fills the pouch: the dice in his bag, then the loose ones.</summary>
        public static void FillPouch(Player.CharacterInventory inventory)
        {
            // Cleared first so refilling does not duplicate dice.
            Gambler.Pouch.Clear();
            if (inventory != null)
                for (int i = 0; i < inventory.ItemsCount(); i++)
                {
                    Die die = Of(inventory.ItemAt(i));
                    // One entry per counted item, all the same Die. Items that are not dice add
                    // nothing.
                    for (uint c = die != null ? inventory.CountAt(i) : 0; c > 0; c--) Gambler.Pouch.Add(die);
                }
            // Loose dice come after the bag's. Picks are indices into this order.
            Gambler.Pouch.AddRange(Gambler.Loose);
        }
    }
}
