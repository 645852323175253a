using UnityEngine;

namespace Environment
{
    /// <summary>A churchyard inside a wall or fence: a path from the gate to the church door, a
    /// round bone house in the grounds, a cross and a shrine, a tree, a bench by the church, and
    /// rows of graves of different ages, one of them open with a spade beside it.</summary>
    public static class ChurchyardPlan
    {
        public static void Lay(GenPlan plan, ChurchyardSettings s, GenRoll roll)
        {
            // The minimum size keeps the insets used below positive: 2.7 for the bone house, and
            // 1.3 and 1.1 for the grave rows.
            var W = Mathf.Max(8f, s.size.x); var D = Mathf.Max(6f, s.size.y);
            var ch = s.church;
            // A church only counts if its rectangle is over 0.5 in both width and height.
            bool hasChurch = ch.width > 0.5f && ch.height > 0.5f;
            // playable-ish footprint of the church itself
            Rect churchKeep = hasChurch ? new Rect(ch.xMin - 1.4f, ch.yMin - 0.9f, ch.width + 2.6f, ch.height + 1.8f) : Rect.zero;

            // ---- the walls, and the gate in it ----
            Vector2 gate = GateAt(s.gateSide, W, D, s.gateAlong);
            // The gate point must exist before the walls, because the wall gap is cut around it.
            Walls(plan, s, roll, W, D, gate);

            // ---- the path from the gate to the church door ---------------------------------
            var path = new System.Collections.Generic.List<Vector2> { gate };
            Vector2 door = hasChurch ? new Vector2(ch.xMin - 0.3f, ch.center.y) : Vector2.zero;
            // The door moves to the church's lower face only when a bottom-wall gate lies within
            // the church's x span, 0.6 inside each end; otherwise it stays 0.3 left of the church,
            // halfway up.
            bool doorOnHouse = hasChurch && s.gateSide == 1 && gate.x > ch.xMin + 0.6f && gate.x < ch.xMax - 0.6f;
            if (doorOnHouse) door = new Vector2(gate.x, ch.yMin - 0.2f);
            if (hasChurch)
            {
                // A bend 1.2 left of the door and 60% of the way up keeps the path off the
                // church's corner. A left-wall gate already faces the door, so it needs no bend.
                // E.g. gate (0,-5), door (-2.3,1) gives a bend at (-3.5,-1.4).
                if (s.gateSide != 0 && !doorOnHouse) path.Add(new Vector2(door.x - 1.2f, gate.y + (door.y - gate.y) * 0.6f));
                path.Add(door);
            }
            plan.Ground("path", "Path to the door", path, 0.9f);

            // ---- the bone house, out in the grass -------------------------------------------
            Vector2 bone = Vector2.zero; bool boneSpot = false;
            if (s.boneHouse)
            {
                float halfW = W * 0.5f - 2.7f, halfD = D * 0.5f - 2.7f;
                var candidates = new[] { new Vector2(halfW, -halfD), new Vector2(halfW, 0f), new Vector2(halfW, halfD), new Vector2(-halfW, halfD),
                                         new Vector2(0f, halfD), new Vector2(-halfW, -halfD) };
                foreach (var c in candidates)
                {
                    // not on the church's footprint or on the gate, and there has to be room to get around it
                    float dx = Mathf.Max(0f, Mathf.Max(ch.xMin - c.x, c.x - ch.xMax)), dy = Mathf.Max(0f, Mathf.Max(ch.yMin - c.y, c.y - ch.yMax));
                    // The first candidate, in list order, that is over 2.6 from the church's
                    // rectangle and over 3.5 from the gate wins. If none qualifies, there is no
                    // bone house.
                    if (halfW > 0f && halfD > 0f && (!hasChurch || dx * dx + dy * dy > 2.6f * 2.6f) && (c - gate).magnitude > 3.5f) { bone = c; boneSpot = true; break; }
                }
            }
            if (boneSpot)
            {
                plan.builds.Add(new GenBuild {
                    prefab = "Buildings/Round Tower Roofed", name = "Bone house", points = new System.Collections.Generic.List<Vector2> { bone },
                    radius = 1.9f, height = 3.2f, roof = GenRoof.Cone, rise = 2.2f, roofing = "Shingles", wall = "PaleStone",
                    moss = 0.6f + s.age * 0.3f, grime = 0.4f });
                // with no church, the graves keep off the bone house instead
                churchKeep = hasChurch ? churchKeep : new Rect(bone.x - 2.4f, bone.y - 2.4f, 4.8f, 4.8f);
                plan.Ground("path", "Path to the bone house", new System.Collections.Generic.List<Vector2> { hasChurch ? new Vector2(ch.center.x, ch.yMin - 0.9f) : gate, bone + new Vector2(bone.x > 0 ? -1.6f : 1.6f, -1.4f) }, 0.85f);
            }
            // the bone house's spot, or far away when there is none
            Vector2 karner = boneSpot ? bone : new Vector2(10000f, 10000f);

            // ---- the cairn and the cross ----------------------------------------------------
            Vector2 spot = hasChurch ? new Vector2(ch.xMin - 3.2f, ch.center.y + D * 0.2f) : new Vector2(0f, D * 0.15f);
            if (s.cross)
            {
                plan.Put(GenParts.First("Cross_Roofed", "Cross_Cairn"), spot);
                plan.Spot("pray at the cross", GenUse.Pray, spot + new Vector2(0f, -0.6f), 90f, posture: GenPosture.Kneel, task: GenTask.Pray).At(GenWhen.Day);
                // The shrine stands 2.2 inside the gate and 1.8 along the wall.
                plan.Put(GenParts.First("Shrine_Wood", "Shrine_Stone"), gate + Inward(s.gateSide) * 2.2f + Along(s.gateSide) * 1.8f);
            }

            // ---- a tree, because there always is one ----------------------------------------
            Vector2 tree = new Vector2(-W * 0.5f + 2.2f, D * 0.5f - 2f);
            // when the bone house holds that corner, the tree stands below it instead
            if (boneSpot && (tree - bone).magnitude < 2.6f) tree = new Vector2(tree.x, bone.y - 2.6f);
            plan.Put("Trees/Tree", tree);

            // ---- graves ---------------------------------------------------------------------
            Graves(plan, s, roll, W, D, churchKeep, ch, hasChurch, gate, karner, spot, tree);

            // ---- a bench by the church ------------------------------------------------------
            if (hasChurch)
            {
                // The bench is jittered up to 1 either side of the church's centre, just below its
                // lower face.
                Vector2 b = new Vector2(ch.center.x + roll.Range(-1f, 1f), ch.yMin - 0.55f);
                plan.Put(GenParts.Any(roll, GenParts.Bench), b);
                plan.Spot("bench by the church", GenUse.Sit, b + new Vector2(0f, -0.05f), 270f, posture: GenPosture.Sit, task: GenTask.Rest)
                    .From(new Vector2(0f, -0.4f));
            }

            plan.Ground("private", "Churchyard", Geo.Box(Vector2.zero, W, D, 0f), 0.3f);
        }

        // ------------------------------------------------------------------ pieces

        static Vector2 GateAt(int side, float W, float D, float along)
        {
            switch (side)
            {
            // Along is measured from the wall's middle, so 0 is centred and ±0.5 is a corner. E.g.
            // W 20, along .25 on the bottom gives (5, -D/2).
            case 0: return new Vector2(-W * 0.5f, D * along);     // left wall
            case 1: return new Vector2(W * along, -D * 0.5f);     // bottom wall
            case 2: return new Vector2(W * 0.5f, D * along);      // right wall
            default: return new Vector2(W * along, D * 0.5f);     // top wall
            }
        }
        static Vector2 Inward(int side) { return side == 0 ? Vector2.right : side == 1 ? Vector2.up : side == 2 ? Vector2.left : Vector2.down; }
        static Vector2 Along(int side) { return side % 2 == 0 ? Vector2.up : Vector2.right; }

        /// <summary>Four walls (stone, or a fence) with a gateway out of one of them.</summary>
        static void Walls(GenPlan plan, ChurchyardSettings s, GenRoll roll, float W, float D, Vector2 gate)
        {
            if (s.wall == ChurchyardWall.None) return;
            Vector2 sw = new Vector2(-W * .5f, -D * .5f), se = new Vector2(W * .5f, -D * .5f), ne = new Vector2(W * .5f, D * .5f), nw = new Vector2(-W * .5f, D * .5f);
            // The sides are listed in gate-side order, so i matches s.gateSide: 0 left, 1 bottom,
            // 2 right, 3 top.
            var sides = new[] { (nw, sw), (sw, se), (se, ne), (ne, nw) };   // left, bottom, right, top
            float openW = 1.8f;
            for (int i = 0; i < 4; i++)
            {
                var (a, b) = sides[i];
                var segs = new System.Collections.Generic.List<(Vector2 p, Vector2 q)>();
                if (i == s.gateSide)
                {
                    // leave a gap around the gate point
                    Vector2 along = (b - a).normalized;
                    segs.Add((a, gate - along * openW * 0.5f));
                    segs.Add((gate + along * openW * 0.5f, b));
                }
                else segs.Add((a, b));
                foreach (var (p, q) in segs)
                {
                    // This drops the stubs left when the gate gap sits close to a corner.
                    if ((q - p).magnitude < 0.6f) continue;
                    if (s.wall == ChurchyardWall.Stone)
                    {
                        // This offsets both edges by 0.25, making a wall 0.5 thick centred on the
                        // line.
                        Vector2 unit = (q - p).normalized, bW = new Vector2(-unit.y, unit.x) * 0.25f;
                        plan.builds.Add(new GenBuild { prefab = "Buildings/Stone Wall", name = "Churchyard wall",
                            points = new System.Collections.Generic.List<Vector2> { p - bW, q - bW, q + bW, p + bW }, height = 1.3f, roof = GenRoof.None, wall = "PaleStone",
                            plain = true, moss = 0.5f + s.age * 0.4f, grime = 0.3f });
                    }
                    else plan.Ground("wattle", "Churchyard fence", new System.Collections.Generic.List<Vector2> { p, q }, 0.3f);
                }
            }
        }

        /// <summary>Rows of graves across the yard, busier near the church, kept off the church,
        /// the gate, the bone house's lane, the cross and the tree. Older ones settle into bare
        /// mounds; one is left open.</summary>
        static void Graves(GenPlan plan, ChurchyardSettings s, GenRoll roll, float W, float D, Rect keep, Rect church, bool hasChurch, Vector2 gate, Vector2 karner, Vector2 cross, Vector2 tree)
        {
            // Lerp clamps age, so density stays between 0.25 and 0.92.
            float density = Mathf.Lerp(0.25f, 0.92f, s.age);
            bool openGraveMade = false; bool mournPlaced = false; int decorCount = 0;
            // the stretch of ground the graves are laid across, in rows
            float x0 = -W * .5f + 1.3f, x1 = W * .5f - 1.3f, y0 = -D * .5f + 1.1f, y1 = D * .5f - 0.9f;
            Vector2 nearHouse = hasChurch ? new Vector2(church.xMax, church.center.y) : new Vector2(W * .3f, 0f);

            // Rows run from the top wall down, with random spacing, so the count differs each
            // roll.
            for (float y = y1; y >= y0; y -= roll.Range(1.05f, 1.25f))
            {
                for (float x = x0; x <= x1; x += roll.Range(1.45f, 1.75f))
                {
                    var g = new Vector2(x + roll.Range(-.12f, .12f), y + roll.Range(-.1f, .1f));
                    if (keep.Contains(g)) continue;
                    if ((g - gate).magnitude < 2.4f) continue;                       // the gate stays clear
                    // The bone house's lane spans 2.8 either side in x, from 2.6 below it to 5.5
                    // above. With no bone house it sits at 10000, so it filters nothing.
                    if (Mathf.Abs(g.x - karner.x) < 2.8f && g.y > karner.y - 2.6f && g.y < karner.y + 5.5f) continue; // the bone house's lane
                    if (s.cross && (g - cross).magnitude < 1.8f) continue;
                    if ((g - tree).magnitude < 1.8f) continue;
                    // chance of being a grave at all: closer to the church and on its lower side = busier
                    float near = hasChurch ? Mathf.Clamp01(1f - (g - church.center).magnitude / (W * .55f)) : .5f;
                    // Only a smaller y than the church centre gets the bonus; the other side is
                    // slightly penalised.
                    float northward = hasChurch ? (g.y < church.center.y ? .25f : -.1f) : 0f;
                    float chance = near * .6f + northward + .25f;
                    // Adding 0.35 and clamping means most graves near the church's lower side pass
                    // at the full density. E.g. near .5 and below the church gives .8 + .35,
                    // clamped to 1. A far spot above it gives .15 + .35 = .5, half the density.
                    if (!roll.Chance(density * Mathf.Clamp01(chance + .35f))) continue;

                    float age = Mathf.Clamp01(near * .8f + roll.Range(-.35f, .35f) + s.age * .3f);
                    // Graves within W·.25 of the church's right side get most of the settlement's
                    // wealth; the rest get 15%.
                    float wealth = (g - nearHouse).magnitude < W * .25f ? s.wealth * .9f : s.wealth * .15f;
                    // One draw picks the marker tier. E.g. wealth .8 gives an iron cross below .12
                    // and bronze from .12 to .8.
                    float coin = roll.Range(0f, 1f);

                    // Only one young grave (age under .5) is ever opened. The continue skips its
                    // mound and marker.
                    if (!openGraveMade && roll.Chance(.15f + (1f - near) * .2f) && age < .5f)
                    {
                        openGraveMade = true; Open(plan, roll, g); continue;     // a fresh dug-out grave
                    }
                    Mound(plan, roll, g, age);
                    // Up to 1 + round(2·wealth) tablets, so 1 to 3, and only within W·.2 of the
                    // church's right side.
                    if (decorCount < 1 + Mathf.RoundToInt(s.wealth * 2) && (g - nearHouse).magnitude < W * .2f && roll.Chance(s.wealth * .5f))
                    {
                        decorCount++; plan.Put(roll.Pick("IGC66", "IGC67"), g + new Vector2(.1f, 0f)); continue;   // a square tablet stone
                    }
                    if (coin < wealth * .15f) plan.Put("IGC73", g + new Vector2(.1f, 0f));                          // an iron cross
                    else if (coin < wealth) plan.Put(roll.Pick("IGC70", "IGC71", "IGC71"), g + new Vector2(-.5f, .1f)); // bronze tablets
                    else if (age > .8f && roll.Chance(.4f)) plan.Put("IGC72", g);                                    // a russet plague cross, all weathered
                    else if (age > .7f && roll.Chance(.35f)) { /* a bare mound with nothing on it */ }
                    else plan.Put(roll.Chance(.78f) ? "kriz" : roll.Pick("dreveny nahrobok", "IGC68"), g + new Vector2(-.5f, .05f));             // carved cross or cairn with a cross

                    if (age < .35f && roll.Chance(.25f)) plan.Put(roll.Pick("pot 1", "vaza 1", "drziak sviecky"), g + new Vector2(.35f, -.22f));
                    else if (age > .6f && roll.Chance(.45f)) { string w = GenParts.Any(roll, GenParts.Weeds) ?? "IGC390"; plan.Put(w, g + new Vector2(roll.Range(-.3f, .5f), roll.Range(-.2f, .2f))); }
                    // The mourning spot goes on the first grave younger than .25, and only that
                    // one.
                    if (!mournPlaced && age < .25f) { mournPlaced = true; plan.Spot("mourn", GenUse.Pray, g + new Vector2(.15f, -.55f), 90f, posture: GenPosture.Kneel, task: GenTask.Pray).At(GenWhen.Day); }
                }
            }
            // if no grave was left open, one is dug near the top wall
            if (!openGraveMade) Open(plan, roll, new Vector2(W * .3f, D * .5f - 1.6f));
            // a basket by the bone house once the yard is old enough
            if (karner.x < 1000f && s.age > .4f) plan.Put(GenParts.Any(roll, GenParts.Basket) ?? "kos", karner + new Vector2(-1.4f, -1.5f));
            // a few old mounds along the inside of the top wall
            for (float x = x0; x <= x1; x += roll.Range(1.1f, 1.6f))
            {
                var g = new Vector2(x, D * .5f - .55f);
                // Top-wall mounds appear more often as the yard ages, at up to half the chance.
                if (!roll.Chance(s.age * .5f) || keep.Contains(g)) continue;
                Mound(plan, roll, g, roll.Range(.6f, 1f));
            }
        }

        /// <summary>One grave's earthen mound, fading with age; the oldest leave no mound at all.</summary>
        static void Mound(GenPlan plan, GenRoll roll, Vector2 g, float age)
        {
            // Graves aged .75 or more leave no mound. The value passed rises from .05 to .7 over
            // ages 0 to .75, e.g. age .375 gives .375.
            if (age < .75f) plan.Ground("dirt", "Grave", Geo.Round(g + new Vector2(.15f, 0f), .55f + 0f, .24f, 8, null, .15f), Mathf.Lerp(.05f, .7f, age / .75f));
        }

        /// <summary>One dug-out grave with its earth heaped beside it, a few fragments, a spade,
        /// and a spot where someone digs by day.</summary>
        static void Open(GenPlan plan, GenRoll roll, Vector2 g)
        {
            plan.Ground("mud", "Open grave", Geo.Round(g + new Vector2(.15f, 0f), .6f, .22f, 8, null, .15f), 0f);
            plan.Ground("dirt", "Grave earth", Geo.Round(g + new Vector2(.2f, .45f), .7f, .25f, 8, roll, .15f), 0f);
            plan.Put("fragmenty 1", g + new Vector2(.9f, .45f));
            plan.Put("lopata", g + new Vector2(.75f, -.35f));
            // Digging needs the grave and the spade, and only runs from 7 to 17 by day.
            plan.Spot("dig", GenUse.Work, g + new Vector2(-.2f, -.45f), 90f, posture: GenPosture.Stand, task: GenTask.Dig)
                .Work(new Vector2(.3f, .4f)).Needs("grave", "spade").At(GenWhen.Day).Hours(7f, 17f);
        }
    }
}
