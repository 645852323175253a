// Stand-in for Unity's Tilemaps: a grid of tiles held by cell, tiles that say what a cell shows (GetTileData), and the renderer (which draws nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    /// <summary>
    /// Cells hold tiles; setting or refreshing a cell asks its tile for the cell's TileData (sprite,
    /// colour, transform, collider), which GetSprite, GetColor and friends read back.
    /// </summary>
    public sealed class Tilemap : Component
    {
        private readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        private readonly Dictionary<Vector3Int, TileData> _data = new Dictionary<Vector3Int, TileData>();
        [NonSerialized]
        private ITilemap _view;

        public Color color { get; set; } = Color.white;

        public Vector3 tileAnchor { get; set; } = new Vector3(0.5f, 0.5f, 0f);

        /// <summary>
        /// Cell size and gap can be set on the tilemap in this stub; in Unity a tilemap's cell size
        /// and gap are read-only and come from its parent Grid.
        /// </summary>
        public Vector3 cellSize { get; set; } = Vector3.one;

        public Vector3 cellGap { get; set; }

        /// <summary>The cells that hold a tile.</summary>
        internal IEnumerable<Vector3Int> Cells
        {
            get { return _tiles.Keys; }
        }

        private ITilemap View
        {
            get { return _view ??= new ITilemap(this); }
        }

        public TileBase GetTile(Vector3Int position)
        {
            return _tiles.TryGetValue(position, out TileBase tile) && tile is not null && !tile._destroyed ? tile : null;
        }

        public T GetTile<T>(Vector3Int position) where T : TileBase
        {
            return GetTile(position) as T;
        }

        /// <summary>Asks the cell's tile again what the cell shows.</summary>
        public void RefreshTile(Vector3Int position)
        {
            TileBase tile = GetTile(position);
            if (tile is null)
            {
                _data.Remove(position);
                return;
            }
            var data = new TileData { color = Color.white, transform = Matrix4x4.identity, flags = TileFlags.LockColor };
            tile.GetTileData(position, View, ref data);
            _data[position] = data;
        }

        public Sprite GetSprite(Vector3Int position)
        {
            return _data.TryGetValue(position, out TileData data) ? data.sprite : null;
        }

        public Color GetColor(Vector3Int position)
        {
            return _data.TryGetValue(position, out TileData data) ? data.color : Color.white;
        }

        public void SetColor(Vector3Int position, Color color)
        {
            if (_data.TryGetValue(position, out TileData data) && (data.flags & TileFlags.LockColor) == 0)
            {
                data.color = color;
                _data[position] = data;
            }
        }

        public Matrix4x4 GetTransformMatrix(Vector3Int position)
        {
            return _data.TryGetValue(position, out TileData data) ? data.transform : Matrix4x4.identity;
        }

        public TileFlags GetTileFlags(Vector3Int position)
        {
            return _data.TryGetValue(position, out TileData data) ? data.flags : TileFlags.None;
        }

        public int GetUsedTilesCount()
        {
            return new HashSet<TileBase>(_tiles.Values).Count;
        }

        // ---------------------------------------------------------------- the grid

        public Vector3 CellToLocal(Vector3Int cellPosition)
        {
            // Only a rectangular layout is handled here: each axis is scaled by cell size plus
            // gap, so cell (2,1,0) with size 1 and gap 0.5 lands at (3,1.5,0). Unity also handles
            // hexagonal and isometric layouts and cell swizzle.
            Vector3 step = cellSize + cellGap;
            return new Vector3(cellPosition.x * step.x, cellPosition.y * step.y, cellPosition.z * step.z);
        }

        public Vector3 GetCellCenterLocal(Vector3Int position)
        {
            return CellToLocal(position) + Vector3.Scale(tileAnchor, cellSize);
        }
    }

    /// <summary>What a tile sees of the tilemap it is in, while it says what a cell shows.</summary>
    public class ITilemap
    {
        private readonly Tilemap _map;

        internal ITilemap(Tilemap map)
        {
            _map = map;
        }

        public TileBase GetTile(Vector3Int position) => _map.GetTile(position);
        public T GetTile<T>(Vector3Int position) where T : TileBase => _map.GetTile<T>(position);
        public Sprite GetSprite(Vector3Int position) => _map.GetSprite(position);
        public Color GetColor(Vector3Int position) => _map.GetColor(position);
        public Matrix4x4 GetTransformMatrix(Vector3Int position) => _map.GetTransformMatrix(position);
        public TileFlags GetTileFlags(Vector3Int position) => _map.GetTileFlags(position);
        public T GetComponent<T>() => _map.GetComponent<T>();

        public void RefreshTile(Vector3Int position)
        {
            _map.RefreshTile(position);
        }
    }

    /// <summary>The base of tiles: an asset that says what a cell shows.</summary>
    public abstract class TileBase : ScriptableObject
    {
        public virtual void RefreshTile(Vector3Int position, ITilemap tilemap)
        {
            tilemap.RefreshTile(position);
        }

        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
        }
    }

    /// <summary>A tile of one sprite, colour and transform.</summary>
    public class Tile : TileBase
    {
        public enum ColliderType
        {
            None = 0,
            Sprite = 1,
            Grid = 2
        }

        public Sprite sprite;
        public Color color = Color.white;
        public Matrix4x4 transform = Matrix4x4.identity;
        public GameObject gameObject;
        public TileFlags flags = TileFlags.LockColor;
        public ColliderType colliderType = ColliderType.Sprite;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = sprite;
            tileData.color = color;
            tileData.transform = transform;
            tileData.gameObject = gameObject;
            tileData.flags = flags;
            tileData.colliderType = colliderType;
        }
    }

    public struct TileData
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public Matrix4x4 transform { get; set; }
        public GameObject gameObject { get; set; }
        public TileFlags flags { get; set; }
        public Tile.ColliderType colliderType { get; set; }
    }

    [Flags]
    public enum TileFlags
    {
        None = 0,
        LockColor = 1,
        LockTransform = 2
    }

    [RequireComponent(typeof(Tilemap))]
    public sealed class TilemapRenderer : Renderer
    {
        /// <summary>
        /// Only TopLeft is defined here; Unity's SortOrder also has BottomLeft, BottomRight and
        /// TopRight, with TopLeft as 2 there too.
        /// </summary>
        public enum SortOrder
        {
            TopLeft = 2
        }

        /// <summary>
        /// Only Chunk exists here; Unity also offers the Individual and SRPBatch modes.
        /// </summary>
        public enum Mode
        {
            Chunk = 0
        }

        public Mode mode { get; set; } = Mode.Chunk;

        public SpriteMaskInteraction maskInteraction { get; set; } = SpriteMaskInteraction.None;

        internal override Material DefaultMaterial
        {
            get { return SpriteRenderer.SpriteDefault; }
        }

        internal override bool HasContent
        {
            get
            {
                Tilemap map = _gameObject?.GetComponent<Tilemap>();
                return map is not null && map.GetUsedTilesCount() > 0;
            }
        }

        internal override Bounds LocalExtent
        {
            get
            {
                Tilemap map = _gameObject?.GetComponent<Tilemap>();
                if (map is null)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                bool first = true;
                Bounds box = default;
                foreach (Vector3Int cell in map.Cells)
                {
                    var one = new Bounds(map.GetCellCenterLocal(cell), map.cellSize);
                    if (first)
                    {
                        box = one;
                        first = false;
                    }
                    else
                    {
                        box.Encapsulate(one);
                    }
                }
                return box;
            }
        }
    }
}
