using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// Puts what is below up on the rock: makes a raised copy of the sprites of its children -
    /// they stay children of the rock, so anyone who gets at them gets the ones that are really
    /// there - and moves it up by as high as the rock stands.
    [ExecuteAlways]
    public class OnRock : MonoBehaviour
    {
        [Tooltip("As high as the rock under it stands.")]
        public bool followsRock = true;

        [Tooltip("Higher than that by this much, world units - something set up on something else.")]
        [Range(0f, 10f)]
        public float raise;

        // The sprites of its children, each with the copy of it shown raised - and the children
        // themselves turned off rather than let them be drawn twice.
        private readonly List<(SpriteRenderer own, SpriteRenderer shown)> _shown =
            new List<(SpriteRenderer, SpriteRenderer)>();
        private readonly List<WorldLight.HeightVolume> _volumes = new List<WorldLight.HeightVolume>();
        private GameObject _up;
        private float _height = -1f, _lookedAt;
        private int _phase;
        private static int _phases;

        /// Where the picture is being shown, if it is.
        public float Height => (followsRock && Cliff.All.Count > 0 ? Cliff.HeightAt(transform.position) : 0f)
                               + raise;

        private void OnEnable()
        {
            using (BuildTimes.Time(nameof(OnRock) + "." + nameof(OnEnable)))
            {
                // -1 means not yet looked at. It lets the first LateUpdate through and makes the
                // lift run.
                _height = -1f;
                // This spreads instances over the 16 headless frames.
                _phase = _phases++ % 16;
                Cliff.Laid += OnRockLaid;
            }
        }

        private void OnDisable()
        {
            // Cliff.Laid is static, so it is let go here or it would keep holding this component.
            Cliff.Laid -= OnRockLaid;
            Down();
        }

        private void OnRockLaid(Cliff rock)
        {
            // A rock laid may change the height here: look again.
            _height = -1f;
        }

        private void LateUpdate()
        {
            using (BuildTimes.Time("On rock"))
            {
                // Headless, the height is looked at only every sixteenth frame, staggered
                // between them, once it has been looked at at all.
                if (Core.Headless.Active && _height >= 0f && (Time.frameCount + _phase) % 16 != 0) return;
                float want = Height;
                // Unscaled time while playing; real time in the editor.
                float now = Application.isPlaying ? Time.unscaledTime : Time.realtimeSinceStartup;
                // With nothing to raise, the copies go and the children draw themselves. A height
                // of 0 lets the headless throttle apply.
                if (want <= 0.001f)
                {
                    if (_up != null) Down();
                    _height = 0f;
                    return;
                }
                if (_up == null || now > _lookedAt + 2f)
                {
                    // Copied again at most every two seconds, to pick up children added since.
                    _lookedAt = now;
                    Copied();
                }
                // Kept still runs while the height holds, so sprite, colour and flip changes
                // follow.
                if (Mathf.Approximately(want, _height)) { Kept(); return; }
                _height = want;
                // Copies are placed one by one in world space, and _up stays at the rock's origin.
                _up.transform.localPosition = Vector3.zero;        // the rock moves it, not this
                foreach (var (own, shown) in _shown)
                    if (own != null && shown != null)
                        shown.transform.position = own.transform.position + Vector3.up * want;
                // The light volumes under it are lifted with it.
                foreach (var area in _volumes)
                    if (area != null) area.lift = want;
                Kept();
            }
        }

        /// Makes the raised copy of what is under it and takes in any sprite not copied yet.
        private void Copied()
        {
            if (_up == null)
            {
                // Once _up is gone, the pairs left in _shown point at copies destroyed with it, so
                // everything is reset first.
                Down();
                _up = new GameObject("Raised Look") { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
                _up.transform.SetParent(transform, false);
                // The group sorts all copies as one unit; each copy's own order only ranks it
                // among them.
                _up.AddComponent<UnityEngine.Rendering.SortingGroup>();
            }

            // Headless, nothing is drawn, so nothing is copied.
            var own = Core.Headless.Active ? System.Array.Empty<SpriteRenderer>()
                                           : GetComponentsInChildren<SpriteRenderer>(true);
            var up = _up.GetComponent<UnityEngine.Rendering.SortingGroup>();
            foreach (var r in own)
            {
                // The copies are SpriteRenderers under this object too, so they are skipped, as
                // are sprites already paired.
                if (r == null || r.transform.IsChildOf(_up.transform) || Has(r)) continue;
                var go = new GameObject(r.name) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
                go.transform.SetParent(_up.transform, false);
                var shown = go.AddComponent<SpriteRenderer>();
                _shown.Add((r, shown));
                // Only the first sprite sets the group's layer and order.
                if (_shown.Count == 1)
                {
                    // The group sorts as the first sprite under it does.
                    up.sortingLayerID = r.sortingLayerID;
                    up.sortingOrder = r.sortingOrder;
                }
            }
            _volumes.Clear();
            GetComponentsInChildren(true, _volumes);
            // -1 matches no wanted height, so the lift is applied this same frame.
            _height = -1f;                      // and lifted on the next look
        }

        private bool Has(SpriteRenderer own)
        {
            foreach (var (o, _) in _shown) if (o == own) return true;
            return false;
        }

        /// Keeps the copies of what is under it looking like what it is now, and lets go of
        /// those whose sprite is gone or no longer under it.
        private void Kept()
        {
            for (int i = _shown.Count - 1; i >= 0; i--)
            {
                var (own, shown) = _shown[i];
                // A child moved out from under this object is let go and draws itself again.
                if (own == null || shown == null || !own.transform.IsChildOf(transform))
                {
                    if (own != null) own.forceRenderingOff = false;    // drawn itself again
                    if (shown != null) Kill(shown.gameObject);
                    _shown.RemoveAt(i);
                    continue;
                }
                var t = own.transform; var s = shown.transform;
                s.position = t.position + Vector3.up * _height;
                s.rotation = t.rotation;
                // The child's world scale over the raised look's world scale, axis by axis.
                var p = _up.transform.lossyScale; var ts = t.lossyScale;
                // A parent axis near zero counts as 1. A child at scale 2 under a look at 0.5 gets
                // 4.
                s.localScale = new Vector3(ts.x / NotNothing(p.x), ts.y / NotNothing(p.y),
                                           ts.z / NotNothing(p.z));
                shown.sprite = own.sprite;
                shown.color = own.color;
                shown.flipX = own.flipX;
                shown.flipY = own.flipY;
                shown.sharedMaterial = own.sharedMaterial;   // the lighting it answers to
                shown.sortingOrder = own.sortingOrder;
                shown.maskInteraction = own.maskInteraction;
                // The copy lives apart from the child, so it follows the child's enabled and
                // active state by hand.
                shown.enabled = own.enabled && own.gameObject.activeInHierarchy;
                // forceRenderingOff hides the child but leaves it active.
                own.forceRenderingOff = true;      // shown above, not beside
            }
        }

        private void Down()
        {
            foreach (var (own, _) in _shown)
                if (own != null) own.forceRenderingOff = false;
            _shown.Clear();
            // The light volumes back down.
            foreach (var area in _volumes) if (area != null) area.lift = 0f;
            _volumes.Clear();
            // The copies are children of _up and go with it.
            if (_up != null) Kill(_up);
            _up = null; _height = -1f;
        }

        private static float NotNothing(float v) => Mathf.Abs(v) < 0.0001f ? 1f : v;

        private static void Kill(Object thing)
        {
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }
    }
}
