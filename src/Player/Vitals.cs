/*
 * Decides, once a wound has been made, whether the hit also struck something vital, and carries
 * out what that does. Depth gives how far each wound kind reaches. Struck turns that depth, the
 * damage and a luck factor into odds, rolls for the head, the torso or a limb's artery, then
 * passes the result to Apply. Apply can also be called alone with a result already rolled, and
 * with decided false it leaves out the brain's killing damage and the heart's fall. Open deepens
 * the wound's bleeding for each hit that opens one.
 */
using UnityEngine;
using Net.Combat;

namespace Player
{
    /// <summary>
    /// What one hit does to a man beyond the flesh it found - where it went in, and
    /// what that kind of wound does at the depth it reached: the brain or the throat
    /// in the head, the heart, a lung or the gut in the torso, an artery in a limb.
    /// 
    /// The depth is how far it went in, 0 to about 1.7.
    /// </summary>
    public static class Vitals
    {
        /// <summary>
        /// Cuts the odds to 0.35 of normal for a body Dismemberment spares, and is also the
        /// shallowest depth of an arrow's short roll.
        /// </summary>
        const float PlayerLuck = 0.35f;

        /// <summary>
        /// Keys for the Impairment claims, shared by every man, so a second heart or lung hit
        /// replaces its own earlier claim instead of adding another.
        /// </summary>
        static readonly object Heart = new object();
        static readonly object Lung = new object();

        /// <summary>The depth a wound of that kind strikes at, 0 for a kind that does not.</summary>
        public static float Depth(WoundKind? kind)
        {
            switch (kind)
            {
                case WoundKind.Arrow:
                    // Arrows land 30% shallow (0.35 to 0.65), 10% deep (1.3 to 1.7), and the other
                    // 60% between 0.8 and 1.2.
                    float roll = Random.value;
                    if (roll < 0.3f) return Random.Range(PlayerLuck, 0.65f);
                    if (roll > 0.9f) return Random.Range(1.3f, 1.7f);
                    return Random.Range(0.8f, 1.2f);
                case WoundKind.Stab:
                    return Random.Range(0.85f, 1.25f);
                case WoundKind.Cut:
                    return 0.5f;
                default:
                    return 0f;
            }
        }

        public static VitalHit Struck(Damagable body, Character who, Wounds.Wound made, WoundKind kind,
                                      float depth, float damage, Vector2 direction)
        {
            if (body == null || who == null || made == null || depth <= 0f
                || damage < 6f || kind == WoundKind.Blunt || kind == WoundKind.Burn) return VitalHit.None;

            // Odds are depth × force × luck: a stab at depth 1.0 for 25 damage gives 1 × 1 × 1 =
            // 1, so the torso's heart roll is 6%, and 12.5 damage halves every chance.
            float luck = Dismemberment.Spares(who) ? PlayerLuck : 1f;

            float force = Mathf.Clamp01(damage / 25f);
            bool point = kind == WoundKind.Stab || kind == WoundKind.Arrow;

            VitalHit found;
            switch (made.region)
            {
                case Hurtbox.Region.Head:
                    found = Head(who, point, kind == WoundKind.Arrow, depth * force * luck);
                    break;

                case Hurtbox.Region.Torso:
                    found = Torso(point, depth * force * luck);
                    break;

                default:
                    // Any region but head or torso rolls only for an artery: a cut to a leg at
                    // depth 0.5 for 12.5 damage gives 0.14 × 0.6 × 0.5 × 0.5 = 0.021, about 2%.
                    float inReach = (made.region == Hurtbox.Region.Leg ? 0.14f : 0.09f)
                        * (point ? 1f : 0.6f) * depth * force * luck;
                    found = Random.value < inReach ? VitalHit.Artery : VitalHit.None;
                    break;
            }

            Apply(found, body, who, made, direction, decided: true);
            return found;
        }

        /// <summary>
        /// What a vital hit does once it has already been rolled.
        /// </summary>
        public static void Apply(VitalHit found, Damagable body, Character who, Wounds.Wound made,
                                 Vector2 direction, bool decided)
        {
            if (body == null || who == null) return;

            switch (found)
            {
                case VitalHit.Brain:
                    // A wound's part is used, falling back to the man's own transform; with no
                    // wound, the child named Head is searched for.
                    var head = made != null ? (made.part != null ? made.part.transform : who.transform) : FindHead(who);

                    Blood.Spurt(head != null ? head : who.transform, who, -direction, 0.6f, 1f);
                    // Damage one more than the health left, dealt only when decided.
                    if (decided) body.Suffer(body.Health + 1f);
                    break;

                case VitalHit.Throat:
                    Open(made, 6f, 90f);
                    var neck = who.GetComponentInChildren<ActiveRagdoll>(true);
                    if (neck != null) neck.CutThroat(direction, 2.5f);
                    break;

                case VitalHit.Heart:
                    Open(made, 12f, 120f);
                    if (who.Impairment != null)
                    {
                        who.Impairment.Set(Heart, Impairment.Part.Breath, 1f);
                        who.Impairment.Set(Heart, Impairment.Part.Legs, 0.7f);
                    }

                    var fall = decided ? who.GetComponentInChildren<FallOver>(true) : null;
                    if (fall != null) fall.Fall(direction, 30f, -1f, false);
                    break;

                case VitalHit.Lung:
                    Open(made, 2.5f, 90f);
                    // Reads the combined breath, which includes this lung's own earlier claim, so
                    // each further lung hit raises it by 0.6, up to 1.
                    if (who.Impairment != null)
                        who.Impairment.Set(Lung, Impairment.Part.Breath,
                                           Mathf.Min(1f, 0.6f + who.Impairment[Impairment.Part.Breath]));

                    var chest = FindHead(who);
                    if (chest != null) Blood.Spurt(chest, who, who.FacingVector + Vector2.down * 0.3f, 3f, 1f);
                    break;

                case VitalHit.Gut:
                    Open(made, 1.6f, 150f);
                    break;

                case VitalHit.Artery:
                    if (made != null) Open(made, made.region == Hurtbox.Region.Leg ? 5f : 3.5f, 45f);
                    break;
            }
        }

        /// <summary>
        /// The head's roll: the brain for an arrow, the throat for a body with an active ragdoll.
        /// </summary>
        static VitalHit Head(Character who, bool point, bool arrow, float odds)
        {
            if (arrow && Random.value < 0.25f * odds) return VitalHit.Brain;

            if (who.GetComponentInChildren<ActiveRagdoll>(true) != null)
                if (Random.value < (arrow ? 0.2f : point ? 0.15f : 0.12f) * odds) return VitalHit.Throat;

            return VitalHit.None;
        }

        static VitalHit Torso(bool point, float odds)
        {
            // Each roll draws a fresh value and the first to succeed wins, so a heart skips the
            // lung and gut rolls, and only a point can reach the gut.
            if (Random.value < (point ? 0.06f : 0.02f) * odds) return VitalHit.Heart;
            if (Random.value < (point ? 0.22f : 0.06f) * odds) return VitalHit.Lung;
            if (point && Random.value < 0.25f * odds) return VitalHit.Gut;

            return VitalHit.None;
        }

        static void Open(Wounds.Wound made, float harder, float seconds)
        {
            if (made == null) return;

            // Multiplies the bleed rate and lengthens, never shortens, the time left; the total is
            // kept at least that long and the severity at least 0.8.
            made.bleed *= harder;
            made.bleedLeft = Mathf.Max(made.bleedLeft, seconds);
            made.bleedTotal = Mathf.Max(made.bleedTotal, made.bleedLeft);
            made.severity = Mathf.Max(made.severity, 0.8f);
        }

        static Transform FindHead(Character who)
        {
            // Takes the first transform named exactly Head, inactive ones included; the lung's
            // spurt comes from this transform too.
            foreach (var part in who.GetComponentsInChildren<Transform>(true))
                if (part.name == "Head") return part;

            return null;
        }
    }
}
