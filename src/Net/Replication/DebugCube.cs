using System;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>
    /// A test target that moves along a figure of eight on its own — so entities keep moving when no
    /// player is anywhere near — and whose every replica is red while it is extrapolating past the
    /// newest state it has been told. The motion is a closed-form function of time, so a replica
    /// extrapolates along exactly the velocity the original was carrying.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DebugCube : MonoBehaviour
    {
        public float Radius = 6f;          // how far it travels each way
        public float Speed = 0.35f;        // radians per second along its figure
        public Vector2 Centre;
        public Vector2 Velocity { get; private set; }
        public float Phase;
        public byte Hue;
        public bool Driven;

        private SpriteRenderer _sprite;
        private Color _colour;

        private void Start()
        {
            _sprite = GetComponent<SpriteRenderer>();
            // The hue byte spreads 0..255 over the colour wheel, e.g. 128 is about halfway round.
            _colour = Color.HSVToRGB(Hue / 255f, 0.7f, 1f);
            if (_sprite != null)
            {
                _sprite.color = _colour;
            }
        }

        private void Update()
        {
            if (!Driven)
            {
                return;
            }
            // Velocity is the displacement since last frame, e.g. 0.1 units in 0.02 s is 5
            // units/s. A replica extrapolates along this.
            var now = Now(out bool still);
            var before = (Vector2)transform.position;
            float dt = Time.unscaledDeltaTime;
            // Zero while holding still, and also when no time passed, so there is never a division
            // by zero.
            Velocity = still || dt <= 0f ? Vector2.zero : (now - before) / dt;
            transform.position = new Vector3(now.x, now.y, 0f);
        }

        /// <summary>Move now, when the caller is about to ask who is in range — the interest grid
        /// reads where a body is at the moment it is asked, not where Update last put it.</summary>
        public void PlaceNow()
        {
            var now = Now(out _);
            transform.position = new Vector3(now.x, now.y, 0f);
        }

        /// <summary>Where the figure puts it now: in every four seconds it holds still for the last
        /// 0.4, and the moving part runs faster so the figure loses no ground to the pause.</summary>
        private Vector2 Now(out bool still)
        {
            double t = Time.realtimeSinceStartupAsDouble;
            // Example: at t = 10 the cycle is 2 s in, so it is moving and the figure reads 8 + 2 ×
            // 1.111 = 10.22. At t = 11.8 it is still, and the figure reads 8 + 3.6 × 1.111 = 12,
            // where the next cycle starts.
            double pause = t % PauseEvery;
            still = pause >= MovingFor;
            return At(t - pause + Math.Min(pause, MovingFor) * TimeDilation);
        }

        private const double PauseEvery = 4.0;
        private const double MovingFor = 3.6;
        // The figure's time for a whole cycle is walked in the moving part alone.
        private const double TimeDilation = PauseEvery / MovingFor;

        private Vector2 At(double t)
        {
            double a = Phase + Speed * t;
            // x makes one swing per turn of a and y makes two, which traces the figure of eight;
            // its height is 0.6 of its width.
            return Centre + new Vector2((float)(Radius * Math.Sin(a)), (float)(Radius * 0.6 * Math.Sin(2 * a)));
        }

        /// <summary>Where a delivered snapshot puts it. Called by its adapter Apply. Colours the replica
        /// red while it is extrapolating past the newest state it has been told.</summary>
        public void Show(in InterpSample s)
        {
            transform.position = new Vector3(s.Pos.x, s.Pos.y, 0f);
            if (_sprite != null)
            {
                _sprite.color = s.Extrapolated ? Color.red : _colour;
            }
        }
    }

    /// <summary>The harness entity adapter: a position, a velocity and a hue. Apply puts the replica where
    /// the delivered sample says it is.</summary>
    public sealed class DebugCubeAdapter : IEntityAdapter
    {
        private static Sprite _square;

        public EntityKind Kind => DebugCubes.Kind;

        public void Capture(GameObject go, ref EntityState s)
        {
            var p = go.transform.position;
            var v = go.TryGetComponent<DebugCube>(out var c) ? c.Velocity : Vector2.zero;
            s.X = Quant.Pos(p.x);
            s.Y = Quant.Pos(p.y);
            s.VX = Quant.Vel(v.x);
            s.VY = Quant.Vel(v.y);
        }

        public void WriteSpawn(GameObject go, BitWriter blob)
        {
            // The spawn blob is one byte, the hue; an object without a DebugCube sends hue 0.
            blob.U8(go.TryGetComponent<DebugCube>(out var c) ? c.Hue : (byte)0);
        }

        public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s)
        {
            // A blob shorter than eight bits gives hue 0 instead of reading past it.
            byte hue = blob.BitsLeft >= 8 ? blob.U8() : (byte)0;
            var position = new Vector2(Quant.Pos(s.X), Quant.Pos(s.Y));
            // Replicas are not driven; only Show moves them.
            return DebugCubes.Make(position, hue, false);
        }

        /// <summary>
        /// A cube's appearance never changes after spawn, so there is nothing to apply.
        /// </summary>
        public void ApplyBlob(GameObject go, ref BitReader blob) { }

        public void Apply(GameObject go, in InterpSample s)
        {
            if (go.TryGetComponent<DebugCube>(out var c))
            {
                c.Show(s);
            }
        }

        public void Despawn(GameObject go, byte reason)
        {
            UnityEngine.Object.Destroy(go);
        }

        public static Sprite Square()
        {
            if (_square != null)
            {
                return _square;
            }
            var tex = Texture2D.whiteTexture;
            // Pixels per unit equal to the texture width make the sprite exactly one unit square.
            // It is built once and reused for every cube.
            _square = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
            return _square;
        }
    }

    /// <summary>Test harness: dense entities with smooth trajectories, so motion is continuous rather
    /// than a few teleports — the deltas are then non-zero essentially every field every frame. Opt in
    /// with <c>-netcubes N</c> (a mode argument); the server places them around the first player that
    /// arrives, and a <c>netcubes</c> admin command places them around the issuer. They are the test's
    /// own entities, not the game's, and they say where they are made.</summary>
    public static class DebugCubes
    {
        public const EntityKind Kind = (EntityKind)200;
        private static readonly System.Collections.Generic.List<GameObject> Cubes = new();

        /// <summary>The harness runs only where a developer is looking for it: in the editor and on a
        /// debug build. A shipping client and a dedicated server build made from a player yield false,
        /// so the cubes, their adapter and their admin command do not exist there and <c>-netcubes</c>
        /// asks for something the game does not do.</summary>
        public static bool Allowed => Application.isEditor || Debug.isDebugBuild;

        public static int Count => Cubes.Count;

        // Static state must not carry over from a previous play session when domain reload is disabled.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Cubes.Clear();
            _wanted = 0;
            _made = 0;
        }
        private static int _wanted;
        private static int _made;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (!Allowed)
            {
                return;
            }
            // Removing each handler before adding it keeps a repeated Boot from subscribing twice.
            NetEntities.RegisterAdapter(new DebugCubeAdapter());
            ReplicationRuntime.Started -= OnStarted;
            ReplicationRuntime.Started += OnStarted;
            ReplicationRuntime.Stopped -= OnStopped;
            ReplicationRuntime.Stopped += OnStopped;
            Modes.ModeFlow.Arrived -= OnArrived;
            Modes.ModeFlow.Arrived += OnArrived;
        }

        private static void OnStarted()
        {
            // Only the server makes cubes; clients receive them through replication.
            if (ReplicationRuntime.Server == null)
            {
                return;
            }
            // A missing or non-numeric value means no cubes; any value is clamped to 0..2000.
            _wanted = int.TryParse(Modes.ModeArgs.Current?.ExtraValue("netcubes"), out int n)
                ? Mathf.Clamp(n, 0, MaximumOnTheWire) : 0;
            Net.Admin.CommandTable.Register("netcubes", Net.Wire.PlayerRoles.Gm,
                "netcubes <count> [radius]", Command);
            // A player already present at start gets the cubes now; otherwise the first arrival
            // does.
            if (_wanted > 0 && Player.PlayerBodies.All.Count > 0 && Player.PlayerBodies.All[0] != null)
            {
                Spread(_wanted, Player.PlayerBodies.All[0].transform.position, 12f);
            }
        }

        private static void OnStopped()
        {
            Net.Admin.CommandTable.Unregister("netcubes");
            Clear();
        }

        /// <summary>When a player arrives and no cubes have been made yet, the wanted cubes are placed
        /// round that player's body.</summary>
        private static void OnArrived(PlayerSlot _, Player.PlayerMovement body, Modes.SpawnCause cause)
        {
            // _made stays 0 when every Add was refused, so the next arrival tries again.
            if (_wanted > 0 && _made == 0 && ReplicationRuntime.Server != null && body != null)
            {
                Spread(_wanted, body.transform.position, 12f);
            }
        }

        private static string Command(in Net.Admin.CommandContext ctx, System.Collections.Generic.IReadOnlyList<string> args)
        {
            if (ReplicationRuntime.Server == null)
            {
                return "Not serving.";
            }
            // A missing, non-numeric or negative count returns the usage text.
            if (args.Count < 1 || !int.TryParse(args[0], out int count) || count < 0)
            {
                return "netcubes <count> [radius]";
            }
            if (count == 0)
            {
                int had = Cubes.Count;
                Clear();
                return $"{had} cubes taken away.";
            }
            // Invariant culture, so "12.5" parses the same under any system locale; an unparsable
            // radius falls back to 12.
            float radius = args.Count > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 12f;
            // Cubes are centred on the issuer's body, else the first player, else the origin.
            Player.PlayerMovement near = Roster.ByAccount(ctx.Issuer)?.Body;
            if (near == null && Player.PlayerBodies.All.Count > 0)
            {
                near = Player.PlayerBodies.All[0];
            }
            var centre = near != null ? (Vector2)near.transform.position : Vector2.zero;
            // A count above 0 adds to any cubes already present. Only 0 clears them.
            Spread(Mathf.Min(count, MaximumOnTheWire), centre, radius);
            return $"{Cubes.Count} cubes round {centre}.";
        }

        /// <summary>The most cubes one request makes — the same ceiling for the mode argument and the command.</summary>
        private const int MaximumOnTheWire = 2000;

        /// <summary>Deal <paramref name="count"/> cubes round a point: a sunflower spiral (filling the disc
        /// evenly), each with its own radius, speed and phase.</summary>
        public static void Spread(int count, Vector2 centre, float radius)
        {
            for (int i = 0; i < count; i++)
            {
                // Each cube turns a fixed angle past the last, so no two fall along the same
                // spoke.
                float angle = i * 2.399963f % (2f * Mathf.PI);
                // The square root keeps the density even across the disc. With 100 cubes and
                // radius 12: the first sits at 0.85 and the last at 11.97.
                float d = Mathf.Sqrt((i + 0.5f) / count) * radius;
                // The hue wraps modulo 256, e.g. i = 7 gives 259, which becomes 3.
                var go = Make(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * d, (byte)(i * 37), driven: true);
                var cube = go.GetComponent<DebugCube>();
                cube.Centre = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * d;
                // Loop radii run 1.5..5.5 and speeds 0.25..0.55, so neighbours do not move in
                // lockstep.
                cube.Radius = 1.5f + i % 5;
                cube.Speed = 0.25f + 0.05f * (i % 7);
                cube.Phase = angle;
                // Placed on its figure before Add, so the first captured state matches where
                // Update will put it.
                cube.PlaceNow();
                if (NetEntities.Add(go, Kind, Binding.Content(ContentId.None)).IsNone)
                {
                    // Not on this process, or the entity limit was already reached: a cube that is not
                    // replicating is not a test, and is not kept.
                    UnityEngine.Object.Destroy(go);
                    continue;
                }
                Cubes.Add(go);
                _made++;
            }
            Debug.Log($"[net] {Cubes.Count} replication test cubes round {centre}");
        }

        public static GameObject Make(Vector2 at, byte hue, bool driven)
        {
            var go = new GameObject(driven ? "NetCube" : "NetCube (replica)");
            go.transform.position = new Vector3(at.x, at.y, 0f);
            // A headless process gets no renderer; DebugCube tolerates a missing sprite.
            if (!Core.Headless.Active)
            {
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = DebugCubeAdapter.Square();
                sr.sortingOrder = 5000;
                go.transform.localScale = new Vector3(0.6f, 0.6f, 1f);
            }
            var cube = go.AddComponent<DebugCube>();
            cube.Hue = hue;
            cube.Driven = driven;
            return go;
        }

        private static void Clear()
        {
            foreach (var go in Cubes)
            {
                if (go == null)
                {
                    continue;
                }
                // A cube the interest set has already removed is not tracked any more; removing it
                // again would log the second request rather than the clean-up it was.
                var id = NetEntities.IdOf(go);
                if (!id.IsNone)
                {
                    NetEntities.Remove(id, 2);
                }
                UnityEngine.Object.Destroy(go);
            }
            Cubes.Clear();
            // With _made back at 0, the next arrival may spread cubes again.
            _made = 0;
        }
    }
}
