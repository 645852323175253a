/*
 * A tile asset that picks each cell's look by testing its eight neighbours against an ordered rule
 * list. GetTileData walks the rules; Matches tries each rotation or mirror a rule allows through
 * Match, which bends the shared Offsets table with Mirror and Rotate and asks Counts whether each
 * neighbour is this tile. The first hit goes to Output with the transform that matched, which
 * either writes the sprite directly or hands the cell to a chained tile under a static depth
 * guard. RefreshTile widens every change to the 3x3 block so neighbours re-evaluate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Environment
{
    /// <summary>
    /// A tile that chooses its own look from what is around it.
    /// Rules are checked top to bottom and the first one whose neighbours all match
    /// wins; a rule can allow any rotation or mirror of what was drawn.
    /// </summary>
    [CreateAssetMenu(menuName = "2D/Tiles/Smart Rule Tile", fileName = "New Smart Rule Tile")]
    public class SmartRuleTile : TileBase
    {
        [Serializable]
        public class Rule
        {
            public Sprite sprite;
            [Tooltip("Put down this tile instead of the sprite - a weighted random tile, another rule tile, anything.")]
            public TileBase tile;
            public Turn turn;
            [Tooltip("Top-left, top, top-right, left, right, bottom-left, bottom, bottom-right.")]
            public Neighbor[] neighbors = new Neighbor[8];
        }

        /// <summary>
        /// Any is the first member, so it is the zero value that new or resized neighbour arrays
        /// are filled with.
        /// </summary>
        public enum Neighbor : byte
        {
            [Tooltip("Does not matter what is there.")] Any,
            [Tooltip("This tile, or one that counts as it.")] This,
            [Tooltip("Anything else, empty included.")] NotThis,
        }

        public enum Turn
        {
            [Tooltip("Only matches exactly as drawn.")] Fixed,
            [Tooltip("Also matches turned 90, 180 or 270 degrees - the output turns with it.")] Rotated,
            [Tooltip("Also matches mirrored left-right.")] MirrorX,
            [Tooltip("Also matches mirrored top-bottom.")] MirrorY,
            [Tooltip("Also matches mirrored either way or both.")] MirrorXY,
        }

        [Tooltip("Checked top to bottom; the first one that matches wins.")]
        public List<Rule> rules = new();
        [Tooltip("Used when no rule matches.")]
        public Sprite defaultSprite;
        [Tooltip("Used instead of the default sprite when set.")]
        public TileBase defaultTile;
        public Tile.ColliderType colliderType;
        [Tooltip("Other tiles that count as This - so grass joins up with its variants instead of drawing an edge against them.")]
        public List<TileBase> alsoCountsAs = new();

        // Eight directions - used both to match and to turn the result, since 90 degree
        // turns map onto each other exactly.
        public static readonly Vector3Int[] Offsets =
        {
            new(-1,  1, 0), new(0,  1, 0), new( 1,  1, 0),
            new(-1,  0, 0),                new( 1,  0, 0),
            new(-1, -1, 0), new(0, -1, 0), new( 1, -1, 0),
        };

        public Color color = Color.white;

        const int MaxDepth = 4; // nested rule tiles, enough to daisy-chain families
        /// <summary>
        /// Static, so it counts nesting across every SmartRuleTile instance at once; a chain that
        /// loops A to B to A stops after four hand-offs and falls back to the sprite.
        /// </summary>
        static int _depth;

        // A change to this tile needs the whole block around it laid out again, not
        // just the one cell.
        public override void RefreshTile(Vector3Int position, ITilemap tilemap)
        {
            // Neighbouring cells read this one in their rules, so all nine cells, the centre
            // included, are refreshed.
            for (int y = -1; y <= 1; y++)
                for (int x = -1; x <= 1; x++)
                    tilemap.RefreshTile(position + new Vector3Int(x, y, 0));
        }

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.color = color;
            tileData.colliderType = colliderType;
            // Explicit, not left to inherit, so the colour and turn set here stick.
            tileData.flags = TileFlags.LockColor | TileFlags.LockTransform;
            // Reset before the rules run, so a cell where no rule matches is drawn unturned.
            tileData.transform = Matrix4x4.identity;
            foreach (Rule rule in rules)
            {
                if (rule == null || !Matches(rule, position, tilemap, out Matrix4x4 turn)) continue;
                Output(rule.sprite, rule.tile, position, tilemap, ref tileData, turn);
                return;
            }
            Output(defaultSprite, defaultTile, position, tilemap, ref tileData, Matrix4x4.identity);
        }

        void Output(Sprite sprite, TileBase tile, Vector3Int position, ITilemap tilemap, ref TileData tileData, Matrix4x4 turn)
        {
            // A tile naming itself would recurse straight away; at the depth limit the rule's own
            // sprite is used, which may be null.
            if (tile == null || tile == this || _depth >= MaxDepth)
            {
                tileData.sprite = sprite;
                tileData.transform = turn;
                return;
            }
            // A tile can daisy-chain another; the depth guard stops a chain that loops
            // back on itself.
            _depth++;
            // The finally restores the depth even if the chained tile throws, so a failure cannot
            // leave the guard raised for later cells.
            try { tile.GetTileData(position, tilemap, ref tileData); }
            finally { _depth--; }
            // The matched rule's turn and this tile's colour are folded into whatever
            // the chained tile produced.
            tileData.transform = turn * tileData.transform;
            // The turn is applied after the chained tile's own transform, so a turned rule also
            // turns whatever that tile chose.
            tileData.color *= color;
            // The collider type replaces the chained one, while flags are OR-ed so the chained
            // tile's own flags survive.
            tileData.colliderType = colliderType;
            tileData.flags |= TileFlags.LockColor | TileFlags.LockTransform;
        }

        /// <summary>
        /// Null, an empty cell, never counts, so empty neighbours satisfy NotThis.
        /// </summary>
        public bool Counts(TileBase other)
            => other != null && (other == this || alsoCountsAs.Contains(other));

        bool Matches(Rule rule, Vector3Int position, ITilemap tilemap, out Matrix4x4 turn)
        {
            turn = Matrix4x4.identity;
            switch (rule.turn)
            {
                case Turn.Rotated:
                    // Angles are tried 0, 90, 180, 270 in that order, so a pattern that matches
                    // several ways always takes the smallest angle.
                    for (int angle = 0; angle < 360; angle += 90)
                        if (Match(rule, position, tilemap, angle, false, false))
                        {
                            // Rotate at 90 maps (x, y) to (y, -x), a clockwise turn: a rule
                            // wanting a neighbour above matches one to the right, and the -90
                            // degree Z rotation turns the sprite's top to face right too.
                            turn = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, -angle), Vector3.one);
                            return true;
                        }
                    return false;

                case Turn.MirrorX: return TryMirrors(rule, position, tilemap, true, false, out turn);
                case Turn.MirrorY: return TryMirrors(rule, position, tilemap, false, true, out turn);
                case Turn.MirrorXY: return TryMirrors(rule, position, tilemap, true, true, out turn);
                default: return Match(rule, position, tilemap, 0, false, false);
            }
        }

        bool TryMirrors(Rule rule, Vector3Int position, ITilemap tilemap, bool allowX, bool allowY, out Matrix4x4 turn)
        {
            // Bit 1 is mirrorX and bit 2 is mirrorY; unmirrored is tried first so it wins when
            // both fit, and MirrorX only ever reaches combinations 0 and 1.
            for (int flags = 0; flags < 4; flags++)
            {
                bool mirrorX = (flags & 1) != 0, mirrorY = (flags & 2) != 0;
                if ((mirrorX && !allowX) || (mirrorY && !allowY)) continue;
                if (!Match(rule, position, tilemap, 0, mirrorX, mirrorY)) continue;
                // A negative scale flips the sprite the same way the pattern was flipped to match.
                turn = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                    new Vector3(mirrorX ? -1f : 1f, mirrorY ? -1f : 1f, 1f));
                return true;
            }
            turn = Matrix4x4.identity;
            return false;
        }

        bool Match(Rule rule, Vector3Int position, ITilemap tilemap, int angle, bool mirrorX, bool mirrorY)
        {
            Neighbor[] neighbors = rule.neighbors;
            // A rule with no neighbour array matches every cell; a shorter array leaves the
            // remaining positions unchecked.
            if (neighbors == null) return true;
            for (int i = 0; i < Offsets.Length && i < neighbors.Length; i++)
            {
                Neighbor wanted = neighbors[i];
                if (wanted == Neighbor.Any) continue;
                // Each caller passes either an angle or mirrors, never both, so the order of the
                // two calls does not change the result.
                Vector3Int offset = Rotate(Mirror(Offsets[i], mirrorX, mirrorY), angle);
                bool isThis = Counts(tilemap.GetTile(position + offset));
                // For example, NotThis against an empty cell gives false on both sides and passes;
                // This against an alsoCountsAs variant gives true on both sides and passes.
                if (isThis != (wanted == Neighbor.This)) return false;
            }
            return true;
        }

        static Vector3Int Rotate(Vector3Int offset, int angle) => angle switch
        {
            90 => new Vector3Int(offset.y, -offset.x, 0),
            180 => new Vector3Int(-offset.x, -offset.y, 0),
            270 => new Vector3Int(-offset.y, offset.x, 0),
            _ => offset,
        };

        static Vector3Int Mirror(Vector3Int offset, bool x, bool y)
            => new Vector3Int(x ? -offset.x : offset.x, y ? -offset.y : offset.y, 0);

        void OnValidate()
        {
            // Array.Resize keeps existing entries and fills new slots with Any, and on a null
            // array it creates a fresh one of eight.
            foreach (Rule rule in rules)
                if (rule != null && (rule.neighbors == null || rule.neighbors.Length != Offsets.Length))
                    Array.Resize(ref rule.neighbors, Offsets.Length);
        }
    }
}
