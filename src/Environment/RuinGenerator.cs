using UnityEngine;
using System.Collections.Generic;
using WorldLight;

namespace Environment
{
    /// <summary>
    /// A place no-one holds any more, laid by its seed - the place of a building
    /// that is NOT standing any more: fallen in, grown over, charred. The
    /// generator sits ON the building it ruins, so there is nothing to wire up;
    /// what it changes on the building is put back on clear.
    /// </summary>
    public class RuinGenerator : PlaceGenerator
    {
        [Tooltip("The building it ruins. Empty: the one it is on.")] public Building building;
        [Tooltip("No building: the footprint it stood on, round this object - a house long gone, or one laid out elsewhere.")] public List<Vector2> footprint = new List<Vector2>();

        // what the building was before the generator did anything to it - put
        // back on clear, so the house is what it always was
        [SerializeField, HideInInspector] bool kept;
        [SerializeField, HideInInspector] bool wasRoofless;
        [SerializeField, HideInInspector] float wasRuined, wasCharred, wasOvergrowth, wasMoss;
        [SerializeField, HideInInspector] HeightVolume.RoofShape wasRoof;

        public RuinSettings ruin = new RuinSettings();

        /// <summary>The building this ruins: the one given, or the one it stands on.</summary>
        public Building Target => building != null ? building : GetComponent<Building>();

        protected override void Lay(GenPlan into, GenRoll roll)
            => RuinPlan.Lay(into, ruin, roll, Footprint());

        /// <summary>The round the building stands on: its own, or the footprint this ruin is given.</summary>
        public List<Vector2> Footprint()
        {
            Building b = Target;
            HeightVolume hv = b != null ? b.GetComponent<HeightVolume>() : null;
            if (hv == null)
                return footprint != null && footprint.Count >= 3 ? footprint : null;
            // The volume's world offset from this object, so the footprint comes out round this
            // object.
            Vector2 off = (Vector2)(hv.transform.position - transform.position);
            if (hv.shape == HeightVolume.Shape.Polygon && hv.points != null && hv.points.Count >= 3)
                return hv.points.ConvertAll(p => p + off);
            // A polygon with fewer than three points falls through to the box of the volume's
            // size.
            return hv.shape == HeightVolume.Shape.Barrel
                ? Geo.Round(off, hv.radius, hv.radius * hv.depth, 10, null, 0.15f)
                : Geo.Box(off, hv.size.x, hv.size.y);
        }

        public override void Generate(bool hooks)
        {
            Building b = Target;
            if (b != null)
            {
                HeightVolume hv = b.GetComponent<HeightVolume>();
                // Snapshot only once, or a second Generate would keep the ruined values as the
                // originals.
                if (!kept)
                {
                    kept = true;
                    wasRoofless = b.roofless; wasRuined = b.ruined; wasCharred = b.charred;
                    wasOvergrowth = b.overgrowth; wasMoss = b.moss;
                    wasRoof = hv != null ? hv.roof : HeightVolume.RoofShape.None;
                }
                var look = RuinPlan.Look(ruin);
                b.roofless = look.roofless;
                b.ruined = look.ruined;
                b.charred = look.charred;
                // the overgrowth and moss never drop below what the shell
                // already had
                b.overgrowth = Mathf.Max(wasOvergrowth, look.weeds);
                b.moss = Mathf.Max(wasMoss, look.moss);
                // A roofless ruin gets a flat roof; otherwise the kept roof goes back, so lowering
                // decay brings the roof back.
                if (hv != null) hv.roof = look.roofless ? HeightVolume.RoofShape.Flat : wasRoof;
            }
            // The building's look is set before the plan is laid.
            base.Generate(hooks);
        }

        public override void Clear()
        {
            Building b = Target;
            if (b != null && kept)
            {
                b.roofless = wasRoofless; b.ruined = wasRuined; b.charred = wasCharred;
                b.overgrowth = wasOvergrowth; b.moss = wasMoss;
                HeightVolume hv = b.GetComponent<HeightVolume>();
                if (hv != null) hv.roof = wasRoof;
                // Cleared so the next Generate snapshots the building afresh.
                kept = false;
            }
            base.Clear();
        }
    }

    /// <summary>What a ruin is made of. <b>Decay</b> is how far gone it is: a fire takes the roof first, collapse next, abandoned last and keeps its walls.</summary>
    [System.Serializable]
    public class RuinSettings
    {
        public RuinCause cause;

        [Tooltip("How far gone: 0 only just left, 1 a few wall stumps in the brambles.")]
        [Range(0f, 1f)] public float decay = 0.5f;

        [Tooltip("How grown over: weeds, nettles, brambles, saplings.")]
        [Range(0f, 1f)] public float overgrown = 0.5f;
    }

    /// <summary>
    /// The lay of a ruin - a place no-one holds any more. The building
    /// underneath is made roofless, ruined, charred and mossed (see
    /// <see cref="Look"/>), and the plan lays what is left around it: fallen
    /// wall-stone, rubble, scraps, ash where it burnt, weeds and leaves where
    /// it has grown over.
    /// </summary>
    public static class RuinPlan
    {
        /// <summary>
        /// What a ruin of this cause and decay looks like, the one place the
        /// building's look is read from: roofless, charred, and how far each only
        /// just happened. The plan draws the look from this and
        /// <see cref="RuinGenerator.Generate"/> writes it onto the building, so the
        /// two cannot tell their account of the same look apart.
        /// </summary>
        public static (bool roofless, float ruined, float charred, float weeds, float moss) Look(RuinSettings s)
        {
            bool fire = s.cause == RuinCause.Fire;
            // the roof goes first (a fire or a fall takes it; an abandoned roof is
            // only gone once the place is no use at all), the walls next, later
            bool roofless = fire ? s.decay > 0.15f : s.cause == RuinCause.Collapse ? s.decay > 0.3f : s.decay > 0.65f;
            // Collapse at decay 0.5 gives (0.5 - 0.3) * 1.3 = 0.26; fire at decay 1 gives 1.105,
            // clamped to 1.
            float ruined = roofless ? Mathf.Clamp01((s.decay - (fire ? 0.15f : 0.3f)) * 1.3f) : 0f;
            float charred = fire ? Mathf.Lerp(0.55f, 1f, s.decay) : 0f;
            // Weeds at overgrown 0.5 and decay 0.5 give 0.5 * 0.8 = 0.4; moss runs 0.4 to 0.9 on
            // decay alone.
            return (roofless, ruined, charred, Mathf.Clamp01(s.overgrown * (0.4f + s.decay * 0.8f)), Mathf.Clamp01(0.4f + s.decay * 0.5f));
        }

        public static void Lay(GenPlan plan, RuinSettings s, GenRoll roll, List<Vector2> foot)
        {
            if (foot == null || foot.Count < 3) foot = Geo.Box(Vector2.zero, 6f, 4f);
            Rect box = Geo.Bounds(foot);
            bool fire = s.cause == RuinCause.Fire;
            var look = Look(s);

            // This is the bounding box's area, not the polygon's.
            float area = box.width * box.height;
            // Every piece draws from the one roll, so adding, removing or reordering a draw
            // changes everything a seed lays after it.
            if (look.roofless)
            {
                // the fallen upper courses: the wall-stone loose where it fell
                // inside the shell - charred pieces where it burnt
                int courses = Mathf.Clamp(Mathf.RoundToInt(area / 6f * (0.6f + s.decay)), 1, 7);
                for (int i = 0; i < courses; i++)
                {
                    Vector2 at = Inside(foot, box, roll, 0.6f);
                    // This is null unless it burnt and a charred part is available; then one of
                    // the four plain names is picked.
                    string flint = fire ? GenParts.Any(roll, GenParts.Charred) : null;
                    plan.Put(flint ?? roll.Pick("IGC3", "IGC4", "doska 3", "doska 4"),
                             at, roll.Chance(0.5f), 0f);
                }
                // Area 24 at decay 0.5 gives round(1.5) + 1 = 3 heaps, kept within 1 to 5.
                int rubble = Mathf.Clamp(Mathf.RoundToInt(area / 8f * s.decay) + 1, 1, 5);
                for (int i = 0; i < rubble; i++)
                {
                    Vector2 at = Inside(foot, box, roll, 0.5f);
                    // a loose heap on the floor - the rubble the place's own
                    // parts already carry, where there is one
                    string rub = GenParts.Any(roll, GenParts.Rubble);
                    if (rub != null) plan.Put(rub, at, roll.Chance(0.5f), 0f);
                    else StackPlan.Lay(plan, new StackSettings
                    {
                        kind = StackKind.Stones, shape = StackShape.Heap, size = new Vector2(1.6f, 0.8f),
                        tiers = 2, tidy = 0.1f, workplace = false
                    }, roll, at, 0f, "Rubble");
                }
                StackPlan.Scatter(plan, roll,
                    fire ? new[] { "kamienky 3", "kamienky 4", "dreveny fragment 10", "dreveny fragment 19", "drevene fragmenty 2" } : GenParts.Scraps,
                    box.center, box.width * 0.4f, box.height * 0.35f, Mathf.RoundToInt(area / 3f));
                if (fire) plan.Ground("ash", "Ash", Geo.Round(box.center, box.width * 0.42f, box.height * 0.4f, 10, roll), 0f);
            }

            // the courses of the shell that are down - the wall-stone fallen
            // out along the walls, loose in the brambles
            int fallen = Mathf.RoundToInt(s.decay * 6f);
            for (int i = 0; i < fallen; i++)
            {
                int edge = roll.Int(0, foot.Count - 1);
                // The modulo joins the last point back to the first, so the closing edge can be
                // picked too.
                Vector2 a = foot[edge], b = foot[(edge + 1) % foot.Count];
                Vector2 on = Vector2.Lerp(a, b, roll.Range(0.15f, 0.85f));
                Vector2 out_ = (on - box.center).normalized;
                Vector2 at = on + out_ * roll.Range(0.4f, 0.9f);
                string rub = GenParts.Any(roll, GenParts.Rubble);
                plan.Put(rub != null && roll.Chance(0.6f) ? rub : GenParts.Any(roll, GenParts.Stone),
                         at, roll.Chance(0.5f), 0f);
            }

            // the wall the brambles have broken through - a gap in a corner
            // course, where the place has been a long while gone
            if (s.decay > 0.4f && roll.Chance(0.7f))
            {
                // The gap stands 0.6 outside the box on the left or right and is flipped when on
                // the right.
                Vector2 gap = new Vector2(roll.Chance(0.5f) ? box.xMin - 0.6f : box.xMax + 0.6f,
                                          roll.Range(box.yMin, box.yMax));
                plan.Put(fire ? (GenParts.Any(roll, GenParts.Charred) ?? "IGC4") : roll.Pick("IGC3", "IGC4"),
                         gap, gap.x > box.center.x, 0f);
            }

            // what fell off the place in front of it - a broken wheel, a
            // plank, a bit of pottery: the small things that have no other row
            Vector2 debris = new Vector2(box.center.x + roll.Range(-0.3f, 0.3f) * box.width, box.yMin - 1.2f);
            StackPlan.Scatter(plan, roll,
                new[] { "Wheel_Broken", "IGC320", "kos", "vyrivka", "fragmenty 1", "fragmenty 3", "tanier 4" },
                debris, box.width * 0.5f, 0.6f, 2 + Mathf.RoundToInt(s.decay * 2f));

            // the growing-over: the ground, the floor the place had, and what the
            // weeds have grown up out of
            if (s.overgrown > 0.05f)
            {
                // Overgrown 0.5 gives cover 1.2, so the outer weeds reach 1.2 past the half-box
                // across and 0.96 back.
                float cover = 0.6f + s.overgrown * 1.2f;
                plan.Ground("weeds", "Weeds round the ruin",
                            Geo.Round(box.center + new Vector2(0f, -0.3f), box.width * 0.5f + cover, box.height * 0.5f + cover * 0.8f, 12, roll),
                            s.overgrown);
                if (look.roofless)
                    plan.Ground("weeds", "Weeds in the shell",
                                Geo.Round(box.center, box.width * 0.38f, box.height * 0.34f, 9, roll),
                                s.overgrown * (0.5f + s.decay * 0.5f));
                // the weeds and tall grass grown up out of it
                int stalks = Mathf.RoundToInt(s.overgrown * 8f);
                StackPlan.Scatter(plan, roll, GenParts.Weeds, box.center, box.width * 0.6f + 0.5f, box.height * 0.6f + 0.4f, stalks);
            }

            // a place abandoned to nature has the leaves of a long autumn in it
            if (s.cause == RuinCause.Abandoned && !look.roofless)
                StackPlan.Scatter(plan, roll, GenParts.Leaves, box.center + new Vector2(0f, -box.height * 0.5f - 0.6f), box.width * 0.4f, 0.4f, 2);
        }

        /// <summary>A point inside the footprint, inset from the edge a little so the fallen bits do not hang over the outline.</summary>
        private static Vector2 Inside(List<Vector2> foot, Rect box, GenRoll roll, float margin)
        {
            for (int i = 0; i < 20; i++)
            {
                Vector2 p = new Vector2(roll.Range(box.xMin + margin, box.xMax - margin),
                                        roll.Range(box.yMin + margin, box.yMax - margin));
                if (Geo.Inside(foot, p)) return p;
            }
            // After 20 misses it settles on the box centre, which is not tested against the
            // outline.
            return box.center;
        }
    }
}
