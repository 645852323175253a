using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// One piece of worn protection. Its renderers go over the wearer like any other garment
    /// the Outfit puts on them; the rest of what it is - what it stops, what it slows, what
    /// it takes to carry - is read off this script rather than inferred from the sprites.
    ///
    /// Which hits it is over. A hit is taken where it lands, by whatever worn piece covers
    /// that part, and what gets through to the body goes on: a mail shirt under a breastplate
    /// is two checks, each with its own say. From the side it lands on a piece covers; a
    /// piece that stands open in front covers nothing of a blow struck there.
    ///
    /// Condition wears the piece down (a garment starts at 1); once Ruined the Outfit drops
    /// it entirely so a destroyed piece reads as gone rather than as weaker armour.
    /// </summary>
    public class ArmorPiece : MonoBehaviour
    {
        /// <summary>The kinds of armour, in what they are made of - each stops particular things.</summary>
        public enum Kind
        {
            /// <summary>
            /// The order here sets the outermost-first sort (last listed is outermost), not just
            /// the labels.
            /// </summary>
            Cloth,
            Padded,
            Leather,
            Mail,
            Plate
        }

        /// <summary>
        /// What it is called in the game - the studio writes this and the code only says what
        /// a piece is made for, so the name can change without anything in it needing to. Empty
        /// keeps the object's own name.
        /// </summary>
        [Tooltip("What it is called on the screen, e.g. \"Mail Coif\". Empty uses the object's name. Written in the Dialogue Studio.")]
        public string displayName;

        /// <summary>What it is, in a few words, as the journal shows it.</summary>
        [Tooltip("A few words about it, as the journal shows them. Written in the Dialogue Studio.")]
        [TextArea(2, 5)]
        public string description;

        /// <summary>Its picture in the journal and the studio's lists. Empty: drawn from its own sprites as worn.</summary>
        [Tooltip("Its picture in the journal and the studio's lists. Empty: drawn from its own sprites as worn.")]
        public Sprite icon;

        /// <summary>
        /// Drives the default weight, toughness, hardness and outermost order whenever those are
        /// left unset.
        /// </summary>
        public Kind material = Kind.Plate;

        /// <summary>
        /// Where it goes in what it is worn over - a coif under a helmet, padding under mail
        /// under plate. Two pieces on the same layer cannot be worn together; one that needs
        /// another under it names it, and will not go on without one.
        /// </summary>
        [Tooltip("Where it goes in what is worn over what - a cap under a coif under a helmet, padding under mail under plate. One piece to a layer; some need another under them first. None takes no part in it.")]
        public ArmorLayer layer;

        /// <summary>
        /// Only goes on over one of these - a visor on the helmet it was made for. Empty goes
        /// on anything its layer allows.
        /// </summary>
        [Tooltip("Only goes on over one of these - a visor on the helmet it was made for. Empty goes on anything its layer allows.")]
        public ArmorPiece[] fitsOn = new ArmorPiece[0];

        /// <summary>Goes straight on the head, over the hair, whatever its layer would need under it.</summary>
        [Tooltip("Goes straight on the head, over the hair, whatever its layer would need under it - a crown round the brow.")]
        public bool bareHead;

        /// <summary>
        /// True for the armour that rattles with every step its wearer takes - mail, loose
        /// rings shaking. Most armour is quiet.
        /// </summary>
        [Tooltip("Rattles with every step its wearer takes - mail, loose rings shaking. Most armour is quiet.")]
        public bool rattles;

        /// <summary>What it weighs, in kilograms - what it costs to put on and wear.</summary>
        [Tooltip("What it weighs, in kilos. 0 goes by what it is made of and how much of the body it covers - a coat of plate or mail heavy, a gambeson light, cloth next to nothing.")]
        [Min(0f)] public float weight;

        /// <summary>Worn on the feet - how much worse it holds on slick ground. Zero for anything that is not worn on the feet.</summary>
        [Tooltip("Worn on the feet: how much worse its sole holds on slick ground. A metal sabaton a little; a leather boot, and anything not on the feet, not at all.")]
        [Range(0f, 1f)] public float slip;

        [Header("Covers")]

        /// <summary>Share of the head it covers, from the side it covers best - the chance a blow to the head lands on it rather than reaching the body.</summary>
        [Tooltip("Share of the head it covers, from the side it covers best - the chance a blow to the head lands on it.")]
        [Range(0f, 1f)] public float head;

        /// <summary>
        /// Any region other than head, arm or leg is read from this.
        /// </summary>
        [Range(0f, 1f)] public float torso;
        [Range(0f, 1f)] public float arms;
        [Range(0f, 1f)] public float legs;

        /// <summary>
        /// Share of the throat and neck it closes - a bevor shuts them, so an edge across them
        /// meets steel instead of opening the throat or taking the head off. From the sides
        /// below, as the head is.
        /// </summary>
        [Tooltip("Share of the throat and neck it closes - a bevor shuts them, so an edge across them meets steel instead of opening the throat or taking the head off. From the sides below, as the head is.")]
        [Range(0f, 1f)] public float neck;

        /// <summary>
        /// It is fastened to the helmet - an aventail laced to it, a faceplate riveted on - so
        /// while it is worn the helmet stays on, and so does it.
        /// </summary>
        [Tooltip("Fastened to the helmet - an aventail laced to it, a faceplate riveted on - so while it is worn the helmet stays on, and so does it.")]
        public bool fastensHelmet;

        [Header("From Which Side")]

        /// <summary>How much of its cover it keeps against a blow from in front.</summary>
        [Tooltip("How much of that it keeps against a blow from in front - an open-faced helmet leaves the face, a visor closes it.")]
        [Range(0f, 1f)] public float front = 1f;

        /// <summary>
        /// front, back, left and right scale the cover by the blow's angle in Covers and OverNeck,
        /// and are not added together.
        /// </summary>
        [Tooltip("Against a blow from behind.")]
        [Range(0f, 1f)] public float back = 1f;

        [Tooltip("Against a blow from its wearer's left.")]
        [Range(0f, 1f)] public float left = 1f;

        [Tooltip("Against a blow from its wearer's right.")]
        [Range(0f, 1f)] public float right = 1f;

        [Header("Stops")]

        /// <summary>Share of a cut it takes where it covers.</summary>
        [Tooltip("Share of a cut it takes where it covers.")]
        [Range(0f, 1f)] public float cut = 0.5f;

        [Range(0f, 1f)] public float stab = 0.4f;

        /// <summary>Share of a crushing blow it takes.</summary>
        [Tooltip("Share of a crushing blow it takes - steel spreads it, padding soaks it.")]
        [Range(0f, 1f)] public float blunt = 0.2f;

        /// <summary>
        /// Also the stop used for every point coming from an arrow.
        /// </summary>
        [Range(0f, 1f)] public float arrow = 0.4f;

        [Header("Wear")]

        /// <summary>
        /// How much of a beating it takes before it is ruined. Zero goes by what it is made
        /// of - plate the most, cloth the least.
        /// </summary>
        [Tooltip("How much of a beating it takes before it is ruined. 0 goes by what it is made of - plate the most, cloth the least.")]
        [Min(0f)] public float toughness;

        [Header("Knocked Off")]

        /// <summary>Whether a blow to it can knock it clean off.</summary>
        [Tooltip("Whether a blow to it can knock it clean off - a helmet sat on the head can go flying, one strapped and laced on cannot.")]
        public bool knockable = true;

        /// <summary>Chance a full-strength blow that lands on it knocks it off.</summary>
        [Tooltip("Chance a full-strength blow that lands on it knocks it off. A crushing one is likelier to.")]
        [Range(0f, 1f)] public float knockChance = 0.3f;

        /// <summary>
        /// However many there are of <see cref="WoundKind"/> that armour answers for, indexed
        /// by it - the width of each region's row in <see cref="Coverage"/>.
        /// </summary>
        public const int CoverKinds = 4;
        /// <summary>How much of the stop is left against an edge meeting plate, against what mail and padding soak - plate turns a cut (Condition.cs 8c).</summary>
        private const float PlateGlance = 0.35f;

        /// <summary>
        /// Starts whole at 1. It is lowered only by Wear and set only by SetCondition.
        /// </summary>
        public float Condition { get; private set; } = 1f;

        /// <summary>
        /// The scale the piece had as its maker laid it out, so the body it is worn on is
        /// fitted from this rather than trusting anything to stay where it was made to be
        /// (Condition.cs 25).
        /// </summary>
        public Vector3 MadeScale { get; private set; } = Vector3.one;

        /// <summary>The studio's answer - the Dialogue Studio writes the piece's own ruin where the game has only its make (Condition.cs 8c).</summary>
        internal void SetCondition(float condition) => Condition = Mathf.Clamp(condition, 0.001f, 1f);

        private readonly List<(SpriteRenderer, int, int)> _madeSorting = new List<(SpriteRenderer, int, int)>();

        /// <summary>
        /// One list shared by every static query. Each query hands it to OnBody before reading it,
        /// so nothing iterating it may call another of these queries mid-loop.
        /// </summary>
        private static readonly List<ArmorPiece> Worn = new List<ArmorPiece>();
        private static readonly System.Comparison<ArmorPiece> ByOutermost = Outermost;

        private void Awake()
        {
            // Restyled before the scale and sorting are recorded, so MadeScale and Resort give
            // back the restyled values.
            Modding.Mods.Restyle(gameObject);
            MadeScale = transform.localScale;
            // What each of its renderers was sorted to, as its maker left the object - so
            // it can be put back to just what it was made to be.
            foreach (var renderer in GetComponentsInChildren<SpriteRenderer>(true))
                _madeSorting.Add((renderer, renderer.sortingLayerID, renderer.sortingOrder));
        }

        /// <summary>
        /// Puts the sorting of everything in it back to what its maker left it.
        /// </summary>
        public void Resort()
        {
            foreach (var (renderer, layer, order) in _madeSorting)
            {
                // Renderers destroyed since Awake compare equal to null in Unity and are skipped.
                if (renderer == null) continue;
                renderer.sortingLayerID = layer;
                renderer.sortingOrder = order;
            }
        }

        /// <summary>
        /// What it weighs now - worn soaked as well as dry, padding that has taken a wetting
        /// weighing on its wearer for as long as it hangs (Condition.cs 5b).
        /// </summary>
        public float Weight(float soaked)
        {
            // Example: mail with no weight set, covering torso 1 and arms 1, weighs 7 × (1 + 1 ×
            // 0.35) = 9.45 kg. Arms count through PlateGlance, so changing that constant also
            // changes default weights.
            float full = weight > 0f ? weight
                : (material == Kind.Plate ? 7f : material == Kind.Mail ? 7f
                    : material == Kind.Padded ? 3f : material == Kind.Leather ? 3f : 0.7f)
                  * (torso + (arms * PlateGlance) + (legs * 0.45f) + (head * 0.25f));
            // Only padded and cloth take water. A fully soaked piece (soaked 1) weighs 1.8 times
            // as much; at 0.5 a 4.05 kg gambeson weighs 5.67.
            if (material == Kind.Padded || material == Kind.Cloth) full *= 1f + (soaked * 0.8f);
            return full;
        }

        /// <summary>
        /// The share a chop at this spot stops, for anything weighing against one
        /// (Condition.cs 8).
        /// </summary>
        public static float AgainstChop(Character who, Hurtbox.Region region)
        {
            if (who == null) return 0f;
            who.OnBody(inactive: false, Worn);
            float spared = 1f;
            foreach (var piece in Worn)
            {
                // A chop meets it square on: what the piece stops of one is how hard its
                // steel is, eaten by what is left of it and by its size over the spot hit
                // (Condition.cs 8c).
                float steel = piece.material == Kind.Plate ? 0.9f
                    : piece.material == Kind.Mail ? 0.8f
                    : piece.material == Kind.Padded ? PlateGlance
                    : piece.material == Kind.Leather ? 0.3f : 0.05f;

                // Pieces combine as spares multiplied together. Full mail (0.8) over full padding
                // (0.35) spares 0.2 × 0.65 = 0.13, so the chop is 0.87 stopped.
                spared *= 1f - piece.Covers(region) * steel * piece.Whole;
            }
            return 1f - spared;
        }

        /// <summary>
        /// How much of the throat a cut coming from <paramref name="direction"/> finds closed:
        /// whatever neck cover faces that way, eaten by the sides and by what is left of the
        /// piece (Hurtbox.cs damage model, Condition.cs 20).
        /// </summary>
        public static float OverNeck(Character who, Vector2 direction)
        {
            if (who == null) return 0f;
            who.OnBody(inactive: false, Worn);
            Vector2 facing = -direction;          // the edge comes from this way round
            Vector2 round = who.FacingVector;
            float sparedNeck = 1f;
            foreach (var piece in Worn)
            {
                if (piece == null || !piece.isActiveAndEnabled || piece.Ruined || piece.neck <= 0f) continue;
                float covered = piece.neck;
                // From the side it leaves open instead.
                if (facing.sqrMagnitude > 0.0001f && round.sqrMagnitude > 0.0001f)
                {
                    // The same side blend as Covers(region, from, facing), but taken from the
                    // wearer's own facing. Each piece is clamped on its own before the spares are
                    // multiplied together.
                    float rad = Vector2.SignedAngle(round, facing) * Mathf.Deg2Rad;
                    float c = Mathf.Cos(rad), s = Mathf.Sin(rad), sum = Mathf.Abs(c) + Mathf.Abs(s);
                    covered *= ((c > 0f ? c * piece.front : -c * piece.back)
                        + (s > 0f ? s * piece.left : -s * piece.right)) / sum;
                }
                else
                {
                    // With no usable direction, neck cover is judged as if struck from in front.
                    covered *= piece.front;
                }
                sparedNeck *= 1f - Mathf.Clamp01(covered * piece.Whole);
            }
            return 1f - sparedNeck;
        }

        /// <summary>
        /// How much of <paramref name="region"/> the best piece of plate among what the
        /// wearer has on covers, eaten by what is left of it (Condition.cs 8f).
        /// </summary>
        public static float PlateOver(Character who, Hurtbox.Region region)
        {
            if (who == null) return 0f;
            who.OnBody(inactive: false, Worn);
            float best = 0f;
            foreach (var piece in Worn)
                if (piece != null && piece.isActiveAndEnabled && piece.material == Kind.Plate)
                    best = Mathf.Max(best, piece.Covers(region) * piece.Whole);
            // Takes the single best plate piece rather than combining them, so two plates over one
            // spot count no more than the better one.
            return Mathf.Clamp01(best);
        }

        /// <summary>
        /// Everything the wearer is carrying as worn armour - what it weighs now, and the
        /// worst slip of any sole on the feet in <paramref name="soleSlip"/>.
        /// </summary>
        public static float Carried(Character who, float soaked, out float soleSlip)
        {
            soleSlip = 0f;
            if (who == null) return 0f;
            who.OnBody(inactive: false, Worn);
            float carried = 0f;
            foreach (var piece in Worn)
            {
                carried += piece.Weight(soaked);
                // The worst slip of any piece counts, not only pieces on the feet. A nonzero slip
                // on any other piece would still count.
                soleSlip = Mathf.Max(soleSlip, piece.slip);
            }
            return carried;
        }

        /// <summary>
        /// What a blow from an angle leaves of the cover at its spot - as <see cref="Covers"/>,
        /// weighed by the side the blow comes from (Condition.cs 8e). From nearly under the
        /// blow there is no angle to measure, and the spot's own share is what the piece has.
        /// </summary>
        public float Covers(Hurtbox.Region region, Vector2 from, Vector2 facing)
        {
            float share = Covers(region);
            // A zero from or facing vector skips the angle and returns the bare share. Through and
            // Coverage rely on this when they pass Vector2.zero for square on.
            if (share <= 0f || from.sqrMagnitude < 0.0001f || facing.sqrMagnitude < 0.0001f) return share;
            // Blends the four side values by the blow's angle. Straight in front gives share ×
            // front. At 45° to the left (a positive sine) it gives the average of front and left.
            // Straight behind gives share × back.
            float rad = Vector2.SignedAngle(facing, from) * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            float sum = Mathf.Abs(c) + Mathf.Abs(s);
            float dir = (c > 0f ? c * front : -c * back) + (s > 0f ? s * left : -s * right);
            return share * dir / sum;
        }

        /// <summary>Mail or plate - the kinds that ring as metal when they come apart (Condition.cs 8b).</summary>
        public bool Hard => material == Kind.Plate || material == Kind.Mail;

        /// <summary>How much of <paramref name="region"/> covered - the share a hit to that spot finds armour rather than flesh.</summary>
        public float Covers(Hurtbox.Region region) => region switch
        {
            Hurtbox.Region.Head => head,
            Hurtbox.Region.Arm => arms,
            Hurtbox.Region.Leg => legs,
            _ => torso,
        };

        /// <summary>
        /// The share a blow of this kind to this body keeps once every piece it comes
        /// through has had what it would - without a place on the body to land it.
        /// </summary>
        public static float Through(Character who, WoundKind kind) =>
            Through(who, DamageMix.Of(kind), kind);

        /// <summary>
        /// The same for a blow of a given mix - each region's share weighed the way the
        /// hurtbox weighs a body (Condition.cs 8).
        /// </summary>
        public static float Through(Character who, DamageMix mix, WoundKind kind)
        {
            if (who == null) return 1f;
            who.OnBody(inactive: false, Worn);
            Worn.Sort(ByOutermost);
            float Region(Hurtbox.Region region)
            {
                WoundKind carried = kind;
                // No facing to weigh against: every piece is taken from square on.
                return Pass(Worn, region, Vector2.zero, Vector2.zero, ref carried, 1f, mix, null, false);
            }
            // The weights sum to 1. With no pieces every region gives 1, so the result is 1.
            return Region(Hurtbox.Region.Torso) * 0.55f + Region(Hurtbox.Region.Head) * 0.25f +
                   Region(Hurtbox.Region.Arm) * 0.1f + Region(Hurtbox.Region.Leg) * 0.1f;
        }

        /// <summary>The share of a blow of this kind to <paramref name="region"/> that gets through, from square on.</summary>
        public static float Through(Character who, Hurtbox.Region region, WoundKind kind)
        {
            if (who == null) return 1f;
            who.OnBody(inactive: false, Worn);
            Worn.Sort(ByOutermost);
            WoundKind carried = kind;
            return Pass(Worn, region, Vector2.zero, Vector2.zero, ref carried, 1f, DamageMix.Of(kind), null, false);
        }

        /// <summary>
        /// Every part of the body worn armour covers - what remains of each kind of blow
        /// there after every piece that takes a part of it has. Where nothing is worn the
        /// body is exactly the body. Written over <paramref name="into"/>, one row of
        /// <see cref="CoverKinds"/> to a region.
        /// </summary>
        public static void Coverage(Character who, float[] into)
        {
            if (who == null)
            {
                // With no wearer, every entry reads as fully through.
                for (int i = 0; i < into.Length; i++) into[i] = 1f;
                return;
            }
            who.OnBody(inactive: false, Worn);
            Worn.Sort(ByOutermost);
            // into needs at least 4 × CoverKinds = 16 entries. Region and WoundKind are both cast
            // from their integer values 0 to 3.
            for (int region = 0; region < 4; region++)
                for (int kind = 0; kind < CoverKinds; kind++)
                {
                    // Square on: coverage is what the spot leaves, not what the wearer
                    // happens to be looking down.
                    WoundKind carried = (WoundKind)kind;
                    into[region * CoverKinds + kind] =
                        Pass(Worn, (Hurtbox.Region)region, Vector2.zero, Vector2.zero, ref carried, 1f, DamageMix.Of((WoundKind)kind), null, false);
                }
        }

        /// <summary>
        /// How much of the body answers what rattles as it moves. For what a footfall is
        /// worth to whatever hears it (Condition.cs 37).
        /// </summary>
        public static float Clank(Character who)
        {
            if (who == null) return 0f;
            who.OnBody(inactive: false, Worn);
            float heard = 0f;
            foreach (var piece in Worn)
                if (piece.rattles)
                    heard += piece.torso + (piece.arms * 0.5f) + (piece.legs * 0.6f) + (piece.head * 0.25f);
            // Example: a rattling mail shirt with torso 1 and arms 1 gives 1.5, clamped to 1. A
            // coif alone with head 1 gives 0.25.
            return Mathf.Clamp01(heard);
        }

        /// <summary>What is left of the piece's stop - plate loses only half of it as it wears.</summary>
        public float Whole => material == Kind.Plate
            ? 1f - ((1f - Condition) * 0.5f) : Condition;

        /// <summary>
        /// What the piece can take before it is ruined - its own if its maker says so, otherwise
        /// what it is made of: plate takes several times what cloth does (Condition.cs 8, 23).
        /// </summary>
        private float Toughness => toughness > 0f ? toughness : material switch
        {
            Kind.Plate => 300f,
            Kind.Mail => 160f,
            Kind.Padded => 110f,
            Kind.Leather => 90f,
            _ => 40f,   // cloth
        };

        /// <summary>
        /// Whether a blow to the head knocks off the first knockable head piece it came down
        /// on (Condition.cs 9e). Called from the body's own hurt, after the armour has soaked
        /// what it will. Nothing goes while a piece fastened to the helmet, or a visor that is
        /// not fixed to the face, is worn.
        /// </summary>
        public static void MaybeKnockOff(Character who, Hurtbox.Region region, Vector2 direction, float damage, WoundKind kind, List<ArmorPiece> caught)
        {
            if (who == null || region != Hurtbox.Region.Head || caught == null || caught.Count == 0) return;
            // Online sessions never knock pieces off here.
            if (Net.Authority.Online) return;   // one knock-off in a fight, not a second step into one
            // How hard the hit was taken, measured against what a hard hit is for a person at all
            // (Condition.cs 9i) - a blunt one harder than an edge.
            float conviction = Mathf.Clamp01(damage / 30f) * (kind == WoundKind.Blunt ? 1.5f : 1f);

            who.OnBody(inactive: false, Worn);
            // Any worn piece that fastens the helmet, or any head-covering piece with a Visor that
            // is not fixedFace, stops the knock-off outright.
            foreach (var piece in Worn)
            {
                if (!piece.fastensHelmet)
                {
                    if (piece.head <= 0f) continue;
                    var visor = piece.GetComponent<Visor>();
                    if (visor == null || visor.fixedFace) continue;
                }
                return;
            }

            // The first piece covering the head that the blow came down on.
            ArmorPiece hit = null;
            foreach (var piece in caught)
            {
                if (piece == null || !piece.knockable || piece.head <= 0f) continue;
                hit = piece;
                break;
            }
            if (hit == null) return;

            // Random.value is below 1, so a chance of 1 or more always knocks the piece off, and a
            // chance of 0 never does.
            if (Random.value >= hit.knockChance * conviction) return;
            hit.KnockOff(who, direction);
        }

        /// <summary>
        /// Knocks the piece off its wearer, down the same path as a shed (Condition.cs 9i).
        /// </summary>
        public void KnockOff(Character who, Vector2 direction)
        {
            var outfit = who != null ? who.GetComponent<Outfit>() : null;
            // A zero direction is replaced by a random one. The shove is then 1.2 to 2.5 units
            // plus up to 0.5 of jitter.
            var shove = (direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized)
                * Random.Range(1.2f, 2.5f) + Random.insideUnitCircle * 0.5f;
            // Pieces on no layer cannot go through the Outfit, so they drop loose instead. Without
            // a wearer they land one unit below where they are.
            if (outfit != null && layer != ArmorLayer.None)
                outfit.Shed(this, shove, Random.Range(1.2f, 2.2f));
            else
                LooseArmor.Drop(this, who != null ? who.GroundY : transform.position.y - 1f,
                    shove, Random.Range(1.2f, 2.2f));
        }

        /// <summary>
        /// Puts a thrown piece on the ground like anything else dropped: sorting for the
        /// ground, and a render order that stays sorted among itself.
        /// </summary>
        public static void OntoTheGround(Transform thing)
        {
            // their own order first - whatever order its maker left their Order at is only
            // right among themselves (Condition.cs 30b).
            var renderers = new List<SpriteRenderer>(thing.GetComponentsInChildren<SpriteRenderer>(true));
            // Sorted by their own order first, so the renderers keep their relative stacking once
            // they are renumbered.
            renderers.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            // Bases run from 1500 to 3490 in steps of 10, with renderers 2 apart. A piece's first
            // five renderers therefore stay below the next possible base.
            int order = 1500 + (Random.Range(0, 200) * 10);
            for (int i = 0; i < renderers.Count; i++)
            {
                renderers[i].sortingLayerName = "GroundClutter";
                renderers[i].sortingOrder = order + (i * 2);
            }
        }

        /// <summary>
        /// Whether this piece has fallen apart - Condition reached its floor (Condition.cs 8, 8b).
        /// </summary>
        public bool Ruined { get; private set; }

        /// <summary>
        /// Takes wear for a blow that got through to it, eaten by how tough the piece is
        /// (Condition.cs 8c).
        /// </summary>
        public void Wear(float amount)
        {
            // Ruined pieces, zero or negative wear, and blows being presented by the combat
            // session leave Condition unchanged.
            if (amount <= 0f || Ruined || Net.Combat.CombatNet.Presenting) return;   // the session's own blows (Condition.cs 36d)
            // Example: 30 stopped on mail (Toughness 160) lowers Condition by 0.1875. Condition
            // never goes below 0.
            Condition = Mathf.Max(0f, Condition - (amount / Toughness));
            Net.Combat.BlowRecord.Wore(this);
            // The ruin threshold equals SetCondition's floor. SetCondition alone never ruins a
            // piece, but the next Wear on it will.
            if (Condition <= 0.001f)
                FallApart();
        }

        /// <summary>
        /// Ruined this way, the pieces worn over it are destroyed rather than dropped.
        /// </summary>
        internal void Ruin()
        {
            if (!Ruined) FallApart(told: true);
        }

        /// <summary>
        /// Breaks the piece off its wearer. Told by the session (Condition.cs 36d), the
        /// pieces worn over it are destroyed outright rather than dropped, since the drops
        /// are told separately to anyone watching.
        /// </summary>
        private void FallApart(bool told = false)
        {
            // Set first, so any Wear or Ruin reached while falling apart returns at once, and Pass
            // skips this piece from now on.
            Ruined = true;
            var who = GetComponentInParent<Character>();
            float groundY = who != null ? who.GroundY : transform.position.y - 1f;
            var outfit = who != null ? who.GetComponent<Outfit>() : null;
            if (outfit != null && layer != ArmorLayer.None)
            {
                // Every garment worn over it goes with it, each on its own sprites - worn under
                // it stays, torn and exposed (Condition.cs 8).
                foreach (var piece in outfit.TakeOff(this))
                {
                    // TakeOff may hand back this piece too; it is parted below, on its own path.
                    if (piece == this) continue;
                    if (told)
                    {
                        // the same pickup object it came off, then - destroyed with its own
                        // parent, never reparented onto the floor kept for it
                        var pickup = piece.GetComponentInParent<ItemPickup>();
                        // Destroys the whole pickup if there is one, so no empty parent is left
                        // behind.
                        Destroy(pickup != null ? pickup.gameObject : piece.gameObject);
                    }
                    else LooseArmor.Drop(piece, groundY, Random.insideUnitCircle * 0.6f, 0.6f);
                }
            }

            // Parted here, the piece flying off to lie where it ends up (Condition.cs 8, 9b).
            var direction = Random.insideUnitCircle * 0.4f + Vector2.down * 0.3f;
            // Keeps its world position while leaving the wearer, so it flies from where it was
            // worn.
            transform.SetParent(null, true);
            OntoTheGround(transform);
            FlyingPart.Launch(transform, groundY, direction, Random.Range(0.4f, 0.8f), Random.Range(-200f, 200f), false);
            // Cleared away after a while on the ground.
            DespawnFade.Schedule(gameObject, 60f, 2f);

            if (Hard) ImpactEffects.Hit(Core.Enums.HitMaterial.Metal, transform.position, direction, 0.4f, 0.5f);
        }

        /// <summary>Outermost first - plate or mail before padding or leather (Condition.cs 8).</summary>
        private static int Outermost(ArmorPiece a, ArmorPiece b)
        {
            // Compares the enum's underlying values in reverse, so Plate sorts first and Cloth
            // last. Reordering Kind changes which piece a hit meets first.
            int byMaterial = b.material.CompareTo(a.material);
            if (byMaterial != 0) return byMaterial;
            // the same material in two layers - the piece drawn over sorts out first, so that
            // that is what the hit meets (Condition.cs 9c).
            int orderOf(ArmorPiece piece) =>
                piece.TryGetComponent<SpriteRenderer>(out var sr) ? sr.sortingOrder : 0;
            // Within one material, the higher sorting order on the piece's own renderer goes
            // first. A piece with no renderer on its own object counts as 0.
            return orderOf(b).CompareTo(orderOf(a));
        }

        /// <summary>
        /// Decides a hit's damage through the wearer's armour: each piece - outermost first -
        /// takes the share of it that its spot leaves exposed, scaled by what is left of the
        /// piece, and what gets through goes on. <paramref name="caught"/> gets the pieces
        /// the hit came down on. Returns what gets through.
        /// <paramref name="kind"/> out is what is left of it - see <see cref="Pass"/>.
        /// </summary>
        public static float Take(Character who, Hurtbox.Region region, Vector2 direction, ref WoundKind kind,
            float damage, List<ArmorPiece> caught, DamageMix? mix = null)
        {
            // The pieces' faces are weighed against the side the blow came from, so the travel
            // direction is negated.
            var from = -direction;   // a chop falls downward: what it came at is the way it came from
            // What the wearer is turned toward: what the pieces' own faces are pointed at
            // (Condition.cs 8e).
            var facing = who != null ? who.FacingVector : Vector2.zero;
            // Cleared before any early return, so a caller never reads the pieces caught by an
            // earlier hit.
            caught?.Clear();
            if (who == null || damage <= 0f) return damage;

            who.OnBody(inactive: false, Worn);
            if (Worn.Count == 0) return damage;
            Worn.Sort(ByOutermost);

            // A burn never meets steel on the way: it gets through whatever the wearer had
            // on (Condition.cs 17).
            if (kind == WoundKind.Burn) return damage;

            return Pass(Worn, region, from, facing, ref kind, damage,
                mix ?? DamageMix.Of(kind), caught, wear: true);
        }

        /// <summary>How much of what a piece stops of this kind comes down on it as a crushing blow.</summary>
        private static float Impact(WoundKind kind) => kind switch
        {
            WoundKind.Cut => 0.3f,      // a cut is spread across the whole edge
            WoundKind.Stab => 0.25f,    // spread over the whole rings/plate, penetrating small areas
            WoundKind.Arrow => 0.15f,   // so soft it bruises but won't bite
            _ => 1f,                    // over its whole face
        };

        /// <summary>
        /// How hard this piece is against a blow's pierce - plate nearly wholly, padding
        /// next to nothing (Condition.cs 8e).
        /// </summary>
        public float Hardness => material switch
        {
            Kind.Plate => 0.9f,
            Kind.Mail => 0.6f,
            Kind.Leather => 0.4f,
            Kind.Padded => 0.25f,
            _ => 0.1f,   // cloth
        };

        /// <summary>
        /// How much of a blow's pierce stands against this piece - the strike's weight
        /// pressing on it, where its hardness stands against the blow. A point presses
        /// harder than the edge of a cut (Condition.cs 9h, 37c).
        /// </summary>
        private float Held(float pierce, bool point) =>
            1f - pierce * (point ? 1f : 0.4f) * (1f - Hardness);

        /// <summary>
        /// The share of a blow of this kind the piece stops where it covers.
        /// </summary>
        public float Stops(WoundKind kind) => kind switch
        {
            WoundKind.Cut => cut,
            WoundKind.Stab => stab,
            WoundKind.Arrow => arrow,
            WoundKind.Blunt => blunt,
            _ => 0f,
        };

        /// <summary>
        /// Passes a blow through the pieces covering <paramref name="region"/>, outermost
        /// first, and returns what gets through. <paramref name="kind"/> goes through in
        /// the pieces too: what a piece stops of a cut or a point lands on it as a crushing
        /// blow, and the kind left is whichever share of the blow is largest (Condition.cs 37d).
        /// </summary>
        private static float Pass(List<ArmorPiece> worn, Hurtbox.Region region, Vector2 from, Vector2 facing,
            ref WoundKind kind, float damage, DamageMix mix, List<ArmorPiece> caught, bool wear)
        {
            // Worked example: 10 damage with the mix all cut and no pierce, meeting fresh plate
            // over the whole torso (cut 0.5, blunt 0.2). 5 of the edge is stopped, and 5 × 0.3 =
            // 1.5 of that lands as crushing. The plate stops 0.3 of the crushing, which leaves cut
            // 5 and blunt 1.2. So 6.2 gets through, and it is felt as a Cut.
            mix = mix.Normalized;
            // Anything but an arrow goes through as a point checked against the stab stat, so the
            // mix's stab share is always read against either stab or arrow.
            WoundKind pass = kind == WoundKind.Arrow ? WoundKind.Arrow : WoundKind.Stab;
            float cut = damage * mix.cut, stab = damage * mix.stab, blunt = damage * mix.blunt;
            float cutTouches = Impact(WoundKind.Cut), passTouches = Impact(pass);
            foreach (var piece in worn)
            {
                if (!piece.isActiveAndEnabled || piece.Ruined) continue;
                // The angle of the blow decides how much of the spot's cover was in its way
                // (Condition.cs 8e).
                float share = piece.Covers(region, from, facing) * piece.Whole;
                if (share <= 0.001f) continue;
                // Computed from the running totals before they are lowered, so each piece sees
                // only what the pieces outside it let through. That is why Worn must already be
                // sorted outermost first.
                float cutStopped = cut * share * piece.cut * piece.Held(mix.pierce, false);
                // A point is stopped by what the piece stops of a stab or of an arrow
                // (Condition.cs 37d, 42b).
                float passStopped = stab * share * piece.Stops(pass)
                    * piece.Held(mix.pierce, true);
                // What was stopped of the edge and the point lands as a crushing blow
                // (Condition.cs 44a).
                float passBlunt = cutStopped * cutTouches + passStopped * passTouches;
                // This piece's own converted edge and point are added in before its blunt stop is
                // applied. A piece therefore soaks part of the crushing it has just turned the
                // edge into.
                float bluntStopped = (blunt + passBlunt) * share * piece.blunt;
                {
                    cut -= cutStopped;
                    stab -= passStopped;
                    // Blunt can grow from piece to piece while cut and stab only shrink. The total
                    // returned can still never exceed the damage, because each piece takes away at
                    // least as much as it adds.
                    blunt += passBlunt - bluntStopped;
                }
                // A blow from square on is caught outright; a glancing one slides off the
                // curve of the cover (Condition.cs 37b).
                if (share >= 0.5f) caught?.Add(piece);
                // Plate wears from a stopped edge or point at only PlateGlance of the amount.
                // Example: 5 stopped and 0.3 of blunt wear 5 × 0.35 + 0.3 = 2.05, which Wear then
                // divides by Toughness.
                if (wear) piece.Wear((cutStopped + passStopped) * (piece.material == Kind.Plate ? PlateGlance : 1f) + bluntStopped);
            }
            // What is felt is the flavour the most of it came as (Condition.cs 37a, 37d).
            if (blunt >= cut && blunt >= stab) kind = WoundKind.Blunt;
            else kind = stab > cut ? pass : WoundKind.Cut;
            return cut + stab + blunt;
        }
    }
}
