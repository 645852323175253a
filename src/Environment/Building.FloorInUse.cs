using System.Collections.Generic;
using Player;
using UnityEngine;
using WorldLight;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>The chambers of the floor in use.</summary>
        private Chamber[] _chambers
        {
            get => _plan.chambers;
            set => _plan.chambers = value;
        }

        /// <summary>The darkness made for two rooms at once on the floor in use, by room * 1024 + also.</summary>
        private Dictionary<int, SpriteRenderer> _twos => _plan.twos;

        /// <summary>The door leaves hung in each opening of the floor in use.</summary>
        private Dictionary<int, List<SwingingGate>> _leaves => _plan.leaves;

        /// <summary>How many rows of the floor in use reach up past its rooms.</summary>
        private int _far
        {
            get => _plan.far;
            set => _plan.far = value;
        }

        /// <summary>The seed the vines grow from, the same on and off the main thread.</summary>
        private int VineSeed => seed * 7919 + Mathf.RoundToInt(_position.x * 32f) * 31 + Mathf.RoundToInt(_position.y * 32f);

        /// <summary>This building's own footprint in pixels, not merged with any other. Null
        /// without a volume or with fewer than three points.</summary>
        private Poly Own()
        {
            if (_volume == null) _volume = GetComponent<HeightVolume>();
            if (_volume == null) return null;
            var points = new List<Vector2>();
            _volume.WorldPoints(points);
            if (points.Count < 3) return null;
            for (int i = 0; i < points.Count; i++) points[i] /= Pixel;
            return Poly.Of(points, _volume.shape == HeightVolume.Shape.Barrel);
        }

        /// <summary>Rebuilt for what changed around it, if it still stands.</summary>
        private void RebuiltForAround()
        {
            if (this == null || !isActiveAndEnabled) return;
            _stale = true;
        }

        /// <summary>The height a door leaf stands to in its opening: the whole opening, its arch
        /// with it.</summary>
        private static int LeafTall(in Hole hole) => Mathf.CeilToInt(hole.tall);

        /// <summary>An opening whose sill is over the head of someone stood on the floor in use.</summary>
        private bool Overhead(in Hole hole) => hole.bottom - _plan.up >= StandTall / Pixel;

        /// <summary>How far a slope reaches in from its eave, measured once and kept on the run.</summary>
        private float Inward(Run run)
        {
            if (run.deep >= 0f) return run.deep;
            Vector2 middle = (run.a + run.b) * .5f;
            float deep = .5f;
            while (deep < 4000f && _field != null && _field.Inside(middle.x - run.n.x * deep, middle.y - run.n.y * deep)) deep += 1f;
            return run.deep = deep;
        }

        /// <summary>Works out the field's height, run and flags for every cell of its grid, so
        /// FieldAt reads them rather than asking the field again.</summary>
        private void Fielded()
        {
            _fieldH = null;
            _fieldRun = null;
            _fieldFlags = null;
            if (_field == null || _fw <= 0 || _fh <= 0) return;
            var heights = new float[_fw * _fh];
            var runs = new int[_fw * _fh];
            var flags = new byte[_fw * _fh];
            for (int y = 0; y < _fh; y++)
                for (int x = 0; x < _fw; x++)
                {
                    int k = y * _fw + x;
                    runs[k] = -1;
                    if (!FieldCell(_fx0 + x, _fy0 + y, out heights[k], out runs[k], out flags[k])) flags[k] = 0;
                }
            _fieldH = heights;
            _fieldRun = runs;
            _fieldFlags = flags;
        }

        /// <summary>Drops the field's grid once the drawing is done with it.</summary>
        private void Unfielded()
        {
            _fieldH = null;
            _fieldRun = null;
            _fieldFlags = null;
        }

        /// <summary>The field's height at a cell over its nearest eave, the run it lies over, and
        /// its flags: Has, Crest on the ridge, Valley in a hollow corner, ByValley beside one.
        /// From the grid where Fielded made one and the cell is on it.</summary>
        private bool FieldAt(int x, int y, out float h, out int run, out byte flags)
        {
            int gx = x - _fx0, gy = y - _fy0;
            if (_fieldH != null && gx >= 0 && gy >= 0 && gx < _fw && gy < _fh)
            {
                int k = gy * _fw + gx;
                h = _fieldH[k];
                run = _fieldRun[k];
                flags = _fieldFlags[k];
                return (flags & Has) != 0;
            }
            return FieldCell(x, y, out h, out run, out flags);
        }

        private bool FieldCell(int x, int y, out float h, out int run, out byte flags)
        {
            flags = 0;
            h = 0f;
            run = -1;
            if (_field == null || !_field.At(x + .5f, y + .5f, out h, out run, out bool crest, out float hollow)) return false;
            flags = Has;
            if (crest) flags |= Crest;
            // Within a pixel of a hollow corner is the valley itself; within four, beside it.
            if (hollow < 1f) flags |= Valley;
            else if (hollow < 4f) flags |= ByValley;
            return true;
        }

        /// <summary>The darkness over the floor in use with one room, or two, left clear: the
        /// plan's width by its rooms' height plus far plus 4 rows.</summary>
        private Color32[] Darkness(int room, int also)
        {
            int tall = _rh + _far + 4;
            var pixels = new Color32[_rw * tall];
            Color32 black = new Color32(0, 0, 0, 255);
            bool[][] kept = _plan.kept;
            bool[] one = kept != null && room >= 0 && room < kept.Length ? kept[room] : null;
            bool[] two = kept != null && also >= 0 && also < kept.Length ? kept[also] : null;
            for (int i = 0; i < pixels.Length; i++)
            {
                bool clear = one != null && i < one.Length && one[i] || two != null && i < two.Length && two[i];
                pixels[i] = clear ? default : black;
            }
            return pixels;
        }

        /// <summary>A sprite of darkness laid at a pixel corner, hidden until Indoors shows it.</summary>
        private SpriteRenderer Dark(Color32[] pixels, int w, int h, int x0, int y0, string name)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), Vector2.zero, 32f, 0u, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontSave;
            _made.Add(texture);
            _made.Add(sprite);

            var holder = new GameObject(name) { hideFlags = HideFlags.DontSave };
            holder.transform.SetParent(transform, false);
            holder.transform.position = new Vector3(x0 * Pixel, y0 * Pixel + _lift, 0f);
            holder.transform.rotation = Quaternion.identity;
            _pieces.Add(holder);
            var dark = holder.AddComponent<SpriteRenderer>();
            dark.sprite = sprite;
            dark.sortingLayerName = "Default";
            dark.enabled = false;
            return dark;
        }

        /// <summary>A drawn piece as a sprite of its own under this building: at a world point,
        /// its pivot in pixels, standing `up` pixels over its foot (it sorts from the foot, the
        /// picture stays where it is drawn), with its normals where it has them. Kept readable
        /// where it is to be faded later.</summary>
        private SpriteRenderer Drawn(string name, Color32[] pixels, int w, int h, Vector2 at, Vector2 pivot, int up, Color32[] normals, bool readable)
        {
            pivot.y -= _lift / Pixel + up;
            Sprite sprite = Fence.Made(pixels, w, h, new Vector2(pivot.x / w, pivot.y / h), "Building " + name, normals, readable);
            _made.Add(sprite);

            var holder = new GameObject("Building " + name) { hideFlags = HideFlags.DontSave };
            holder.transform.SetParent(transform, false);
            holder.transform.position = new Vector3(at.x, at.y - up * Pixel, 0f);
            holder.transform.rotation = Quaternion.identity;
            _pieces.Add(holder);
            var drawn = holder.AddComponent<SpriteRenderer>();
            drawn.sprite = sprite;
            return drawn;
        }

        /// <summary>The player's room on the floor in use has been entered: its walls show cut
        /// low and every other room's stand whole. -1 shows them all whole.</summary>
        private void Opened(int room, int also)
        {
            if (_chambers == null) return;
            for (int i = 0; i < _chambers.Length; i++)
            {
                Chamber chamber = _chambers[i];
                if (chamber == null) continue;
                bool open = i == room || i == also;
                if (chamber.low != null) chamber.low.enabled = open;
                if (chamber.walls != null)
                    foreach (SpriteRenderer wall in chamber.walls)
                        if (wall != null) wall.enabled = !open;
            }
        }

        /// <summary>A drawn piece of stairs or a ladder, laid pixel by pixel: the nearest pixel laid
        /// at a point stays.</summary>
        private sealed class Sheet
        {
            public int x0, x1, y0, w;
            public Color32[] pixels;
            public bool[] laid;

            public void Lay(int x, int y, Color32 colour)
            {
                x -= x0;
                y -= y0;
                if (x < 0 || y < 0 || x >= w || colour.a == 0) return;
                int k = y * w + x;
                if (k >= pixels.Length || laid[k]) return;
                pixels[k] = colour;
                laid[k] = true;
            }
        }

        /// <summary>A kit piece laid once, not repeated: clear off its edges. Flipped, it is read
        /// from the top down.</summary>
        private static Color32 Once(Cut piece, float u, float v, bool flipped)
        {
            int x = Mathf.FloorToInt(u), y = Mathf.FloorToInt(v);
            if (flipped) y = piece.h - 1 - y;
            if (x < 0 || y < 0 || x >= piece.w || y >= piece.h) return default;
            return piece.At(x, y);
        }

        /// <summary>The bay of framing a course position lies in: the posts or corners either side
        /// of it, round the shell's outline.</summary>
        private static void Bay(Shell shell, float u, out float left, out float right)
        {
            float round = Mathf.Max(1f, shell.poly.run[shell.poly.run.Length - 1]);
            left = float.MinValue;
            right = float.MaxValue;
            float first = float.MaxValue, last = float.MinValue;
            foreach (List<float> marks in new[] { shell.posts, shell.corners })
                foreach (float at in marks)
                {
                    if (at <= u && at > left) left = at;
                    if (at > u && at < right) right = at;
                    first = Mathf.Min(first, at);
                    last = Mathf.Max(last, at);
                }
            // Past the last mark the bay runs on round the outline to the first.
            if (left == float.MinValue) left = last == float.MinValue ? 0f : last - round;
            if (right == float.MaxValue) right = first == float.MaxValue ? round : first + round;
        }

        /// <summary>How many rows over its rooms a storey this tall reaches up in its pictures.</summary>
        private static int Far(int tall) => Mathf.Max(0, tall);

        /// <summary>What is underfoot on a floor laid with this.</summary>
        private static Core.Enums.GroundMaterial Underfoot(Floor laid) => laid switch
        {
            Floor.Earth => Core.Enums.GroundMaterial.Dirt,
            Floor.Flagstones => Core.Enums.GroundMaterial.Stone,
            _ => Core.Enums.GroundMaterial.Wood,
        };

        /// <summary>A room of the floor in use sounds of what it is laid with underfoot: a trigger
        /// over its cells, row by row, that footsteps read ahead of the ground's.</summary>
        private void Floored(int room, Core.Enums.GroundMaterial material)
        {
            if (_roomOf == null) return;
            var rows = new List<Vector2[]>();
            for (int y = 0; y < _rh; y++)
            {
                int x = 0;
                while (x < _rw)
                {
                    if (_roomOf[y * _rw + x] != room) { x++; continue; }
                    int from = x;
                    while (x < _rw && _roomOf[y * _rw + x] == room) x++;
                    float x0 = (_rx0 + from) * Pixel, x1 = (_rx0 + x) * Pixel;
                    float y0 = (_ry0 + y) * Pixel + _lift, y1 = (_ry0 + y + 1) * Pixel + _lift;
                    rows.Add(new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) });
                }
            }
            if (rows.Count == 0) return;
            var holder = new GameObject("Building Floor " + room) { hideFlags = HideFlags.DontSave };
            holder.transform.SetParent(transform, false);
            holder.transform.position = Vector3.zero;
            holder.transform.rotation = Quaternion.identity;
            _pieces.Add(holder);
            var shape = holder.AddComponent<PolygonCollider2D>();
            shape.isTrigger = true;
            shape.pathCount = rows.Count;
            for (int i = 0; i < rows.Count; i++)
            {
                for (int k = 0; k < 4; k++) rows[i][k] = holder.transform.InverseTransformPoint(rows[i][k]);
                shape.SetPath(i, rows[i]);
            }
            var stepping = holder.AddComponent<Audio.FootstepSoundMaterial>();
            stepping.material = material;
            stepping.priority = 5;
        }

        /// <summary>The parts of an outline left outside the other buildings' outlines. Each of
        /// those is cut away side by side: what lies past one side, within the sides before it.
        /// Pieces under 3 points are dropped.</summary>
        private static List<List<Vector2>> Outside(List<List<Vector2>> parts, List<Poly> inside)
        {
            foreach (Poly other in inside)
            {
                int count = other.points.Count;
                if (count < 3) continue;
                var left = new List<List<Vector2>>();
                foreach (List<Vector2> part in parts)
                {
                    for (int i = 0; i < count; i++)
                    {
                        List<Vector2> piece = part;
                        for (int j = 0; j < i && piece.Count >= 3; j++)
                            piece = Clip(piece, other.points[j], -Outward(other, j), 0f);
                        if (piece.Count < 3) continue;
                        piece = Clip(piece, other.points[i], Outward(other, i), 0f);
                        if (piece.Count >= 3) left.Add(piece);
                    }
                }
                parts = left;
            }
            return parts;
        }

        /// <summary>Which way a side of an outline kept counter-clockwise faces out.</summary>
        private static Vector2 Outward(Poly poly, int side)
        {
            Vector2 a = poly.points[side], b = poly.points[(side + 1) % poly.points.Count];
            Vector2 d = (b - a).normalized;
            return new Vector2(d.y, -d.x);
        }

        /// <summary>Someone brought onto the floor in use (1), or over it (2), sorts with the
        /// floors up off the ground; 0 puts them back as they were.</summary>
        private void Layer(Character person, int want)
        {
            if (person == null) return;
            var group = person.GetComponentInChildren<UnityEngine.Rendering.SortingGroup>();
            if (group == null) return;
            if (want == 0)
            {
                if (Unlayered.TryGetValue(group, out (int layer, int order) was))
                {
                    group.sortingLayerID = was.layer;
                    group.sortingOrder = was.order;
                    Unlayered.Remove(group);
                }
                return;
            }
            if (!Unlayered.ContainsKey(group)) Unlayered[group] = (group.sortingLayerID, group.sortingOrder);
            group.sortingLayerName = "Roof";
        }

        /// <summary>Everyone this building has layered is put back as they were.</summary>
        private void Unlayer()
        {
            foreach (Character person in _layered.Keys)
                Layer(person, 0);
            _layered.Clear();
        }

        /// <summary>The doorway crossings this building registered are dropped.</summary>
        private void Unway()
        {
            foreach (Core.Doorways.Way way in _ways)
                Core.Doorways.Remove(way);
            _ways.Clear();
        }

        /// <summary>What is drawn over a stubbed building shows as much as both its fades allow.</summary>
        private void Stubbed()
        {
            float shown = Mathf.Min(_overShown, _insideShown);
            foreach (SpriteRenderer over in _overStub)
            {
                if (over == null) continue;
                Color colour = over.color;
                colour.a = shown;
                over.color = colour;
                over.enabled = shown > 0.001f;
            }
        }

        /// <summary>How far the field reaches in from its eaves at its deepest inside the top,
        /// worked out once for each field and top.</summary>
        private float TopDeepest()
        {
            if (_field == null || _top == null) return 0f;
            if (_deepestOf == _field && _deepestTop == _top) return _topDeepest;
            float deepest = 0f;
            for (int y = Mathf.FloorToInt(_top.low.y); y < _top.high.y; y++)
                for (int x = Mathf.FloorToInt(_top.low.x); x < _top.high.x; x++)
                {
                    if (!_top.Inside(x + .5f, y + .5f)) continue;
                    if (_field.At(x + .5f, y + .5f, out float h, out _, out _, out _)) deepest = Mathf.Max(deepest, h);
                }
            _deepestOf = _field;
            _deepestTop = _top;
            return _topDeepest = deepest;
        }

        /// <summary>A hash of everything that changes how this building is drawn: its settings, its
        /// volume's, its shape and where it stands. A change asks for a rebuild.</summary>
        private int Signature()
        {
            GenCache.Key key = GenCache.Key.Of("Building");
            key.AddFields(this);
            key.AddFields(_volume);
            key.Add(kit);
            key.Add(ShapeSignature());
            key.Add(transform.position);
            ulong value = key.Value;
            return (int)value ^ (int)(value >> 32);
        }

        /// <summary>The cache key of what is drawn for this frame of pixels: the drawing code and
        /// kit, the settings, the shape, where it stands and the neighbours it is drawn against.</summary>
        private ulong DrawnKey(int x0, int y0, int x1, int y1, int up)
        {
            GenCache.Key key = GenCache.Key.Of("Building drawn");
            key.Add(GenCache.Code("Building.cs", "Building.Exterior.cs", "Building.FadingAndDoors.cs", "Building.CollidersAndSound.cs", "Building.OpeningsAndNeighbours.cs",
                "Building.WallDetail.cs", "Building.Roofs.cs", "Building.OutsidePicture.cs", "Building.FacesAndRooms.cs", "Building.RoomPictures.cs", "BuildingFacade.cs",
                "BuildingArt.cs", "RoofMoss.cs"));
            key.Add(kit);
            key.AddFields(this);
            key.AddFields(_volume);
            key.Add(_shape);
            key.Add(_position);
            key.Add(_lift);
            key.Add(x0); key.Add(y0); key.Add(x1); key.Add(y1); key.Add(up);
            key.Add(_neighbours.Count);
            foreach (Building other in _neighbours)
                key.Add(other != null ? other._built : 0);
            key.Add(_under.Count);
            foreach (Building other in _under)
                key.Add(other != null ? other._built : 0);
            return key.Value;
        }

        /// <summary>The slices drawn before under this key, read back from the cache; null when
        /// there are none.</summary>
        private static List<Slice> Kept(ulong key)
        {
            byte[] data = GenCache.Get(key);
            if (data == null) return null;
            try
            {
                using var from = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
                int count = from.ReadInt32();
                var slices = new List<Slice>(count);
                for (int i = 0; i < count; i++)
                {
                    var slice = new Slice { part = (Part)from.ReadByte(), w = from.ReadInt32(), h = from.ReadInt32() };
                    slice.at = new Vector2(from.ReadSingle(), from.ReadSingle());
                    slice.pivot = new Vector2(from.ReadSingle(), from.ReadSingle());
                    slice.pixels = GenCache.ReadPixels(from);
                    slices.Add(slice);
                }
                return slices;
            }
            catch (System.IO.EndOfStreamException)
            {
                return null;
            }
        }

        /// <summary>Keeps what was drawn under its key for the next time the same is asked for.</summary>
        private static void Keep(ulong key, List<Slice> slices)
        {
            if (slices == null) return;
            using var into = new System.IO.MemoryStream();
            using (var writer = new System.IO.BinaryWriter(into))
            {
                writer.Write(slices.Count);
                foreach (Slice slice in slices)
                {
                    writer.Write((byte)slice.part);
                    writer.Write(slice.w);
                    writer.Write(slice.h);
                    writer.Write(slice.at.x); writer.Write(slice.at.y);
                    writer.Write(slice.pivot.x); writer.Write(slice.pivot.y);
                    GenCache.Write(writer, slice.pixels);
                }
            }
            GenCache.Put(key, into.ToArray());
        }

        /// <summary>The light plan worked out ahead of time is dropped.</summary>
        private void LightAheadDropped()
        {
            _lightAhead = null;
            _lightAheadFrom = default;
        }

        /// <summary>The interior buildings this one touches, each linked both ways. What their
        /// rooms join is worked out again.</summary>
        private void Linked()
        {
            _linked.Clear();
            _joinedOf.Clear();
            if (!interior || walkedOn || _base == null) return;
            foreach (Building other in All)
            {
                if (other == null || other == this || !other.interior || other.walkedOn || other._base == null
                    || !other.isActiveAndEnabled || other.kit == null || !other._standsIn.Overlaps(_standsIn)) continue;
                if (!Overlap(_base, other._base) && !_base.Touches(other._base)) continue;
                _linked.Add(other);
                if (!other._linked.Contains(this))
                {
                    other._linked.Add(this);
                    other._joinedOf.Clear();
                }
            }
        }

        /// <summary>The rooms of linked buildings that a room of the floor in use runs on into: each
        /// building with the room of theirs most of it lies in, on their floor at the same height.</summary>
        private List<(Building, int, int)> Joined(int room)
        {
            long key = ((long)_plan.level << 32) | (uint)room;
            if (_joinedOf.TryGetValue(key, out List<(Building of, int at, int away)> known)) return known;
            var joined = new List<(Building, int, int)>();
            _joinedOf[key] = joined;
            if (_roomOf == null || _plan.platform == null && _plan.level > 0) return joined;
            float high = FloorWorld(_plan.level);
            foreach (Building other in _linked)
            {
                if (other == null || other._plans.Count == 0) continue;
                Plan theirs = null;
                foreach (Plan plan in other._plans)
                    if (Mathf.Abs(other.FloorWorld(plan.level) - high) <= 0.12f) { theirs = plan; break; }
                if (theirs == null || theirs.roomOf == null) continue;
                var counts = new Dictionary<int, int>();
                Plan was = other._plan;
                other._plan = theirs;
                // The room is sampled every third pixel, and each sample counts for the room of
                // theirs it falls in.
                for (int y = 0; y < _rh; y += 3)
                    for (int x = 0; x < _rw; x += 3)
                    {
                        if (_roomOf[y * _rw + x] != room) continue;
                        int at = other.RoomAtPixel(new Vector2(_rx0 + x + .5f, _ry0 + y + .5f));
                        if (at >= 0) counts[at] = counts.TryGetValue(at, out int n) ? n + 1 : 1;
                    }
                other._plan = was;
                int best = -1, most = 0;
                foreach (KeyValuePair<int, int> pair in counts)
                    if (pair.Value > most) { most = pair.Value; best = pair.Key; }
                if (best >= 0) joined.Add((other, best, theirs.level));
            }
            return joined;
        }

        /// <summary>Vines grown off the main thread against the drawn fronts, to be realized
        /// when the building is finished.</summary>
        private void VinesAhead(List<Slice> slices)
        {
            _vinesAhead = null;
            if (overgrowth <= 0 || Core.Headless.Active || slices == null) return;
            var fronts = new List<float>();
            foreach (Slice slice in slices)
                if (slice.part is Part.Front or Part.Wing) fronts.Add(slice.at.y);
            var faces = new List<(Vector2 at, Vector2 along, Vector2 normal)>();
            if (!Faces(faces, out float high, out float lift, fronts.Count > 0)) return;
            // Sorted as SortedAt sorts against the fronts once they stand: the highest front at or
            // below the foot, else the foot's own line.
            float Sorted(Vector2 foot)
            {
                float best = float.MinValue;
                foreach (float y in fronts)
                    if (y <= foot.y && y > best) best = y;
                return best == float.MinValue ? foot.y : best;
            }
            var grower = new VineGrower(VineSeed, overgrowth * 1.4f,
                Mathf.Lerp(0.4f, 0.95f, overgrowth), 0.9f,
                0.04f * overgrowth, overgrowth * 0.25f,
                _ => 1, Sorted);
            foreach (var face in faces) grower.Face(this, face.at, face.along, high, lift);
            _vinesAhead = grower.planned;
        }

        /// <summary>The light plan of the ground floor worked out off the main thread, for
        /// LightPlan to hand over as long as nothing it was made from has changed.</summary>
        private void LightAhead(int tall)
        {
            _lightAhead = null;
            _lightAheadFrom = default;
            if (!interior || _roomOf == null || _plan != _ground) return;
            var frame = new RectInt(_rx0, _ry0, _rw, _rh);
            _lightAhead = LightCells(frame);
            _lightAheadFrom = (_plan, _roomOf, frame, tall);
        }

        /// <summary>Hands the volume the plan of its ground floor, so light falls into its rooms
        /// through their openings and the walls facing the camera still show from inside.</summary>
        private void LightPlan(int tall)
        {
            if (!interior || _roomOf == null)
            {
                LightAheadDropped();
                _volume.lightHoles = null;
                _volume.SetPlan(null, default);
                return;
            }
            Plan was = _plan;
            _plan = _ground;
            var frame = new RectInt(_rx0, _ry0, _rw, _rh);
            float[] cells = _lightAhead != null && _lightAheadFrom.Item1 == _ground && _lightAheadFrom.Item2 == _roomOf
                && _lightAheadFrom.Item3.Equals(frame) && _lightAheadFrom.Item4 == tall ? _lightAhead : LightCells(frame);
            LightAheadDropped();
            _lightTall = tall;
            var holes = new List<HeightVolume.LightHole>();
            foreach (Hole hole in _holes)
            {
                if (hole.wall >= 0 || hole.filling == HeightVolume.Opening.Filling.Shutters) continue;
                holes.Add(new HeightVolume.LightHole
                {
                    at = hole.at * Pixel,
                    inward = -hole.faces.normalized,
                    half = hole.wide * .5f * Pixel,
                    bottom = (hole.bottom + _raise) * Pixel,
                    top = (hole.bottom + _raise + hole.tall) * Pixel,
                    deep = (Inner + 4) * Pixel,
                    arch = hole.arched ? 1f : 0f,
                });
            }
            _plan = was;
            _volume.lightHoles = holes;
            _volume.SetPlan(cells, frame);
        }

        /// <summary>The cells of the light plan over a frame of the floor in use: room, the strip
        /// of wall in front of a room facing the camera, wall, the openings through it as high as
        /// they stand, and outside.</summary>
        private float[] LightCells(RectInt frame)
        {
            var cells = new float[frame.width * frame.height];
            for (int y = 0; y < frame.height; y++)
                for (int x = 0; x < frame.width; x++)
                {
                    int k = y * frame.width + x;
                    float px = frame.x + x + .5f, py = frame.y + y + .5f;
                    if (_roomOf[k] >= 0) { cells[k] = HeightVolume.PlanRoom; continue; }
                    if (_base == null || !_base.Inside(px, py)) { cells[k] = HeightVolume.PlanOutside; continue; }
                    // A wall with a room over it within a wall's breadth faces the camera.
                    bool front = false;
                    for (int up = 1; up <= Inner && y + up < frame.height && !front; up++)
                        front = _roomOf[k + up * frame.width] >= 0;
                    cells[k] = front ? HeightVolume.PlanFront : HeightVolume.PlanWall;
                }
            foreach (Hole hole in _holes)
            {
                if (hole.wall >= 0 || hole.filling == HeightVolume.Opening.Filling.Shutters) continue;
                float open = HeightVolume.PlanOpen + (hole.bottom + _raise) * Pixel;
                // The cells across the opening, through the wall's breadth either side of its line.
                for (float a = 0f; a < hole.wide; a += .5f)
                    for (float d = -Inner; d <= Inner; d += .5f)
                    {
                        Vector2 p = hole.at + hole.along * (a - hole.wide * .5f) + hole.faces.normalized * d;
                        int x = Mathf.FloorToInt(p.x) - frame.x, y = Mathf.FloorToInt(p.y) - frame.y;
                        if (x < 0 || y < 0 || x >= frame.width || y >= frame.height) continue;
                        int k = y * frame.width + x;
                        if (cells[k] == HeightVolume.PlanWall || cells[k] == HeightVolume.PlanFront) cells[k] = open;
                    }
            }
            return cells;
        }

        /// <summary>The footprint in pixels from the volume's outline, kept counter-clockwise, and
        /// the base drawn from it: its own, or with every building it overlaps merged in when it
        /// is the one they merge into. False with no outline to draw.</summary>
        private bool Shaped()
        {
            _points.Clear();
            _volume.WorldPoints(_points);
            if (_points.Count < 3) return false;
            for (int i = 0; i < _points.Count; i++) _points[i] /= Pixel;
            _round = _volume.shape == HeightVolume.Shape.Barrel;
            Poly own = Poly.Of(_points, _round);
            if (own.Perimeter <= 0f) return false;
            _points.Clear();
            _points.AddRange(own.points);
            _run = own.run;
            _base = own;
            Merged(own);
            _low = _base.low;
            _high = _base.high;
            return true;
        }

        /// <summary>Two bodies the walls of a building keep apart: one in its rooms and the other
        /// not, or each on another of its floors.</summary>
        public static bool Apart(Character a, Character b)
        {
            if (a == null || b == null || a == b) return false;
            Vector2 at = a.transform.position, other = b.transform.position;
            foreach (Building building in All)
            {
                if (building == null || !building.interior || building._ground == null || building._ground.roomOf == null) continue;
                bool near = building._standsIn.Contains(at), nearOther = building._standsIn.Contains(other);
                if (!near && !nearOther) continue;
                bool inside = near && RoomIn(building._ground, at) >= 0;
                bool insideOther = nearOther && RoomIn(building._ground, other) >= 0;
                if (inside != insideOther) return true;
                if (inside && building.LevelOf(a) != building.LevelOf(b)) return true;
            }
            return false;
        }

        /// <summary>The room of a plan a world point stands in, or -1 outside every room.</summary>
        private static int RoomIn(Plan plan, Vector2 world)
        {
            int x = Mathf.FloorToInt(world.x / Pixel) - plan.rx0;
            int y = Mathf.FloorToInt(world.y / Pixel) - plan.ry0;
            return x < 0 || y < 0 || x >= plan.rw || y >= plan.rh ? -1 : plan.roomOf[y * plan.rw + x];
        }
    }
}
