using System;
using static Core.Enums;
using Player;
using UnityEngine;

namespace World
{
    using Camera = UnityEngine.Camera;
    /// Where the driver of a tank is looking: a dark overlay over the camera's view that leaves open only the arc
    /// the seat looks out of, drawn from the seat's aperture on the tank.
    public sealed class TankVision
    {
        // The size of the overlay texture.
        private const int W = 160, H = 90;
        private const float Dark = 1f, Soft = 3f;
        public const int Order = 31_000;
        /// <summary>
        /// Vertical offsets are divided by this before the angle is taken, so a point 1 unit above
        /// the aperture counts as 2.5 units away.
        /// </summary>
        private const float Squash = 0.4f;

        private SpriteRenderer _sheet;
        private readonly Color32[] _pixels = new Color32[W * H];
        private Texture2D _picture;

        /// Draws the overlay for the given seat of the tank.
        public void Look(Tank tank, Tank.Seat seat)
        {
            var cam = Camera.main;
            // The view size comes from orthographicSize, so perspective cameras get no overlay.
            if (cam == null || !cam.orthographic) return;
            Make();
            var height = cam.orthographicSize * 2f;
            var width = height * cam.aspect;
            var middle = (Vector2)cam.transform.position;
            var backLeft = middle - new Vector2(width, height) * 0.5f;
            var bearing = seat.gun != null ? seat.gun.Bearing : seat.data.bearing;       // a seat with a gun looks where the gun points
            // Kept at 4 degrees or more, so a seat with no view still leaves a slit open.
            var vigilance = Mathf.Max(4f, seat.data.view);                       // half the open arc
            var at = seat.gun != null ? seat.gun.data.at : new[] { tank.HalfLength * 0.82f, seat.data.at[1], seat.data.at[2] };
            var head = (Vector2)tank.transform.position + tank.GroundOf(at[0], at[2]);          // the aperture, where the tank stands now
            var facing = tank.facing + bearing;
            for (var y = 0; y < H; y++)
                for (var x = 0; x < W; x++)
                {
                    // Samples each pixel at its centre. Row 0 is the bottom, which matches
                    // backLeft being the bottom-left corner.
                    var point = backLeft + new Vector2((x + 0.5f) / W * width, (y + 0.5f) / H * height);
                    var step = new Vector2(point.x - head.x, (point.y - head.y) / Squash);
                    var off = Mathf.Abs(Mathf.DeltaAngle(facing, Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg));
                    // Half dark exactly at the arc edge, clear 1.5 degrees inside it, and full
                    // Dark 1.5 degrees outside it. Example: with vigilance 30, points up to 28.5
                    // degrees are clear and points from 31.5 degrees are fully dark.
                    var curtain = Dark * Mathf.SmoothStep(0f, 1f, (off - vigilance) / Soft + 0.5f);   // 0 inside the arc, Dark outside
                    _pixels[y * W + x] = new Color32(0, 0, 0, (byte)(curtain * 255f));
                }
            _picture.SetPixels32(_pixels);
            // The new pixels only show once they are uploaded.
            _picture.Apply(updateMipmaps: false);
            _sheet.enabled = true;
            _sheet.transform.position = new Vector3(middle.x, middle.y, 0f);
            // The sprite is 100 pixels per unit, so this stretches it to fill the view. Example:
            // width 16 gives a scale of 10, and 160 px * 0.01 * 10 = 16.
            _sheet.transform.localScale = new Vector3(width / W * 100f, height / H * 100f, 1f);
        }

        public void Off() { if (_sheet != null) _sheet.enabled = false; }

        private void Make()
        {
            if (_sheet != null) return;
            _picture = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var holder = new GameObject("Tank Vision") { hideFlags = HideFlags.DontSave };
            _sheet = holder.AddComponent<SpriteRenderer>();
            _sheet.sprite = Sprite.Create(_picture, new Rect(0f, 0f, W, H), new Vector2(0.5f, 0.5f), 100f);
            _sheet.sortingLayerName = "Effects"; _sheet.sortingOrder = Order;
            var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default") ?? Shader.Find("Sprites/Default");
            if (shader != null) _sheet.sharedMaterial = new Material(shader);
        }
    }

    /// A lightning strike at a point: the flash is shown at once, and a moment later the strike lands - it hurts,
    /// topples and may ignite the people near it, hurts nearby animals, and may start a fire unless it is raining.
    public sealed class Thunderbolt : MonoBehaviour
    {
        public const float Direct = 1.1f, Reach = 4.5f;             // full harm within Direct, none past Reach
        private const float LeastHarm = 15f, MostHarm = 170f;
        private const float BeastHarm = 120f;

        private static Thunderbolt _runner;

        /// <summary>
        /// Clears the runner on subsystem registration, so a runner from a previous play session is
        /// not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _runner = null; }

        private static Thunderbolt Runner
        {
            get
            {
                if (_runner != null) return _runner;
                // Kept across scene loads so pending strikes still land.
                var host = new GameObject("Thunderbolts"); DontDestroyOnLoad(host); return _runner = host.AddComponent<Thunderbolt>();
            }
        }

        /// Shows the flash now and lands the strike a moment later.
        public static void Strike(Vector2 at, int seed)
        {
            if (!float.IsFinite(at.x) || !float.IsFinite(at.y)) return;
            BoltView.Show(at, seed);
            // The strike lands 0.12 seconds after the flash.
            Runner._due.Add((Time.time + 0.12f, at, seed));
        }

        private void Update()
        {
            // Runs backwards so RemoveAt does not skip entries.
            for (var i = _due.Count - 1; i >= 0; i--)
                if (Time.time >= _due[i].at) { var s = _due[i]; _due.RemoveAt(i); Land(s.point, s.seed); }
        }

        /// 1 within Direct, falling to 0 at Reach.
        public static float Nearness(float distance) => distance <= Direct ? 1f
            : distance >= Reach ? 0f : 1f - (distance - Direct) / (Reach - Direct);

        /// The harm for a given nearness; a direct hit is lethal.
        public static float Harm(float near, float maxHealth) => near >= 1f ? maxHealth * 3f + 200f
            : near <= 0f ? 0f : Mathf.Lerp(LeastHarm, MostHarm, near * near);

        private static void Land(Vector2 at, int seed)
        {
            // Seeded, so the same seed gives the same ignite and fire rolls.
            var rng = new System.Random(seed ^ 0x510E527F);
            // Iterates over a copy, so damage that changes Character.All cannot break the loop.
            foreach (var row in Character.All.ToArray())
            {
                if (row == null || !row.IsAlive || row.Health == null || !Net.Combat.CombatNet.Runs(row)) continue;
                var distance = ((Vector2)row.transform.position - at).magnitude;
                // Example: 2.8 units away gives 1 - 1.7 / 3.4 = 0.5.
                var near = Nearness(distance);
                if (near <= 0f) continue;
                // Someone standing exactly on the point is pushed down.
                var away = ((Vector2)row.transform.position - at).sqrMagnitude > 0.0001f ? (((Vector2)row.transform.position - at).normalized) : Vector2.down;
                // Example: near 0.5 gives Lerp(15, 170, 0.25) = 53.75 harm.
                row.Health.Damage(Harm(near, row.Health.MaxHealth), away, DamageType.True, 40f + 140f * near, null, Aiming.Find(row, Hurtbox.Region.Torso), WoundKind.Burn);
                // Topples people within about 3.31 units (near above 0.35).
                if (near > 0.35f && row.TryGetComponent<FallOver>(out var fall) && fall.CanFall)
                    fall.Fall(away, 1.2f + 2.5f * near);
                // Ignites within about 2.63 units (near above 0.55), with a chance equal to near.
                // A roll is only drawn then, so later rolls depend on who was near.
                if (near > 0.55f && rng.NextDouble() < near) Burning.Ignite(row);
            }
            // Only the authority hurts animals and makes the noise.
            if (Net.Authority.Decides)
            {
                Beasts(at, seed);
                Player.Noise.Make(at, 90f, Player.NoiseKind.Impact);
            }
            var weather = WeatherSystem.Instance;
            var wet = weather != null ? weather.Rain : 0f;
            // Chance is 0.8 minus rain. Example: rain 0.3 gives 50%, and rain of 0.8 or more never
            // starts a fire.
            if (rng.NextDouble() < 0.8 - wet) Environment.Fire.Start(at, 0f, null, 0.9f, 25f, Environment.Fire.Spreading.Local);
        }

        private static void Beasts(Vector2 at, int seed)
        {
            // Searches 0.75 of Reach (3.375 units). Colliders past the 64 slots in Found are not
            // seen.
            var n = Physics2D.OverlapCircle(at, Reach * 0.75f, ContactFilter2D.noFilter, Found);
            Hit.Clear();
            for (var i = 0; i < n; i++)
            {
                var breakable = Found[i] != null ? Found[i].GetComponentInParent<Environment.Breakable>() : null;
                // Hit keeps an animal with several colliders from being hurt more than once.
                if (breakable == null || breakable.Broken || !Hit.Add(breakable) || !IsBeast(breakable)) continue;
                var near = Nearness((breakable.ground - at).magnitude);
                if (near > 0f) breakable.Hit(BeastHarm * near, breakable.ground, at, breakable.ground.y, 100f, seed, WoundKind.Burn);
            }
            // Cleared so the static buffers hold no references between strikes.
            Hit.Clear(); Array.Clear(Found, 0, Found.Length);
        }

        private static bool IsBeast(Component c) => c.GetComponentInParent<Animals.Fowl>() != null || c.GetComponentInParent<Animals.Swine>() != null || c.GetComponentInParent<Animals.Grazer>() != null;

        private readonly System.Collections.Generic.List<(float at, Vector2 point, int seed)> _due = new System.Collections.Generic.List<(float, Vector2, int)>();
        private static readonly Collider2D[] Found = new Collider2D[64];
        private static readonly System.Collections.Generic.HashSet<Environment.Breakable> Hit = new System.Collections.Generic.HashSet<Environment.Breakable>();
    }
}
