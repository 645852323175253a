using System.Collections.Generic;
using Player;
using UnityEngine;
using World;

namespace Environment
{
    /// <summary>
    /// Fire that spreads through the grass cell by cell, carried by the wind and put out by rain.
    /// Burning cells are backed by a limited number of real flames, and a burnt-out cell is
    /// charred and its grass scorched.
    /// </summary>
    public class Wildfire : MonoBehaviour
    {
        /// <summary>
        /// Eight cells to a world unit.
        /// </summary>
        const float CellSize = 0.125f;
        const float Tick = 0.2f;

        // How many cells can be burning at once, which bounds the work each tick does.
        const int MostBurning = 2500;

        // Real flames, each one a Fire with its own light; only so many at once, and no closer
        // together than this.
        const int MostFlames = 60;
        const float FlamesApart = 0.45f;
        // One flame in this many sheds light; the rest burn unlit.
        const int LitEvery = 4;

        readonly Dictionary<Vector2Int, float> _burning = new();
        readonly List<Vector2Int> _cells = new();
        readonly List<Vector2> _loose = new();

        // Each flame this fire started, and where it started, so spreading doesn't pile more onto
        // a cell that's lit already.
        readonly List<(Fire flame, Vector2 at)> _flames = new();
        int _made;

        /// <summary>
        /// A single instance made after the first scene loads; DontDestroyOnLoad keeps it across
        /// scenes.
        /// </summary>
        static Wildfire _instance;
        float _next;
        float _nextFlame;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (_instance != null) return;
            var go = new GameObject("Wildfire");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Wildfire>();
        }

        static Vector2Int CellOf(Vector2 at) => new Vector2Int(
            Mathf.FloorToInt(at.x / CellSize), Mathf.FloorToInt(at.y / CellSize));

        static Vector2 Middle(Vector2Int cell) => ((Vector2)cell + Vector2.one * 0.5f) * CellSize;

        /// <summary>Whether fire can spread at all in this game mode.</summary>
        public static bool Allowed => Modes.GameModes.Allows(Modes.Feature.Wildfire);

        /// <summary>Set fire at a point. Returns whether anything caught.</summary>
        public static bool Ignite(Vector2 at) =>
            _instance != null && Allowed && _instance.Catch(CellOf(at), Random.Range(1.2f, 2.6f));

        bool Catch(Vector2Int cell, float seconds)
        {
            // A cell already burning isn't relit, and its time left isn't refreshed.
            if (_burning.ContainsKey(cell) || _burning.Count >= MostBurning)
                return false;

            var at = Middle(cell);
            if (Grass.FuelAt(at) <= 0f || GroundState.CharAt(at) > 0.5f)
                return false;

            // More fuel burns longer. A cell only catches with a flame of its own or one nearby.
            var visible = Mathf.Clamp01(Grass.FuelAt(at) / 0.5f);
            // Fuel 0.5 or more counts as full. Two seconds on fuel 0.25 burns for 2 × 1.2 = 2.4
            // seconds.
            var burn = seconds * Mathf.Lerp(0.8f, 1.6f, visible);
            // Flame is tried first; if it is refused, the cell still catches when one of this
            // fire's flames is close enough.
            if (!Flame(at, burn, visible) && !Flaming(at))
                return false;

            _burning[cell] = burn;
            return true;
        }

        private void Update()
        {
            // Runs on a fixed 0.2 s tick whatever the frame rate. While the mode disallows fire,
            // burning cells stay as they are.
            if (Time.time < _next || !Allowed) return;
            _next = Time.time + Tick;

            var rain = WeatherSystem.Instance != null ? WeatherSystem.Instance.Rain : 0f;
            var wind = ClothPhysics.WeatherWind / 12f;

            // Loose flames set light to the grass they're over.
            Fire.Loose(_loose);
            // From rain 0.4 up nothing new is lit; cells already burning still spread until 0.5.
            if (rain < 0.4f)
            {
                foreach (var point in _loose)
                    Ignite(point);

                // A character who's on fire lights the grass where they stand and around them.
                foreach (var character in Character.All)
                {
                    if (character == null || !Burning.IsBurning(character)) continue;
                    var at = (Vector2)character.transform.position;
                    Ignite(at);
                    for (var i = 0; i < 3; i++)
                        if (Random.value < 0.6f) Ignite(at + Random.insideUnitCircle * 0.3f);
                }
            }

            if (_burning.Count == 0) return;
            Spread(rain, wind);
        }

        // With no flame left on it, a cell goes out before its fuel does.
        void Spread(float rain, Vector2 wind)
        {
            _cells.Clear();
            // Copied first, since Catch adds to _burning inside the loop, and changing a
            // dictionary while walking it throws.
            _cells.AddRange(_burning.Keys);

            var reach = wind.magnitude;
            var blow = reach > 0.0001f ? wind / reach : Vector2.zero;

            foreach (var cell in _cells)
            {
                // Rain makes it burn out faster.
                var left = _burning[cell] - Tick * (1f + rain * 4f);
                var middle = Middle(cell);
                if (!Flaming(middle)) left = 0f;

                if (left <= 0f)
                {
                    _burning.Remove(cell);
                    GroundState.Char(middle, 0.1f);
                    Grass.Scorch(middle);
                }
                else
                {
                    _burning[cell] = left;

                    // In heavy rain the next cell doesn't catch at all; downwind it catches more easily.
                    if (rain < 0.5f)
                    {
                        foreach (var spot in Round)
                        {
                            var ahead = ((Vector2)spot).normalized;
                            // Diagonals are normalized. With reach 0.5 a neighbour straight
                            // downwind gets 2.5; straight upwind it is clamped to 0.25.
                            var pull = Mathf.Clamp(1f + Vector2.Dot(ahead, blow) * reach * 3f, 0.25f, 3.5f);
                            // 0.16 at base, times pull, with rain cutting it: at rain 0.2 that is
                            // 0.64 of the chance. All eight neighbours roll each tick.
                            var chance = 0.16f * pull * (1f - rain * 1.8f);
                            if (Random.value < chance)
                                Catch(cell + spot, Random.Range(1.2f, 2.6f));
                        }
                    }

                    // A character standing in a burning cell may catch fire.
                    foreach (var character in Character.All)
                    {
                        if (character == null || !character.IsAlive || Burning.IsBurning(character)) continue;
                        if (CellOf(character.transform.position) != cell) continue;
                        if (Random.value < 0.35f) Burning.Ignite(character);
                    }
                }
            }
        }

        static readonly Vector2Int[] Round =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(-1, 1), new Vector2Int(1, -1), new Vector2Int(-1, -1)
        };

        /// <summary>
        /// Put a flame at a burning cell, unless there are already as many as allowed or one is
        /// burning close by. Only every few flames sheds light.
        /// </summary>
        bool Flame(Vector2 at, float seconds, float fuel)
        {
            // Forget flames that have gone out or been destroyed.
            _flames.RemoveAll(flame => flame.flame == null || !flame.flame.IsLit);

            // Dead flames are pruned first so they don't hold slots under the cap.
            if (_flames.Count >= MostFlames ||
                _flames.Exists(lit => (lit.at - at).sqrMagnitude < FlamesApart * FlamesApart))
                return false;

            var intensity = Mathf.Lerp(0.9f, 1.5f, fuel) * Random.Range(0.85f, 1.15f);
            var flame = Fire.Start(at, 0f, null, intensity, seconds + Random.Range(1f, 2.5f),
                Fire.Spreading.Contained);
            if (flame == null) return false;

            // Kept small, so it sits low in the grass.
            flame.radius = Random.Range(0.22f, 0.3f);
            // _made counts every flame this fire has made, so the first and then every fourth
            // gives light.
            flame.lightIntensity = _made++ % LitEvery == 0 ? 1.1f : 0f;

            _flames.Add((flame, at));
            return true;
        }

        /// <summary>
        /// Whether a flame this fire started is still going at or near this point.
        /// </summary>
        bool Flaming(Vector2 at)
        {
            foreach (var (flame, spot) in _flames)
                if (flame != null && flame.IsLit && (spot - at).sqrMagnitude < 0.5625f * 0.5625f)
                    return true;
            return false;
        }
    }
}
