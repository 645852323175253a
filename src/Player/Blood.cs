using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Blood in this game is pooled pixel sprites with mass: thrown from a wound along a direction, each drop
    /// flies under gravity and stains the body, wall, roof, water or ground it lands on. Open wounds and gushes
    /// keep throwing drops, and blood that lands on a surface runs down it.
    /// </summary>
    public class Blood : MonoBehaviour
    {
        /// <summary>How much blood there is; zero turns it off.</summary>
        public static float Amount = 1f;
        public static readonly Color32 Fresh = new Color32(0x80, 0x0A, 0x0C, 255);
        public static readonly Color32 Deep = new Color32(0x54, 0x05, 0x08, 255);
        public static readonly Color32 Gash = new Color32(0x34, 0x03, 0x05, 255);
        /// <summary>
        /// Made on first use, and made again if the old one was destroyed, since a destroyed Unity
        /// object compares equal to null.
        /// </summary>
        static Blood Host => _host != null ? _host : _host = new GameObject("Blood").AddComponent<Blood>();
        static Blood _host;

        /// <summary>
        /// A drop lives on two axes: ground is its spot on the floor plane and height is its lift
        /// above it. It is drawn at ground.y + height and meets the floor when height reaches zero.
        /// </summary>
        struct Drop
        {
            public bool live;
            public Vector2 ground;
            public float height;
            public Vector2 groundVelocity;
            public float heightVelocity;
            public Character ignore;
            public int size;
        }

        enum Surface
        {
            Wall,
            Roof,
            Body,
        }

        /// <summary>
        /// The three arrays run in step by index, and a slot's objects are made only when it is
        /// first used.
        /// </summary>
        readonly Drop[] _drops = new Drop[DropPool];
        readonly Transform[] _dropRoots = new Transform[DropPool];
        readonly Transform[] _dropSprites = new Transform[DropPool];
        const int DropPool = 1500;
        int _nextDrop;
        int _liveDrops;
        const float Gravity = 9f;
        readonly List<Runner> _runners = new List<Runner>();
        readonly List<Gush> _gushes = new List<Gush>();
        readonly List<Bleeder> _wounds = new List<Bleeder>();
        static readonly List<Hurtbox> Facing = new List<Hurtbox>();
        /// <summary>
        /// Per body: its last smear point and the budget it has left.
        /// </summary>
        static readonly Dictionary<Object, (Vector2, float)> Smears = new Dictionary<Object, (Vector2, float)>();
        static readonly List<Object> SmearsGone = new List<Object>();

        /// <summary>One predicted stain pixel, where it lands and on what.</summary>
        public struct StainPixel
        {
            public Vector2 at;
            public Color32 colour;

            /// <summary>The volume the pixel belongs to, if it landed on one.</summary>
            public WorldLight.HeightVolume wall;
            /// <summary>
            /// Whether it landed on a volume's top face; a top pixel is never counted as inside.
            /// </summary>
            public bool top;

            /// <summary>Whether the pixel is on the inside of the room the volume holds.</summary>
            public bool inside;
        }

        const float CrowdReach = 8f;

        const float CrowdLeast = 0.15f;

        const int CrowdFree = 3;

        const byte DeepAge = 150;

        const byte GashAge = 255;

        /// <summary>Clears every drop, run, gush and wound, the stains on the ground, and leftover debris and giblets.</summary>
        public static void ClearGround()
        {
            if (_host != null)
            {
                // Drops are killed one by one so their objects are deactivated as well as flagged.
                // Smears, canvases, baked corpses, debris and giblets are cleared even when no
                // host was ever made.
                for (var i = 0; i < DropPool; i++)
                    if (_host._drops[i].live) _host.KillDrop(i);
                _host._liveDrops = 0;
                _host._runners.Clear();
                _host._gushes.Clear();
                _host._wounds.Clear();
            }
            Smears.Clear();
            BloodCanvas.ClearGround();
            CorpseBake.Clear();
            foreach (var debris in FindObjectsByType<Debris>(FindObjectsSortMode.None)) Destroy(debris.gameObject);
            foreach (var giblets in FindObjectsByType<Giblets>(FindObjectsSortMode.None)) Destroy(giblets.gameObject);
        }

        /// <summary>Thins the blood where many living characters stand close, down to CrowdLeast.</summary>
        public static float Crowding(Vector2 at)
        {
            var crowd = 0;
            var reach = CrowdReach * CrowdReach;
            foreach (var body in Character.All)
                if (body != null && body.IsAlive && ((Vector2)body.transform.position - at).sqrMagnitude <= reach)
                    crowd++;
            // No thinning up to three bodies in reach; beyond that it is 1 / (1 + 0.25 × extra).
            // Seven bodies give 0.5, and the CrowdLeast floor is reached from 26.
            return crowd > CrowdFree ? Mathf.Max(CrowdLeast, 1f / (1f + 0.25f * (crowd - CrowdFree))) : 1f;
        }

        /// <summary>Whether the character wears a mod's body that asked for no blood.</summary>
        public static bool Bloodless(Character body)
        {
            if (body == null) return false;
            // A body with no mod body bleeds, and so does a null character.
            return BodyLook.ModBody(BodyLook.Of(body.gameObject).Item2) is { } body2 && !body2.Blood;
        }

        const int BusyFrom = 150;

        const int BusyFull = 600;

        int _thrownNow;

        /// <summary>
        /// Opens a wound. direction is where the blood is thrown; an empty one, a random way; part, the hurtbox
        /// hit, the torso when none is given.
        /// </summary>
        public static void Wound(Character victim, Hurtbox part, Vector2 direction, float damage, Character attacker = null)
        {
            if (victim == null || Amount <= 0f || Bloodless(victim)) return;
            part ??= Aiming.Find(victim, Hurtbox.Region.Torso);
            var point = part != null ? WithinPart(part) : Aiming.CenterMass(victim);
            var ground = part != null ? part.GroundY : victim.GroundY;
            var origin = new Vector2(point.x, ground);
            // At least 0.05 above the ground line, so even a point at or below it throws drops
            // that fly.
            var height = Mathf.Max(0.05f, point.y - ground);
            var aim = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;
            // Damage 25 is size 1. Pressure squares sizes below 1 and takes the root above, so
            // damage 12.5 gives 0.25 and 62.5 (the cap of 2.5) gives about 1.58. At damage 25,
            // full Amount and no crowd, 60 to 95 drops are thrown.
            var sizeOf = Mathf.Clamp(damage / 25f, 0.05f, 2.5f);
            var pressure = sizeOf < 1f ? sizeOf * sizeOf : Mathf.Sqrt(sizeOf);
            var count = Mathf.RoundToInt(Random.Range(60f, 95f) * pressure * Amount * Crowding(point));
            // Throw speeds scale from 0.5 at the smallest wound to 1.3 at the largest.
            var speedOf = Mathf.Lerp(0.5f, 1.3f, Mathf.InverseLerp(0.05f, 2.5f, sizeOf));
            for (var i = 0; i < count; i++)
            {
                // Four in ten drops are coarse: a narrow cone of ±14° thrown 4.5 to 8.5 far. The
                // rest spread ±55° and land closer.
                var coarse = Random.value < 0.4f;
                var spread = coarse ? 14f : 55f;
                var distance = (coarse ? Random.Range(4.5f, 8.5f) : Random.Range(1.8f, 4.5f)) * speedOf;
                var travel = (Vector2)(Quaternion.Euler(0, 0, Random.Range(-spread, spread)) * (Vector3)aim) * distance;
                Host.Throw(origin, height, new Vector3(travel.x, travel.y, Random.Range(0.3f, 1.8f)),
                    victim, DropSize());
            }
            // A mist behind, travelling back toward whoever struck.
            var fine = count / 6;
            for (var i = 0; i < fine; i++)
            {
                var back = (Vector2)(Quaternion.Euler(0, 0, Random.Range(-45f, 45f)) * (Vector3)(-aim)) * Random.Range(0.8f, 2f);
                Host.Throw(origin, height, new Vector3(back.x, back.y, Random.Range(0.2f, 1.2f)), victim, 1);
            }
            // Nearly stationary drops round the entry: what runs down the body to the ground underneath it.
            var runny = count / 12;
            for (var i = 0; i < runny; i++)
                Host.Throw(origin, height, Random.insideUnitCircle * 0.4f, victim, 1);
            // The attacker, if he struck from close by, gets spattered.
            Spatter(attacker, point, sizeOf);
            // The wound itself, stained onto the part that was hit.
            if (part == null || part.Renderer == null) return;
            // A radius 1 mark comes only above size 1.5 (damage over 37.5). The run is 0.3 ×
            // min(size, 2 × pressure): 0.15 at damage 12.5, 0.3 at damage 25.
            StainBody(part.Renderer, point, sizeOf > 1.5f ? 1 : 0, 0.3f * Mathf.Min(sizeOf, pressure * 2f),
                victim, BodyMarks.From.Inside);
            for (var burst = 0; burst < Mathf.RoundToInt(5f * sizeOf); burst++)
                StainBody(part.Renderer, point + Random.insideUnitCircle * 0.12f, 0, 0f, victim,
                    BodyMarks.From.Inside);
            // The wound keeps bleeding after it is dealt, longer in the head and torso and the larger it is.
            var run = part.region switch
            {
                Hurtbox.Region.Head => 25f,
                Hurtbox.Region.Torso => 18f,
                _ => 10f,
            };
            // The bleeding time is run × a factor from 0.6 to 1.3: a head wound at the cap bleeds
            // 32.5 s, a limb at the smallest size about 6 s. The Bleeder's flow is the size
            // itself, not this factor.
            var flow = Mathf.Lerp(0.6f, 1.3f, sizeOf / 2.5f);
            var left = run * flow;
            Host._wounds.Add(new Bleeder { part = part, local = part.transform.InverseTransformPoint(point),
                left = left, total = left, flow = sizeOf });
        }

        /// <summary>What one wound is still putting out, decaying, dropping as it goes.</summary>
        bool StepWound(Bleeder wound, float dt)
        {
            if (wound.part == null || wound.part.Renderer == null || wound.left <= 0f) return false;
            wound.left -= dt;
            // left runs down every tick, so a wound's lifetime does not depend on how often it
            // stains.
            if (Time.time < wound.next) return true;
            var eased = wound.left / wound.total;
            // The gap between stains is 0.25 to 0.8 s divided by eased × flow, floored at
            // CrowdLeast. With both at 1 a stain comes every quarter to four-fifths of a second;
            // near the end, up to about 5.3 s apart.
            wound.next = Time.time + Random.Range(0.25f, 0.8f) / Mathf.Max(CrowdLeast, eased * wound.flow);
            Vector2 world = wound.part.transform.TransformPoint(wound.local);
            StainBody(wound.part.Renderer, world, 0, Random.Range(0.06f, 0.18f) * Mathf.Max(0.3f, eased),
                wound.part.Owner, BodyMarks.From.Inside);
            // Now and then small drops are thrown outward from the wound.
            if (Random.value < 0.45f * eased)
            {
                var owner = wound.part.Owner;
                // Drops leave away from the owner's centre of mass; with no owner the difference
                // is straight up.
                var was = world - (owner != null ? Aiming.CenterMass(owner) : world - Vector2.up);
                was = was.sqrMagnitude > 0.0001f ? was.normalized : Random.insideUnitCircle.normalized;
                var groundY = wound.part.GroundY;
                // The chance above fades with eased, but the count keeps a floor of half: 2 to 5
                // drops whenever it fires.
                var count = Mathf.RoundToInt(Random.Range(4f, 10f) * Mathf.Max(0.5f, eased * wound.flow) * Amount);
                for (var n = 0; n < count; n++)
                {
                    var travel = (Vector2)(Quaternion.Euler(0, 0, Random.Range(-25f, 25f)) * (Vector3)was)
                        * Random.Range(0.8f, 2.5f);
                    // Drops start from the floor point under the wound, lifted by its height above
                    // the ground line, at least 0.02.
                    Throw(new Vector2(world.x, groundY), Mathf.Max(0.02f, world.y - groundY),
                        new Vector3(travel.x, travel.y, Random.Range(0.3f, 1.2f)), owner);
                }
            }
            return true;
        }

        /// <summary>
        /// The mark a cut lays down as the blade goes: a groove along the sweep, a darker fringe below it,
        /// and a few spots that go on bleeding.
        /// </summary>
        public static void Cut(Hurtbox part, Vector2 at, Vector2 sweep, float strength)
        {
            if (part == null || part.Renderer == null || Amount <= 0f || Bloodless(part.Owner)) return;
            var look = part.Renderer;
            if (!BodyMarks.Takes(look)) return;
            strength = Mathf.Clamp01(strength);
            var pixel = BodyMarks.PixelSize(look);
            var along = sweep.sqrMagnitude > 0.0001f ? sweep.normalized : Random.insideUnitCircle.normalized;
            var across = new Vector2(-along.y, along.x);
            if (across.y > 0f) across = -across; // the fringe always below the groove, whichever way the swing went
            // Strength 0 gives a groove of about 2 pixels each side of at; strength 1 gives six
            // each side, 13 in all. Wander lets it drift at most one pixel across.
            var reach = Mathf.RoundToInt(Mathf.Lerp(1.5f, 6f, strength));
            var wander = 0f;
            for (var n = -reach; n <= reach; n++)
            {
                wander = Mathf.Clamp(wander + Random.Range(-0.5f, 0.5f), -1f, 1f);
                var spot = at + along * (pixel * n) + across * (pixel * Mathf.Round(wander));
                BodyMarks.Bleed(look, spot, 0, 255, 255, BodyMarks.From.Inside);
                // The fringe sits one pixel below and leaves out the last two pixels at each end,
                // so it tapers.
                if (Mathf.Abs(n) < reach - 1) BodyMarks.Bleed(look, spot + across * pixel, 0, 235, 0,
                    BodyMarks.From.Inside);
            }
            // A weak cut (under 0.3) leaves one bleeding spot with a chance of 2 × strength, 40%
            // at 0.2; stronger cuts leave 1 to 4.
            var drops = strength < 0.3f ? (Random.value < strength * 2f ? 1 : 0) : Mathf.RoundToInt(Mathf.Lerp(1f, 4f, strength));
            for (var n = 0; n < drops; n++)
            {
                // Bleeding spots sit one pixel below the groove, clear of its ends.
                var spot = at + along * (pixel * Random.Range(-reach + 1f, reach - 1f)) + across * pixel;
                var left = Random.Range(6f, 14f) * Mathf.Lerp(0.25f, 1f, strength);
                Host._wounds.Add(new Bleeder { part = part, local = part.transform.InverseTransformPoint(spot),
                    left = left, total = left, flow = Mathf.Lerp(0.25f, 1.4f, strength) });
            }
        }

        /// <summary>Spatters the attacker's upper body when he struck the wound from close by.</summary>
        static void Spatter(Character attacker, Vector2 wound, float strength)
        {
            // Only within 2 units of the wound, and legs are left out.
            if (attacker == null || Vector2.Distance(attacker.transform.position, wound) > 2f) return;
            Facing.Clear();
            foreach (var part in Hurtbox.All)
                if (part != null && part.Owner == attacker && part.Renderer != null
                    && part.region != Hurtbox.Region.Leg) Facing.Add(part);
            if (Facing.Count == 0) return;
            var count = Mathf.RoundToInt(Random.Range(8f, 16f) * strength * Amount);
            for (var i = 0; i < count; i++)
            {
                var hit = Facing[Random.Range(0, Facing.Count)];
                var bounds = hit.Box.bounds;
                var spot = (Vector2)bounds.ClosestPoint(wound);
                // Spots are pulled 20 to 70% of the way from a random point in the part toward its
                // nearest point to the wound, so the side facing the wound takes most.
                var pixel = Vector2.Lerp((Vector2)bounds.center + Vector2.Scale(Random.insideUnitCircle, bounds.extents), spot,
                    Random.Range(0.2f, 0.7f));
                // Only about 15% of spots (the CrowdLeast value used as a chance) start a short
                // run.
                StainBody(hit.Renderer, pixel, 0, Random.value < CrowdLeast ? Random.Range(0.04f, 0.1f) : 0f,
                    attacker, BodyMarks.From.Outside);
            }
        }

        /// <summary>The sizes a body stain is stamped at: StainBody's radius.</summary>
        public static class Stamp
        {
            public const int Small = 0;
            public const int Large = 1;
        }

        /// <summary>
        /// Stains one body part at a point and, when run is above zero, starts blood running down it. A look
        /// BodyMarks takes is marked directly; otherwise a blade splash or the part's blood canvas takes the stain.
        /// </summary>
        public static void StainBody(SpriteRenderer surface, Vector2 world, int radius, float run, Character owner,
            BodyMarks.From from = BodyMarks.From.Inside)
        {
            if (Bloodless(owner)) return;
            // BodyMarks is tried first, and when Bleed reports false no run starts. Otherwise a
            // blade splash takes the whole stain, and only after that the blood canvas.
            if (BodyMarks.Takes(surface))
            {
                if (!BodyMarks.Bleed(surface, world, radius, 255, Random.value < 0.5f ? (byte)0 : (byte)150, from)) return;
                if (run > 0f) Host.StartBodyRunner(null, surface, from, owner, world, run);
                return;
            }
            if (BloodyBlade.Splash(surface, world, radius)) return;
            var canvas = BloodCanvas.On(surface);
            if (canvas == null) return;
            canvas.Blot(world, radius, Random.value < 0.5f ? Fresh : Deep);
            if (run > 0f) Host.StartBodyRunner(canvas, surface, from, owner, world, run);
        }

        public static void Smear(Object body, Vector2 ground, float budget, float width = 0.12f)
        {
            if (body == null || Amount <= 0f) return;
            // The first call for a body only records its position and budget; painting starts from
            // the second call. That first budget is the one spent down, and later budget arguments
            // only set how full the stroke looks.
            if (!Smears.TryGetValue(body, out var previous))
            {
                // Forget the bodies that have been destroyed.
                if (Smears.Count > 64)
                {
                    SmearsGone.Clear();
                    foreach (var gone in Smears.Keys) if (gone == null) SmearsGone.Add(gone);
                    foreach (var gone in SmearsGone) Smears.Remove(gone);
                }
                Smears[body] = (ground, budget);
                return;
            }
            var delta = ground - previous.Item1;
            var distance = delta.magnitude;
            // The same 1/32-unit step StainOf lays its stains at, and the pixel size of the drop
            // sprite.
            var grain = 0.03125f;
            // Too small a move paints nothing yet.
            if (distance < grain) return;
            Environment.GroundClutter.Sweep(ground, CrowdLeast, 0.5f);
            // A move over one unit counts as a jump: the position moves on with no stroke and no
            // budget spent. Once the budget is used up, the body is still tracked but paints
            // nothing. The grass sweep above runs either way.
            if (distance > 1f || previous.Item2 <= 0f) { Smears[body] = (ground, previous.Item2); return; }
            var eased = Mathf.Clamp01(previous.Item2 / Mathf.Max(0.01f, budget));
            var unit = delta / distance;
            var across = new Vector2(-unit.y, unit.x);
            // Half-width in grains: 0.12 / 0.03125 = 3.84, so a full budget gives 4 pixels each
            // side of the centre and a nearly spent one gives 2.
            var edge = Mathf.Max(1, Mathf.RoundToInt(width / grain * Mathf.Lerp(0.5f, 1f, eased)));
            var reps = Mathf.CeilToInt(distance / grain);
            for (var rep = 0; rep < reps; rep++)
            {
              var point = previous.Item1 + unit * (rep * grain);
              var canvas = BloodCanvas.OnGround(point);
              for (var n = -edge; n <= edge; n++)
              {
                var fromCentre = (float)Mathf.Abs(n) / edge;
                // Each pixel is kept with a chance of eased × (1 − 0.7 × its distance from the
                // centre) + 0.05. The stroke thins at its edges and as the budget runs down, but
                // it never fully stops.
                if (Random.value > eased * (1f - fromCentre * 0.7f) + 0.05f) continue;
                canvas.Paint(point + across * (n * grain), fromCentre < 0.4f && Random.value < 0.6f ? Deep : Fresh);
              }
            }
            // The budget is a distance: a budget of 2 paints two units of stroke.
            Smears[body] = (ground, previous.Item2 - distance);
        }

        /// <summary>Throws a single drop of blood.</summary>
        public static void Drip(Vector2 ground, float height, Vector3 velocity = default,
            Character ignore = null, int size = 1)
        {
            if (Amount > 0f) Host.Throw(ground, height, velocity, ignore, size);
        }

        public static void Spurt(Transform from, Character owner, Vector2 direction, float seconds, float rate = 1f)
        {
            if (from == null || Amount <= 0f || Bloodless(owner)) return;
            // Kept local to from, so the jet follows the transform as it moves and turns. The rate
            // is scaled only by the crowding at the moment the spurt starts.
            var local = from.InverseTransformDirection(direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.up);
            Host._gushes.Add(new Gush { from = from, owner = owner, direction = local, left = seconds, total = seconds,
                rate = rate * Crowding(from != null ? (Vector2)from.position : Vector2.zero) });
        }

        public static void BleedOut(Character body)
        {
            if (body == null || Amount <= 0f || Bloodless(body)) return;
            // Every part of the body bleeds; the torso also pools beneath it.
            foreach (var part in Hurtbox.All)
            {
                if (part == null || part.Owner != body || part.Renderer == null) continue;
                var torso = part.region == Hurtbox.Region.Torso;
                var opened = torso ? Random.Range(25f, 40f) : Random.Range(8f, 16f);
                // Only the torso pools. Each call adds fresh wounds to every part, whatever is
                // already bleeding.
                if (torso) BloodPool.Under(part.transform, Random.Range(350f, 800f), 1.8f);
                Host._wounds.Add(new Bleeder { part = part, local = part.transform.InverseTransformPoint(WithinPart(part)),
                    left = opened, total = opened, flow = torso ? 3f : 1.2f });
            }
        }

        static int DropSize() => Random.value < 0.45f ? 1 : 2;

        /// <summary>A random point near the middle of a part's box.</summary>
        static Vector2 WithinPart(Hurtbox part)
        {
            var bounds = part.Box.bounds;
            return (Vector2)bounds.center + Vector2.Scale(Random.insideUnitCircle * 0.35f, bounds.extents);
        }

        void Throw(Vector2 ground, float height, Vector3 velocity, Character ignore, int size = 1)
        {
            if (Core.Headless.Active) return;
            // _liveDrops is recounted only in Update, so drops thrown since then are added through
            // _thrownNow, which Update zeroes every tick.
            var live = _liveDrops + _thrownNow;
            // Above BusyFrom live drops, a throw is kept with a chance of 1 minus the fraction of
            // the way to BusyFull, floored at 0.1. At 375 live about half are kept; at 600 or
            // more, one in ten.
            if (live > BusyFrom && Random.value > Mathf.Max(0.1f, 1f - Mathf.InverseLerp(BusyFrom, BusyFull, live))) return;
            _thrownNow++;
            var index = _nextDrop;
            // The cursor wraps round the pool without looking at live flags. Once 1500 drops are
            // in flight, the next throw takes over the slot at the cursor, the least recently
            // thrown.
            _nextDrop = (_nextDrop + 1) % DropPool;
            if (_dropRoots[index] == null) MakeDrop(index);
            _drops[index] = new Drop { live = true, ground = ground, height = Mathf.Max(0, height),
                groundVelocity = new Vector2(velocity.x, velocity.y), heightVelocity = velocity.z,
                ignore = ignore, size = size };
            // Size is the drop's width in pixels, 1 or 2.
            _dropSprites[index].localScale = new Vector3(size, size, 1);
            _dropRoots[index].gameObject.SetActive(true);
            _liveDrops++;
            PlaceDrop(index);
        }

        static Sprite _pixel;

        void MakeDrop(int index)
        {
            if (_pixel == null)
            {
                // One shared 1×1 white texture, point filtered and hidden from the scene, which
                // each drop tints. At 32 pixels a unit, a size 1 drop is 1/32 unit across.
                var field = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
                field.SetPixel(0, 0, Color.white);
                field.Apply();
                _pixel = Sprite.Create(field, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 32);
            }
            // A two-part thing: a root that keeps it on the floor, and a sprite that lifts it while it is in the air.
            var root = new GameObject("Drop");
            root.transform.SetParent(transform, false);
            // The sorting group makes root and lifted sprite sort as one, so a drop in the air
            // sorts by its floor spot.
            root.AddComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = "Default";
            var body = new GameObject("Sprite");
            body.transform.SetParent(root.transform, false);
            var sprite = body.AddComponent<SpriteRenderer>();
            sprite.sprite = _pixel;
            sprite.color = Fresh;
            _dropRoots[index] = root.transform;
            _dropSprites[index] = body.transform;
            root.SetActive(false);
        }

        void PlaceDrop(int index)
        {
            var drop = _drops[index];
            _dropRoots[index].position = new Vector3(drop.ground.x, drop.ground.y, 0);
            _dropSprites[index].position = new Vector3(drop.ground.x, drop.ground.y + drop.height, 0);
        }

        void KillDrop(int index)
        {
            _drops[index].live = false;
            _dropRoots[index].gameObject.SetActive(false);
        }

        const float BodyCellSize = 1f;

        const float NearDrops = 4f;

        readonly List<Hurtbox> _parts = new List<Hurtbox>();
        readonly List<Bounds> _partBounds = new List<Bounds>();
        readonly Dictionary<Vector2Int, List<int>> _bodyCells = new Dictionary<Vector2Int, List<int>>();
        readonly Stack<List<int>> _cellLists = new Stack<List<int>>();

        static Vector2Int BodyCell(Vector2 world) =>
            new Vector2Int(Mathf.FloorToInt(world.x / BodyCellSize), Mathf.FloorToInt(world.y / BodyCellSize));

        /// <summary>
        /// Called only while drops are live; with none, the corners would stay at their float
        /// extremes.
        /// </summary>
        Rect DropsArea()
        {
            var lowest = new Vector2(float.MaxValue, float.MaxValue);
            var highest = new Vector2(float.MinValue, float.MinValue);
            for (var i = 0; i < DropPool; i++)
                if (_drops[i].live)
                {
                    var top = new Vector2(_drops[i].ground.x, _drops[i].ground.y + Mathf.Max(0, _drops[i].height));
                    lowest = Vector2.Min(lowest, top);
                    highest = Vector2.Max(highest, top);
                }
            // A margin the length of the longest hop a drop makes this tick, so a body it is about to cross is
            // always among the ones marked for it.
            return Rect.MinMaxRect(lowest.x - 4f, lowest.y - 4f, highest.x + 4f, highest.y + 4f);
        }

        /// <summary>
        /// Files the body parts near the live drops into a grid once a tick, so each drop only tests the parts
        /// in its own cell. Standing bodies are taken or skipped whole by where their top is; fallen parts by
        /// their own bounds.
        /// </summary>
        void MarkBodies(Rect near)
        {
            // Cell lists go back to _cellLists and are reused next tick, so refiling every tick
            // allocates no new lists once enough exist.
            foreach (var list in _bodyCells.Values)
            {
                list.Clear();
                _cellLists.Push(list);
            }
            _bodyCells.Clear();
            _parts.Clear();
            _partBounds.Clear();
            Character lastOwner = null;
            var ownerNear = true;
            foreach (var part in Hurtbox.All)
            {
                if (part == null || part.Box == null) continue;
                var fallen = part.Fallen;
                if (!fallen)
                {
                    var owner = part.Owner;
                    // The owner test runs once per run of parts with the same owner in
                    // Hurtbox.All. If an owner's parts are not listed together, the test is only
                    // repeated; the result is the same.
                    if (!ReferenceEquals(owner, lastOwner))
                    {
                        lastOwner = owner;
                        // A standing body is taken or skipped whole by where its top shows on
                        // screen, its position raised by standing height plus hop, so a jumping
                        // body is judged where it is drawn.
                        var top = (Vector2)owner.transform.position;
                        top.y += Mathf.Max(0f, owner.standingHeight + owner.hop);
                        ownerNear = near.Contains(top);
                    }
                    if (!ownerNear) continue;
                }
                var bounds = part.Box.bounds;
                if (fallen && (bounds.max.x < near.xMin || bounds.min.x > near.xMax
                               || bounds.max.y < near.yMin || bounds.min.y > near.yMax)) continue;
                // _parts and _partBounds run in step, and the cells hold indices into both. A part
                // is listed in every cell its bounds touch, so a drop only has to look in the one
                // cell its drawn point falls in.
                var index = _parts.Count;
                _parts.Add(part);
                // Bounds are taken once here and used by every drop for the rest of the tick.
                _partBounds.Add(bounds);
                var min = BodyCell(bounds.min);
                var max = BodyCell(bounds.max);
                for (var x = min.x; x <= max.x; x++)
                for (var y = min.y; y <= max.y; y++)
                {
                    var cell = new Vector2Int(x, y);
                    if (!_bodyCells.TryGetValue(cell, out var list))
                        _bodyCells[cell] = list = _cellLists.Count > 0 ? _cellLists.Pop() : new List<int>();
                    list.Add(index);
                }
            }
        }

        void Update()
        {
            using (Environment.BuildTimes.Time("Blood"))
                UpdateTimed();
        }

        void UpdateTimed()
        {
            // Headless, Throw returns at once, so the effect lists are emptied and the live count
            // zeroed every frame.
            if (Core.Headless.Active)
            {
                _runners.Clear();
                _gushes.Clear();
                _wounds.Clear();
                _liveDrops = 0;
                return;
            }
            // Capped at 0.05 s so that after a long frame a drop does not make one huge step past
            // a wall or body.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            _thrownNow = 0;
            if (_liveDrops > 0)
            {
                using (Environment.BuildTimes.Time("Blood bodies"))
                    MarkBodies(DropsArea());
                // Rebuilt from the live flags every tick, so a count raised by a throw into a slot
                // that was still live is set right here.
                _liveDrops = 0;
                for (var i = 0; i < DropPool; i++)
                {
                    if (!_drops[i].live) continue;
                    StepDrop(i, dt);
                    if (_drops[i].live) _liveDrops++;
                }
            }
            // Going backwards with swap-remove, the runner moved into a freed slot comes from a
            // later index that has already stepped this tick, so each runner steps exactly once.
            // The list's order is not kept, and nothing here relies on it.
            for (var i = _runners.Count - 1; i >= 0; i--)
                if (!StepRunner(_runners[i], dt))
                {
                    var last = _runners.Count - 1;
                    _runners[i] = _runners[last];
                    _runners.RemoveAt(last);
                }
            for (var i = _gushes.Count - 1; i >= 0; i--)
                if (!StepGush(_gushes[i], dt)) _gushes.RemoveAt(i);
            for (var i = _wounds.Count - 1; i >= 0; i--)
                if (!StepWound(_wounds[i], dt)) _wounds.RemoveAt(i);
        }

        /// <summary>One tick of a drop's flight: a wall, a body, water or the ground stops it, or it flies on.</summary>
        void StepDrop(int index, float dt)
        {
            ref var drop = ref _drops[index];
            Fly(drop.ground, drop.height, ref drop.groundVelocity, ref drop.heightVelocity, drop.size, dt,
                out var next, out var nextHeight);
            // Walls come first, sampled once at the step's end; then bodies, then water, then the
            // ground. The first that stops the drop ends its tick.
            var wall = WallBetween(drop.ground, drop.height, next, nextHeight, out var at, out var atHeight, null, 1);
            if (wall != null)
            {
                // Which side of the room takes the stain is judged from where the drop was before
                // this step, not from the hit point.
                Splash(wall, at, atHeight, drop.groundVelocity, drop.heightVelocity, drop.size, wall.RoomHolds(drop.ground));
                KillDrop(index);
                return;
            }
            // Bodies are upright sprites, so they are tested at the point where the drop is drawn,
            // not at its floor spot.
            var seen = new Vector2(next.x, next.y + Mathf.Max(0f, nextHeight));
            var inCell = _bodyCells.TryGetValue(BodyCell(seen), out var cell) ? cell : null;
            for (int n = 0, count = inCell?.Count ?? 0; n < count; n++)
            {
                var bounds = _partBounds[inCell[n]];
                if (seen.x < bounds.min.x || seen.x > bounds.max.x || seen.y < bounds.min.y || seen.y > bounds.max.y) continue;
                var part = _parts[inCell[n]];
                // The drawn point alone cannot tell a drop in front of or behind a body from one
                // at it, so the part is also asked about the drop's floor y. The thrower's own
                // parts are passed over.
                if (part == null || part.Owner == drop.ignore || part.Renderer == null || !part.AtDepth(next.y, 0f)) continue;
                StainBody(part.Renderer, seen, drop.size > 1 ? 1 : 0, Random.value < 0.3f ? 0.1f : 0f, part.Owner,
                    BodyMarks.From.Outside);
                KillDrop(index);
                return;
            }
            // Water deeper than 0.03 takes the drop instead of the ground canvas, so nothing is
            // painted under it.
            if (nextHeight <= 0f && Environment.WaterArea.DepthAt(next) > 0.03f)
            {
                Environment.WaterArea.Bleed(next, 0.2f + 0.15f * drop.size);
                KillDrop(index);
                return;
            }
            if (nextHeight <= 0f)
            {
                Splatter(BloodCanvas.OnGround(next), next, drop.groundVelocity, drop.heightVelocity, drop.size);
                Environment.Grass.Bleed(next, drop.size);
                KillDrop(index);
                return;
            }
            drop.ground = next;
            drop.height = nextHeight;
            PlaceDrop(index);
        }

        /// <summary>
        /// Where a drop travels to in one tick under gravity, and how far it has slowed: the thrown drops and
        /// the traced path share it, so they agree about where it comes down.
        /// </summary>
        static void Fly(Vector2 ground, float height, ref Vector2 travel, ref float rise, int size, float dt,
            out Vector2 nextGround, out float nextHeight)
        {
            // Gravity is applied to rise before the step and drag after it. Horizontal drag grows
            // with speed: a size 1 drop moving at 4 has drag 3.2 + 1.8 = 5, so at 1/60 s its
            // travel is scaled by 1/(1 + 5/60), about 0.92. Trace runs this at a fixed 1/60 s, so
            // its results follow a thrown drop most closely at that frame time.
            rise -= Gravity * dt;
            nextGround = ground + travel * dt;
            nextHeight = height + rise * dt;
            var drag = (size > 1 ? 2.2f : 3.2f) + 0.45f * travel.magnitude;
            travel *= 1f / (1f + drag * dt);
            rise *= 1f / (1f + 0.6f * dt);
        }

        /// <summary>
        /// The first solid volume met along one step, tested at looks points along it; ground and height give
        /// the point it was met at, or the step's end when there was none.
        /// </summary>
        static WorldLight.HeightVolume WallBetween(Vector2 from, float fromHeight, Vector2 to, float toHeight,
            out Vector2 ground, out float height, List<WorldLight.HeightVolume> among = null, int looks = 2)
        {
            // Samples fall at fractions 1/looks up to 1 of the step, never at its start. Drops use
            // one sample (the end), Trace two. A sample at or below the ground stops the search,
            // and the step's end is reported.
            for (var look = 1; look <= looks; look++)
            {
                var fraction = (float)look / looks;
                ground = Vector2.Lerp(from, to, fraction);
                height = Mathf.Lerp(fromHeight, toHeight, fraction);
                if (height <= 0f) break;
                var wall = among != null ? WorldLight.HeightVolume.SolidAmong(among, ground, height)
                                         : WorldLight.HeightVolume.SolidAtAny(ground, height);
                if (wall != null) return wall;
            }
            ground = to;
            height = toHeight;
            return null;
        }

        /// <summary>Where a drop like one of these travels and where it comes down, worked out without creating one.</summary>
        public struct Landing
        {
            /// <summary>The volume it struck, or none when it came down on the ground or never landed.</summary>
            public WorldLight.HeightVolume wall;

            /// <summary>Whether it came from inside the room the volume holds.</summary>
            public bool inside;

            /// <summary>
            /// The floor spot where it stopped. height is its height on the struck volume, and 0
            /// when it came down on the ground.
            /// </summary>
            public Vector2 ground;
            public float height;

            /// <summary>Its travel and its rise when it stopped.</summary>
            public Vector2 travel;

            public float rise;
        }

        const float TraceStep = 1f / 60f;

        const float TraceLimit = 10f;

        /// <summary>The path a drop like one of these takes, drawn without one being created.</summary>
        public static Landing Trace(Vector2 ground, float height, Vector3 velocity, int size,
            List<Vector3> path = null, List<WorldLight.HeightVolume> walls = null)
        {
            var travel = (Vector2)velocity;
            var rise = velocity.z;
            height = Mathf.Max(0, height);
            path?.Add(new Vector3(ground.x, ground.y + height, 0));
            // About 600 fixed steps, or ten seconds of flight. A drop still in the air then is
            // returned where it is, with no wall and a height of zero.
            for (var j = 0f; j < TraceLimit; j += TraceStep)
            {
                Fly(ground, height, ref travel, ref rise, size, TraceStep, out var next, out var nextHeight);
                var wall = WallBetween(ground, height, next, nextHeight, out var at, out var hitHeight, walls);
                if (wall != null || nextHeight <= 0f)
                {
                    path?.Add(new Vector3(at.x, at.y + Mathf.Max(0, hitHeight), 0));
                    // inside is judged from the point before the hit, as StepDrop does; a ground
                    // landing reports a height of 0.
                    return new Landing { wall = wall, inside = wall != null && wall.RoomHolds(ground),
                        ground = at, height = wall != null ? hitHeight : 0f, travel = travel, rise = rise };
                }
                ground = next; height = nextHeight;
                path?.Add(new Vector3(ground.x, ground.y + height, 0));
            }
            return new Landing { ground = ground, travel = travel, rise = rise };
        }

        /// <summary>The far end of a throw this fast.</summary>
        public static float FurthestThrow(float speed) => speed / 2.2f;

        /// <summary>
        /// What one drop of this size puts down where it comes to rest: the same pixels the thrown drop itself
        /// paints, found without it.
        /// </summary>
        public static void StainOf(Landing landing, int size, System.Random rng, List<StainPixel> into)
        {
            // Stain is one static list refilled by each ShapeStain, so its pixels are copied out
            // here before any other stain is shaped. A seeded rng gives the same stain each time;
            // null falls back to Unity's random.
            var ground = landing.ground;
            var travel = landing.travel;
            var rise = landing.rise;
            var ontoTop = false;
            if (landing.wall != null)
                WallStain(landing.wall, landing.ground, landing.height, landing.travel, landing.rise,
                    out ontoTop, out ground, out travel, out rise);
            // Pixels are laid at 1/32 unit here, whatever canvas the thrown drop would paint on.
            ShapeStain(0.03125f, ground, travel, rise, size, rng);
            foreach (var (pixel, colour) in Stain)
                into.Add(new StainPixel { at = pixel, colour = colour, wall = landing.wall, top = ontoTop,
                    inside = landing.inside && !ontoTop });
        }

        static float Roll(System.Random rng) => rng == null ? Random.value : (float)rng.NextDouble();
        static float Roll(System.Random rng, float min, float max) => min + (max - min) * Roll(rng);

        static void Splatter(BloodCanvas canvas, Vector2 at, Vector2 across, float into, int size)
        {
            ShapeStain(canvas.PixelSize, at, across, into, size, null);
            foreach (var (pixel, colour) in Stain)
                canvas.Paint(pixel, colour);
        }

        /// <summary>The pixels the last ShapeStain laid out.</summary>
        static readonly List<(Vector2, Color32)> Stain = new List<(Vector2, Color32)>();

        /// <summary>
        /// Lays out in Stain what one drop of this size puts down: a round spot when it comes down square on, a
        /// longer run along its travel when it comes in glancing, and the odd loose drop past a hard one.
        /// </summary>
        static void ShapeStain(float pixel, Vector2 at, Vector2 across, float into, int size, System.Random rng)
        {
            Stain.Clear();
            var distance = across.magnitude;
            var power = Mathf.Sqrt(distance * distance + into * into);
            var angle = Roll(rng) * Mathf.PI * 2f;
            var unit = distance > 0.01f ? across / distance : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var sideways = new Vector2(-unit.y, unit.x);
            // A drop that comes down square on is a rounded blob; one that comes in glancing runs on.
            var squint = power > 0.01f ? Mathf.Clamp(Mathf.Abs(into) / power, CrowdLeast, 1f) : 1f;
            var length = Mathf.Clamp(Mathf.RoundToInt(size / squint), size, 5);
            for (var n = 0; n < length; n++)
            {
                var here = at + unit * (pixel * n);
                // The end of a run is darker.
                Stain.Add((here, n < length - 1 || length == 1 ? Fresh : Deep));
                // A bigger drop is two pixels wide near its start.
                if (size > 1 && n < length - 1 && n < 2)
                    Stain.Add((here + sideways * pixel, Fresh));
            }
            // A hard drop flings a loose drop or two past its end.
            if (power > 3.5f && Roll(rng) < 0.4f)
            {
                var loose = Roll(rng) < 0.5f ? 1 : 2;
                for (var n = 0; n < loose; n++)
                    Stain.Add((at + unit * (pixel * Roll(rng, length + 1f, length + 4f))
                        + sideways * (pixel * Roll(rng, -1.5f, 1.5f)), Deep));
            }
        }

        /// <summary>
        /// Whether a drop struck a volume's top or its side, where its stain is drawn, and the travel and rise
        /// ShapeStain lays it along on that face.
        /// </summary>
        static void WallStain(WorldLight.HeightVolume volume, Vector2 ground, float height, Vector2 travel,
            float rise, out bool onTop, out Vector2 drawn, out Vector2 across, out float into)
        {
            var top = volume.TopAt(volume.transform.InverseTransformPoint(ground));
            // Within 0.08 of the top counts as landing on it. On a side face the stain lies on the
            // upright face: horizontal travel and rise form its plane, and travel.y is what drives
            // into it.
            onTop = height >= top - 0.08f;
            drawn = new Vector2(ground.x, ground.y + (onTop ? top : height));
            across = onTop ? travel : new Vector2(travel.x, rise);
            into = onTop ? rise : travel.y;
        }

        void Splash(WorldLight.HeightVolume volume, Vector2 ground, float height, Vector2 travel, float rise,
            int size, bool inside)
        {
            WallStain(volume, ground, height, travel, rise, out var ontoTop, out var drawn, out var across, out var into);
            var canvas = BloodCanvas.OnVolume(volume, ontoTop, inside && !ontoTop);
            Splatter(canvas, drawn, across, into, size);
            // Four in ten splashes start no run.
            if (Random.value > 0.6f) return;
            // The run starts 0.03 back along the drop's path, and RunDownWall probes 0.08 ahead
            // along the same way to tell whether the face still holds it.
            var inward = travel.sqrMagnitude > 0.0001f ? (ground - travel.normalized * 0.03f) : ground;
            _runners.Add(new Runner { surface = ontoTop ? Surface.Roof : Surface.Wall, canvas = canvas, volume = volume,
                ground = ontoTop ? ground : inward, height = ontoTop ? drawn.y - ground.y : height,
                inward = travel.sqrMagnitude > 0.0001f ? travel.normalized : Vector2.up,
                left = Random.Range(0.2f, 0.9f), speed = Random.Range(0.06f, 0.18f), wobble = Random.Range(-1f, 1f) });
        }

        /// <summary>Starts blood running down a body part, marked on the way down until it runs off the part or out.</summary>
        void StartBodyRunner(BloodCanvas canvas, SpriteRenderer look, BodyMarks.From from, Character owner, Vector2 world, float amount)
        {
            var part = look.transform;
            _runners.Add(new Runner { surface = Surface.Body, canvas = canvas, look = look, from = from, part = part, owner = owner,
                local = part.InverseTransformPoint(world),
                left = amount, speed = Random.Range(0.04f, 0.1f), wobble = Random.Range(-1f, 1f) });
        }

        bool StepRunner(Runner run, float dt)
        {
            // A run ends when it has neither a canvas nor a look, or has used up its length.
            if ((run.canvas == null && run.look == null) || run.left <= 0f) return false;
            if (run.pause > 0f) { run.pause -= dt; return true; }
            // About twice a second a run pauses for 0.2 to 0.9 s, and while paused it neither
            // moves nor uses up left.
            if (Random.value < dt * 2f) run.pause = Random.Range(0.2f, 0.9f);
            var step = run.speed * dt;
            // left is a distance in world units, so the run ends after moving that far. Speed
            // slows by 20% a second, down to a floor of 0.015.
            run.left -= step;
            run.speed = Mathf.Max(0.015f, run.speed * (1f - 0.2f * dt));
            switch (run.surface)
            {
                case Surface.Wall: return RunDownWall(run, step);
                case Surface.Roof: return RunDownRoof(run, step);
                default: return RunDownBody(run, step);
            }
        }

        bool RunDownWall(Runner run, float step)
        {
            run.height -= step;
            run.wobble = Mathf.Clamp(run.wobble + Random.Range(-0.3f, 0.3f), -1f, 1f);
            var ground = run.ground + Vector2.right * (run.wobble * 0.02f);
            if (run.height <= 0f) { BloodCanvas.OnGround(ground).Blot(ground, 1, Deep); return false; }
            // Off the face or off an open edge, the blood falls on as a drop.
            if (run.volume == null || !run.volume.SolidAt(run.ground + run.inward * 0.08f, run.height))
            {
                Throw(ground, run.height, Vector3.zero, null);
                return false;
            }
            run.canvas.Paint(new Vector2(ground.x, ground.y + run.height), run.left > 0.1f ? Fresh : Deep);
            if (run.left <= 0f) run.canvas.Blot(new Vector2(ground.x, ground.y + run.height), 1, Deep);
            return true;
        }

        bool RunDownRoof(Runner run, float step)
        {
            if (run.volume == null || run.canvas == null) return false;
            var direction = run.volume.SlopeAt(run.ground);
            // A slope under 0.05 counts as flat, and the run pools there with a dark blot.
            if (direction.sqrMagnitude < 0.0025f) { run.canvas.Blot(new Vector2(run.ground.x, run.ground.y + run.height), 1, Deep); return false; }
            var downhill = -direction.normalized;
            run.ground += downhill * step;
            var top = run.volume.TopAt(run.volume.transform.InverseTransformPoint(run.ground));
            // Past the roof's edge it falls off as a drop.
            if (!run.volume.Contains(run.ground)
                && (!run.volume.HasOverhang || !run.volume.UnderRoof(run.volume.transform.InverseTransformPoint(run.ground))))
            {
                Throw(run.ground, run.height, new Vector3(downhill.x, downhill.y, 0) * run.speed, null);
                return false;
            }
            run.height = top;
            run.canvas.Paint(new Vector2(run.ground.x, run.ground.y + run.height), run.left > 0.1f ? Fresh : Deep);
            return true;
        }

        bool RunDownBody(Runner run, float step)
        {
            if (run.part == null) return false;
            var down = (Vector2)run.part.InverseTransformDirection(Vector3.down);
            // Steps are in world units, whatever the part's scale.
            var grain = run.part.lossyScale.y != 0f ? Mathf.Abs(run.part.lossyScale.y) : 1f;
            run.local += down.normalized * (step / grain);
            run.wobble = Mathf.Clamp(run.wobble + Random.Range(-0.3f, 0.3f), -1f, 1f);
            var point = (Vector2)run.part.TransformPoint(run.local + (Vector2)run.part.InverseTransformDirection(Vector3.right).normalized * (run.wobble * 0.01f));
            var bodied = run.canvas == null;
            // Off the part, it drops to the ground below.
            if (!(bodied ? run.look != null && BodyMarks.Bleed(run.look, point, 0, 255,
                                                               run.left > 0.08f ? (byte)0 : (byte)150, run.from)
                         : run.canvas.Covers(point)))
            {
                // A living owner's drops fall to its ground line; otherwise the ground is taken
                // 0.05 below the point.
                var down2 = run.owner != null && run.owner.IsAlive ? run.owner.GroundY : point.y - 0.05f;
                Throw(new Vector2(point.x, down2), Mathf.Max(0, point.y - down2), Vector3.zero, run.owner);
                return false;
            }
            if (!bodied) run.canvas.Paint(point, run.left > 0.08f ? Fresh : Deep);
            // The last step leaves a darker blot and throws a size 2 drop.
            if (run.left <= step)
            {
                if (bodied) BodyMarks.Bleed(run.look, point, 1, (byte)255, 150, run.from);
                else run.canvas.Blot(point, 1, Deep);
                var land = run.owner != null && run.owner.IsAlive ? run.owner.GroundY : point.y - 0.05f;
                Throw(new Vector2(point.x, land), Mathf.Max(0, point.y - land), Vector3.zero, run.owner, 2);
                return false;
            }
            if (Random.value < step * 1.5f) // a drop breaks off as it goes rather than only at the end
            {
                var pieceGround = run.owner != null && run.owner.IsAlive ? run.owner.GroundY : point.y - 0.05f;
                Throw(new Vector2(point.x, pieceGround), Mathf.Max(0, point.y - pieceGround), Vector3.zero, run.owner);
            }
            return true;
        }

        bool StepGush(Gush gush, float dt)
        {
            if (gush.from == null || gush.left <= 0f) return false;
            gush.left -= dt;
            // Only the positive half of the sine pumps, so blood comes in pulses about 0.8 s apart
            // (8 radians a second). The 0.6 power widens each pulse.
            var pump = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 8f)), 0.6f); // the heart's pulse
            // Full strength while more than two thirds of the time is left, then a linear fall to
            // zero; with half the time left it is 0.75.
            var fading = Mathf.Clamp01(gush.left / gush.total * 1.5f); // holds for the first third, then dies off
            // owed carries fractional drops between ticks. At rate 1 with full pump and fading, a
            // 1/60 s tick adds about 2.83: two drops are thrown and 0.83 carries over.
            gush.owed += dt * 170f * gush.rate * pump * fading * Amount;
            var source = (Vector2)gush.from.position;
            // A living owner's ground line; otherwise FlyingPart.GroundUnder is asked from 0.15
            // below the source.
            var ground = gush.owner != null && gush.owner.IsAlive ? gush.owner.GroundY
                : FlyingPart.GroundUnder(gush.from, source.y - 0.15f);
            // Spurt stored the direction in from's local space, so the gush turns with the part it
            // comes from.
            var direction = (Vector2)gush.from.TransformDirection(gush.direction);
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.up;
            while (gush.owed >= 1f)
            {
                gush.owed -= 1f;
                var travel = (Vector2)(Quaternion.Euler(0, 0, Random.Range(-12f, 12f)) * (Vector3)direction)
                    * Random.Range(1.5f, 4.5f) * Mathf.Lerp(0.5f, 1f, fading) * Mathf.Sqrt(gush.rate);
                Throw(new Vector2(source.x, ground), Mathf.Max(0.02f, source.y - ground),
                    new Vector3(travel.x, travel.y, Random.Range(0.4f, 2f)), gush.owner,
                    Random.value < 0.5f ? 2 : 1);
            }
            return true;
        }

        /// <summary>
        /// Runner, Gush and Bleeder are classes so the Step methods change them in place through
        /// their lists; Drop is a struct stepped by ref in its array.
        /// </summary>
        class Runner
        {
            public Surface surface;
            public BloodCanvas canvas;
            public SpriteRenderer look;
            public BodyMarks.From from;
            public WorldLight.HeightVolume volume;
            public Transform part;
            public Character owner;
            public Vector2 ground, inward, local;
            public float height, left, speed, wobble, pause;
        }

        class Gush
        {
            public Transform from;
            public Character owner;
            public Vector2 direction;
            public float left, total, owed, rate;
        }

        class Bleeder
        {
            public Hurtbox part;
            public Vector2 local;
            public float left, total, flow, next;
        }
    }
}
