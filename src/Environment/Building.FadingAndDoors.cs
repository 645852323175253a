using System;
using System.Collections.Generic;
using Core;
using Interaction;
using Modes;
using Player;
using Storage;
using UnityEngine;
using WorldLight;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// Puts back each faded sprite's full pixels and each door picture's own enabled state,
        /// then forgets both lists. Apply is needed after SetPixels32, or the drawn texture keeps
        /// its last dithered step.
        /// </summary>
        void Undithered()
        {
            foreach (Faded copy in _faded)
                if (copy.drawn != null && copy.drawn.sprite != null)
                {
                    Texture2D texture = copy.drawn.sprite.texture;
                    texture.SetPixels32(copy.whole);
                    texture.Apply(false);
                }
            _faded.Clear();

            foreach ((SpriteRenderer picture, _, bool was) in _doors)
                if (picture != null)
                    picture.enabled = was;
            _doors.Clear();
        }

        // The rectangle the faded sprites cover together, and which of its pixels lie under and which over.
        void Covered()
        {
            // With nothing faded, both masks are null, which makes Behind report every pixel as
            // covered.
            if (_faded.Count == 0) { _coverUnder = _coverOver = null; return; }
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
            foreach (Faded copy in _faded)
            {
                Texture2D texture = copy.drawn.sprite.texture;
                x0 = Mathf.Min(x0, copy.x0);
                y0 = Mathf.Min(y0, copy.y0);
                // The right and top bounds are exclusive. For example, sprites at x 10 wide 20 and
                // at x 25 wide 10 give a cover from 10 to 35, 25 wide.
                x1 = Mathf.Max(x1, copy.x0 + texture.width);
                y1 = Mathf.Max(y1, copy.y0 + texture.height);
            }
            _cover = new RectInt(x0, y0, x1 - x0, y1 - y0);
            _coverUnder = new bool[_cover.width * _cover.height];
            _coverOver = new bool[_cover.width * _cover.height];

            foreach (Faded copy in _faded)
            {
                Texture2D texture = copy.drawn.sprite.texture;
                bool[] under = copy.under ? _coverUnder : _coverOver;
                for (int row = 0; row < texture.height; row++)
                    for (int column = 0; column < texture.width; column++)
                        if (copy.whole[row * texture.width + column].a > 0)
                            under[(copy.y0 + row - y0) * _cover.width + copy.x0 + column - x0] = true;
            }
        }

        // Whether a pixel is covered by a faded sprite on the given side; true when nothing has been recorded.
        bool Behind(int gx, int gy, bool under)
        {
            bool[] mask = under ? _coverUnder : _coverOver;
            if (mask == null) return true;
            int x = gx - _cover.x;
            int y = gy - _cover.y;
            // A pixel outside the recorded rectangle is never covered.
            return x >= 0 && y >= 0 && x < _cover.width && y < _cover.height && mask[y * _cover.width + x];
        }

        // The dark sprite spanning both floors a stair joins, made once per stair. Null when either floor or the
        // rooms at the stair cannot be found.
        SpriteRenderer BothDark(Stair stair)
        {
            // Cached per stair. A cached sprite that has since been destroyed compares equal to
            // null and is built again.
            if (_pairs.TryGetValue(stair, out SpriteRenderer existing) && existing != null) return existing;
            Plan below = PlanOf(stair.from);
            Plan above = PlanOf(stair.from + 1);
            Chambered(below);
            Chambered(above);
            if (below == null || above == null || below.kept == null || above.kept == null ||
                !Flight(stair, out Vector2 inAbove, out _, out float _, out float _))
                return null;

            // RoomAtPixel reads _plan, so the plan is swapped for each floor's lookup. It is
            // restored before the early return below.
            Plan was = _plan;
            _plan = below;
            int down = RoomAtPixel(inAbove);
            _plan = above;
            int alsoUp = Head(stair, out Vector2 head) ? RoomAtPixel(head) : -1;
            // If the stair head has no room, the well under the upper landing is used instead.
            if (alsoUp < 0) alsoUp = WellAt(inAbove);
            _plan = was;
            if (down < 0 || alsoUp < 0 || down >= below.kept.Length || alsoUp >= above.kept.Length) return null;

            // The lower storey's grid is drawn whole, with the upper's laid over it at its height difference.
            int w = below.rw, h = below.rh + below.far + 4;
            int overlay = above.rh + above.far + 4;
            int shift = above.up - below.up;
            int height = Mathf.Max(h, shift + overlay);
            var drawn = new Color32[w * height];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < w; column++)
                {
                    // Both floors are indexed with the lower floor's width w, so the two grids
                    // must share rw. Upper rows are moved up by shift, so a row counts as solid
                    // when either floor's room covers it.
                    bool solid = row < h && below.kept[down][row * w + column]
                        || row >= shift && row - shift < overlay && above.kept[alsoUp][(row - shift) * w + column];
                    drawn[row * w + column] = solid ? new Color32(0, 0, 0, 255) : default;
                }
            // The lower floor's grid, so the room it leads into changes nothing.
            _plan = below;
            SpriteRenderer made = Dark(drawn, w, height, below.rx0, below.ry0, "Building Dark");
            _plan = was;
            _pairs[stair] = made;
            return made;
        }

        // The fade in sixteen dither steps: each faded sprite is repainted only when its step changes.
        void Dither(float shown)
        {
            // Eased, then rounded to a step from 0 to 16. For example, shown 0.5 gives 8, shown 0
            // gives 0 and shown 1 gives 16.
            int clock = Mathf.Clamp(Mathf.RoundToInt(Mathf.SmoothStep(0f, 1f, shown) * 16f), 0, 16);
            // Door pictures switch over halfway through the fade.
            foreach ((SpriteRenderer picture, bool offIn, _) in _doors)
                if (picture != null) picture.enabled = offIn ? clock < 8 : clock >= 8;
            foreach (Faded copy in _faded)
            {
                // A sprite that is gone has nothing to repaint.
                if (copy.drawn == null || copy.drawn.sprite == null) continue;
                copy.drawn.enabled = true;
                // The step is cached per sprite, so a sprite is repainted only when its step
                // changes. Anything that changes its pixels must also reset its step, or the next
                // fade leaves it alone.
                if (copy.step == clock) continue;
                copy.step = clock;
                Texture2D texture = copy.drawn.sprite.texture;
                int w = texture.width, h = texture.height;
                // The scratch buffer only ever grows and is shared by every sprite. That is why it
                // can be longer than w*h, and why the upload below names the region instead of
                // passing the whole array.
                if (_fading == null || _fading.Length < w * h) _fading = new Color32[w * h];
                for (int row = 0; row < h; row++)
                    for (int column = 0; column < w; column++)
                    {
                        int i = row * w + column;
                        int gx = copy.x0 + column, gy = copy.y0 + row;
                        Color32 d = copy.whole[i];
                        // A dithered-out pixel is shut where nothing on the other side covers it, and cleared
                        // otherwise.
                        if (Bayer[(gy & 3) * 4 + (gx & 3)] >= clock != copy.under)
                            d = d.a != 0 && !Behind(gx, gy, !copy.under) ? Shut : default;
                        _fading[i] = d;
                    }
                texture.SetPixels32(0, 0, w, h, _fading);
                texture.Apply(false);
            }
        }

        // One floor of the building brought out, falling back to the ground floor.
        void Use(int level)
        {
            // A level with no plan falls back to the ground floor. The room indices are reset so
            // they are looked up again on that plan.
            Plan plan = PlanOf(level) ?? _ground;
            Chambered(plan);
            _plan = plan;
            _inRoom = -1;
            _inAlso = -1;
            Shown(_plan.level);
        }

        void Layered(int level, bool inside)
        {
            List<Character> people = Character.All;
            for (int i = 0; i < people.Count; i++)
            {
                Character person = people[i];
                if (person == null) continue;
                int want = 0;
                if (inside && _standsIn.Contains(person.transform.position))
                {
                    // Someone on one of this building's stairs counts as on the floor in use.
                    int above = LevelOf(person);
                    // 0 means normal, 1 means on the floor in use above ground, 2 means above that
                    // floor. For example, with level 1 in use, someone on 2 gets 2, on 1 gets 1,
                    // and on 0 gets 0.
                    want = above < 0 ? 0 : above > level ? 2 : above == level && level > 0 ? 1 : 0;
                    Steps stepping = Levels.StepsOf(person);
                    if (stepping != null && _flights.ContainsKey(stepping) && above <= level) want = 1;
                }
                // Above the floor in use, so hidden.
                if (want == 2) Unseen.Hide(person);

                // Someone missing from the map counts as 0, and is removed again on returning to
                // 0.
                _layered.TryGetValue(person, out int shown);
                if (want != shown)
                {
                    Layer(person, want);
                    if (want == 0) _layered.Remove(person);
                    else _layered[person] = want;
                }
            }
        }

        // Each room's passage floor and walls, and the sprite mask that cuts the passages open.
        void Tunnels(List<SpriteRenderer> outside, int tall)
        {
            int far = Far(tall);
            _far = far;

            for (int i = 0; i < _roomCount; i++)
            {
                Picture picture = Room(i, far, true, out bool[] inAbove, out bool[] underFoot, null, null, null);
                var down = new Color32[picture.pixels.Length];
                var over = new Color32[picture.pixels.Length];
                for (int k = 0; k < picture.pixels.Length; k++)
                    if (inAbove[k]) over[k] = picture.pixels[k]; else down[k] = picture.pixels[k];
                var at = new Vector2(picture.x0, picture.y0) * Pixel;

                // A floored passage also draws its ground; the walls are drawn either way.
                int piece = PassageAt(_middles[i]);
                // A room with no passage piece counts as floored.
                bool floored = piece < 0 || passages[piece].floored;
                if (floored)
                {
                    SpriteRenderer ground = Drawn("Passage", down, picture.w, picture.h, at, Vector2.zero, _raise, null, false);
                    ground.sortingLayerName = "GroundClutter";
                    ground.sortingOrder = 2;
                }
                SpriteRenderer drawn = Drawn("Passage Walls", over, picture.w, picture.h, at, Vector2.zero, _raise, null, false);
                drawn.sortingLayerName = "GroundClutter";
                drawn.sortingOrder = 40;
                // Only here are the wall sprites kept for Tunnel to fade by colour, starting at
                // the current fade.
                if (stub >= 0)
                {
                    drawn.color = new Color(1, 1, 1, _passageShown);
                    drawn.enabled = _passageShown > 0.001f;
                    _passageSides.Add(drawn);
                }
                if (Application.isPlaying && floored)
                {
                    Building.RoomLook look = LookOf(i);
                    Floored(i, Underfoot(look != null ? look.floor : floor));
                }
            }

            // Every room pixel with a dithered alpha, so the mask's cutoff opens it gradually.
            var picturing = new Color32[_rw * _rh];
            for (int row = 0; row < _rh; row++)
                for (int column = 0; column < _rw; column++)
                {
                    if (_roomOf[row * _rw + column] < 0) continue;
                    int gx = _rx0 + column, gy = _ry0 + row;
                    // Each room pixel's alpha falls with its Bayer entry. For example, an entry of
                    // 0 gives a threshold of 0.03125 and an alpha of 247, while an entry of 15
                    // gives 0.96875 and an alpha of 8.
                    float threshold = (Bayer[(gy & 3) * 4 + (gx & 3)] + 0.5f) / 16f;
                    picturing[row * _rw + column] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt((1f - threshold) * 255f));
                }
            var texture = new Texture2D(_rw, _rh, TextureFormat.RGBA32, false) { name = "Building Passage Cut" };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // DontSave objects are not destroyed by scene loads, so the texture and sprite are
            // kept in _made.
            texture.hideFlags = HideFlags.DontSave;
            Texture2D made = texture;
            made.SetPixels32(picturing);
            made.Apply(false);

            var cut = Sprite.Create(made, new Rect(0, 0, _rw, _rh), Vector2.zero, 32f, 0, SpriteMeshType.FullRect);
            cut.hideFlags = HideFlags.DontSave;
            _made.Add(made);
            _made.Add(cut);

            var hostPiece = new GameObject("Building Passage Cut") { hideFlags = HideFlags.DontSave };
            hostPiece.transform.SetParent(transform, false);
            hostPiece.transform.rotation = Quaternion.identity;
            hostPiece.transform.position = new Vector3(_rx0 * Pixel, _ry0 * Pixel + _lift + _raise * Pixel, 0f);
            _pieces.Add(hostPiece);

            _tunnel = hostPiece.AddComponent<SpriteMask>();
            _tunnel.sprite = cut;
            // The custom range runs from the first sorting layer at the lowest order to the last
            // layer at the highest, so every sorted sprite falls inside it.
            SortingLayer[] layers = SortingLayer.layers;
            _tunnel.isCustomRangeActive = true;
            _tunnel.backSortingLayerID = layers[0].id;
            _tunnel.backSortingOrder = short.MinValue;
            _tunnel.frontSortingLayerID = layers[layers.Length - 1].id;
            _tunnel.frontSortingOrder = short.MaxValue;
            // It starts off. Tunnel turns it on, together with Masked, only once the fade rises
            // above zero.
            _tunnel.enabled = false;
        }

        // Makes characters crouch in passages too low to stand in, and lets crouching ones pass the low mouths.
        void Crouched()
        {
            List<Character> people = Character.All;
            for (int i = 0; i < people.Count; i++)
            {
                Character person = people[i];
                if (person == null || person.rb == null || !_standsIn.Contains(person.rb.position)) continue;
                Vector2 at = new Vector2(person.transform.position.x, person.GroundY) / Pixel;
                // The passage under the character, and whether its headroom is below standing height.
                int room = RoomAtPixel(at);
                if (room >= 0)
                {
                    int piece = PassageAt(_middles[room]);
                    // This only ever sets crouching; standing up again is not done here.
                    if (piece >= 0 && TopOf(passages[piece]) < StandTall) person.SetCrouch(true);
                }
                // Only as many colliders as _attached holds are taken. Each is kept apart from the
                // low mouths while crouching and collides with them again once standing.
                int attachedCount = person.rb.GetAttachedColliders(_attached);
                for (int j = 0; j < attachedCount; j++)
                    foreach (EdgeCollider2D mouth in _lowMouths)
                        if (mouth != null && _attached[j] != null)
                            Physics2D.IgnoreCollision(_attached[j], mouth, person.IsCrouching);
            }
        }

        void Tunnel()
        {
            bool crowded = false;
            // The local player alone.
            PlayerMovement mover = PlayerMovement.Local;
            if (mover != null && Application.isPlaying)
            {
                Vector2 feet = new Vector2(mover.transform.position.x, mover.GroundY) / Pixel;
                crowded = RoomAtPixel(feet) >= 0;
                foreach (Hole hole in _holes)
                    crowded |= hole.tunnel && DoorOut(in hole, feet) >= 0;
            }

            // A stubbed passage fades its wall sprites instead of using the mask.
            if (stub >= 0)
            {
                float last = _passageShown;
                // A rate of 4 per second takes a full fade from 0 to 1 in a quarter of a second.
                _passageShown = Mathf.MoveTowards(_passageShown, crowded ? 1f : 0f, Time.deltaTime * 4f);
                // Wall sprites are only recoloured while the value is still moving.
                if (!Mathf.Approximately(last, _passageShown))
                    foreach (SpriteRenderer side in _passageSides)
                        if (side != null)
                        {
                            side.color = new Color(1, 1, 1, _passageShown);
                            side.enabled = _passageShown > 0.001f;
                        }
                return;
            }

            _tunnelShown = Mathf.MoveTowards(_tunnelShown, crowded ? 1f : 0f, Time.deltaTime * 4f);
            if (_tunnelShown <= 0f)
            {
                // Masked runs only on the change of state, never every frame.
                if (_tunnel.enabled)
                {
                    _tunnel.enabled = false;
                    Masked(false);
                }
                return;
            }
            // Eased down to just above zero rather than to zero, so the fully shown mask keeps every pixel.
            _tunnel.alphaCutoff = Mathf.Lerp(1f, 0.01f, _tunnelShown);
            if (!_tunnel.enabled)
            {
                _tunnel.enabled = true;
                Masked(true);
            }
        }

        // The openings of a room that can be seen through, with the doors blocking them.
        void Sights(int room, bool more)
        {
            if (!more)
            {
                _sights.Clear();
                _blocks.Clear();
                _into.Clear();
            }
            float seal = _lift + (_raise + _plan.up) * Pixel;
            foreach (Border edge in _sides[room])
            {
                int inward = edge.hole;
                Hole hole = _holes[inward];
                if (!SeenOut(in hole) || Overhead(in hole)) continue;
                // An inner-wall opening is moved 5 units out along the edge, while an outer-wall
                // opening stays at its own point.
                Vector2 hanging = hole.wall < 0 ? hole.at : hole.at + edge.outward * 5f;
                Vector2 end = (hanging - hole.along * (hole.wide * 0.5f)) * Pixel;
                Vector2 left = (hanging + hole.along * (hole.wide * 0.5f)) * Pixel;
                float wall = hole.door ? LeafTall(in hole) : hole.tall;
                // Each sight adds two entries to _sights: the opening's two ends, then its bottom,
                // its top and the depth vector. _blocks likewise gets two entries per leaf, so
                // readers must step through both lists in pairs.
                _sights.Add(new Vector4(end.x, end.y, left.x, left.y));
                // The room on the other side, offset by one.
                _into.Add(edge.other + 1);
                Vector2 deep = -edge.outward * (Mathf.Min(edge.deep, 4f) * Pixel);
                // For glass the top height is stored negated, so its sign marks the opening as
                // glass.
                float under = hole.filling == HeightVolume.Opening.Filling.Glass ? -1f : 1f;
                _sights.Add(new Vector4(hole.bottom * Pixel + seal, ((hole.bottom + wall) * Pixel + seal) * under, deep.x, deep.y));

                if (hole.door && _leaves.TryGetValue(inward, out List<SwingingGate> leaves))
                    foreach (SwingingGate leaf in leaves)
                        if (leaf != null && leaf.isActiveAndEnabled) { _blocks.Add(leaf.Span); _blocks.Add(new Vector4(0f, leaf.Tall, 0f, 0f)); }
            }
        }

        // The depth a door leaf in an outside wall facing down sorts at: just in front of the nearest fronted
        // depth below its lower end, or infinity when there is none in front of it.
        float SortedWith(in Hole hole, Vector2 hangs, Vector2 left, Vector2 right)
        {
            // Only an outer-wall door facing down (faces.y at most -0.3) on a building not walked
            // on gets a sort depth.
            if (hole.wall >= 0 || hole.faces.y > -0.3f || walkedOn || _fronted.Count == 0) return float.PositiveInfinity;
            float side = Mathf.Min(left.y, right.y) - (hole.inset + 4f) * Pixel;
            float behind = float.NegativeInfinity, ahead = float.PositiveInfinity;
            foreach (float depth in _fronted)
            {
                ahead = Mathf.Min(ahead, depth);
                if (depth <= side && depth > behind) behind = depth;
            }
            // When no fronted depth lies below the leaf's lower end, the nearest one in front is
            // used instead.
            if (behind == float.NegativeInfinity) behind = ahead;
            // Written as a negated test, so a depth that is not below the hang point gives
            // infinity.
            if (!(behind < hangs.y * Pixel)) return float.PositiveInfinity;
            // 0.015625 is 1/64, which sorts the leaf just in front of that depth.
            return behind - 0.015625f;
        }

        // Hangs the door leaves of the floor in use, with their wall gates, boards and locks; on the ground floor
        // the doorway crossings are registered again.
        void Hung()
        {
            bool over = _plan.level > 0;
            _leaves.Clear(); _doorEnds.Clear(); _locks.Clear(); _boards.Clear();
            // On the ground floor the old crossings are dropped before the doors are rebuilt.
            // Wayed registers them again at the end.
            if (!over) Unway();
            for (int i = 0; i < _holes.Count; i++)
            {
                Hole hole = _holes[i];
                if (!hole.door) continue;
                var leaves = new List<SwingingGate>();
                _leaves[i] = leaves;
                Vector2 hangs = Hanging(in hole);
                Vector2 end = (hangs - hole.along * (hole.wide * 0.5f)) * Pixel;
                Vector2 left = (hangs + hole.along * (hole.wide * 0.5f)) * Pixel;
                int count = hole.filling == HeightVolume.Opening.Filling.DoubleDoor ? 2 : 1;
                float width = hole.wide * Pixel / count;
                // For example, a leaf 24 pixels wide gets 4 sectors; narrower leaves never get
                // fewer than 2.
                int sectors = Mathf.Max(2, Mathf.RoundToInt(width / Pixel / 6f));
                int tall = LeafTall(in hole);
                float drop = hole.style switch
                {
                    Fence.DoorStyle.Iron => 0.7f,
                    Fence.DoorStyle.Grate => 0.45f,
                    Fence.DoorStyle.Studded or Fence.DoorStyle.Braced => 0.45f,
                    _ => 0.3f,
                };

                // A ground-floor door into a passage gets a wall gate bar of its own.
                GateBar below = hole.tunnel && !over && hole.passage < passages.Count
                    ? WallGateBar(in hole, passages[hole.passage], end, left, tall) : null;
                // Breakable only with a gate bar, where the mode allows it, and not for iron or grate doors.
                bool broken = below != null && GameModes.Allows(Feature.BreakGates) && hole.style != Fence.DoorStyle.Iron && hole.style != Fence.DoorStyle.Grate;

                for (int leaf = 0; leaf < count; leaf++)
                {
                    var piece = new GameObject("Building Door") { hideFlags = HideFlags.DontSave };
                    piece.transform.SetParent(transform, false);
                    _pieces.Add(piece);
                    var gate = piece.AddComponent<SwingingGate>();
                    // A leaf is held when doors are barred, when it is an outside door of a
                    // building that is not interior and not a tunnel, when it is still locked on
                    // the ground floor, or when it is boarded.
                    gate.held = doorsBarred || !interior && !hole.tunnel || (Locked(in hole) && !over && !_picked.Contains(Keyhole(in hole))) || (!over && Boarded(in hole));
                    gate.inWall = true;
                    gate.lightHost = _volume;
                    gate.barredBy = below;
                    gate.part = leaf;
                    // The arch's top reaches the hole's full height. For example, wide 16 and tall
                    // 40 give a radius of 8 and a spring of 32.
                    if (hole.arched) gate.arch = new Fence.Arch
                    {
                        radius = hole.wide * 0.5f,
                        spring = hole.tall - hole.wide * 0.5f,
                        length = hole.wide / count,
                    };
                    gate.lift = _lift + (_raise + _plan.up) * Pixel;
                    // On an upper floor the leaf rests on its own lift on the roof layer.
                    if (over)
                    {
                        gate.onFloor = gate.lift;
                        gate.layer = "Roof";
                    }
                    else gate.sortAt = SortedWith(in hole, hangs, end, left);
                    // The second leaf hangs from the other end, pointing back the other way with
                    // the opposite swing sign, so a double door meets in the middle.
                    gate.Hang(leaf == 0 ? end : left, leaf == 0 ? left - end : end - left, width, new int[0], Mathf.Max(8, tall), null,
                        broken ? WallDoorHealth : 0f, sectors, leaf == 0 ? -1f : 1f, 0.5f, drop, hole.style);
                    leaves.Add(gate);
                }
                // The bar is made ready only after every leaf that it bars has been hung.
                if (below != null) below.Ready();

                _doorEnds[i] = (end, left);
                // Boards come before the lock. The lock is added only once the last board comes
                // off, in the board callback.
                if (!over && Boarded(in hole)) BoardDoor(i, tall);
                else if (Locked(in hole) && interior && !over && !doorsBarred
                    && !_picked.Contains(Keyhole(in hole))) LockDoor(i);
            }
            if (!over) Wayed();
        }

        // The gate bar across a door into a passage, barring toward the passage's chosen side.
        GateBar WallGateBar(in Hole hole, Passage passage, Vector2 left, Vector2 right, int tall)
        {
            Vector2 across = -hole.faces.normalized;
            Vector2 ahead = hole.end == 0 ? across : -across;

            GameObject blocker = GateBar.Blocker(transform, left, right);
            _pieces.Add(blocker);
            bool broken = GameModes.Allows(Feature.BreakGates);
            var made = GateBar.Make(transform, left, right, passage.barTowardB ? ahead : -ahead, 1f,
                Mathf.Max(8, tall), passage.wanted ?? (() => false), passage.setWanted,
                broken ? WallDoorTough : 1e9f, broken ? WallBarTough : 1e9f, blocker);
            _pieces.Add(made.gameObject);
            return made;
        }

        // The lock of hole [h]'s door, one per door rather than per leaf; picking and relocking it are remembered
        // by its keyhole.
        void LockDoor(int h)
        {
            if (!_doorEnds.TryGetValue(h, out (Vector2 end, Vector2 left) door)
                || !_leaves.TryGetValue(h, out List<SwingingGate> leaves) || leaves.Count == 0
                || leaves[0] == null || h >= _holes.Count) return;

            Hole hole = _holes[h];
            Vector2Int keyhole = Keyhole(in hole);
            Interaction.Lock made = LockedDoor.Make(transform, door.end, door.left, leaves[0].lift, leaves, hole.lockKind,
                keyhole.x * 73856093 ^ keyhole.y * 19349663,
                () => _picked.Add(keyhole),
                () => _picked.Remove(keyhole),
                -hole.faces);
            _pieces.Add(((MonoBehaviour)made).gameObject);
            _locks[h] = made;
        }

        // Locks hole [h]'s door again, on its existing lock when there is one.
        void Relock(int h)
        {
            // this compares equal to null once the building is destroyed, which matters because
            // this is reached through way callbacks.
            if (this == null || h < 0 || h >= _holes.Count) return;
            // A lock that is already locked is left alone.
            if (_locks.TryGetValue(h, out Interaction.Lock want) && want != null && want.locked) return;
            Hole hole = _holes[h];
            _picked.Remove(Keyhole(in hole));
            if (want != null)
            {
                want.Relock();
                if (((MonoBehaviour)want).TryGetComponent(out LockedDoor making) && making != null) making.Lock();
            }
            // One the floor had since forgotten about.
            else LockDoor(h);
        }

        // A boarded door is still boarded while sealed or while not every board has been taken off.
        bool Boarded(in Hole hole)
        {
            return hole.boarded && hole.door && (hole.boardsSealed
                || !_boardsOff.TryGetValue(Keyhole(in hole), out int taken)
                || taken != (1 << BoardedDoor.Count(hole.wide * Pixel)) - 1);
        }

        // The boards across hole [h]'s door. Boards taken off are remembered by the keyhole; once all are off the
        // leaves are released and the door is locked if it should be.
        void BoardDoor(int h, int tall)
        {
            if (!_doorEnds.TryGetValue(h, out (Vector2 end, Vector2 left) door)
                || !_leaves.TryGetValue(h, out List<SwingingGate> hung) || hung.Count == 0) return;

            Hole hole = _holes[h];
            Vector2Int keyhole = Keyhole(in hole);
            Vector2 across = hole.faces.normalized;
            // Toward the outside for a hole in an outer wall, otherwise pointing down.
            Vector2 down = hole.wall < 0 || across.y <= 0 ? across : -across;
            _boardsOff.TryGetValue(keyhole, out int off);
            BoardedDoor made = BoardedDoor.Make(transform, door.end, door.left, down, Mathf.Max(8, tall), hung,
                keyhole.x * 83492791 ^ keyhole.y * 19349663, hole.boardsSealed ? 0 : off, hole.boardsSealed,
                hole.boardsDialogue, hole.boardsNode,
                now => _boardsOff[keyhole] = now,
                () =>
                {
                    _boards.Remove(h);
                    foreach (SwingingGate gate in hung)
                        if (gate != null) gate.held = doorsBarred || !interior && !hole.tunnel;
                    // The leaves are freed on the same terms as an unlocked door, and then locked
                    // if they should be.
                    if (Locked(in hole) && interior && !doorsBarred && !_picked.Contains(keyhole)) LockDoor(h);
                });
            _pieces.Add(((MonoBehaviour)made).gameObject);
            _boards[h] = made;
        }

        // The position a remembered lock or board state is found by.
        static Vector2Int Keyhole(in Hole hole) => new Vector2Int(Mathf.RoundToInt(hole.at.x), Mathf.RoundToInt(hole.at.y));

        // A doorway locked outright, or an outer-wall door whose keys are still live.
        static bool Locked(in Hole hole)
        {
            return hole.locked || (hole.door && hole.wall < 0 && DoorKeys.Lived(hole.at * Pixel));
        }

        // The point a door leaf hangs from, in hole coordinates: halfway between the two faces for a door running
        // sideways, otherwise one unit in from the lower face.
        Vector2 Hanging(in Hole hole)
        {
            Vector2 one, other;
            if (hole.wall < 0)
            {
                one = hole.at - hole.faces * hole.inset;
                other = hole.at - hole.faces * ((interior ? 12 : 8) + hole.inset);
            }
            else
            {
                one = hole.at - hole.faces * 5f;
                other = hole.at + hole.faces * 5f;
            }
            // A door whose faces are mostly horizontal (|y| below 0.3) counts as running sideways.
            if (Mathf.Abs(hole.faces.y) < 0.3f) return (one + other) * 0.5f;
            Vector2 wayIn = one.y <= other.y ? one : other;
            Vector2 outside = one.y <= other.y ? other : one;
            return wayIn + (outside - wayIn).normalized;
        }

        // Registers the doorway crossings of this floor's holes, with their shut, boarded and lock states.
        void Wayed()
        {
            // Crossings are only registered in play, for an interior or passaged building that
            // blocks the way.
            if (!Application.isPlaying || (!interior && !Passaged) || !blocksWay) return;

            for (int i = 0; i < _holes.Count; i++)
            {
                Hole hole = _holes[i];
                if (!hole.way) continue;

                // On an outer wall the crossing line sits 6 units plus the inset in from the
                // hole's point.
                Vector2 hangs = hole.wall < 0 ? hole.at - hole.faces.normalized * (6f + hole.inset) : hole.at;
                var way = new Doorways.Way
                {
                    a = (hangs - hole.along * (hole.wide * 0.5f)) * Pixel,
                    b = (hangs + hole.along * (hole.wide * 0.5f)) * Pixel,
                    faces = hole.faces.normalized,
                };
                if (hole.door && _leaves.TryGetValue(i, out List<SwingingGate> leaves))
                    way.shut = () =>
                    {
                        foreach (SwingingGate leaf in leaves)
                            if (leaf != null && !leaf.Shut) return false;
                        return true;
                    };
                way.owner = this;
                way.lockable = hole.door && Locked(in hole) && interior && !doorsBarred;
                if (hole.door && hole.boarded)
                {
                    // Captured per way, so each asks after its own boards.
                    int boardedAt = i;
                    way.boarded = () => _boards.TryGetValue(boardedAt, out BoardedDoor hanging) && hanging != null && hanging.Left > 0;
                }
                if (way.lockable)
                {
                    // Captured per way, so each reaches its own lock.
                    int at = i;
                    way.locked = () => _locks.TryGetValue(at, out Interaction.Lock lock_) && lock_ != null && lock_.locked;
                    way.keyed = () => _locks.TryGetValue(at, out Interaction.Lock lock_) && lock_ != null && lock_.keyed;
                    // Excused outside the night hours, taken as noon without a clock.
                    way.excused = () => !KeyRules.Night(global::World.WorldClock.Instance != null
                        ? global::World.WorldClock.Instance.Hours : 12f);
                    way.relock = () => Relock(at);
                }
                Doorways.Add(way);
                _ways.Add(way);
            }
        }
    }
}
