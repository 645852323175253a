using UnityEngine;

namespace WorldLight
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Blurs the world by height: from FROM upward, growing to its full strength at TO, drawn by a cover sprite over the camera's
    /// view. The shader is also given the local player's standing height as the floor.
    /// </summary>
    [ExecuteAlways]
    public class HeightBlur : MonoBehaviour
    {
        /// <summary>Drawn on the UI layer, behind everything else on it.</summary>
        private const int Order = -1;

        // How far up it starts, how far up it is blurred all it gets, and how far across at its most.
        [Tooltip("How high up it starts to blur, world units.")]
        [Min(0)] public float from = 2f;
        [Tooltip("How high up it is blurred all it gets.")]
        [Min(0)] public float to = 5f;
        [Tooltip("How far across it is blurred at its most, screen pixels. 0 off.")]
        [Range(0f, 6f)] public float strength = 3f;

        private SpriteRenderer _cover;
        private Material _material;

        private static readonly int FromId = Shader.PropertyToID("_BlurFrom");
        private static readonly int ToId = Shader.PropertyToID("_BlurTo");
        private static readonly int PixelsId = Shader.PropertyToID("_BlurPixels");
        private static readonly int FloorId = Shader.PropertyToID("_BlurFloor");

        private void OnDisable()
        {
            // The cover is only hidden here. LateUpdate shows it again once it should be drawn.
            if (_cover != null)
                _cover.enabled = false;
        }

        private void OnDestroy()
        {
            if (_cover != null)
                Kill(_cover.gameObject);

            if (_material != null)
                Kill(_material);
        }

        private static void Kill(Object thing)
        {
            // Destroy while playing, and at once in the editor.
            if (Application.isPlaying)
                Destroy(thing);
            else
                DestroyImmediate(thing);
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            // Under ExecuteAlways this also runs in the editor, where it only hides the cover.
            if (cam == null || !cam.orthographic || strength <= 0f || !Application.isPlaying || !Core.Detail.Effects)
            {
                // Only while playing, with an orthographic camera and effects on.
                if (_cover != null)
                    _cover.enabled = false;

                return;
            }

            // While the shader cannot be loaded, Made is tried again every frame.
            if (_cover == null && !Made())
                return;

            // Covering the camera's view, with a unit to spare on every side.
            float height = cam.orthographicSize * 2f;
            float width = height * cam.aspect;
            Vector3 at = cam.transform.position;
            // The sprite is one unit square with its pivot at the lower left, so its scale is its
            // size in units. An orthographic size of 5 at 16:9 gives a view of 17.78 by 10, drawn
            // as 19.78 by 12.
            _cover.transform.position = new Vector3(at.x - width * 0.5f - 1f, at.y - height * 0.5f - 1f, 0f);
            _cover.transform.localScale = new Vector3(width + 2f, height + 2f, 1f);
            _cover.enabled = true;

            _material.SetFloat(FromId, from);
            // To is kept above From, so that the stretch between them is never none of it: the shader cannot divide by it.
            _material.SetFloat(ToId, Mathf.Max(to, from + 0.01f));
            _material.SetFloat(PixelsId, strength);

            // The floor is the local player's standing height, never below zero, or zero where there is no player.
            Player.PlayerMovement player = Player.PlayerMovement.Local;
            _material.SetFloat(FloorId, player != null ? Mathf.Max(0f, player.standingHeight) : 0f);
        }

        /// <summary>
        /// The material of the blur shader and a cover sprite of the white texture that draws with it. True where both are made.
        /// </summary>
        private bool Made()
        {
            Shader shader = Resources.Load<Shader>("HeightBlur");
            if (shader == null)
                return false;

            // DontSave keeps the material out of any scene saved in the editor.
            _material = new Material(shader) { name = "Height Blur", hideFlags = HideFlags.DontSave };

            // A sprite one unit square, its pixels per unit being the texture's width.
            Texture2D white = Texture2D.whiteTexture;
            GameObject made = new GameObject("Height Blur") { hideFlags = HideFlags.HideAndDontSave };
            _cover = made.AddComponent<SpriteRenderer>();
            _cover.sprite = Sprite.Create(white,
                new Rect(0, 0, white.width, white.height), Vector2.zero, white.width);
            _cover.sprite.hideFlags = HideFlags.DontSave;
            _cover.sharedMaterial = _material;
            _cover.sortingLayerName = "UI";
            _cover.sortingOrder = Order;

            return true;
        }
    }
}
