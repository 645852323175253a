using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

namespace Environment {
  using Camera = UnityEngine.Camera;
  // Draws a painted tilemap as the game's pixel art by sampling its chunks from a file, rather
  // than as mesh quads the vertex shader samples straight off a tile atlas.
  [ExecuteAlways]
  public class BakedTilemap : MonoBehaviour {
    /// <summary>
    /// Has to match the file's first int. Anything else is refused as not a baked tilemap.
    /// </summary>
    public const int Magic = 0x314D5442;

    static readonly int CellsId = Shader.PropertyToID("_Cells");
    static readonly List<Camera> Cameras = new List<Camera>();
    /// <summary>
    /// Shared by every instance and only ever grown, so gathering cameras allocates nothing once it
    /// is large enough.
    /// </summary>
    static Camera[] _all = new Camera[4];

    [Tooltip("The tilemap to bake. Repaint it, then bake again.")]
    public Tilemap source;

    // Layout, written by the baker so this can find itself without rereading the tilemap.
    [HideInInspector] public Vector3Int origin;
    [HideInInspector] public Vector2Int size;
    [HideInInspector] public Material material;

    [Tooltip("The chunk file, under StreamingAssets.")]
    [HideInInspector] public string file;

    [Tooltip("Cells along a chunk's side. Bake again after changing it.")]
    [Range(16, 256)]
    public int chunkCells = 64;

    [Tooltip("Chunks kept loaded past the edge of each camera's view.")]
    [Range(0, 4)]
    public int margin = 1;

    [Tooltip("Most chunks loaded at once; a view needing more keeps the ones round its middle.")]
    public int maxLoaded = 512;

    [HideInInspector] public Vector3 corner;
    [HideInInspector] public Vector3 stepX;
    [HideInInspector] public Vector3 stepY;
    [HideInInspector] public int sortingLayer;
    [HideInInspector] public int sortingOrder;
    [HideInInspector] public bool shown = true;

    sealed class Chunk {
      public GameObject gameObject;
      public MeshRenderer renderer;
      public Texture2D cells;
    }

    // What is loaded, and what is free to be taken rather than made.
    readonly Dictionary<Vector2Int, Chunk> _loaded = new Dictionary<Vector2Int, Chunk>();
    /// <summary>
    /// Released chunks wait here, inactive, up to 32, keeping their texture and renderer for reuse.
    /// </summary>
    readonly Stack<Chunk> _spare = new Stack<Chunk>();
    readonly HashSet<Vector2Int> _wanted = new HashSet<Vector2Int>();
    /// <summary>
    /// Chunks wanted but not loaded, nearest at the end, where loading pops from.
    /// </summary>
    readonly List<Vector2Int> _pending = new List<Vector2Int>();
    readonly List<Vector2Int> _drop = new List<Vector2Int>();

    // Kept between late updates so a still camera costs nothing beyond what these hold.
    readonly List<RectInt> _views = new List<RectInt>();
    readonly List<RectInt> _lastViews = new List<RectInt>();
    readonly List<Vector2> _centers = new List<Vector2>();

    /// <summary>
    /// One block index per chunk, row by row. A negative entry means the file has no block for that
    /// chunk.
    /// </summary>
    int[] _table;
    int _chunk;
    int _chunksX;
    int _chunksY;
    Mesh _quad;
    MaterialPropertyBlock _block;
    byte[] _buffer;
    /// <summary>
    /// Once set it stays set until Reload, so a broken file is not reread every frame.
    /// </summary>
    bool _failed;

    public bool IsBaked {
      get {
        return material != null && size.x > 0 && size.y > 0 && !string.IsNullOrEmpty(file);
      }
    }

    public int LoadedCount => _loaded.Count;

    public string FilePath => Path.Combine(Application.streamingAssetsPath, file);

    // Shows either the baked copy or the tilemap's own renderer, never both: both views show the
    // same tilemap, so leaving both on draws every tile twice.
    public void ShowBake(bool baked) {
      shown = baked;
      foreach (Chunk chunk in _loaded.Values) {
        chunk.renderer.enabled = baked;
      }
      if (source != null && source.TryGetComponent(out TilemapRenderer own)) {
        own.enabled = !baked;
      }
    }

    // Rereads what is loaded: after baking again, since the count of chunks will differ.
    public void Reload() {
      // Clear drops the table, so the new header, chunk size and quad are read fresh.
      Clear();
      _failed = false;
      Tick();
    }

    void OnEnable() { }

    void OnDisable() {
      // Chunks are hidden and never saved, so they have to be destroyed here or nothing ever
      // removes them.
      Clear();
    }

    void LateUpdate() {
      // Only while playing; outside play mode Reload drives it.
      if (Application.isPlaying) Tick();
    }

    // One pass. Returns whether anything changed, which is all the editor needs to know.
    bool Tick() {
      if (!shown || !IsBaked || _failed) return false;
      if (_table == null && !ReadTable()) return false;

      GatherViews();
      bool moved = !Same(_views, _lastViews);

      // A still camera and nothing left over from a move: there is nothing to do, nothing to
      // compare, and no draw to remake. This is the whole frame for a camera standing still.
      if (!moved && _pending.Count == 0) return false;

      if (moved) {
        _lastViews.Clear();
        _lastViews.AddRange(_views);
        Want();
      }

      bool done = moved;
      if (moved) {
        _drop.Clear();
        foreach (Vector2Int key in _loaded.Keys) {
          if (!_wanted.Contains(key)) _drop.Add(key);
        }
        // Released only after walking the keys, since Release removes from _loaded mid-loop.
        foreach (Vector2Int key in _drop) Release(key);
        done = _drop.Count > 0;
      }

      // At most this many chunks loaded a frame, since each is a file read. Outside play mode
      // they load in a larger burst.
      int budget = Application.isPlaying ? 16 : 64;
      if (_pending.Count > 0) {
        FileStream stream = null;
        try {
          while (_pending.Count > 0 && budget-- > 0) {
            int last = _pending.Count - 1;
            Vector2Int key = _pending[last];
            _pending.RemoveAt(last);
            // Entries can be stale: loaded since, or no longer in view after the view moved.
            if (_loaded.ContainsKey(key) || !_wanted.Contains(key)) continue;
            int block = _table[key.y * _chunksX + key.x];
            // A chunk with no block is not retried until the view moves again.
            if (block < 0) continue;
            // Opened only once a chunk really needs reading, then shared by the rest of this pass.
            stream ??= new FileStream(FilePath, FileMode.Open, FileAccess.Read,
              FileShare.Read, 4096);
            Load(key, block, stream);
            done = true;
          }
        } catch (IOException ex) {
          Debug.LogError("Baked tilemap: could not read " + file + ". Bake again. " + ex.Message, this);
          _failed = true;
        } finally {
          stream?.Dispose();
        }
      }

      return done;
    }

    bool ReadTable() {
      try {
        using BinaryReader reader = new BinaryReader(File.OpenRead(FilePath));
        if (reader.ReadInt32() != Magic) throw new IOException("not a baked tilemap file");
        _chunk = reader.ReadInt32();
        _chunksX = reader.ReadInt32();
        _chunksY = reader.ReadInt32();
        _table = new int[_chunksX * _chunksY];
        for (int i = 0; i < _table.Length; i++) _table[i] = reader.ReadInt32();
      } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
        Debug.LogError("Baked tilemap: could not read " + file + ". Bake again. " + ex.Message, this);
        _failed = true;
        _table = null;
        return false;
      }
      // Two bytes a cell, the size of an RG16 texel. A chunk of 64 needs 8192 bytes.
      _buffer = new byte[_chunk * _chunk * 2];
      // The quad's size depends on the chunk size, so it can only be built after the header.
      _quad = Quad();
      return true;
    }

    long BlockStart(int block) {
      // The header is 16 bytes, then 4 per table entry, then equal blocks. With 80 chunks of 64,
      // block 3 starts at 16 + 320 + 3 × 8192 = 24912.
      return 16L + _table.Length * 4L + (long) block * _buffer.Length;
    }

    // The cameras to load for: every game camera while playing, the main camera otherwise.
    void GatherViews() {
      Cameras.Clear();
      if (Application.isPlaying) {
        if (_all.Length < Camera.allCamerasCount) _all = new Camera[Camera.allCamerasCount];
        int count = Camera.GetAllCameras(_all);
        for (int i = 0; i < count; i++) {
          Camera camera = _all[i];
          // Only game cameras drawing to the screen; scene views and render textures don't count.
          if (camera.cameraType != CameraType.Game || camera.targetTexture != null) continue;
          Cameras.Add(camera);
        }
      } else if (Camera.main != null) {
        Cameras.Add(Camera.main);
      }

      _views.Clear();
      _centers.Clear();
      foreach (Camera camera in Cameras) {
        if (View(camera, out RectInt rect, out Vector2 center)) {
          _views.Add(rect);
          _centers.Add(center);
        }
      }
    }

    // The chunk rectangle a camera sees, padded by the margin: each corner of the view taken to
    // the ground plane and then into the tilemap's own grid. The centre tells maxLoaded which
    // chunks to keep when the view does not fit.
    bool View(Camera camera, out RectInt rect, out Vector2 center) {
      rect = default;
      center = Vector2.zero;

      // The tilemap's plane: normal to both step axes, through the corner, in world space.
      Plane plane = new Plane(transform.TransformDirection(Vector3.Cross(stepX, stepY)).normalized,
        transform.TransformPoint(corner));
      Vector2 lo = new Vector2(float.MaxValue, float.MaxValue);
      Vector2 hi = new Vector2(float.MinValue, float.MinValue);
      for (int i = 0; i < 4; i++) {
        // i from 0 to 3 gives the viewport corners (0,0), (1,0), (0,1) and (1,1).
        Ray ray = camera.ViewportPointToRay(new Vector3(i & 1, i >> 1, 0f));
        // A corner ray that never meets the plane gives this camera no view at all.
        if (!plane.Raycast(ray, out float hit)) return false;
        Vector2 cell = Cell(ray.GetPoint(hit));
        lo = Vector2.Min(lo, cell);
        hi = Vector2.Max(hi, cell);
      }

      Ray middle = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
      plane.Raycast(middle, out float middleHit);
      center = Cell(middle.GetPoint(middleHit)) / _chunk;

      int x0 = Mathf.FloorToInt(lo.x / _chunk) - margin;
      int y0 = Mathf.FloorToInt(lo.y / _chunk) - margin;
      int x1 = Mathf.FloorToInt(hi.x / _chunk) + margin;
      int y1 = Mathf.FloorToInt(hi.y / _chunk) + margin;

      // More chunks asked for than maxLoaded holds: keep the middle of them. Looking down an edge
      // the nearer corner is a long way off, so the rectangle gets far bigger than the screen.
      int side = Mathf.Max(1, Mathf.FloorToInt(Mathf.Sqrt(Mathf.Max(1, maxLoaded))));
      if (x1 - x0 + 1 > side) {
        // With the centre at 10.4 and a side of 22, this gives x from -1 to 20 before the clamp
        // below.
        x0 = Mathf.FloorToInt(center.x) - side / 2;
        x1 = x0 + side - 1;
      }
      if (y1 - y0 + 1 > side) {
        y0 = Mathf.FloorToInt(center.y) - side / 2;
        y1 = y0 + side - 1;
      }

      // Clamped to the file's grid. A view wholly off the map loads nothing.
      x0 = Mathf.Max(x0, 0);
      y0 = Mathf.Max(y0, 0);
      x1 = Mathf.Min(x1, _chunksX - 1);
      y1 = Mathf.Min(y1, _chunksY - 1);
      if (x1 < x0 || y1 < y0) return false;

      rect = new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
      return true;
    }

    // A world point in the tilemap's cells, measured from the corner by the step along each axis.
    Vector2 Cell(Vector3 world) {
      Vector3 local = transform.InverseTransformPoint(world) - corner;
      return new Vector2(local.x / stepX.x, local.y / stepY.y);
    }

    void Want() {
      _wanted.Clear();
      _pending.Clear();
      foreach (RectInt rect in _views) {
        // yMax and xMax are exclusive.
        for (int cy = rect.yMin; cy < rect.yMax; cy++) {
          for (int cx = rect.xMin; cx < rect.xMax; cx++) {
            Vector2Int key = new Vector2Int(cx, cy);
            // Where views overlap, a chunk is wanted and queued only once.
            if (!_wanted.Add(key)) continue;
            if (!_loaded.ContainsKey(key)) _pending.Add(key);
          }
        }
      }

      // Loading pops from the end, so the furthest go first, nearest last. The one on screen
      // always wins the budget against one nobody can see.
      _pending.Sort((a, b) => Nearest(b).CompareTo(Nearest(a)));
    }

    float Nearest(Vector2Int key) {
      // The chunk's middle, in chunk units like the centres.
      Vector2 at = new Vector2(key.x + 0.5f, key.y + 0.5f);
      float best = float.MaxValue;
      foreach (Vector2 center in _centers) {
        best = Mathf.Min(best, (at - center).sqrMagnitude);
      }
      return best;
    }

    void Load(Vector2Int key, int block, FileStream stream) {
      stream.Position = BlockStart(block);
      int read = 0;
      // Read may return fewer bytes than asked, so it loops until the block is whole.
      while (read < _buffer.Length) {
        int got = stream.Read(_buffer, read, _buffer.Length - read);
        if (got <= 0) throw new IOException("the file ends early");
        read += got;
      }

      // A spare's texture was made at the current chunk size; Clear empties the pool whenever that
      // size can change.
      Chunk chunk = _spare.Count > 0 ? _spare.Pop() : Make();
      chunk.cells.LoadRawTextureData(_buffer);
      // Kept readable, so the same texture can take another chunk's data when reused.
      chunk.cells.Apply(false, false);

      chunk.gameObject.name = $"Chunk {key.x} {key.y}";
      // For chunk (2,1) with chunks of 64, the offset is corner + stepX × 128 + stepY × 64.
      Vector3 offset = corner + stepX * (key.x * _chunk) + stepY * (key.y * _chunk);
      chunk.gameObject.transform.localPosition = offset;
      chunk.gameObject.SetActive(true);
      chunk.renderer.enabled = shown;
      _loaded.Add(key, chunk);
    }

    Chunk Make() {
      GameObject go = new GameObject("Chunk") {
        hideFlags = HideFlags.HideAndDontSave,
        layer = gameObject.layer
      };
      go.transform.SetParent(transform, false);

      MeshFilter filter = go.AddComponent<MeshFilter>();
      filter.sharedMesh = _quad;

      MeshRenderer renderer = go.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      renderer.sortingLayerID = sortingLayer;
      renderer.sortingOrder = sortingOrder;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      renderer.lightProbeUsage = LightProbeUsage.Off;
      renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

      // Linear, so the cell bytes reach the shader as they were baked, with no colour conversion.
      Texture2D cells = new Texture2D(_chunk, _chunk, TextureFormat.RG16, false, true) {
        name = "Cells",
        filterMode = FilterMode.Point,
        wrapMode = TextureWrapMode.Clamp,
        hideFlags = HideFlags.HideAndDontSave
      };
      _block ??= new MaterialPropertyBlock();
      _block.Clear();
      _block.SetTexture(CellsId, cells);
      renderer.SetPropertyBlock(_block);

      return new Chunk { gameObject = go, renderer = renderer, cells = cells };
    }

    void Release(Vector2Int key) {
      Chunk chunk = _loaded[key];
      _loaded.Remove(key);
      // Past 32 spares, a released chunk is destroyed rather than kept.
      if (_spare.Count < 32) {
        chunk.gameObject.SetActive(false);
        _spare.Push(chunk);
      } else {
        Destroy(chunk);
      }
    }

    void Clear() {
      foreach (Chunk chunk in _loaded.Values) Destroy(chunk);
      while (_spare.Count > 0) Destroy(_spare.Pop());
      _loaded.Clear();
      _pending.Clear();
      _wanted.Clear();
      _lastViews.Clear();
      _table = null;
      Gone(_quad);
      _quad = null;
    }

    static void Destroy(Chunk chunk) {
      Gone(chunk.cells);
      Gone(chunk.gameObject);
    }

    // Destroy is refused outside play mode, so there it has to be immediate.
    static void Gone(UnityEngine.Object thing) {
      if (thing == null) return;
      if (Application.isPlaying) Destroy(thing);
      else DestroyImmediate(thing);
    }

    // The chunk's own cells laid flat over the chunk's own world space, which is what the baker
    // wrote into those cells: its u,v off the mesh land on top of its tx,ty off the cell pictures.
    Mesh Quad() {
      Vector3 x = stepX * _chunk;
      Vector3 y = stepY * _chunk;
      Mesh mesh = new Mesh { name = "Chunk", hideFlags = HideFlags.HideAndDontSave };
      mesh.vertices = new[] { Vector3.zero, x, y, x + y };
      // UVs run in cells, 0 to the chunk size, not 0 to 1.
      mesh.uv = new[] {
        new Vector2(0f, 0f), new Vector2(_chunk, 0f), new Vector2(0f, _chunk), new Vector2(_chunk, _chunk)
      };
      mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
      mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>
    /// Order counts: the same rectangles in another order count as a move.
    /// </summary>
    static bool Same(List<RectInt> a, List<RectInt> b) {
      if (a.Count != b.Count) return false;
      for (int i = 0; i < a.Count; i++) if (!a[i].Equals(b[i])) return false;
      return true;
    }
  }
}
