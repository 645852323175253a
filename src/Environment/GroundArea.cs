using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;

namespace Environment
{
    //  ONE AREA OF GROUND IN THE VILLAGE. Drop several of these in the village scene, give each a kind, a place and a size, and the whole village changes together: under each one the low ground is re-laid for that kind of ground, and the grass is thinned out and coloured right across it.

    [ExecuteAlways]
    public class GroundArea : MonoBehaviour
    {
        public enum Kind
        {
            [Tooltip("Stones of every size, mossy boulders, wiry grass between.")]
            LooseStone,
            [Tooltip("Trodden mud and straw, hay, feathers, droppings, puddles - nettles round the edge.")]
            Farmyard,
            [Tooltip("Deep in leaves, moss, roots and fungi, ferns - no grass.")]
            ForestFloor,
            [Tooltip("A dung heap: dung and old straw, bones and broken pots, rank weeds round it and flies over it.")]
            Midden,
            [Tooltip("Where wood is split and stacked: chips, bark and sawdust, sticks, the ground trodden to mud.")]
            WoodYard,
            [Tooltip("The mud round a well or a trough: trodden, puddled, lush at the rim.")]
            WellMud,
            [Tooltip("A beech wood's floor: a deep carpet of fallen leaves and nothing growing through it.")]
            BeechLitter,
            [Tooltip("Under fir and beech, and in the ravines: ferns thick, moss over the stones and roots, toadstools.")]
            FernMoss,
            [Tooltip("An acid ridge under oak, birch and pine: bilberry and heather, bracken gone rusty, thin grass.")]
            Heath,
            [Tooltip("Fallen leaves blown together and lying where they caught: along a verge, against a wall or a fence, in a ditch.")]
            Leaves,
            [Tooltip("Ground trodden bare by feet and hooves: at a gate, round a well, at a crossroads, down to a ford.")]
            Trodden,
        }

        public Kind kind = Kind.Farmyard;

        [Tooltip("How far it reaches, world units - an oval that wide and that deep.")]
        public Vector2 size = new Vector2(4, 3);

        [Tooltip("How ragged its edge is.")]
        [Range(0, 1)]
        public float ragged = 0.5f;

        [Tooltip("How much of what it has there is, against the usual.")]
        [Range(0.2f, 2)]
        public float amount = 1;

        //  When something wants more than the oval - a ground that follows a path, a midden that fits the hollow it has scooped out - it can be handed the shape itself: how strongly the ground stands at a point. While that is set, nothing judges the shape by the oval any more.
        public Func<Vector2, float> shaped;

        //  The standing ground the overlays have been working to - so Changed() can say where to look for what moved.
        private Rect was;

        //  The area's own low ground.
        private PolygonCollider2D ground;

        //  The area's middle, captured from the transform where it may be read.
        private Vector2 at;

        public static readonly List<GroundArea> All = new List<GroundArea>();

        public Vector2 Middle => at;
        public Rect Area => new Rect(at - size * 0.5f, size);

        //  What this ground is underfoot, by its kind; where the kind has no material of its own the answer is nothing.
        public GroundMaterial? Underfoot => kind switch
        {
            Kind.LooseStone => GroundMaterial.Gravel,
            Kind.Farmyard or Kind.Midden or Kind.WellMud => GroundMaterial.Mud,
            Kind.WoodYard or Kind.Trodden => GroundMaterial.Dirt,
            _ => null,
        };

        //  Whether the grass keeps growing on this ground at all.
        public bool Grows => kind == Kind.LooseStone || kind == Kind.WoodYard || kind == Kind.FernMoss || kind == Kind.Heath || kind == Kind.Leaves;

        //  How strongly this one ground is at the point - the middle less one round the edge - so that where two are there the strongest of them is the answer, and the overlays give way to one another by the strength instead of drawing one straight over the other. The shaped ground being what is there where that is set.
        public float Strength(Vector2 at)
        {
            if (shaped != null) return shaped(at);
            return Oval(at, this.at, size, ragged);
        }

        //  The ground measured as the oval it is: how far in from the edge the point is, the edge being a little lopsided and a little grainy so it is not a drawn line, and the value being what holds from the middle until near the edge and then falls off to nothing past it.
        public static float Oval(Vector2 at, Vector2 middle, Vector2 size, float ragged)
        {
            var half = size * 0.5f;
            var from = (at - middle);
            // Distance out in oval units: 0 at the middle, 1 on the edge of the size. A point
            // halfway to the edge along x gives 0.5.
            var out_ = Mathf.Sqrt((from.x * from.x) / (half.x * half.x) + (from.y * from.y) / (half.y * half.y));
            var seed = middle.x * 0.31f + middle.y * 0.17f;
            // Two grains of noise, a coarse one of at most ±0.3 × ragged and a fine one of at most
            // ±0.125 × ragged, push the edge in or out. The seed comes from the middle, so two
            // areas never share one edge, and moving an area redraws its edge.
            var bend = (Mathf.PerlinNoise(at.x * 1.1f + seed, at.y * 1.1f) - 0.5f) * ragged * 0.6f + (Mathf.PerlinNoise(at.x * 3.3f - seed, at.y * 3.3f) - 0.5f) * ragged * 0.25f;
            // Full strength holds while 1 - out_ + bend is at least 0.35, which is out to 0.65
            // with no bend. With out_ = 0.8 and no bend, the strength is 0.2 / 0.35 ≈ 0.57.
            return Mathf.Clamp01((1 - out_ + bend) / 0.35f);
        }

        //  The ground at a point - the GroundArea whose oval is there, the strongest of them where more than one is - so what stands on it can say what it is standing on: the grass that calls it gravel, the footstep that calls it dirt instead of grass, the lay that calls it mud. Nothing there answers nothing - the village green's regular ground.
        public static GroundArea At(Vector2 at, out float strength)
        {
            GroundArea found = null;
            strength = 0;
            foreach (var area in All)
            {
                if (area == null) continue;
                // Only points inside the area's rect are asked at all, so a shaped ground, or an
                // edge bent outward, counts for nothing past the rect.
                if (!area.Area.Contains(at)) continue;
                var s = area.Strength(at);
                // Strictly greater, so on a tie the earlier area in All keeps it, and a strength
                // of 0 everywhere gives null.
                if (s > strength) { strength = s; found = area; }
            }
            return found;
        }

        //  The areas a place lies inside, into a given list.
        public static void Over(Rect ground, List<GroundArea> into)
        {
            into.Clear();
            foreach (var area in All)
            {
                if (area == null) continue;
                // By the rects only, so an area whose oval never reaches the place is still handed
                // over.
                if (!area.Area.Overlaps(ground)) continue;
                into.Add(area);
            }
        }

        private void OnEnable()
        {
            using (BuildTimes.Time("GroundArea.OnEnable"))
            {
                // Cleared so the first look over does not take enabling for a move.
                transform.hasChanged = false;
                at = transform.position;
                if (!All.Contains(this)) All.Add(this);
                was = Area;
                Ground();
                // Redrawn only after was holds the new rect, so the overlays look at where the
                // area now stands.
                Changed(was);
                LookOver.Add(Watched);
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
            if (ground != null) ground.enabled = false;
            // The old rect is redrawn so the grass grows back where this ground was.
            Changed(was);
        }

        private void OnValidate()
        {
            // Keeps both half-sizes above zero, since Oval divides by them.
            size = Vector2.Max(size, Vector2.one * 0.5f);
            if (!isActiveAndEnabled) return;
            // The old place is redrawn first, then the new one, so both lose or get what changed.
            // at has to be set before was, because Area reads it.
            Changed(was);
            at = transform.position;
            was = Area;
            Ground();
            Changed(was);
        }

        //  The ground can be dragged about or moved from a component in the editor or in play - this asks whether it has, and on a ground that has changes the overlays follow.
        private void Moved()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            // Same order as in OnValidate: the old rect, then the new.
            Changed(was);
            at = transform.position;
            was = Area;
            Ground();
            Changed(was);
        }

        //  What changed says once the area is changed or moved or set back.
        private static void Changed(Rect area)
        {
            Grass.Regrow(area);
            GroundClutter.Repaint(area);
        }

        //  The low ground under the area: for one as tramped and worn as this - a farmyard, a midden, a wood-yard, the ground round a well - so, by its own floor of the kind it is.
        private void Ground()
        {
            var material = Underfoot;
            if (ground == null)
            {
                // A child already named Ground is taken up again, so enabling again never adds a
                // second one.
                var existing = transform.Find("Ground");
                var low = existing != null ? existing.gameObject : new GameObject("Ground") { hideFlags = HideFlags.DontSave };
                low.transform.SetParent(transform, false);
                ground = low.GetComponent<PolygonCollider2D>();
                if (ground == null) ground = low.AddComponent<PolygonCollider2D>();
                ground.isTrigger = true;
            }
            ground.transform.localPosition = Vector3.zero;
            // Kinds with no material have no footstep area at all.
            ground.enabled = material.HasValue;
            if (!material.HasValue) return;
            var floor = ground.GetComponent<Audio.FootstepSoundMaterial>();
            if (floor == null) floor = ground.gameObject.AddComponent<Audio.FootstepSoundMaterial>();
            floor.material = material.Value;
            floor.priority = 3;
            //  The oval the ground lies in, as this one's points - a handful, a shape round enough not to turn into a long thin strip.
            var points = new Vector2[20];
            for (int i = 0; i < points.Length; i++)
            {
                var angle = (float)i / points.Length * Mathf.PI * 2;
                // Radius 0.35 × size, which is 0.7 of the half-size. For a 4 × 3 area that gives
                // half-axes of 1.4 and 1.05, about where Oval is still at full strength. It always
                // follows the oval, even while shaped is set.
                points[i] = new Vector2(Mathf.Cos(angle) * size.x * 0.35f, Mathf.Sin(angle) * size.y * 0.35f);
            }
            ground.pathCount = 1;
            ground.SetPath(0, points);
        }

        //  Each ground gets its turn at being looked over, a share of them at a time, so a drag shows on what grows there.
        private static int lookAt;

        private static readonly Action Watched = () =>
        {
            // All.Count is checked on every step, since All can empty while this runs.
            for (int steps = LookOver.Share(All.Count); steps > 0 && All.Count > 0; steps--)
            {
                lookAt = LookOver.Next(lookAt, All.Count);
                var area = All[lookAt];
                if (area != null && area.isActiveAndEnabled) area.Moved();
            }
        };
    }
}
