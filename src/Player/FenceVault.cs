using Environment;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Vault a low fence at a run: sprinting square at it, the body is carried
    /// up and over and lands on the far side, still running. Palisades and
    /// fences taller than <see cref="highest"/> are not vaulted. It costs a
    /// share of a roll's stamina, so it will not go when the body is spent.
    /// While it is going, the body's colliders pass through the fence's own;
    /// they collide again once it lands.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FenceVault : MonoBehaviour
    {
        [Tooltip("The tallest fence gone over: its posts, in pixels. Taller is not vaulted.")]
        public int highest = 34;
        [Tooltip("How far out from the body it goes up at a sprint, world units - nearer going slower.")]
        public float takeOff = 0.45f;
        [Tooltip("Seconds from leaving the ground to landing.")]
        [Min(0.1f)] public float duration = 0.42f;
        [Tooltip("How square it has to come at the fence: 1 only straight at it, 0 even along it.")]
        [Range(0f, 1f)] public float square = 0.45f;
        [Tooltip("What it costs in breath, as a share of a roll.")]
        [Range(0f, 1f)] public float cost = 0.35f;
        [Tooltip("The speed it lands running at, at least, world units a second.")]
        public float landPace = 3.5f;

        const float Pixel = 0.03125f;

        public bool Going { get; private set; }
        public Vector2 Way { get; private set; } = Vector2.right;
        /// <summary>How far along it is, 0 at take-off, 1 down the far side.</summary>
        public float Progress =>
            Going ? Mathf.Clamp01((Time.time - _start) / duration) : 0f;

        Character _who;
        ProceduralLegs _legs;
        ProceduralHands _hands;
        int _fenceMask = -1;
        Vector2 _from;
        Vector2 _to;
        Vector2 _rail;
        float _start;
        float _peak;
        float _keep;
        float _next;
        bool _copy;
        bool _told;
        readonly System.Collections.Generic.List<Collider2D> _passed = new System.Collections.Generic.List<Collider2D>();
        readonly System.Collections.Generic.List<Collider2D> _mine = new System.Collections.Generic.List<Collider2D>();
        /// <summary>
        /// Shared by every instance. Results past 12 hits or 24 overlaps are dropped.
        /// </summary>
        static readonly RaycastHit2D[] Hits = new RaycastHit2D[12];
        static readonly Collider2D[] Near = new Collider2D[24];

        void Awake() => _who = GetComponent<Character>();
        /// <summary>
        /// Landing here restores the ignored collisions if the component is switched off mid-vault.
        /// </summary>
        void OnDisable() { if (Going) Land(running: false); }

        void FixedUpdate()
        {
            if (_who == null || _who.rb == null) return;
            if (Going) { if (_copy) Follow(); else Carry(); return; }
            if (Time.time >= _next && Ready()) Look();
        }

        void Update()
        {
            if (!Going || _who == null) return;
            float at = Progress;
            // Zero at both ends and peak at mid-vault. The 0.75 power flattens the top. Max keeps
            // Pow off a negative base, which would give NaN.
            _who.hop = _peak * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * at)), 0.75f);
            if (at < 0.6f)
            {
                _hands ??= _who.GetComponentInChildren<ProceduralHands>(true);
                if (_hands != null) _hands.Hold(_rail + Vector2.up * _who.standingHeight);
            }
        }

        bool Ready()
        {
            var body = _who;
            // Input must be over half strength.
            return Own() && body.IsSprinting && body.IsAlive
                && body.MoveInput.sqrMagnitude > 0.25f
                && !body.Mounted && (body.Riding == null || !body.Riding.Busy)
                && !body.IsRolling && !body.IsStaggered && !body.IsKnockedBack
                && !body.IsCrouching && !body.SwingHoldsRoll && body.standingHeight < 0.05f
                && Levels.On(body) == null && Levels.StepsOf(body) == null
                && (body.Carrying == null || body.Carrying.Load == null)
                && (body.Stamina == null || (!body.Stamina.HoldsBack && body.Stamina.CanAct));
        }

        bool Own() => _who.Driver == null && (!(_who is PlayerMovement) || PlayerMovement.Mine(_who));

        /// <summary>The way it means to be going: what it is running at, then,
        /// for an NPC, what it means to be running at.</summary>
        void Look()
        {
            var rb = _who.rb;
            Vector2 velocity = rb.linearVelocity;
            float speed = velocity.magnitude;
            // A near-still body counts as going along its input. Otherwise velocity must lie
            // within about 45 degrees of the input.
            bool along = speed <= 0.5f || Vector2.Dot(velocity / speed, _who.MoveInput.normalized) >= 0.7f;
            if (along && Try(_who.MoveInput.normalized, speed, float.MaxValue)) return;
            if (_who is NpcBrain brain && brain.Target != null && brain.Target.IsAlive && speed > 1.5f)
            {
                var aim = (Vector2)brain.Target.transform.position - rb.position;
                float far = aim.magnitude;
                // For an NPC the fence must lie nearer than the target, which must be 0.3 to 10
                // units away.
                if (far > 0.3f && far < 10f) Try(aim / far, speed, far);
            }
        }

        bool Try(Vector2 way, float speed, float before)
        {
            Vector2 at = _who.rb.position;
            // The full takeOff is added only at 6.5 units a second or more. At 3.25 it adds half.
            float reach = _who.Radius + 0.05f + takeOff * Mathf.Clamp01(speed / 6.5f);
            if (way.sqrMagnitude < 0.5f || !Ahead(at, way, reach, out var hit, out var fence) || hit.distance >= before) return false;
            // Into the fence, from the side it is on.
            var normal = -hit.normal;
            float square = Vector2.Dot(way, normal);
            if (square < this.square) return false;
            // How far out along that normal the fence is.
            float at0 = Mathf.Max(0f, Vector2.Dot(hit.point - at, normal));
            // Far enough past that it clears the posts, and no further than the cap.
            float end = Mathf.Min((at0 + 0.1f + _who.Radius + 0.12f) / square, 1.8f);
            var to = at + way * end;
            if (Blocked(at, way, end, to, fence)) return false;
            // The crossing point sits where the run meets the fence, nudged 0.05 into it.
            Begin(at, to, way, at + way * (at0 / square) + normal * 0.05f, fence, speed);
            return true;
        }

        bool Ahead(Vector2 at, Vector2 way, float reach, out RaycastHit2D best, out Fence fence)
        {
            best = default;
            fence = null;
            // -1 means not looked up yet. 0 means the layer is missing, so nothing is ever
            // vaulted.
            if (_fenceMask < 0) _fenceMask = LayerMask.GetMask("ArrowPassable");
            if (_fenceMask == 0) return false;
            int count = Physics2D.CircleCastNonAlloc(at, 0.06f, way, Hits, reach, _fenceMask);
            for (int i = 0; i < count; i++)
            {
                if (!Low(Hits[i].collider, out var f)) continue;
                // Keeps the nearest low fence. Other hits are skipped, not treated as blocking.
                if (fence == null || Hits[i].distance < best.distance) { best = Hits[i]; fence = f; }
            }
            return fence != null;
        }

        bool Low(Collider2D hit, out Fence fence)
        {
            fence = null;
            // Only solid edge colliders count as fences. Fences on dynamic bodies are never
            // vaulted.
            if (hit == null || hit.isTrigger || hit is not EdgeCollider2D) return false;
            if (hit.attachedRigidbody != null && hit.attachedRigidbody.bodyType == RigidbodyType2D.Dynamic) return false;
            fence = hit.GetComponentInParent<Fence>();
            if (fence == null || fence.style == Fence.Style.Palisade || fence.height.y > highest) return false;
            return true;
        }

        bool Blocked(Vector2 at, Vector2 way, float along, Vector2 to, Fence fence)
        {
            int mask = Physics2D.GetLayerCollisionMask(gameObject.layer);
            float radius = _who.Radius * 0.85f;
            // The path is swept at 85% radius, then the landing spot is checked. The vaulted fence
            // and the body itself never block.
            int count = Physics2D.CircleCastNonAlloc(at, radius, way, Hits, along, mask);
            for (int i = 0; i < count; i++) if (Stops(Hits[i].collider, fence)) return true;
            count = Physics2D.OverlapCircleNonAlloc(to, radius, Near, mask);
            for (int i = 0; i < count; i++) if (Stops(Near[i], fence)) return true;
            return false;
        }

        bool Stops(Collider2D hit, Fence fence) =>
            hit != null && !hit.isTrigger && hit.attachedRigidbody != _who.rb
            && hit.GetComponentInParent<Fence>() != fence;

        void Begin(Vector2 at, Vector2 to, Vector2 way, Vector2 cross, Fence fence, float speed)
        {
            Going = true;
            _copy = false;
            Way = way;
            _from = at;
            _to = to;
            _start = Time.time;
            // Never lands slower than landPace.
            _keep = Mathf.Max(speed, landPace);
            Over(cross, fence);
            // From the midpoint, half the run plus the radius reaches both ends.
            Pass(fence, (at + to) * 0.5f, Vector2.Distance(at, to) * 0.5f + _who.Radius);
            _who.Stamina?.Spend(_who.Stamina.roll * cost);
            TakeOff(at);
        }

        /// <summary>The top rail, above the spot it is being taken at, and how
        /// high it goes through the air as it comes over.</summary>
        void Over(Vector2 cross, Fence fence)
        {
            // Pixel is 1/32 unit. With height.x 29, top is 24 px = 0.75 units and peak 0.6. The
            // floor of 8 px gives top 0.25 and peak 0.2.
            float top = Mathf.Max(8f, fence.height.x - 5f) * Pixel;
            _rail = cross + Vector2.up * top;
            _peak = Mathf.Max(.2f, top * .8f);
        }

        /// <summary>Lets its own colliders pass through the fence's colliders
        /// around the crossing, for the spell of the jump.</summary>
        void Pass(Fence fence, Vector2 round, float reach)
        {
            _who.GetComponents(_mine);
            // Only solid colliders get their collisions ignored. Land restores exactly the pairs
            // made here.
            _mine.RemoveAll(c => c == null || c.isTrigger);
            _passed.Clear();
            int mask = Physics2D.GetLayerCollisionMask(gameObject.layer);
            int count = Physics2D.OverlapCircleNonAlloc(round, reach, Near, mask);
            for (int i = 0; i < count; i++)
            {
                var hit = Near[i];
                if (hit == null || hit.isTrigger || hit.GetComponentInParent<Fence>() != fence) continue;
                _passed.Add(hit);
                foreach (var mine in _mine) Physics2D.IgnoreCollision(mine, hit, true);
            }
        }

        /// <summary>A vault reported for a body it does not drive itself, copied
        /// here.</summary>
        public void Told(bool vaulting, Vector2 way)
        {
            // A false clears the latch. Repeated trues are ignored until one arrives.
            if (!vaulting) { _told = false; return; }
            if (_told || _who == null || _who.rb == null || Own()) return;
            _told = true;
            // Lands any vault already going first. Pass clears _passed, so the old ignored pairs
            // would otherwise never be restored.
            if (Going) Land(running: false);
            var at = _who.rb.position;
            Way = way.sqrMagnitude > 1e-4f ? way.normalized : _who.FacingVector;
            Going = true;
            _copy = true;
            _start = Time.time;
            if (Ahead(at - Way * .3f, Way, _who.Radius + 1.5f, out var hit, out var fence))
            {
                Over(hit.point - hit.normal * .05f, fence);
                Pass(fence, hit.point, _who.Radius + 1.2f);
            }
            else
            {
                // With no fence found, a rail is guessed 0.4 ahead and 0.6 up.
                _rail = at + Way * .4f + Vector2.up * .6f;
                _peak = .5f;
            }
            TakeOff(at);
        }

        void Follow()
        {
            float held = Time.time - _start;
            // A copied vault ends at four durations at most. After one duration it also ends once
            // no longer told and no longer touching the passed colliders.
            if (!_who.IsAlive || _who.Mounted || held >= duration * 4f
                || (held >= duration && !_told && !AmongPassed()))
                Land(running: false, touchdown: true);
        }

        /// <summary>Whether its body is still among what it came through - only
        /// asked once it has got at least that far - the guess when the doer
        /// never says the word it is over.</summary>
        bool AmongPassed()
        {
            foreach (var rail in _passed)
            {
                if (rail == null) continue;
                foreach (var ours in _mine)
                    if (ours != null && Physics2D.Distance(ours, rail).distance < 0.02f) return true;
            }
            return false;
        }

        void TakeOff(Vector2 at)
        {
            _legs ??= _who.GetComponentInChildren<ProceduralLegs>(true);
            if (_legs != null && _legs.Shows && MoveSounds.Ready)
            {
                _legs.Sounds.Shift(at, 0.9f);
                _legs.Sounds.Gear(at, MoveSounds.Pace.Run, 0.6f);
            }
        }

        void Carry()
        {
            if (!_who.IsAlive || _who.Mounted || _who.IsStaggered) { Land(running: false); return; }
            float step = Time.fixedDeltaTime;
            // Aims at where the body should be at the end of this physics step; the velocity below
            // covers that gap in exactly one step.
            float held = Mathf.Clamp01((Time.time + step - _start) / duration);
            // Blends 35% of a smoothstep into linear time, so it eases only slightly. At held
            // 0.25, smoothstep gives 0.156 and eased is 0.217.
            float eased = Mathf.Lerp(held, held * held * (3f - 2f * held), 0.35f);
            var goal = Vector2.Lerp(_from, _to, eased);
            _who.rb.linearVelocity = (goal - _who.rb.position) / step;
            if (Time.time - _start >= duration) Land(running: true);
        }

        /// <summary>Puts its colliders back, and its momentum too if it is still
        /// running.</summary>
        void Land(bool running, bool touchdown = false)
        {
            Going = false;
            _copy = false;
            if (_who != null)
            {
                _who.hop = 0f;
                if (running && _who.rb != null) _who.rb.linearVelocity = Way * _keep;
            }
            foreach (var rail in _passed)
            {
                if (rail == null) continue;
                foreach (var ours in _mine) if (ours != null) Physics2D.IgnoreCollision(ours, rail, false);
            }
            _passed.Clear();
            // A quarter-second before the next vault can be looked for.
            _next = Time.time + 0.25f;
            // Dust and touchdown come only from a full carry or a copied landing, never from a
            // cut-short one.
            if (!(running || touchdown) || _who == null) return;
            if (_legs != null) _legs.Touchdown(0.65f);
            ImpactEffects.Dust(_who.rb.position, 0.35f);
        }
    }
}
