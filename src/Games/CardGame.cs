using System;
using System.Collections.Generic;
using Net.Tables;
using Net.Wire;
using UI.Pixel;
using UnityEngine;

namespace Games
{
    /// <summary>
    /// A card game at a table. It brings its own pack, and a seat may offer another one
    /// instead, which the table takes or refuses.
    /// </summary>
    public abstract class CardGame : TableGame
    {
        // ────── Your hand ────────────────────────────────────────────────────────

        protected int Selected;                    // the card under the cursor
        protected Suit? Chosen;                    // while naming a suit

        private float _autoAt;                     // when the demo plays the next card
        private float _shake;                      // a card that will not be played, shaken

        private readonly CardDeck _theirs;         // the deal they brought in
        private readonly CardDeck _mine;           // the pack on offer, if any

        private readonly float _stubborn;          // how hard the table is to persuade
        private bool _accepted;                    // did they use the offered cards
        private bool _offerDecided;
        private readonly int _offerSeat;           // whose offer it was

        private readonly float? _persuasion;       // the offering seat's, when the table set it
        private readonly Func<int> _packTaken;

        private float _offerT = -1;                // time into the offer, or -1 when there is none

        protected bool MarksRead;                  // the backs of a marked pack can be read

        protected abstract bool Ours { get; }


        protected CardGame(string[] names, int seed, CardDeck pack = null, float stubborn = .3f,
                           TableSeating seating = null)
            : base(380, 252, names, seed, seating)
        {
            _theirs = pack ?? CardDeck.All[Rules.Next(CardDeck.All.Length - 1)];

            var setup = seating?.Setup;
            // An offer needs a seat and a pack index inside CardDeck.All. With no setup at all,
            // the player's own Gambler.Deck is offered from seat 0. With a setup and no valid
            // offer, nothing is offered.
            bool asked = setup != null && setup.OfferedBy >= 0
                       && setup.OfferedPack >= 0 && setup.OfferedPack < CardDeck.All.Length;
            _mine      = setup == null ? Gambler.Deck : asked ? CardDeck.All[setup.OfferedPack] : null;
            _offerSeat = asked ? setup.OfferedBy : 0;
            _persuasion = setup?.Persuasion;
            _stubborn  = stubborn;

            // Cached once so that Decide, which is called every frame while the answer is awaited,
            // is handed the same delegate and no new one is made from the method group each call.
            _packTaken = PackTaken;
            // The table's pack is shown until an offer is taken.
            CardArt.Pack = _theirs;

            // there is only an offer when the other pack differs from the table's
            if (_mine != null && _mine != _theirs) _offerT = 0;
        }


        /// <summary>
        /// A seat offers its own pack. Both packs are shown, the offer is made and answered,
        /// and the pack not taken leaves.
        ///
        /// True while this is still going, so the game waits on its own clock.
        /// </summary>
        protected bool Offering(float dt)
        {
            if (_offerT < 0) return false;

            float was = _offerT;
            _offerT += dt;

            // Crossing .30 between the old and new time makes this line fire exactly once,
            // whatever dt is.
            if (was < .30f && _offerT >= .30f) Say(_offerSeat, "Shall we play with my cards?", 1.8f);

            if (_offerT >= 1.9f && !_offerDecided)
            {
                if (!Decide(_offerSeat, DecisionKind.PackOffer, _packTaken, out int took))
                {
                    // Holding the clock at 1.9 keeps the fade in DrawOffer from starting. The .30
                    // line does not repeat, because `was` is already past it.
                    _offerT = 1.9f;                             // waiting on the other person
                    return true;
                }

                _offerDecided = true;
                _accepted     = took != 0;

                // a seat other than the one who asked answers
                int answered = (_offerSeat + 1 + Fx.Next(Names.Length - 1)) % Names.Length;
                if (_accepted)
                {
                    CardArt.Pack = _mine;
                    // Only the local player in the offering seat reads the backs of a marked pack.
                    MarksRead    = _mine.Marked && IsLocal(_offerSeat);
                    Say(answered, Fx.Next(2) == 0 ? "Your cards? Why not." : "Deal them, then.", 2f);
                }
                else Say(answered, Fx.Next(2) == 0 ? "We play with ours." : "I'll trust our own pack.", 2f);
            }

            // The offer ends 1.5 s after it is decided. That leaves room for the .8 s slide-out in
            // DrawOffer.
            if (_offerT < 3.4f) return true;

            _offerT = -1;
            return false;
        }


        /// <summary>
        /// Chance the table takes the pack is clamp01(persuasion − stubborn + .25), drawn from
        /// Rules; returned as 1 or 0 for Decide. With persuasion .5 and the default stubborn .3: .5
        /// − .3 + .25 = .45.
        /// </summary>
        private int PackTaken() => Rules.NextDouble() < Mathf.Clamp01((_persuasion ?? Gambler.Persuasion) - _stubborn + .25f) ? 1 : 0;


        // ── playing without a dealer (network) ─────────────────────────────────

        protected override void WriteRound(BitWriter w)
        {
            base.WriteRound(w);
            // ReadRound reads this Bool right after the base round, so the two must stay in the
            // same order.
            w.Bool(_accepted);
        }


        protected override void ReadRound(ref BitReader r)
        {
            base.ReadRound(ref r);

            // A peer's "accepted" counts only if this side also has an offered pack, so _mine is
            // never used here while null.
            _accepted     = r.Bool() && _mine != null;
            // A round read from the wire skips the whole offer: no lines are said, and DrawOffer
            // draws nothing.
            _offerDecided = true;
            _offerT       = -1;

            CardArt.Pack = _accepted ? _mine : _theirs;
            MarksRead    = _accepted && _mine.Marked && IsLocal(_offerSeat);
        }


        /// <summary>
        /// The two packs on offer, just above the pot — each back with a name under it, so
        /// you can tell which is which.
        /// </summary>
        protected void DrawOffer(PixelPaint p)
        {
            if (_offerT < 0) return;

            // Negative until the decision, so both packs show at full strength before it.
            float ago = _offerT - 1.9f;

            for (int side = 0; side < 2; side++)
            {
                bool mine = side == 1;
                CardDeck deck = mine ? _mine : _theirs;

                var x = new Vector2(190 + (mine ? 34 : -34), 118);
                float alpha = 1f;
                bool kept = ago >= 0 && mine == _accepted;

                if (ago >= 0 && !kept)
                {
                    float k = Mathf.Clamp01(ago / .8f);
                    // The refused pack slides 70 px away: the offered one down, the table's up. It
                    // fades over .8 s, and its label goes once alpha is at or under .5, after .4
                    // s.
                    x     += new Vector2(0, mine ? 70 : -70) * Ease.Smooth(k);
                    alpha  = 1 - k;
                }

                GameArt.Blit(p, CardArt.Back(deck), x.x, x.y,
                             mine ? 4 : -4, 1, kept ? 4 : 1, alpha);

                string label = !mine ? "Their pack" : IsLocal(_offerSeat) ? "Your pack" : Names[_offerSeat] + "'s pack";
                int   width = PixelText.Width(label, PixelArt.Body);

                if (alpha > .5f)
                    GameArt.Said(p, label, PixelArt.Body,
                                 Mathf.RoundToInt(x.x) - width / 2, Mathf.RoundToInt(x.y) + 34,
                                 kept ? GameArt.GoldLight : PixelUI.PaperLight);
            }
        }


        protected override Vector2 PotAt => new Vector2(190, 124);


        protected override void Under(PixelPaint p) => GameArt.Mat(p, MatRect);


        // ────── The table ──────────────────────────────────────────────────────


        /// <summary>
        /// Which place a seat sits in from where you are sitting. Four sit at compass
        /// points; a round of three or two leaves some places empty.
        ///
        /// Yours is always bottom.
        /// </summary>
        protected int Place(int seat)
        {
            int around = View(seat);
            return Names.Length switch
            {
                2 => around == 0 ? 0 : 2,                      // across from each other
                3 => around switch { 1 => 1, 0 => 0, _ => 3 }, // bottom, left, right
                _ => around,
            };
        }


        protected override Vector2 SeatAt(int seat) => Place(seat) switch
        {
            0 => new Vector2( 54, 238),                       // you
            1 => new Vector2( 30,  70),                       // the left
            2 => new Vector2(284,  30),                       // across
            _ => new Vector2(350, 206),                       // the right
        };


        protected override Vector2 BubbleAt(int seat, out bool tailDown)
        {
            switch (Place(seat))
            {
                case 2: tailDown = false; return new Vector2(190,  58);
                case 3: tailDown = true;  return new Vector2(308,  60);
                case 1: tailDown = true;  return new Vector2(100,  64);

                default: tailDown = true; return new Vector2(190, 166);
            }
        }


        protected Vector2 Played(int seat)
        {
            var c = new Vector2(190, 121);
            // Played cards land 40 px above or below, or 54 px left or right, of the middle.
            return c + (Place(seat) switch
            {
                0 => new Vector2( 0,  40), 1 => new Vector2(-54,   0),
                2 => new Vector2( 0, -40), _ => new Vector2( 54,   0),
            });
        }


        protected static readonly RectInt MatRect = new RectInt(60, 44, 260, 154);


        protected sealed class Sprite
        {
            public Card  Card;
            public Vector2 To;
            public float ToAngle;
            public bool  Face;                           // show the face, show the back
            public float Wait;
            public Spring X, Y, A;
            public float Flip;                           // eased toward Face
            public float Raise;                          // picked up a little
            public float Glint;                          // a flash when dealt
            public bool  Lit;                            // outlined in gold
            public int   Layer;                          // what is on top
            public bool   Going;                         // in the air, going somewhere
            public bool   Showed;                        // which side last made the flip sound
        }


        protected readonly List<Sprite>[] Hands = { new List<Sprite>(), new List<Sprite>(),
                                                    new List<Sprite>(), new List<Sprite>() };
        protected readonly List<Sprite>  Loose = new List<Sprite>();     // in the middle


        /// <summary>
        /// The springs start at `at` and Showed matches face, so a new card neither moves nor makes
        /// the flip sound.
        /// </summary>
        protected Sprite Make(Card card, Vector2 at, float angle = 0, bool face = false) => new Sprite
        {
            Card = card, To = at, ToAngle = angle, Face = face,
            X = new Spring(at.x), Y = new Spring(at.y), A = new Spring(angle),
            Flip = face ? 1 : 0, Showed = face,
        };


        protected static void Send(Sprite s, Vector2 to, float angle, bool face, float wait = 0)
        {
            s.To = to; s.ToAngle = angle; s.Face = face;
            // The longer delay wins, so a second Send never cuts short one already set.
            s.Wait = Mathf.Max(s.Wait, wait);
        }


        /// <summary>
        /// Where every card in a hand wants to be. The hands fan out around their own
        /// seat; only your own cards show their faces.
        /// </summary>
        protected void Lay()
        {
            for (int s = 0; s < Names.Length; s++)
            {
                var hand = Hands[s];
                int n    = hand.Count;

                for (int i = 0; i < n; i++)
                {
                    // k centres the fan. With 5 cards it runs −2..2, and with 4 cards −1.5..1.5.
                    float k = i - (n - 1) * .5f;
                    Sprite t = hand[i];

                    switch (Place(s))
                    {
                        case 0:                               // you, at the bottom
                        {
                            // closer together for a big hand
                            float step = Mathf.Min(32f, 200f / Mathf.Max(1, n));
                            // Each step from the middle drops 1.2 px, rounded, so your hand curves
                            // into an arc.
                            t.To     = new Vector2(190 + k * step, 220 + Mathf.Round(Mathf.Abs(k) * 1.2f));
                            t.ToAngle = 0;
                            t.Face    = IsLocal(s);
                            // the card under the cursor rises a little
                            t.Raise   = Mathf.MoveTowards(t.Raise, i == Selected && Ours ? 9 : 0, 2);
                            // Your cards layer from 10, over the other hands, which start at 2.
                            t.Layer   = 10 + i;
                            break;
                        }

                        case 1:                               // the left
                            t.To     = new Vector2(30,  126 + k * 10);
                            t.ToAngle = 90;
                            t.Face   = false;
                            t.Layer  = 2 + i;
                            break;

                        case 2:                               // across
                            t.To     = new Vector2(190 + k * 12, 18);
                            t.ToAngle = 180;
                            t.Face   = false;
                            t.Layer  = 2 + i;
                            break;

                        default:                              // 3 — the right
                            t.To     = new Vector2(350, 126 + k * 10);
                            t.ToAngle = -90;
                            t.Face   = false;
                            t.Layer  = 2 + i;
                            break;
                    }
                }
            }
        }


        protected virtual string Describe(Card card) => null;     // the line shown under your selected card


        // ────── Picking a card ────────────────────────────────────────────────


        /// <summary>
        /// Which card of yours this input plays, or -1. Arrows move the cursor, the mouse
        /// points at a card.
        ///
        /// When the game is played for you, the cursor walks to the card it picks, slowly
        /// enough to be watched.
        /// </summary>
        protected int Pick(in GameInput input)
        {
            if (LocalSeat < 0) return -1;
            var hand = Hands[LocalSeat];
            if (hand.Count == 0) return -1;

            // The hand may have shrunk since the last pick.
            Selected = Mathf.Clamp(Selected, 0, hand.Count - 1);

            if (Autopilot)
            {
                int want = AutoPick();
                // AutoPick runs even while waiting, so the target can change mid-walk.
                if (T < _autoAt) return -1;
                _autoAt = T + .16f;                              // to the right card, then pause
                // One card per .16 s, then the card is played, and .35 s passes before the next
                // walk. From 0 to 3, that is three steps .16 s apart and a play on the fourth
                // turn.
                if (Selected != want) { Selected += want > Selected ? 1 : -1; return -1; }
                _autoAt = T + .35f;
                return want;
            }

            // Adding Count before the modulo keeps 0 − 1 from going negative in C#, so the cursor
            // wraps to the last card.
            if (input.Left)  Selected = (Selected + hand.Count - 1) % hand.Count;
            if (input.Right) Selected = (Selected + 1) % hand.Count;

            int under = -1;
            // A negative x means no pointer. _mouseWas starts at (−1, −1).
            if (input.Mouse.x >= 0)                              // the topmost card under the mouse
            {
                // Searched from the last card down, because higher indices lie on top (Layer 10 +
                // i).
                for (int i = hand.Count - 1; i >= 0; i--)
                {
                    Sprite s = hand[i];
                    var at = new Vector2(s.X.X, s.Y.X - s.Raise);
                    // The box is 20 × 30 px each way around the card as drawn, raised by Raise.
                    if (Mathf.Abs(input.Mouse.x - at.x) <= 20 && Mathf.Abs(input.Mouse.y - at.y) <= 30)
                    {
                        under = i;
                        break;
                    }
                }

                if (under >= 0)
                {
                    // only when the mouse has moved, so a still pointer does not take the cursor
                    if (input.Mouse != _mouseWas || input.MouseMoved) Selected = under;
                }
                _mouseWas = input.Mouse;
            }

            // A click plays only the card already under the cursor. A moved mouse selects it in
            // this same call.
            bool play = input.Confirm || (input.Click && under == Selected && under >= 0);
            if (!play) return -1;

            if (!Allowed(Selected, out string why))
            {
                // The shake lasts .35 s, since Move takes it down at 1 per second.
                _shake = .35f; _shaken = Selected;
                if (why != null) Say(LocalSeat, why, 1.8f);
                return -1;
            }

            return Selected;
        }


        private Vector2Int _mouseWas = new Vector2Int(-1, -1);
        private int _shaken = -1;


        protected abstract bool Allowed(int index, out string why);
        protected abstract int AutoPick();


        public override bool UsesMouse => true;


        protected void Glint(Sprite s) => s.Glint = 1;


        protected float Tilt(float most = 7)
        {
            return (float)(Fx.NextDouble() * 2 - 1) * most;
        }


        // ── the table's sounds for the cards ──────────────────────────────────

        protected void ShuffleSound()
        {
            if (Heard) Audio.GameSounds.UI("World/Cards/Shuffle", .8f);
        }


        private void CardSound(string set, float volume)
        {
            if (Heard && !Audio.GameSounds.Silent) TableSounds.Card(set, volume);
        }

        /// <summary>
        /// −1 in, −1 out.
        /// </summary>
        protected int CodeAt(int seat, int index) => index >= 0 ? Hands[seat][index].Card.Code : -1;


        /// <summary>Where a card is in a hand, by which card it is — not by your cursor.</summary>
        protected int IndexOf(int seat, int code)
        {
            var hand = Hands[seat];
            for (int i = 0; i < hand.Count; i++)
                if (hand[i].Card.Code == code) return i;
            return -1;
        }


        // ── animation, shake ──────────────────────────────────────────────────


        private int CardCount => Loose.Count + Hands[0].Count + Hands[1].Count + Hands[2].Count + Hands[3].Count;


        private Sprite CardAt(int i)
        {
            // Flat index over Loose, then hands 0 to 3. CardCount, Settled and DrawCards all use
            // this order; past the end, the result is null.
            if (i < Loose.Count) return Loose[i];
            i -= Loose.Count;
            foreach (List<Sprite> hand in Hands)
            {
                if (i < hand.Count) return hand[i];
                i -= hand.Count;
            }
            return null;
        }


        protected void Move(float dt)
        {
            _shake = Mathf.MoveTowards(_shake, 0, dt);

            for (int zone = -1; zone < Hands.Length; zone++)
            {
                List<Sprite> set = zone < 0 ? Loose : Hands[zone];
                for (int i = 0; i < set.Count; i++) Move(set[i], dt);
            }
        }


        private void Move(Sprite s, float dt)
        {
            s.Glint = Mathf.MoveTowards(s.Glint, 0, dt * 1.5f);

            // A waiting card holds still, but its glint keeps fading.
            if (s.Wait > 0) { s.Wait -= dt; return; }

            // a card that sets off from afar makes the sound of dealing
            float far = (new Vector2(s.X.X, s.Y.X) - s.To).sqrMagnitude;
            // Sound starts beyond 20 px and clears under 2 px. This gap keeps a card easing into
            // place from dealing its sound twice.
            if (!s.Going && far > 20 * 20)      { s.Going = true;  CardSound("World/Cards/Deal", .8f); }
            else if (s.Going && far < 2 * 2)    s.Going = false;

            s.X.Step(s.To.x, 150, 17, dt);
            s.Y.Step(s.To.y, 150, 17, dt);
            s.A.Step(s.ToAngle, 150, 18, dt);
            // At 5 per second, a full flip takes 0.2 s.
            s.Flip = Mathf.MoveTowards(s.Flip, s.Face ? 1 : 0, dt * 5);

            if ((s.Flip > .5f) != s.Showed) { s.Showed = s.Flip > .5f; CardSound("World/Cards/Flip", .7f); }
        }


        /// <summary>Nothing in any hand or the middle is still moving.</summary>
        protected bool Settled
        {
            get
            {
                for (int i = CardCount - 1; i >= 0; i--)
                {
                    Sprite s = CardAt(i);
                    if (s.Wait > 0) return false;
                    // Settled means within √2 px of the target, a tighter mark than the 2 px that
                    // ends Going.
                    if ((new Vector2(s.X.X, s.Y.X) - s.To).sqrMagnitude > 2) return false;
                    if (Mathf.Abs(s.Flip - (s.Face ? 1 : 0)) > .01f) return false;
                }
                return true;
            }
        }


        private readonly List<Sprite> _order = new List<Sprite>();


        protected void DrawCards(PixelPaint p)
        {
            _order.Clear();
            for (int i = 0, c = CardCount; i < c; i++) _order.Add(CardAt(i));

            // higher layers on top, and one still on its way is on top of the ones it left
            _order.Sort((a, b) =>
            {
                // A card still more than 6 px from its place gets 100 added to its layer. It then
                // draws over every resting card, as long as resting layers stay under 100.
                bool ma = (new Vector2(a.X.X, a.Y.X) - a.To).magnitude > 6;
                bool mb = (new Vector2(b.X.X, b.Y.X) - b.To).magnitude > 6;
                int la  = a.Layer + (ma ? 100 : 0);
                int lb  = b.Layer + (mb ? 100 : 0);
                return la.CompareTo(lb);
            });

            foreach (Sprite s in _order)
            {
                // a card in flight is lifted a little by how far it still has to go
                float travel = (new Vector2(s.X.X, s.Y.X) - s.To).magnitude;
                // Lift grows 0.12 px per px still to travel and is capped at 14. At 50 px away it
                // is 6, and it is capped from about 117 px on.
                float lift   = Mathf.Min(14, travel * .12f) + s.Raise;
                // |cos(flip·π)| is 1 flat and 0 at flip .5. The art swaps face and back at .5,
                // while the card is edge-on. The Max(.05) below keeps a sliver visible.
                float thin   = Mathf.Abs(Mathf.Cos(s.Flip * Mathf.PI));   // edge‑on mid‑flip
                PixelPaint art = s.Flip > .5f ? CardArt.Of(s.Card, Chosen)
                               : (MarksRead ? CardArt.BackRead(s.Card) : CardArt.Back());

                // a card that was refused shakes
                float shaking = s.X.X;
                if (_shaken >= 0 && _shake > 0 && LocalSeat >= 0 && Hands[LocalSeat].IndexOf(s) == _shaken)
                {
                    // At most .35 × 8 = 2.8 px either side, dying away with _shake.
                    shaking += Mathf.Sin(T * 60) * _shake * 8;
                }

                GameArt.Blit(p, art, shaking, s.Y.X, s.A.X,
                             Mathf.Max(.05f, thin), lift, 1);

                if (s.Glint > 0 || s.Lit)
                {
                    // a dithered gold outline around the card
                    Outline(p, shaking, s.Y.X - lift, s.A.X, s.Lit ? 1 : s.Glint);
                }
            }

            if (Ours && Hands[LocalSeat].Count > 0 && Selected >= 0 && Selected < Hands[LocalSeat].Count)
            {
                string text = Describe(Hands[LocalSeat][Selected].Card);
                if (text != null)
                {
                    int width = PixelText.Width(text, PixelArt.Body);
                    GameArt.Said(p, text, PixelArt.Body, 190 - width / 2, 172, GameArt.GoldLight);
                }
            }
        }


        private static void Outline(PixelPaint p, float cx, float cy, float degrees, float strength)
        {
            float a = degrees * Mathf.Deg2Rad, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            float w = 21.5f, h = 31.5f;

            // About 101 steps along each edge of a 21.5 × 31.5 half-size card, turned by its
            // angle.
            for (float t = -1; t <= 1; t += .02f)
            {
                foreach (Vector2 corner in new[] { new Vector2(t * w, -h), new Vector2(t * w, h),
                                                   new Vector2(-w, t * h), new Vector2(w, t * h) })
                {
                    int x = Mathf.FloorToInt(cx + corner.x * cos - corner.y * sin);
                    int y = Mathf.FloorToInt(cy + corner.x * sin + corner.y * cos);
                    if (GameArt.Dither(x, y, strength)) p.Set(x, y, GameArt.GoldLight);
                }
            }
        }
    }
}
