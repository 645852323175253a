using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// How what a character wears and carries, and what its feet are in, weigh on it.
    ///
    /// Armour is a burden against a full one: a share off the walking pace and a share more
    /// off the sprint, a share more on what a sprint and a roll cost, a shorter roll and a
    /// longer rest before the next, and a share off the breath coming back. A player's body
    /// also carries a load, read off its inventory.
    ///
    /// Likewise the ground: mud, water and growth slow the pace and make every effort cost
    /// more, wading against a rising bottom is slower still, something underfoot can tangle
    /// it for a moment, and slick ground - and a slippery sole on hard floors - loses grip.
    /// Growth near the eyes closes the view in and hides the body, less so while it moves.
    /// Standing high up on something, none of the ground counts.
    /// </summary>
    public class Footing : MonoBehaviour
    {
        [Header("Armour")]
        [Tooltip("Kilos of armour that are a full burden. More than this and it is more than full.")]
        [Min(1)] public float fullBurden = 30f;

        [Tooltip("At a full burden: share off the walking pace, and off the sprint on top of it.")]
        public Vector2 burdenPace = new Vector2(.1f, .1f);

        [Tooltip("At a full burden: how much more a sprint and a roll cost.")]
        public float burdenEffort = .8f;

        [Tooltip("At a full burden: share of the stamina coming back that it loses - hot and heavy under it all.")]
        [Range(0f, 1f)] public float burdenBreath = .35f;

        [Tooltip("At a full burden: share off the roll's speed - a shorter, heavier roll - and seconds more before the next.")]
        public Vector2 burdenRoll = new Vector2(.2f, .2f);

        [Header("Ground")]
        [Tooltip("In the deepest mud: share off the pace, and how much more an effort costs.")]
        public Vector2 mudDrag = new Vector2(.28f, .4f);

        [Tooltip("On the slickest ground: share of the grip lost - the push off it and the stop on it.")]
        [Range(0f, 1f)] public float slickGrip = .75f;

        [Tooltip("On hard dry ground, how much a slippery sole (a metal sabaton) slides anyway.")]
        [Range(0f, 1f)] public float soleOnDry = .08f;

        [Header("Growth")]
        [Tooltip("Pushing through the thickest growth - a standing crop, a bush: share off the pace, off the sprint on top of it, and how much more an effort costs.")]
        public Vector3 thicketDrag = new Vector3(.3f, .2f, .3f);

        [Tooltip("Where the eyes are over the ground, standing and crouched - growth near them closes the view in.")]
        public Vector2 eyeHeight = new Vector2(.85f, .55f);

        [Tooltip("How far the view reaches with growth just up to the eyes, and with it well over them.")]
        public Vector2 viewInGrowth = new Vector2(7f, 1.6f);

        Character _body;
        Wetness _wetness;
        /// <summary>
        /// The depth at which water takes its full .65 off the pace. It is .55 until the first Feel
        /// reads it.
        /// </summary>
        float _waterLimit = .55f;
        float _nextGround;
        float _nextBurden;
        float _soleSlip;
        bool _carries; // only a player's body carries a load
        CharacterInventory _bag;
        float _nextArms;
        const float ArmsEvery = .2f; // seconds between looks at what the arms hold
        float _tangled, _tangledUntil;

        /// <summary>The armour worn, against a full burden.</summary>
        public float Burden { get; private set; }

        /// <summary>What is being carried, and what it does to the push.</summary>
        public CarryLoad Load { get; private set; } = CarryLoad.None;

        public float LoadKg => Load.Kg;
        public float SprintKeep => Load.SprintKeep;

        /// <summary>How slick the ground under the feet is, 0..1.</summary>
        public float Slip { get; private set; }

        /// <summary>How deep in mud, 0..1.</summary>
        public float Mud { get; private set; }

        /// <summary>What is under the feet, if anything is known.</summary>
        public GroundMaterial? Ground { get; private set; }

        /// <summary>How deep the water is at the feet.</summary>
        public float Water { get; private set; }

        /// <summary>How tall the growth at the feet is.</summary>
        public float Growth { get; private set; }

        /// <summary>How much of a thicket it is pushing through, 0..1.</summary>
        public float Thicket => Mathf.Clamp01((Growth - .2f) / .5f);

        /// <summary>How far the growth is up over the eyes, 0..1.</summary>
        public float Overgrown => Mathf.InverseLerp(.45f, 1.1f, Growth / EyeHeight);

        /// <summary>How far the view reaches through the growth - without end when it is clear.</summary>
        public float ViewReach => Overgrown <= 0
            ? float.PositiveInfinity
            : Mathf.Lerp(viewInGrowth.x, viewInGrowth.y, Overgrown);

        float EyeHeight
        {
            get
            {
                // With the defaults the eyes sit about .6 over the withers.
                if (_body != null && _body.Mounted && _body.Riding.Horse != null)
                    return _body.Riding.Horse.Withers + eyeHeight.x * .7f; // up on a horse
                return _body != null && _body.IsCrouching ? eyeHeight.y : eyeHeight.x;
            }
        }

        public float EyesUp => EyeHeight;

        /// <summary>How much of the body shows over the growth, 0..1 - more while it is moving through a thicket.</summary>
        public float Showing
        {
            get
            {
                float eyes = EyeHeight + .1f;
                // Growth up to .15 hides nothing, and growth a tenth over the eyes hides all.
                // Standing, with the eyes at .95, growth of .55 shows half.
                float shown = 1 - Mathf.Clamp01((Growth - .15f) / Mathf.Max(.1f, eyes - .15f));
                // Moving adds up to .35 at 2 units a second, scaled by the thicket.
                if (_body != null && _body.rb != null)
                    shown += Mathf.Clamp01(_body.rb.linearVelocity.magnitude / 2f) * .35f * Thicket;
                return Mathf.Clamp01(shown);
            }
        }

        /// <summary>The share of the pace left, walking or sprinting.</summary>
        public float Pace(bool sprinting) =>
            (1 - burdenPace.x * Burden - (sprinting ? burdenPace.y * Burden : 0))
            * Load.Pace
            * (1 - mudDrag.x * Mud)
            * (1 - thicketDrag.x * Thicket - (sprinting ? thicketDrag.y * Thicket : 0))
            * (1 - .65f * Mathf.Clamp01(Water / _waterLimit))
            * (1 - Wading)
            * (1 - Tangled);

        float Tangled => Time.time < _tangledUntil ? _tangled : 0;

        /// <summary>Something underfoot is dragging at it - held a moment, the strongest of what is under it.</summary>
        public void Underfoot(float drag)
        {
            // Within the hold the strongest drag wins. Once it has run out, a new one replaces it
            // outright.
            _tangled = Time.time < _tangledUntil ? Mathf.Max(_tangled, drag) : drag;
            // It lasts .15 s past the last call, so it must be renewed to keep tangling.
            _tangledUntil = Time.time + .15f;
        }

        /// <summary>The share off the pace for wading against a rising bottom.</summary>
        public float Wading { get; private set; }

        /// <summary>How much more a sprint costs.</summary>
        public float Effort => (1 + burdenEffort * Burden) * Load.Effort * GroundDrag;

        /// <summary>How much more a roll costs - armour counts half.</summary>
        public float RollEffort => (1 + burdenEffort * .5f * Burden) * Load.Effort * GroundDrag;

        /// <summary>
        /// Full mud gives 1.4, a full thicket 1.3 and water .5 deep 1.6, about 2.9 all together.
        /// </summary>
        float GroundDrag => (1 + mudDrag.y * Mud) * (1 + thicketDrag.z * Thicket) * (1 + Water * 1.2f);

        /// <summary>The share of the stamina coming back.</summary>
        public float Breath => Mathf.Max(.2f, 1 - burdenBreath * Burden) * Load.Breath;

        /// <summary>The share of the grip left.</summary>
        public float Traction => 1 - slickGrip * Slip;

        /// <summary>The share of the roll's speed left.</summary>
        public float RollPace => Mathf.Max(.5f, 1 - burdenRoll.x * Burden) * Load.RollPace;

        /// <summary>Seconds more before the next roll.</summary>
        public float RollRest => burdenRoll.y * Burden + Load.RollRest;

        void Awake()
        {
            _body = GetComponent<Character>();
            _wetness = GetComponent<Wetness>();
            // Decided once, so a body that is not a PlayerMovement never reads a load.
            _carries = _body is PlayerMovement;
        }

        void Update()
        {
            if (_carries) Carry();

            // The armour changes seldom - looked at once a second.
            if (UnityEngine.Time.time >= _nextBurden)
            {
                _nextBurden = UnityEngine.Time.time + 1f;
                if (_wetness is null) _wetness = GetComponent<Wetness>();
                // Also refreshes the sole's slip, once a second with the armour.
                var armouredWet = ArmorPiece.Carried(_body, _wetness != null ? _wetness.Value : 0f, out _soleSlip);
                // 45 kg against 30 is 1.5, over a full burden. With the defaults that is .15 off a
                // walk and .3 off a sprint, and Breath stops at .2.
                Burden = armouredWet / fullBurden;
            }
            if (UnityEngine.Time.time >= _nextGround)
            {
                _nextGround = UnityEngine.Time.time + .15f;
                Feel((Vector2)transform.position);
            }
        }

        void Carry()
        {
            if (_bag == null)
            {
                _bag = CharacterInventory.Of(_body);
                if (_bag == null) return;
            }
            if (Time.time >= _nextArms)
            {
                _nextArms = Time.time + ArmsEvery;
                // The arms are read every .2 s and the kilos every frame. The load is rebuilt only
                // when the kilos change.
                _bag.RefreshArms();
            }
            float kg = _bag.CarriedKg;
            if (kg != Load.Kg) Load = CarryLoad.Of(kg);
        }

        // Wading: how much the bottom rises ahead of where it is going - harder going up than
        // out of the water.
        float Slope(Vector2 standing)
        {
            if (Water <= .03f || _body == null || _body.rb == null) return 0;
            var moving = _body.rb.linearVelocity;
            // Under .2 a second there is no heading to look ahead along.
            if (moving.sqrMagnitude < .04f) return 0;
            // The change in depth per unit, .15 ahead. Deeper by .1 gives .67 and .23 off,
            // shallower by .1 gives .37 off, and it never goes past .45.
            float rise = (Environment.WaterArea.DepthAt(standing + moving.normalized * .15f) - Water) / .15f;
            return Mathf.Clamp(rise > 0 ? rise * .35f : -rise * .55f, 0, .45f);
        }

        void Feel(Vector2 feet)
        {
            // Masked so hurtboxes aren't read as ground. -1 takes every layer when there is no
            // hurtbox layer.
            var under = World.GroundWet.Under(feet, Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : -1);
            Ground = under != null ? under.material : (GroundMaterial?)null;
            // Soil replaces only an unknown or grass ground.
            if (Ground == null || Ground == GroundMaterial.Grass)
            {
                var foliage = Environment.FoliageArea.At(feet);
                if (foliage is { Soil: true }) Ground = GroundMaterial.Dirt; // bare soil under the growth
            }

            var standing = _body != null ? new Vector2(feet.x, _body.GroundY) : feet;
            Water = Environment.WaterArea.DepthAt(standing, out _waterLimit);
            // Set before Mud and Slick, which read Ground.
            if (Water > .03f) Ground = GroundMaterial.Water;
            Wading = Slope(standing);
            Mud = Mathf.Max(World.GroundWet.Mud(feet, Ground), Environment.GroundState.WaterAt(feet) * .6f);
            if (Water <= .03f) Mud = Mathf.Max(Mud, Environment.WaterArea.MarshAt(standing) * .45f);
            Growth = Environment.Grass.Thicket(feet);

            // Standing up on something - none of the ground below counts.
            if (_body != null && _body.standingHeight > .3f)
            {
                Water = 0;
                Wading = 0;
                Mud = 0;
                Growth = 0;
                Ground = GroundMaterial.Wood;
            }

            float slick = World.GroundWet.Slick(feet, Ground);
            bool hard = Ground == GroundMaterial.Floor || Ground == GroundMaterial.Tiles || Ground == GroundMaterial.Wood;
            // Slick .5 on a hard floor with a sole slip of 1 gives .75 plus .08, so .83.
            Slip = Mathf.Clamp01(slick * (1 + _soleSlip * .5f) + (hard ? _soleSlip * soleOnDry : 0));
        }
    }
}
