using System;
using System.Collections.Generic;
using Core;
using MyBox;
using UnityEngine;
using World;
using WorldLight;

namespace Environment;

public partial class Building
{
    /// <summary>The nearest room to a cell, looking outward in growing rings (-1 if none).</summary>
    private int NearestRoom(int x, int y)
    {
        // Rings are checked from distance 1 to 39, so the cell itself is never checked. Rooms
        // further off give -1.
        for (int r = 1; r < 40; r++)
            for (int d = -r; d <= r; d++)
            {
                // Off-grid cells and the negative codes count as no room. Where the four sides
                // match at the same offset, the highest room index wins, not the closest cell.
                int found = Mathf.Max(
                    Mathf.Max(RoomCell(x + d, y - r), RoomCell(x + d, y + r)),
                    Mathf.Max(RoomCell(x - r, y + d), RoomCell(x + r, y + d)));
                if (found >= 0) return found;
            }

        return -1;
    }

    /// <summary>The room at a grid cell, or -1 off the grid.</summary>
    private int RoomCell(int x, int y) =>
        x < 0 || y < 0 || x >= _rw || y >= _rh ? -1 : _roomOf[y * _rw + x];

    private static int[] Filled(int count, int with)
    {
        int[] values = new int[count];
        for (int i = 0; i < count; i++) values[i] = with;
        return values;
    }

    // ---- Stairs ------------------------------------------------------------

    /// <summary>
    /// The raised cell at a place along a flight, in whole steps of about
    /// five pixels each.
    /// </summary>
    private static int Tread(float along, float length, int rise)
    {
        // Must match the step count in Treads. For example, rise 23 gives 5 steps. Halfway along,
        // floor(0.5 * 5) = 2, and (2 + 1) * 23 / 5 = 13.8, which rounds to 14. The first step is
        // already one step up, and the last is the full rise. Lengths under 1 count as 1.
        int steps = Mathf.Max(2, Mathf.RoundToInt(rise / 5f));
        return Mathf.RoundToInt((Mathf.Clamp(Mathf.FloorToInt(along / Mathf.Max(1f, length) * steps),
                                    0, steps - 1) + 1) * rise / (float)steps);
    }

    /// <summary>
    /// A flight drawn as what it is: steps, not a ramp. The floor cut reads
    /// off where each pixel is above the last — nosing light, riser shade, a
    /// beam under the first riser. Drawn into the level below.
    /// </summary>
    private void Treads(Stair stair, int rise, int down, Action<int, int, Color32> put)
    {
        if (!Flight(stair, out Vector2 bottom, out Vector2 run, out float length, out float wide)) return;

        Cut floor = Take(BuildingArt.FloorPlanks);
        Cut joist = Take(BuildingArt.Beam);
        Vector2 side = new Vector2(-run.y, run.x);
        Vector2 c0 = bottom - side * wide;
        Vector2 c1 = bottom + side * wide;
        Vector2 T(Vector2 at) => at + run * length;

        int x0 = Mathf.FloorToInt(Mathf.Min(Mathf.Min(c0.x, c1.x), Mathf.Min(T(c0).x, T(c1).x)));
        int x1 = Mathf.CeilToInt(Mathf.Max(Mathf.Max(c0.x, c1.x), Mathf.Max(T(c0).x, T(c1).x)));
        int y0 = Mathf.FloorToInt(Mathf.Min(Mathf.Min(c0.y, c1.y), Mathf.Min(T(c0).y, T(c1).y)));
        int y1 = Mathf.CeilToInt(Mathf.Max(Mathf.Max(c0.y, c1.y), Mathf.Max(T(c0).y, T(c1).y)));

        int steps = Mathf.Max(2, Mathf.RoundToInt(rise / 5f));
        float run5 = length / steps;
        for (int x = x0; x <= x1; x++)
        {
            // The highest pixel drawn so far in this column, scanning up. The first flight pixel
            // in a column hangs a beam down to the floor below. Later pixels only fill a riser
            // where the tread jumps more than a pixel, darkest just under the tread.
            int ridge = int.MinValue;
            for (int y = y0; y <= y1; y++)
            {
                OnFlight(new Vector2(x + .5f, y + .5f), bottom, run, out float along, out float across);
                if (along < 0 || along > length || Mathf.Abs(across) > wide) continue;

                int step = Tread(along, length, rise);
                // Moved down by the full rise and raised by the tread, so the last tread lands on
                // this level's floor. With rise 20, the top tread (step 20) is drawn at y, and the
                // first tread (step 5) is drawn 15 pixels below.
                int top = y + step - down;
                // Distance into the current tread, which is along modulo the tread depth. The
                // first 1.2 pixels of each tread are lit as its nosing.
                float toward = along - Mathf.Floor(along / run5) * run5;

                Color32 colour = Tile(floor, across + wide, along, true);
                colour = toward < 1.2f ? Shade(colour, 1.18f)             // lip
                       : Mathf.Abs(across) > wide - 1.5f ? Shade(colour, .7f) : colour; // stringer

                if (ridge == int.MinValue)
                    for (int z = y - down; z < top; z++)              // the first riser
                        put(x, z, Shade(Tile(joist, along, z - y + down, false), .6f));
                else if (top > ridge + 1)
                    for (int z = ridge + 1; z < top; z++)             // a riser down to the step below
                        put(x, z, Shade(Tile(floor, x, z, true), z == top - 1 ? .5f : .68f));

                put(x, top, colour);
                ridge = Mathf.Max(ridge, top);
            }
        }
    }

    /// <summary>
    /// A ladder at the foot of a flight, down into the level below.
    /// </summary>
    private void Rungs(Stair stair, int rise, int down, Action<int, int, Color32> put)
    {
        if (!Flight(stair, out Vector2 bottom, out Vector2 run, out _, out _)) return;

        // The ladder stands 3 pixels out along the flight from its bottom, and reaches 7 pixels
        // past the rise.
        Vector2 foot = bottom + run * 3f;
        int x1 = Mathf.RoundToInt(foot.x);
        int y1 = Mathf.RoundToInt(foot.y);
        int length = rise + 7;

        Cut wood = Take(BuildingArt.Beam);
        bool vertical = Mathf.Abs(run.x) > Mathf.Abs(run.y);

        for (int along = 0; along <= length; along++)
        {
            Color32 rung = Tile(wood, along, 1f, false);
            if (vertical)
            {
                put(x1, y1 + along - down, rung);
                put(x1 + 1, y1 + along - down, Shade(rung, .7f));
                put(x1 - 1, y1 + along + 4 - down, Shade(rung, .55f));    // back rail
                // A spreader every 6 pixels, starting at 3, none in the last 2.
                if (along % 6 == 3 && along < length - 2)                  // spreaders
                {
                    put(x1 - 1, y1 + along - down, Shade(rung, 1.12f));
                    put(x1 + 2, y1 + along - down, Shade(rung, .9f));
                }
            }
            else
                for (int across = -5; across <= 5; across++)
                {
                    // Rails are the outer two pixels on each side of an 11-pixel span, and the
                    // outermost is shaded darker.
                    bool rail = Mathf.Abs(across) >= 4;
                    bool spreader = Mathf.Abs(across) < 4 && along % 6 == 3 && along < length - 2;
                    if (!rail && !spreader) continue;

                    Color32 piece = Tile(wood, rail ? along : across + 5, rail ? Mathf.Abs(across) - 4 : 1f, false);
                    put(x1 + across, y1 + along - down,
                        rail && Mathf.Abs(across) == 5 ? Shade(piece, .7f)       // stiles
                        : spreader ? Shade(piece, 1.12f) : piece);
                }
        }
    }

    // ---- Doorways and windows ---------------------------------------------

    /// <summary>
    /// For each room, the doorways and windows on its edge: which way each
    /// opens out of it, how deep it reaches, and the room on the far side
    /// (-1 for outside).
    /// </summary>
    private System.Collections.Generic.List<Border>[] _sides
    {
        get => _plan.sides;
        set => _plan.sides = value;
    }
    private void Sided()
    {
        _sides = new System.Collections.Generic.List<Border>[_roomCount];
        for (int r = 0; r < _roomCount; r++) _sides[r] = new System.Collections.Generic.List<Border>();
        for (int h = 0; h < _holes.Count; h++)
        {
            Hole hole = _holes[h];
            if (hole.wall < 0)
            {
                // Openings in the outer shell (wall < 0) are probed inward, behind the ladder
                // reach, and always lead outside. Others are probed 8 pixels to each side. An
                // opening between two rooms is listed for both, each pointing away from itself.
                int room = RoomAtPixel(hole.at - hole.faces * (LadderReach + hole.inset));
                if (room >= 0) _sides[room].Add(new Border { hole = h, outward = hole.faces, deep = 12f, other = -1 });
                continue;
            }
            const float reach = 8f;
            int inner = RoomAtPixel(hole.at + hole.faces * reach);
            int outer = RoomAtPixel(hole.at - hole.faces * reach);
            if (inner >= 0) _sides[inner].Add(new Border { hole = h, outward = -hole.faces, deep = 10f, other = outer });
            if (outer >= 0) _sides[outer].Add(new Border { hole = h, outward = hole.faces, deep = 10f, other = inner });
        }
    }

    /// <summary>
    /// Which way is out of a room at a point in its wall, and how far along
    /// that wall the point is: off the nearest partition when one is close,
    /// else off the outer shell.
    /// </summary>
    private void Outward(int room, Vector2 at, out Vector2 faces, out float along)
    {
        float over = ToPartition(at, out int index, out float across);
        // A partition within 6.5 pixels decides the facing. Further off, the outer shell does.
        if (index >= 0 && over < 6.5f)
        {
            Vector2 aside = (_wallB[index] - _wallA[index]).normalized;
            Vector2 normal = new Vector2(aside.y, -aside.x);
            // If stepping 10 pixels against the normal lands in the room, the normal already
            // points out of it.
            faces = RoomAtPixel(at - normal * 10f) == room ? normal : -normal;
            along = across;
            return;
        }

        Nearest(at.x, at.y, out _, out along, out faces);
    }

    /// <summary>Whether a point stands in one of a room's doorways.</summary>
    private bool Doorway(int room, Vector2 here, out bool outside)
        => Doorway(room, here, out outside, out _, out _, out _);

    private bool Doorway(int room, Vector2 here, out bool outside, out Hole which,
                         out float across, out float deep)
    {
        outside = false;
        which = default;
        across = deep = 0f;
        // The first matching opening in the room's list wins.
        foreach (Border side in _sides[room])
        {
            Hole hole = _holes[side.hole];
            // Only openings one can pass through.
            if (!hole.way) continue;

            Vector2 t = here - hole.at;
            // Measured from the opening's near edge, so 0 to wide is inside it. d is signed depth
            // along its facing.
            float a = Vector2.Dot(t, hole.along) + hole.wide * .5f;
            float d = Vector2.Dot(t, hole.faces);
            float reach = hole.wall < 0 ? LadderReach + hole.inset : 7f;
            if (a < 0 || a >= hole.wide || Mathf.Abs(d) >= reach) continue;

            outside = hole.wall < 0;
            which = hole;
            across = a;
            deep = d;
            return true;
        }

        return false;
    }

    // ---- Walls -------------------------------------------------------------

    /// <summary>
    /// The shell cells that make up a room's walls: those it reaches, and no
    /// more than a little further from it than from the nearest room. One
    /// bool per cell, kept per plan.
    /// </summary>
    private bool[] Bordering(int room)
    {
        bool[][] rooms = _plan.bordering;
        if (rooms != null && room >= 0 && room < rooms.Length && rooms[room] != null)
            return rooms[room];

        int[] own = Steps(room);
        int[] nearest = _nearest;
        if (nearest == null)
        {
            // The fewest steps from every room, worked out once and shared by every room's call on
            // this plan.
            nearest = _nearest = Filled(own.Length, int.MaxValue);
            for (int other = 0; other < _roomCount; other++)
            {
                int[] theirs = other == room ? own : Steps(other);
                for (int i = 0; i < theirs.Length; i++)
                    nearest[i] = Mathf.Min(nearest[i], theirs[i]);
            }
        }

        bool[] borders = new bool[own.Length];
        for (int i = 0; i < borders.Length; i++)
            borders[i] = own[i] < int.MaxValue && own[i] <= nearest[i] + Inner - 1;
        // Only room indices in range are cached. The result is still returned for others.
        if (room >= 0 && room < _roomCount)
        {
            if (rooms == null || rooms.Length != _roomCount) _plan.bordering = rooms = new bool[_roomCount][];
            rooms[room] = borders;
        }

        return borders;
    }

    /// <summary>Each shell cell's fewest steps to any room.</summary>
    private int[] _nearest { get => _plan.nearest; set => _plan.nearest = value; }

    /// <summary>Steps from a room to the shell cells around it, found by walking the grid outward from it; every other cell gets int.MaxValue.</summary>
    private int[] Steps(int room)
    {
        int[] roomOf = _roomOf;
        int w = _rw, h = _rh;
        int[] step = new int[roomOf.Length];
        var queue = new Queue<int>();
        for (int i = 0; i < roomOf.Length; i++)
        {
            step[i] = int.MaxValue;
            if (roomOf[i] != room) continue;

            step[i] = 0;
            queue.Enqueue(i);
        }

        while (queue.Count > 0)
        {
            int at = queue.Dequeue();
            int x = at % w, y = at / w;
            // Cells more than 14 steps out are reached but not walked on from, so no cell gets
            // more than 15 steps. The walk passes through other rooms' cells too.
            if (step[at] > 14) continue;

            void Step(int to) { if (step[to] == int.MaxValue) { step[to] = step[at] + 1; queue.Enqueue(to); } }
            if (x > 0) Step(at - 1);
            if (x < w - 1) Step(at + 1);
            if (y > 0) Step(at - w);
            if (y < h - 1) Step(at + w);
        }

        // Only shell cells (-2) keep a count. Even the room's own cells end as int.MaxValue.
        for (int i = 0; i < step.Length; i++) if (roomOf[i] != -2) step[i] = int.MaxValue;
        return step;
    }

    // ---- Rooms -------------------------------------------------------------

    /// <summary>
    /// One room drawn standing up: its floor, and its walls raised off the
    /// shell cells that border it — full height where nothing of the room
    /// stands behind them, a low stub otherwise. Doorways cut through, and
    /// wells show the level below with any stair coming up through them.
    /// </summary>
    private Picture Room(int room, int far, bool standing, out bool[] walls, out bool[] volume,
                         Picture reuse = null, bool[] wallsInto = null, bool[] shaftsInto = null)
    {
        // A picture is reused only with the same bounds. It is as tall as the grid plus the wall
        // height plus 4, so walls on the top row still fit.
        Picture picture = reuse != null && reuse.x0 == _rx0 && reuse.y0 == _ry0 && reuse.w == _rw &&
                          reuse.h == _rh + far + 4
            ? reuse.Cleared()
            : new Picture(_rx0, _ry0, _rw, _rh + far + 4);
        bool[] wallAt = Blank(wallsInto, picture.w * picture.h);
        bool[] borders = Bordering(room);
        bool[] drawn = new bool[picture.w * picture.h];
        bool[] shafts = Blank(shaftsInto, picture.w * picture.h);
        walls = wallAt;
        volume = drawn;

        RoomLook look = LookOf(room);
        // Levels at or above the split use the upper wall art.
        Cut facing = Of(_plan.level > 0 && _plan.up >= _split ? upperWall : wall);
        Cut flags = Take(BuildingArt.FloorFlags);
        Floor kind = look != null ? look.floor : _plan.floor;
        Cut floorCut = Take(kind switch
        {
            Floor.Earth => BuildingArt.FloorDirt,
            Floor.Flagstones => BuildingArt.FloorFlags,
            _ => BuildingArt.FloorPlanks,
        });

        int[] roomOf = _roomOf;
        int[] wells = _plan.wells;
        int x0 = _rx0, y0 = _ry0, w = _rw, h = _rh;

        void Raise(int px, int py, Color32 colour, int row, Vector2 at)
        {
            if (Framed(room, at, py - row, out Color32 framed)) colour = framed;
            picture.Put(px, py, colour, row, Is.Wall, -1, 0f, 0);
            wallAt[(py - picture.y0) * picture.w + px - picture.x0] = true;
        }

        for (int x = x0; x < x0 + w; x++)
        {
            // Walls rise toward higher y, so a cell further back may only add what sticks out
            // above the walls already raised in front of it. Anything between ridge and its own
            // top is hidden.
            int ridge = int.MinValue;
            for (int y = y0; y < y0 + h; y++)
            {
                int cell = (y - y0) * w + x - x0;
                bool own = roomOf[cell] == room;
                bool shell = roomOf[cell] == -2 && borders[cell];
                if (roomOf[cell] == -4 && wells != null && wells[cell] == room)
                {
                    // A well: the floor below, seen down through it.
                    int pi = (y - y0) * picture.w + x - x0;
                    // Marks only pixels not already covered, so stairs drawn later through the
                    // well cannot paint over walls in front.
                    shafts[pi] = !picture.drawn[pi];
                    picture.Put(x, y, Shaft(x, y), y, Is.Wall, -1, 0f, 0);
                    ridge = y;
                    continue;
                }
                // Any cell that is neither this room nor its wall breaks the column. The next wall
                // then starts again from its foot.
                if (!own && !shell) { ridge = int.MinValue; continue; }

                Vector2 foot = new Vector2(x + .5f, y + .5f);
                float along = 0f;
                Vector2 faces = Vector2.down;
                if (shell) Outward(room, foot, out faces, out along);
                // A wall only stands full height where no cell of this room lies within its height
                // behind it. Otherwise it is cut to a 4-pixel stub so it cannot hide the room's
                // floor.
                bool tall = shell && standing && Clear(room, x, y, far);
                // Floor cells rise 0, tall walls the full height, and stubs 4.
                int rise = !shell ? 0 : tall ? far : 4;

                if (shell && Doorway(room, foot, out bool outside, out Hole hole, out float across, out float deep))
                {
                    Color32 sill = outside ? Shade(Tile(flags, x, y, true), .9f) : Tile(floorCut, x, y, true);
                    // Only openings running mostly along y get jamb and threshold shading on their
                    // sill.
                    if (Mathf.Abs(hole.along.y) > Mathf.Abs(hole.along.x)) sill = Jambed(in hole, across, deep, sill);
                    picture.Put(x, y, sill, y, Is.Wall, -1, 0f, 0);
                    // Doorway walls are still raised. Raise swaps in the opening's own colours
                    // through Framed wherever the opening reaches that height.
                    if (tall && ridge == int.MinValue)
                    {
                        for (int up = 1; up <= rise; up++)
                            Raise(x, y + up, up == rise ? Shade(Tile(facing, x, y, true), 1.1f) : Tile(facing, along, up, true), y, foot);
                        ridge = y + rise;
                    }
                    else if (tall)
                    {
                        for (int z = ridge + 1; z <= y + rise; z++)
                            Raise(x, z, z == y + rise ? Shade(Tile(facing, x, y, true), 1.1f)
                                                      : Shade(Tile(facing, along, z - ridge, true), .9f), y, foot);
                        ridge = Mathf.Max(ridge, y + rise);
                    }
                    else ridge = y;
                    continue;
                }

                int top = y + rise;
                if (ridge == int.MinValue)
                    for (int up = 0; up < rise; up++)
                        Raise(x, y + up, Tile(facing, along, up, true), y, foot);
                else if (top > ridge + 1)
                    for (int z = ridge + 1; z < top; z++)
                        Raise(x, z, z == ridge + 1 ? Line : Shade(Tile(facing, along, z - ridge, true), .9f), y, foot);

                if (shell) Raise(x, top, Shade(Tile(facing, x, y, true), 1.1f), y, foot);
                else
                    picture.Put(x, top, Trimmed(x, y) ? Shade(Tile(Take(BuildingArt.Beam), x + y, 1f, false), 1.05f)
                                                      : Tile(floorCut, x, y, true), y, Is.Wall, -1, 0f, 0);
                ridge = top;
            }
        }

        DownInto(picture, room, shafts);
        // Copied after the stairs, so the volume includes what shows down the wells.
        for (int i = 0; i < drawn.Length; i++) drawn[i] = picture.drawn[i];
        return picture;
    }

    /// <summary>A cleared array of the given size, reusing the one passed in when it fits.</summary>
    private static bool[] Blank(bool[] reuse, int size)
    {
        // Reused only at exactly the right length.
        if (reuse == null || reuse.Length != size) return new bool[size];
        Array.Clear(reuse, 0, size);
        return reuse;
    }

    /// <summary>What a well shows at a cell: the slab's cut edge near its top, else the floor below in shadow.</summary>
    private Color32 Shaft(int x, int gy)
    {
        int edge = SlabEdge(x, gy);
        // Edge 1 is drawn darker than 2 or 3.
        if (edge > 0) return Shade(Tile(Take(BuildingArt.Beam), x, edge, false), edge == 1 ? .55f : .8f);

        RectInt below = FloorOf(_plan.level - 1) switch
        {
            Floor.Earth => BuildingArt.FloorDirt,
            Floor.Flagstones => BuildingArt.FloorFlags,
            _ => BuildingArt.FloorPlanks,
        };
        return Shade(Tile(Take(below), x, gy, true), .5f);
    }

    /// <summary>Whether a floor cell lies within two cells of a well, where it gets a trim.</summary>
    private bool Trimmed(int x, int gy)
    {
        if (_plan.wells == null) return false;

        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
                if (RoomCell(x - _rx0 + dx, gy - _ry0 + dy) == -4) return true;

        return false;
    }

    /// <summary>How near a well cell is to the top of its well: 3 at the edge, down to 0 three cells in.</summary>
    private int SlabEdge(int x, int gy)
    {
        for (int d = 1; d <= 3; d++)
        {
            int row = gy + d - _ry0;
            if (row >= _rh || _roomOf[row * _rw + x - _rx0] != -4) return 4 - d;
        }

        return 0;
    }

    /// <summary>The stairs and ladders coming up from the level below, drawn into a room's wells.</summary>
    private void DownInto(Picture picture, int room, bool[] shafts)
    {
        if (_plan.wells == null) return;

        // The first colour put at a pixel stays, and only well pixels take any.
        bool[] seen = new bool[picture.pixels.Length];
        void Put(int x, int y, Color32 colour)
        {
            int px = x - picture.x0, py = y - picture.y0;
            if (px < 0 || py < 0 || px >= picture.w || py >= picture.h) return;
            int i = py * picture.w + px;
            if (!shafts[i] || seen[i]) return;
            seen[i] = true;
            picture.Put(x, y, colour, y, Is.Wall, -1, 0f, 0);
        }

        foreach (Stair stair in stairs)
        {
            Plan below = PlanOf(stair.from);
            // Only flights from the level directly below show. Their rise is the height between
            // the two floors.
            if (below == null || stair.from != _plan.level - 1) continue;

            int rise = _plan.up - below.up;
            if (stair.ladder) Rungs(stair, rise, rise, Put);
            else Treads(stair, rise, rise, Put);
        }
    }

    /// <summary>The sides of a doorway's floor: its frame at either end, a darker edge at the threshold.</summary>
    private Color32 Jambed(in Hole hole, float across, float deep, Color32 ground)
    {
        // Outside openings run from 12 pixels in to the wall face, and wall openings from 5 on one
        // side to 5 on the other, each with half a pixel of slack.
        float inner = hole.wall < 0 ? -12f : -5f;
        float outer = hole.wall < 0 ? 0f : 5f;
        if (deep < inner - .5f || deep > outer + .5f) return ground;

        // The last 2 pixels at either side are the frame. Stone frames darken every fourth row of
        // depth.
        if (across < 2f || across >= hole.wide - 2f)
        {
            if (hole.frame == HeightVolume.Opening.Frame.Stone)
                return Shade(Average(wall), Mathf.FloorToInt(deep - inner) % 4 == 0 ? .72f : 1.16f);
            return Tile(Take(BuildingArt.Beam), deep - inner, across, false);
        }

        return deep < inner + 1f || deep >= outer - 1f ? Shade(ground, .7f) : ground;
    }

    /// <summary>Whether no cell of a room lies within a wall's height behind a cell.</summary>
    private bool Clear(int room, int x, int gy, int far)
    {
        // Rows past the top of the grid count as clear.
        for (int up = 1; up <= far; up++)
        {
            int row = gy + up - _ry0;
            if (row >= _rh) break;
            if (_roomOf[row * _rw + x - _rx0] == room) return false;
        }

        return true;
    }

    /// <summary>The colour of a doorway or window in a room's wall at a height above its foot, if one is there.</summary>
    private bool Framed(int room, Vector2 foot, int v, out Color32 colour)
    {
        colour = default;
        foreach (Border side in _sides[room])
        {
            Hole hole = _holes[side.hole];
            Vector2 t = foot - hole.at;
            // Only openings within their listed depth, plus a pixel, can colour this foot.
            if (Mathf.Abs(Vector2.Dot(t, hole.faces)) > side.deep + 1f) continue;

            float across = Vector2.Dot(t, hole.along) + hole.wide * .5f;
            if (HoleAt(in hole, Mathf.Floor(across), v - hole.bottom, wall, out colour, out _, out _))
                return true;
        }

        return false;
    }

    // ---- Drawing -----------------------------------------------------------

    /// <summary>Whether this building's sprites are being drawn.</summary>
    public bool Drawing => _drawing;

    /// <summary>Rebuild and redraw this building, bypassing the drawing cache.</summary>
    public void RenderAgain()
    {
        _fresh = true;
        _stale = false;
        Build();
    }

    internal void Fresh() => _fresh = true;

    private void Build()
    {
        // A build asked for mid-draw is run once the draw returns.
        if (_drawing) { _again = true; return; }

        using var _t = BuildTimes.Time("Building.Build");
        Unlayer();
        Clear();
        Floors.Remove(this);
        Storeyed.Remove(this);
        _fades = null;
        _within = -1;
        _lightTall = 0;
        LightAheadDropped();
        _tunnel = null;
        _tunnelShown = 0f;
        _peek = null;
        _peeked = 0f;
        _peekHole = -1;
        _peekShare = -1;
        _peekTexture = null;
        _chambers = null;
        _inRoom = -1;
        _inAlso = -1;
        _twos.Clear();
        _roomOf = null;
        _roomCount = 0;
        _plan.bordering = null;
        _seen.Clear();
        _overStub.Clear();
        _passageSides.Clear();
        _floorsJoined = false;
        _joinedDarks.Clear();
        _vines = null;
        _lightLow = false;
        if (_volume != null) _volume.cutHeight = -1f;
        _underOf = null;
        _underBack = null;
        _cutFill = null;
        _cutFillShape = 0;
        _planned = false;
        _leaves.Clear();
        _cuts.Clear();
        _averages.Clear();
        _solids.Clear();
        _field = null;
        _deepestOf = null;
        _flights.Clear();
        _offTo.Clear();
        _blending = -1;
        _faded.Clear();
        _doors.Clear();
        _stairOf.Clear();
        _pairs.Clear();
        _blendDark = null;
        _wallsHolder = null;
        _shownLevel = 0;
        _firstUp = int.MaxValue;
        _plans.Clear();
        _ground = _plan = new Plan
        {
            level = 0, partitions = partitions, inner = innerOpenings,
            looks = roomLooks, floor = floor,
        };
        _plans.Add(_ground);

        if (_volume == null) _volume = GetComponent<HeightVolume>();
        // Nothing is drawn without a readable kit and a volume, for spheres, or for volumes raised
        // off the ground.
        if (kit == null || _volume == null || !kit.isReadable ||
            _volume.shape == HeightVolume.Shape.Sphere || _volume.baseHeight > .01f) return;
        // Pixels are read once per kit texture and shared between buildings.
        if (!Read.TryGetValue(kit, out _kitPixels) || _kitPixels == null)
            Read[kit] = _kitPixels = kit.GetPixels32();
        _kitWidth = kit.width;
        if (!Shaped()) return;

        _scale = Mathf.Abs(Lossy.y) / Pixel;
        Placing();
        _middle = (_low + _high) * .5f;
        _half = Vector2.Max((_high - _low) * .5f, Vector2.one);
        // The ground under the middle.
        _lift = Cliff.HeightAt(_middle * Pixel);
        _volume.lift = _lift;
        _standsIn = Rect.MinMaxRect(_low.x * Pixel - 3f, _low.y * Pixel - 3f,
                                    _high.x * Pixel + 3f, _high.y * Pixel + 3f);
        _standsChanges++;
        _shape = ShapeSignature();
        _built = Signature();
        Settled?.Invoke(this);

        // Absorbed into another building: lit along with it, drawing nothing
        // of its own.
        if (_absorbedBy != null)
        {
            _volume.sprites.Clear();
            _volume.seenAs = HeightVolume.SeenAs.Sprites;
            // Sharing the absorbing building's hash code puts both in one light group.
            _volume.lightGroup = _absorbedBy.GetHashCode();
            _mergeLit = true;
            _volume.MarkChanged();
            return;
        }
        if (_merged.Count > 0)
        {
            _volume.lightGroup = GetHashCode();
            _mergeLit = true;
        }
        else if (_mergeLit)
        {
            _volume.lightGroup = 0;
            _mergeLit = false;
        }

        int tall = Mathf.RoundToInt(_volume.height * _scale);
        using (var _a = BuildTimes.Time("Building.Shaped")) { Storeys(tall); Neighbours(); Linked(); }
        _roofed = _volume.HasRoof || _hoard > 0;

        _eave = _roofed ? Mathf.Max(eaves, Mathf.RoundToInt(_volume.MaxOverhang / Pixel)) : 0;
        Vector2 shell = _high - _low;
        // Shells too small, too large or too tall are left undrawn.
        if (Mathf.Max(shell.x, shell.y) < 24f || Mathf.Min(shell.x, shell.y) < 8f || tall < 24 || shell.x > 1600f
            || shell.y > 1600f || _wallTop + _volume.roofRise * _scale > 1400f) return;

        Roofed(out _);
        for (int i = 1; interior && i <= levels.Count; i++)
        {
            Level level = levels[i - 1];
            _plans.Add(new Plan
            {
                level = i, up = Mathf.Max(Up(i, tall), _plans[i - 1].up + 16),
                partitions = level.partitions, inner = level.innerOpenings,
                looks = level.roomLooks, floor = level.floor,
            });
        }
        for (int i = 0; i < _plans.Count; i++)
            _plans[i].far = Far((i + 1 < _plans.Count ? _plans[i + 1].up : tall) - _plans[i].up);
        _firstUp = _plans.Count > 1 ? _plans[1].up : int.MaxValue;
        Partitioned();
        Holes();

        // What the drawing off the main thread needs is set out here first.
        bool roomed = interior || Passaged;
        List<Poly> into = roomed ? RoomsInto() : null;
        Ahead ahead = roomed ? FloorsSetOut() : null;
        int fx0, fy0, fx1, fy1, fup;
        using (var _b = BuildTimes.Time("Building.Framed")) Framed(out fx0, out fy0, out fx1, out fy1, out fup);
        ulong drawnKey;
        using (var _b = BuildTimes.Time("Building.DrawnKey")) drawnKey = DrawnKey(fx0, fy0, fx1, fy1, fup);
        // A job whose generation is no longer current is rebuilt instead of finished.
        int gen = ++_drawGen;
        _drawing = true;
        // Read and cleared now, so a later RenderAgain applies only to the next draw.
        bool fresh = _fresh;
        _fresh = false;
        BuildQueue.Apart(() =>
        {
            if (roomed) Rooms(into);
            // A forced redraw skips the cache.
            List<Slice> kept = fresh ? null : Kept(drawnKey);
            Prepared(fx0, fy0, fx1, fy1, kept == null);
            // Lit from the cache, or drawn here and kept for next time.
            if (kept != null)
            {
                Unfielded();
                RoomsAhead();
                LightAhead(tall);
                VinesAhead(kept);
                return FloorsAhead(new Pictured { slices = Bumped(kept), kept = true }, ahead);
            }
            List<Slice> outside = Slices(Outside(fx0, fy0, fx1, fy1, fup));
            Unfielded();
            Keep(drawnKey, outside);
            RoomsAhead();
            LightAhead(tall);
            VinesAhead(outside);
            return FloorsAhead(new Pictured { slices = Bumped(outside) }, ahead);
        }, (made, failed) =>
        {
            _drawing = false;
            // Gone or disabled while drawing: drop what was set out for it.
            if (this == null || !isActiveAndEnabled) { LightAheadDropped(); return; }
            if (_again || gen != _drawGen) { _again = false; Build(); return; }
            if (made == null)
            {
                // Nothing came back: draw it here instead.
                using (var _c = BuildTimes.Time("Building.Drawn here"))
                {
                    // Fronts left by a failed job are cleared before drawing again here.
                    _fronts.Clear();
                    if (roomed) Rooms(into);
                    Prepared(fx0, fy0, fx1, fy1, true);
                    made = new Pictured { slices = Slices(Outside(fx0, fy0, fx1, fy1, fup)) };
                    Unfielded();
                    Keep(drawnKey, made.slices);
                }
            }
            _sunk = 0;
            BuildTimes.Count(made.kept ? "Building cache hit" : "Building cache miss");
            using (var _b = BuildTimes.Time("Building.Finish")) Finish(made.slices, tall, made);
            // The roof fade beside it, if it has one, now that the pieces it fades stand.
            _fades = GetComponent<PlayerOpacity>();
            Rebuilt?.Invoke();
        });
    }

    /// <summary>
    /// Normal maps for every slice but glass, so lights shade walls the way
    /// they shade tiles. Skipped when running headless.
    /// </summary>
    private static List<Slice> Bumped(List<Slice> slices)
    {
        // Normals are written into the slices themselves, and the same list is returned.
        if (Headless.Active) return slices;
        foreach (Slice slice in slices)
            if (slice.part != Part.Glass && slice.pixels != null)
                slice.normals = Fence.BumpPixels(slice.pixels, slice.w, slice.h);
        return slices;
    }

    // ---- Vines -------------------------------------------------------------

    /// <summary>
    /// The wall pixels of a layer's window that stand over each outside
    /// door facing south, as a picture the size of that window. Null where
    /// there are none, or when the building is walked on.
    /// </summary>
    private Color32[] Eaved(Picture picture, bool[] taken, int lowX, int lowY, int cw, int ch)
    {
        if (walkedOn) return null;

        Color32[] eaved = null;
        foreach (Hole hole in _holes)
        {
            Hole h = hole;
            // Only outside doors facing at least 0.3 south count.
            if (!h.door || h.wall >= 0 || h.faces.y > -.3f) continue;       // south, under
            // Half the door's width across x, plus 6 pixels each side, clamped to the window.
            float span = h.wide * .5f * Mathf.Abs(h.along.x) + 6f;
            int along0 = Mathf.Max(0, Mathf.FloorToInt(h.at.x - span) - picture.x0 - lowX);
            int along1 = Mathf.Min(cw - 1, Mathf.CeilToInt(h.at.x + span) - picture.x0 - lowX);
            for (int lx = along0; lx <= along1; lx++)
                for (int ly = 0; ly < ch; ly++)
                {
                    int pi = (lowY + ly) * picture.w + lowX + lx;
                    if (!taken[pi] || picture.pixels[pi].a == 0 ||
                        picture.what[pi] is not (Is.Wall or Is.Tower or Is.Chimney)) continue;
                    (eaved ??= new Color32[cw * ch])[ly * cw + lx] = picture.pixels[pi];
                }
        }

        return eaved;
    }
}
