using UnityEngine;
using Core;

namespace Player
{
    /// <summary>
    /// Follows the player's face lock across the scene, drawn at the locked body's feet: a ring that
    /// fades in while a live body is locked and fades out when the lock goes.
    ///
    /// It swells when a lock is newly taken or the locked body parries, and turns green and pulses
    /// faster while that body holds a full block.
    ///
    /// A Default-shader sprite on the GroundClutter sorting layer.
    /// </summary>
    public class LockRing : MonoBehaviour
    {
        /// <summary>
        /// The texture is 21 rows, one more than Height, to fit the edge drawn a row below the
        /// line.
        /// </summary>
        const int Width = 40, Height = 20;
        const float Ppu = 32;
        /// <summary>
        /// Angles within 22 degrees of 0, 90, 180 and 270 are skipped, leaving four arcs of 46
        /// degrees each.
        /// </summary>
        const float Gap = 22;   // degrees of arc dropped at each cardinal

        // Off the bright feet the characters are drawn on - a ring the colour of the cobbles is
        // gone.
        static readonly Color Light = new Color(1, 0.96f, 0.88f);
        static readonly Color Edge = new Color(0.05f, 0.04f, 0.04f);
        // What a full block shows - green.
        static readonly Color ParryGreen = new Color(0.35f, 1, 0.45f);

        /// <summary>
        /// Starts at negative infinity, so the first parry is always seen as new.
        /// </summary>
        float _parrySeen = float.NegativeInfinity;

        PlayerMovement _player;
        int _localSeen;
        SpriteRenderer _ring;
        Character _on;
        float _shown;   // how far in the fade has run
        float _settle;  // how far the ring has still to tighten

        float _nextPlayerLook;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Make()
        {
            if (Headless.Active) return;
            // Only one ring is made; none at all on a headless process.
            if (FindAnyObjectByType<LockRing>() == null) new GameObject("Lock Ring").AddComponent<LockRing>();
        }

        void Awake()
        {
            DontDestroyOnLoad(gameObject);   // kept across scene loads
            // The 2D unlit sprite shader, or the built-in sprite one where it is missing.
            Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            _ring = gameObject.AddComponent<SpriteRenderer>();
            _ring.sprite = Ring();
            _ring.sharedMaterial = new Material(shader) { name = "Lock Ring", hideFlags = HideFlags.HideAndDontSave };
            _ring.sortingLayerName = "GroundClutter";
            _ring.sortingOrder = 50;
            _ring.enabled = false;
        }

        static Sprite Ring()
        {
            Texture2D t = new Texture2D(Width, 21, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color[] px = new Color[Width * 21];
            // With Width 40 and Height 20: the centre is (19.5, 9.5) and the radii are 19.5 and
            // 9.5, so the ellipse reaches columns 0 to 39 and rows 0 to 19.
            const float cx = Width / 2f - 0.5f, cy = Height / 2f - 0.5f;
            const float rx = Width / 2f - 0.5f, ry = Height / 2f - 0.5f;

            // Two passes: a dark edge one pixel below, then the light line over it, so the ring reads
            // on light and dark ground alike. The texture is a pixel taller than the ring to hold both.
            for (int pass = 0; pass < 2; pass++)
                for (float a = 0; a < 360; a += 0.5f)
                {
                    if (Mathf.Abs(Mathf.DeltaAngle(a, Mathf.Round(a / 90) * 90)) < Gap) continue;
                    float rad = a * Mathf.Deg2Rad;
                    int x = Mathf.RoundToInt(cx + Mathf.Cos(rad) * rx);
                    // The +1 moves the line to rows 1 to 20, so the edge at y - 1 stays at row 0
                    // or above.
                    int y = Mathf.RoundToInt(cy + Mathf.Sin(rad) * ry) + 1;   // clear of the bottom edge
                    if (pass == 0) px[(y - 1) * Width + x] = Edge; else px[y * Width + x] = Light; // outline, then the line within it
                }
            t.SetPixels(px);
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, Width, 21), new Vector2(0.5f, 0.5f), Ppu);
        }

        void LateUpdate()
        {
            // A few times a second, not per frame, while no player is found - or at once when the
            // local body changes.
            if (_player == null && Time.unscaledTime >= _nextPlayerLook || Net.Bodies.LocalBinding.Changed(ref _localSeen))
            {
                _nextPlayerLook = Time.unscaledTime + 0.25f;
                _player = PlayerMovement.Find();
            }
            Character locked = _player != null && _player.IsAlive ? _player.FaceLock : null;
            // A dead body, or a downed NPC, counts as no lock.
            if (locked != null && !(locked.IsAlive && (!(locked is NpcBrain npc) || !npc.Downed))) locked = null;
            float dt = Time.unscaledDeltaTime;
            // Locked again after letting go is a fresh lock: start visibly, not from wherever
            // the last one had faded to.
            if (locked != null && locked != _on) { _on = locked; _settle = 1; if (_shown < 0.01f) _shown = 0.01f; }
            // Fades in at 7 per second, about 0.14 s, and out at 4 per second, 0.25 s. Unscaled
            // time keeps it running while the game is paused.
            _shown = Mathf.MoveTowards(_shown, locked != null ? 1 : 0, dt * (locked != null ? 7f : 4f));
            _settle = Mathf.MoveTowards(_settle, 0, dt * 5f);
            // The locked body is let go only once the fade is done, so a fading ring still follows
            // it.
            if (_shown <= 0 || _on == null)
            {
                _ring.enabled = false;
                _on = null;
                return;
            }
            // A parry not seen yet swells the ring again.
            if (_on.LastBlockWasParry && _on.LastBlockTime > _parrySeen)
            {
                _parrySeen = _on.LastBlockTime;
                // Max keeps a larger swell that is still running from being cut short.
                _settle = Mathf.Max(_settle, 0.7f);
            }
            // A full block held turns the ring green and quickens its pulse.
            bool guarded = _on.FullBlock;
            // The ring spans the body with a little to spare; the sprite is Width px at its Ppu.
            float scale = (_on.Radius * 2 + 0.4f) / (Width / Ppu) * (1 + _settle * _settle * 0.6f);
            // The alpha pulses from 0.7 to 1.0 at 14 rad/s while guarded, and from 0.4 to 0.6 at 3
            // rad/s otherwise.
            float pulse = guarded ? 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 14) : 0.5f + 0.1f * Mathf.Sin(Time.unscaledTime * 3);
            transform.position = new Vector3(_on.transform.position.x, _on.GroundY + _on.standingHeight, 0);
            transform.localScale = new Vector3(scale, scale, 1);
            Color c = guarded ? ParryGreen : Color.white;
            c.a = pulse * _shown;
            _ring.color = c;
            _ring.enabled = true;
        }
    }
}
