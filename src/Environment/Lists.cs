using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A joust's listing, to stand in a scene: the tilt laid along the middle with the rails round it,
    /// the stand, the banners, the pavilions and lances at either end, the grass and sand it stands on,
    /// and places for a crowd along the rails and on the stand's benches.
    ///
    /// It carries a Player.Joust, with the `from` and the `to` laid at the tilt's two ends.
    ///
    /// Its pictures come from Resources/Lists: the `lists` text asset gives each piece's size, pivot,
    /// sorting and lighting volume, and each piece has a diffuse picture and, optionally, a `_n` normal map.
    /// </summary>
    public sealed class Lists : MonoBehaviour
    {
        /// <summary>
        /// Half the tilt's length, world units - it is built of lengths two long.
        /// </summary>
        [Tooltip("Half the tilt's length, world units - it is built of lengths two long."), Range(5f, 25f)]
        public int half = 17;

        /// <summary>
        /// How far out from the tilt the rails run either side, and past its ends.
        /// </summary>
        [Tooltip("How far out from the tilt the rails run either side, and past its ends.")]
        public float rail = 3f, reach = 27f;

        /// <summary>
        /// Whose arms the knights at the west and east ends bear, as listsgen.py paints them:
        /// Celje, Austria, Hungary, Zvolen, Kremnica.
        /// </summary>
        [Tooltip("Whose arms the knights at the west and east ends bear, as listsgen.py paints them: Celje, Austria, Hungary, Zvolen, Kremnica.")]
        public string west = "Celje", east = "Austria";

        /// <summary>
        /// Places for a crowd to stand and cheer along the rails, and to sit on the stand.
        /// </summary>
        [Tooltip("Places for a crowd to stand and cheer along the rails, and to sit on the stand.")]
        public bool crowd = true;

        /// <summary>
        /// How thick the crowd places are along the near rail, the far rail and the stand's benches,
        /// 0 to 1.
        /// </summary>
        [Tooltip("How thick the crowd places are along the near rail, the far rail and the stand's benches, 0 to 1."), Range(0f, 1f)]
        public float near = 0.85f, far = 0.7f, stand = 0.9f;

        /// <summary>
        /// The rails round the lists - the post and rail fence.
        /// </summary>
        [Tooltip("The rails round the lists - the post and rail fence.")]
        public GameObject rails;

        /// <summary>
        /// What its pieces are drawn with - the props' lit sprite material.
        /// </summary>
        [Tooltip("What its pieces are drawn with - the props' lit sprite material.")]
        public Material material;

        /// <summary>
        /// Seeds the crowd's random and, with the point count added, each fence's pattern, so the
        /// same seed lays the same listing.
        /// </summary>
        public int seed = 1438;

        /// <summary>
        /// Scales the up-and-down ground offsets here: sort heights, volume and collider depths,
        /// and the benches' rows.
        /// </summary>
        const float North = 0.27586207f;

        readonly List<Player.Spot> _places = new();

        /// <summary>
        /// The crowd places laid out along the rails and on the stand.
        /// </summary>
        public IReadOnlyList<Player.Spot> Places => _places;

        /// <summary>
        /// The joust run on this listing - its `from` and `to` set at the tilt's two ends.
        /// </summary>
        public Player.Joust Joust { get; private set; }

        /// <summary>
        /// Where the stand is put - just beyond the upper rail.
        /// </summary>
        public Vector2 Seats => (Vector2)transform.position + new Vector2(0.5f, rail + 0.32f);

        /// <summary>
        /// Where the two knights stand, at the tilt's two ends - the places a Player.Joust is handed.
        /// </summary>
        public Vector2 From => (Vector2)transform.position + Vector2.left * half;

        public Vector2 To => (Vector2)transform.position + Vector2.right * half;

        /// <summary>
        /// The tilt's lengths and its collider line, kept so TiltUp can show or hide them together.
        /// </summary>
        readonly List<GameObject> _tilt = new();

        void Start() => Build();

        bool _built;

        /// <summary>
        /// Lays the whole listing out, once - Start calls it, and anything that needs it standing
        /// sooner may call it first.
        /// </summary>
        public void Build()
        {
            // _built is set only once the art has loaded, but Load keeps an empty table after a
            // failure, so a missing asset keeps every later call returning here.
            if (_built || !Load()) return;
            _built = true;
            Vector2 c = transform.position;
            Ground(c);
            Tilt(c);
            // The near rail runs the full width at -rail. The far rail, at rail - 0.6, is left
            // open from -5.3 to 6.6 for the stand, and the last two close the sides.
            Fence(new[] { c + new Vector2(-reach, -rail), c + new Vector2(reach, -rail) });
            Fence(new[] { c + new Vector2(-reach, rail - 0.6f), c + new Vector2(-5.3f, rail - 0.6f) });
            Fence(new[] { c + new Vector2(6.6f, rail - 0.6f), c + new Vector2(reach, rail - 0.6f) });
            Fence(new[] { c + new Vector2(-reach, -rail), c + new Vector2(-reach, rail - 0.6f) });
            Fence(new[] { c + new Vector2(reach, -rail), c + new Vector2(reach, rail - 0.6f) });

            Vector2 seats = Seats;
            Put("Stand_Back", seats, solid: false);
            Put("Stand_Front", seats, solid: false);
            Put("Banner_Hungary", seats + new Vector2(-4.5f, 0.45f), solid: false);
            Put("Banner_Zvolen", seats + new Vector2(6.3f, 0.45f), solid: false);
            Put("Tree_Of_Shields", c + new Vector2(-7.3f, rail + 0.9f), solid: false);

            // Put hands back null and lays nothing for a name the art table lacks, so an unknown
            // west or east leaves that end without its pavilion, lances or banner.
            Put("Pavilion_" + west, c + new Vector2(-reach - 3.6f, 1.6f));
            Put("Pavilion_" + east, c + new Vector2(reach + 3.6f, 1.6f));
            Put("Lances_" + west, c + new Vector2(-reach - 1.2f, -0.2f));
            Put("Lances_" + east, c + new Vector2(reach + 1.2f, -0.2f));
            Put("Banner_" + west, c + new Vector2(-reach - 1f, 2.9f), solid: false);
            Put("Banner_" + east, c + new Vector2(reach + 1f, 2.9f), solid: false);
            Put("Pavilion_Hungary", c + new Vector2(-20f, rail + 4.6f));
            Put("Pavilion_Zvolen", c + new Vector2(-13f, rail + 5.4f));
            Put("Pavilion_Kremnica", c + new Vector2(14f, rail + 5.1f));
            Put("Pavilion_Linen", c + new Vector2(21f, rail + 4.4f));
            Put("Banner_Kremnica", c + new Vector2(10.6f, rail + 3.9f), solid: false);
            Put("Banner_Stiavnica", c + new Vector2(-9.6f, rail + 4.1f), solid: false);
            Put("Banner_Hunyadi", c + new Vector2(24.6f, rail + 3.6f), solid: false);

            if (crowd) Seat(c, seats);
            // From and To are copied in once; moving the listing afterwards leaves the joust's
            // ends where they were.
            Joust = GetComponent<Player.Joust>() ?? gameObject.AddComponent<Player.Joust>();
            Joust.from = From;
            Joust.to = To;
        }

        // art, read once ---------------------------------------------------------

        class Piece
        {
            public int w, h, px, py;
            public float sort, sortPx;   //how far up from the middle it sorts, in ground units and art pixels
            public float a, b, c;        //what its lighting volume is made of
            public string kind;          //"round" for the tent and the barrel
            public Sprite sprite;
        }

        /// <summary>
        /// Shared by every listing and filled by the first Load. Each Piece also keeps its one
        /// Sprite, so all listings draw the same sprite for a name.
        /// </summary>
        static Dictionary<string, Piece> _art;

        static bool Load()
        {
            // A repeat call reads nothing again, and an empty table from a missing asset keeps
            // answering false.
            if (_art != null) return _art.Count > 0;
            _art = new Dictionary<string, Piece>();
            TextAsset t = Modding.ModResources.Load<TextAsset>("Lists/lists");
            if (t == null)
            {
                Debug.LogWarning("Lists: no Resources/Lists/lists - run ArtTools/listsgen.py");
                return false;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // One piece per line: name, w, h, px, py, sort, sortPx, kind, a, then b and c if
            // given. Trim drops a trailing carriage return, and a later line with the same name
            // replaces the earlier.
            foreach (string line in t.text.Split('\n'))
            {
                string[] f = line.Trim().Split(' ');
                // Blank lines and lines with fewer than nine fields are skipped. A field that
                // fails to parse throws out of Load, and what was read before it stays in _art.
                if (f.Length < 9) continue;
                _art[f[0]] = new Piece
                {
                    w = int.Parse(f[1]), h = int.Parse(f[2]), px = int.Parse(f[3]), py = int.Parse(f[4]),
                    sort = float.Parse(f[5], inv), sortPx = float.Parse(f[6], inv),
                    kind = f[7], a = float.Parse(f[8], inv), b = f.Length > 9 ? float.Parse(f[9], inv) : 0f,
                    c = f.Length > 10 ? float.Parse(f[10], inv) : 0f
                };
            }
            return _art.Count > 0;
        }

        static Sprite SpriteOf(string name, Piece p)
        {
            if (p.sprite) return p.sprite; //the same picture twice - the tilt's lengths
            Texture2D d = Modding.ModResources.Load<Texture2D>("Lists/" + name);
            Texture2D n = Modding.ModResources.Load<Texture2D>("Lists/" + name + "_n");
            // Without a diffuse picture nothing is cached, so the next call loads again. The
            // normal map is optional.
            if (d == null) return null;
            // The pivot sits at the middle of pixel column px and sortPx pixels above row py. For
            // example, px 31 and w 64 give x = 31.5 / 64 ≈ 0.492. Sorting by pivot makes this the
            // point the piece sorts from.
            var pivot = new Vector2((p.px + 0.5f) / p.w, (p.py + p.sortPx) / p.h);
            SecondarySpriteTexture[] normals = n
                ? new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = n } } : null;
            p.sprite = Sprite.Create(d, new Rect(0, 0, p.w, p.h), pivot, 32f, 0,
                SpriteMeshType.FullRect, Vector4.zero, false, normals);
            p.sprite.name = name;
            return p.sprite;
        }

        /// <summary>
        /// Lays one of the listing's own pieces out - the picture with its middle standing on the
        /// ground at `middle`, sorted for the ground's plane - and hands back its renderer.
        /// </summary>
        public SpriteRenderer Put(string name, Vector2 middle, bool solid = true)
        {
            if (!Load() || !_art.TryGetValue(name, out Piece p)) return null;

            var g = new GameObject("Lists " + name);
            g.transform.SetParent(transform, false);
            // Raised by sort * North so the piece sorts from that far up. The volume and collider
            // are offset back down by the same amount.
            Vector2 spot = middle + new Vector2(0f, p.sort * North);
            // Snapped to the 32-pixels-per-unit grid the sprite is made at. For example, x 1.41
            // becomes 45 / 32 = 1.40625.
            g.transform.position = new Vector3(Mathf.Round(spot.x * 32f) / 32f, Mathf.Round(spot.y * 32f) / 32f, 0f);

            var sr = g.AddComponent<SpriteRenderer>();
            sr.sprite = SpriteOf(name, p);
            if (material) sr.sharedMaterial = material;
            sr.sortingLayerName = "Default";
            sr.spriteSortPoint = SpriteSortPoint.Pivot;

            var hv = g.AddComponent<WorldLight.HeightVolume>();
            hv.seenAs = WorldLight.HeightVolume.SeenAs.Sprites;
            hv.sprites.Clear();
            hv.sprites.Add(sr);
            hv.selfShadow = false;
            hv.material = Core.Enums.HitMaterial.Wood;
            Vector2 zero = new(0f, -p.sort * North); //the middle of the volume, in the host's space
            if (p.kind == "round")
            {
                bool tent = name.StartsWith("Pavilion");
                hv.shape = WorldLight.HeightVolume.Shape.Barrel;
                // For round pieces, a is the radius; it is never under 0.04 once divided by 1.45.
                hv.radius = Mathf.Max(0.04f, p.a / 1.45f);
                hv.depth = 0.4f;
                float lit = tent ? 1.75f : p.b; //a tent's walls, below its roof
                // For a tent with b 2.5, the walls are 1.75 / 1.45 ≈ 1.21 high and the peak rises
                // 0.75 / 1.45 ≈ 0.52 above them. A barrel takes b as its whole height.
                hv.height = lit / 1.45f;
                if (tent)
                {
                    hv.roof = WorldLight.HeightVolume.RoofShape.Peak;
                    hv.roofRise = (p.b - 1.75f) / 1.45f;
                }
            }
            else
            {
                // A box a wide and b deep about the ground middle. For example, a 2.9 and b 1 give
                // half-sizes 1 and about 0.138. The depth never falls under 0.03.
                var half = new Vector2(p.a / 2f / 1.45f, Mathf.Max(0.03f, p.b / 2f * North));
                hv.shape = WorldLight.HeightVolume.Shape.Polygon;
                hv.points = new List<Vector2> { zero + new Vector2(-half.x, -half.y), zero + new Vector2(half.x, -half.y), zero + new Vector2(half.x, half.y), zero + new Vector2(-half.x, half.y) };
                hv.height = p.c / 1.45f;
            }
            hv.MarkChanged();

            if (solid)
            {
                var col = g.AddComponent<BoxCollider2D>();
                // Round pieces block a box the circle's width, 2a / 1.45 across. Others block a by
                // b, at least 0.12 deep. The offset puts it on the ground middle, not the raised
                // pivot.
                col.size = p.kind == "round"
                    ? new Vector2(p.a * 2f / 1.45f, p.a * 2f * North)
                    : new Vector2(p.a / 1.45f, Mathf.Max(0.12f, p.b * North));
                col.offset = zero;
            }
            return sr;
        }

        /// <summary>
        /// The tilt, laid along the middle of the lists in red and white lengths, with an edge
        /// collider along its whole line.
        /// </summary>
        void Tilt(Vector2 c)
        {
            _tilt.Clear();
            // There is one two-long length per unit of half. With half 17 they stand from -16 to
            // 16 and cover -17 to 17. The last is the end piece, and it is red when half is odd.
            for (int i = 0; i < half; i++)
            {
                string name = (i == half - 1 ? "Tilt_End_" : "Tilt_") + (i % 2 == 0 ? "Red" : "White");
                var sr = Put(name, new Vector2(c.x - half + 1f + i * 2f, c.y), false);
                if (sr) _tilt.Add(sr.gameObject);
            }
            var line = new GameObject("Lists Tilt Line");
            line.transform.SetParent(transform, false);
            var edge = line.AddComponent<EdgeCollider2D>();
            // The collider spans the full -half to half even when some lengths failed to load.
            edge.points = new[] { new Vector2(-half, 0f), new Vector2(half, 0f) };
            edge.edgeRadius = 0.04f;
            _tilt.Add(line);
        }

        /// <summary>
        /// Shows or hides the tilt's lengths and its line.
        /// </summary>
        public void TiltUp(bool up)
        {
            // Objects destroyed since are skipped.
            foreach (GameObject o in _tilt) if (o) o.SetActive(up);
        }

        /// <summary>
        /// The ground it stands on, laid by the same generators the rest of the world is: a lawn with a
        /// few flowers round it, bare of grass inside the rails, and a strip of sand within them
        /// (FoliageArea and DirtArea).
        /// </summary>
        void Ground(Vector2 c)
        {
            Foliage(c + new Vector2(0f, 0.5f), new Vector2(reach * 2f + 12f, rail * 2f + 9f), FoliageArea.GrassKind.Lawn, 0.1f);
            Foliage(c, new Vector2(reach * 2f + 1f, rail * 2f - 0.4f), FoliageArea.GrassKind.None, 0f);

            var bank = new GameObject("Lists Sand");
            // Built inactive and switched on only once the spline and DirtArea settings are in, so
            // it wakes with them set.
            bank.SetActive(false);
            bank.transform.SetParent(transform, false);
            var sc = bank.AddComponent<SplineContainer>();
            Spline spline = sc.Spline ?? (sc.Spline = new Spline());
            spline.Clear();
            //the sand inside the rails
            foreach (Vector2 at in new[]
            {
                new Vector2(-reach, -rail + 0.25f), new Vector2(reach, -rail + 0.25f),
                new Vector2(reach, rail - 0.35f), new Vector2(-reach, rail - 0.35f)
            })
                spline.Add(new BezierKnot(new Unity.Mathematics.float3(at.x, at.y, 0f)), TangentMode.Linear);
            spline.Closed = true;
            var gravel = bank.AddComponent<DirtArea>();
            gravel.kind = DirtArea.Kind.Dirt;
            gravel.ragged = 0.35f;
            gravel.fade = 0.8f;
            gravel.grass = 0.05f;
            bank.SetActive(true);
        }

        void Foliage(Vector2 middle, Vector2 size, FoliageArea.GrassKind grass, float flowers)
        {
            var patch = new GameObject("Lists Ground");
            patch.SetActive(false);
            patch.transform.SetParent(transform, false);
            patch.transform.position = middle;
            var f = patch.AddComponent<FoliageArea>();
            f.size = size;
            f.grass = grass;
            f.flowers = flowers;
            f.bushes = FoliageArea.BushKind.None;
            patch.SetActive(true);
        }

        /// <summary>
        /// Lays a fence along a line of the lists - a post-and-rail one, whole and unbreakable, with
        /// nothing missing, broken or mossed.
        /// </summary>
        void Fence(Vector2[] line)
        {
            // With no rails prefab, no fence is laid at all.
            if (!rails) return;
            //made under an inactive parent, so it is set up before it wakes, then handed back standing
            var lay = new GameObject("Lists Rails (making)");
            lay.SetActive(false);
            // Made at the world origin with no turn, so the knots below, given in world
            // coordinates, stay right when it is moved under the listing keeping its world place.
            GameObject f = Object.Instantiate(rails, Vector3.zero, Quaternion.identity, lay.transform);
            f.name = "Lists Rails";
            // A prefab without a SplineContainer or a Fence is kept as it comes.
            if (f.TryGetComponent<SplineContainer>(out SplineContainer sc))
            {
                Spline spline = sc.Spline ?? (sc.Spline = new Spline());
                spline.Clear();
                foreach (Vector2 at in line)
                    spline.Add(new BezierKnot(new Unity.Mathematics.float3(at.x, at.y, 0f)), TangentMode.Linear);
            }
            if (f.TryGetComponent<Fence>(out Fence post))
            {
                post.style = Environment.Fence.Style.PostAndRail;
                post.spacing = 1.45f; //one rail's length
                post.uneven = 0.05f;
                post.missing = 0f;
                post.broken = 0f;
                post.moss = 0f;
                post.ruin = 0f;
                post.longRails = 0.8f;
                post.breakable = false;
                post.seed = seed + line.Length;
            }
            // worldPositionStays keeps it at the origin. Moving it under an active listing wakes
            // it here, after its settings are in.
            f.transform.SetParent(transform, true);
            // Only the empty holder is destroyed; the fence was moved out of it first.
            Object.Destroy(lay);
        }

        // the people

        /// <summary>
        /// Lays out the crowd's places: three rows standing below the near rail, two along the far
        /// rail either side of the stand, and the stand's two benches seated - each thinned by its
        /// thickness, from the one seeded random.
        /// </summary>
        void Seat(Vector2 c, Vector2 seats)
        {
            // One random serves every place in a fixed order, so changing the draws or their order
            // reshuffles every place after the change.
            var rng = new System.Random(seed);
            var back = new[] { 1f, 0.75f, 0.45f }; //each row further back thinner

            //the near rail: rows below it, facing the lists
            for (int i = 0; i < back.Length; i++)
                for (float x = -reach + 1.2f; x <= reach - 1.2f;)
                {
                    // The step comes before the bounds test, so the last place can fall up to 1.05
                    // past reach - 1.2.
                    x += 0.5f + (float)rng.NextDouble() * 0.55f;
                    // A place is kept with chance near times the row's factor, e.g. 0.85 * 0.45 ≈
                    // 0.38 for the back row.
                    if (rng.NextDouble() > near * back[i]) continue;
                    float h = c.y - rail - 0.42f - i * 0.4f - (float)rng.NextDouble() * 0.14f;
                    Place(new Vector2(c.x + x + (float)rng.NextDouble() * 0.2f, h), sit: false, 90f + (float)(rng.NextDouble() * 30 - 15),
                          0f, 0.55f + (float)rng.NextDouble() * 0.3f);
                }
            //the far rail: two rows beyond it, facing back over it
            for (int pass = 0; pass < 2; pass++)
                for (float x = -reach + 1.5f; x <= reach - 1.5f;)
                {
                    x += 0.55f + (float)rng.NextDouble() * 0.6f;
                    // The skip comes after the step but before the keep roll, so it draws no extra
                    // number.
                    if (x > -6f && x < 7.4f) continue; //the stand's stretch
                    // The second row keeps 0.6 of the first's chance, e.g. far 0.7 gives 0.42.
                    if (rng.NextDouble() > far * (pass == 0 ? 1f : 0.6f)) continue;
                    Place(new Vector2(c.x + x, c.y + rail - 0.18f + pass * 0.4f + (float)rng.NextDouble() * 0.12f), sit: false, 270 + (float)(rng.NextDouble() * 30 - 15),
                          0f, 0.5f + (float)rng.NextDouble() * 0.3f);
                }
            //the stand - its front bench then its back one, seated
            for (int bench = 0; bench < 2; bench++)
            {
                // The front bench sits 0.6 * North below seats.y and the back bench 0.65 * North
                // above it.
                float bank = seats.y + (bench == 0 ? -0.6f : 0.65f) * North;
                float hand = (bench == 0 ? 1.66f : 2.06f) / 1.45f; //the bench's height above the ground
                // Eleven seats per bench, from -3.25 to 2.75 about the stand's middle.
                for (float x = -3.25f; x <= 3.26f; x += 0.6f)
                {
                    if (rng.NextDouble() > stand) continue;
                    Place(new Vector2(seats.x + x + (float)rng.NextDouble() * 0.08f, bank), sit: true, 270,
                          hand, 0.35f + (float)rng.NextDouble() * 0.25f);
                }
            }
        }

        void Place(Vector2 at, bool sit, float facing, float height, float excitement)
        {
            var g = new GameObject("Lists Place");
            g.transform.SetParent(transform, false);
            g.transform.position = at;
            var spot = g.AddComponent<Player.Spot>();
            spot.posture = sit ? Player.Spot.Posture.Sit : Player.Spot.Posture.Stand;
            spot.task = Player.Spot.Task.Cheer;
            spot.facing = facing;
            spot.approach = Vector2.zero; //wherever he's put is where he stands
            spot.height = height;
            spot.excitement = excitement;
            spot.forIdlers = false;
            spot.stayFor = new Vector2(9999f, 9999f);
            _places.Add(spot);
        }

        /// <summary>
        /// Raises every place's excitement to at least this - the seated ones a little less.
        /// </summary>
        public void Roar(float excitement)
        {
            foreach (Player.Spot place in _places)
                if (place) place.excitement = Mathf.Max(place.excitement, excitement * (place.posture == Player.Spot.Posture.Sit ? 0.8f : 1f));
        }

        void OnDrawGizmosSelected()
        {
            Vector2 c = transform.position;
            Gizmos.color = new Color(0.9f, 0.6f, 0.2f);
            Gizmos.DrawLine(c + Vector2.left * half, c + Vector2.right * half);
            Gizmos.color = new Color(0.6f, 0.45f, 0.3f);
            Vector3 a = c + new Vector2(-reach, -rail), b = c + new Vector2(reach, -rail);
            Vector3 d = c + new Vector2(reach, rail), e = c + new Vector2(-reach, rail);
            Gizmos.DrawLine(a, b); Gizmos.DrawLine(b, d); Gizmos.DrawLine(d, e); Gizmos.DrawLine(e, a);
        }
    }
}
