using System.Collections.Generic;
using Environment;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;

namespace Player {
public static class Scent {
  public const float Cell = 0.5f;          // two cells per metre on each axis
  const int ChunkCells = 32;
  const float ChunkSize = ChunkCells * Cell;

  const float HalfLife = 600f;
  const float RainWashes = 5f;
  public const float Faint = 0.05f;        // below this a print is no print at all

  struct Mark {
    public Character who;                  // who paid it out - the thing being followed
    public float laid;
    public float strength;                 // where it sat when laid
  }

  // The field is sparse, so it is held in chunks that come and go with the
  // ground people have actually walked over - a square mile of wilderness is
  // many thousand 0.5m cells, and almost all of them are always empty. Each
  // cell remembers its strength AT THE LAST TIME IT WAS TOUCHED rather than
  // being ticked down every frame for as long as it lies: what the game is
  // asked is only ever "how strong is it right now", and that is a function
  // that goes down on its own anyway.
  static readonly Dictionary<Vector2Int, Mark[]> Chunks = new Dictionary<Vector2Int, Mark[]>();
  static float _nextSweep;

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  static void ResetStatics() => Chunks.Clear();

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Begin() => SceneManager.sceneLoaded += (_, _) => Chunks.Clear();

  static Vector2Int ChunkOf(Vector2Int cell) =>
    new Vector2Int(FloorDiv(cell.x, ChunkCells), FloorDiv(cell.y, ChunkCells));

  static Vector2Int CellOf(Vector2 at) {
    return new Vector2Int(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.y / Cell));
  }

  static Vector2 Middle(Vector2Int cell) {
    return new Vector2((cell.x + 0.5f) * Cell, (cell.y + 0.5f) * Cell);
  }

  /// <summary>
  /// Rounds toward negative infinity, so FloorDiv(-1, 32) is -1 and FloorDiv(-33, 32) is -2. Plain
  /// division would put cell -1 into chunk 0 and produce a negative index below.
  /// </summary>
  static int FloorDiv(int a, int b) => a < 0 ? -(( -a + b - 1) / b) : a / b;

  // Foot down. A second pass by the same walker adds to whatever of its own
  // print is still left there.
  public static void Lay(Vector2 at, Character who, float strength = 1f) {
    if (!Application.isPlaying || who == null || strength <= 0f) return;
    if (WaterArea.DepthAt(at) > Faint) return;     // swimming leaves nothing - the gap is the mark

    var cell = CellOf(at);
    var chunk = ChunkOf(cell);
    if (!Chunks.TryGetValue(chunk, out var cells))
      Chunks[chunk] = cells = new Mark[ChunkCells * ChunkCells];

    // Row-major index inside the chunk, with local x and y each in 0..31. Cell (-1, 5) is in chunk
    // (-1, 0), local (31, 5), so i = 5*32 + 31 = 191.
    int i = ((cell.y - chunk.y * ChunkCells) * ChunkCells) + (cell.x - chunk.x * ChunkCells);
    var held = cells[i];
    // Only the same walker's remainder is kept. A different walker overwrites the cell outright.
    // Each pass adds at most 0.6, so two fresh passes reach the cap of 1.
    float same = held.who == who ? Left(held) : 0f;
    cells[i] = new Mark {
      who = who,
      laid = Time.time,
      strength = Mathf.Min(1f, same + Mathf.Clamp01(strength) * 0.6f),
    };

    // Sweeping runs only from Lay, at most once per 30s, so chunks are freed only while something
    // is walking.
    if (Time.time >= _nextSweep) Sweep();
  }

  // What is left of a print now. Gated by the weather: rain is whatever the
  // sky is doing this moment, and a hard sky washes the ground under the
  // player's feet as faithfully as it shows it on screen.
  static float Left(Mark mark) {
    // Empty cells are default Marks with a null `who`.
    if (mark.who == null || mark.strength <= 0f) return 0f;
    float rain = WeatherSystem.Instance != null ? Mathf.Clamp01(WeatherSystem.Instance.Rain) : 0f;
    float half = HalfLife / (1f + rain * 4f);
    // Dry, a print of 1 is 0.5 after 600s and drops under Faint after about 2000s. In full rain
    // the half-life is 120s, so it takes about 400s.
    return mark.strength * Mathf.Pow(0.5f, (Time.time - mark.laid) / half);
  }

  // Who the ground under this point is keeping count for. Callers that do not
  // already know whose to watch for - the idle wanderer picking something to
  // look at, to name one - use this instead of guessing from what is nearby.
  public static bool At(Vector2 at, out Character who, out float strength, out float age) {
    who = null; strength = age = 0f;
    var cell = CellOf(at);
    var chunk = ChunkOf(cell);
    if (!Chunks.TryGetValue(chunk, out var cells)) return false;
    var mark = cells[((cell.y - chunk.y * ChunkCells) * ChunkCells) + (cell.x - chunk.x * ChunkCells)];
    strength = Left(mark);
    if (strength < Faint || mark.who == null) return false;
    who = mark.who;
    age = Time.time - mark.laid;
    return true;
  }

  // The freshest mark among the cells within `reach` of `from` that is worth
  // walking toward, and where to stand. Fresh rather than strongest: a print
  // that has just been laid at the animal's feet is the one to be on top of
  // now, and one laid a while back is exactly the waiting the player is
  // following in the first place.
  public static bool Follow(Vector2 from, float reach, Character whose, out Vector2 next) {
    next = from;
    var cell = CellOf(from);
    int edge = Mathf.CeilToInt(reach / Cell);
    float best = float.MinValue;
    for (int dy = -edge; dy <= edge; dy++)
      for (int dx = -edge; dx <= edge; dx++) {
        // Keeps the search to a disc. Reach 1.2 gives edge 3 cells.
        if (dx * dx + dy * dy > edge * edge) continue;
        var c = new Vector2Int(cell.x + dx, cell.y + dy);
        var chunk = ChunkOf(c);
        if (!Chunks.TryGetValue(chunk, out var cells)) continue;
        var mark = cells[((c.y - chunk.y * ChunkCells) * ChunkCells) + (c.x - chunk.x * ChunkCells)];
        if (mark.who == null || (whose != null && mark.who != whose)) continue;
        if (Left(mark) < Faint) continue;
        // Strictly greater, so on equal times the first cell scanned wins.
        if (mark.laid <= best) continue;
        best = mark.laid;
        next = Middle(c);
      }

    // False also when the freshest cell's middle is within 0.25 of `from`, so a tracker already
    // standing on it gets no new target.
    return best > float.MinValue && (next - from).sqrMagnitude > (0.25f * 0.25f);
  }

  // `into`, not a returned array, so a call does not allocate.
  public static void Each(Rect area, List<(Vector2 at, Character who, float strength, float age)> into) {
    into.Clear();
    var from = CellOf(area.min);
    var to = CellOf(area.max);
    var fromC = ChunkOf(from);
    var toC = ChunkOf(to);
    for (int cy = fromC.y; cy <= toC.y; cy++)
    for (int cx = fromC.x; cx <= toC.x; cx++) {
      if (!Chunks.TryGetValue(new Vector2Int(cx, cy), out var cells)) continue;
      for (int i = 0; i < cells.Length; i++) {
        var mark = cells[i];
        var c = new Vector2Int(cx * ChunkCells + i % ChunkCells, cy * ChunkCells + i / ChunkCells);
        // Chunks on the edge of the area lie only partly inside it.
        if (c.x < from.x || c.y < from.y || c.x > to.x || c.y > to.y) continue;
        float s = Left(mark);
        if (s < Faint || mark.who == null) continue;
        into.Add((Middle(c), mark.who, s, Time.time - mark.laid));
      }
    }
  }

  // Hands a chunk back once the last of its marks has faded - otherwise every
  // metre a player has ever walked stays allocated for the rest of the session.
  static readonly List<Vector2Int> Spent = new List<Vector2Int>();
  static void Sweep() {
    _nextSweep = Time.time + 30f;
    Spent.Clear();
    foreach (var kv in Chunks) {
      bool any = false;
      foreach (var mark in kv.Value)
        if (mark.who != null && Left(mark) >= Faint) { any = true; break; }
      if (!any) Spent.Add(kv.Key);
    }
    // Removal waits until enumeration ends, because changing the dictionary inside the foreach
    // throws.
    foreach (var chunk in Spent) Chunks.Remove(chunk);
  }
}
}
