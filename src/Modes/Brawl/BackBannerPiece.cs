using static Core.Enums;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// A flag on a pole, drawn on the character's back and rigged like hair.
    public sealed class BackBannerPiece : MonoBehaviour
    {
        [SerializeField] int cut;
        string _built;                        // cut+colour, so Set() can leave an unchanged banner alone
        SpriteRenderer _look;                 // the flag
        HairSway _sway;
        Sprite[] _sprites;                    // 4 ways, 4 frames each
        Character _body;                      // resolved on Awake
        Arms _arms = new Arms();
        Vector3 _lastAt;                      // where the banner was last frame
        float _clock;                         // frame-picking clock, runs faster as the banner moves faster
        int _frame;
        Dir _facing = Dir.Down;

        const int InFront = 7;
        const int Behind = -6;
        const float SideBack = 0.14f;

        /// The cut the banner was built with.
        public int CutIndex => cut;

        public void Set(int cutIndex, Arms arms)
        {
            cut = cutIndex;
            _arms = arms != null ? arms.Copy() : new Arms();

            // colour too — one cut at two colours is two different rigs
            string key = cut + "|" + _arms.Key;
            if (key == _built) return;
            _built = key;
            Build();
        }

        void Awake()
        {
            _body = GetComponentInParent<Character>();
            // A random start puts each banner at a different point in its four-frame cycle.
            _clock = Random.value * 10f;
        }

        void Build()
        {
            // An unknown cut hides the flag and clears the sprites, which makes Face and
            // LateUpdate do nothing.
            if (BackBanner.CutOf(cut) == null)
            {
                if (_look != null) _look.enabled = false;
                _sprites = null;
                return;
            }

            Transform body = transform.parent;
            SpriteRenderer body0 = body != null ? body.GetComponent<SpriteRenderer>() : null;
            // Build can run before Awake has set _body, so search again, including inactive
            // parents.
            Character self = _body != null ? _body : GetComponentInParent<Character>(true);
            Transform root = self != null ? self.transform : null;
            Transform shell = root != null ? BodyKit.Find(root, "Head") : null;
            SpriteRenderer shell0 = shell != null ? shell.GetComponent<SpriteRenderer>() : null;
            // Falls back to 24 pixels per unit when the body has no sprite.
            float ppu = body0 != null && body0.sprite != null ? body0.sprite.pixelsPerUnit : 24f;
            // Placed before measuring so hair_y is taken from the banner's final position.
            transform.localPosition = new Vector3(0, -0.1f, 0);
            // Head-top height above the banner in sprite pixels, or 1 unit if there is no head
            // sprite; head top 1.5 units up at 24 ppu gives 36.
            int hair_y = Mathf.RoundToInt(((shell0 != null && shell0.sprite != null ? shell.position.y + shell0.sprite.bounds.max.y * shell.lossyScale.y : transform.position.y + 1f) - transform.position.y) * ppu);

            _sprites = BackBanner.Sprites(cut, _arms, BackBanner.PoleFor(cut, hair_y), ppu);

            // The hinge is a bare transform that sways; the flag is its child.
            if (_look == null)
            {
                GameObject hinge = new GameObject("Hinge");
                hinge.transform.SetParent(transform, false);
                _sway = hinge.AddComponent<HairSway>();
                _sway.swing = 5f; _sway.lag = 2f; _sway.wind = 3f; _sway.spring = 40f;
                // The hinge only sways in play mode.
                _sway.enabled = Application.isPlaying;

                GameObject look = new GameObject("Look");
                look.transform.SetParent(hinge.transform, false);
                _look = look.AddComponent<SpriteRenderer>();
                _look.spriteSortPoint = SpriteSortPoint.Pivot;
            }
            if (body0 != null) _look.sortingLayerID = body0.sortingLayerID;

            // Borrow the body's material, skipping the body shader itself.
            if (root != null)
                foreach (SpriteRenderer s in root.GetComponentsInChildren<SpriteRenderer>(true))
                    if (s != _look && s.sharedMaterial != null && !s.sharedMaterial.shader.name.Contains("Body"))
                        { _look.sharedMaterial = s.sharedMaterial; break; }

            _look.enabled = true;
            // Reapplies the current facing and frame so the new sprite set shows at once.
            Face(_body != null ? _body.DrawnDirection : _facing, _frame);
        }

        /// Face one of the four ways and show one of the four frames.
        public void Face(Dir facing, int frame)
        {
            _facing = facing; _frame = frame;
            // Facing and frame are kept even before a build, so Build can apply them later.
            if (_look == null || _sprites == null) return;

            int way = BackBanner.WayOf(facing);
            // Sprites are laid out way*4+frame, so way 2 frame 3 is index 11; frame is clamped to
            // 0..3.
            Sprite waved = _sprites[way * 4 + Mathf.Clamp(frame, 0, 3)];
            if (_look.sprite != waved) _look.sprite = waved;

            // Facing down the banner is seen over the body; otherwise it is behind it.
            _look.sortingOrder = facing == Dir.Down ? InFront : Behind;

            // Sideways the hinge shifts toward the back.
            float side = facing == Dir.Down || facing == Dir.Up ? 0f
                       : facing == Dir.Right ? -SideBack : SideBack;
            Transform hinge = _look.transform.parent;
            if (!Mathf.Approximately(hinge.localPosition.x, side))
                hinge.localPosition = new Vector3(side, 0, 0);
        }

        /// Advances the frame clock with movement speed and follows the body's drawn direction.
        void LateUpdate()
        {
            if (_sprites == null || _body == null) return;
            float dt = Time.deltaTime;
            Vector3 at = transform.position;
            // A zero deltaTime gives speed 0 instead of dividing by zero.
            float speed = dt > 0 ? (at - _lastAt).magnitude / dt : 0f;
            _lastAt = at;

            // Frames per second run from 2.5 at rest to 9 at 4 units/s or faster; 2 units/s gives
            // 5.75.
            _clock += dt * Mathf.Lerp(2.5f, 9f, Mathf.Clamp01(speed / 4f));
            int frame = Mathf.FloorToInt(_clock) % 4;
            if (frame != _frame || _body.DrawnDirection != _facing) Face(_body.DrawnDirection, frame);
        }
    }
}
