using UnityEngine;

namespace RP.Woodcutting
{
    /// <summary>
    /// The felling work as it appears in the world: the notches on the trunk, the fall
    /// zone on the ground, the lean of a creaking tree and the piece that falls when it
    /// is felled. The notches and the fall zone are drawn over the tree, not taken out
    /// of its sprite.
    /// </summary>
    public class TreeLook : MonoBehaviour
    {
        /// <summary>One pixel at the tree art's 32 pixels per unit.</summary>
        const float Pixel = 0.03125f;

        /// <summary>The name of the child under the tree that holds this component.</summary>
        const string Child = "Felling";

        Environment.ProceduralTree   _tree;

        TreeKey _key;

        TreeView      _view;        // What we were last shown.
        TreeView      _drawn;       // What we last drew.
        bool          _seen;
        bool          _animate;

        SpriteRenderer _marks;
        SpriteRenderer _strip;
        SpriteRenderer _arrow;
        SpriteRenderer _stripBack;
        SpriteRenderer _arrowBack;
        Texture2D      _marksTexture;
        Texture2D      _stripTexture;
        Sprite         _stripSprite;
        Sprite         _arrowSprite;
        float          _arrowAt;

        // The depths and side the notches were last drawn for.
        byte  _marksL     = 255;
        byte  _marksR     = 255;
        sbyte _marksNotch = 99;

        // Which way the tree is leaning.
        int _leanWay;

        // The standing picture the falling piece is cut from, kept across frames.
        TreePicture         _picture;
        float               _pictureScale = -1f;
        Environment.WoodChunk _falling;

        float _nextCreak;

        /// <summary>
        /// How long a landed piece lies before it starts to fade, and how long the fade takes.
        /// </summary>
        public const float LiesFor  = 0.6f;
        public const float FadesFor = 0.7f;

        // The tuning has to be readable without a config.
        static TreesConfig _fallback;
        static Texture2D   _arrowTexture;

        /// <summary>
        /// The component on a tree node, or null. Makes one only when asked to and when
        /// the game is not running headless.
        /// </summary>
        public static TreeLook Of(Environment.ProceduralTree tree, bool make)
        {
            if (tree == null) return null;
            Transform child = tree.transform.Find(Child);
            if (child != null && child.TryGetComponent(out TreeLook cached)) return cached;

            // Headless runs never get a look, so callers must expect null.
            if (!make || Core.Headless.Active) return null;

            var go = new GameObject(Child)
            {
                hideFlags = HideFlags.DontSave,
                layer = tree.gameObject.layer,
            };
            go.transform.SetParent(tree.transform, false);
            go.transform.localPosition = Vector3.zero;

            var look = go.AddComponent<TreeLook>();
            look._tree = tree;
            look._key  = TreeKey.At(tree.transform.position.x, tree.transform.position.y);
            return look;
        }

        /// <summary>
        /// Puts a node back the way it was before it was ever worked: no notches, no
        /// fall zone, no lean.
        /// </summary>
        public static void Drop(Environment.ProceduralTree tree)
        {
            var look = Of(tree, false);
            if (look != null) Destroy(look.gameObject);
            // Set here at once as well, because Destroy only takes effect at the end of the frame.
            if (tree != null) tree.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// New state. What it changes is worked out in LateUpdate rather than here,
        /// because most of what lands here is something that was true every frame
        /// already.
        /// </summary>
        public void Show(TreeView view, bool animate)
        {
            _view      = view;
            // OR-ed so that an animated Show is not lost when a plain Show lands later in the same
            // frame.
            _animate  |= animate;
        }

        TreesConfig Config => Woodcutting.Config ?? _fallback ?? (_fallback = TreesConfig.Default());

        void LateUpdate()
        {
            if (_tree == null) { Destroy(gameObject); return; }

            // While Kind is negative nothing is drawn, and _view stays pending until it can be
            // applied.
            if (_tree.Kind < 0) return;

            // An unchanged view only drives the creak timer; everything else is redrawn only when
            // the view differs from the last one drawn.
            if (_seen && _view.Equals(_drawn))
            {
                Creak();
                return;
            }

            // On the first draw the previous state counts as default, so every mark the view needs
            // is made.
            TreeView was  = _seen ? _drawn : default;
            // The first view a look ever draws never animates, so a tree first seen mid-work plays
            // no crack and drops no piece.
            bool     notch = _animate && _seen;
            _drawn  = _view;
            _seen   = true;
            _animate = false;
            Apply(was, _view, notch);
        }

        void Apply(TreeView was, TreeView now, bool animate)
        {
            // A felled tree whose growth stands again is notched and leans like a standing one.
            bool standing = now.Stage == TreeStage.Standing || (now.Stage == TreeStage.Felled && Growths.Stands(now.Growth));
            float tall = TallNow(now);

            bool loose = standing && now.Creaking && now.NotchSide != 0;
            // A loose tree keeps whichever way it already leans, since Creak flips it; otherwise
            // it leans to the notch side.
            _leanWay = !loose ? 0
                : now.Loose && _leanWay != 0 ? _leanWay
                : now.NotchSide;
            Lean();

            // Only a standing tree shows cuts; default clears them while it falls or lies felled.
            Marks(standing ? now : default, tall);

            // The crack when the tree starts creaking names the side it leans to.
            if (animate && now.Creaking && !was.Creaking)
                Creaked((sbyte)(_leanWay != 0 ? _leanWay : now.NotchSide), first: true);

            // Starts only on the frame the view turns to Falling, and never while a piece is
            // already down.
            if (now.Stage == TreeStage.Falling && was.Stage != TreeStage.Falling && animate && _falling == null)
                StartFall(now);
            // A tree standing again takes back any piece still in the air.
            if (now.Stage == TreeStage.Standing) Clear(ref _falling);

            // Nothing left to show. A falling piece keeps this alive until it lands.
            if (now.IsDefault && _falling == null) Destroy(gameObject);
        }

        float TallNow(TreeView v)
        {
            float full = _tree.GrownTall;
            if (v.Stage == TreeStage.Falling) return v.TallAsFelled(full, Environment.FelledTrees.SaplingTall, Environment.FelledTrees.YoungTall);
            if (v.Stage == TreeStage.Felled && v.Growth == Growth.Young)   return Mathf.Min(full, Environment.FelledTrees.YoungTall);
            if (v.Stage == TreeStage.Felled && v.Growth == Growth.Sapling) return Mathf.Min(full, Environment.FelledTrees.SaplingTall);
            return full;
        }

        // ---------------------------------------------------------------------------
        // The notch and the fall zone.
        // ---------------------------------------------------------------------------

        void Marks(TreeView v, float tall)
        {
            if ((v.DepthLeft <= 0 && v.DepthRight <= 0) || !Config.ShowCuts)
            {
                Hide(_marks);
                // 255 stands for nothing drawn, so the next time cuts are shown they are drawn
                // afresh.
                _marksL = _marksR = 255;
            }
            else if (_marks == null || v.DepthLeft != _marksL || v.DepthRight != _marksR || v.NotchSide != _marksNotch)
            {
                _marksL     = v.DepthLeft;
                _marksR     = v.DepthRight;
                _marksNotch = v.NotchSide;
                DrawCuts(v, tall);
            }

            if (v.NotchSide == 0 || !Config.ShowFallZone)
            {
                Hide(_strip);
                Hide(_arrow);
                Hide(_stripBack);
                Hide(_arrowBack);
                return;
            }

            DrawFall(v.NotchSide, tall, v.Loose);
        }

        static void Hide(SpriteRenderer r)
        {
            if (r != null) r.enabled = false;
        }

        SpriteRenderer Renderer(ref SpriteRenderer r, string name, string layer, int order)
        {
            if (r != null)
            {
                r.enabled = true;
                return r;
            }

            var go = new GameObject(name)
            {
                hideFlags = HideFlags.DontSave,
                layer     = gameObject.layer,
            };
            go.transform.SetParent(transform, false);

            r = go.AddComponent<SpriteRenderer>();
            r.sortingLayerName = layer;
            r.sortingOrder     = order;
            r.spriteSortPoint  = SpriteSortPoint.Pivot;
            return r;
        }

        /// <summary>How tall the falling piece is against the grown tree.</summary>
        float PictureScale(TreeView v)
        {
            float full = _tree.GrownTall;
            // Written as !(full > 0.01f) so a NaN height also gives 1.
            if (!(full > 0.01f)) return 1f;

            float tall = v.TallAsFelled(full, Environment.FelledTrees.SaplingTall, Environment.FelledTrees.YoungTall);
            // A tree 4 units tall when grown that falls as 2 units gives 0.5.
            return Mathf.Clamp01(tall / full);
        }

        Environment.WoodChunk Standing(TreeView v, out Sprite made)
        {
            made = null;

            // Scaled to what the tree is falling as.
            float scale = PictureScale(v);
            // The picture is cut again only when the scale changes, since it is kept across falls.
            if (_picture == null || !Mathf.Approximately(scale, _pictureScale))
            {
                _picture      = TreePicture.Of(_tree, scale);
                _pictureScale = scale;
            }
            if (_picture == null) return null;

            var go = new GameObject("Felling Picture")
            {
                hideFlags = HideFlags.DontSave,
                layer     = gameObject.layer,
            };
            go.transform.SetParent(transform, false);
            // Placed at the sapling offset, so heights given to Fell are measured from there.
            go.transform.position = _tree.transform.position + (Vector3)SaplingAt(v);

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingLayerName = "Default";
            sr.spriteSortPoint  = SpriteSortPoint.Pivot;
            sr.sprite = made = _picture.Sprite();

            var body = go.AddComponent<BoxCollider2D>();
            body.isTrigger = true;
            var breakable = go.AddComponent<Environment.Breakable>();
            breakable.material = Core.Enums.HitMaterial.Wood;
            breakable.ground   = go.transform.position;
            // At most 1.7 units; a 96 px picture would be 3 units and is capped.
            breakable.tall     = Mathf.Min(_picture.H * Pixel, 1.7f);

            var chunk = Environment.WoodChunk.Stand(sr, null, breakable);
            chunk.Inert();
            return chunk;
        }

        static void Release(Sprite made)
        {
            if (made == null) return;
            if (made.texture != null) Destroy(made.texture);
            Destroy(made);
        }

        void StartFall(TreeView v)
        {
            Environment.WoodChunk standing = Standing(v, out Sprite made);
            if (standing == null) { Release(made); return; }

            sbyte dir = v.FallDir;
            // The cut height is given relative to the piece's base, which sits at the sapling
            // offset.
            _falling = standing.Fell(CutAt(v) - SaplingAt(v).y, dir, new Vector2(dir, 0f), v.Slow ? 0.3f : 0.9f, false);

            // The standing copy goes once the falling piece is made.
            Gone(standing);
            Release(made);
            if (_falling == null) return;

            _falling.Inert();
            _falling.Landed += Landed;
            _tree.Shake(30f, new Vector2(dir, 0f));
        }

        void Landed(Environment.WoodChunk chunk)
        {
            // Unhooked first so each piece is handled once; a piece that is no longer _falling is
            // only unhooked.
            chunk.Landed -= Landed;
            if (chunk != _falling) return;
            _falling = null;
            TakenUp(chunk);
        }

        static void TakenUp(Environment.WoodChunk chunk)
        {
            if (chunk == null) return;
            // Made static and uncollidable so the landed piece stays put and blocks nothing while
            // it lies and fades.
            if (chunk.TryGetComponent(out Rigidbody2D body)) body.bodyType = RigidbodyType2D.Static;
            foreach (Collider2D c in chunk.GetComponentsInChildren<Collider2D>()) c.enabled = false;
            Player.DespawnFade.Schedule(chunk.gameObject, LiesFor, FadesFor);
        }

        static void Gone(Environment.WoodChunk standing)
        {
            if (standing != null) Destroy(standing.gameObject);
        }

        static void Clear(ref Environment.WoodChunk chunk)
        {
            if (chunk != null) Destroy(chunk.gameObject);
            chunk = null;
        }

        /// <summary>
        /// Draws the notches from <see cref="TreeMarks.Cuts"/>, sized to the trunk as tall
        /// as it is now, with the cut row set at the cut height.
        /// </summary>
        void DrawCuts(TreeView v, float tall)
        {
            Vector2 sapling = SaplingAt(v);
            // The cut row sits this many pixels above the sapling base, never fewer than 3; for
            // example a cut 0.3125 units above is 10 px.
            int cut   = Mathf.Max(3, Mathf.RoundToInt((CutAt(v) - sapling.y) / Pixel));
            float scale = _tree.GrownTall > 0.01f ? Mathf.Clamp01(tall / _tree.GrownTall) : 1f;

            Color32[] px = TreeMarks.Cuts(v, Mathf.RoundToInt(_tree.Picked.trunk * scale), out int w, out int h);

            // Only the width is checked because Cuts always returns 14 rows.
            if (_marksTexture == null || _marksTexture.width != w)
            {
                if (_marksTexture != null) Destroy(_marksTexture);
                _marksTexture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    hideFlags  = HideFlags.DontSave,
                };
            }
            _marksTexture.SetPixels32(px);
            _marksTexture.Apply(false);

            var r = Renderer(ref _marks, "Cuts", "Default", 0);
            // Each draw makes a new sprite, so the old one is destroyed first.
            if (r.sprite != null) Destroy(r.sprite);
            // The pivot is CutRow - cut pixels up the texture, which puts the mask's row 7 exactly
            // cut pixels above the renderer. With cut 10 and h 14 the pivot is at -3/14.
            r.sprite = Sprite.Create(_marksTexture, new Rect(0f, 0f, w, h), new Vector2(0.5f, (7 - cut) / (float)h), 32f);
            r.transform.localPosition = new Vector3(sapling.x, sapling.y - 0.02f, 0f);
        }

        void DrawFall(sbyte dir, float tall, bool loose)
        {
            // At least 8 px long and 4 px wide; a tree 3 units tall gives a 96 px strip.
            int zoneLen  = Mathf.Max(8, Mathf.RoundToInt(tall / Pixel));
            int zoneWide = Mathf.Max(4, Mathf.RoundToInt((float)Config.FallZoneWidth / Pixel));

            if (_stripTexture == null || _stripTexture.width != zoneLen || _stripTexture.height != zoneWide)
            {
                if (_stripTexture != null) Destroy(_stripTexture);
                if (_stripSprite  != null) Destroy(_stripSprite);
                _stripTexture = new Texture2D(zoneLen, zoneWide, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    hideFlags  = HideFlags.DontSave,
                };
                _stripTexture.SetPixels32(TreeMarks.Strip(zoneLen, zoneWide));
                _stripTexture.Apply(false);
                // Pivoted at its near end so the strip runs from the foot outwards, and flipX
                // mirrors it to the left.
                _stripSprite = Sprite.Create(_stripTexture, new Rect(0f, 0f, zoneLen, zoneWide), new Vector2(0f, 0.5f), 32f);
                _stripSprite.hideFlags = HideFlags.DontSave;
            }

            if (_arrowSprite == null)
            {
                _arrowSprite = Sprite.Create(ArrowTexture(), new Rect(0f, 0f, 11f, 9f), new Vector2(0f, 0.5f), 32f);
                _arrowSprite.hideFlags = HideFlags.DontSave;
            }

            // Halfway along the fall less 0.2, but never nearer than 0.6: a 3-unit tree puts the
            // arrow 1.3 from the foot, a 1-unit tree 0.6.
            _arrowAt = Mathf.Max(LiesFor, tall * 0.5f - 0.2f);

            Ground(Renderer(ref _strip,     "Fall Zone",         "GroundClutter", 50), _stripSprite, dir < 0);
            Ground(Renderer(ref _arrow,     "Fall Arrow",        "GroundClutter", 51), _arrowSprite, dir < 0);

            // A loose tree may go either way, so its warning does too.
            if (loose)
            {
                // Both directions share one strip sprite and one arrow sprite; only flipX differs.
                Ground(Renderer(ref _stripBack, "Fall Zone (loose)", "GroundClutter", 50), _stripSprite, dir > 0);
                Ground(Renderer(ref _arrowBack, "Fall Arrow (loose)", "GroundClutter", 51), _arrowSprite, dir > 0);
            }
            else
            {
                Hide(_stripBack);
                Hide(_arrowBack);
            }

            Level();
        }

        static void Ground(SpriteRenderer r, Sprite sprite, bool left)
        {
            r.sprite  = sprite;
            r.flipX   = left;
            r.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// The lean is the whole tree, pivoted at its base, so the notches go with it
        /// and the base does not slide.
        /// </summary>
        void Lean()
        {
            // A lean way of +1 gives a negative z angle, which tips the top toward +x.
            _tree.transform.localRotation = _leanWay != 0
                ? Quaternion.Euler(0f, 0f, -_leanWay * (float)Config.LeanDegrees)
                : Quaternion.identity;
            // Leaning rotates the stump and the fall zone with it, so they are set level again at
            // once.
            Level();
        }

        /// <summary>
        /// The stump and the fall zone stay with the ground however far the tree has
        /// leaned, so the arrow and the stripe always read as a line down to the foot.
        /// </summary>
        void Level()
        {
            Vector3 p = _tree.transform.position;

            if (_tree.StumpLook != null)
                _tree.StumpLook.transform.SetPositionAndRotation(p + new Vector3(0f, -0.01f, 0f), Quaternion.identity);

            Lay(_strip,     p);
            Lay(_stripBack, p);
            // A flipped arrow sits the same distance on the left side.
            Lay(_arrow,     p + new Vector3(_arrow     != null && _arrow.flipX     ? -_arrowAt : _arrowAt, 0f, 0f));
            Lay(_arrowBack, p + new Vector3(_arrowBack != null && _arrowBack.flipX ? -_arrowAt : _arrowAt, 0f, 0f));
        }

        static void Lay(SpriteRenderer r, Vector3 at)
        {
            if (r == null) return;
            r.transform.SetPositionAndRotation(at, Quaternion.identity);
        }

        /// <summary>An arrowhead pointing right.</summary>
        static Texture2D ArrowTexture()
        {
            // Shared by every tree, so OnDestroy leaves it alone.
            if (_arrowTexture != null) return _arrowTexture;
            Color32[] px = TreeMarks.Arrow(out int w, out int h);
            _arrowTexture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags  = HideFlags.DontSave,
            };
            _arrowTexture.SetPixels32(px);
            _arrowTexture.Apply(false);
            return _arrowTexture;
        }

        /// <summary>
        /// A creaking tree creaks again every second or so. A loose one also swaps the
        /// side it leans to each time.
        /// </summary>
        void Creak()
        {
            // Falling trees, trees with no notch and trees that are not creaking stay silent.
            if (!_drawn.Creaking || _drawn.NotchSide == 0 || _drawn.Stage == TreeStage.Falling) return;
            if (Time.time < _nextCreak) return;

            if (_drawn.Loose)
            {
                // The first creak of a loose tree with no lean leans it to the notch side; after
                // that each creak flips it.
                _leanWay = _leanWay == 0 ? _drawn.NotchSide : -_leanWay;
                Lean();
            }
            Creaked((sbyte)(_leanWay != 0 ? _leanWay : _drawn.NotchSide), first: false);
        }

        void Creaked(sbyte dir, bool first)
        {
            // The next creak comes 0.9 to 1.6 s later, so nearby trees do not creak in step.
            _nextCreak = Time.time + Random.Range(0.9f, 1.6f);

            var at = (Vector2)_tree.transform.position;
            Audio.GameSounds.At("World/Wood/Crack", at + Vector2.up * CutAt(_drawn), first ? FadesFor : 0.35f, 14f, Audio.AudioBus.World);
            // The first crack shakes harder than the creaks after it.
            _tree.Shake(first ? 10f : 4f, new Vector2(dir, 0f));
        }

        // ---------------------------------------------------------------------------
        // The felled stage.
        // ---------------------------------------------------------------------------

        /// <summary>
        /// The configured cut height, raised on a stump to 2 px above the stump's top so
        /// the cut does not fall inside the stump.
        /// </summary>
        float CutAt(TreeView v)
        {
            float line = (float)Config.CutHeight;
            bool felledWood = (v.Stage == TreeStage.Felled && v.Growth == Growth.Sapling)
                           || (v.Stage == TreeStage.Falling && v.FellAs != 0);
            int art = _tree.Art;
            // Art outside the stump table falls back to the configured height.
            if (!felledWood || _tree.StumpLook == null || art < 0 || art >= Environment.StumpArt.Stumps.Length)
                return line;

            // With a stump top at 20 px the cut is at 22 px, 0.6875 units, unless the configured
            // height is higher.
            return Mathf.Max(line, (Environment.StumpArt.Stumps[art].top + 2) * Pixel);
        }

        /// <summary>
        /// Where the sapling sits above the tree's local origin on a stump. Zero on an
        /// unworked tree.
        /// </summary>
        Vector2 SaplingAt(TreeView v)
        {
            // A felled tree is on a stump when its growth is a sapling; a falling one when it fell
            // as a sapling.
            bool onStump = v.Stage == TreeStage.Felled
                ? v.Growth == Growth.Sapling
                : v.FellAs == Growth.Sapling;
            if (!onStump || _tree.StumpLook == null) return Vector2.zero;

            int art = _tree.Art;
            // A mirrored tree puts the sapling on the other side of its origin.
            float across = Environment.FelledLook.SaplingAcross(art) * (_tree.Mirrored ? -1f : 1f);
            return new Vector2(across, Environment.FelledLook.SaplingRise(art)) * Pixel;
        }

        void OnDestroy()
        {
            if (_marks      != null && _marks.sprite != null) Destroy(_marks.sprite);
            if (_marksTexture != null) Destroy(_marksTexture);
            if (_stripSprite != null) Destroy(_stripSprite);
            if (_stripTexture != null) Destroy(_stripTexture);
            if (_arrowSprite != null) Destroy(_arrowSprite);
            // Undoes the lean, so a tree never keeps leaning once its look is gone.
            if (_tree != null) _tree.transform.localRotation = Quaternion.identity;
        }
    }

    // ---------------------------------------------------------------------------
    // The pixels of the notches, the fall zone and the arrow.
    // ---------------------------------------------------------------------------

    public static class TreeMarks
    {
        public static readonly Color32 Face     = new Color32(226, 194, 140, 255);
        public static readonly Color32 Shade    = new Color32(120,  86,  52, 255);
        public static readonly Color32 Deep     = new Color32( 58,  40,  26, 255);

        public static readonly Color32 StripFill = new Color32(176,  64,  40,  34);
        public static readonly Color32 StripRim  = new Color32(196,  82,  50,  96);
        public static readonly Color32 ArrowInk  = new Color32(236, 214, 150, 210);
        public static readonly Color32 ArrowEdge = new Color32( 70,  46,  30, 200);

        /// <summary>The row of the notch mask that lies on the cut line.</summary>
        public const int CutRow = 7;

        /// <summary>
        /// The notch mask: a wedge on each side of the trunk, reaching in as deep as the
        /// view says. On a tree with a notch side, that side gets a plain wedge capped at
        /// 0.4 and, once it is cut past 0.42, a kerf wedge as deep as it goes; the other
        /// side gets a kerf wedge.
        /// </summary>
        public static Color32[] Cuts(TreeView v, int trunkPx, out int w, out int h)
        {
            int trunk = Mathf.Max(2, trunkPx);
            // The trunk plus a column of margin each side and one more; a 6 px trunk gives 15 by
            // 14.
            w = trunk * 2 + 3;
            h = 14;
            var px = new Color32[w * h];
            int width  = w;
            int height = h;

            void Wedge(int side, float depth, bool kerf)
            {
                // Depth is a fraction of twice the trunk width: depth 0.5 on a 6 px trunk reaches
                // 6 px in.
                int reach = Mathf.RoundToInt(depth * trunk * 2f);
                if (reach <= 0) return;
                int apex = side < 0 ? 1 : width - 2;

                for (int row = 0; row < height; row++)
                {
                    // Below the cut row the wedge narrows 1 px a row, 3 for a kerf; above it by
                    // 1.6, 3 for a kerf, so the notch opens upward.
                    int inset = row >= CutRow
                        ? (row - CutRow) * (kerf ? 3 : 1)
                        : Mathf.RoundToInt((CutRow - row) * (kerf ? 3f : 1.6f));

                    int span = reach - inset;
                    for (int i = 0; i < span; i++)
                    {
                        int x = apex - side * i;
                        // A wedge cut to full depth can reach past the far edge, so those pixels
                        // are dropped.
                        if (x < 0 || x >= width) continue;
                        // The innermost pixel of each row is dark, and the cut row itself is
                        // shaded.
                        px[row * width + x] = i >= span - 1 ? Deep : row == CutRow ? Shade : Face;
                    }
                }
            }

            if (v.NotchSide == 0)
            {
                Wedge(-1, v.Depth(-1), false);
                Wedge(1, v.Depth(1), false);
                return px;
            }

            // The side the view names is the one the notch is cut on.
            Wedge(v.NotchSide, Mathf.Min(0.4f, v.Depth(v.NotchSide)), false);

            // Past this depth the notch also shows as a kerf.
            if (v.Depth(v.NotchSide) > 0.42f)
                Wedge(v.NotchSide, v.Depth(v.NotchSide), kerf: true);

            // The side away from the notch is always drawn as a kerf.
            Wedge(-v.NotchSide, v.Depth((sbyte)-v.NotchSide), kerf: true);
            return px;
        }

        /// <summary>
        /// The fall zone: a filled band with a dashed rim along its long edges and a
        /// solid one at its far end.
        /// </summary>
        public static Color32[] Strip(int w, int h)
        {
            w = Mathf.Max(2, w);
            h = Mathf.Max(2, h);
            var px = new Color32[w * h];

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool edge = y == 0 || y == h - 1;
                    // Rim pixels alternate in runs of 3, solid then clear, making the dashes.
                    bool hatch = (x / 3) % 2 == 0;
                    px[y * w + x] = edge || x == w - 1
                        ? (edge && !hatch ? (Color32)default : StripRim)
                        : StripFill;
                }

            return px;
        }

        /// <summary>An arrowhead pointing right: a short shaft and a filled triangle, so it reads as a heading rather than an underline.</summary>
        public static Color32[] Arrow(out int w, out int h)
        {
            w = 11; h = 9;
            var px = new Color32[w * h];

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Rows count from the middle row, 4, so the arrow is symmetric.
                    int centre = Mathf.Abs(y - h / 2);

                    bool shaft = x < 6 && centre <= 1;
                    // The head starts at column 5, 5 rows either side of the middle, and narrows
                    // to a single pixel at column 10.
                    bool head  = x >= 5 && centre <= (w - 1 - x);
                    // The outline is the ring one pixel outside the shaft and the head.
                    bool edge  = !shaft && !head && ((x < 7 && centre == 2) || (x >= 5 && centre == (w - x)));

                    px[y * w + x] = shaft || head ? ArrowInk : edge ? ArrowEdge : (Color32)default;
                }

            return px;
        }
    }
}
