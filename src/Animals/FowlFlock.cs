using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Animals
{
    // A little flock of chickens, ducks or geese kept about their home spot, with a roost where they
    // nest and lay. The members are made across a few frames, each with its breed's look and a rank.
    // From there on the flock ties them together: it scans the characters and horses near it a few
    // times a second and keeps the threats they make, spreads an alarm to all members, passes calls
    // between them, gives out feeding and nesting spots, and, for ducks and geese, now and then sends
    // them off on a trip - often down to the water - with the rest following the leader in a line.
    public class FowlFlock : MonoBehaviour, Player.ISimLodBody
    {
        public enum Birds { Chickens, Ducks, Geese }

        public struct Threat
        {
            public Vector2 at;
            public Vector2 velocity;
            public float scare;
            public bool known;
        }

        public Birds birds;

        [Tooltip("Hens, ducks or geese.")]
        [Range(0, 30)]
        public int females = 6;
        [Tooltip("Cocks, drakes or ganders.")]
        [Range(0, 4)]
        public int males = 1;
        [Tooltip("Looks to pick from (Partridge, Yellow, White, Speckled, Black, Barred / Mallard, White, " +
                 "Pied / White, Grey, Saddleback, Spotted). Empty: a mix as a yard of the valley would have.")]
        public string[] looks = new string[0];
        [Tooltip("How far about the spot they go, world units.")]
        [Range(1, 25)]
        public float roam = 5f;
        [Tooltip("Where they go to roost at dusk and where they lay - the coop door, a shed. Empty: this spot.")]
        public Transform roost;
        [Tooltip("Ducks and geese: the water they go down to. Empty: the nearest found within reach.")]
        public Transform water;
        public int seed;

        [NonSerialized] public readonly List<Fowl> members = new List<Fowl>();
        private readonly List<Threat> _threats = new List<Threat>();

        // The trip under way: who leads, where to, and whether it is to the water.
        [NonSerialized] public Fowl leader;
        [NonSerialized] public Vector2 tripTo;
        [NonSerialized] public bool tripping;
        [NonSerialized] public bool tripToWater;

        // Builds the flock, a few a frame.
        private const int MadePerFrame = 4;
        private IEnumerator _making;

        private readonly Dictionary<UnityEngine.Object, Vector2> _lastSeen = new Dictionary<UnityEngine.Object, Vector2>();
        private float _scanIn;

        private Vector2 _water;
        private bool _hasWater;

        // How many eggs may lie about their home and roost, and how near counts as about.
        private const int MostEggs = 5;
        private const float EggsWithin = 15f;
        private readonly List<Player.ItemPickup> _eggs = new List<Player.ItemPickup>();

        public Player.SimLod Lod { get; set; }
        public bool LodEngaged => _threats.Count > 0;
        public float LodReach => roam;

        public Vector2 Home => Fowl.Ground(transform.position);
        public Vector2 Roost => Fowl.Ground(roost != null ? roost.position : transform.position);
        public bool HasWater => _hasWater;
        public Vector2 Water => _water;

        // Until this moment they are still shaken from an alarm - no trip starts before it.
        public float RegroupUntil { get; private set; }

        private void Start()
        {
            if (!Application.isPlaying) return;
            // A seed of 0 means the flock's position picks one, so an unseeded flock comes out the
            // same at the same spot every load. At (2, 3) that is 2·131 + 3·977 = 3193.
            var roll = new System.Random(seed != 0 ? seed
                : Mathf.RoundToInt(transform.position.x * 131f + transform.position.y * 977f));
            FindWater();
            _making = Making(roll);
        }

        // The members, spread out over a few frames, then left to it.
        private IEnumerator Making(System.Random roll)
        {
            FowlKind female = birds == Birds.Chickens ? FowlKind.Hen : birds == Birds.Ducks ? FowlKind.Duck : FowlKind.Goose;
            FowlKind male = birds == Birds.Chickens ? FowlKind.Cock : birds == Birds.Ducks ? FowlKind.Drake : FowlKind.Gander;

            for (int i = 0; i < males + females; i++)
            {
                FowlKind kind = i < males ? male : female;
                // Birds start within half the roam of home, males first in the loop.
                Vector2 spot = Home + Random(roll) * (roam * 0.5f);
                var bird = Fowl.Make(this, kind, Look(kind, roll), Fowl.Screen(spot), roll.Next());
                bird.rank = roll.Next(100);
                members.Add(bird);
                // One yield after every fourth bird. With 1 male and 6 females, birds 0–3 come the
                // first frame and 4–6 the next, after which MoveNext returns false.
                if ((i + 1) % MadePerFrame == 0) yield return null;
            }
        }

        // A look from `looks` if they gave some, else one the breed gets.
        private string Look(FowlKind kind, System.Random roll)
        {
            if (looks != null && looks.Length > 0) return looks[roll.Next(looks.Length)];

            var mix = kind switch
            {
                FowlKind.Hen => HenMix,
                FowlKind.Cock => CockMix,
                FowlKind.Duck or FowlKind.Drake => DuckMix,
                _ => GooseMix,
            };
            int total = 0;
            foreach (var m in mix) total += m.weight;
            // Weighted pick. For hens the total is 11: 0–2 Partridge, 3–5 Yellow, 6–7 Speckled, 8
            // White, 9 Black, 10 Barred.
            int pick = roll.Next(total);
            foreach (var m in mix)
            {
                if (pick < m.weight) return m.look;
                pick -= m.weight;
            }
            // Reached only when the weights sum to zero.
            return mix[0].look;
        }

        // The breeds they get: a little more of the plainer ones; geese mostly white.
        private static readonly (string look, int weight)[] HenMix =
        {
            ("Partridge", 3), ("Yellow", 3), ("Speckled", 2), ("White", 1), ("Black", 1), ("Barred", 1),
        };
        private static readonly (string look, int weight)[] CockMix =
        {
            ("Partridge", 3), ("Yellow", 2), ("Black", 1), ("Speckled", 1), ("White", 1),
        };
        private static readonly (string look, int weight)[] DuckMix =
        {
            ("Mallard", 4), ("White", 2), ("Pied", 2),
        };
        private static readonly (string look, int weight)[] GooseMix =
        {
            ("White", 6), ("Grey", 2), ("Saddleback", 1), ("Spotted", 1),
        };

        // A point in the unit circle, spread evenly over its area.
        private static Vector2 Random(System.Random roll)
        {
            float a = (float)roll.NextDouble() * Mathf.PI * 2f;
            // The square root spreads points evenly by area. Without it they would bunch at the
            // centre.
            float r = Mathf.Sqrt((float)roll.NextDouble());
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
        }

        // The pond or water near this spot - ducks and geese only.
        private void FindWater()
        {
            if (birds == Birds.Chickens) return;

            if (water != null)
            {
                _water = Fowl.Ground(water.position);
                _hasWater = true;
                return;
            }
            if (Environment.WaterArea.All.Count == 0) return;

            var spot = (Vector2)transform.position;
            // The search area is an ellipse flattened to 0.4 high, like the gizmo. For roam 5,
            // reach is 13.5 and down is 6, a 27 × 12 rect.
            float reach = roam * 2.5f + 1f;
            float down = roam * 2.5f * 0.4f + 1f;

            // The water looked at only about the spot while searching, in rings outwards: the first point
            // deep enough, and deep a little further out too, is it.
            try
            {
                // Narrows the water lookup to this rect. The finally clause restores it on every
                // exit, including the early returns.
                if (!Environment.WaterArea.Within(new Rect(spot.x - reach, spot.y - down, reach * 2f, down * 2f))) return;

                for (float ring = 0.5f; ring <= roam * 2.5f; ring += 0.5f)
                {
                    // At least 8 spokes, more on wider rings: ring 0.5 gets 8 and ring 5 gets 30.
                    int spokes = Mathf.Max(8, Mathf.RoundToInt(ring * 6f));
                    for (int i = 0; i < spokes; i++)
                    {
                        float a = i * Mathf.PI * 2f / spokes;
                        var p = spot + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.4f) * ring;
                        if (Environment.WaterArea.DepthAt(p) <= 0.15f) continue;
                        // A second point 0.4 further out must be deep too, so a thin edge of water
                        // is passed over.
                        if (Environment.WaterArea.DepthAt(p + (p - spot).normalized * 0.4f) <= 0.15f) continue;
                        _water = Fowl.Ground(p);
                        _hasWater = true;
                        return;
                    }
                }
            }
            finally { Environment.WaterArea.Everywhere(); }
        }

        private void Update()
        {
            // The build is stepped by hand each frame and before the dormant check, so a dormant
            // flock still finishes making its birds.
            if (_making != null && !_making.MoveNext()) _making = null;
            members.RemoveAll(m => m == null);
            _eggs.RemoveAll(e => e == null);

            // A dormant flock does nothing more.
            if (Lod != null && Lod.Dormant) return;

            // Who is about, five times a second.
            if ((_scanIn -= Time.deltaTime) <= 0f) { _scanIn = 0.2f; Scan(0.2f); }

            Trips(Time.deltaTime);
        }

        // The characters and horses about, and how fast each moves - one walking up is a small scare, one
        // running a bigger one. A player they don't know scares them most; crouching scares them less.
        private void Scan(float dt)
        {
            // Threats are only what the latest scan saw. LodEngaged stays true while any are
            // listed.
            _threats.Clear();
            var spot = Home;
            float around = roam + 6f;

            foreach (var c in Player.Character.All)
            {
                if (c == null || !c.IsAlive) continue;

                var at = Fowl.Ground(c.transform.position);
                if ((at - spot).sqrMagnitude > around * around) continue;

                var velocity = Moved(c, at, dt);
                // Only players the keepers don't know count as unknown. Every other character is
                // marked known.
                bool player = c is Player.PlayerMovement && !AnimalKeepers.Known(this, c);
                float scare = player ? 1f : 0.55f;
                if (c.IsCrouching) scare *= 0.6f;
                // Speed at or under 1.5 leaves the scare as it is, and 4.5 or more multiplies it
                // by 1.9. A stranger running at 3 scores 1.45, or 0.87 crouched.
                scare *= 1f + Mathf.Clamp01((velocity.magnitude - 1.5f) / 3f) * 0.9f;

                _threats.Add(new Threat { at = at, velocity = velocity, scare = scare, known = !player });
            }

            // Horses, the list of them refreshed every four seconds.
            if (Time.time - _horsesAt > 4f)
            {
                _horsesAt = Time.time;
                Horses.Clear();
                Horses.AddRange(Horse.All);
            }
            foreach (var horse in Horses)
            {
                if (horse == null || horse.IsDead) continue;
                var at = Fowl.Ground(horse.transform.position);
                if ((at - spot).sqrMagnitude > around * around) continue;
                var velocity = Moved(horse, at, dt);
                // Horses range from 0.7 standing to 2.0 at speed 5.5 or more. They are never
                // known, so the breed's used never softens them.
                float scare = 0.7f + Mathf.Clamp01((velocity.magnitude - 1.5f) / 4f) * 1.3f;
                _threats.Add(new Threat { at = at, velocity = velocity, scare = scare });
            }
        }

        private static readonly List<Horse> Horses = new List<Horse>();
        private static float _horsesAt = -99f;

        // How fast something moved since it was last seen.
        private Vector2 Moved(UnityEngine.Object who, Vector2 at, float dt)
        {
            // The first sighting gives zero velocity. Speed is measured over the nominal scan
            // period, not the real time since the last look.
            var velocity = _lastSeen.TryGetValue(who, out var last) ? (at - last) / dt : Vector2.zero;
            _lastSeen[who] = at;
            return velocity;
        }

        // The threat that looks worst to a bird - `over` how far its scare beats its distance. One the
        // flock knows counts by how used the breed is to people.
        public bool Worst(Fowl bird, out Threat worst, out float over)
        {
            worst = default;
            over = float.MinValue;
            var breed = bird.breed;

            foreach (var t in _threats)
            {
                float d = Vector2.Distance(t.at, bird.At);
                // Under 0.1 units a second counts as not moving. Otherwise, moving straight at the
                // bird adds up to half as much again.
                float heading = t.velocity.sqrMagnitude > 0.01f
                    ? Mathf.Max(0f, Vector2.Dot(t.velocity.normalized, (bird.At - t.at).normalized)) : 0f;

                // The breed's fear times the scare, more if it is heading at the bird, less the distance.
                float seen = breed.fear * t.scare * (t.known ? breed.used / 0.55f : 1f)
                    * (1f + 0.5f * heading) - d;
                if (seen > over) { over = seen; worst = t; }
            }
            // False only when the last scan found nothing.
            return over > float.MinValue;
        }

        // Tells the birds about a threat - all of them but the one who first saw it, who startles on
        // his own. The farther from that one, the later they hear; a bird quite near the threat panics.
        public void Alarm(Vector2 from, Fowl first)
        {
            // Also holds off any new trip for 8 seconds.
            RegroupUntil = Time.time + 8f;
            tripping = false; // there is no trip in a fright
            foreach (var m in members)
            {
                if (m == null || m == first) continue;
                float far = Vector2.Distance(m.At, from);
                // About 0.1 s of delay per unit from the first bird, plus up to 0.2 s. A bird 10
                // away hears after 1.0–1.2 s. With no first bird, the delay is measured from the
                // threat itself.
                float late = Vector2.Distance(m.At, first != null ? first.At : from) * 0.1f + UnityEngine.Random.value * 0.2f;
                // Panics only within 2.2 times its breed's fear of the threat.
                m.Startle(from, late, far < m.breed.fear * 2.2f);
            }
        }

        // A call, heard by the other members close to where it was made.
        public void Call(Fowl caller, Vector2 at)
        {
            foreach (var bird in members)
                if (bird != null && bird != caller && Vector2.Distance(bird.At, at) < 2.6f) bird.Hear(at);
        }

        // Birds of the caller's kind within earshot call back a little later.
        public static void Answer(Fowl caller, string clip)
        {
            // Goes across every live bird of the same kind, other flocks included. Hens answer
            // hens, not cocks. Answers come 1.5–5.5 s later.
            foreach (var bird in Fowl.Live)
                if (bird != caller && bird.breed.kind == caller.breed.kind
                    && Vector2.Distance(bird.At, caller.At) < 30f)
                    bird.AnswerLater(clip, 1.5f + UnityEngine.Random.value * 4f);
        }

        // The little group's middle - cocks counting for more - for the pack to draw in to.
        public Vector2 Middle(Fowl except = null)
        {
            var total = Vector2.zero;
            float weight = 0f;
            foreach (var bird in members)
            {
                if (bird == null || bird == except) continue;
                float w = bird.breed.male ? 1.5f : 1f;
                total += bird.At * w;
                weight += w;
            }
            // An empty flock falls back to home.
            return weight > 0f ? total / weight : Home;
        }

        // Where a bird sets to feeding: now and then about another member, else a little way from
        // itself; kept inside the roam unless it is in the water on a trip there.
        public Vector2 FeedSpot(Fowl bird)
        {
            Vector2 spot;
            if (members.Count > 1 && UnityEngine.Random.value < 0.25f)
            {
                // May pick the bird itself, which then feeds 1.5–3 spaces from where it stands.
                var other = members[UnityEngine.Random.Range(0, members.Count)];
                var away = UnityEngine.Random.insideUnitCircle.normalized * bird.breed.space * UnityEngine.Random.Range(1.5f, 3f);
                spot = (other != null ? other.At : bird.At) + away;
            }
            else
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                spot = bird.At + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(0.4f, 1.8f);
            }

            // Returns before the roam clamp, so a bird at the water on such a trip can feed
            // outside the roam.
            if (tripToWater && bird.InWater) return spot; // keeping the pond is what the trip is
            var home = Home;
            // Pulls the spot back along the same bearing to a random distance within the roam, not
            // onto the rim.
            if ((spot - home).magnitude > roam) spot = home + (spot - home).normalized * roam * UnityEngine.Random.value;
            return spot;
        }

        // A bird's spot by the nest: about the roost, or for swimmers with water near, a quarter of the
        // way from the roost towards it.
        public Vector2 Nest(Fowl bird) => (bird.breed.swims && _hasWater
            ? Vector2.Lerp(Roost, _water, 0.25f)
            : Roost) + UnityEngine.Random.insideUnitCircle * 0.45f;

        // Whether another egg may be laid - not when enough of theirs, or enough eggs near the home or
        // the roost, already lie about.
        public bool RoomForEgg
        {
            get
            {
                // The flock's own tracked eggs count first.
                if (_eggs.Count >= MostEggs) return false;
                var home = Home;
                var roostSpot = Roost;
                int near = 0;
                foreach (var egg in Player.ItemPickup.All)
                {
                    if (egg == null || egg.IsEquipped || egg.ItemData == null) continue;
                    // Any loose item whose name ends in "Egg" counts, whoever laid it, if it lies
                    // within 15 of home or the roost.
                    if (!egg.ItemData.name.EndsWith("Egg", StringComparison.Ordinal)) continue;
                    var at = (Vector2)egg.transform.position;
                    if ((at - home).sqrMagnitude >= EggsWithin * EggsWithin
                        && (at - roostSpot).sqrMagnitude >= EggsWithin * EggsWithin) continue;
                    if (++near >= MostEggs) return false;
                }
                return true;
            }
        }

        public void Laid(Player.ItemPickup egg) { if (egg != null) _eggs.Add(egg); }

        // From a little before night until a little after dawn.
        public static bool Roosting
        {
            get
            {
                var clock = World.WorldClock.Instance;
                if (clock == null) return false;
                float h = clock.Hours;
                // Works only for a night that spans midnight, with nightStart after dawnStart.
                // With 20 and 5, birds roost from 19.4 to 5.4.
                return h >= clock.nightStart - 0.6f || h < clock.dawnStart + 0.4f;
            }
        }

        // The flock trips: now and then one takes off for somewhere - ducks and geese only, often down
        // to the water, else about home - the rest following in a loose line, until it gets there.
        private float _tripIn = 20f;
        private readonly List<Fowl> _line = new List<Fowl>();

        private void Trips(float dt)
        {
            if (birds == Birds.Chickens || members.Count == 0) return;

            if (tripping)
            {
                if (leader == null || Vector2.Distance(leader.At, tripTo) < 0.35f
                    || (Time.time > RegroupUntil + 40f && leader.Stuck)) tripping = false;
                return;
            }
            // The countdown runs only outside roosting and regrouping. The first trip comes after
            // 20 s of such time, later ones every 40–120 s.
            if (Roosting || Time.time < RegroupUntil) return;
            if ((_tripIn -= dt) > 0f) return;
            _tripIn = 40f + UnityEngine.Random.value * 80f;

            // A male leads if there is one, the highest ranked; the rest follow by how near they are to it.
            Fowl lead = null;
            // Any male beats any female. Within a sex the higher rank wins, and on a tie the
            // earlier member keeps the lead.
            foreach (var m in members)
                if (m != null && (lead == null || (m.breed.male && !lead.breed.male)
                        || (m.rank > lead.rank && m.breed.male == lead.breed.male)))
                    lead = m;
            if (lead == null) return;

            bool wet = lead.InWater;
            // Ducks head for water 70% of the time, geese 40%, and never when the leader is
            // already in it. A leader in water heads back within 0.4 of the roam.
            bool waterwards = _hasWater && !wet && UnityEngine.Random.value < (birds == Birds.Ducks ? 0.7f : 0.4f);
            var to = waterwards
                ? _water + UnityEngine.Random.insideUnitCircle * 0.6f
                : (wet ? Home + UnityEngine.Random.insideUnitCircle * roam * 0.4f
                       : Home + UnityEngine.Random.insideUnitCircle * roam * 0.8f);

            leader = lead;
            tripTo = to;
            tripping = true;
            tripToWater = waterwards;
            _line.Clear();
            foreach (var m in members)
                if (m != null && m != lead) _line.Add(m);
            // The order is fixed at the trip's start. Birds made after this are not in the line
            // and get no one to follow.
            _line.Sort((a, b) => Vector2.Distance(a.At, lead.At).CompareTo(Vector2.Distance(b.At, lead.At)));
        }

        // Who a bird on the line follows - the one before it in the line, or the leader for the first.
        // Null for the leader itself, or when not tripping.
        public Fowl Ahead(Fowl bird)
        {
            if (!tripping || bird == leader) return null;
            int i = _line.IndexOf(bird);
            return i < 0 ? null : (i == 0 ? leader : _line[i - 1]);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.95f, 0.85f, 0.4f, 0.8f);
            var at = transform.position;
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI * 2f / 48, b = (i + 1) * Mathf.PI * 2f / 48;
                Gizmos.DrawLine(at + new Vector3(Mathf.Cos(a), Mathf.Sin(a) * 0.4f) * roam,
                    at + new Vector3(Mathf.Cos(b), Mathf.Sin(b) * 0.4f) * roam);
            }
            if (roost != null)
            {
                Gizmos.DrawLine(at, roost.position);
                Gizmos.DrawWireSphere(roost.position, 0.2f);
            }
        }
    }
}
