using System;
using System.Collections.Generic;
using Modding;
using Core;
using UnityEngine;
using UnityEngine.U2D.Animation;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The valley's steep places, made as rock down its hillsides. The faces come as
    /// polylines from Resources/Relief/Ledges.json: open ones become hillside ledges and
    /// closed ones become rock filling their outline. Each is made as a Cliff near the view
    /// and taken away again once the view is far from it.
    ///
    /// A Cliff is copied into a hidden stage for each face, then moved under the ledges' root.
    /// The relief's heights are also handed to the shaders, and the land round the view is made.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class ValleyRelief : MonoBehaviour
    {
        [Tooltip("What each steep place is made as - a hillside ledge.")]
        public Cliff ledge;
        [Tooltip("What each truly steep patch is made as - one rock face filling its whole outline. Empty: the ledge is used.")]
        public Cliff area;
        [Tooltip("The wood each of the valley's woods is made from - its kinds, spacing and the rest set by its zone.")]
        public ForestArea wood;
        [Tooltip("The steep places get their ledges of rock.")]
        public bool ledges = true;
        [Tooltip("The valley's woods, fields, meadows and pastures made round the view.")]
        public bool land = true;
        [Tooltip("This scene's own heights, a relief file as Resources/Relief/Valley.bytes is - empty, the valley's.")]
        public TextAsset relief;

        /// <summary>
        /// The one valley here, set when enabled and cleared when disabled.
        /// </summary>
        public static ValleyRelief Active { get; private set; }

        /// <summary>
        /// Something the game is still fetching for here - the land off the heights alone
        /// while its grass and rock wait - true so the stage holds its reveal back till
        /// it's there too, not only the heights.
        /// </summary>
        public static bool Busy =>
            Active != null && Application.isPlaying && (Active._grassWanted || (Active._valleyLand?.Busy ?? false));
        bool _grassWanted;
        ValleyLand _valleyLand;

        void OnEnable()
        {
            Active = this;
            Relief.Use(relief);
            Relief.Changed += Remake;
            ViewLod.Moved += LandShown;
            // Only edit mode settles on view moves. In play LateUpdate settles every frame, and
            // the unsubscribe in OnDisable is harmless when this was never added.
            if (!Application.isPlaying) ViewLod.Moved += LandSettle;
            Publish();
            Make();
            Land();
            LandMade();
        }

        void LandMade()
        {
            // The previous land is cleared before a new one replaces it.
            _valleyLand?.Clear();
            // Land needs both the toggle and a wood.
            _valleyLand = land && wood != null ? new ValleyLand(transform, wood) : null;
            LandSettle();
        }

        /// <summary>
        /// Land's prefabs find their own place in the valley's regions, as the view
        /// moves and is fetched for - and the ledges are settled to match.
        /// </summary>
        void LandSettle()
        {
            _valleyLand?.Settle();
            LedgeSettle();
        }

        void LateUpdate()
        {
            using (BuildTimes.Time("Valley relief")) TimedLateUpdate();
        }

        void TimedLateUpdate()
        {
            // Edit mode is driven by ViewLod.Moved and not by frames.
            if (!Application.isPlaying) return;
            if (_grassWanted) PublishGrass();
            _valleyLand?.Settle();
            var seen = ViewLod.Seen;
            // Re-settles once the view has shifted more than 4 in x and y together, such as 3
            // right and 2 up. It also re-settles when it has never settled (width 0 after Make),
            // or when some in range were left for a later frame.
            if (Mathf.Abs(seen.x - _ledgeSeen.x) + Mathf.Abs(seen.y - _ledgeSeen.y) > 4 || _ledgeSeen.width == 0
                || _pendingLedges)
            {
                _ledgeSeen = seen;
                LedgeSettle();
            }
        }

        /// <summary>
        /// The land's own look behind the tiles, drawn as one sprite over the valley's
        /// bounds - edit mode only.
        /// </summary>
        void Land()
        {
            if (Application.isPlaying || !land) return;
            var texturePng = ModResources.Load<Texture2D>("Relief/Land");
            if (texturePng == null || !Relief.Has) return;
            if (_land == null)
            {
                // DontSave keeps it out of the saved scene, and NotEditable keeps it from being
                // changed by hand.
                var spriteObject = new GameObject("Valley Land Far") { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
                spriteObject.transform.SetParent(transform, false);
                _land = spriteObject.AddComponent<SpriteRenderer>();
                _land.sortingLayerName = "GroundClutter";
                _land.sortingOrder = -20;
            }
            var bounds = Relief.Bounds;
            var sprite = Sprite.Create(texturePng,
                new Rect(0, 0, texturePng.width, texturePng.height), Vector2.zero,
                texturePng.width / bounds.width, 0, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            var previous = _land.sprite;
            _land.sprite = sprite;
            // The old sprite is destroyed only after the new one is in place.
            Gone(previous);
            _land.transform.position = new Vector3(bounds.xMin, bounds.yMin, 0);
            // Always over the valley's own shape, whatever the texture's aspect.
            _land.transform.localScale = new Vector3(1, bounds.height / bounds.width
                * texturePng.width / texturePng.height, 1);
            LandShown();
        }

        /// <summary>
        /// Edit mode only, and only while the view is too far off for the trees to show.
        /// </summary>
        void LandShown()
        {
            if (_land != null) _land.enabled = !Application.isPlaying && !ViewLod.Trees && isActiveAndEnabled;
        }

        /// <summary>
        /// The heights, with the land's match of grass, handed to the shaders whenever the
        /// relief is read: the texture, the relief's bounds, its cell size, how many metres
        /// the texture covers and the highest the heights stand.
        /// </summary>
        void Publish()
        {
            var texture = Relief.Texture;
            // Zero tells the shaders there is no relief to read.
            Shader.SetGlobalFloat(OnId, texture != null ? 1 : 0);
            if (texture == null) return;
            var bounds = Relief.Bounds;
            Shader.SetGlobalTexture(TexId, texture);
            PublishGrass();
            // The relief's lower-left corner, and one over its width and height.
            Shader.SetGlobalVector(RectId, new Vector4(bounds.xMin, bounds.yMin,
                1f / bounds.width, 1f / bounds.height));
            Shader.SetGlobalFloat(CellId, Relief.Cell);
            // How many real metres the read covers on its ground.
            Shader.SetGlobalFloat(MetresId, Relief.TextureMetres);
            // The highest the heights stand, whatever their step.
            Shader.SetGlobalFloat(HighestId, Relief.Highest);
        }

        /// <summary>
        /// The grass's own look, handed to the shaders once it's read; until then it's
        /// asked for again each frame in play.
        /// </summary>
        void PublishGrass()
        {
            var grassLook = Relief.GrassTextureSoon;
            // Asked for again only while there is a relief and its grass isn't ready yet.
            _grassWanted = grassLook == null && Relief.Has;
            if (grassLook != null) Shader.SetGlobalTexture(GrassTexId, grassLook);
        }

        void OnDisable()
        {
            _grassWanted = false;
            Relief.Changed -= Remake;
            ViewLod.Moved -= LandShown;
            ViewLod.Moved -= LandSettle;
            _valleyLand?.Clear();
            _valleyLand = null;
            if (_land != null)
            {
                Gone(_land.sprite);
                Gone(_land.gameObject);
                _land = null;
            }
            // Only the instance that is still Active clears it and switches the shaders off, so
            // another enabled instance stays in use.
            if (Active == this) { Active = null; Shader.SetGlobalFloat(OnId, 0); }
            Clear();
        }

        void OnValidate()
        {
            // Remakes only when the ledges toggle disagrees with whether faces are loaded, since
            // Clear leaves _faces null.
#if UNITY_EDITOR
            // Deferred, since objects can't be destroyed at once from inside OnValidate.
            if (isActiveAndEnabled && ledges != (_faces != null)) UnityEditor.EditorApplication.delayCall += Remake;
#else
            if (isActiveAndEnabled && ledges != (_faces != null)) Remake();
#endif
        }

        void Remake()
        {
            // Unity's null check is true once this component is destroyed, so a late Changed call
            // does nothing.
            if (this == null || !isActiveAndEnabled) return;
            Clear();
            ValleyLand.Forget();
            Publish();
            Make();
            Land();
            LandMade();
        }

        /// <summary>
        /// The real map's faces, as Resources/Relief/Ledges.json. A JsonUtility shape.
        /// </summary>
        [Serializable] class Face { public float[] pts; public bool flip; public float height; public int seed; public bool closed; }
        [Serializable] class Faces { public Face[] faces; public Face[] areas; }
        const float LedgeReach = 30; // out from the view, for a ledge to be made
        const float LedgeKeep = 60; // past that, before one is taken away
        const float LedgeReachPlay = 140; // out of view, beside it - a cliff above throws its wall past the screen's edge, and the ledge it shades must be there already

        Face[] _faces;
        Rect[] _faceBox;
        Cliff[] _faceMade; // one per face, while its ground is near the view
        Transform _stage;
        Rect _ledgeSeen; // the view the ledges were last made for
        bool _pendingLedges; // some in range weren't made this time, for their going again after the rest
        readonly List<Cliff> _made = new List<Cliff>();
        static readonly int TexId = Shader.PropertyToID("_ReliefTex");
        static readonly int GrassTexId = Shader.PropertyToID("_ReliefGrassTex");
        static readonly int RectId = Shader.PropertyToID("_ReliefRect");
        static readonly int CellId = Shader.PropertyToID("_ReliefCell");
        static readonly int MetresId = Shader.PropertyToID("_ReliefMetres");
        static readonly int HighestId = Shader.PropertyToID("_ReliefHighest");
        static readonly int OnId = Shader.PropertyToID("_ReliefOn");
        Transform _root;
        SpriteRenderer _land;

        void Make()
        {
            if (!ledges || ledge == null) return;
            Faces data;
            using (BuildTimes.Step("ValleyRelief ledges read"))
            {
                var text = ModResources.Load<TextAsset>("Relief/Ledges");
                if (text == null) return;
                data = JsonUtility.FromJson<Faces>(text.text);
                ModResources.Unload(text);
            }
            if (data?.faces == null) return;
            if (data.areas != null && data.areas.Length > 0)
            {
                var all = new Face[data.faces.Length + data.areas.Length];
                data.faces.CopyTo(all, 0);
                data.areas.CopyTo(all, data.faces.Length);
                // Areas are forced closed whatever their own flag says. They sit after the faces,
                // so a face keeps its index.
                for (var i = data.faces.Length; i < all.Length; i++) all[i].closed = true;
                _faces = all;
            }
            else _faces = data.faces;
            _faceBox = new Rect[_faces.Length];
            _faceMade = new Cliff[_faces.Length];
            for (var i = 0; i < _faces.Length; i++)
            {
                var pts = _faces[i].pts;
                // Fewer than two points leaves the box at zero width, and LedgeSettle then skips
                // the face for good.
                if (pts == null || pts.Length < 4) continue;
                var left = float.MaxValue; var bottom = float.MaxValue;
                var right = float.MinValue; var top = float.MinValue;
                // Stepping by pairs up to Length - 1 drops an odd trailing value.
                for (var j = 0; j < pts.Length - 1; j += 2)
                {
                    left = Mathf.Min(left, pts[j]); right = Mathf.Max(right, pts[j]);
                    bottom = Mathf.Min(bottom, pts[j + 1]); top = Mathf.Max(top, pts[j + 1]);
                }
                // An open face's box reaches up by twice its height for the wall above its top.
                // With height 3 that is 6 more above, on top of the 4 on every side. Closed
                // patches get no rise.
                var rise = _faces[i].closed ? 0 : _faces[i].height * 2; // its wall overhangs its top
                _faceBox[i] = Rect.MinMaxRect(left - 4, bottom - 4, right + 4, top + 4 + rise);
            }
            _root = new GameObject("Relief Ledges") { hideFlags = HideFlags.DontSave }.transform;
            _root.SetParent(transform, false);
            _stage = new GameObject("Stage") { hideFlags = HideFlags.DontSave }.transform;
            _stage.SetParent(_root, false);
            // The stage stays inactive, so a copy made under it stays inactive until every field
            // is set. Its Awake and OnEnable run only when it is moved under the active root.
            _stage.gameObject.SetActive(false);
            // Zero width makes the next LateUpdate settle at once.
            _ledgeSeen = default;
            LedgeSettle();
        }

        /// <summary>
        /// The ones whose ground is in view or near it get made, the rest taken away.
        /// </summary>
        void LedgeSettle()
        {
            if (_faces == null || _root == null) return;
            // Look refreshes Seen first, and it may fire Moved.
            ViewLod.Look();
            var seen = ViewLod.Seen;
            var far = !Application.isPlaying && ViewLod.Far;
            // In play a ledge is made further out of view, beside it: one above throws its
            // wall past the camera's edge, and it only shows as far as is made.
            var reach = Application.isPlaying ? LedgeReachPlay : LedgeReach;
            var near = Grow(seen, reach);
            var keep = Grow(seen, reach + LedgeKeep);
            // Play makes one per frame and edit mode three. The rest set _pendingLedges, and
            // LateUpdate picks them up on the following frames, in play only.
            var roomNow = Application.isPlaying ? 1 : 3; // a frame only makes this many
            _pendingLedges = false;
            for (var i = 0; i < _faces.Length; i++)
            {
                if (_faceBox[i].width <= 0) continue;
                var done = _faceMade[i];
                // A made one is kept until its box leaves the wider keep rect, so one near the
                // edge doesn't come and go. In play it is made within 140 of the view and taken
                // away past 200. In edit mode those are 30 and 90.
                if (done != null && (far || !_faceBox[i].Overlaps(keep)))
                {
                    _made.Remove(done);
                    Gone(done.gameObject);
                    _faceMade[i] = null;
                }
                else if (done == null && !far && seen.width > 0 && _faceBox[i].Overlaps(near))
                {
                    // The post-decrement lets exactly roomNow through before the rest wait.
                    if (roomNow-- > 0) _faceMade[i] = MakeLedge(i);
                    else _pendingLedges = true;
                }
            }
        }

        /// <summary>
        /// Grows every side, so width and height each gain twice by.
        /// </summary>
        static Rect Grow(Rect r, float by) =>
            new Rect(r.xMin - by, r.yMin - by, r.width + by * 2, r.height + by * 2);

        /// <summary>
        /// One face, as the one Cliff a player would have drawn there - made under the
        /// inactive stage, then moved under the root.
        /// </summary>
        Cliff MakeLedge(int f)
        {
            var face = _faces[f];
            // A closed face with no area prefab is made from the ledge.
            var typical = face.closed && area != null ? area : ledge; // a patch, it's the rock filling it
            var made = Instantiate(typical, _stage);
            made.gameObject.hideFlags = HideFlags.DontSave;
            made.name = (face.closed ? "Rock " : "Ledge ") + f;
            if (face.closed) { made.asLedge = false; made.faceOnLine = true; } // a patch, not a hillside with a downhill
            // The pivot sits on the first point, and every knot is placed relative to it.
            made.transform.position = new Vector3(face.pts[0], face.pts[1], 0);
            made.flipY = face.flip;
            made.height = face.height;
            made.seed = face.seed;
            // Landscape, not a player's piece - no ground shifts for it when it moves.
            made.changesWhenMoved = false;
            var spline = made.GetComponent<UnityEngine.Splines.SplineContainer>().Spline;
            spline.Clear();
            spline.Closed = face.closed;
            for (var i = 0; i < face.pts.Length - 1; i += 2)
                spline.Add(new UnityEngine.Splines.BezierKnot(
                    new Unity.Mathematics.float3(face.pts[i] - face.pts[0], face.pts[i + 1] - face.pts[1], 0)),
                    UnityEngine.Splines.TangentMode.AutoSmooth);
            // Keeping the world position leaves it where it was placed under the stage.
            made.transform.SetParent(_root, true);
            _made.Add(made);
            return made;
        }

        static void Gone(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // Edit mode must destroy at once, because deferred Destroy is for play.
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        void Clear()
        {
            _made.Clear();
            _faces = null;
            _faceMade = null;
            // _faces and _faceMade are nulled even when no root was made, so LedgeSettle stops
            // early.
            if (_root == null) return;
            if (Application.isPlaying) Destroy(_root.gameObject);
            else DestroyImmediate(_root.gameObject);
            _root = null;
        }
    }

    /// <summary>
    /// Where the camera sees right now, and whether it's far off - placed apart from
    /// the ledges and the land, which both need it.
    /// </summary>
    public static class ViewLod
    {
        /// <summary>
        /// The half-height past which the camera counts as far off, with a band before
        /// it counts as near again.
        /// </summary>
        public const float FarHalfHeight = 60;
        public const float NearAgainHalfHeight = 50;

        public static Rect Seen { get; private set; }

        /// <summary>
        /// The where this shows from instead, while set, in play and in editing alike.
        /// </summary>
        static Rect? _pinned;

        /// <summary>
        /// The level of detail the world's counted over, instead of the one the camera's
        /// given. Unset, where the camera's own.
        /// </summary>
        public static Rect Sim => Core.LodRules.Sim(Seen, _pinned);

        /// <summary>
        /// What <see cref="Sim"/> counts over, while set; null again to end it. Changing it
        /// tells the listeners of <see cref="Moved"/>.
        /// </summary>
        public static Rect? Pinned
        {
            get => _pinned;
            set
            {
                // Setting the same pin again fires nothing.
                if (_pinned == value) return;
                _pinned = value;
                Tell();
            }
        }

        public static bool Far { get; private set; }
        public static bool Trees { get; private set; } = true;

        /// <summary>
        /// Fired when where the camera sees has moved or resized a fair way, or the far or
        /// tree level has changed, for everything placed by the view to be slid to where it
        /// now goes.
        /// </summary>
        public static event Action Moved;

        /// <summary>
        /// The half-height past which the trees stop showing, with a band before they
        /// count as showing again, so nudging between the two can't flicker them.
        /// </summary>
        public const float TreesHalfHeight = 30;
        public const float TreesAgainHalfHeight = 24;
        static Rect _told;
        static bool _toldFar;

        public static void Look()
        {
            var camera = Camera.main;
            if (camera == null) return;
            var byZoom = camera.orthographic;
            var half = camera.orthographic ? camera.orthographicSize : 20;
            var centre = (Vector2)camera.transform.position;
            var extent = new Vector2(half * camera.aspect, half) * 2;
            Seen = new Rect(centre - extent * 0.5f, extent);
            Far = byZoom && half > (Far ? NearAgainHalfHeight : FarHalfHeight);
            var trees = !byZoom || (Trees ? half <= TreesHalfHeight : half < TreesAgainHalfHeight);
            var treesFlipped = trees != Trees;
            Trees = trees;
            // And the land's own prefabs' places - as the view moves on, once it's a fair
            // way really moved, not on every fractional step.
            var moveBy = Mathf.Max(4, half * 0.25f);
            if (treesFlipped || Far != _toldFar || Mathf.Abs(Seen.center.x - _told.center.x) > moveBy
                || Mathf.Abs(Seen.center.y - _told.center.y) > moveBy
                || Mathf.Abs(Seen.height - _told.height) > moveBy)
            {
                // Recorded before Tell. A listener that calls Look again, as LedgeSettle does,
                // then finds nothing new and doesn't fire a second time.
                _told = Seen;
                _toldFar = Far;
                Tell();
            }
        }

        static void Tell()
        {
            if (Moved == null) return;
            // Each at its own turn, so one that falls over can't put out the rest that
            // listen too.
            foreach (var listener in Moved.GetInvocationList())
                try { ((Action)listener)(); }
                catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Clears the pin at each play start, so one from before doesn't carry over when the domain
        /// isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _pinned = null;
    }
}
