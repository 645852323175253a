using System.Collections.Generic;
using UnityEngine;
using WorldLight;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// Sets out the storeys from the settings: a foot when raised, the lower wall, the upper
        /// wall from upperFrom (pushed out by the jetty), a parapet band under battlements or a
        /// hoarding on a flat top, and the top outline and roof field over them. All heights are
        /// in pixels, <paramref name="tall"/> the wall's own height.
        /// </summary>
        private void Storeys(int tall)
        {
            _shells.Clear();
            _raise = raised;
            _wallTop = _raise + tall;
            _split = upperFrom > 0f ? _raise + Mathf.RoundToInt(tall * upperFrom) : int.MaxValue;
            _batterTop = batter > 0f ? Mathf.RoundToInt(batter * 40f) : 0;
            _talus = batter > 0f ? Mathf.Max(1, Mathf.RoundToInt(batter * 10f)) : 0;
            bool flatTop = !_volume.HasRoof && !roofless;
            _hoard = hoarding && flatTop ? 12 : 0;
            _parapet = null;
            _parapetAt = -1;
            if (battlements && flatTop && _hoard == 0)
            {
                _parapet = new bool[_base.points.Count];
                for (int i = 0; i < _parapet.Length; i++) _parapet[i] = true;
                _parapetAt = Mathf.Max(_raise + 1, _wallTop - 8);
            }

            if (_raise > 0) _shells.Add(new Shell { poly = _base, v0 = 0, v1 = _raise, wall = wall, kind = Storey.Foot });
            int lowerTop = _split < _wallTop ? _split : _parapetAt >= 0 ? _parapetAt : _hoard > 0 ? _wallTop : -1;
            _shells.Add(new Shell { poly = _base, v0 = _raise, v1 = lowerTop, wall = wall, kind = Storey.Lower, battered = false });
            Poly upper = _base;
            if (_split < _wallTop)
            {
                upper = jetty > 0 ? _base.Pushed(jetty) : _base;
                int upperTop = _parapetAt > _split ? _parapetAt : _hoard > 0 ? _wallTop : -1;
                _shells.Add(new Shell { poly = upper, v0 = _split, v1 = upperTop, wall = upperWall, kind = Storey.Upper, push = jetty });
            }
            if (_parapetAt >= 0)
                _shells.Add(new Shell { poly = upper, v0 = _parapetAt, v1 = -1, wall = wall, kind = Storey.Parapet });
            else if (_hoard > 0)
                _shells.Add(new Shell { poly = upper.Pushed(2), v0 = _wallTop, v1 = -1, wall = wall, kind = Storey.Hoard, push = 2 });

            _top = upper;
            _field = new Field();
            _field.polys.Add(_top);
            _field.eave = _volume.MaxOverhang / Pixel;
            _field.Lay(_volume.roof == HeightVolume.RoofShape.Peak, _volume.roof == HeightVolume.RoofShape.RidgeY ? 1 : 0, false);
        }

        /// <summary>
        /// Cuts the outside picture into slices: glass on its own, steps and the parapet band on
        /// their own, and everything else drawn as the front.
        /// </summary>
        private List<Slice> Slices(Picture picture)
        {
            var slices = new List<Slice>();
            if (picture == null) return slices;
            var parts = new Dictionary<Part, Color32[]>();
            int count = picture.pixels.Length;
            for (int k = 0; k < count; k++)
            {
                if (picture.drawn != null && !picture.drawn[k]) continue;
                Color32 colour = picture.pixels[k];
                if (colour.a == 0) continue;
                Is what = picture.what != null ? picture.what[k] : Is.Wall;
                Part part = what == Is.Steps ? Part.Steps : what == Is.Parapet ? Part.Parapet : Part.Front;
                if (!parts.TryGetValue(part, out Color32[] into)) parts[part] = into = new Color32[count];
                into[k] = colour;
            }
            Vector2 at = new Vector2(picture.x0, picture.y0) * Pixel;
            foreach (var pair in parts)
                slices.Add(new Slice { part = pair.Key, pixels = pair.Value, w = picture.w, h = picture.h, at = at, pivot = Vector2.zero });
            if (picture.glazed && picture.glass != null)
                slices.Add(new Slice { part = Part.Glass, pixels = picture.glass, w = picture.w, h = picture.h, at = at, pivot = Vector2.zero });
            // Fronts and wings first, the rest after them.
            slices.Sort((a, b) => ((a.part is Part.Front or Part.Wing) ? 0 : 1).CompareTo((b.part is Part.Front or Part.Wing) ? 0 : 1));
            return slices;
        }

        /// <summary>
        /// The chambers of the floor in use: each room's floor, with its walls drawn whole and cut
        /// low.
        /// </summary>
        private void Chambers(int tall)
        {
            int far = _far > 0 ? _far : Far(tall);
            _far = far;
            var chambers = new Chamber[_roomCount];
            for (int i = 0; i < _roomCount; i++)
            {
                // Standing, the walls rise full height; not standing, every wall is a low stub.
                Picture picture = Room(i, far, true, out bool[] walls, out bool[] _);
                var down = new Color32[picture.pixels.Length];
                var over = new Color32[picture.pixels.Length];
                for (int k = 0; k < picture.pixels.Length; k++)
                    if (walls[k]) over[k] = picture.pixels[k]; else down[k] = picture.pixels[k];
                Picture cut = Room(i, far, false, out bool[] lowWalls, out bool[] _);
                var low = new Color32[cut.pixels.Length];
                for (int k = 0; k < cut.pixels.Length; k++)
                    if (lowWalls[k]) low[k] = cut.pixels[k];
                var at = new Vector2(picture.x0, picture.y0) * Pixel;
                int up = _raise + _plan.up;
                var chamber = new Chamber();
                chamber.floor = Drawn("Floor", down, picture.w, picture.h, at, Vector2.zero, up, null, false);
                chamber.walls = new[] { Drawn("Room Walls", over, picture.w, picture.h, at, Vector2.zero, up, null, false) };
                chamber.low = Drawn("Room Walls Low", low, cut.w, cut.h, at, Vector2.zero, up, null, false);
                // The low walls show only once the room is entered.
                chamber.low.enabled = false;
                chambers[i] = chamber;
            }
            _chambers = chambers;
        }

        /// <summary>
        /// The inside of a building that can be gone into, as Tunnels is for a passage: its rooms
        /// are built at once in the editor, and while playing later, one floor per frame.
        /// </summary>
        private void Inside(List<SpriteRenderer> outside, int tall)
        {
            _far = Far(tall);
            if (Application.isPlaying) _plan.unmade = _unmade = true;
            else Chambers(tall);
        }

        /// <summary>What was drawn of the floor in use's rooms: one frame each, the floor's own.</summary>
        private Roomed RoomsDrawn(int far)
        {
            var frames = new RectInt[_roomCount];
            for (int i = 0; i < frames.Length; i++) frames[i] = new RectInt(_rx0, _ry0, _rw, _rh + far + 4);
            return new Roomed { plan = _plan, far = far, frames = frames };
        }

        /// <summary>The crop each room's pieces are cut to: its frame.</summary>
        private void Cropped(Roomed roomed)
        {
            if (roomed == null) return;
            roomed.crops = roomed.frames != null ? (RectInt[])roomed.frames.Clone() : new RectInt[0];
        }

        /// <summary>The rooms of the floor in use set out off the main thread, ready to be finished.</summary>
        private void RoomsAhead()
        {
            if (_plan == null || _roomCount == 0) return;
            _plan.roomed = RoomsDrawn(_far);
            Cropped(_plan.roomed);
        }
    }
}
