using System.Collections;
using System.Collections.Generic;
using Player;
using UnityEngine;
using World;

namespace Animals
{
    /// What one kind of grazer is: the sheet it is drawn from, its health, how
    /// fearful it is, how much room it keeps, how near you may come before it
    /// runs and how fast it runs, whether it butts or charges, its size, and how
    /// much of the day it spends lying down.
    public sealed class GrazerBreed
    {
        public GrazerKind kind;
        public string sheet;
        public bool goat, young, male, cattle;
        public float health;
        public float fear;
        public float space;
        public float near;
        public float flee;
        public bool butts;
        public float blow;
        public bool charges;
        public float tall;
        public float length;
        /// <summary>
        /// This is the share of the day spent lying down. Bouts computes lies / (1 - lies), so it
        /// must stay below 1. Sheep and goats keep 0.35.
        /// </summary>
        public float lies = 0.35f;

        /// <summary>
        /// The array is indexed by the enum's value, so its entries must stay in the same order as
        /// GrazerKind's members, with no gaps.
        /// </summary>
        public static GrazerBreed Of(GrazerKind kind) => All[(int)kind];

        private static readonly GrazerBreed[] All =
        {
            new GrazerBreed { kind = GrazerKind.Ewe, sheet = "Ewe", health = 40f, fear = 3.5f, space = 0.75f, near = 3.5f, flee = 3.6f, tall = 0.75f, length = 0.9f },
            new GrazerBreed { kind = GrazerKind.Ram, sheet = "Ram", male = true, health = 55f, fear = 2.8f, space = 0.9f, near = 4.5f, flee = 3.8f, butts = true, blow = 9f, tall = 0.85f, length = 1f },
            new GrazerBreed { kind = GrazerKind.Lamb, sheet = "Lamb", young = true, health = 10f, fear = 3.5f, space = 0.35f, near = 1.2f, flee = 3.4f, tall = 0.42f, length = 0.5f },
            new GrazerBreed { kind = GrazerKind.Doe, sheet = "Doe", goat = true, health = 35f, fear = 2.2f, space = 1.1f, near = 6.5f, flee = 4.2f, tall = 0.8f, length = 0.8f },
            new GrazerBreed { kind = GrazerKind.Billy, sheet = "Billy", goat = true, male = true, health = 48f, fear = 1.8f, space = 1.2f, near = 7f, flee = 4.4f, butts = true, blow = 8f, tall = 0.9f, length = 0.9f },
            new GrazerBreed { kind = GrazerKind.Kid, sheet = "Kid", goat = true, young = true, health = 9f, fear = 2.5f, space = 0.35f, near = 1.5f, flee = 3.8f, tall = 0.45f, length = 0.45f },
            new GrazerBreed { kind = GrazerKind.Cow, sheet = "Cow", cattle = true, health = 90f, fear = 2.2f, space = 1.4f, near = 7f, flee = 4.5f, tall = 1f, length = 1.3f, lies = 0.5f },
            new GrazerBreed { kind = GrazerKind.Bull, sheet = "Bull", cattle = true, male = true, health = 140f, fear = 2.6f, space = 1.8f, near = 10f, flee = 5f, butts = true, blow = 24f, charges = true, tall = 1.05f, length = 1.4f, lies = 0.45f },
            new GrazerBreed { kind = GrazerKind.Calf, sheet = "Calf", cattle = true, young = true, health = 25f, fear = 2.8f, space = 0.6f, near = 2.5f, flee = 4.2f, tall = 0.6f, length = 0.75f, lies = 0.6f },
            new GrazerBreed { kind = GrazerKind.GreyCow, sheet = "GreyCow", cattle = true, health = 110f, fear = 4f, space = 1.6f, near = 8f, flee = 5.5f, tall = 1.25f, length = 1.6f, lies = 0.45f },
            new GrazerBreed { kind = GrazerKind.GreyOx, sheet = "GreyOx", cattle = true, male = true, health = 160f, fear = 2.8f, space = 1.9f, near = 10f, flee = 5f, tall = 1.35f, length = 1.75f, lies = 0.5f },
            new GrazerBreed { kind = GrazerKind.GreyCalf, sheet = "GreyCalf", cattle = true, young = true, health = 30f, fear = 4f, space = 0.7f, near = 3f, flee = 5f, tall = 0.7f, length = 0.85f, lies = 0.6f },
        };
    }

    /// <summary>A flock of sheep, goats or cattle grazing about a spot on its own. The members
    /// are made a few a frame; the flock rests and grazes by turns, lies down at night, now and
    /// then follows one of its grown members somewhere, and runs together from people and
    /// horses that come near.</summary>
    public class GrazerFlock : MonoBehaviour, ISimLodBody
    {
        [Tooltip("Goats rather than sheep.")]
        public bool goats;

        [Tooltip("Cattle instead of sheep or goats: the village's own, or the grey steppe cattle.")]
        public Herd cattle = Herd.None;

        /// <summary>Which cattle a flock is. An enum, not a flag: a flock is one cattle or the
        /// other, or no cattle at all, and a member's kind follows from this.</summary>
        public enum Herd
        {
            None,
            [Tooltip("The village's small cattle - red, brown, black, brindled, dun.")]
            Village,
            [Tooltip("The grey steppe cattle with the lyre horns.")]
            Grey
        }

        /// <summary>Something alive near the flock, as the flock sees it.</summary>
        public struct Threat
        {
            public Vector2 at;
            public Vector2 velocity;
            public float scare;
            public bool known;
            public bool still;
            public Character who;
        }

        [Tooltip("Ewes, or does.")]
        [Range(0, 40)] public int females = 10;

        [Tooltip("Rams, or billies.")]
        [Range(0, 4)] public int males = 1;

        [Tooltip("Young at each mother's heels, at most - lambs or kids.")]
        [Range(0, 2)] public int young = 1;

        [Tooltip("Looks to pick from (sheep: White, DarkFace, Black, Spotted; goats: White, Points, Chamois, Black, Pied). Empty: a mix.")]
        public string[] looks = new string[0];

        /// <summary>
        /// The chances are relative weights. Sheep total 11, so White is picked 5 times in 11.
        /// </summary>
        private static readonly (string look, int chance)[] SheepMix =
        {
            ("White", 5), ("DarkFace", 3), ("Black", 1), ("Spotted", 2)
        };
        private static readonly (string look, int chance)[] GoatMix =
        {
            ("White", 2), ("Points", 3), ("Chamois", 3), ("Black", 2), ("Pied", 2)
        };

        [Tooltip("The fold they are brought into for the night. Empty: this spot.")]
        public Transform fold;

        [Tooltip("How far about the spot they graze, world units.")]
        [Range(3, 60)] public float roam = 12f;

        public int seed;
        private static readonly (string look, int chance)[] CattleMix =
        {
            ("Red", 4), ("Brown", 3), ("Black", 2), ("Brindle", 1), ("Dun", 2)
        };
        private static readonly (string look, int chance)[] GreyMix =
        {
            ("Grey", 4), ("Dark", 1)
        };

        /// <summary>The members. Making them is spread over several frames.</summary>
        [System.NonSerialized] public readonly List<Grazer> members = new();

        private float _scanIn;
        private readonly List<Threat> _threats = new List<Threat>();
        private readonly Dictionary<Object, Vector2> _lastSeen = new();

        /// <summary>Asleep until someone is near - written by the LOD manager.</summary>
        public SimLod Lod { get; set; }
        public bool LodEngaged => _threats.Count > 0 || Time.time < fleeUntil;
        public float LodReach => roam;

        /// <summary>Which way the flock is drifting - kept separate from the spot, so it doesn't
        /// walk in a straight line forever but it also doesn't stand still.</summary>
        [System.NonSerialized] public Vector2 drift = Vector2.right;

        /// <summary>Lying about for a while rather than grazing (sheep chew the cud lying down),
        /// and when that bout ends.</summary>
        [System.NonSerialized] public bool resting;
        [System.NonSerialized] public float boutUntil;
        private float _leadIn = 40f;
        /// <summary>Sometimes one sheep takes the lead and walks - a short-lived target the others
        /// follow toward, even past "they're spread far enough apart".</summary>
        [System.NonSerialized] public Grazer leader;
        [System.NonSerialized] public Vector2 leadTo;

        private const int MadePerFrame = 4;
        private IEnumerator _making;

        /// <summary>Which way the flock ran, and for how long - everyone still in that window gets a
        /// pull back the other way, so a panic stays roughly one-directional instead of every member
        /// re-deciding against the same source.</summary>
        [System.NonSerialized] public Vector2 fleeWay;
        [System.NonSerialized] public float fleeUntil;

        /// <summary>For a little after, they go on watching the last thing that scared them.</summary>
        [System.NonSerialized] public Vector2 watchFrom;
        [System.NonSerialized] public float watchUntil;

        private static readonly List<Horse> Horses = new List<Horse>();
        private static float _horsesAt = -99f;

        /// <summary>
        /// Home follows the object's own position, so moving the object moves the grazing spot.
        /// </summary>
        public Vector2 Home => Fowl.Ground(transform.position);

        /// <summary>Where they are taken of a night.</summary>
        public Vector2 Fold => Fowl.Ground(fold != null ? fold.position : transform.position);

        /// <summary>One of them is leading the rest somewhere.</summary>
        public bool Leading => leader != null;

        void Start()
        {
            // With seed 0 the seed comes from the position: (10, 2) gives 2710 + 1226 = 3936. The
            // same spot always gives the same flock.
            var roll = new System.Random(seed != 0 ? seed : Mathf.RoundToInt(transform.position.x * 271f + transform.position.y * 613f));
            var female = cattle == Herd.Village ? GrazerKind.Cow : cattle == Herd.Grey ? GrazerKind.GreyCow : goats ? GrazerKind.Doe : GrazerKind.Ewe;
            var male = cattle == Herd.Village ? GrazerKind.Bull : cattle == Herd.Grey ? GrazerKind.GreyOx : goats ? GrazerKind.Billy : GrazerKind.Ram;
            var child = cattle == Herd.Village ? GrazerKind.Calf : cattle == Herd.Grey ? GrazerKind.GreyCalf : goats ? GrazerKind.Kid : GrazerKind.Lamb;
            var angle = (float)roll.NextDouble() * Mathf.PI * 2f;
            drift = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            boutUntil = Time.time + 60f + (float)roll.NextDouble() * 90f;
            _making = Making(roll, female, male, child);
        }

        /// <summary>Making the whole flock at once - many objects, sprite loads and components -
        /// is spread over frames, a few members each.</summary>
        private IEnumerator Making(System.Random roll, GrazerKind female, GrazerKind male, GrazerKind child)
        {
            var made = 0;
            for (var i = 0; i < males; i++)
            {
                members.Add(Grazer.Make(this, male, Look(roll), Spot(roll), roll.Next()));
                // made counts males, mothers and young together, so there is a yield after every
                // fourth member of any kind.
                if (++made % MadePerFrame == 0) yield return null;
            }
            for (var i = 0; i < females; i++)
            {
                var look = Look(roll);
                var nest = Spot(roll);
                var mother = Grazer.Make(this, female, look, nest, roll.Next());
                members.Add(mother);
                // Each mother has a 60% chance of 1 to young offspring, because the upper bound of
                // Next is exclusive. With young 0 no roll is drawn, so the same seed then yields
                // different later looks and spots.
                var litter = young > 0 && roll.NextDouble() < 0.6 ? roll.Next(1, young + 1) : 0;
                if (++made % MadePerFrame == 0) yield return null;
                for (var j = 0; j < litter; j++)
                {
                    // A grey calf has its own look whatever its mother is - the grey herd is one
                    // colour - while a village calf mostly keeps its mother's coat, as that herd mixes.
                    var large = cattle == Herd.Grey ? "Calf" : roll.NextDouble() < 0.7 ? look : Look(roll);
                    // This offset uses Unity's shared Random, not roll, so young are not placed
                    // the same way from the seed.
                    members.Add(Grazer.Make(this, child, large, nest + (Vector3)(Random.insideUnitCircle * 0.4f), roll.Next(), mother: mother));
                    if (++made % MadePerFrame == 0) yield return null;
                }
            }
        }

        private Vector3 Spot(System.Random roll)
        {
            var angle = (float)roll.NextDouble() * Mathf.PI * 2f;
            // The square root spreads members evenly over the disc rather than bunching them at
            // the centre. With roam 12 the radius is 4.2.
            var at = Mathf.Sqrt((float)roll.NextDouble()) * roam * 0.35f;
            return Fowl.Screen(Home + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * at);
        }

        private string Look(System.Random roll)
        {
            // Names given in looks are used as they are, and are not checked against the mixes.
            if (looks != null && looks.Length > 0) return looks[roll.Next(looks.Length)];
            var mix = cattle == Herd.Village ? CattleMix : cattle == Herd.Grey ? GreyMix : goats ? GoatMix : SheepMix;
            var total = 0;
            foreach (var (_, chance) in mix) total += chance;
            var pick = roll.Next(total);
            foreach (var (look, chance) in mix)
            {
                if (pick < chance) return look;
                pick -= chance;
            }
            // This is reached only if the chances sum to zero or less.
            return mix[0].look;
        }

        void Update()
        {
            // The making is stepped by hand before the dormant check, so the flock is still built
            // while asleep.
            if (_making != null && !_making.MoveNext()) _making = null;
            // Members destroyed elsewhere are dropped from the list.
            members.RemoveAll(m => m == null);
            // Asleep? Then nothing below happens - the members keep their place and face, and
            // every timer keeps its value.
            if (Lod != null && Lod.Dormant) return;
            var dt = Time.deltaTime;

            if ((_scanIn -= dt) <= 0f)
            {
                _scanIn = 0.25f;
                // 0.25 is passed as dt so that velocities are measured per scan interval.
                Scan(0.25f);
            }
            Bouts(dt);
        }

        /// <summary>Grazing, or laying about for a while, and the odd walk to somewhere - sheep
        /// chew the cud lying down, and that's a real part of their day.</summary>
        private void Bouts(float dt)
        {
            // At night the whole flock lies down and nobody leads.
            if (Night)
            {
                resting = true;
                leader = null;
                return;
            }
            // Switch between grazing and lying down once the bout is over and no flight is on;
            // lying down lasts longer the more of its day the breed spends that way.
            if (Time.time >= boutUntil && Time.time > fleeUntil)
            {
                resting = !resting;
                // Only members[0]'s breed is read. That is the first male made whenever males > 0.
                var lies = members.Count > 0 && members[0] != null ? members[0].breed.lies : 0.35f;
                var span = 90f + Random.value * 140f;
                // Resting lasts span * lies / (1 - lies), scaled by 0.7 to 1.3. With lies 0.35 and
                // span 150, that is about 81 s, so roughly 57 to 105 s. With lies 0.5, resting
                // lasts as long as a grazing span.
                boutUntil = Time.time + (resting ? span * lies / (1f - lies) * (0.7f + Random.value * 0.6f) : span);
                leader = null;
            }

            // The drift turns slowly, so the flock wanders around the glade rather than sitting
            // glued to one point.
            var wander = (Mathf.PerlinNoise(Time.time * 0.02f, transform.position.x) - 0.5f) * 0.6f * dt;
            // Perlin noise minus 0.5, times 0.6, turns the drift by at most about 0.3 rad a
            // second. The x position varies the noise between flocks.
            drift = Quaternion.Euler(0f, 0f, wander * Mathf.Rad2Deg) * drift;

            var middle = Middle(null);
            var offset = middle - Home;
            // Past 60% of roam (7.2 with roam 12), the drift is eased back toward home.
            if (offset.magnitude > roam * 0.6f) drift = Vector2.Lerp(drift, (Home - middle).normalized, dt * 0.2f).normalized;

            if (resting || leader != null) // lying down for a while is more than one walk's pause
            {
                // A walk ends when the leader dies or comes within 0.6 of the target.
                if (leader != null && (leader.Dead || Vector2.Distance(leader.At, leadTo) < 0.6f)) leader = null;
                return;
            }

            // Sometimes one of them decides on its own right and walks somewhere, and the others follow
            // toward it - a deliberate exception to the usual "stay close together" pull.
            if ((_leadIn -= dt) > 0f || Time.time < fleeUntil + 8f) return;
            _leadIn = 50f + Random.value * 90f;
            Grazer chosen = null;
            var tries = 0;
            // There are at most 8 random draws. If all of them hit young or dead members, there is
            // no walk, and the countdown has already restarted.
            while (chosen == null && members.Count > 0 && tries++ < 8)
            {
                var candidate = members[Random.Range(0, members.Count)];
                if (candidate != null && !candidate.Dead && !candidate.breed.young) chosen = candidate;
            }
            if (chosen == null) return;
            leader = chosen;
            var ahead = chosen.At + drift * (2f + Random.value * 4f);
            var off = ahead - Home;
            // A target beyond roam is replaced by a point anywhere between home and the edge in
            // that direction.
            if (off.magnitude > roam) ahead = Home + off.normalized * roam * Random.value;
            leadTo = ahead;
        }

        /// <summary>Nobody tends them, and they don't walk about at night on their own. This
        /// follows the clock: from a little before night until a little after dawn.</summary>
        private static bool Night
        {
            get
            {
                var clock = WorldClock.Instance;
                // Night runs from 0.3 h before nightStart until 0.5 h after dawnStart. Without a
                // clock it is never night.
                return clock != null && (clock.Hours >= clock.nightStart - 0.3f || clock.Hours < clock.dawnStart + 0.5f);
            }
        }

        /// <summary>Who, of everything alive nearby, is walking about scaring the flock.</summary>
        private void Scan(float dt)
        {
            _threats.Clear();
            var centre = Home;
            var reach = roam + 10f;
            foreach (var character in Character.All)
            {
                if (character == null || !character.IsAlive) continue;
                var at = Fowl.Ground(character.transform.position);
                if ((at - centre).sqrMagnitude > reach * reach) continue;
                var moved = Moved(character, at, dt);
                // Only players can be strangers. Every other character counts as known, with scare
                // 0.35.
                var stranger = character is PlayerMovement && !AnimalKeepers.Known(this, character);
                var scare = stranger ? 1f : 0.35f;          // a man they watch every day isn't news
                scare *= character.IsCrouching ? 0.6f : 1f; // you can creep
                // At speeds of 1.5 or less the factor is 1, at 3 it is 1.45, and at 4.5 and above
                // it is 1.9.
                scare *= 1f + Mathf.Clamp01((moved.magnitude - 1.5f) / 3f) * 0.9f; // running scares more than a walk
                _threats.Add(new Threat { at = at, velocity = moved, scare = scare, known = !stranger, still = moved.magnitude < 0.3f, who = character });
            }
            // Horses scare them too; the list of them is refreshed every few seconds.
            var now = Time.time;
            // The list is static and shared by every flock. The -99 start forces a fill on the
            // first scan.
            if (now - _horsesAt > 4f) { _horsesAt = now; Horses.Clear(); Horses.AddRange(Horse.All); }
            foreach (var horse in Horses)
            {
                if (horse == null || horse.IsDead) continue;
                var at = Fowl.Ground(horse.transform.position);
                if ((at - centre).sqrMagnitude > reach * reach) continue;
                var moved = Moved(horse, at, dt);
                // Horse scare runs from 0.7 up to 1.7 at speed 5.5. A horse's known and still
                // flags stay false.
                _threats.Add(new Threat { at = at, velocity = moved, scare = 0.7f + Mathf.Clamp01((moved.magnitude - 1.5f) / 4f) });
            }
        }

        /// <summary>Where something is moving to, as a velocity - zero for something new this frame.</summary>
        private Vector2 Moved(Object who, Vector2 at, float dt)
        {
            // dt is the fixed scan interval, not the time actually elapsed. Something first seen
            // gives zero velocity.
            var velocity = _lastSeen.TryGetValue(who, out var before) ? (at - before) / dt : Vector2.zero;
            _lastSeen[who] = at;
            return velocity;
        }

        /// <summary>The one thing this member cares about most: how far off it is, whether it is
        /// heading this way, whether it stands still, and how scary and how known it is.</summary>
        public bool Worst(Grazer beast, out Threat worst, out float over)
        {
            worst = default;
            over = float.MinValue;
            foreach (var threat in _threats)
            {
                var away = Vector2.Distance(threat.at, beast.At);
                var heading = threat.velocity.sqrMagnitude > 0.01f ? Mathf.Max(0f, Vector2.Dot(threat.velocity.normalized, (beast.At - threat.at).normalized)) : 0f;
                // A threat standing still weighs 0.4 for goats and 0.75 for the rest.
                var much = threat.still ? (beast.breed.goat ? 0.4f : 0.75f) : 1f;
                // With a ewe (fear 3.5), a stranger walking straight at her (scare 1, heading 1)
                // and 4 units off: 3.5 * 1.5 - 4 = 1.25. The value turns positive only when the
                // threat is closer than its weighted fear.
                var felt = beast.breed.fear * threat.scare * much * (threat.known ? 0.4f : 1f) * (1f + 0.5f * heading) - away;
                if (felt > over)
                {
                    over = felt;
                    worst = threat;
                }
            }
            // Any real threat beats float.MinValue, so this is false only when nothing was
            // scanned.
            return over > float.MinValue;
        }

        /// <summary>They ran from something just now - the rest of the flock doesn't each work out
        /// for itself which way to go, it all heads roughly the same way for a moment. `first` is
        /// the member that started the run; the others startle later the further they are from it.</summary>
        public void Alarm(Vector2 from, Grazer first)
        {
            // They run away from the threat, from where the flock's middle is.
            var middle = Middle(null);
            // When the threat sits exactly on the flock's middle, a random direction is used.
            fleeWay = (middle - from).sqrMagnitude > 0.0001f ? (middle - from).normalized : Random.insideUnitCircle.normalized;
            // Cattle are not goats here, so they take the sheep timing: flight lasts 3 to 4.5 s,
            // against 2 to 3.5 s for goats.
            fleeUntil = Time.time + (goats ? 2f : 3f) + Random.value * 1.5f; // goats stop a little sooner
            watchFrom = from;
            watchUntil = fleeUntil + 4f + Random.value * 4f;
            leader = null;
            resting = false;
            // Lying down cannot start again until at least 20 s after the watching ends.
            boutUntil = Mathf.Max(boutUntil, watchUntil + 20f); // don't go straight back to lying down

            foreach (var member in members)
            {
                if (member == null || member == first || member.Dead) continue;
                var far = Vector2.Distance(member.At, from);
                // A doe joins the run only within 2.2 * 2.5 = 5.5 units of the threat.
                var chain = !goats || far < member.breed.fear * 2.5f; // sheep all go, goats only when close
                // A member startles 0.05 s later for each unit of distance from the first, plus up
                // to 0.2 s. At 10 units that is 0.5 to 0.7 s.
                if (chain) member.Startle(from, Vector2.Distance(member.At, first != null ? first.At : from) * 0.05f + Random.value * 0.2f);
                else member.LookAt(from);
            }
        }

        /// <summary>Where the flock is, roughly - kept together so they don't drift into scattered
        /// individual runs.</summary>
        public Vector2 Middle(Grazer except)
        {
            var sum = Vector2.zero;
            var n = 0;
            foreach (var member in members)
            {
                if (member == null || member == except || member.Dead) continue;
                // If the only members left are young, or there are none, this gives Home.
                if (member.breed.young) continue; // lambs aren't part of the "stay together" pull
                sum += member.At;
                n++;
            }
            return n > 0 ? sum / n : Home;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = goats ? new Color(0.7f, 0.55f, 0.35f, 0.8f) : new Color(0.9f, 0.9f, 0.85f, 0.8f);
            var c = transform.position;
            for (var i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI * 2f / 48f, b = (i + 1) * Mathf.PI * 2f / 48f;
                // The ring is roam wide and 0.4 of roam tall.
                Gizmos.DrawLine(c + new Vector3(Mathf.Cos(a), Mathf.Sin(a) * 0.4f) * roam, c + new Vector3(Mathf.Cos(b), Mathf.Sin(b) * 0.4f) * roam);
            }
            if (fold != null) { Gizmos.DrawLine(c, fold.position); Gizmos.DrawWireCube(fold.position, new Vector3(1f, 0.4f, 0f)); }
        }
    }
}
