/*
 * Keeps a mud level for one character and paints dirt, rust and washing onto the sprite sheets
 * held by its Marks component. Steps reported by the legs and rolls reported by the body put
 * specks near the feet or all over. Falls are checked every frame in Update. Every couple of
 * seconds the same Update refreshes the worn armour, lets rain clean the sheets and lower Level,
 * and rusts soaked steel. Speck counts pass through Some, which scales them by the NPC or player
 * share, and Speck or Anywhere place each speck through Daub on rows the seams report as drawn.
 */
using System.Collections.Generic;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    // Mud up the legs, dirt up everything else, rust on wet steel - and rain to take it off again.
    public class Grime : MonoBehaviour
    {
        /// <summary>
        /// Turned into pixels through _marks.PixelsPerUnit; a step's reach is this times Level, but
        /// never less than a fifth of it, and rain splashes reach 1.7 times it whatever the Level.
        /// </summary>
        [Tooltip("How high above the ground the mud climbs at most, in world units - over the boots and up the legs.")]
        [Min(0.05f)]
        public float climb = 0.5f;

        /// <summary>
        /// Divides the per-step gain in OnStep, so halving it doubles how fast the legs cake.
        /// </summary>
        [Tooltip("Steps through deep mud to be caked to the full height.")]
        [Min(1)]
        public float stepsToCake = 160;

        /// <summary>
        /// Some uses playerAmount instead when the Character is a PlayerMovement.
        /// </summary>
        [Tooltip("Share of the mud that sticks, on NPCs.")]
        [Range(0, 1)]
        public float amount = 0.3f;

        [Tooltip("Share of the mud that sticks, on the player - less, it is looked at all the time.")]
        [Range(0, 1)]
        public float playerAmount = 0.15f;

        // How muddy the legs are, 0 clean to 1 caked.
        public float Level { get; private set; }

        /// <summary>
        /// Weather takes wash * 2 / rainWash off Level per tick, so full rain brings a Level of 1
        /// down to 0 in 75 ticks, about 150 seconds; no washing happens while standing in muck.
        /// </summary>
        [Tooltip("Seconds of full rain to wash clean - as clean as it gets, a stain always left.")]
        [Min(1)]
        public float rainWash = 150;

        /// <summary>
        /// Chance of a spot per tick is soaked * 2 / rustEvery * (1 + (1 - Condition) * 2): fully
        /// soaked at Condition 1 that is 1 in 3, and at Condition 0 every tick.
        /// </summary>
        [Tooltip("Seconds soaked through for a worn piece of steel to take one more spot of rust.")]
        [Min(0.5f)]
        public float rustEvery = 6;
        /// <summary>
        /// Refilled by Look with active pieces only; entries can be destroyed or disabled before
        /// the next refill, so Corrode checks each one.
        /// </summary>
        readonly List<ArmorPiece> _armour = new List<ArmorPiece>();

        const float WeatherEvery = 2;
        /// <summary>
        /// Rows counted as boots: Speck puts specks below this height on the Foot frame half the
        /// time, and Wade rinses FootRows - 1 rows at the bottom of the body.
        /// </summary>
        const int FootRows = 7;

        // Never quite off - a stain stays after the wash.
        const byte LeftAfterWash = 35;

        Character _body;
        ProceduralLegs _legs;
        Wetness _wetness;
        Marks _marks;

        void Awake()
        {
            _body = GetComponent<Character>();
            _wetness = GetComponent<Wetness>();
            _marks = GetComponent<Marks>();
        }

        void Start()
        {
            // Searches inactive children too, so legs that are switched off at Start still get
            // hooked up; OnDestroy unhooks the same references.
            _legs = GetComponentInChildren<ProceduralLegs>(true);
            if (_legs != null) _legs.Landed += OnStep;
            if (_body != null) _body.RollEnded += OnRolled;
        }

        void OnDestroy()
        {
            if (_legs != null) _legs.Landed -= OnStep;
            if (_body != null) _body.RollEnded -= OnRolled;
        }

        float _nextLook;

        void Update()
        {
            // Runs every frame so going down or dying is caught on the frame it happens; the rest
            // is throttled below.
            Falls();

            if (Time.time < _nextWeather) return;
            _nextWeather = Time.time + WeatherEvery + Random.value * 0.2f; // staggered
            Look();
            Weather();
            Corrode();
        }

        /// <summary>
        /// Starts at 0, so the first Update runs a weather tick at once.
        /// </summary>
        float _nextWeather;

        // How much rain falls on them, 0..1 - none under cover.
        float Raining()
        {
            var w = World.WeatherSystem.Instance;
            if (w == null) return 0;
            var rain = w.Rain;
            // Cover is only tested while it rains.
            if (rain > 0 && Audio.InteriorZone.Covers(transform.position)) return 0;
            return rain;
        }

        // What they are standing in, and how much of it is mud.
        Muck Underfoot()
        {
            // No footing gives a null ground, read below as 0.35 surface with no mud.
            var f = _body != null ? _body.Footing : null;
            var ground = f != null ? f.Ground : null;
            var mud = f != null ? f.Mud : 0;

            // Ground kinds not listed, water among them, count as no dirt.
            var surface = ground switch
            {
                GroundMaterial.Mud => 1f,
                GroundMaterial.Dirt => 0.5f,
                GroundMaterial.Grass => 0.2f,
                GroundMaterial.Gravel => 0.15f,
                null => 0.35f,
                _ => 0f
            };

            // Mud depth wins over the surface share: dirt with no mud gives 0.15, no footing
            // 0.105, bare mud ground 0.3; only mud over 0.15 counts as wet.
            var muck = new Muck { amount = Mathf.Max(mud, surface * 0.3f), wet = mud > 0.15f };
            if (mud > 0.6f)
            {
                muck.value = 245; muck.wetness = 255;
            }
            else if (muck.wet)
            {
                muck.value = 215; muck.wetness = 190;
            }
            else
                muck.value = (byte)Random.Range(100, 170);

            return muck;
        }

        struct Muck
        {
            public float amount;
            public bool wet;
            public byte value, wetness;
        }

        // Wading rinses the boots and the bottom rows of the legs.
        void Wade()
        {
            // Wade is only called from OnStep after _marks has been checked.
            var seams = _marks.Seams;
            if (seams == null) return;

            foreach (var sheet in _marks.Sheets)
            foreach (var dir in SheetLayout.Facings)
            {
                sheet.Rinse(SheetLayout.Frame(SheetLayout.Region.Foot, dir), 0.3f, LeftAfterWash);

                var body = SheetLayout.Frame(SheetLayout.Region.Body, dir);
                // The rinse rectangle starts at the body's lowest drawn row for that facing and
                // goes up FootRows - 1 rows.
                var bottom = body.y + seams.Bottom(SheetLayout.Region.Body, dir);
                sheet.Rinse(new RectInt(body.x, bottom, body.width, FootRows - 1), 0.3f, LeftAfterWash);
            }
        }
        #region Steps

        // A step: the loose clutter underfoot is scattered, and the mud underneath goes onto the
        // boots and up the legs - further when running or in the rain.
        void OnStep(bool left, float strength)
        {
            if (_body == null || _marks == null) return;

            // Clutter is scattered even when wading.
            Environment.GroundClutter.Step(transform.position, strength);

            // Wading only rinses the boots
            if (_body.Footing != null && _body.Footing.Ground == GroundMaterial.Water)
            {
                // Each step through water takes 0.03 off Level, not below 0.
                Level = Mathf.Max(0, Level - 0.03f);
                Wade();
                return;
            }

            var dirt = Underfoot();
            if (dirt.amount <= 0.01f) return;

            var running = _body.IsSprinting;
            var rain = Raining();

            // Example: full strength while sprinting in full rain gives 1 * 1.6 * 3 = 4.8.
            var foot = Mathf.Clamp01(strength) * (running ? 1.6f : 1) * (1 + rain * 2);

            // On dry ground the level only grows up to 0.35, and only wet mud takes it to 1.
            // With stepsToCake 160, full-strength walking in deep mud gains 1/160 per step.
            Level = Mathf.Max(Level, Mathf.Min(dirt.wet ? 1 : 0.35f, Level + dirt.amount * foot / stepsToCake));

            var reach = climb * _marks.PixelsPerUnit * Mathf.Max(Level, 0.2f);
            // Deep mud at full strength, walking dry: about 6 * 0.9 = 5.4, times 0.3 on an NPC is
            // 1.62, so one speck, or two 62% of the time.
            var footCount = Some(Mathf.Lerp(1f, 6f, dirt.amount) * foot * Random.Range(0.6f, 1.2f));
            var worn = _marks.Worn();
            // Size 1 specks come only from wet mud deeper than 0.6, three times in ten.
            for (var i = 0; i < footCount; i++) Speck(worn, reach, dirt.wet && dirt.amount > 0.6f && Random.value < 0.3f ? 1 : 0, dirt);

            if (dirt.wet && (running || rain > 0.3f))
            {
                // Running multiplies by 1 + rain; otherwise the rain alone decides, so a walk in
                // light rain gives few splashes.
                var splash = Some(Random.Range(1f, 4f) * dirt.amount * (running ? 1 + rain : rain));
                for (var i = 0; i < splash; i++) Speck(worn, climb * _marks.PixelsPerUnit * 1.7f, 0, dirt);
            }
        }
        #endregion
        #region Falling - and laying there

        // A roll through the muck splashes where it ends and spreads dirt all over the body.
        void OnRolled()
        {
            Environment.GroundClutter.Sweep(transform.position, 0.3f, 1f);

            var footing = _body != null ? _body.Footing : null;
            // Splash effects need either mud over 0.15 or standing water over 0.1 at the spot.
            if (footing != null && (footing.Mud > 0.15f || Environment.GroundState.WaterAt(transform.position) > 0.1f))
            {
                for (var i = 0; i < 4; i++)
                    ImpactEffects.Step((Vector2)transform.position + Random.insideUnitCircle * 0.25f,
                        footing.Ground, 1f, footing.Mud, World.GroundWet.Level);
            }

            var dirt = Underfoot();
            if (dirt.amount <= 0.05f || _marks == null) return;

            // Like a step, the dry cap is 0.35 and Level never drops, but a roll adds a fixed
            // fifth of the dirt amount.
            Level = Mathf.Max(Level, Mathf.Min(dirt.wet ? 1 : 0.35f, Level + dirt.amount * 0.2f));

            var count = Some(Mathf.Lerp(8, 40, dirt.amount));
            var worn = _marks.Worn();
            // Wet dirt gives size 1 specks four times in ten.
            for (var i = 0; i < count; i++) Anywhere(worn, dirt.wet && Random.value < 0.4f ? 1 : 0, dirt);
        }

        // Going down or dying is a full fall; lying there keeps wallowing in it now and then.
        void Falls()
        {
            if (_body == null) return;

            _fallOver ??= GetComponent<FallOver>();
            // The flag makes the Crawl lookup run once, even when there is none.
            if (!_crawlLooked)
            {
                _crawl = GetComponent<Crawl>();
                _crawlLooked = true;
            }

            var dead = _body.Health != null && _body.Health.IsDead;
            var down = (_fallOver != null && _fallOver.IsDown) || (_crawl != null && _crawl.IsDown);

            // Only transitions count: going down, or dying even while already down, is one full
            // fall; staying down alive adds a 0.15 wallow every half second.
            if ((down && !_wasDown) || (dead && !_wasDead))
                Fell(1);
            else if (down && !dead && Time.time >= _nextWallow)
            {
                _nextWallow = Time.time + 0.5f;
                Fell(0.15f);
            }

            _wasDown = down;
            _wasDead = dead;
        }

        // A tumble in the muck: dirt all over, and a full fall splashes where it lands.
        public void Fell(float amount)
        {
            Environment.GroundClutter.Sweep(transform.position, 0.4f, amount);

            var dirt = Underfoot();
            if (dirt.amount <= 0.02f || _body == null || _marks == null) return;

            var on = Mathf.Clamp01(dirt.amount * (1 + Raining()));
            // Unlike steps and rolls, nothing caps dry ground here, so repeated dry falls (0.35
            // each for a full one) can still take Level to 1.
            Level = Mathf.Min(1, Level + amount * (dirt.wet ? 1f : 0.35f));

            // A full fall in deep or rain-soaked mud gives 220 * 0.3 = 66 specks on an NPC before
            // rounding.
            var count = Some(Mathf.Lerp(40, 220, on) * amount);
            var worn = _marks.Worn();
            for (var i = 0; i < count; i++)
            {
                // Wet: size 2 a quarter of the time, size 1 in 37.5%, else 0; dry: size 1 one time
                // in five.
                var size = dirt.wet ? (Random.value < 0.25f ? 2 : Random.value < 0.5f ? 1 : 0)
                    : (Random.value < 0.2f ? 1 : 0);

                Anywhere(worn, size, dirt);
            }

            // Splashes where it lands - dust instead on dry ground
            if (amount >= 1)
            {
                var g = _body.Footing;
                // Effects go at the ground height under the body rather than at the transform's
                // own height.
                var lying = new Vector2(transform.position.x, _body.GroundY);
                for (var i = 0; i < 4; i++)
                {
                    var at = lying + Random.insideUnitCircle * 0.2f;
                    ImpactEffects.Step(at, g != null ? g.Ground : null, 1f, g != null ? g.Mud : 0f, 0f);
                }

                if (!dirt.wet) ImpactEffects.Dust(lying, 0.7f);
            }
        }
        /// <summary>
        /// The previous frame's state, kept so Falls reacts to changes only.
        /// </summary>
        bool _wasDown, _wasDead;
        FallOver _fallOver;
        Crawl _crawl;
        bool _crawlLooked;
        float _nextWallow;

        /// <summary>
        /// Passed each weather tick to every sheet's Bleed, together with the rain-driven rate.
        /// </summary>
        const float BloodDries = 0.04f;
        const byte BloodLeft = 90;
        #endregion

        // A count scaled by the share that sticks, the fraction rounded up at random.
        int Some(float count)
        {
            count *= _body is PlayerMovement ? playerAmount : amount;
            var whole = Mathf.FloorToInt(count);
            // The fraction becomes one more with that chance, so on average the scaled count is
            // kept: 1.62 gives 1, or 2 with probability 0.62.
            return whole + (Random.value < count - whole ? 1 : 0);
        }

        // A speck from below: on the boots, or up the legs from the bottom of the body.
        void Speck(List<SpriteRenderer> worn, float reach, int size, Muck muck)
        {
            var seams = _marks.Seams;
            if (seams == null) return;

            var dir = SheetLayout.Facings[Random.Range(0, 4)];
            // The power biases specks low: a roll of 0.5 lands at 0.31 of the reach.
            var up = Mathf.FloorToInt(reach * Mathf.Pow(Random.value, 1.7f));
            if (up < FootRows && Random.value < 0.5f)
            {
                Daub(worn, seams, SheetLayout.Region.Foot, dir, up, size, muck);
                return;
            }

            // Counted up from the body's lowest drawn row; if seams.Row finds nothing on that row,
            // Daub drops the speck.
            Daub(worn, seams, SheetLayout.Region.Body, dir, seams.Bottom(SheetLayout.Region.Body, dir) + up, size, muck);
        }

        // A speck anywhere on the body, the hands included.
        void Anywhere(List<SpriteRenderer> worn, int size, Muck muck)
        {
            var seams = _marks.Seams;
            if (seams == null) return;

            var dir = SheetLayout.Facings[Random.Range(0, 4)];
            // One roll picks the place: hand 12%, foot 20%, head 13%, body the remaining 55%.
            var roll = Random.value;
            if (roll < 0.12f)
            {
                var hand = SheetLayout.Frame(SheetLayout.Region.Hand, Random.value < 0.5f ? Dir.Left : Dir.Right);
                // Unlike Daub, the hand pixel is taken anywhere in the frame without checking the
                // row.
                var at = new Vector2Int(Random.Range(hand.xMin, hand.xMax), Random.Range(hand.yMin, hand.yMax));
                _marks.Onto(worn, at, size, Mark.Dirt, muck.value, Mark.Wet, muck.wetness, true);
                return;
            }

            var region = roll < 0.32f ? SheetLayout.Region.Foot
                : roll < 0.45f ? SheetLayout.Region.Head
                : SheetLayout.Region.Body;
            Daub(worn, seams, region, dir, Random.Range(0, SheetLayout.Frame(region, dir).height), size, muck);
        }

        // One speck on a row of a frame, somewhere across what is drawn there.
        void Daub(List<SpriteRenderer> worn, SheetLayout.Seams seams, SheetLayout.Region region, Dir dir, int row, int size, Muck muck)
        {
            // from and to are inclusive, hence to + 1 for the exclusive int Random.Range.
            if (!seams.Row(region, dir, row, out var from, out var to)) return;

            var frame = SheetLayout.Frame(region, dir);
            var at = new Vector2Int(frame.x + Random.Range(from, to + 1), frame.y + row);
            _marks.Onto(worn, at, size, Mark.Dirt, muck.value, Mark.Wet, muck.wetness, true);
        }

        void Look()
        {
            // Look is only reached on weather ticks about 2 seconds apart, so with this 3 second
            // wait the list is refreshed about every second tick.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 3f;
            GetComponentsInChildren(false, _armour);
        }

        // Rain washes the mud off and the blood away; dry, the marks settle a little.
        void Weather()
        {
            if (_body == null) return;

            var rain = Raining();
            _wetness ??= GetComponent<Wetness>();

            var wet = rain > 0.05f || (_wetness != null && _wetness.Value > 0.2f);
            // Standing in muck stops the rain cleaning, so wet mud is not washed off while it is
            // being picked up.
            var wash = Underfoot().amount > 0.05f ? 0 : rain;
            // In full rain this is 2 / 150 * 3 = 0.04 per tick; dry, a flat 0.003.
            var away = wash * 2 / rainWash * 3 + (wet ? 0 : 0.003f);
            var cap = wet ? 0 : 0.06f;
            var darken = rain * 0.3f;
            Level = Mathf.Max(0, Level - wash * WeatherEvery / rainWash);

            if (_marks != null)
                foreach (var sheet in _marks.Sheets)
                    sheet.Weather(away, cap, darken, LeftAfterWash);

            var bleed = rain * WeatherEvery / rainWash * 2;
            if (_marks == null) return;

            foreach (var sheet in _marks.Sheets)
                sheet.Bleed(BloodDries, bleed, BloodLeft);
        }

        // Soaked, worn steel takes spots of rust - mail a link or two, plate a spot that may run down.
        void Corrode()
        {
            _wetness ??= GetComponent<Wetness>();

            // 0 up to wetness 0.3, rising to 1 at full: wetness 0.65 gives 0.5.
            var soaked = _wetness != null ? Mathf.InverseLerp(0.3f, 1, _wetness.Value) : 0;
            if (soaked <= 0 || _marks == null) return;

            foreach (var piece in _armour)
            {
                // Only pieces marked hard rust.
                if (piece == null || !piece.isActiveAndEnabled || !piece.Hard) continue;
                if (Random.value >= soaked * WeatherEvery / rustEvery * (1 + (1 - piece.Condition) * 2)) continue;

                var sprite = piece.GetComponent<SpriteRenderer>();
                var sheet = sprite != null ? _marks.For(sprite) : null;
                if (sheet == null || !OnPiece(sprite.sprite.texture, out var at)) continue;

                var shade = (byte)Random.Range(110, 230);
                var alpha = SheetLayout.Alpha(sprite.sprite.texture);

                if (piece.material == ArmorPiece.Kind.Mail)
                {
                    _marks.Stamp(sheet, at, Mark.Rust, shade, Mark.Hole, 0, false);
                    if (Random.value < 0.4f)
                    {
                        // The neighbour is within one pixel each way and may be the same pixel
                        // again.
                        var next = at + new Vector2Int(Random.Range(-1, 2), Random.Range(-1, 2));
                        if (SheetLayout.Solid(alpha, next)) _marks.Stamp(sheet, next, Mark.Rust, shade, Mark.Hole, 0, false);
                    }
                }
                else
                {
                    _marks.Clod(sheet, at, Random.value < 0.2f ? 1 : 0, Mark.Rust, shade, Mark.Hole, 0, false);
                    if (Random.value < 0.35f)
                    {
                        // The run fades 22% per pixel: a shade of 200 goes 156, 112, 68, and stops
                        // at the first transparent pixel.
                        var run = Random.Range(1, 4);
                        for (var k = 1; k <= run; k++)
                        {
                            var below = at + Vector2Int.down * k;
                            if (!SheetLayout.Solid(alpha, below)) break;
                            _marks.Stamp(sheet, below, Mark.Rust, (byte)(shade * (1 - k * 0.22f)), Mark.Hole, 0, false);
                        }
                    }
                }
            }
        }

        // A drawn pixel of the piece, on the body or the feet - a few tries, then none.
        static bool OnPiece(Texture sheet, out Vector2Int at)
        {
            var alpha = SheetLayout.Alpha(sheet);

            // Twelve random tries; the power of 1.4 favours rows near the bottom of the frame.
            for (var i = 0; i < 12; i++)
            {
                var region = Random.value < 0.5f ? SheetLayout.Region.Body : SheetLayout.Region.Foot;
                var frame = SheetLayout.Frame(region, SheetLayout.Facings[Random.Range(0, 4)]);
                at = new Vector2Int(
                    Random.Range(frame.xMin, frame.xMax),
                    frame.y + Mathf.FloorToInt(frame.height * Mathf.Pow(Random.value, 1.4f)));

                if (SheetLayout.Solid(alpha, at)) return true;
            }

            at = default;
            return false;
        }
    }
}
