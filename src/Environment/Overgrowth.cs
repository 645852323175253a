using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>A place vines grow, wherever it is put: lay one over a stretch of ground and the walls and buildings within its reach get more moss at their feet and vines up their faces, thinning out towards its edge.<para></para>
    /// It is all made when you play, from the faces the buildings already have, so what a level's builder places is this, not the vines.</summary>
    [ExecuteAlways]
    public class Overgrowth : MonoBehaviour
    {
        private const float Pixel = 0.03125f;

        /// <summary>All the overgrowths there are, for the stone shader to look at where the ground a wall is on is them.</summary>
        public static readonly List<Overgrowth> All = new List<Overgrowth>();

        /// <summary>On whenever one of them has changed, with the rectangle it is over now together with the one it left.</summary>
        public static event Action<Rect> Laid;
        /// <summary>How far out from it it reaches, world units - thinning out over the outer part.</summary>
        [Tooltip("How far out from it it reaches, world units - thinning out over the outer part.")]
        [Range(0.5f, 20)] public float radius = 4;
        /// <summary>How much more moss up the feet of the walls - as much as a wall's own at 1.</summary>
        [Tooltip("How much more moss up the feet of the walls - as much as a wall's own at 1.")]
        [Range(0, 1)] public float moss = 0.8f;
        /// <summary>How thick the vines grow along a wall: about this many to a unit of it, in the middle.</summary>
        [Tooltip("How thick the vines grow along a wall: about this many to a unit of it, in the middle.")]
        [Range(0, 3)] public float vines = 1;
        /// <summary>How far up the walls the vines climb, at most, as a share of how high each is.</summary>
        [Tooltip("How far up the walls the vines climb, at most, as a share of how high each is.")]
        [Range(0.1f, 1)] public float climb = 0.85f;
        [Range(0, 1)] public float leafiness = 0.9f;
        [Range(0, 0.3f)] public float flowers = 0.04f;
        /// <summary>Strands hanging down from the tops of the walls, about this many to a unit of wall.</summary>
        [Tooltip("Strands hanging down from the tops of the walls, about this many to a unit of wall.")]
        [Range(0, 1)] public float hanging = 0.15f;
        public int seed = 1;

        private bool _stale = true;
        private readonly List<GameObject> _pieces = new List<GameObject>();
        private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();

        /// <summary>How much more moss there is at this point: the most any of them gives, about its moss at the middle of one, fading out over its outer part. An area that needs to find which of them reach it uses <see cref="Over"/> first and <see cref="MossAt(Vector2, Overgrowth[])"/> after.</summary>
        public static float MossAt(Vector2 at)
        {
            var greatest = 0f;
            for (var i = 0; i < All.Count; i++)
            {
                var one = All[i];
                // A destroyed one still in the list compares equal to null. Switched-off ones have
                // already left it in OnDisable.
                if (one == null || one.moss <= 0) { continue; }
                greatest = Mathf.Max(greatest, one.moss * one.Strength(at));
            }
            return greatest;
        }

        /// <summary>The ones that reach across this rectangle and are switched on - the ones an area's own pixels are looked at together with, instead of every one in the world.</summary>
        public static Overgrowth[] Over(Rect ground)
        {
            var reaching = new List<Overgrowth>();
            foreach (var one in All)
            {
                if (one != null && one.isActiveAndEnabled && one.Reaches(ground)) { reaching.Add(one); }
            }
            return reaching.ToArray();
        }

        /// <summary>The same as <see cref="MossAt(Vector2)"/>, but only over those the <see cref="Over"/> of the area found reaching it.</summary>
        public static float MossAt(Vector2 at, Overgrowth[] over)
        {
            var greatest = 0f;
            foreach (var one in over) { greatest = Mathf.Max(greatest, one.moss * one.Strength(at)); }
            return greatest;
        }

        /// <summary>Whether the square it reaches over overlaps this rectangle.</summary>
        public bool Reaches(Rect ground) { return Around.Overlaps(ground); }

        /// <summary>
        /// Full strength out to 0.55 of the radius, then a smooth fall to 0 at the radius. With
        /// radius 4 that is full to 2.2, 0.5 at 3.1 and 0 from 4. It measures from _at, the place
        /// last taken, not from the live position.
        /// </summary>
        private float Strength(Vector2 at) { return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(radius * 0.55f, radius, Vector2.Distance(at, _at))); }

        /// <summary>
        /// A square of side twice the radius, centred on it. With radius 4 at (10, 0) it spans x 6
        /// to 14.
        /// </summary>
        private Rect Around { get { return new Rect((Vector2)transform.position - Vector2.one * radius, Vector2.one * radius * 2); } }
        private Vector2 _at;
        /// <summary>The rectangle the last <see cref="Laid"/> was said over - kept so moving it clears where it was as well.</summary>
        private Rect _laidOver;

        private List<VineGrower.Grown> _vines;

        private void OnEnable()
        {
            using var timed = BuildTimes.Time(nameof(Overgrowth) + "." + nameof(OnEnable));

            transform.hasChanged = false;
            // Taken before Changed, so the first strengths are measured from where it is now.
            _at = transform.position;
            // Guards against being listed twice if it is switched on again without having gone
            // off.
            if (!All.Contains(this)) { All.Add(this); }
            CastleWall.Built += OnWallBuilt;
            Changed();
        }

        private void OnDisable()
        {
            // It leaves All before Laid is said, so anything listening already finds it gone.
            All.Remove(this);
            CastleWall.Built -= OnWallBuilt;
            Clear();
            // All the vines go away with this, so the pixels it reached are decided again, which by then is with it switched off.
            Laid?.Invoke(_laidOver);
        }

        private void OnValidate() { _stale = true; }

        // A wall being built changes what there is to grow over, so the vines are decided again.
        private void OnWallBuilt(CastleWall wall) { Grow(); }

        private void LateUpdate()
        {
            if (_vines != null && Application.isPlaying) { VineGrower.Fade(_vines); }
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _at = transform.position;
                // What it covers is decided again a little later, so a run of changes lands as one.
                _stale = true;
            }
            if (!_stale) { return; }
            _stale = false;
            // The this != null check drops the call if it has been destroyed by the time it runs.
            Later.Do(this, 0, 0.2f, () => { if (this != null && isActiveAndEnabled) { Changed(); } });
        }

        /// <summary>The arrangement has changed - it is said over what it covers now and what it covered before, and the vines are grown again.</summary>
        private void Changed()
        {
            var around = Around;
            // What it was over before as well, so moving it puts that back too.
            var moved = _laidOver.width > 0 ? Rect.MinMaxRect(Mathf.Min(around.xMin, _laidOver.xMin), Mathf.Min(around.yMin, _laidOver.yMin), Mathf.Max(around.xMax, _laidOver.xMax), Mathf.Max(around.yMax, _laidOver.yMax)) : around;
            _laidOver = around;
            Laid?.Invoke(moved);
            Grow();
        }

        /// <summary>The vines are decided a fraction of a second after the moment something asks - the previous ones stay until then.</summary>
        private void Grow()
        {
            Later.Do(this, 1, 0.7f, () => { if (this != null && isActiveAndEnabled) { Grown(); } });
        }

        private static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) { return; }
            // Destroy cannot be used outside play, so editing takes DestroyImmediate.
            if (Application.isPlaying) { Destroy(thing); } else { DestroyImmediate(thing); }
        }

        private void Clear()
        {
            foreach (var piece in _pieces) { Kill(piece); }
            _pieces.Clear();
            foreach (var thing in _made) { Kill(thing); }
            _made.Clear();
            _vines = null;
            // Any child named from "Vine" goes too, even one in neither list. Going from the last
            // child keeps the indices right when DestroyImmediate removes a child at once.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                if (child.name.StartsWith("Vine")) { Kill(child.gameObject); }
            }
        }

        /// <summary>Grow them up the faces of the buildings within its reach, with a seed made from its own and where it stands, up to a limit on how many there are in all.</summary>
        private void Grown()
        {
            using var timed = BuildTimes.Time(nameof(Overgrowth) + "." + nameof(Grown));

            // Clearing comes before the play check, so outside play the vines are only taken away
            // and none are grown.
            Clear();
            if (!Application.isPlaying) { return; }
            if (vines <= 0 && hanging <= 0) { return; }
            // The seed mixes its own seed with where it stands, rounded to 1/31 of a unit, so two
            // overgrowths with the same seed in different places grow different vines, and moving
            // one by about 1/31 unit or more gives a new pattern. The sum may wrap around in int
            // arithmetic.
            var growing = new VineGrower(seed * 7919 + Mathf.RoundToInt(transform.position.x * 31) * 131 + Mathf.RoundToInt(transform.position.y * 31), vines, climb, leafiness, flowers, hanging, Strength, transform, _pieces, _made, "Vine");
            // The faces of every building switched on, wherever it is, as long as the face lies inside its reach.
            var around = Around;
            var columns = new List<(Vector2, Vector2, Vector2)>();
            var taken = 0;
            foreach (var building in Building.All)
            {
                if (building == null || !building.isActiveAndEnabled) { continue; }
                columns.Clear();
                if (!building.Faces(columns, out var ivy, out var hang)) { continue; }
                // Each column is kept if the box with its first two points as corners overlaps the
                // square. A column is still grown while the count is 400 or under, so the last one
                // can carry the count past 400.
                foreach (var (centre, direction, face) in columns) { if (Rect.MinMaxRect(Mathf.Min(centre.x, direction.x), Mathf.Min(centre.y, direction.y), Mathf.Max(centre.x, direction.x), Mathf.Max(centre.y, direction.y)).Overlaps(around) && taken <= 400) { taken += growing.Face(building, centre, direction, ivy, hang); } }
            }
            _vines = growing.grown;
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.4f, 0.75f, 0.3f, 0.7f);
            // The circle marks where its strength reaches 0. Reaches goes by the square around it.
            var centre = transform.position;
            const int sides = 32;
            var previous = centre + new Vector3(radius, 0, 0);
            for (var i = 1; i <= sides; i++)
            {
                var angle = i * Mathf.PI * 2 / sides;
                var point = centre + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * radius;
                Gizmos.DrawLine(previous, point);
                previous = point;
            }
        }
    }
}
