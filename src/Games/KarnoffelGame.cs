/*
 * Runs one Karnoffel table as a per-frame state machine. Play advances a phase timer and, once
 * each phase's delay and card motion allow, moves through Ante (stake and deal), Choose (chosen
 * suit), Pickup, Turn, Trick and Over, then Again, which clears the table and returns to Ante.
 * Every move, whether a local pick, a remote decision or the AI fallback, resolves through Decide.
 * Legal and Allowed test cards with the same Karnoffel.CanPlay rule. _trick and _playedBy grow and
 * clear together and stay index-aligned, so a trick winner's index maps back to its seat.
 */
using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;
using Pix = UI.Pixel.PixelArt;

namespace Games
{
    /// <summary>
    /// Karnoffel at the table: four seats, two against two. Everyone pays the
    /// stake, five cards each with the first one face up, and one of the
    /// face-up cards names the chosen suit. The first side to three tricks
    /// takes the pot.
    /// </summary>
    public sealed class KarnoffelGame : CardGame
    {
        private enum Phase { Ante, Deal, Choose, Tell, Turn, Trick, Over, Again, Leave }

        /// <summary>
        /// True only in the Turn phase when the seat on turn is local. _trick and _playedBy are
        /// appended and cleared together, so their counts match between moves.
        /// </summary>
        protected override bool Ours => _phase == Phase.Turn && IsLocal(_turn) && _trick.Count == _playedBy.Count;

        /// <summary>
        /// Null until Choose has set a suit, because a card's title depends on the chosen suit.
        /// </summary>
        protected override string Describe(Card card) => Chosen == null ? null : Karnoffel.Title(card, Chosen.Value);

        protected override bool Allowed(int index, out string why)
        {
            // A card leads when the trick is empty. _trickNumber counts completed tricks, so 0
            // means the first trick of the hand. The refusal text matches the one rule CanPlay is
            // told about through these arguments.
            bool ok = Karnoffel.CanPlay(Hands[LocalSeat][index].Card, Chosen.GetValueOrDefault(), _trick.Count == 0, _trickNumber);
            why = ok ? null : "The Devil may not lead the first trick.";
            return ok;
        }

        protected override int AutoPick() => Choice(LocalSeat);
        /// <summary>
        /// The side's trick count uses seat parity: seats 0 and 2 form side 0, seats 1 and 3 form
        /// side 1.
        /// </summary>
        private int Choice(int seat) => Karnoffel.Choose(Cards(seat), TrickCards(), _playedBy, seat, Chosen.GetValueOrDefault(), _trickNumber, _tricks[seat % 2], Rules);

        /// <summary>
        /// Returns the first seat, in order 0 to 3, that can't pay the next stake, or -1 if every
        /// seat can.
        /// </summary>
        private int Short()
        {
            for (int party = 0; party < 4; party++)
            {
                // Without a setup, only human seats are checked. With a setup, all four seats are.
                if (!(IsHuman(party) || Setup != null))
                {
                    continue;
                }

                if (Coins[party] < Stake)
                {
                    return party;
                }
            }

            return -1;
        }

        protected override bool CanPlayOn => Short() < 0;

        /// <summary>
        /// Validates a decision before it is accepted. Decisions other than card plays go to the
        /// base class.
        /// </summary>
        protected override bool Legal(int seat, Net.Tables.DecisionKind kind, int value)
        {
            if (kind != Net.Tables.DecisionKind.Card)
            {
                return base.Legal(seat, kind, value);
            }

            // A card counts only from the seat on turn during the Turn phase. IndexOf must find
            // the value in that seat's hand, or index stays negative and the play is refused.
            int index = seat == _turn && _phase == Phase.Turn ? IndexOf(seat, value) : -1;
            return index >= 0 && Karnoffel.CanPlay(Hands[seat][index].Card, Chosen.GetValueOrDefault(), _trick.Count == 0, _trickNumber);
        }

        /// <summary>
        /// Copies the hand's cards in hand order, so the indexes line up with Hands[seat].
        /// </summary>
        private List<Card> Cards(int seat)
        {
            var list = new List<Card>();
            foreach (Sprite sprite in Hands[seat])
            {
                list.Add(sprite.Card);
            }

            return list;
        }

        private List<Card> TrickCards()
        {
            var list = new List<Card>();
            foreach (Sprite sprite in _trick)
            {
                list.Add(sprite.Card);
            }

            return list;
        }

        protected override void Play(float dt, in GameInput input)
        {
            // Sprites are laid out and moved every frame, even while an offer holds the phase
            // timer still.
            Lay();
            Move(dt);
            if (Offering(dt))
            {
                return;
            }

            // _phaseT counts seconds since the last To. Each case below waits on it, so these
            // thresholds set the table's pacing.
            _phaseT += dt;
            switch (_phase)
            {
                case Phase.Ante:
                    if (_phaseT > 0.3f)
                    {
                        Ante();
                    }

                    break;
                case Phase.Deal:
                    // Settled waits for the dealt cards to land before the suit is chosen.
                    if (_phaseT > 0.6f && Settled)
                    {
                        Choose();
                    }

                    break;
                case Phase.Choose:
                    if (_phaseT > 1.9f)
                    {
                        Pickup();
                    }

                    break;
                case Phase.Tell:
                    if (_phaseT > 1.4f && Settled)
                    {
                        To(Phase.Turn);
                    }

                    break;
                case Phase.Turn:
                    Turn(in input);
                    break;
                case Phase.Trick:
                    if (_phaseT > 1.1f)
                    {
                        Gather();
                    }

                    break;
                case Phase.Over:
                    if (_phaseT > 2.2f && !Paying)
                    {
                        To(Phase.Again);
                    }

                    break;
                case Phase.Again:
                    if (Heard)
                    {
                        if (IsLocal(Lead))
                        {
                            Hints.Add((input.ConfirmKey ?? ConfirmKey, "Deal again"));
                        }

                        Hints.Add((Core.Controls.BackCap, "Leave"));
                    }

                    // A seat short of the stake ends the whole game, marked Finished, rather than
                    // dealing again.
                    if (Short() >= 0)
                    {
                        Done = Finished = true;
                    }
                    else if (input.Back)
                    {
                        Done = true;
                    }
                    else
                    {
                        // Only the Lead seat can call for another deal. On autopilot it calls by
                        // itself after 1.2 seconds.
                        if (IsLocal(Lead) && (input.Confirm || (Autopilot && _phaseT > 1.2f)))
                        {
                            Act(Lead, Net.Tables.DecisionKind.Again, 1);
                        }

                        // Decide succeeds only once the Again decision is resolved. Clear then
                        // returns the table to Ante.
                        if (Decide(Lead, Net.Tables.DecisionKind.Again, () => 1, out int again))
                        {
                            Clear();
                        }
                    }

                    break;
            }

            // Back leaves only between hands, in Ante or after a result in Over. Again handles
            // Back itself above, and mid-deal or mid-trick Back does nothing.
            if (_phase != Phase.Again && input.Back && (_phase == Phase.Ante || _phase == Phase.Over))
            {
                Done = true;
            }
        }

        /// <summary>
        /// Each of the four seats pays this into the pot every hand, so a full pot is 12 before any
        /// change made by Pay.
        /// </summary>
        private const int Stake = 3;

        /// <summary>
        /// The four seat names: the local player first, the given names
        /// filling the other three.
        /// </summary>
        private static string[] Seats(string[] names)
        {
            // Seat 0 is always the local player. Up to three given names replace the defaults in
            // seats 1 to 3. Extra names are ignored, and a null array keeps all the defaults.
            string[] all = { "You", "Matej", "Bartos", "Ondrej" };
            for (int i = 0; names != null && i < names.Length && i < 3; i++)
            {
                all[i + 1] = names[i];
            }

            return all;
        }

        /// <summary>
        /// You and three others by name (a networked table takes its seats from the setup),
        /// dealt from pack, or the table's own when none is given.
        /// </summary>
        public KarnoffelGame(string[] names, int seed, CardDeck pack = null, float stubborn = .3f, Net.Tables.TableSeating seating = null)
            : base(seating?.Setup?.Names ?? Seats(names), seed, pack, stubborn, seating)
        {
            _trick = new List<Sprite>(4);
            _playedBy = new List<int>(4);
            _faceUp = new Sprite[4];
            _won = new[] { new List<Sprite>(), new List<Sprite>() };
            // The delegate is created once, so Turn doesn't allocate a new one each frame.
            _aiCard = AiCard;
            // The seat before you deals the first hand, so you lead its first trick.
            _dealer = 3;
            To(Phase.Ante);
        }

        /// <summary>
        /// A negative LocalSeat falls back to seat 0, so Partner, OurSide and the dialogue still
        /// pick seats when no seat is local.
        /// </summary>
        private int Here => Mathf.Max(0, LocalSeat);
        /// <summary>
        /// Partners sit opposite each other: seat 0 with 2, seat 1 with 3.
        /// </summary>
        private int Partner => (Here + 2) % 4;
        private int OurSide => Here % 2;

        private Phase _phase;
        private float _phaseT;
        private int _dealer;
        private int _leader;
        private int _turn;
        /// <summary>
        /// Counts completed tricks in this hand, from 0. It is read as "first trick" when 0.
        /// </summary>
        private int _trickNumber;
        private readonly int[] _tricks = new int[2];
        private readonly List<Sprite> _trick;
        /// <summary>
        /// Index-aligned with _trick: _playedBy[i] is the seat that played _trick[i].
        /// </summary>
        private readonly List<int> _playedBy;

        private readonly Sprite[] _faceUp;
        private readonly List<Sprite>[] _won;
        private List<Card> _pack;
        private Sprite _chooser;
        private readonly System.Func<int> _aiCard;

        /// <summary>
        /// View maps a seat to its screen position relative to the local player. The deck sits
        /// beside the dealer's position.
        /// </summary>
        private Vector2 DeckAt(int dealer) => View(dealer) switch { 0 => new Vector2(270f, 162f), 1 => new Vector2(96f, 76f), 2 => new Vector2(128f, 76f), _ => new Vector2(284f, 76f) };

        private Vector2 FaceUpAt(int seat) => View(seat) switch { 0 => new Vector2(190f, 158f), 1 => new Vector2(88f, 121f), 2 => new Vector2(190f, 78f), _ => new Vector2(292f, 121f) };
        private Vector2 WonAt(int side) => side == OurSide ? new Vector2(104f, 168f) : new Vector2(276f, 74f);

        /// <summary>
        /// Every phase change restarts the timer, so each phase's delay counts from its own start.
        /// </summary>
        private void To(Phase phase)
        {
            _phase = phase;
            _phaseT = 0f;
        }

        private void Ante()
        {
            // Nothing happens until the dealer's shuffle draw is decided, which keeps every
            // table's shuffle the same. The method is retried each frame until then.
            if (!Decide(_dealer, Net.Tables.DecisionKind.Shuffle, SeedDraw, out int draw))
            {
                return;
            }

            for (int player = 0; player < 4; player++)
            {
                // Each seat pays into the -1 party, the pot that Gather later pays the winning
                // side from.
                Pay(player, -1, Stake);
            }

            _pack = Karnoffel.Pack();
            Karnoffel.Shuffle(_pack, Drawn(draw));
            ShuffleSound();
            Chosen = null;
            _tricks[0] = _tricks[1] = 0;
            _trickNumber = 0;
            Vector2 deck = DeckAt(_dealer);
            int next = 0;
            // Five rounds of four cards, starting left of the dealer and ending with the dealer.
            // next runs from 0 to 19, so 20 cards leave the pack. With _dealer 3, each round goes
            // to seats 0, 1, 2, 3.
            for (int read = 0; read < 5; read++)
            {
                for (int offset = 1; offset <= 4; offset++)
                {
                    int player = (_dealer + offset) % 4;
                    // Each card starts 0.15 lower than the one before, so the deck looks stacked.
                    var sprite = Make(_pack[next], deck + new Vector2(0f, -next * 0.15f), 0f, false);
                    sprite.Layer = 1;
                    // The first round lands face up in front of each seat and stays Loose, outside
                    // the hands, until Pickup.
                    if (read == 0)
                    {
                        int view = View(player);
                        // Seats shown at the sides get their card turned 90 degrees.
                        float tilt = view == 1 ? 90f : view == 3 ? -90f : 0f;
                        Send(sprite, FaceUpAt(player), tilt + Tilt(5f), true, 0.4f + next * 0.09f);
                        _faceUp[player] = sprite;
                        Loose.Add(sprite);
                    }
                    else
                    {
                        // The delay grows by 0.09 s per card, so cards fly one after another. The
                        // last card, next 19, waits 0.4 + 19 × 0.09 = 2.11 s.
                        sprite.Wait = 0.4f + next * 0.09f;
                        Hands[player].Add(sprite);
                    }

                    next++;
                }
            }

            Say(_dealer, IsHuman(_dealer) ? null : "Cards, then.", 2.6f);
            To(Phase.Deal);
        }

        private void Choose()
        {
            // The face-up cards are listed in dealing order from the dealer's left. Chooser
            // returns an index into that order, and players maps it back to a seat.
            var faceUps = new List<Card>();
            var players = new int[4];
            for (int offset = 0; offset < 4; offset++)
            {
                players[offset] = (_dealer + 1 + offset) % 4;
                faceUps.Add(_faceUp[players[offset]].Card);
            }

            int chooser = players[Karnoffel.Chooser(faceUps)];
            _chooser = _faceUp[chooser];
            Chosen = _chooser.Card.Suit;
            _chooser.Lit = true;
            Glint(_chooser);
            Announce($"{Chosen} chosen", GameArt.GoldLight, 1.6f);
            To(Phase.Choose);
        }

        private void Pickup()
        {
            for (int offset = 0; offset < 4; offset++)
            {
                // Here the loop index is the seat. Each face-up card goes back into its owner's
                // hand at the front.
                var bottom = _faceUp[offset];
                bottom.Lit = false;
                Loose.Remove(bottom);
                Hands[offset].Insert(0, bottom);
            }

            for (int seat = 0; seat < 4; seat++)
            {
                // Only human hands are sorted, for display.
                if (IsHuman(seat))
                {
                    Sort(seat);
                }
            }

            // The partner tells something about their hand under the new suit. One opponent,
            // picked at random, answers with filler.
            Say(Partner, Karnoffel.Tell(Cards(Partner), Chosen.Value), 3f);
            Say(Fx.Next(2) == 0 ? (Here + 1) % 4 : (Here + 3) % 4, Fx.Next(2) == 0 ? "Hm." : "We'll see.", 1.6f);
            // The seat left of the dealer leads the first trick.
            _leader = (_dealer + 1) % 4;
            _turn = _leader;
            To(Phase.Tell);
        }

        /// <summary>
        /// By strength under the chosen suit, the suit breaking ties.
        /// </summary>
        private void Sort(int seat)
        {
            Suit chosen = Chosen.GetValueOrDefault();
            Hands[seat].Sort((a, b) =>
            {
                int x = Karnoffel.Strength(a.Card, chosen, false);
                int y = Karnoffel.Strength(b.Card, chosen, false);
                // Ascending by Strength. Cards of equal strength are ordered by suit, so the order
                // is stable.
                return x == y ? a.Card.Suit.CompareTo(b.Card.Suit) : x.CompareTo(y);
            });
        }

        private void Turn(in GameInput input)
        {
            // A local pick only submits a decision. The card is played below, once Decide returns
            // it.
            if (IsLocal(_turn))
            {
                int index = Pick(in input);
                if (index >= 0)
                {
                    Act(_turn, Net.Tables.DecisionKind.Card, CodeAt(_turn, index));
                }
            }
            else if (!IsHuman(_turn) && _phaseT < 0.75f)
            {
                return;
            }

            // Returns false until the seat's card is decided. For seats without a decision of
            // their own, _aiCard supplies one. The decided value is a card code that IndexOf finds
            // in the hand.
            if (!Decide(_turn, Net.Tables.DecisionKind.Card, _aiCard, out int value))
            {
                return;
            }

            int at = IndexOf(_turn, value);
            Sprite card = Hands[_turn][at];
            Hands[_turn].RemoveAt(at);
            Send(card, Played(_turn), Tilt(7f), true, 0f);
            card.Raise = 0f;
            // Layer rises with each card in the trick, so later cards draw over earlier ones.
            card.Layer = 5 + _trick.Count;
            Loose.Add(card);
            _trick.Add(card);
            _playedBy.Add(_turn);
            if (_trick.Count == 1 && Karnoffel.PowerOf(card.Card, Chosen.Value, true) == Karnoffel.Power.Devil)
            {
                Say(_turn, IsHuman(_turn) ? null : "The Devil leads!", 2.6f);
            }

            if (_trick.Count == 4)
            {
                // Winner returns an index into the trick, which is also an index into _playedBy.
                int winner = Karnoffel.Winner(TrickCards(), Chosen.Value);
                _trick[winner].Lit = true;
                Glint(_trick[winner]);
                To(Phase.Trick);
            }
            else
            {
                _turn = Next(_turn);
                // Resetting the timer starts the next seat's 0.75 s AI wait from this card.
                _phaseT = 0f;
            }
        }

        private void Gather()
        {
            // The trick is unchanged since Turn, so this finds the same winner that Turn
            // highlighted.
            int winner = Karnoffel.Winner(TrickCards(), Chosen.Value);
            int party = _playedBy[winner];
            // Seat parity gives the side: seats 0 and 2 are side 0.
            int side = party % 2;
            _tricks[side]++;
            foreach (Sprite card in _trick)
            {
                card.Lit = false;
                // Each card in the side's pile sits 0.4 right and 0.4 up from the last, and lands
                // a little later, 0.02 s times the pile size.
                var place = WonAt(side) + new Vector2(_won[side].Count * 0.4f, -_won[side].Count * 0.4f);
                Send(card, place, Tilt(4f), false, 0.02f * _won[side].Count);
                card.Layer = 3;
                _won[side].Add(card);
            }

            if (!IsHuman(party) && Fx.Next(3) == 0)
            {
                Say(party, side == OurSide ? "Ours!" : "That one's ours.", 1.5f);
            }

            _trick.Clear();
            _playedBy.Clear();
            // The seat that led the first trick deals the next hand, so the seat to its left leads
            // that hand's first trick.
            if (_trickNumber == 0)
            {
                _dealer = _leader;
            }

            _trickNumber++;
            // Five tricks between two sides means one side reaches three by the fifth trick at the
            // latest.
            if (_tricks[side] >= 3)
            {
                bool ours = side == OurSide;
                Announce(LocalSeat < 0 ? $"{Names[side]} & {Names[side + 2]} take it" : ours ? "Your side takes it!" : "They take the deal", ours || LocalSeat < 0 ? GameArt.Gold : PixelUI.BloodLight, 2f);
                // The pot is split between the two partners, seat side and seat side + 2. A pot of
                // 12 pays 6 and 6. A pot of 13 pays 6 to the first partner and 7 to the second.
                int share = Pot / 2, rest = Pot - share;
                Pay(-1, side, share);
                Pay(-1, side + 2, rest);
                Say(ours ? Partner : (Here + 1) % 4, ours ? "Well played!" : "Better luck, friends.", 2f);
                To(Phase.Over);
            }
            else
            {
                // The trick's winner leads the next trick.
                _leader = _turn = party;
                To(Phase.Turn);
            }
        }

        private void Clear()
        {
            Gathered();
            RoundStarts();
        }

        /// <summary>
        /// Drops every sprite from the table and the hands and returns to Ante, where a new pack is
        /// dealt.
        /// </summary>
        private void Gathered()
        {
            Loose.Clear();
            _won[0].Clear();
            _won[1].Clear();
            for (int seat = 0; seat < 4; seat++)
            {
                Hands[seat].Clear();
            }

            To(Phase.Ante);
        }

        protected override void WriteRound(Net.Wire.BitWriter w)
        {
            base.WriteRound(w);
            // Seats are 0 to 3, so two bits each are enough. ReadRound must read these fields in
            // exactly this order.
            w.Bits((uint)_dealer, 2);
            w.Bits((uint)_leader, 2);
            w.Bits((uint)_turn, 2);
            w.VarU((uint)_trickNumber);
            w.VarU((uint)_tricks[0]);
            w.VarU((uint)_tricks[1]);
            // Written signed so -1 can stand for no chosen suit yet.
            w.VarS(Chosen == null ? -1 : (int)Chosen.Value);
        }

        protected override void ReadRound(ref Net.Wire.BitReader r)
        {
            base.ReadRound(ref r);
            _dealer = (int)r.Bits(2);
            _leader = (int)r.Bits(2);
            _turn = (int)r.Bits(2);
            _trickNumber = Small(r.VarU());
            _tricks[0] = Small(r.VarU());
            _tricks[1] = Small(r.VarU());
            int chosen = r.VarS();
            // Accepts only -1 or a suit from 0 to 3. Any other value throws, which rejects the
            // round.
            Chosen = chosen is -1 ? null : chosen is >= 0 and <= 3 ? (Suit)chosen : throw new Net.Wire.WireException($"karnoffel round: suit {chosen}");
            // A received round restarts the table at Ante with no cards laid out. Only the
            // counters and the suit carry over.
            Gathered();
        }

        /// <summary>
        /// Trick counters are rejected above 8, so a bad message can't hold huge counts.
        /// </summary>
        private static int Small(uint v) => v <= 8 ? (int)v : throw new Net.Wire.WireException($"karnoffel round: {v} tricks");

        protected override void Draw(PixelPaint p)
        {
            DrawOffer(p);
            if (Chosen is { } suit)
            {
                GameArt.Slate(p, TableW - 48, 6, "Chosen", "    ");
                CardArt.Sign(p, suit, TableW - 48 + 15, 21);
            }

            // With no local seat, the tallies show seats 0 and 2 against 1 and 3.
            string ours = LocalSeat >= 0 ? $"You & {Names[Partner]}" : $"{Names[0]} & {Names[2]}";
            Tally(p, ours, _tricks[OurSide], TableW - 4, 44);
            Tally(p, $"{Names[(Here + 1) % 4]} & {Names[(Here + 3) % 4]}", _tricks[1 - OurSide], TableW - 4, 58);
            if (_phase == Phase.Turn && _trick.Count < 4)
            {
                // The prompt shows for the local player's turn, leading or following, and when
                // another seat leads. It doesn't show when another seat follows.
                string why = IsLocal(_turn) ? "Your lead" : _trick.Count == 0 ? $"{Names[_turn]} leads" : null;
                if (IsLocal(_turn) && _trick.Count > 0)
                {
                    why = "Your card";
                }

                if (why != null)
                {
                    int width = PixelText.Width(why, Pix.Body);
                    GameArt.Said(p, why, Pix.Body, 190 - width / 2, 50, GameArt.GoldLight);
                }
            }

            DrawCards(p);
        }

        private static void Tally(PixelPaint p, string who, int count, int right, int y)
        {
            // The marks reserve at least three 4-pixel slots, so the name stays in place for
            // counts 0 to 3. With right 100, 2 tricks put the marks at x 88 and 92.
            int width = Mathf.Max(3, count) * 4;
            int left = right - width - 6 - PixelText.Width(who, Pix.Body);
            GameArt.Said(p, who, Pix.Body, left, y, PixelUI.PaperLight);
            int start = right - width;
            for (int i = 0; i < count; i++)
            {
                // Each tally mark is two vertical lines one pixel apart, the second one pixel
                // shorter and one pixel lower.
                p.VLine(start + i * 4, y + 1, 8, GameArt.Chalk);
                p.VLine(start + i * 4 + 1, y + 2, 7, GameArt.Chalk);
            }
        }

        /// <summary>
        /// Turns the AI's choice, an index into the hand, into the card code that Decide and
        /// IndexOf use.
        /// </summary>
        private int AiCard() => CodeAt(_turn, Choice(_turn));
    }
}
