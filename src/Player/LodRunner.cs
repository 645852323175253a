using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Player
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Decides who is simulated and how deeply, for the whole scene.
    ///
    /// On the process that runs the world, every character gets a step ticker and every NPC, animal
    /// and flock a simulation tier, which is re-checked a slice at a time around the relevance foci.
    /// On every process, each character's presentation detail is checked a slice at a time against
    /// what the camera covers.
    /// </summary>
    public static class LodRunner
    {
        /// <summary>
        /// Everything is refitted every 2 seconds, which catches bodies Woke did not see.
        /// </summary>
        const float SweepEvery = 2f;
        /// <summary>
        /// In far detail, a 50 by 50 square is presented.
        /// </summary>
        const float FarPresented = 25f;   // half the span presented in far detail

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Removed before being added, so a second boot without a domain reload does not
            // subscribe twice.
            Net.Authority.Changed -= RoleChanged;
            Net.Authority.Changed += RoleChanged;
            Character.Woke -= Woke;
            Character.Woke += Woke;
        }

        // The world's own simulation runs on exactly one process, where the relevance pass is on; on
        // a client the relevance pass is off, so the LOD must not strip behaviours its connection
        // streamed in.
        static bool WorldProcess => Core.Relevance.Enabled;

        // Where the player bodies stand, handed to the relevance pass when it is not fed foci of its own.
        static readonly List<Vector2> Foci = new List<Vector2>(32);
        static Runner _runner;

        // A role taken starts the runner; no role takes everything off.
        static void RoleChanged(Net.Role role)
        {
            // Role None removes every LOD and the runner itself.
            if (role == Net.Role.Offline) { TakeOff(); return; }
            if (_runner == null)
            {
                // One runner, hidden and kept across scene loads.
                var go = new GameObject("LOD") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            // A client keeps the presentation LOD only.
            if (!WorldProcess) TakeOffWorld();
            Sweep();
        }

        // A character that wakes during a session is fitted at once.
        static void Woke(Character body)
        {
            // Outside a session nothing is fitted; the sweep on the next role change fits those
            // bodies.
            if (!Net.Authority.Online) return;
            Fit(body);
        }

        // Every character gets a presentation LOD; on the world process also a StepTicker, and an NPC
        // a simulation tier.
        static void Fit(Character body)
        {
            if (body == null) return;
            if (!body.TryGetComponent(out PresentationLod looks)) body.gameObject.AddComponent<PresentationLod>();
            if (!WorldProcess) return;
            if (!body.TryGetComponent(out StepTicker _)) body.gameObject.AddComponent<StepTicker>();
            if (body is NpcBrain npc && npc.Lod == null) SimLod.Adopt(npc);
        }

        // Characters, and on the world process animals and their groups.
        static void Sweep()
        {
            foreach (var body in Character.All) Fit(body);
            if (!WorldProcess) return;   // a client's LOD is presentation only
            foreach (var grazer in Animals.Grazer.Live) Adopt(grazer, grazer ? grazer.flock : null);
            foreach (var pig in Animals.Swine.Live) Adopt(pig, pig ? pig.herd : null);
            foreach (var bird in Animals.Fowl.Live) Adopt(bird, bird ? bird.flock : null);
        }

        static void Adopt(ISimLodBody animal, ISimLodBody group)
        {
            // The Unity bool check catches destroyed objects that the plain null check lets
            // through.
            if (animal is Object go) { if (go && animal.Lod == null) SimLod.Adopt(animal); }
            if (group is Object flock) { if (flock && group.Lod == null) SimLod.Adopt(group); }
        }

        static void TakeOff()
        {
            TakeOffWorld();
            // Walked from the end, so that entries Drop removes from All skip nothing.
            for (int i = PresentationLod.All.Count - 1; i >= 0; i--)
            {
                PresentationLod looks = PresentationLod.All[i];
                if (looks) PresentationLod.Drop(looks.GetComponent<Character>());
            }
            Core.Relevance.Reset();
            if (_runner) Object.Destroy(_runner.gameObject);
            _runner = null;
        }

        static void TakeOffWorld()
        {
            for (int i = SimLod.All.Count - 1; i >= 0; i--) { SimLod b = SimLod.All[i]; if (b) SimLod.Drop(b.Body); }
            foreach (var body in Character.All) if (body && body.TryGetComponent(out StepTicker ticker)) Object.Destroy(ticker);
        }

        // The server console's LOD census: the pinned region and its colliders, each kind's bodies by
        // tier, and the foci that drive it.

        public static string Census()
        {
            var s = new StringBuilder("[LOD]");
            if (Environment.ViewLod.Pinned is Rect pin)
            {
                // Transforms moved this frame are pushed to physics first, so the overlap sees
                // where things are now.
                Physics2D.SyncTransforms();
                Counted.Clear();
                Physics2D.OverlapArea(pin.min, pin.max, ContactFilter2D.noFilter, Counted);
                // Solid colliders only - triggers are not counted.
                int solid = 0;
                foreach (Collider2D c in Counted) if (c && !c.isTrigger) solid++;
                s.Append(string.Format(" pinned {0:0},{1:0}..{2:0},{3:0} colliders {4} (solid {5})",
                    pin.xMin, pin.yMin, pin.xMax, pin.yMax, Counted.Count, solid));
                Counted.Clear();
            }
            else s.Append(" not pinned");
            // Tally each kind's bodies by their tier.
            var byTier = new int[3, 3];
            foreach (SimLod b in SimLod.All)
            {
                if (!b || b.Body == null) continue;
                // Kind 0 is NPCs, 2 is bodies with a LodReach above 0 (flocks), and 1 is the rest.
                // Tier indexes a row of three, printed as A, N and D.
                int kind = b.Body is NpcBrain ? 0 : b.Body.LodReach > 0 ? 2 : 1;
                byTier[kind, (int)b.Tier]++;
            }
            string[] kinds = { "npcs", "animals", "flocks" };
            for (int k = 0; k < 3; k++)
                s.Append(string.Format(" | {0} {1} (A{2} N{3} D{4})",
                    kinds[k], byTier[k, 0] + byTier[k, 1] + byTier[k, 2], byTier[k, 0], byTier[k, 1], byTier[k, 2]));
            s.Append(string.Format(" | foci {0}{1}", Core.Relevance.Foci.Count, Core.Relevance.Fed ? "" : " (player bodies)"));
            return s.ToString();
        }

        static readonly List<Collider2D> Counted = new List<Collider2D>(4096);

        static void StandInFoci()
        {
            // Rebuilt from scratch on every call, skipping destroyed bodies.
            Foci.Clear();
            var bodies = PlayerBodies.All;
            for (int i = 0; i < bodies.Count; i++) if (bodies[i]) Foci.Add(bodies[i].transform.position);
            // The relevance pass falls back to where the player bodies stand.
            Core.Relevance.FallBackFoci(Foci);
        }

        // Nothing survives a leave of the world.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _runner = null;
            Foci.Clear();
        }

        // ----- The runner -----

        sealed class Runner : MonoBehaviour
        {
            int _tierAt, _lookAt;
            float _sweepAt;

            void Update()
            {
                using (Environment.BuildTimes.Time("LOD")) TimedUpdate();
            }

            void TimedUpdate()
            {
                if (!Net.Authority.Online) return;   // only while a session runs
                float dt = Time.deltaTime;
                // _sweepAt starts at 0, so the first frame in a session sweeps.
                if (Time.time >= _sweepAt)
                {
                    _sweepAt = Time.time + SweepEvery;
                    Sweep();
                }
                // The simulation tiers are the world process's alone.
                if (WorldProcess)
                {
                    if (!Core.Relevance.Fed) StandInFoci();
                    var pool = SimLod.All;
                    // A slice of the bodies is re-tiered each frame, so all are seen every half second.
                    for (int n = Core.LodRules.Slice(pool.Count, dt, 0.5f), i = 0; i < n && pool.Count > 0; i++)
                    {
                        _tierAt = (_tierAt + 1) % pool.Count;
                        SimLod body = pool[_tierAt];
                        if (body) body.Retier();
                    }
                }

                // Who is shown, and how - by what the camera covers.
                var looks = PresentationLod.All;
                int look = Core.LodRules.Slice(looks.Count, dt, 0.2f);
                // Nothing is due this frame, so the camera is not read.
                if (look == 0) return;
                var camera = Camera.main;
                bool eyed = camera != null;
                Rect view = default;
                if (eyed)
                {
                    // The view is the area the camera covers.
                    float halfTall = camera.orthographic ? camera.orthographicSize : 20f;
                    // An orthographic size of 10 at aspect 16/9 gives a span of 35.6 by 20,
                    // centred on the camera.
                    Vector2 span = new Vector2(halfTall * camera.aspect, halfTall) * 2f;
                    view = new Rect((Vector2)camera.transform.position - span * 0.5f, span);
                    if (Core.Detail.Far)
                    {
                        // In far detail the presented view is capped to a fixed span round the camera.
                        if (span.x > FarPresented * 2f || span.y > FarPresented * 2f)
                            view = new Rect((Vector2)camera.transform.position - Vector2.one * FarPresented,
                                Vector2.one * FarPresented * 2f);
                    }
                }
                bool headless = Core.Headless.Active;
                bool world = WorldProcess;
                for (int i = 0; i < look && looks.Count > 0; i++)
                {
                    _lookAt = (_lookAt + 1) % looks.Count;
                    PresentationLod body = looks[_lookAt];
                    if (body != null) body.Check(headless, world, eyed, view);
                }
            }
        }
    }
}
