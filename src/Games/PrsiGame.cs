using System;
using System.Collections.Generic;
using Core;
using Net;
using Net.Tables;
using Net.Wire;
using UI.Pixel;
using UnityEngine;
using P = UI.Pixel.PixelArt;

namespace Games
{
    /// <summary>
    /// Prší - the Czech card game, on the thirty-two-card pack.
    ///
    /// Everyone antes, four cards each are dealt, and the next card turned up names the suit to follow.
    ///
    /// A card plays on its suit or its rank. The specials are the whole game:
    ///
    ///   * the SEVEN makes the next player draw two - unless they answer with a Seven, which
    ///     passes the bill on two bigger, or with the GREEN OBER, which stops it;
    ///   * the ACE sits the next player out, unless they answer with an Ace;
    ///   * the OBER goes down on anything and lets its layer NAME the suit; and
    ///   * the RED SEVEN, laid right after someone has gone out, brings them back in with
    ///     two more cards (and any Sevens still owed) - once a round.
    ///
    /// Going out does not end the round: it runs on until one player is left in, and the
    /// first one out takes the pot. Then the deal passes on.
    /// </summary>
    public sealed class PrsiGame : CardGame
    {
        /// <summary>
        /// Each seat antes this every round, and a seat that can no longer cover it ends play (see
        /// Short).
        /// </summary>
        private const int Stake = 2;
        private const int Dealt = 4;

        /// <summary>
        /// The phases run Ante, Deal, then Turn and Suit until Over, then Again and back to Ante.
        /// </summary>
        private enum Phase {  Ante, Deal, Turn, Suit, Over,  Again }
        private Phase _phase;
        private float _phaseT;

        private int _turn;
        private int _dealer;

        // The attack in progress, and what the current player may do about it.
        private int _draw;            // cards owed from the Sevens laid onto each other
        private int _suitPick;          // the suit highlighted while one is being named
        private bool _skip;            // an Ace, waiting to be sat out
        private Suit _suit;           // the suit to follow right now

        // The piles, kept as the card sprites themselves.
        private readonly List<CardGame.Sprite> _stock = new();     // the face-down stock, bottom first, TOP = end
        private readonly List<CardGame.Sprite> _discard = new();   // the top card is what is played on; the rest goes back when the stock runs out
        private float _suitShown = -10f;          // T when the current suit was last named - the sign slides in on it

        // Who has gone out, in order, and the card each went out on (lit until they are brought back).
        private readonly List<int> _out = new();
        private readonly Dictionary<int, CardGame.Sprite> _wentOutOn = new();
        private bool _returned;        // a Red Seven has been played this round - it cannot happen twice
        private int _justOut = -1;        // the seat that went out on the last play, whom a Red Seven can still bring back
        private int _shuffleSeed;
        private int _reshuffles;

        private string _suitBefore;
        private readonly System.Func<int> _aiCard, _aiSuit;

        /// <summary>You first, then the names handed in, up to four seats; padded to two.</summary>
        private static string[] Seats(string[] names)
        {
            var a = new List<string> { "You" };
            // Null and empty names are skipped, and the list stops at four seats, "You" included.
            for (int i = 0; names != null && i < names.Length && a.Count < 4; i++)
                if (!string.IsNullOrEmpty(names[i])) a.Add(names[i]);
            // A lone human gets one computer opponent, so there are always at least two seats.
            if (a.Count < 2) a.Add("Matej");
            return a.ToArray();
        }

        public PrsiGame() : this(null, System.Environment.TickCount) { }

        /// <summary>
        /// You and up to three others by name (a networked table takes its seats from the setup),
        /// dealt from pack, or the table's own when none is given.
        /// </summary>
        public PrsiGame(string[] names, int seed, CardDeck pack = null, float stubborn = .3f, TableSeating seating = null)
            : base(seating?.Setup?.Names ?? Seats(names), seed, pack, stubborn, seating)
        {
            // These read _turn when they are called, so one pair serves whichever seat is on turn.
            _aiCard = () => CodeAt(_turn, Choose(_turn));
            _aiSuit = () => (int)MostHeld(_turn);
            StartRound();
        }

        private void To(Phase phase) { _phase = phase; _phaseT = 0f; }

        /// <summary>The first round: the seat before you deals, so you play first; play starts at the ante.</summary>
        private void StartRound()
        {
            _dealer = Names.Length - 1;
            To(Phase.Ante);
        }

        // ---- the seats that are still in -----------------------------------------

        /// <summary>The card on top of the discard pile.</summary>
        private Card Top => _discard[^1].Card;
        private bool In(int seat) => !_out.Contains(seat);
        private int InCount()
        {
            int n = 0; for (int i = 0; i < Names.Length; i++) if (In(i)) n++;
            return n;
        }
        /// <summary>Whether any human is still in: the AI takes longer over its move while one is watching.</summary>
        private bool AnyHumanIn()
        {
            for (int i = 0; i < Names.Length; i++) if (IsHuman(i) && In(i)) return true;
            return false;
        }
        private int NextIn(int seat)
        {
            // k runs up to Names.Length so the loop comes back to seat itself when no one else is
            // in. With three seats all in, seat 2 passes to 0.
            for (int k = 1; k <= Names.Length; k++)
            {
                int s = (seat + k) % Names.Length; if (In(s)) return s;
            }
            // This is reached only when no seat is in.
            return seat;
        }
        /// <summary>A Red Seven can bring back the player who just went out, once a round.</summary>
        private bool CanReturn => _justOut >= 0 && !_returned;

        private static bool RedSeven(Card c) => c.Suit == Suit.Hearts && c.Rank == Rank.Seven;
        private static bool GreenOber(Card c) => c.Suit == Suit.Leaves && c.Rank == Rank.Ober;

        /// <summary>It is this machine's seat to play, and that seat is still in.</summary>
        protected override bool Ours => _phase == Phase.Turn && IsLocal(_turn) && In(_turn);

        // ---- the rules -----------------------------------------------------------

        protected override string Describe(Card card)
        {
            if (CanReturn && RedSeven(card)) return "Red Seven - brings " + (IsLocal(_justOut) ? "you" : Names[_justOut]) + " back in";
            if (GreenOber(card)) return "Green Ober - names the suit, and stops a Seven";
            return card.Rank switch
            {
                Rank.Seven => "Seven - the next draws two",
                Rank.Two => "Ace - the next sits out",
                Rank.Ober => "Ober - goes on anything, names the suit",
                _ => null,
            };
        }

        /// <summary>Under an attack only a Seven - or the GREEN OBER - answers; an Ace only with another Ace.
        /// Otherwise the usual rule: a card rides its suit, or its rank.</summary>
        private bool Fits(Card card)
        {
            // This is checked first so a Red Seven answers even while Sevens are owed or an Ace
            // waits, but only while a return is open.
            if (CanReturn && RedSeven(card)) return true;           // always an answer - even to a Sevens' war
            if (_draw > 0) return card.Rank == Rank.Seven || GreenOber(card);
            if (_skip) return card.Rank == Rank.Two;
            // This matches on _suit, not Top.Suit, so after an Ober the named suit is the one
            // followed.
            return card.Rank == Rank.Ober || card.Suit == _suit || card.Rank == Top.Rank;
        }

        protected override bool Allowed(int index, out string why)
        {
            bool ok = Fits(Hands[LocalSeat][index].Card);
            why = ok ? null
                : _draw > 0 ? "Only a Seven or the green Ober answers a Seven."
                : _skip ? "Only an Ace answers an Ace."
                : "It must match the suit or the rank.";
            return ok;
        }
        protected override int AutoPick() => Choose(LocalSeat);

        /// <summary>The first seat that can no longer cover the stake - a human one, or any seat in an
        /// online game - or -1 if all can.</summary>
        private int Short()
        {
            for (int i = 0; i < Names.Length; i++)
                if ((IsHuman(i) || Setup != null) && Coins[i] < Stake) return i;
            return -1;
        }

        /// <summary>See <see cref="CardGame.CanPlayOn"/>.</summary>
        protected override bool CanPlayOn => Short() < 0;

        /// <summary>A card only from the seat on turn, and one that fits (or -1 to draw); a suit only
        /// from the seat on turn.</summary>
        protected override bool Legal(int seat, DecisionKind kind, int value) => kind switch
        {
            DecisionKind.Card => seat == _turn && _phase == Phase.Turn
                && (value == -1 || IndexOf(seat, value) is var i && i >= 0 && Fits(Hands[seat][i].Card)),
            DecisionKind.Suit => seat == _turn && value is >= 0 and <= 3,
            _ => base.Legal(seat, kind, value)
        };

        // ---- deal ---------------------------------------------------------------

        private void Ante()
        {
            // This returns until the dealer's shuffle seed is decided. The phase stays Ante and
            // the call is tried again next frame, so the stake is paid only once the seed is in.
            if (!Decide(_dealer, DecisionKind.Shuffle, SeedDraw, out int seed)) return;
            _shuffleSeed = seed; _reshuffles = 0;
            for (int i = 0; i < Names.Length; i++) Pay(i, -1, Stake);

            // The thirty-two-card pack: Seven and up, and the Aces.
            var pack = new List<Card>();
            foreach (Card c in Karnoffel.Pack())
                if ((int)c.Rank >= (int)Rank.Seven || c.Rank == Rank.Two) pack.Add(c);
            Karnoffel.Shuffle(pack, Drawn(seed));
            ShuffleSound();

            // The attack state and the out list start fresh each deal, and a return becomes
            // possible again.
            _stock.Clear(); _discard.Clear(); _out.Clear(); _wentOutOn.Clear(); _draw = 0; _skip = false; _returned = false; _justOut = -1;
            for (int i = 0; i < pack.Count; i++)
            {
                var s = Make(pack[i], StockAt + new Vector2(0f, -i * 0.25f));
                // Eight cards go to a layer, so the 32-card stock spans layers 1 to 4 (card 17
                // sits on layer 3). All of these lie below the discard's layers, which start at
                // 20.
                s.Layer = 1 + i / 8;
                _stock.Add(s); Loose.Add(s);
            }

            int n = Names.Length, k = 0;
            // The deal makes four passes round the table, starting left of the dealer. k counts
            // every card, so each one lands 0.08 s after the last.
            for (int c = 0; c < Dealt; c++) for (int j = 1; j <= n; j++)
                {
                    int seat = (_dealer + j) % n;
                    var s = TakeTop(); s.Wait = 0.3f + k++ * 0.08f;
                    Hands[seat].Add(s);
                }

            // The next card is turned up and names the suit to follow.
            CardGame.Sprite first = TakeTop();
            // The turned-up card waits for the last dealt card to land. With three seats k is 12,
            // so the wait is 0.30 + 0.96 + 0.2 = 1.46 s.
            Send(first, DiscardAt, Tilt(6f), true, 0.30f + k * 0.08f + 0.2f);
            first.Layer = 20;
            _discard.Add(first); Loose.Add(first);
            _suit = first.Card.Suit;

            _turn = (_dealer + 1) % n;
            To(Phase.Deal);
        }

        /// <summary>The top of the face-down stock; when it has run out, the discard pile is shuffled back
        /// in first. Null if there is nothing left at all.</summary>
        private CardGame.Sprite TakeTop()
        {
            if (_stock.Count == 0) Reshuffle();
            if (_stock.Count == 0) return null;                 // short of cards - the caller copes
            var s = _stock[^1]; _stock.RemoveAt(_stock.Count - 1); Loose.Remove(s); return s;
        }

        /// <summary>Everything on the discard pile under its top card back into the stock, shuffled.</summary>
        private void Reshuffle()
        {
            // With fewer than two cards the discard holds only its top card, so the stock stays
            // empty and TakeTop returns null.
            if (_discard.Count < 2) return;                     // nothing spare down there
            // The top card stays put because it is what the next card plays on; only the cards
            // under it are recycled.
            var top = _discard[^1]; _discard.RemoveAt(_discard.Count - 1);
            ShuffleSound();
            // Seeded from the deal's seed and the count of reshuffles, so every table shuffles alike.
            var rng = Drawn(_shuffleSeed * 31 + ++_reshuffles);
            // Each position i, from the end down, swaps with a random one in 0..i.
            for (int i = _discard.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (_discard[i], _discard[j]) = (_discard[j], _discard[i]);
            }
            for (int i = 0; i < _discard.Count; i++)
            {
                var s = _discard[i]; s.Lit = false;
                Send(s, StockAt + new Vector2(0f, -i * 0.25f), 0f, false, i * 0.02f);
                s.Layer = 1 + i / 8;
                _stock.Add(s);
            }
            _discard.Clear(); _discard.Add(top);
            Say(_turn, "Shuffle the pile.", 1.4f);
        }

        // ---- play ---------------------------------------------------------------

        protected override void Play(float dt, in GameInput input)
        {
            Lay(); Move(dt);
            if (Offering(dt)) return;
            _phaseT += dt;

            switch (_phase)
            {
                case Phase.Ante:
                    if (_phaseT > 0.3f) Ante();
                    break;
                case Phase.Deal:
                    if (_phaseT > 0.5f && Settled)
                    {
                        SortPlayers();
                        To(Phase.Turn);
                    }
                    break;
                case Phase.Turn: Turn(in input); break;
                case Phase.Suit: Naming(in input); break;

                case Phase.Over:
                    // Let the finish show and the pot be paid before asking about another round
                    if (_phaseT > 2.6f && !Paying) To(Phase.Again);
                    break;
                case Phase.Again:
                    // Deal again (the lead seat's call) or leave
                    if (Heard)
                    {
                        if (IsLocal(Lead)) Hints.Add((input.ConfirmKey ?? ConfirmKey, "Deal again"));
                        Hints.Add((Controls.BackCap, "Leave"));
                    }
                    // This is checked before the rematch, so a table where a seat can't pay the
                    // next ante finishes instead of dealing.
                    if (Short() >= 0) { Done = Finished = true; break; }    // someone can no longer cover the stake
                    if (input.Back) { Done = true; break; }
                    // Only the lead seat's machine raises the rematch. Decide below then clears
                    // the table once the answer is known.
                    if (IsLocal(Lead) && (input.Confirm || (Autopilot && _phaseT > 1.2f))) Act(Lead, DecisionKind.Again, 1);
                    if (Decide(Lead, DecisionKind.Again, () => 1, out _)) Clear();
                    break;
            }
        }

        /// <summary>By suit, then by rank.</summary>
        private void Sort(int seat) => Hands[seat].Sort((a, b) => a.Card.Suit == b.Card.Suit
            ? a.Card.Rank.CompareTo(b.Card.Rank) : a.Card.Suit.CompareTo(b.Card.Suit));
        private void SortPlayers()
        {
            for (int i = 0; i < Names.Length; i++) if (IsHuman(i)) Sort(i);
        }

        /// <summary>The seat on turn plays a card that fits, or draws - taking what the Sevens owe, or
        /// sitting out an Ace.</summary>
        private void Turn(in GameInput input)
        {
            if (IsLocal(_turn))
            {
                string take = _draw > 0 ? string.Format("Draw {0}", _draw)
                            : _skip ? "Sit out"
                            : "Draw";
                Hints.Add((Controls.SideCap, "Choose"));
                Hints.Add((input.ConfirmKey ?? ConfirmKey, "Play"));
                Hints.Add((input.AltKey ?? AltKey, take));

                if (Autopilot)
                {
                    // Autopilot waits half a second so its move can be followed.
                    if (_phaseT < 0.5f) return;
                    if (Choose(_turn) < 0) Act(_turn, DecisionKind.Card, -1);
                    else { int p = Pick(in input); if (p >= 0) Act(_turn, DecisionKind.Card, CodeAt(_turn, p)); }
                }
                else
                {
                    // Clicking the stock (within 20 px across and 30 up or down of its centre)
                    // draws, the same as the Alt key.
                    bool onPile = input.Click && Mathf.Abs(input.Mouse.x - StockAt.x) < 20f && Mathf.Abs(input.Mouse.y - StockAt.y) < 30f;
                    if (input.Alt || onPile) Act(_turn, DecisionKind.Card, -1);
                    else
                    {
                        int p = Pick(in input);
                        if (p >= 0) Act(_turn, DecisionKind.Card, CodeAt(_turn, p));
                    }
                }
            }
            else if (!IsHuman(_turn))
            {
                // AI seats take longer while a human is still in to watch: 0.8 s, against 0.45 s
                // when only AI seats remain.
                if (_phaseT < (AnyHumanIn() ? 0.8f : 0.45f)) return;
            }

            // Every seat's card is resolved here, whether it was acted locally, chosen by the AI
            // or sent over the network. A pick below zero means draw.
            if (!Decide(_turn, DecisionKind.Card, _aiCard, out int pick)) return;
            if (pick < 0) Take(_turn);
            else Lay(_turn, IndexOf(_turn, pick));
        }

        /// <summary>The AI's card: mostly a Red Seven when one can bring a player back; otherwise the fitting
        /// card of the suit it holds most of, an attack when the next player is down to few cards, the green
        /// Ober against a Seven only when nothing else answers, and an Ober only when nothing else fits.
        /// -1 to draw.</summary>
        private int Choose(int seat)
        {
            var hand = Hands[seat];

            // The red Seven, but not flat out every time.
            if (CanReturn && Rules.NextDouble() < 0.85)
                for (int i = 0; i < hand.Count; i++) if (RedSeven(hand[i].Card)) return i;

            int bestOber = -1, greenOber = -1, best = -1, bestScore = int.MinValue;
            // This is the next player still in, whose hand size decides whether to attack.
            int leftIn = Hands[NextIn(seat)].Count;           // the next player's cards left

            for (int i = 0; i < hand.Count; i++)
            {
                var c = hand[i].Card;
                if (!Fits(c) || CanReturn && RedSeven(c)) continue;
                if (_draw > 0 && GreenOber(c)) { greenOber = i; continue; }    // set on its own, when nothing else fits
                if (c.Rank == Rank.Ober && _draw == 0 && !_skip)
                {
                    bestOber = i; continue;                     // kept back for when nothing else fits
                }

                // A fitting card scores three for each card of its suit held, so with four Hearts
                // a Heart starts at 12.
                int score = Count(hand, c.Suit) * 3;
                // Sevens and Aces gain 12 when the next player is down to two cards or fewer, and
                // lose 4 otherwise, which saves attacks for a near finish.
                if (c.Rank == Rank.Seven || c.Rank == Rank.Two) score += leftIn <= 2 ? 12 : -4;
                if (_draw > 0 || _skip) score += 100;        // an answer to an attack
                // This adds 0 to 2, enough to break ties but never enough to beat a one-card lead
                // in suit count (3 points).
                score += Rules.Next(3);                         // and a touch of shuffle, on an evenly matched hand
                if (score > bestScore) { bestScore = score; best = i; }
            }

            // The order of preference is a normal fit, then the Green Ober against a Seven, then a
            // plain Ober. -1 when nothing fits means draw.
            return best >= 0 ? best : greenOber >= 0 ? greenOber : bestOber;
        }

        private static int Count(List<CardGame.Sprite> hand, Suit suit)
        {
            int n = 0; foreach (var s in hand) if (s.Card.Suit == suit) n++; return n;
        }

        /// <summary>Lays a card on the discard pile and carries out what it does: a Seven makes the next
        /// player draw two more, an Ace sits them out, an Ober names the suit, and a Red Seven brings back
        /// the player who just went out.</summary>
        private void Lay(int seat, int index)
        {
            var s = Hands[seat][index]; Hands[seat].RemoveAt(index); s.Raise = 0f;
            // A little off true, so the pile looks thrown
            Send(s, DiscardAt + new Vector2(Fx.Next(-2, 3), Fx.Next(-2, 3)), Tilt(9f), true);
            s.Layer = 20 + _discard.Count;
            _discard.Add(s); Loose.Add(s);

            var card = s.Card;
            _suit = card.Suit;

            // The Red Seven brings back whoever went out on the last play.
            if (CanReturn && RedSeven(card))
            {
                Return(seat);
                return;
            }

            // Any other card closes that chance.
            _justOut = -1;
            // This is read before the switch because the Green Ober case zeroes _draw, and the
            // naming below still needs to know that it stopped a Seven. A Green Ober laid with
            // nothing owed is an ordinary Ober.
            bool greenOber = GreenOber(card) && _draw > 0;

            switch (card.Rank)
            {
                case Rank.Seven:
                    _draw += 2;                                  // stacks: a Seven on a Seven makes four, and so on
                    Say(seat, _draw > 2 ? string.Format("And {0}!", _draw) : "Draw two!", 1.4f);
                    break;
                case Rank.Two:
                    _skip = true;
                    Say(seat, "Sit this one out.", 1.4f);
                    break;
                case Rank.Ober when greenOber:
                    _draw = 0;                                   // answers the Seven and stops it passing - names the suit too
                    Say(seat, "The green Ober!", 1.4f);
                    break;
            }
            if (Hands[seat].Count == 1 && !IsHuman(seat)) Say(seat, "Last card.", 1.2f);

            if (card.Rank == Rank.Ober)
            {
                // The Ober's layer names the suit; the green one's cry goes with the name.
                _suitBefore = greenOber ? "The green Ober!" : null;

                bool human = IsLocal(seat) && !Autopilot;
                // An autopilot seat names the suit it holds most of straight away.
                if (IsLocal(seat) && Autopilot) Act(seat, DecisionKind.Suit, (int)MostHeld(seat));

                // A human at this machine names it in the picker; otherwise the name comes from the AI or over the network.
                if (!human && Decide(seat, DecisionKind.Suit, _aiSuit, out int named))
                {
                    Name(seat, (Suit)named, _suitBefore);
                    return;
                }
                // The picker starts on the Ober's own suit.
                _suitPick = (int)_suit;
                To(Phase.Suit);
                return;
            }

            Pass();
        }

        /// <summary>Brings back the player who just went out, who takes any Sevens owed and two cards more.</summary>
        private void Return(int seat)
        {
            // The seat is kept here because _justOut is cleared before the cards reach them.
            int out_ = _justOut;
            _out.Remove(out_);
            _returned = true;                                   // once a round, even on a long round
            _justOut = -1;

            // The card they went out on is no longer marked.
            if (_wentOutOn.TryGetValue(out_, out var mark)) mark.Lit = false;
            _wentOutOn.Remove(out_);

            // Any Sevens owed fall on them, with two cards more, and the next player starts clean
            int drawn = _draw + 2;
            _draw = 0;
            for (int i = 0; i < drawn; i++)
            {
                var s = TakeTop();
                if (s == null) break;                           // the table is bare even after reshuffling - what there is
                s.Wait = i * 0.12f;
                Hands[out_].Add(s);
            }
            if (IsHuman(out_)) Sort(out_);

            Say(seat, IsLocal(out_) ? "Not so fast, friend!" : "Back you come, " + Names[out_] + "!", 2f);
            if (!IsHuman(out_)) Say(out_, Fx.Next(2) == 0 ? "Curse that Seven!" : "No!", 1.8f);
            Announce(IsLocal(out_) ? "You're back in" : Names[out_] + " is back in", PixelUI.BloodLight, 1.6f);
            // Play passes on from the seat that laid the Red Seven, so the returned player, now in
            // again, may well be next.
            Pass();
        }

        /// <summary>The suit a seat holds most of; a tie goes to the first.</summary>
        private Suit MostHeld(int seat)
        {
            var count = new int[4];
            foreach (var s in Hands[seat]) count[(int)s.Card.Suit]++;
            int best = 0;
            // The comparison is strictly greater, so a tie keeps the lower suit, and an empty hand
            // gives suit 0.
            for (int i = 1; i < 4; i++) if (count[i] > count[best]) best = i;
            return (Suit)best;
        }

        private void Name(int seat, Suit suit, string before = null)
        {
            _suit = suit;
            _suitShown = T;                        // restarts the sign's slide
            Say(seat, before != null ? Loc.T(before) + " " + Loc.T(suit.ToString()) + "!" : Loc.T(suit.ToString()) + "!", 1.6f);
            Pass();
        }

        /// <summary>Naming the suit after an Ober: a human here picks it with the keys or the mouse.</summary>
        private void Naming(in GameInput input)
        {
            bool human = IsLocal(_turn) && !Autopilot;

            if (human)
            {
                Hints.Add((Controls.SideCap, "Suit"));
                Hints.Add((input.ConfirmKey ?? ConfirmKey, "Name it"));
                // Adding 3 steps back one place mod 4, e.g. from 0 to 3.
                if (input.Left) _suitPick = (_suitPick + 3) % 4;
                if (input.Right) _suitPick = (_suitPick + 1) % 4;
                int under = SuitUnder(input.Mouse);
                // Only a moving mouse changes the pick, so a pointer resting on a badge does not
                // override the keys.
                if (under >= 0 && input.MouseMoved) _suitPick = under;
                if (input.Confirm || (input.Click && under >= 0)) Act(_turn, DecisionKind.Suit, _suitPick);
            }
            // When a human names the suit, the Green Ober's cry is dropped; AI and network names
            // keep it.
            if (Decide(_turn, DecisionKind.Suit, _aiSuit, out int named)) Name(_turn, (Suit)named, human ? null : _suitBefore);
        }

        // The four suit badges of the picker, left to right.
        private static Vector2Int SuitAt(int i) => new(154 + i * 24, 66);
        private static int SuitUnder(Vector2Int mouse)
        {
            for (int i = 0; i < 4; i++)
            {
                var at = SuitAt(i);
                // The badges sit 24 px apart from x 154. The hit box is 19 by 21 px around each
                // centre, about the size of the drawn badge.
                if (Mathf.Abs(mouse.x - at.x) < 10 && Mathf.Abs(mouse.y - at.y) < 11) return i;
            }
            return -1;
        }

        private void Take(int seat)
        {
            _justOut = -1;                                       // drawing closes the chance of a Red Seven

            if (_skip)
            {
                // An Ace is sat out by giving up the turn without drawing.
                _skip = false;
                Say(seat, IsHuman(seat) ? null : "I'll sit.", 1f);
                Pass();
                return;
            }

            // At least one card is drawn: a plain draw takes 1, and three stacked Sevens take 6.
            int drawn = Mathf.Max(1, _draw);
            _draw = 0;
            for (int i = 0; i < drawn; i++)
            {
                var s = TakeTop();
                if (s == null) break;                            // the table is bare even after reshuffling - what there is
                s.Wait = i * 0.12f;
                Hands[seat].Add(s);
            }
            if (IsHuman(seat)) Sort(seat);
            if (drawn > 1 && !IsHuman(seat)) Say(seat, Fx.Next(2) == 0 ? "Curse it." : "Ugh.", 1.2f);
            Pass();
        }

        private void Pass()
        {
            // The seat is captured before GoOut and NextIn, which both work from who just played.
            int played = _turn;
            // A seat that laid its last card goes out here, even on a Red Seven. _returned is set
            // by then, so that seat cannot be brought back.
            if (In(played) && Hands[played].Count == 0) GoOut(played);

            int left = InCount();
            // The round runs until one player is left in - unless a Red Seven could still
            // bring back the one who just went out.
            if (left == 0 || (left == 1 && !CanReturn))
            {
                EndRound();
                return;
            }
            _turn = NextIn(played);
            To(Phase.Turn);
        }

        /// <summary>Going out: the card it happened on is lit and raised on the pile, and the table is told.</summary>
        private void GoOut(int seat)
        {
            bool first = _out.Count == 0;
            _out.Add(seat);
            _justOut = seat;                        // a Red Seven may still bring them back
            var top = _discard[^1]; top.Lit = true; top.Raise = 5f;
            Glint(top);
            _wentOutOn[seat] = top;
            Say(seat, "Prší!", 2.4f);
            // Up where everyone sees it, not only at the speaker - going out is a table moment
            string label = IsLocal(seat) ? (first ? "Prsi! You're out first" : "You're out")
                        : Loc.F(first ? "Prsi! {0} is out first" : "{0} is out", Names[seat]);
            Announce(label, IsLocal(seat) ? GameArt.Gold : PixelUI.PaperLight, 1.8f);
        }

        private void EndRound()
        {
            // Everyone still in shows their hand, and the first one out takes the pot.
            int winner = _out.Count > 0 ? _out[0] : _turn;     // the one who goes out first takes the pot

            for (int i = 0; i < Names.Length; i++)
            {
                if (!In(i)) continue;
                Say(i, IsHuman(i) ? null : Fx.Next(2) == 0 ? "Again I'm last." : "Bah.", 1.8f);
                foreach (var s in Hands[i]) s.Face = true;           // shown face up
            }

            Announce(IsLocal(winner) ? "Prsi! You win the pot" : Names[winner] + " wins the pot",
                     IsLocal(winner) ? GameArt.Gold : PixelUI.PaperLight, 2.2f);

            // -1 is the pot side of Pay, as in the ante.
            Pay(-1, winner, Pot);
            To(Phase.Over);
        }

        private void Clear()
        {
            Loose.Clear();
            // All four hand slots are cleared, whatever the seat count.
            for (int i = 0; i < 4; i++) Hands[i].Clear();
            _dealer = Next(_dealer);
            To(Phase.Ante);
            RoundStarts();
        }

        // ---- persistence ----------------------------------------------------------

        protected override void WriteRound(BitWriter w)
        {
            base.WriteRound(w);
            // Seats go in 2 bits (0 to 3), which the four-seat cap in Seats keeps within.
            w.Bits((uint)_dealer, 2);
            w.Bits((uint)_turn, 2);
            w.VarU((uint)_draw);
            w.Bool(_skip);
            w.Bits((uint)_suit, 2);
            // 3 bits hold up to 7 entries, and there are at most four seats.
            w.Bits((uint)_out.Count, 3);
            foreach (int s in _out) w.Bits((uint)s, 2);
            // This is signed because -1 means no one can be brought back.
            w.VarS(_justOut);
            w.Bool(_returned);
        }
        protected override void ReadRound(ref BitReader r)
        {
            // Fields must be read in exactly the order WriteRound writes them.
            base.ReadRound(ref r);
            _dealer = SeatOf((int)r.Bits(2), false);
            _turn = SeatOf((int)r.Bits(2), false);
            uint d = r.VarU();
            // No message may owe more than the 32-card pack holds.
            if (d > 32) throw new WireException($"prsi round: {d} to draw");
            _draw = (int)d;
            _skip = r.Bool();
            _suit = (Suit)r.Bits(2);
            int k = (int)r.Bits(3);
            _out.Clear();
            for (int i = 0; i < k; i++) _out.Add(SeatOf((int)r.Bits(2), false));
            _justOut = SeatOf(r.VarS(), true);
            _returned = r.Bool();
            // Cards are not sent, so hands are emptied and the phase returns to Ante, which deals
            // afresh.
            Loose.Clear();
            for (int i = 0; i < 4; i++) Hands[i].Clear();
            To(Phase.Ante);
        }

        // ---- rendering ------------------------------------------------------------

        /// <summary>Where the stock and the discard pile lie on the table.</summary>
        private static readonly Vector2 StockAt = new(148f, 121f);
        private static readonly Vector2 DiscardAt = new(232f, 121f);

        protected override void Draw(PixelPaint p)
        {
            DrawOffer(p);                             // a received offer, over everything else on the green
            // The pile is empty until the first deal.
            if (_discard.Count > 0)
            {
                // The owed draw or sit-out shows beside the pile only while a card or suit is
                // being decided.
                string called = _phase == Phase.Turn || _phase == Phase.Suit ? _draw > 0 ? string.Format("Draw {0}", _draw) : _skip ? "Sit out" : null : null;
                if (called != null)
                    GameArt.Said(p, called, P.Caps, (int)DiscardAt.x + 25, (int)DiscardAt.y - 6, PixelUI.BloodLight);
                if (Top.Rank == Rank.Ober || _suit != Top.Suit)
                {
                    // The named suit slides in above the pile whenever it is not the top card's,
                    // or an Ober lies on top.
                    float rise = Mathf.Clamp01((T - _suitShown) / 0.25f);
                    int y = (int)DiscardAt.y - 46 - Mathf.RoundToInt((1f - Ease.Back(rise)) * 6f);
                    CardArt.Sign(p, _suit, (int)DiscardAt.x - 4, y);
                }
            }

            string turn = _phase == Phase.Turn ? IsLocal(_turn) ? "Your turn" : Names[_turn] + "'s turn" : null;
            if (turn != null)
            {
                int w = PixelText.Width(turn, P.Body);
                GameArt.Said(p, turn, P.Body, 190 - w / 2, 50, GameArt.GoldLight);
            }

            // Who is out, and what order it came in.
            for (int k = 0; k < _out.Count; k++)
            {
                int s = _out[k]; var at = SeatAt(s);
                string why = k == 0 ? "Out first" : k == 1 ? "Out second" : "Out third";
                int w = PixelText.Width(why, P.Body);
                GameArt.Said(p, why, P.Body, Mathf.RoundToInt(at.x) - w / 2, Mathf.RoundToInt(at.y) - 24,
                    k == 0 ? GameArt.GoldLight : PixelUI.PaperLight);
            }

            DrawCards(p);

            if (_phase == Phase.Suit && IsLocal(_turn))
                for (int i = 0; i < 4; i++)
                {
                    var at = SuitAt(i); bool picked = i == _suitPick;
                    int rise = picked ? 3 : 0;
                    p.Fill(at.x - 8, at.y - 9 - rise, 17, 19, picked ? GameArt.GoldLight : new Color32(0x24, 0x40, 0x2B, 0xFF));
                    p.Fill(at.x - 7, at.y - 8 - rise, 15, 17, new Color32(0xF4, 0xE8, 0xCC, 0xFF));
                    CardArt.Sign(p, (Suit)i, at.x - 4, at.y - 5 - rise);
                }
        }
    }
}
