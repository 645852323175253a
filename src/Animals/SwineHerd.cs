using System.Collections;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Animals {
    /// A herd of pigs - the village's pigs or wild boar of the woods - with its sows, boars and young. They roam about a spot,
    /// sleep at a sty, wallow in shallow water if there is some near, and take fright at people and horses.
    ///
    /// In the village the experienced sow leads and goes into the sty first. Wild ones run off together when alarmed.
    public class SwineHerd : MonoBehaviour, Player.ISimLodBody {
        /// <summary>
        /// Filled a few per frame by Making, so it is short for the first frames; destroyed pigs
        /// are dropped from it each Update.
        /// </summary>
        [System.NonSerialized] public readonly List<Swine> members = new();
        [Range(0, 12)]
        public int sows = 3;
        [Range(0, 3)]
        public int boars = 1;
        [Range(0, 8), Tooltip("Young at each sow's heels, at most.")]
        public int young = 3;
        [Tooltip("Wild boar of the woods rather than the village's pigs.")]
        public bool wild;
        [Tooltip("Looks to pick from for the village's pigs (Black, Grey, Red, White). Empty: a mix.")]
        public string[] looks = new string[0];
        [Range(2f, 40f), Tooltip("How far about the spot they go, world units.")]
        public float roam = 8f;
        [Tooltip("The sty they sleep in - or for wild ones, their beds in the thicket. Empty: this spot.")]
        public Transform sty;
        [Tooltip("Where they wallow. Empty: the nearest shallow water's edge found within reach, if any.")]
        public Transform wallow;
        public int seed;

        /// <summary>
        /// The weights sum to 10: Black and Red 3 in 10 each, Grey and White 2 in 10.
        /// </summary>
        private static readonly (string look, int w)[] Mix = { ("Black", 3), ("Grey", 2), ("Red", 3), ("White", 2) };
        private float _scanIn;
        private readonly List<Threat> _threats = new();
        private readonly Dictionary<Object, Vector2> _lastSeen = new();
        private Vector2 _wallow;
        private bool _hasWallow;
        [System.NonSerialized] public Vector2 fleeWay;
        [System.NonSerialized] public float fleeUntil;

        public SimLod Lod { get; set; }
        public bool LodEngaged => _threats.Count > 0 || Time.time < fleeUntil;
        public float LodReach => roam;

        public Vector2 Home => Fowl.Ground(transform.position);
        public Vector2 Sty => Fowl.Ground(sty != null ? sty.position : transform.position);
        public bool HasWallow => _hasWallow;
        public Vector2 Wallow => _wallow;

        private const int MadePerFrame = 4;
        private IEnumerator _making;

        private void Start() {
            // A seed of 0 takes one from the spot instead: at (10, 2), 1930 + 1622 gives 3552, so
            // the same spot rolls the same herd each load.
            System.Random roll = new(seed != 0 ? seed : Mathf.RoundToInt(transform.position.x * 193f + transform.position.y * 811f));
            FindWallow();
            // Stepped by hand in Update rather than by StartCoroutine; set back to null once it
            // has run out.
            _making = Making(roll);
        }

        /// Made a few per frame, so a load with many herds does not stall on them.
        private IEnumerator Making(System.Random roll) {
            SwineKind sow = wild ? SwineKind.WildSow : SwineKind.Sow;
            SwineKind boar = wild ? SwineKind.WildBoar : SwineKind.Boar;
            SwineKind piglet = wild ? SwineKind.Squeaker : SwineKind.Piglet;
            int made = 0;
            for (int i = 0; i < boars; i++) {
                members.Add(Swine.Make(this, boar, Look(roll, boar), Spot(roll), roll.Next(), null));
                // A frame's wait after every fourth pig: one boar and three sows with three young
                // each make 13 pigs over four frames.
                if (++made % MadePerFrame == 0) { yield return null; }
            }
            for (int i = 0; i < sows; i++) {
                string look = Look(roll, sow);
                Vector3 nest = Spot(roll);
                Swine mother = Swine.Make(this, sow, look, nest, roll.Next(), null);
                // Lead takes the highest rank, so the first sow made leads; with at most 12 sows
                // the ranks run 100 down to 89.
                mother.rank = 100 - i;     // the experienced sow: leads and goes in first
                members.Add(mother);
                // The upper bound is exclusive: young 3 gives litters of 1 to 3, young 1 gives 0
                // or 1.
                int litter = young > 0 ? roll.Next(young / 2, young + 1) : 0;
                if (++made % MadePerFrame == 0) { yield return null; }
                for (int j = 0; j < litter; j++) {
                    // A village piglet takes its mother's look 7 times in 10; wild young are
                    // always Striped.
                    string pl = wild ? Look(roll, piglet) : (roll.NextDouble() < 0.7 ? look : Look(roll, piglet));
                    Vector3 at = nest + (Vector3)(Random.insideUnitCircle * 0.4f);
                    members.Add(Swine.Make(this, piglet, pl, at, roll.Next(), mother));
                    if (++made % MadePerFrame == 0) { yield return null; }
                }
            }
        }

        private Vector3 Spot(System.Random roll) {
            float ang = (float)roll.NextDouble() * Mathf.PI * 2f;
            // The square root spreads them evenly over the disc rather than bunching them at the
            // centre; roam 8 keeps them within 3.2 of home.
            float r = Mathf.Sqrt((float)roll.NextDouble()) * roam * 0.4f;
            return Fowl.Screen(Home + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r);
        }

        private string Look(System.Random roll, SwineKind kind) {
            if (kind == SwineKind.Squeaker) { return "Striped"; }
            if (kind == SwineKind.WildSow || kind == SwineKind.WildBoar) { return "Wild"; }
            if (looks != null && looks.Length > 0) { return looks[roll.Next(looks.Length)]; }
            int total = 0;
            foreach ((string _, int w) in Mix) { total += w; }
            int pick = roll.Next(total);
            foreach ((string name, int w) in Mix) {
                if (pick < w) { return name; }
                pick -= w;
            }
            return Mix[0].look;
        }

        /// The place to wallow: the one set, or else the nearest shallow water within reach, found once.
        private void FindWallow() {
            if (wallow != null) {
                _wallow = Fowl.Ground(wallow.position);
                _hasWallow = true;
                return;
            }
            if (Environment.WaterArea.All.Count == 0) { return; }
            Vector2 o = transform.position;
            float reach = roam * 1.5f + 1f;
            // The box is 0.4 as tall as wide, like the flattened ring the search walks: roam 8
            // gives a box 26 wide and 11.6 tall.
            float flat = roam * 1.5f * 0.4f + 1f;
            try {
                Rect world = new(o.x - reach, o.y - flat, reach * 2f, flat * 2f);
                // No water in the box: nothing to search.
                if (!Environment.WaterArea.Within(world)) { return; }
                // Rings every half unit outward, so the first hit is near the nearest; each ring
                // has 6 points per unit of radius, at least 8: radius 4 has 24.
                for (float r = 0.5f; r <= roam * 1.5f; r += 0.5f) {
                    int steps = Mathf.Max(8, Mathf.RoundToInt(r * 6f));
                    for (int i = 0; i < steps; i++) {
                        float ang = i * Mathf.PI * 2f / steps;
                        Vector2 at = o + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.4f) * r;
                        float depth = Environment.WaterArea.DepthAt(at);
                        // Only shallow water counts: depth above 0.01 and below 0.15.
                        if (depth <= 0.01f || depth >= 0.15f) { continue; }
                        _wallow = Fowl.Ground(at);
                        _hasWallow = true;
                        return;
                    }
                }
            } finally {
                // This is their own query: put the water areas back to what they were.
                Environment.WaterArea.Everywhere();
            }
        }

        private void Update() {
            // Runs before the dormancy check, so a dormant herd still gets all its pigs made.
            if (_making != null && !_making.MoveNext()) { _making = null; }
            members.RemoveAll(m => m == null);
            if (Lod != null && Lod.Dormant) { return; }
            // Four scans a second; the 0.25 passed on is what Moved divides by, giving speeds per
            // second.
            if ((_scanIn -= Time.deltaTime) <= 0f) { _scanIn = 0.25f; Scan(0.25f); }
        }

        private void Scan(float dt) {
            _threats.Clear();
            Vector2 home = Home;
            // Village pigs watch 6 beyond their roam, wild ones 16: with roam 8 that is 14 and 24.
            float reach = roam + (wild ? 16f : 6f);
            // People first, then horses.
            foreach (Character pc in Character.All) {
                if (pc == null || !pc.IsAlive) { continue; }
                Vector2 at = Fowl.Ground(pc.transform.position);
                Vector2 off = at - home;
                if (off.sqrMagnitude > reach * reach) { continue; }
                // A stranger counts in full, and so does anyone to a wild boar; a known keeper counts for less.
                Vector2 v = Moved(pc, at, dt);
                // Only a player can be a stranger; any other character counts as a known keeper to
                // village pigs.
                bool stranger = pc is PlayerMovement && !AnimalKeepers.Known(this, pc);
                float scare = stranger || wild ? 1f : 0.4f;           // a known keeper counts for much less than a stranger
                scare *= pc.IsCrouching ? 0.55f : 1f;                  // a crouching person frightens them less
                // Running is what's scary: the faster it comes, the more it counts.
                scare *= 1f + Mathf.Clamp01((v.magnitude - 1.5f) / 3f) * 0.8f;
                _threats.Add(new Threat { at = at, velocity = v, scare = scare, known = !stranger && !wild, who = pc });
            }
            // Horse.All is copied at most every 4 seconds into one list that every herd shares.
            if (Time.time - _horsesAt > 4f) { _horsesAt = Time.time; Horses.Clear(); Horses.AddRange(Horse.All); }
            foreach (Horse h in Horses) {
                if (h == null || h.IsDead) { continue; }
                Vector2 at = Fowl.Ground(h.transform.position);
                Vector2 off = at - home;
                if (off.sqrMagnitude > reach * reach) { continue; }
                Vector2 v = Moved(h, at, dt);
                // A horse counts for 0.8 even at a walk, more as it speeds up.
                _threats.Add(new Threat { at = at, velocity = v,
                    scare = 0.8f + Mathf.Clamp01((v.magnitude - 1.5f) / 4f) });
            }
        }

        private Vector2 Moved(Object who, Vector2 at, float dt) {
            Vector2 prev = _lastSeen.TryGetValue(who, out Vector2 p) ? p : Vector2.zero;
            // On a first sighting there is no earlier point, so the speed is zero rather than a
            // jump from the origin.
            Vector2 v = _lastSeen.ContainsKey(who) ? (at - prev) / dt : Vector2.zero;
            _lastSeen[who] = at;
            return v;
        }

        /// The worst thing anywhere near, and how much it should frighten them: proximity, speed, and whether it is coming at them
        /// head on. False if there is nothing near.
        public bool Worst(Swine pig, out Threat worst, out float over) {
            worst = default;
            over = float.MinValue;
            foreach (Threat t in _threats) {
                float dist = Vector2.Distance(t.at, pig.At);
                // How squarely the threat is heading at the pig, 0 when it heads away or is near
                // still (speed under 0.1).
                float toward = t.velocity.sqrMagnitude > 0.01f ? Mathf.Max(0f, Vector2.Dot(t.velocity.normalized, (pig.At - t.at).normalized)) : 0f;
                float feels = pig.breed.fear * t.scare * (t.known ? 0.4f : 1f) * (1f + 0.4f * toward);
                // Positive means within fright range: a Sow feels a stranger running straight at
                // her at 1.3 × 1.4 = 1.82, so within 1.82 units; a WildSow at 9.8.
                float o = feels - dist;
                if (o > over) { over = o; worst = t; }
            }
            // Stays at MinValue only when there are no threats at all.
            return over > float.MinValue;
        }

        /// The alarm travels: the ones nearer the first to hear it take fright first.
        public void Alarm(Vector2 from, Swine first) {
            // Wild pigs run off together: away from the threat, bent toward their beds if those lie that way.
            if (wild) {
                Swine lead = Lead();
                Vector2 wayFrom = lead != null ? lead.At : first != null ? first.At : Home;
                Vector2 way = wayFrom - from;
                Vector2 go = way.sqrMagnitude > 0.0001f ? way.normalized : Random.insideUnitCircle.normalized;
                Vector2 toward = (Sty - wayFrom).normalized;
                // Bent toward the beds unless they lie clearly behind; the beds weigh 0.6 against
                // the way away.
                if (Vector2.Dot(toward, go) > -0.1f) { go = (go + toward * 0.6f).normalized; }
                fleeWay = go;
                // For six seconds, during which LodEngaged stays true.
                fleeUntil = Time.time + 6f;
            }
            foreach (Swine pig in members) {
                if (pig == null || pig == first) { continue; }
                float near = Vector2.Distance(pig.At, from);
                // Wild pigs all take fright; village pigs only within twice their fear of the
                // source.
                if (!wild && near >= pig.breed.fear * 2f) { continue; }
                // The wait grows 0.06 s per unit from the first pig plus up to 0.15 at random: ten
                // units off waits 0.6 to 0.75 s.
                pig.Startle(from, Vector2.Distance(pig.At, first != null ? first.At : from) * 0.06f + Random.value * 0.15f);
            }
        }

        /// The lead pig: the oldest sow. The herd follows one nose.
        public Swine Lead() {
            Swine lead = null;
            foreach (Swine pig in members) {
                // Only sows lead; with none alive this is null and Alarm falls back to the first
                // pig or home.
                if (pig == null || pig.Dead || (pig.breed.kind != SwineKind.Sow && pig.breed.kind != SwineKind.WildSow)) { continue; }
                if (lead == null || pig.rank > lead.rank) { lead = pig; }
            }
            return lead;
        }

        /// The middle of the herd, to walk together. The lead is not the middle: the old sow goes first into the sty, and a "come
        /// out" that walked every pig toward her would put two packs nose to nose at the gate.
        public Vector2 Middle(Swine except) {
            Vector2 at = Vector2.zero;
            int n = 0;
            foreach (Swine pig in members) {
                // Young left out so a litter does not drag the middle; with no grown pig left,
                // home.
                if (pig == null || pig == except || pig.Dead || pig.breed.young) { continue; }
                at += pig.At;
                n++;
            }
            return n > 0 ? at / (float)n : Home;
        }

        /// Out of the sty / awake, at this hour? Village pigs: the day, with `midday` set through the hot centre of it. Wild boar:
        /// from before dusk through the night to just after daybreak.
        public bool UpAndAbout(out bool midday) {
            midday = false;
            World.WorldClock clock = World.WorldClock.Instance;
            // No clock: always up, never midday.
            if (clock == null) { return true; }
            float h = clock.Hours;
            // The wild window wraps past midnight, hence "or".
            if (wild) { return h >= clock.duskStart - 0.5f || h < clock.dayStart + 0.5f; }
            midday = h >= 12f && h < 14f;
            return h >= clock.dawnStart + 0.8f && h < clock.nightStart;
        }

        private void OnDrawGizmos() {
            Gizmos.color = wild ? new Color(0.5f, 0.35f, 0.2f, 0.8f) : new Color(0.9f, 0.6f, 0.5f, 0.8f);
            Vector3 o = transform.position;
            const int n = 48;
            for (int i = 0; i < n; i++) {
                float a = i * Mathf.PI * 2f / n, b = (i + 1) * Mathf.PI * 2f / n;
                // The same flattened ring, 0.4 as tall as wide, as FindWallow searches.
                Gizmos.DrawLine(o + new Vector3(Mathf.Cos(a), Mathf.Sin(a) * 0.4f) * roam, o + new Vector3(Mathf.Cos(b), Mathf.Sin(b) * 0.4f) * roam);
            }
            if (sty != null) { Gizmos.DrawLine(o, sty.position); Gizmos.DrawWireCube(sty.position, new Vector3(0.6f, 0.3f, 0f)); }
            if (wallow != null) { Gizmos.DrawWireSphere(wallow.position, 0.3f); }
        }

        public struct Threat {
            public Vector2 at, velocity;
            public float scare;
            public bool known;
            public Character who;
        }

        private static readonly List<Horse> Horses = new();
        private static float _horsesAt = -99f;
    }
}
