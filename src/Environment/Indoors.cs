using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// The lighting of an indoor room: while the local player is inside a room the world around
    /// it goes dark and that room stays lit. The room's sights and blocks are handed to the dark
    /// shader as globals.
    public class Indoors : MonoBehaviour
    {
        /// The sorting order of the dark pieces in the UI layer.
        const int Order = 1;
        /// <summary>
        /// The dark squares reach this far past the room's edges.
        /// </summary>
        const float Far = 400f;

        /// The shader's own cap too (it is a fixed array).
        const int MaxSights = 8;

        const float Depth = 0.6f;
        const float EyeHeight = 1.25f;
        const float Sees = 5f;

        static int _sightCount;
        static int _blockCount;

        /// The dark material, made once from the IndoorsDark shader.
        static Material _material;

        static readonly int KeptId = Shader.PropertyToID("_IndoorsKept");
        static readonly int DarkId = Shader.PropertyToID("_IndoorsDark");
        static readonly int EyeId = Shader.PropertyToID("_IndoorsEye");
        static readonly int SightsId = Shader.PropertyToID("_IndoorsSights");
        static readonly int SightCountId = Shader.PropertyToID("_IndoorsSightCount");
        static readonly int BlocksId = Shader.PropertyToID("_IndoorsBlocks");
        static readonly int BlockCountId = Shader.PropertyToID("_IndoorsBlockCount");
        static readonly int DepthId = Shader.PropertyToID("_IndoorsDepth");
        static readonly int IntoId = Shader.PropertyToID("_IndoorsSightRooms");

        /// Two vectors a sight and two a block, as they came in pairs.
        static readonly Vector4[] Sights = new Vector4[MaxSights * 2];
        /// <summary>
        /// Blocks are capped by the same count as sights, since Copy stops at MaxSights pairs.
        /// </summary>
        static readonly Vector4[] Blocks = new Vector4[MaxSights * 2];

        /// The room beneath each sight.
        static readonly float[] Into = new float[MaxSights];

        static Indoors _instance;

        /// Declares the room the player is in for this frame, with its sights and blocks.
        public static void Keep(SpriteRenderer room, List<Vector4> sights, List<Vector4> blocks, List<float> into = null)
        {
            // Only whole pairs are taken, and at most MaxSights of them. An odd last vector is
            // dropped. Old entries past the count stay in the arrays; only the counts mark how
            // many are current.
            _sightCount = Copy(sights, Sights);
            _blockCount = Copy(blocks, Blocks);

            // Sights with no listed room get 0.
            for (var at = 0; at < MaxSights; at++)
                Into[at] = into != null && at < into.Count ? into[at] : 0f;

            // Made on the first Keep and kept across scene loads.
            if (_instance == null)
            {
                var antechamber = new GameObject("Indoors");
                DontDestroyOnLoad(antechamber);
                _instance = antechamber.AddComponent<Indoors>();
            }

            _wanted = room;
            // The room is lit only while Keep is called every frame.
            _wantedAt = Time.frameCount;
        }

        static int Copy(List<Vector4> from, Vector4[] to)
        {
            var count = 0;
            for (var at = 0; at + 1 < from.Count && count < MaxSights; at += 2, count++)
            {
                to[count * 2] = from[at];
                to[count * 2 + 1] = from[at + 1];
            }

            return count;
        }

        /// Sets up a dark piece: sorted in the UI layer, transparent black, off, with the dark material.
        public static void Over(SpriteRenderer dark)
        {
            // Starts transparent and disabled; LateUpdate shows it once darkness is needed.
            dark.sortingLayerName = "UI";
            dark.sortingOrder = Order;
            dark.color = new Color(0f, 0f, 0f, 0f);
            dark.enabled = false;

            // If the shader is missing, the pieces keep their default material.
            if (_material == null)
            {
                var shader = Resources.Load<Shader>("IndoorsDark");
                if (shader != null)
                    _material = new Material(shader)
                    {
                        name = "Indoors Dark",
                        hideFlags = HideFlags.DontSave
                    };
            }

            if (_material != null)
                dark.sharedMaterial = _material;
        }

        static SpriteRenderer _wanted;
        /// <summary>
        /// Far enough in the past that nothing counts as declared at start.
        /// </summary>
        static int _wantedAt = -10;
        SpriteRenderer _shown;

        /// The dark's ease: 0 lifted, 1 down.
        float _dark;

        readonly SpriteRenderer[] _round = new SpriteRenderer[4];

        void Awake()
        {
            var square = Texture2D.whiteTexture;
            // Pixels per unit equal to the texture's width makes a 1x1-unit sprite pivoted at its
            // bottom-left corner, so Place can scale it to span from and to directly.
            var white = Sprite.Create(square, new Rect(0, 0, square.width, square.height), Vector2.zero, square.width);
            for (var at = 0; at < _round.Length; at++)
            {
                var piece = new GameObject("Dark");
                piece.transform.SetParent(transform, false);
                _round[at] = piece.AddComponent<SpriteRenderer>();
                _round[at].sprite = white;
                Over(_round[at]);
            }
        }

        void LateUpdate()
        {
            // A room that stopped being declared stops being lit after a frame without a declaration.
            var lit = _wanted != null && Time.frameCount - _wantedAt <= 1;

            // Switching rooms hides the old one at once, with no fade between them.
            if (lit && _shown != _wanted)
            {
                if (_shown != null)
                    _shown.enabled = false;
                _shown = _wanted;
            }

            // At 3.5 per second a full fade takes about 0.29 seconds.
            _dark = Mathf.MoveTowards(_dark, lit ? 1f : 0f, Time.deltaTime * 3.5f);

            if (_dark <= 0f || _shown == null)
            {
                Shader.SetGlobalFloat(DarkId, 0f);
                if (_shown != null)
                    _shown.enabled = false;
                _shown = null;
                foreach (var piece in _round)
                    piece.enabled = false;
                return;
            }

            var black = new Color(0f, 0f, 0f, _dark);
            _shown.color = black;
            _shown.enabled = true;

            var bounds = _shown.bounds;
            var from = (Vector2)bounds.min;
            var to = (Vector2)bounds.max;
            Shader.SetGlobalVector(KeptId, new Vector4(from.x, from.y, to.x, to.y));
            Shader.SetGlobalFloat(DarkId, _dark);

            var reader = Player.PlayerMovement.Local;
            // With no local player the sight count sent is 0, and the eye is not updated.
            var sights = reader != null ? _sightCount : 0;
            if (reader != null)
                Shader.SetGlobalVector(EyeId,
                    new Vector4(reader.transform.position.x, reader.GroundY, EyeHeight + reader.standingHeight, Sees));
            Shader.SetGlobalVectorArray(SightsId, Sights);
            Shader.SetGlobalFloatArray(IntoId, Into);
            Shader.SetGlobalFloat(SightCountId, sights);
            Shader.SetGlobalVectorArray(BlocksId, Blocks);
            Shader.SetGlobalFloat(BlockCountId, _blockCount);
            var depth = Depth;
            Shader.SetGlobalFloat(DepthId, depth);

            // Four dark squares around the room, one off each of its edges.
            Place(_round[0], new Vector2(from.x - Far, from.y - Far), new Vector2(from.x, to.y + Far), black);
            Place(_round[1], new Vector2(to.x, from.y - Far), new Vector2(to.x + Far, to.y + Far), black);
            Place(_round[2], new Vector2(from.x, from.y - Far), new Vector2(to.x, from.y), black);
            Place(_round[3], new Vector2(from.x, to.y), new Vector2(to.x, to.y + Far), black);
        }

        /// <summary>
        /// Lifts the dark, so nothing stays dark after this is gone.
        /// </summary>
        void OnDestroy() => Shader.SetGlobalFloat(DarkId, 0f);

        static void Place(SpriteRenderer piece, Vector2 from, Vector2 to, Color black)
        {
            piece.transform.position = new Vector3(from.x, from.y, 0f);
            piece.transform.localScale = new Vector3(to.x - from.x, to.y - from.y, 1f);
            piece.color = black;
            piece.enabled = true;
        }
    }
}
