using System.Collections.Generic;
using Audio;
using Camera;
using Firearms;
using Net.Npcs;
using Player;
using UnityEngine;

namespace World
{
    /// <summary>
    /// A gun on a tank: a six-pounder or a Lewis gun. Every one is manned.
    /// </summary>
    public sealed class TankGun
    {
        public enum Round : byte { Shell, Case, Ball }
        public readonly Tank.GunData data;
        public readonly int index;
        private readonly Tank _tank;
        private float _bearing, _target;
        private bool _netLaid;

        // Traverse speeds, degrees a second: the six-pounder is slow, the Lewis quick.
        private const float SixTraverse = 35f, LewisTraverse = 120f;

        // 550-600 rounds a minute.
        private const float LewisRate = 594f;

        // A flat pan of this many rounds.
        private const int Drum = 47;
        private bool _running;
        /// <summary>
        /// Far enough back that the first round never counts as carrying on a burst.
        /// </summary>
        private float _lastRound = -9f;
        private readonly GunSounds _sounds;

        /// <summary>
        /// Stores for either kind: 166 rounds for the six-pounder, a full pan and 30 spare for the
        /// Lewis. Each gun draws only on its own.
        /// </summary>
        private int _rounds = 166, _drum = Drum, _drums = 30;
        private const float SixReload = 4f, DrumChange = 4f;
        private Round _loaded, _next;
        /// <summary>
        /// Starts loaded, so the six-pounder is ready at once with the first Round value.
        /// </summary>
        private bool _chambered = true;
        private float _readyAt;
        private float _nextShot;
        private readonly List<(float when, string set, float volume)> _later = new();

        /// <summary>
        /// Each shell in flight, its last position and who fired it; it bursts where it stops.
        /// </summary>
        private readonly List<(Bullet bullet, Vector2 last, Character by)> _flying = new();

        public TankGun(Tank tank, int index, Tank.GunData data)
        {
            _tank = tank;
            this.index = index;
            this.data = data;
            _bearing = _target = data.rest;
            // Only in play mode; null otherwise, hence every use goes through ?.
            _sounds = Application.isPlaying ? new GunSounds(Six ? "SixPounder" : "Lewis") : null;
        }

        public bool Six => data.name.StartsWith("Six");
        public float Bearing => _bearing;
        public Round Next => _next;

        public bool Ready => Six
            ? _chambered && Time.time >= _readyAt
            : _drum > 0 && Time.time >= _readyAt;

        private const float Metres = 1.45f;

        /// <summary>
        /// Within the arc. The limits are bearings from the gun's own mount, which points
        /// straight ahead. Held at the nearer limit otherwise.
        /// </summary>
        public float Clamp(float bearing)
        {
            // Rest 90 with arc 30 to 150 gives -60 to 60; a bearing of 200 is 110 off and comes
            // back as 150. The swap lets the limits be listed either way round. The result isn't
            // wrapped, so it can pass 360.
            float a = Mathf.DeltaAngle(data.rest, data.arc[0]), b = Mathf.DeltaAngle(data.rest, data.arc[1]);
            if (a > b) (a, b) = (b, a);
            return data.rest + Mathf.Clamp(Mathf.DeltaAngle(data.rest, bearing), a, b);
        }

        /// <summary>
        /// A local lay drops back to the normal traverse speed.
        /// </summary>
        public void Lay(float bearing) { _target = Clamp(bearing); _netLaid = false; }

        /// <summary>Someone else's aim, already resolved. Laid toward quicker, so a tank's guns
        /// don't lag what they are looking at.</summary>
        public void NetLaid(float bearing)
        {
            // Their own gun, as they are working it: whatever else's idea of its aim, that is
            // what it should come to.
            var mine = PlayerMovement.Local != null ? _tank.SeatOf(PlayerMovement.Local) : null;
            if (mine != null && mine.gun == this) return;
            _target = bearing;
            _netLaid = true;
        }

        public void Step(float dt)
        {
            // Tripled when laid from the network: 105°/s for the six-pounder, 360°/s for the
            // Lewis.
            float rate = (Six ? SixTraverse : LewisTraverse) * (_netLaid ? 3f : 1f);
            _bearing = Mathf.MoveTowardsAngle(_bearing, _target, rate * dt);
        }

        // ---- the work ---------------------------------------------------------------

        /// <summary>
        /// What this station contributes this frame: the presses since it last worked,
        /// run against the gun.
        /// </summary>
        public void Work(Tank.Seat seat, float dt)
        {
            // An empty seat ends a running burst sound; Cease is only called while running.
            if (seat.who == null) { _running = _running && Cease(); return; }

            Lay(seat.aim);

            // The seat counts requests and the gun catches up on them, each one used once. For the
            // Lewis a swap is used up and does nothing.
            while (seat.swapsDone != seat.swaps)
            {
                seat.swapsDone++;
                // Only the next round loaded changes; the one in the breech stays.
                if (Six) _next = _next == Round.Case ? Round.Shell : Round.Case;
            }
            while (seat.reloadsDone != seat.reloads)
            {
                seat.reloadsDone++;
                // The six-pounder loads only when empty. The Lewis changes only a part-used pan,
                // and not while a change is under way.
                if      (Six && !_chambered)                     Load();
                else if (!Six && _drum < Drum && Time.time >= _readyAt) ChangeDrum();
            }
            while (seat.pressesDone != seat.presses)
            {
                seat.pressesDone++;
                // A press on a six-pounder that isn't ready is dropped, not queued. The seed goes
                // out with the shot so others draw the same case spread.
                if (Six && Ready) Fire(seat.who, _loaded, UnityEngine.Random.Range(0, 65536));
            }
            if (!Six)
            {
                if (seat.held && Ready && Time.time >= _nextShot)
                {
                    // 60/594 ≈ 0.101 s a round. Max stops a stall from building up shots owed; one
                    // round per call at most.
                    _nextShot = Mathf.Max(_nextShot + 60f / LewisRate, Time.time);
                    Fire(seat.who, Round.Ball, 0);
                    if (_drum <= 0) ChangeDrum(); // empty: quiet until new pans come
                }
                else if (!seat.held) _nextShot = Time.time; // released: ready on the next press
            }
        }

        private void Load()
        {
            // Out of rounds, it stays empty and is never Ready again.
            if (_rounds <= 0) return;
            _rounds--;
            _loaded = _next;
            _chambered = true;
            _readyAt = Time.time + SixReload;
            Worked(_tank.Drawn(data.at));
        }

        private void ChangeDrum()
        {
            if (_drums <= 0) return;
            _drums--;
            _drum = Drum;
            _readyAt = Time.time + DrumChange; // the old pan off, then the new one on
            _tank.Drawn(data.at);
            Later(.4f, "Guns/Lewis/Reload/Off", 1f);
            Later(3.2f, "Guns/Lewis/Reload/On", 1f);
            TankNet.Worked(_tank, index);
        }

        /// <summary>
        /// The sounds of the gun being worked, queued in order in the gun's own recording
        /// and played at the mount.
        /// </summary>
        internal void Worked(Vector2 at)
        {
            if (Six)
            {
                Later(.5f, "Guns/SixPounder/Reload/Open", 1f);
                Later(.8f, "Guns/SixPounder/Reload/Case", 1f);
                Later(2.2f, "Guns/SixPounder/Reload/Load", 1f);
                Later(3.2f, "Guns/SixPounder/Reload/Close", 1f);
            }
            else
            {
                Later(.4f, "Guns/Lewis/Reload/Off", 1f);
                Later(3.2f, "Guns/Lewis/Reload/On", 1f);
            }
        }

        private void Fire(Character by, Round round, int seed)
        {
            Vector2 muzzle = Muzzle(_bearing), way = _tank.WayOf(_bearing);
            Bullet.Shot ball = ShotOf(round, MuzzleHeight);

            // 24 balls at 0.8 to 1.2 of speed, each up to 6.5° either side. Shown draws the same
            // numbers in the same order from the same seed; change one loop and you must change
            // the other.
            if (round == Round.Case)
            {
                const int n = 24;
                var rng = new System.Random(seed);
                for (int i = 0; i < n; i++)
                {
                    var s = ball;
                    s.speed *= .8f + .4f * (float)rng.NextDouble();
                    float t = ((float)rng.NextDouble() - .5f) * 13f;
                    Bullet.Fire(muzzle, _tank.WayOf(_bearing + t), by, s);
                }
            }
            else
            {
                var shell = Bullet.Fire(muzzle, way, by, ball);
                // Only shells are followed, to burst in Tick.
                if (round == Round.Shell && shell != null)
                    _flying.Add((shell, shell.transform.position, by));
            }

            // Firing loads straight away, so the gun is ready 4 s later while rounds last.
            if (Six) { _chambered = false; Load(); }
            else     _drum--;

            Noise.Make(muzzle, Six ? 60f : 30f, NoiseKind.Clash, by);

            // Told to others first. Locally told is false, so no predicted rounds are added on top
            // of the real ones.
            TankNet.Shot(_tank, index, round, _bearing, seed);
            Shown(round, _bearing, seed, false);
        }

        /// <summary>
        /// At a height of 0.725 this gives 0.5.
        /// </summary>
        private float MuzzleHeight => data.at[1] / Metres;

        /// <summary>Over the bore, where ammunition leaves it.</summary>
        public Vector2 Muzzle(float bearing)
        {
            if (!Six)
            {
                // Just ahead of the mounting, along the bearing.
                return _tank.Drawn(data.at) + _tank.WayOf(bearing) * .35f;
            }
            float a = bearing * Mathf.Deg2Rad;
            // Out along the bearing in the mount's flat plane, at the mount's height, the same way
            // Paint draws the barrel.
            float[] from = { data.at[0] + Mathf.Cos(a) * data.@out, data.at[1], data.at[2] + Mathf.Sin(a) * data.@out };
            return _tank.Drawn(from);
        }

        // ---- shooting ---------------------------------------------------------------

        private static Bullet.Shot ShotOf(Round round, float height) => round switch
        {
            Round.Shell => new Bullet.Shot
            {
                speed = 190f, gravity = 3f, drag = .25f,
                damage = 220f, poise = 200f, pierce = .9f, lifetime = 2.6f, height = height,
                glance = 0f, tracerLength = .7f, tracerWidth = .07f,
                tracerHead = new Color(1f, .9f, .7f), tracerTail = new Color(1f, .6f, .3f, 0f)
            },
            Round.Case => new Bullet.Shot
            {
                speed = 135f, gravity = 6.8f, drag = 1.6f,
                damage = 26f, poise = 30f, pierce = .2f, lifetime = .6f, height = height,
                glance = .3f, tracerLength = 0f
            },
            _ => new Bullet.Shot
            {
                speed = 270f, gravity = 6.8f, drag = .6f,
                damage = 42f, poise = 25f, pierce = .5f, lifetime = 1.3f, height = height,
                glance = .4f, tracerLength = 2f, tracerWidth = .03f,
                tracerHead = new Color(1f, .95f, .75f), tracerTail = new Color(1f, .7f, .3f, 0f)
            }
        };

        /// <summary>The report of a round. What deals, or alerts a ground NPC, is decided once.</summary>
        public void Shown(Round round, float bearing, int seed, bool told)
        {
            Vector2 muzzle = Muzzle(bearing), way = _tank.WayOf(bearing);
            // True when the local player holds any seat on this tank.
            bool crewed = PlayerMovement.Local != null && _tank.SeatOf(PlayerMovement.Local) != null;

            // A shot reported from elsewhere: rounds are shown with no shooter, and only the
            // firer's own Fire deals.
            if (told)
            {
                var ball = ShotOf(round, MuzzleHeight);
                if (round == Round.Case)
                {
                    const int n = 24;
                    var rng = new System.Random(seed);
                    for (int i = 0; i < n; i++)
                    {
                        var s = ball;
                        s.speed *= .8f + .4f * (float)rng.NextDouble();
                        float t = ((float)rng.NextDouble() - .5f) * 13f;
                        Bullet.Predicted(muzzle, _tank.WayOf(bearing + t), null, s);
                    }
                }
                else Bullet.Predicted(muzzle, way, null, ball);
            }

            if (Six)
            {
                _sounds?.Single(muzzle);
                PowderSmoke.Fire(muzzle, way, muzzle - way * .4f, .6f, 0, false);
                // Louder in the ears of anyone aboard.
                EarRinging.Blast(muzzle, crewed ? .9f : .6f);
                if (crewed) { CameraShaker.Shake(CameraShaker.Kind.Blast, .7f); PostEffects.Flinch(.6f); }
                else        CameraShaker.ShakeAt(CameraShaker.Kind.Blast, muzzle, 12f, .6f);
                // Only for reported shots; a local shot already queued these through Load.
                if (told) Worked(muzzle);
            }
            else
            {
                if (_sounds != null && _sounds.Ready)
                {
                    // A burst, not single rounds: a round close after the last one carries it on.
                    if (_running && Time.time - _lastRound < 60f / LewisRate * 3f) _sounds.Round();
                    else _sounds.Burst(muzzle, _tank.transform, LewisRate);
                }
                _running = true;
                _lastRound = Time.time;
                if (crewed) CameraShaker.Shake(CameraShaker.Kind.Bump, .2f);
            }
        }

        /// <summary>What a shell does on landing, timed locally: loud and wide, nothing rolls.</summary>
        public static void Burst(Vector2 at, Character by, bool deals)
        {
            // Only the dealing call harms, fires splinters and tells the network; the rest is
            // sound and sight.
            if (deals)
            {
                Blasts.Harm(at, by, 4.5f, 280f, 1.5f, 220f);

                Bullet.Shot frag = new Bullet.Shot
                {
                    speed = 95f, gravity = 6.8f, drag = 1f,
                    damage = 60f, poise = 50f, pierce = .35f, lifetime = .4f, height = .4f, glance = .2f
                };
                const int n = 28;
                for (int i = 0; i < n; i++)
                {
                    // 28 splinters spread evenly round the circle, each moved up to 0.4 of a slot.
                    // They leave from 0.4 up.
                    float a = (i + Random.Range(-.4f, .4f)) / n * Mathf.PI * 2f;
                    var s = frag;
                    s.speed *= Random.Range(.6f, 1.3f);
                    Bullet.Fire(at + Vector2.up * .4f, new Vector2(Mathf.Cos(a), Mathf.Sin(a)), by, s);
                }
                Noise.Make(at, 60f, NoiseKind.Clash, by);
                TankNet.Burst(at);
            }

            SoundSets.Play("Tanks/Sounds/Burst", at, 1f, 90f, Random.Range(.92f, 1.05f), AudioBus.Combat);
            SoundSets.Play("Tanks/Sounds/BurstFar", at, .8f, 400f, Random.Range(.92f, 1.05f), AudioBus.Combat);
            PowderSmoke.Fire(at, Vector2.up, at, 1f, 0, true);
            ImpactEffects.Hit(Core.Enums.HitMaterial.Stone, at, Vector2.up, 1.5f, 0f);
            EarRinging.Blast(at, .7f);
            CameraShaker.ShakeAt(CameraShaker.Kind.Blast, at, 14f, .9f);
        }

        public void Tick(float dt)
        {
            _sounds?.Tick(dt);

            // A shell bursts where it stops: where it is, or where it was last seen if it's gone.
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                var (shell, last, by) = _flying[i];
                if (shell != null && shell.Flying)
                {
                    _flying[i] = (shell, shell.transform.position, by);
                    continue;
                }
                _flying.RemoveAt(i);
                // A destroyed shell bursts where it was last recorded.
                Burst(shell != null ? (Vector2)shell.transform.position : last, by, true);
            }

            // A burst ends after about 0.3 s without a round.
            if (_running && Time.time - _lastRound > 60f / LewisRate * 3f)
                _running = Cease();
            for (int i = _later.Count - 1; i >= 0; i--)
                if (Time.time >= _later[i].when)
                {
                    // Played at the mount's current place, so they move with the tank.
                    SoundSets.Play(_later[i].set, _tank.Drawn(data.at), _later[i].volume, 18f, Random.Range(.95f, 1.05f), AudioBus.World);
                    _later.RemoveAt(i);
                }
        }

        private bool Cease()
        {
            _sounds?.Cease(Muzzle(_bearing));
            // Returns false so the caller can clear _running in the same line.
            return false;
        }

        private void Later(float seconds, string set, float volume) => _later.Add((Time.time + seconds, set, volume));

        // ---- picture ---------------------------------------------------------------

        private SpriteRenderer _drawn;
        private Texture2D _picture;
        private bool _drawnOpen, _drawnNear;
        /// <summary>
        /// NaN makes the first Draw paint: any comparison with NaN fails.
        /// </summary>
        private float _drawnBearing = float.NaN, _drawnYaw = float.NaN;
        private Vector2 _mount;
        private const float ArtPixels = 22f, Ppu = 32f;

        /// <summary>
        /// The sign of the mount's depth at the hull's heading; below zero it is on the near side.
        /// </summary>
        private bool Near =>
            data.at[0] * Mathf.Sin(_tank.Heading) + data.at[2] * Mathf.Cos(_tank.Heading) < 0f;

        private static readonly Color32[] Iron =
        {
            new Color32(30, 29, 27, 255), new Color32(43, 41, 38, 255),
            new Color32(57, 54, 50, 255), new Color32(70, 66, 61, 255)
        };

        private static readonly Color32 Line = new Color32(22, 20, 15, 255);
        private static readonly Color32 Bore = new Color32(16, 14, 12, 255);

        /// <summary>
        /// Only the six-pounder has a sprite. It is repainted only when the bearing, the
        /// hull's angle or the open state changes, and placed every time.
        /// </summary>
        public void Draw(float yaw)
        {
            if (!Six) return;

            bool open = _tank.Open;

            if (_drawn == null)
            {
                var go = new GameObject(data.name) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
                _drawn = go.AddComponent<SpriteRenderer>();
                _drawn.spriteSortPoint = SpriteSortPoint.Pivot;
                Reparent();
            }
            if (Near != _drawnNear) Reparent();
            _drawn.sharedMaterial = _tank.GunMaterial;
            _drawn.color = _tank.GunColour;

            // Written as a negation so a NaN bearing counts as turned. Turns under 0.75° aren't
            // repainted.
            bool turned = !(Mathf.Abs(Mathf.DeltaAngle(_drawnBearing, _bearing)) < .75f);
            if (turned || !Mathf.Approximately(_drawnYaw, yaw) || _drawnOpen != open)
            {
                _drawnBearing = _bearing;
                _drawnYaw = yaw;
                _drawnOpen = open;
                Paint(yaw, open);
            }
            Place();
        }

        /// <summary>
        /// Which parent and sorting order this gun is drawn with: a gun on the near side
        /// goes in front, one on the far side behind. Forces a repaint.
        /// </summary>
        public void Reparent()
        {
            if (_drawn == null) return;
            bool near = Near;
            _drawnNear = near;
            _drawn.transform.SetParent(_tank.GunParent(near), worldPositionStays: false);
            // In front of the hull on the near side and behind it on the far side.
            _drawn.sortingOrder = near ? 5 : -5;
            _drawnBearing = float.NaN; // the new order has nothing behind it yet
        }

        private void Place()
        {
            if (_drawn == null) return;
            // The sprite's pivot is the mount, so it goes at the mount's offset from the tank.
            Vector3 p = _tank.transform.position;
            _drawn.transform.position = new Vector3(p.x + _mount.x, p.y + _mount.y, p.z);
        }

        private void Paint(float yaw, bool open)
        {
            float a = _bearing * Mathf.Deg2Rad;
            float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw), bx = Mathf.Cos(a), bz = Mathf.Sin(a);

            // One point down the bearing at a height over the mount, turned by the hull's yaw
            // onto the screen.
            Vector2 Screen(float along, float rise)
            {
                float x = data.at[0] + bx * along;
                float z = data.at[2] + bz * along;
                float vy = data.at[1] + rise;
                // Turned by yaw; the height is lifted by 0.4 of the depth, at 22 pixels a unit. A
                // mount at (1,0,0) with yaw 0 lands at (22, 0).
                return new Vector2((x * c - z * s) * ArtPixels, (vy + .4f * (x * s + z * c)) * ArtPixels);
            }

            // Open, the breech shows behind the mount; shut, only a stub past it.
            float from = open ? -data.back : .05f * _tank.Grow;
            float to = data.@out;
            // Never thinner than 0.04, which is 0.88 pixels.
            float bore = Mathf.Max(.04f, data.bore) * ArtPixels;

            Vector2 A = Screen(from, 0f), B = Screen(to, 0f), O = Screen(0f, 0f);

            // A little clear air about the line on every side, whatever way it trains.
            float margin = bore + 3f;
            int x0 = Mathf.FloorToInt(Mathf.Min(A.x, B.x) - margin), x1 = Mathf.CeilToInt(Mathf.Max(A.x, B.x) + margin);
            int y0 = Mathf.FloorToInt(Mathf.Min(A.y, B.y) - margin), y1 = Mathf.CeilToInt(Mathf.Max(A.y, B.y) + margin);
            int w = Mathf.Max(2, x1 - x0), h = Mathf.Max(2, y1 - y0);

            // The texture is reused while its size holds; replaced ones are destroyed, since Unity
            // doesn't collect them.
            if (_picture == null || _picture.width != w || _picture.height != h)
            {
                if (_picture != null) Object.Destroy(_picture);
                _picture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            }

            Color32[] px = new Color32[w * h];
            // One stroke the whole way along, so it reads as a barrel rather than a run of ticks.
            Vector2 seg = B - A;
            // Keeps a zero-length barrel from dividing by zero.
            float len2 = Mathf.Max(.0001f, seg.sqrMagnitude);
            Vector2 perp = new Vector2(-seg.y, seg.x).normalized;
            float side = Mathf.Sign(perp.y + .0001f); // toward the top, wherever it points

            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    Vector2 p = new Vector2(x0 + i + .5f, y0 + j + .5f);
                    // Clamping t gives the stroke round ends.
                    float t = Mathf.Clamp01(Vector2.Dot(p - A, seg) / len2);
                    Vector2 off = p - (A + seg * t);
                    float d = off.magnitude;
                    // Transparent past the outline, which is one pixel wide.
                    if (d > bore + 1f) continue;
                    if (d > bore)
                    {
                        px[j * w + i] = Line;
                    }
                    else if (t > .985f && d < bore * .55f)
                    {
                        // The muzzle's mouth.
                        px[j * w + i] = Bore;
                    }
                    else
                    {
                        // Lit by how far it lies off its own line, lightest toward the top.
                        float lean = Vector2.Dot(off, perp) * side / bore;
                        int tier = lean > .35f ? 3 : lean > -.2f ? 2 : lean > -.7f ? 1 : 0;
                        px[j * w + i] = Iron[tier];
                    }
                }

            _picture.SetPixels32(px);
            _picture.Apply(false);
            // The pivot is the mount, so the sprite sits and turns about it.
            Vector2 pivot = new Vector2((O.x - x0) / w, (O.y - y0) / h);
            Sprite old = _drawn.sprite;
            _drawn.sprite = Sprite.Create(_picture, new Rect(0, 0, w, h), pivot, Ppu, 0, SpriteMeshType.FullRect);
            // The old sprite is destroyed only after the new one is in place.
            if (old != null) Object.Destroy(old);

            // In world units, at 32 pixels a unit.
            _mount = new Vector2(O.x, O.y) / Ppu; // where the mount goes, in the body's frame
        }

        public void Gone()
        {
            _sounds?.Quiet();
            if (_drawn != null) Object.Destroy(_drawn.gameObject);
            if (_picture != null) Object.Destroy(_picture);
            _drawn = null;
            // Cleared, so a later Draw builds them afresh.
            _picture = null;
        }
    }
}
