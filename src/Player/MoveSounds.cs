using System.Collections.Generic;
using Audio;
using static Core.Enums;
using Environment;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The sounds of moving, rather than of any one step.
    ///
    /// A step plays its own set over the ground it lands on, then what it goes through -
    /// the leaf litter, the long grass, mud and water - and then the gear, from the armour
    /// worn: plate rings, mail rattles, padding or cloth rustles, and leather creaks.
    /// What a man carries rattles too - a weapon resting on his back, his purse and a quiver
    /// with something in it - but not while sneaking.
    ///
    /// The body's own movements - shifting weight, crouching, rolling, bumping, falling,
    /// getting up and climbing a rung - play their own set, with the armour over it.
    ///
    /// Foley's paths are the step's, one word over - Steps/Grass/Walk gets Foley/Cloth/Walk.
    /// </summary>
    public class MoveSounds
    {
        /// <summary>
        /// Step sets, those whose path starts with "Steps/", are scaled by StepLevel. Every other
        /// set, the body's movements included, is scaled by FoleyLevel.
        /// </summary>
        public const float StepLevel = 1f;
        public const float FoleyLevel = 1f;

        /// <summary>
        /// Runs as a play session starts, even with domain reload turned off, so Ready asks again
        /// instead of keeping the last session's answer.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _ready = null;

        /// <summary> Ready when Steps/Dirt/Walk is loaded. </summary>
        public static bool Ready => _ready ??= SoundSets.Has("Steps/Dirt/Walk");
        /// <summary>
        /// Null until first asked. After that the answer is kept, true or false, until the statics
        /// reset.
        /// </summary>
        static bool? _ready;

        /// <summary>
        /// The order is the index into Paces, WornPaces, CarriedPaces and PaceRange. A pace added
        /// or moved must be added or moved in all four.
        /// </summary>
        public enum Pace { Sneak, Walk, Run, Sprint, Land }

        /// Sneak, walk, run, sprint, land
        static readonly string[] Paces = { "Sneak", "Walk", "Run", "Sprint", "Land" };

        /// Worn gear sounds the same at a sprint as at a run.
        static readonly string[] WornPaces = { "Sneak", "Walk", "Run", "Run", "Land" };

        /// What a man carries: nothing at a sneak, and never faster than a run.
        static readonly string[] CarriedPaces = { null, "Walk", "Run", "Run", "Run" };

        /// How far each pace is heard, of the step's own hearing
        static readonly float[] PaceRange = { 0.55f, 1f, 1.25f, 1.4f, 1.3f };

        /// <summary> The set's folder over the pace at the end. Remembered, so a step builds no strings. </summary>
        static readonly Dictionary<(string ground, string pace), string> Paths = new();

        /// <summary> Filled with the armour pieces found on a body that has no outfit. </summary>
        static readonly List<ArmorPiece> Worn = new();

        readonly ProceduralLegs _legs;

        /// <summary>
        /// After LookOver each level lies in 0..1 and scales the volume of its own layer.
        /// </summary>
        float _cloth;
        float _padded;
        float _leather;
        float _mail;
        float _plate;
        float _coins;

        CharacterInventory _inventory;
        Outfit _outfit;
        /// <summary>
        /// Marks the lookup done even when no Outfit was found, so one added later is never seen
        /// and the Changed handler is hooked only once.
        /// </summary>
        bool _outfitFound;
        Interaction.Pocket _pocket;
        /// <summary>
        /// The pocket works the same way: looked for once, and a missing one stays missing.
        /// </summary>
        bool _searched;

        public MoveSounds(ProceduralLegs legs) => _legs = legs;

        /// <summary> The whole set, on the footsteps bus. </summary>
        static void Play(string set, Vector2 at, float volume, float range)
            => SoundSets.Play(set, at, volume * (set.StartsWith("Steps/", System.StringComparison.Ordinal) ? StepLevel : FoleyLevel), range, 1f, AudioBus.Footsteps);

        Character Body => _legs.player;

        /// <summary>
        /// Each pair builds its string the first time only. The tuple key compares by the strings'
        /// contents.
        /// </summary>
        static string Path(string a, string b)
        {
            if (!Paths.TryGetValue((a, b), out string path))
                Paths[(a, b)] = path = a + "/" + b;
            return path;
        }

        /// <summary> The pace the body is moving at, from how fast it goes, as a fraction of what it can. </summary>
        public Pace Now
        {
            get
            {
                var body = Body;
                // Without a body or a rigidbody the pace falls back to a walk, so a step still
                // finds a set.
                if (body == null || body.rb == null) return Pace.Walk;

                // The floor of 0.1 keeps a zero maxSpeed from dividing by zero. At 6 against a
                // maxSpeed of 4 the pace is 1.5: Sprint if sprinting, otherwise Run.
                var pace = body.rb.linearVelocity.magnitude / Mathf.Max(0.1f, body.maxSpeed);
                // Crouching is tested first, so a crouched body sneaks even with sprint held.
                if (body.IsCrouching || pace < 0.22f) return Pace.Sneak;
                if (body.IsSprinting) return pace > 1.45f ? Pace.Sprint : Pace.Run;
                return pace > 1.15f ? Pace.Run : Pace.Walk;
            }
        }

        /// <summary> Under the bare sets' names - "Stone" is what Floor and Tiles sound like. </summary>
        static string Ground(GroundMaterial? ground)
            => ground switch
            {
                GroundMaterial.Dirt => "Dirt",
                GroundMaterial.Gravel => "Gravel",
                GroundMaterial.Mud => "Mud",
                GroundMaterial.Snow => "Snow",
                GroundMaterial.Floor or GroundMaterial.Tiles => "Stone",
                GroundMaterial.Wood => "Wood",
                GroundMaterial.Carpet => "Carpet",
                GroundMaterial.Water => "Water",

                // No material, or one without a set of its own.
                _ => "Grass",
            };

        /// <summary>
        /// One footstep - the step's own set over the ground, or the water it wades,
        /// then what it goes through (skipped when wading): the leaf litter, the long grass,
        /// mud or water, and then the gear worn and carried.
        ///
        /// Returns false while the step's set is not loaded, so the caller can fall back
        /// on a sound of its own.
        /// </summary>
        /// <param name="landing"> The feet coming down after a fall or a jump. </param>
        public bool Step(Vector2 at, float strength, GroundMaterial? ground, float depth, bool wading,
                         float wet, float mud, bool landing = false)
        {
            // A landing plays the Land set whatever the body's speed.
            var pace = landing ? Pace.Land : Now;
            // With a sound range of 20, a sneak is heard to 11 and a sprint to 28.
            float range = _legs.soundRange * PaceRange[(int)pace];
            // Out of hearing counts as played, returning true, so the caller does not put its own
            // sound in its place.
            if (!SoundSets.Heard(at, range)) return true;

            // A depth of 0.22 or more wades whatever the wading flag says. The flag alone, in
            // shallower water, gives the Water set.
            string under = depth >= 0.22f ? "Wade" : wading ? "Water" : Ground(ground);
            var pick = Path("Steps/" + under, Paces[(int)pace]);
            // This is checked after the hearing test, so a step nobody hears returns true even
            // with its set missing.
            if (!SoundSets.Has(pick)) return false;

            // Strength 0 plays at 0.55 and strength 1 at full.
            float loud = 0.55f + 0.45f * strength;
            // Undone in the finally, so every return below, and any exception, sets it back.
            SoundPlace.Together(true);
            try
            {
                Play(pick, at, loud, range);
                // The layers need the listener within 65% of the range. Further out only the
                // step's own set is heard.
                if (!SoundSets.Heard(at, range * 0.65f)) return true;  // the walls kept the rest

                if (!wading)
                    Through(at, pace, under, loud, range, wet, mud);
                Moving(at, pace, loud, range);
                return true;
            }
            finally { SoundPlace.Together(false); }
        }

        /// <summary> The step went over these too - the leaves, the long grass, the mud or the water. </summary>
        void Through(Vector2 at, Pace pace, string under, float loud, float range, float wet, float mud)
        {
            // Through's layers go by the full pace names, Sprint included. Mud off mud ground and
            // the wet are never played together.
            var name = Paces[(int)pace];

            // Leaves only lie on open ground - none on wood, stone or the like.
            bool woods = under == "Grass" || under == "Dirt" || under == "Mud";
            if (woods)
            {
                float leaves = GroundClutter.LeafLitter(at);
                // Leaves at 0.5 play at 0.625 of the step's loudness.
                if (leaves > 0.08f)
                    Play(Path("Steps/Leaves", name), at, loud * Mathf.Lerp(0.35f, 0.9f, leaves), range);
            }

            // The long grass the body stands in.
            float thicket = Body != null && Body.Footing != null ? Body.Footing.Thicket : 0f;
            if (thicket > 0.05f)
                Play(Path("Steps/TallGrass", name), at, loud * Mathf.Lerp(0.3f, 1f, thicket), range);

            // Mud on ground that is not mud itself, or else the wet of it.
            if (mud > 0.15f && under != "Mud")
                Play(Path("Steps/Mud", name), at, loud * Mathf.Lerp(0.35f, 1f, mud), range);
            else if (wet > 0.1f)
                Play(Path("Steps/Water", name), at, loud * wet * 0.5f, range);
        }

        /// <summary>
        /// The gear under a step: plate, mail under it, padding or else cloth, leather,
        /// and what the body carries - a weapon on the back, coins, a quiver.
        /// </summary>
        void Moving(Vector2 at, Pace pace, float loud, float range)
        {
            // The levels are at most two seconds old. Cloth never drops under 0.55, so a body with
            // no padding always rustles.
            LookOver();
            int index = (int)pace;

            // Plate and mail go by the full pace names. Padding, cloth and leather go by
            // WornPaces, which plays Run for a sprint.
            if (_plate > 0.05f)
                Play(Path("Foley/Plate", Paces[index]), at, loud * _plate, range);

            // Full plate leaves the mail at 0.55 of its level.
            if (_mail > 0.05f)
                Play(Path("Foley/Mail", Paces[index]), at, loud * _mail * (1f - 0.45f * _plate), range);

            // Padding where there is any, else the cloth - both muffled under plate.
            if (_padded > 0.05f)
                Play(Path("Foley/Padded", WornPaces[index]), at, loud * _padded * (1f - 0.4f * _plate), range);
            else
                Play(Path("Foley/Cloth", WornPaces[index]), at, loud * _cloth * (1f - 0.4f * _plate), range);

            // Leather creaks on about half the walking steps, and on every other one.
            if (pace != Pace.Walk || Random.value < 0.5f)
                Play(Path("Foley/Leather", WornPaces[index]), at, loud * _leather, range);

            // Null for Sneak, so a sneaking body's carried gear stays silent.
            var carried = CarriedPaces[index];
            if (carried == null) return;
            // At a walk, carried gear sounds on about 45 steps in 100. At a run, a sprint or a
            // landing it sounds on every one.
            if (pace == Pace.Walk && !(Random.value < 0.45f)) return;

            if (Slung)
                Play(Path("Foley/Slung", carried), at, loud * 0.8f, range);
            if (_coins > 0f)
                Play(Path("Foley/Coins", carried), at, loud * _coins, range);
            if (Quiver)
                Play(Path("Foley/Quiver", carried), at, loud * 0.75f, range);
        }

        CharacterInventory Inventory
        {
            get
            {
                // Kept once found. While it is null it is searched for again on every read.
                if (_inventory == null && Body != null)
                    _inventory = Body.GetComponentInChildren<CharacterInventory>();
                return _inventory;
            }
        }

        /// <summary> The weapon held is resting on the back. </summary>
        bool Slung
        {
            get
            {
                var held = Inventory != null ? Inventory.CurrentWeaponHeld : null;
                return held != null && held.Weapon != null && held.Weapon.IsRestingOnBack;
            }
        }

        /// <summary> A quiver with something in it, on either side. </summary>
        bool Quiver
        {
            get
            {
                var quiver = Player.Quiver.On(Body, false);
                if (quiver is { Empty: false }) return true;
                var other = Player.Quiver.On(Body, true);
                return other is { Empty: false };
            }
        }

        /// <summary>
        /// Starts at negative infinity so the first read happens at once.
        /// </summary>
        private float _lookedAt = float.NegativeInfinity;

        /// <summary>
        /// The armour worn, the cloth worn, the coins carried - read again every couple of
        /// seconds rather than per step, or at once when the outfit changes.
        /// </summary>
        void LookOver()
        {
            // Changed sets _lookedAt back to negative infinity, which passes this test on the next
            // step.
            if (Time.time - _lookedAt < 2f) return;
            _lookedAt = Time.time;

            var body = Body;
            // These are reset before the body is checked, so without a body the levels stay at
            // these defaults: cloth 0.55, leather 0.2 and the rest zero.
            _cloth = 0.55f;   // the undergarments - never fully hidden
            _padded = _mail = _plate = 0f;
            _leather = 0.2f;  // the belts and the scabbard
            _coins = 0f;
            if (body == null) return;

            if (!_outfitFound)
            {
                _outfitFound = true;
                _outfit = body.GetComponent<Outfit>();
                if (_outfit != null) _outfit.Changed += () => _lookedAt = float.NegativeInfinity;
            }
            // Worn is shared by every instance and refilled here by the list overload. It is read
            // only in the loop below, before another body can fill it.
            IReadOnlyList<ArmorPiece> worn = Worn;
            if (_outfit != null)
                worn = _outfit.Worn;
            else
                body.GetComponentsInChildren(false, Worn);

            foreach (var piece in worn)
            {
                // A piece with head, torso, arms and legs all at 1 weighs 2.35, which is clamped
                // to 1 below.
                float weight = piece.torso + piece.arms * 0.5f + piece.legs * 0.6f + piece.head * 0.25f;
                switch (piece.material)
                {
                    case ArmorPiece.Kind.Plate: _plate  += weight; break;
                    case ArmorPiece.Kind.Mail:  _mail   += weight; break;
                    case ArmorPiece.Kind.Padded:_padded += weight; break;
                    case ArmorPiece.Kind.Leather:_leather += weight; break;
                    // Any other material counts toward cloth at 0.3 of its weight.
                    default:                    _cloth  += weight * 0.3f; break;
                }
                // Coats and cloaks pad, belts, boots and leather aprons creak.
                switch (piece.layer)
                {
                    case ArmorLayer.Coat:
                    case ArmorLayer.Cloak:
                        _padded += weight * 0.5f; break;
                    case ArmorLayer.Belt:
                    case ArmorLayer.Boots:
                        // Belts and boots add a flat 0.25 each, whatever their weight, on top of
                        // their material's share.
                        _leather += 0.25f; break;
                    case ArmorLayer.Apron when piece.material == ArmorPiece.Kind.Leather:
                        _leather += 0.25f; break;
                }
            }
            // Clamped only after every piece is counted, so a heavy kit stops at 1 and no layer
            // plays louder than the step.
            _cloth = Mathf.Clamp01(_cloth);
            _padded = Mathf.Clamp01(_padded);
            _leather = Mathf.Clamp01(_leather);
            _mail = Mathf.Clamp01(_mail);
            _plate = Mathf.Clamp01(_plate);

            int pieces = 0;

            // The player's purse is the game's money; every other body carries in its pocket, once searched.
            if (body is PlayerMovement)
                pieces = Games.Money.Pieces(null);
            else
            {
                if (!_searched) { _pocket = body.GetComponentInChildren<Interaction.Pocket>(); _searched = true; }
                if (_pocket != null) pieces = _pocket.Pieces;
            }
            // One coin gives 0.3, ten give 0.63 and a hundred give 0.97. From about 126 coins it
            // stays at 1.
            _coins = pieces > 0 ? Mathf.Clamp01(0.3f + Mathf.Log10(pieces) / 3f) : 0f;
        }

        /// <summary>
        /// The armour alone - plate, and mail muffled under it - for the body's movements
        /// that are not a step.
        /// </summary>
        void Rattle(Vector2 at, Pace pace, float loud, float range)
        {
            LookOver();

            if (_plate > 0.05f)
                Play(Path("Foley/Plate", Paces[(int)pace]), at, loud * _plate, range);

            if (_mail > 0.05f)
                Play(Path("Foley/Mail", Paces[(int)pace]), at, loud * _mail * (1f - 0.45f * _plate), range);
        }

        /// <summary> The foot of a jump - the walk over the body's ground. </summary>
        public void Hop(Vector2 at, float volume)
        {
            float range = _legs.soundRange;
            if (!SoundSets.Heard(at, range)) return;

            // Goes by the body's own footing, not a ground passed in, and plays without checking
            // that the set is loaded.
            Play(Path("Steps/" + Ground(Body != null && Body.Footing != null ? Body.Footing.Ground : null), "Walk"),
                 at, volume, range);
        }

        /// <summary> Only the armour, at the given pace. </summary>
        public void Gear(Vector2 at, Pace pace, float volume)
        {
            float range = _legs.soundRange;
            if (SoundSets.Heard(at, range))
                Rattle(at, pace, volume, range);
        }

        /// <summary>
        /// Shifting weight while still - a rustle, louder the more cloth or padding is worn,
        /// and the armour over it.
        /// </summary>
        public void Shift(Vector2 at, float volume = 1f)
        {
            float range = _legs.soundRange * 0.8f;
            if (!SoundSets.Heard(at, range)) return;
            LookOver();
            Play("Foley/Body/Shift", at, volume * Mathf.Lerp(0.6f, 1f, Mathf.Max(_padded, _cloth)), range);
            Rattle(at, Pace.Sneak, volume, range);
        }

        /// <summary> Crouching down, or rising again. </summary>
        public void Crouch(Vector2 at, bool down)
        {
            float range = _legs.soundRange * 0.7f;
            if (!SoundSets.Heard(at, range)) return;
            Play(down ? "Foley/Body/Crouch" : "Foley/Body/Rise", at, 0.8f, range);
            Rattle(at, Pace.Sneak, 0.8f, range);
        }

        /// <summary> A roll over the ground, with the armour at a run. </summary>
        public void Roll(Vector2 at)
        {
            float range = _legs.soundRange * 1.2f;
            if (!SoundSets.Heard(at, range)) return;
            Play("Foley/Body/Roll", at, 0.9f, range);
            Rattle(at, Pace.Run, 0.9f, range);
        }

        /// <summary> A body hitting something - louder the harder the impact. </summary>
        public void Bump(Vector2 at, float impact)
        {
            float range = _legs.soundRange * 1.2f;
            // An impact of 8 or more plays at full, and 2 or less at 0.25. Above 4.8 the armour
            // rattles at a run.
            float volume = Mathf.Clamp(impact / 8f, 0.25f, 1f);
            if (!SoundSets.Heard(at, range)) return;

            Play("Foley/Body/Bump", at, volume, range);
            Rattle(at, volume > 0.6f ? Pace.Run : Pace.Walk, volume, range);
        }

        /// <summary> A body falling to the ground - the thud, the ground's landing and the armour. </summary>
        public void Fall(Vector2 at, GroundMaterial? ground, float volume = 1f)
        {
            // At 1.7 times the range, this is the farthest any of these sounds carries.
            float range = _legs.soundRange * 1.7f;
            if (!SoundSets.Heard(at, range)) return;

            // Falling into the leaves needs litter above 0.3, more than the 0.08 a step needs.
            string under = Ground(ground);
            // Into the leaves only on open ground where they lie thick.
            string set = (under == "Grass" || under == "Dirt" || under == "Mud")
                      && GroundClutter.LeafLitter(at) > 0.3f ? "Foley/Body/Leaves" : "Foley/Body/Fall";

            Play(set, at, volume, range);
            // The ground's landing set plays under the thud at 70%.
            Play(Path("Steps/" + under, "Land"), at, volume * 0.7f, range);
            Rattle(at, Pace.Land, volume, range);
        }

        /// <summary> Getting up off the ground. </summary>
        public void GetUp(Vector2 at)
        {
            float range = _legs.soundRange;
            if (!SoundSets.Heard(at, range)) return;
            Play("Foley/Body/GetUp", at, 0.85f, range);
            Rattle(at, Pace.Walk, 0.8f, range);
        }

        /// <summary>
        /// A ladder rung - a soft step on wood, the cloth, and the armour at a sneak.
        /// </summary>
        public void Rung(Vector2 at)
        {
            float range = _legs.soundRange * 0.8f;
            if (!SoundSets.Heard(at, range)) return;

            // Always the wood sneak set, whatever the ground.
            Play("Steps/Wood/Sneak", at, 0.8f, range);
            Play("Foley/Cloth/Sneak", at, 0.6f, range);
            Rattle(at, Pace.Sneak, 0.7f, range);
        }
    }
}
