/*
 * Runs one seeded haggle over a single ware between the player and a merchant, and also holds the
 * dice rules of hazard. HaggleGame keeps the merchant's hidden floor and his spoken word. The
 * player moves an offer with keys, clicks or the autopilot, and Offer starts a weighing pause.
 * Decide then strikes a deal, concedes, repeats himself or takes offence, and the reactions short
 * of a deal wear down his patience through Spend until Part ends the talk. Step drives the phases
 * from the opening through the strike, an optional toast and the parting, then fires Finished
 * once; Paint hands the state to the art each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UI.Pixel;
using static UI.Pixel.HaggleArt;
using Core;
using Audio;

namespace Games
{
    /// <summary>
    /// A haggling encounter with a merchant: the player buys or sells one ware over rounds of offers and counters, until a deal is struck or one side walks away.
    /// </summary>
    public sealed class HaggleGame : IPixelGame
    {
        /// <summary>
        /// Styles for the autopilot that plays the player's side while choosing; Off leaves control
        /// to input.
        /// </summary>
        public enum Auto { Off, Fair, Bluff, Lowball, Seller }
        public Auto Autopilot;

        /// <summary>
        /// Opening and Choose read input, Weigh delays his answer, Called waits on his call-back,
        /// Strike, Toast and Drink follow a deal, and Parting runs out a timer before Finish.
        /// </summary>
        private enum Phase { Opening, Choose, Weigh, Called, Strike, Toast, Drink, Parting }

        public int Width  => 300;
        public int Height => 200;

        public bool Done { get; private set; }

        public event Action<HaggleGame> Finished;

        public bool UsesMouse => true;

        public bool Struck { get; private set; }
        public int Price { get; private set; }
        public bool Toasted { get; private set; }

        /// <summary>
        /// Money that left the player, in outer units. Internal prices count in fours, so the sum
        /// is multiplied by 4: a purchase at 30 with a toast gives (30 + 1) * 4 = 124, and a sale
        /// at 30 without one gives -120.
        /// </summary>
        public int Paid => ((Struck ? (Selling ? -Price : Price) : 0) + (Toasted ? 1 : 0)) * 4;

        public readonly Haggler Merchant;
        public readonly HaggleWare Ware;
        public readonly bool Selling;

        /// <summary>How long the strike, the drink and the parting are shown, in seconds.</summary>
        private const float StrikeTime = 2.2f;
        private const float DrinkTime  = 2.1f;
        private const float PartTime   = 1.7f;

        /// <summary>Seconds of idling before the merchant grows impatient.</summary>
        private const float Dither = 14f;

        private readonly float _skill;
        private readonly float _worth;
        /// <summary>
        /// +1 when the player buys and -1 when the player sells. Multiplying a price difference by
        /// it makes a positive result mean "further in the merchant's favour", so one set of
        /// comparisons serves both sides.
        /// </summary>
        private readonly int _dir;

        /// <summary>
        /// One generator seeded per encounter drives line picks, the weighing mutter, the call-back
        /// roll and autopilot pauses, so the same seed with the same inputs replays the same talk.
        /// </summary>
        private readonly System.Random _random;

        private float _floor;              // the best price he can be brought to
        private int   _ask;                // his current word
        /// <summary>
        /// His first word, kept to measure how far he was pushed (Strike's mood and achievement)
        /// and as the base of the Lowball target.
        /// </summary>
        private readonly int _opening;
        /// <summary>
        /// Spend lowers _patience from _patienceMax; at zero or below he ends the talk.
        /// </summary>
        private float _patience, _patienceMax;
        private int   _round;
        /// <summary>
        /// Counts insults for the mood penalty in Strike.
        /// </summary>
        private int   _insults;
        /// <summary>
        /// The price on the table: what you offer when buying, what you ask when selling. Count
        /// keeps it between Least and Most.
        /// </summary>
        private int _offer;
        /// <summary>
        /// Player's purse in internal units, a quarter of the outer amount.
        /// </summary>
        private int _purse;
        /// <summary>
        /// Parallel history rows for the art. Each entry in _theirs is one of his words, and the
        /// matching _yours slot holds your reply, or -1 until you answer.
        /// </summary>
        private readonly List<int> _theirs = new List<int>();
        private readonly List<int> _yours  = new List<int>();
        private float _point = -1f;                             // time since a fault was pointed out; -1 when none
        /// <summary>
        /// Limits WalkAway's call-back to once per encounter.
        /// </summary>
        private bool  _calledBack;
        /// <summary>
        /// Once set, the fault can't be tried again and its hint loses its key.
        /// </summary>
        private bool  _faultTried;

        private readonly List<Flight> _flights = new List<Flight>();
        private string _confirmKey = "E";   // key names, updated from the input
        private string _altKey     = "Q";
        /// <summary>
        /// The autopilot's target offer for this round; -1 means a new one must be chosen.
        /// </summary>
        private int    _autoTo     = -1;

        private Phase _phase;
        /// <summary>
        /// _phaseT and _idle are reset by To; _idle only grows in Choose while no action is taken.
        /// </summary>
        private float _t, _phaseT, _idle;
        /// <summary>
        /// How long Weigh or Parting lasts, set by Offer and Part.
        /// </summary>
        private float _waitFor;

        private string _said;
        private float  _saidT;

        /// <summary>The merchant's reach toward the offer, and the decaying wag, slam and hit of his gestures.</summary>
        private Spring _reach;
        private float  _wag, _slam;
        private float  _hit;

        // Hold-to-repeat for the coin keys.
        private struct Held
        {
            public float T;
            public int   Dir;

            /// <summary>
            /// Returns a step on the frame a direction is pressed, then nothing until it has been
            /// held 0.35 s, then one step per further 0.06 s, since subtracting 0.06 leaves T just
            /// under the threshold. An axis within ±0.5 counts as released, and a change of
            /// direction restarts the delay.
            /// </summary>
            public int Step(float axis, float dt)
            {
                int d = axis > 0.5f ? 1 : axis < -0.5f ? -1 : 0;

                if (d != Dir)
                {
                    Dir = d;
                    T = 0f;
                    return d;
                }

                if (d == 0) return 0;

                T += dt;
                if (T < 0.35f) return 0;

                T -= 0.06f;
                return d;
            }
        }

        /// <summary>
        /// Separate repeat state for single coins (Steer) and the 25-coin steps (Lift).
        /// </summary>
        private Held _groschenKey;
        private Held _florinKey;

        /// <summary>
        /// A null merchant is replaced with a fresh Haggler, and a null ware counts as worth 1.
        /// Purse and worth are held in units of four, so a purse of 100000 becomes 25000 and a ware
        /// worth 400 becomes 100.
        /// </summary>
        public HaggleGame(Haggler merchant, HaggleWare ware, bool selling, float skill, int seed, int purse = 100000)
        {
            Merchant = merchant ?? new Haggler();
            Ware     = ware;
            Selling  = selling;
            _purse   = Mathf.Max(0, purse) / 4;
            _skill   = Mathf.Clamp01(skill);
            _worth   = Mathf.Max(1f, (ware != null ? ware.Worth : 1f) / 4f);
            _dir     = selling ? -1 : 1;
            _random  = new System.Random(seed);

            float mood = Mathf.Clamp(Merchant.Mood, -1f, 1f);

            // Where he will stop: lower for you when he is the shrewder, higher when his mood or your skill is better.
            _floor = selling
                ? _worth * (0.62f + 0.06f * mood + 0.05f * _skill - 0.10f * Merchant.Shrewd)
                : _worth * (0.80f + 0.12f * Merchant.Shrewd - 0.06f * mood - 0.05f * _skill);
            // When he buys, his floor is the most he will pay, so it is capped by his purse in
            // internal units.
            if (selling) _floor = Mathf.Min(_floor, Merchant.Purse / 4);
            // The floor is at least 1. Example: buying a ware of internal worth 100 from a
            // merchant with Shrewd 0.5, mood 0 and skill 0 gives 100 * (0.80 + 0.06) = 86.
            _floor = Mathf.Max(1f, _floor);

            _opening = _ask = Opening(Merchant, (int)_worth, selling, seed);
            // If his opening isn't at least one unit beyond the floor in his favour, he opens a
            // tenth of worth (at least 1) beyond it instead, rounded his way, so there is always
            // room to bargain.
            if (_dir * (_ask - _floor) < 1f) _opening = _ask = Nice(_floor + _dir * Mathf.Max(1f, _worth * 0.1f));

            // Example: Patience 0.5, skill 0 and mood 0 give 1 + 0.3 = 1.3.
            _patienceMax = _patience = 1f + 0.6f * Merchant.Patience + 0.3f * _skill + 0.2f * mood;
            _reach = new Spring(0f);
            // A sale starts your ask at his word, its lowest allowed value. A purchase starts your
            // offer at his word, or at your whole purse if that is smaller.
            _offer = selling ? _ask : Most;

            _theirs.Add(_ask);
            _yours.Add(-1);

            // When he buys a ware with a fault, his opening line names the fault through {2}.
            Say(selling && !string.IsNullOrEmpty(ware?.Fault) ? Pick(OpenBuysFault) : Pick(selling ? OpenBuys : OpenSells), _ask, 0);
            _phase = Phase.Opening;
        }

        /// <summary>Where he opens: above worth when he sells, below it when he buys, and never more than his purse allows.</summary>
        public static int Opening(Haggler merchant, int worth, bool selling, int seed)
        {
            // A generator of its own, from the seed, makes the opening depend on the seed alone.
            // Example: worth 100, Greed 0.5 and a draw of 0.5 give 100 * 1.415 = 141.5 when he
            // sells, rounded up to fives as 145, and 100 * 0.42 = 42 when he buys, capped by his
            // purse and rounded down.
            float greed = (float)new System.Random(seed * 7 + 3).NextDouble();
            if (!selling) return Mathf.Max(1, Nice(worth * (1.15f + 0.45f * merchant.Greed + 0.08f * greed), 1));

            float high = worth * (0.32f + 0.15f * (1f - merchant.Greed) + 0.05f * greed);
            return Mathf.Max(1, Nice(Mathf.Min(high, merchant.Purse / 4), -1));
        }

        /// <summary>Rounds a price to whole coins, or to fives from a hundred up, in the given direction.</summary>
        private static int Nice(float x, int dir)
        {
            // Prices below 100 round to whole units, and from 100 up to multiples of 5. A positive
            // dir rounds up, any other rounds down, and the 0.001 slack keeps exact values in
            // place: Nice(141.5, 1) is 145 and Nice(145, 1) stays 145. The result is at least 1.
            int s = x >= 100f ? 5 : 1;
            float q = x / s;
            return Mathf.Max(1, (dir > 0 ? Mathf.CeilToInt(q - 0.001f) : Mathf.FloorToInt(q + 0.001f)) * s);
        }
        /// <summary>
        /// Rounds in his favour, by _dir.
        /// </summary>
        private int Nice(float x) => Nice(x, _dir);

        /// <summary>
        /// His floor rounded his way: the furthest his word can go.
        /// </summary>
        private int LastWord => Nice(_floor);

        /// <summary>
        /// How far p falls short of his floor, as a fraction of the floor. A positive value means
        /// short; zero or below means at or past it. Buying with floor 86, an offer of 70 gives 16
        /// / 86 ≈ 0.19.
        /// </summary>
        private float Off(int p) => _dir * (_floor - p) / Mathf.Max(1f, _floor);

        /// <summary>
        /// Selling, your ask runs from his word up to four times worth, or up to his word if that
        /// is higher. Buying, your offer runs from 1 up to his word or your purse, whichever is
        /// smaller, and Least drops to 0 when Most is 0.
        /// </summary>
        private int Most => Selling ? Mathf.Max(_ask, Mathf.CeilToInt(_worth * 4f)) : Mathf.Max(0, Mathf.Min(_ask, _purse));
        private int Least => Selling ? _ask : Mathf.Min(1, Most);

        /// <summary>GameInput.Steer (the coins, one by one), Lift (by 25), Confirm (offer / accept), Alt (find a fault, once), Back (walk off), Click (a button or a coin), ConfirmKey / AltKey (the names on them).</summary>
        public void Step(float dt, in GameInput input)
        {
            if (Done) return;

            _t += dt;
            _phaseT += dt;
            _saidT += dt;
            // Gestures fade linearly: a full wag is gone in about 0.45 s and a slam in about 0.33
            // s.
            _wag = Mathf.Max(0f, _wag - dt * 2.2f);
            _slam = Mathf.Max(0f, _slam - dt * 3f);

            // A pointed-out fault shows for 1.6 s, then _point goes back to -1.
            if (_point >= 0f) _point = _point + dt > 1.6f ? -1f : _point + dt;
            _hit = Mathf.Max(0f, _hit - dt * 1.5f);

            // A null key name keeps the previous one.
            _confirmKey = input.ConfirmKey ?? _confirmKey;
            _altKey     = input.AltKey     ?? _altKey;
            Fly(dt);

            // While an offer can be on the table, his reach springs toward his interest in it, a
            // little more while he weighs it; otherwise it settles back to zero.
            bool picking = _phase == Phase.Choose || _phase == Phase.Opening || _phase == Phase.Weigh;
            float want = picking ? Interest(_offer) : 0f;
            if (_phase == Phase.Weigh) want = Mathf.Min(1f, want + 0.12f);
            _reach.Step(want, 90f, 13f, dt);

            switch (_phase)
            {
                case Phase.Opening:
                case Phase.Choose:
                    // Input is read during Opening too, though FindFault only works once Choose
                    // has begun.
                    if (_phase == Phase.Opening && _phaseT > 0.7f) To(Phase.Choose);
                    Choose(dt, in input);
                    break;

                case Phase.Weigh:
                    // Returning to Choose before Decide lets Decide's own phase changes, to Strike
                    // or Parting, take effect.
                    if (_phaseT >= _waitFor) { To(Phase.Choose); Decide(_last); }
                    break;

                case Phase.Called:
                    // Under the autopilot the call-back is taken after 1.1 s. A player takes it
                    // with confirm or the pay or sell button, or leaves with back.
                    if (Autopilot != Auto.Off ? _phaseT > 1.1f : (input.Confirm || Clicked(input) == "Pay it" || Clicked(input) == "Sell"))
                        TakeLast();
                    else if (Autopilot == Auto.Off && (input.Back || Clicked(input) == "Leave"))
                        Part(Pick(LetGos), -0.05f, PartTime);
                    break;

                case Phase.Strike:
                    if (_phaseT >= StrikeTime)
                    {
                        // A drink is offered only after a deal of at least 25 when the player has
                        // 1 left; otherwise the parting is short and silent.
                        if (Price >= 25 && _purse >= 1) { Say("We'll drink on it, then? It's bad luck not to.", 0, 0); To(Phase.Toast); }
                        else Part(null, 0f, 0.4f);
                    }
                    break;

                case Phase.Toast:
                    // The autopilot stands the jug after 1.2 s in every style but Seller, which
                    // declines it.
                    bool drink = Autopilot != Auto.Off ? _phaseT > 1.2f && Autopilot != Auto.Seller : input.Confirm || Clicked(input) == "Stand a jug";
                    bool dry   = Autopilot != Auto.Off ? _phaseT > 1.2f && Autopilot == Auto.Seller : input.Back || Clicked(input) == "Not today";

                    if (drink)
                    {
                        // The jug costs the player 1 internal unit, gives the merchant 4 outer
                        // units, and cheers him.
                        _purse--; Merchant.Purse += 4;
                        Merchant.Mood = Mathf.Clamp(Merchant.Mood + 0.12f, -1f, 1f);
                        Toasted = true;
                        Say("Your health!", 0, 0);
                        To(Phase.Drink);
                    }
                    else if (dry) Part("As you like, then.", -0.03f, 1.1f);
                    break;

                case Phase.Drink:
                    if (_phaseT >= DrinkTime) Finish();
                    break;

                case Phase.Parting:
                    if (_phaseT >= _waitFor) Finish();
                    break;
            }
        }

        /// <summary>
        /// Every phase change resets the phase clock and the idle clock.
        /// </summary>
        private void To(Phase phase) { _phase = phase; _phaseT = 0f; _idle = 0f; }

        private void Choose(float dt, in GameInput input)
        {
            // Only one action is taken per frame, in the order offer, fault, walk off; idle time
            // grows only when none of them is taken.
            if (Autopilot != Auto.Off) { AutoPlay(dt); return; }

            int d = _groschenKey.Step(input.Steer, dt);
            // Steer moves one coin per step, and Lift moves 25 with its sign inverted.
            int f = _florinKey.Step(-input.Lift, dt);

            int was = _offer;
            if (d != 0) Count(d);
            if (f != 0) Count(f * 25);

            // Buying, the purse adds to your offer and the heap takes away. Selling, the heap
            // raises your ask and the purse lowers it.
            if (input.Click)
                switch (HaggleArt.CoinsAt(input.Mouse))
                {
                    case Coins.PurseGold:   Count(Selling ? -25 : 25); break;
                    case Coins.PurseSilver: Count(Selling ? -1 : 1); break;
                    case Coins.HeapGold:    Count(Selling ? 25 : -25); break;
                    case Coins.HeapSilver:  Count(Selling ? 1 : -1); break;
                }

            string hint = Clicked(input);
            // Only a change to the offer counts as activity.
            if (_offer != was) _idle = 0f;

            if (input.Confirm || hint == "Offer" || hint == "Ask")
            {
                Offer();
            }
            else if (input.Alt || hint == "Fault")
            {
                FindFault();
            }
            else if (input.Back || hint == "Walk off")
            {
                WalkAway();
            }
            else
            {
                _idle += dt;
                if (_idle > Dither)
                {
                    // After 14 idle seconds he nags and spends 0.05 patience. The idle clock
                    // restarts at 4, so the next nag comes 10 s later unless the player acts.
                    _idle = 4f;
                    Say(Pick(Dithers), _ask, 0);
                    Spend(0.05f);
                }
            }
        }

        /// <summary>
        /// On a click frame, returns the label of the hint button under the mouse, else null;
        /// callers compare labels.
        /// </summary>
        private string Clicked(in GameInput input)
            => input.Click ? HintAt(input.Mouse, Hints()) : null;

        /// <summary>
        /// Button labels for the phase. The Fault button is offered only when buying and loses its
        /// key once tried; outside these phases there are none.
        /// </summary>
        private (string, string)[] Hints()
            => _phase == Phase.Called    ? new[] { (_confirmKey, Selling ? "Sell" : "Pay it"), (Controls.BackCap, "Leave") }
             : _phase == Phase.Toast     ? new[] { (_confirmKey, "Stand a jug"), (Controls.BackCap, "Not today") }
             : _phase == Phase.Opening || _phase == Phase.Choose || _phase == Phase.Weigh
                ? Selling ? new[] { (Controls.SteerCap, "Coins"), (_confirmKey, "Ask"), (Controls.BackCap, "Walk off") }
                          : new[] { (Controls.SteerCap, "Coins"), (_confirmKey, "Offer"), (_faultTried ? null : _altKey, "Fault"), (Controls.BackCap, "Walk off") }
             : null;

        /// <summary>Moves the offer within its bounds and sends coins flying between purse and heap to show it.</summary>
        private void Count(int by)
        {
            int was = _offer;
            // The move is clamped to the allowed range; a move that changes nothing sends no
            // coins.
            int o = Mathf.Clamp(_offer + by, Least, Most);
            if (o == was) return;

            int moved = o - _offer;
            bool away = Selling ? moved < 0 : moved > 0;
            int coins = Mathf.Abs(moved);
            // Moves of 25 or more fly as gold, one coin per 25 (60 sends 2). Smaller moves send up
            // to three silver (7 sends 3). Coins go from purse to heap when the move favours the
            // merchant.
            bool gold = coins >= 25;

            for (int i = 0, n = gold ? coins / 25 : Mathf.Min(coins, 3); i < n; i++)
            {
                var purse = PurseCoins(gold);
                var heap  = HeapCoins(gold);
                // Each flight starts 0.05 s after the previous one, through a negative start time.
                _flights.Add(new Flight { From = away ? purse : heap, To = away ? heap : purse, T = -i * 0.05f, Gold = gold });
            }

            _offer = o;
        }

        private void Fly(float dt)
        {
            // Walks backwards so removals don't skip entries. Flight is a struct, so the advanced
            // copy is written back.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                var f = _flights[i];
                // A flight lasts 0.2 s once its T passes zero, and it clinks as it lands.
                f.T += dt / 0.2f;
                if (f.T >= 1f)
                {
                    GameSounds.UI("World/Coins/Clink", 0.8f, f.Gold ? 0.85f : 1f);
                    _flights.RemoveAt(i);
                }
                else _flights[i] = f;
            }
        }

        /// <summary>How keen he looks on an offer: an eased band around his floor, narrower the shrewder he is against your skill.</summary>
        private float Interest(int p)
        {
            // Half-width of the band, as a fraction of worth: 0.05 once your skill covers his
            // shrewdness, up to 0.30 for a fully shrewd merchant against no skill.
            float zone = 0.05f + 0.25f * Mathf.Max(0f, Merchant.Shrewd - 0.8f * _skill);
            // How far p lies past his floor in his favour, as a fraction of worth.
            float overshoot = -Off(p) * Mathf.Max(1f, _floor) / _worth;
            float hot = Mathf.Clamp01(0.5f + overshoot / (2f * zone));
            // Smoothstep, damped by his shrewdness. An offer exactly at the floor gives 0.5 before
            // damping, and a merchant with Shrewd 1 never shows more than 0.4.
            return hot * hot * (3f - 2f * hot) * (1f - 0.6f * Merchant.Shrewd);
        }

        private void Offer()
        {
            if (_offer < 1) return;

            _last = _offer;
            // Fills the reply slot of the newest history row.
            _yours[_yours.Count - 1] = _offer;

            float hot = Mathf.Clamp01(1f - Mathf.Abs(Off(_offer)) / 0.15f);   // the closer to his floor, the longer he weighs it
            // He weighs for 0.45 s when far off, up to 1.15 s at his floor.
            _waitFor = 0.45f + 0.7f * hot;
            if (hot > 0.5f && _random.NextDouble() < 0.6) Say("Hmm...", 0, 0);
            To(Phase.Weigh);
        }

        private void Decide(int p)
        {
            // Rounds count Decide calls and shrink his later concessions.
            _round++;

            float off = Off(p);
            // Within 5% of worth (at least 1) of his word, he settles.
            float near = Mathf.Max(1f, _worth * 0.05f);

            if (_dir * (p - _ask) >= 0)
            {
                // Meeting or beating his word settles it at his word.
                Strike(_ask, Pick(_round == 1 ? (Selling ? PaidBuys : PaidSells) : (Selling ? AcceptBuys : AcceptSells)));
                return;
            }

            // At or past his floor, he takes your price if it is near his word or his patience is
            // under 30%.
            if (off <= 0f)
            {
                if (_dir * (_ask - p) <= near || _patience < 0.3f * _patienceMax)
                {
                    Strike(p, Pick(Selling ? AcceptBuys : AcceptSells));
                    return;
                }

                // Past his floor but short of his word: he meets you part of the way.
                int to = Nice(p + (_ask - p) * (0.45f + 0.2f * Merchant.Shrewd));
                // If rounding lands on his word, he moves one unit off it. If that puts him at or
                // behind your offer, he takes your offer instead.
                if (to == _ask) to = _ask - _dir;
                if (_dir * (to - p) <= 0) { Strike(p, Pick(Selling ? AcceptBuys : AcceptSells)); return; }

                // He counters only if his patience survives the cost.
                if (Spend(0.08f))
                    Counter(to, Pick(Selling ? MeetBuys : MeetSells), p);
                return;
            }

            // The insult line sits at 0.38 of his floor for a calm merchant and at 0.24 for Temper
            // 1.
            float insult = 0.38f - 0.14f * Merchant.Temper;
            if (off > insult)
            {
                // An insult leaves his word unchanged and repeats it as a new row, costing 0.3 to
                // 0.6 patience depending on temper.
                _insults++;
                _slam = 1f;
                GameSounds.UI("World/Cards/Slap", 1f, 1f);
                if (Spend(0.3f + 0.3f * Merchant.Temper))
                {
                    Say(Pick(Selling ? InsultBuys : InsultSells), _ask, p);
                    Note(_ask);
                }

                return;
            }

            // Short of his floor but not insulting: he concedes less each round, and more the closer you are.
            float pressed = Mathf.Clamp01(1f - off / insult);
            // Example: word 145, floor 86, Shrewd 0.5, first round, off 0.1 and Temper 0 give
            // pressed ≈ 0.74 and step ≈ 0.42 * 0.775 * 0.855 ≈ 0.28. The new word is 145 - 59 *
            // 0.28 ≈ 128.6, rounded up to 130.
            float step = 0.42f * (1f - 0.45f * Merchant.Shrewd) * Mathf.Pow(0.82f, _round - 1) * (0.45f + 0.55f * pressed);
            int ask = Nice(_ask - (_ask - _floor) * step);
            // His word never passes LastWord.
            if (_dir * (ask - LastWord) < 0) ask = LastWord;

            _wag = 1f;
            // The cost grows with the distance from his floor, capped at off 0.45, and with
            // temper. If he runs out, the talk ends before he counters.
            if (!Spend(0.1f + 0.3f * Mathf.Clamp01(off / 0.45f) * (0.7f + 0.6f * Merchant.Temper))) return;

            if (ask == _ask) { Say(Pick(Selling ? SaidBuys : SaidSells), _ask, p); Note(_ask); }      // he has said it and has nowhere to go
            else             Counter(ask, Pick(ask == LastWord ? (Selling ? LastBuys : LastSells) : (Selling ? CounterBuys : CounterSells)), p);
        }

        private void Counter(int price, string line, int p)
        {
            // Sets his word, speaks it, and opens a new history row.
            _ask = price;
            Say(line, price, p);
            Note(price);
            // Selling, your ask can't sit below his word, so it is raised to meet it.
            if (Selling) _offer = Mathf.Max(_offer, _ask);
        }

        private void Note(int theirs) { _theirs.Add(theirs); _yours.Add(-1); }

        /// <summary>Wears his patience down. Returns false once it has run out and he has ended the talk.</summary>
        private bool Spend(float amount)
        {
            _patience -= amount;
            // Every cost shows as a hit on the patience display.
            _hit = 1f;
            if (_patience > 0f) return true;

            // Running out sours his mood by 0.2.
            Part(Pick(Selling ? OutBuys : OutSells), -0.2f);
            return false;
        }

        /// <summary>Find a fault, once: a real fault lowers his floor and his word; with none to find it only costs his patience.</summary>
        private void FindFault()
        {
            // Works only when buying, once, and only in Choose; a call at any other time does
            // nothing and leaves the fault untried.
            if (Selling || _faultTried || _phase != Phase.Choose) return;

            _faultTried = true;
            // Starts the 1.6 s pointing display.
            _point = 0f;
            if (string.IsNullOrEmpty(Ware?.Fault))
            {
                _slam = 0.6f;
                GameSounds.UI("World/Cards/Slap", 0.6f, 1f);
                if (Spend(0.25f))
                    Say("Fault? Show me one fault in it, go on, I'll wait.", _ask, 0);
                return;
            }

            // The floor drops by up to 5% of worth, halved for a fully shrewd merchant, and stays
            // at least 1.
            _floor = Mathf.Max(1f, _floor - _worth * 0.05f * (1f - 0.5f * Merchant.Shrewd));
            float step = 0.35f * (1f - 0.6f * Merchant.Shrewd);
            int ask = Nice(_ask - (_ask - _floor) * step);
            // If the concession rounds to nothing, or he is very shrewd, he says it was priced in
            // already, and still counters no lower than LastWord. This counter costs no patience.
            if (ask == _ask || Merchant.Shrewd > 0.75f)
                Counter(Mathf.Max(LastWord, ask), "I've priced it for that already, friend, but {0}, if it eases you.", 0);
            else
                Counter(ask, "Well, it's not new, I'll grant you that. {0}, then.", 0);
        }

        /// <summary>Walking away. He may call you back once, meeting you a little, and then it is done.</summary>
        private void WalkAway()
        {
            // With no offer made yet, he simply lets you go.
            if (_last < 0) { Part("Go with God.", 0f, PartTime); return; }

            // He calls you back only if he hasn't before, your last offer is within 7% of his
            // floor or past it, his patience is above 15%, and a roll beats 0.35 times his
            // shrewdness.
            bool meet = !_calledBack && Off(_last) <= 0.07f && _patience > 0.15f * _patienceMax && _random.NextDouble() > 0.35f * Merchant.Shrewd;
            if (!meet) { Part(Pick(LetGos), -0.03f); return; }

            float back = _last + (_ask - _last) * 0.25f;
            // Example: buying, with your last offer 80, his word 130 and floor 86, gives 80 + 50 *
            // 0.25 = 92.5. That is above the floor, so it rounds up to 93.
            int c = Nice(_dir > 0 ? Mathf.Max(_floor, back) : Mathf.Min(_floor, back));
            // The call-back never goes past his current word.
            if (_dir * (c - _ask) > 0) c = _ask;

            _calledBack = true;
            Counter(c, Pick(Selling ? CallBuys : CallSells), _last);
            // Counter runs before To, so Called starts with the call-back already spoken and
            // noted.
            To(Phase.Called);
        }

        private void TakeLast()
        {
            // Only a buyer's purse is checked against his word.
            if (!Selling && _purse < _ask)
            {
                Part("You haven't even got that, have you? Go with God.", -0.05f, PartTime);
                return;
            }

            // Moves the offer to his word, with coin flights.
            Count(_ask - _offer);
            _yours[_yours.Count - 1] = _ask;
            Strike(_ask, Pick(Selling ? AcceptBuys : AcceptSells));
        }

        private void Strike(int price, string line)
        {
            Price = price;
            Struck = true;
            // The achievement unlocks when the final price beats his opening in the player's
            // favour.
            if (Selling ? price > _opening : price < _opening) Core.Achievements.Unlock("HARD_BARGAIN");
            _offer = price;
            _yours[_yours.Count - 1] = price;

            // The player's purse is kept in internal units and the merchant's in outer units, so
            // his side changes by price * 4.
            if (Selling) { _purse += price; Merchant.Purse -= price * 4; }
            else         { _purse -= price; Merchant.Purse += price * 4; }

            // He remembers how far he was pushed from his opening, and every insult.
            float got = Mathf.Clamp01(_dir * (_opening - price) / Mathf.Max(1f, _dir * (_opening - _floor)));
            // Example: opening 145, floor 86 and price 115 give got = 30 / 59 ≈ 0.51, so with no
            // insults his mood changes by 0.05 - 0.061 ≈ -0.01.
            Merchant.Mood = Mathf.Clamp(Merchant.Mood + 0.05f - 0.12f * got - 0.08f * _insults, -1f, 1f);

            GameSounds.UI("World/Coins/Pile", 0.9f, 1f);
            Say(line, price, 0);
            To(Phase.Strike);
        }

        private void Part(string line, float mood, float time = 1.7f)
        {
            // Shifts his mood, says the line with his word and your last offer, and waits time in
            // Parting before Finish; a null line stays silent.
            Merchant.Mood = Mathf.Clamp(Merchant.Mood + mood, -1f, 1f);
            if (line != null) Say(line, _ask, _last);
            _waitFor = time;
            To(Phase.Parting);
        }

        private void Finish()
        {
            // The guard keeps Finished from firing twice.
            if (Done) return;
            Done = true;
            Finished?.Invoke(this);
        }

        private void Say(string line, int price, int offer)
        {
            if (line == null) return;
            string fault = Ware != null && !string.IsNullOrEmpty(Ware.Fault) ? Ware.Fault : "";
            // {0} is his price, {1} the offer and {2} the fault. Prices are converted to outer
            // units before being put into words.
            _said = Sentences(string.Format(Loc.T(line), Money.Words(price * 4), Money.Words(offer * 4), Loc.T(fault)));
            _saidT = 0f;
        }

        /// <summary>Capitalises the first letter of every sentence.</summary>
        private static string Sentences(string s)
        {
            // Each '.', '!' or '?' opens a sentence, and the first letter after it is capitalised,
            // so "fault? show me" becomes "Fault? Show me". Any other non-space character ends the
            // search first, so a sentence starting with a digit stays as it is.
            var c = s.ToCharArray();
            bool start = true;
            for (int i = 0; i < c.Length; i++)
                if (c[i] == '.' || c[i] == '!' || c[i] == '?') start = true;
                else if (start && char.IsLetter(c[i])) { c[i] = char.ToUpperInvariant(c[i]); start = false; }
                else if (!char.IsWhiteSpace(c[i])) start = false;
            return new string(c);
        }

        /// <summary>
        /// Draws from the encounter's generator, so seeded runs repeat line choices too.
        /// </summary>
        private string Pick(string[] lines) => lines[_random.Next(lines.Length)];

        // The autopilot: the Fair guide points out a fault first if there is one, then counts toward each round's target and offers.
        private void AutoPlay(float dt)
        {
            // Only the Fair style, when buying a ware with a fault, tries the fault first.
            // _autoWait starts at 0, so the attempt comes about 1.2 s in, after Opening has
            // passed.
            if (!Selling && !_faultTried && (!string.IsNullOrEmpty(Ware?.Fault) && Autopilot == Auto.Fair))
            {
                _autoWait -= dt;
                if (_autoWait < -1.2f) { FindFault(); _autoWait = 1.6f; }
                return;
            }

            if (_autoTo < 0)
            {
                // The target is chosen once per round, followed by a pause of 0.6 to 1.0 s.
                _autoTo = AutoTarget();
                _autoWait = 0.6f + (float)_random.NextDouble() * 0.4f;
                if (_autoTo == -2) { WalkAway(); _autoTo = -1; return; }
            }

            _autoWait -= dt;
            if (_autoWait > 0f) return;

            int d = _autoTo - _offer;
            if (d != 0)
            {
                // Steps by 25 while 25 or more away, else by 1, pausing 0.16 s or 0.07 s between
                // steps.
                Count(Mathf.Abs(d) >= 25 ? Math.Sign(d) * 25 : Math.Sign(d));
                _autoWait = Mathf.Abs(d) >= 25 ? 0.16f : 0.07f;
                // Reaching the target or a bound makes the current offer the target, so a clamped
                // target still leads to an offer after 0.55 s.
                if (_offer == _autoTo || _offer == Most || _offer == Least) { _autoTo = _offer; _autoWait = 0.55f; }
            }
            else
            {
                _autoRound++;
                _autoTo = -1;
                // Clearing the target makes the next round choose a new one.
                Offer();
            }
        }

        /// <summary>
        /// Counts the autopilot's offers and picks its stage in AutoTarget.
        /// </summary>
        private int _autoRound = 0;
        private float _autoWait = 0f;
        /// <summary>
        /// The player's latest offer, -1 until the first; WalkAway and Part read it.
        /// </summary>
        private int _last = -1;

        /// <summary>The autopilot's target for this round, by style; -2 means walk away. LOWBALL offers 0.35 of his opening; BLUFF offers under the floor twice, then walks; SELLER starts high and comes down; FAIR starts low and comes up, then closes in on his word.</summary>
        private int AutoTarget()
        {
            float floor = _floor;
            return Autopilot switch
            {
                Auto.Lowball => Mathf.Clamp(Mathf.RoundToInt(_opening * 0.35f), Least, Most),
                Auto.Bluff    => _autoRound >= 2 ? -2 : Mathf.Clamp(Mathf.RoundToInt(_autoRound == 0 ? floor * 0.8f : floor * 0.96f), Least, Most),
                Auto.Seller   => Mathf.Clamp(_autoRound == 0 ? Mathf.RoundToInt(floor * 1.25f) : _autoRound == 1 ? Mathf.RoundToInt(floor * 1.04f) : _autoRound == 2 ? Mathf.FloorToInt(floor) : Closer(), Least, Most),
                _            => Mathf.Clamp(_autoRound == 0 ? Mathf.RoundToInt(floor * 0.82f) : _autoRound == 1 ? Mathf.RoundToInt(floor * 0.95f) : _autoRound == 2 ? Mathf.CeilToInt(floor) + 1 : Closer(), Least, Most),
            };

            // A point 70% of the way from your offer to his word, and at least one unit short of
            // it: buying with his word 120 and your offer 100 gives 120 - 6 = 114.
            int Closer() => _ask - _dir * Mathf.Max(1, Mathf.RoundToInt(_dir * (_ask - _offer) * 0.3f));
        }

        public UI.Pixel.PixelPaint Paint()
        {
            var v = new View
            {
                Merchant = Merchant, Ware = Ware, Selling = Selling,
                Offer = _offer, Purse = _purse, Theirs = _theirs, Yours = _yours,
                Patience = Mathf.Clamp01(_patience / _patienceMax), Hit = _hit,
                Said = _said, SaidT = _saidT, T = _t, Flights = _flights,
                Reach = Mathf.Clamp(_reach.X, -0.1f, 1.1f), Wag = _wag, Slam = _slam,
                Drum = _phase == Phase.Choose && _patience < 0.5f * _patienceMax,
                StrikeT = _phase == Phase.Strike ? _phaseT : (_phase == Phase.Toast || _phase == Phase.Drink || Struck) ? 99f : -1f,
                DrinkT  = _phase == Phase.Drink ? _phaseT : -1f,
                Parting = _phase == Phase.Parting && !Struck ? _phaseT : -1f,
                Point   = _point,
                Hints = Hints(),
            };
            return HaggleArt.Paint(in v);
        }

        /// <summary>
        /// Say fills {0} with his price, {1} with your offer and {2} with the fault. The Sells
        /// arrays speak when he sells to the player, and the Buys arrays when he buys.
        /// </summary>
        private static readonly string[] OpenSells     = { "{0}, and you won't find a better one this side of the market.", "That one's {0}, and that's a fair price, mind you.", "For you, {0}, and that's me being kind.", "{0}. It's good work, that, and it's not getting any cheaper." };
        private static readonly string[] OpenBuys      = { "I could give you {0} for it, and that's more than most would.", "{0}, and I'm doing you a kindness at that.", "I'd say {0} for it, take it or leave it." };
        private static readonly string[] OpenBuysFault = { "{2}, so {0} is the best I can do.", "{2}, mind, so {0} and no more." };
        private static readonly string[] CounterSells  = { "{1}? I paid near that for it myself, so {0}.", "You'll have me begging at the church door. {0}, then.", "I can come down a little, {0}, but no further than that.", "No, no, no. {0}, and that's cutting my own throat." };
        private static readonly string[] CounterBuys   = { "{1}? I'd never sell it on for that. {0}.", "I could stretch to {0}, and no more than that.", "{1}? Have a heart. {0}, and that's generous." };
        private static readonly string[] MeetSells     = { "Let's meet halfway, then, {0}.", "Now you're talking sense. {0}, and we'll shake on it.", "We're close now, friend. {0}?" };
        private static readonly string[] MeetBuys      = { "Halfway, then, {0}.", "Alright, alright, {0}?", "Now we're getting somewhere. {0}." };
        private static readonly string[] InsultSells   = { "{1}? For that you can look at it, and that's all.", "Is that meant as a joke? I've children to feed, you know.", "{1}! You'd have the shirt off my back and all." };
        private static readonly string[] InsultBuys    = { "{1}? For that I'd want it gilded.", "You think a lot of that old thing, don't you.", "{1}? I'm a merchant, not a fool." };
        private static readonly string[] LastSells     = { "{0}, and that's my last word on it.", "I'll not go under {0}, not for you nor for the king himself." };
        private static readonly string[] LastBuys      = { "{0}, and that's all I can give.", "Not a groschen past {0}, I swear it." };
        private static readonly string[] SaidSells     = { "I told you, {0}, and I meant it." };
        private static readonly string[] SaidBuys      = { "I said {0}, and I meant it." };
        private static readonly string[] AcceptSells   = { "Done, then, here's my hand on it.", "Fine, fine, you've robbed me blind, but done.", "You drive a hard bargain. Done." };
        private static readonly string[] AcceptBuys    = { "Done, here's your money.", "Done, and I hope I don't regret it." };
        private static readonly string[] PaidSells     = { "Done! You've got yourself a good one there." };
        private static readonly string[] PaidBuys      = { "Done, then, a fair price for a fair thing." };
        private static readonly string[] OutSells      = { "Enough. I've other folk to see to, so go with God.", "We're done here. Come back when you mean to pay a fair price." };
        private static readonly string[] OutBuys       = { "Keep it, then, I'm not buying.", "Enough, I've better things to do than this." };
        private static readonly string[] CallSells     = { "Wait, wait! {0}, and not a groschen less, that's the last of it.", "Hold on, don't run off like that. {0}, alright?" };
        private static readonly string[] CallBuys      = { "Wait, wait, I'll give you {0}, but that's my last.", "Hold on! {0}, then, and we're done." };
        private static readonly string[] LetGos        = { "Go with God, then.", "Suit yourself, there's others that'll want it." };
        private static readonly string[] Dithers       = { "Well? I haven't got all day.", "Make up your mind, will you?" };
    }

    /// <summary>
    /// Scores two-dice totals. A main from IsMain goes to First with the next roll; a Chance result
    /// makes that total the chance, and later rolls go to Later until Nick or Out. The methods keep
    /// no state, so the caller holds main and chance.
    /// </summary>
    public static class Hazard
    {
        public enum Result { Again, Main, Chance, Nick, Out, Crabs }

        /// <summary>Whether <paramref name="total"/> can be called as a main: 5 to 9.</summary>
        public static bool IsMain(int total) => total >= 5 && total <= 9;

        /// <summary>The first roll after the main is called: 2 or 3 is crabs, the main nicks, 11 nicks only on a 7 and 12 only on a 6 or 8, otherwise out; anything else becomes the chance.</summary>
        public static Result First(int main, int total)
        {
            if (total == 2 || total == 3) return Result.Crabs;
            if (total == main)            return Result.Nick;

            // Example: with main 6, a 12 nicks, an 11 is out, and a 4 becomes the chance.
            switch (total)
            {
                case 11: return main == 7 ? Result.Nick : Result.Out;
                case 12: return main == 6 || main == 8 ? Result.Nick : Result.Out;
                default: return Result.Chance;
            }
        }

        /// <summary>Every later roll: the chance nicks, the main is out, anything else rolls again.</summary>
        public static Result Later(int main, int chance, int total)
            => total == chance ? Result.Nick : total == main ? Result.Out : Result.Again;
    }

}
