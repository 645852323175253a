using System.Collections.Generic;
using Interaction;
using Net.Replication;
using Net.Wire;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Takes a dead body off the battlefield once it has settled. After its fall it has to lie still for a moment,
    /// then it waits a while longer (in battle the more characters stand close by, the shorter; outside battle
    /// until about a minute after the death), and is then baked flat into the floor by <see cref="CorpseBake"/>
    /// and hidden. A body that has already begun to fade is baked at once, and one this machine never saw die is
    /// put away straight away. Purely visual; every machine does this for itself.
    /// </summary>
    public sealed class CorpseWatch : MonoBehaviour
    {
        /// <summary>
        /// Times are in seconds and distances in world units; StillSpeed is in units a second.
        /// </summary>
        private const float StillFor = 1.5f;
        private const float LeastWait = 3f;
        private const float MostWait = 20f;
        private const float Round = 10f;
        private const float StillSpeed = 0.05f;

        /// <summary>How long after the death the body is left to fall before it is looked at.</summary>
        private const float FallFor = 4f;

        /// <summary>How long after the ragdoll goes loose it is left to topple before it may count as still.</summary>
        private const float LimpFor = 2.5f;

        /// <summary>How long after the death a body destroyed unbaked is still baked on its way out.</summary>
        private const float KeptFrom = 1.5f;

        private Ragdoll _rag;
        private float _diedAt;
        private float _stillSince = -1f;
        private float _bakeAt = -1f;
        private float _nextLook;
        private float _limpAt = -1f;
        private bool _baked;
        private bool _quitting;

        /// <summary>Whether this body has been put away, so a corpse can be told apart from one that has fallen but is still there.</summary>
        public bool Baked => _baked;

        private void Start()
        {
            _rag = GetComponentInChildren<Ragdoll>(true);
            // Taken on the watch's first frame, so a watch added after the death counts from then.
            _diedAt = Time.time;
        }

        /// <summary>
        /// Quitting destroys everything; this flag keeps OnDestroy from baking on the way out.
        /// </summary>
        private void OnApplicationQuit() => _quitting = true;

        /// <summary>
        /// Looked at four times a second: baked once its fade has begun, or once it has lain still long enough
        /// after its fall and the wait after that has run out.
        /// </summary>
        private void Update()
        {
            if (_baked || Time.time < _nextLook)
            {
                return;
            }

            // Scaled time, so a paused game stops the watch.
            _nextLook = Time.time + 0.25f;

            if (TryGetComponent<DespawnFade>(out var fade) && fade.Left < 1f)
            {
                // Already fading out: baked now rather than watched to the end.
                Bake();
                return;
            }

            // Any movement starts both the stillness and the wait over.
            if (Time.time - _diedAt < FallFor || !Still())
            {
                _stillSince = -1f;
                _bakeAt = -1f;
                return;
            }

            if (_stillSince < 0f)
            {
                _stillSince = Time.time;
            }

            if (Time.time - _stillSince < StillFor)
            {
                return;
            }

            if (_bakeAt < 0f)
            {
                // Worked out once, when the body first counts as settled; the crowd is not looked
                // at again.
                _bakeAt = Time.time + Wait();
            }

            if (Time.time >= _bakeAt)
            {
                Bake();
            }
        }

        /// <summary>
        /// A little slow drift left in a limb no longer counts as moving: under <see cref="StillSpeed"/> and six
        /// degrees a second it is taken as settled.
        /// </summary>
        private readonly List<Rigidbody2D> _bodies = new();

        private bool Still()
        {
            // Not while the ragdoll has not been set loose yet.
            if (_rag != null && !_rag.IsRagdolled)
            {
                return false;
            }

            // Nor before the loose ragdoll has had its moment to topple.
            if (_rag != null)
            {
                // Counted from the first look after the ragdoll went loose, so up to 0.25 s late.
                if (_limpAt < 0f)
                    _limpAt = Time.time;
                if (Time.time - _limpAt < LimpFor)
                    return false;
            }

            _bodies.Clear();
            GetComponentsInChildren(false, _bodies);

            // The ragdoll's loose parts may hang outside the character, so they are counted separately.
            var root = _rag != null ? _rag.CorpseRoot : null;
            if (root != null)
            {
                var list = new List<Rigidbody2D>();
                root.GetComponentsInChildren(false, list);
                _bodies.AddRange(list);
            }

            foreach (var body in _bodies)
            {
                // Only moving dynamic bodies count, so a body with none is still.
                if (body == null || !body.simulated || body.bodyType != RigidbodyType2D.Dynamic)
                {
                    continue;
                }

                if (body.IsSleeping())
                {
                    // Resting on something, which is the state this has to end in.
                    continue;
                }

                // Compared squared: 0.05² = 0.0025.
                if (body.linearVelocity.sqrMagnitude > StillSpeed * StillSpeed || Mathf.Abs(body.angularVelocity) > 6f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// How long to wait before baking: outside battle until a minute after the death, in battle shorter the
        /// more characters stand within <see cref="Round"/>.
        /// </summary>
        private float Wait()
        {
            if (!ItemBake.Battle)
            {
                // Example: a body settled 10 s after the death waits 50 s more. Past 57 s it still
                // waits the least, 3 s.
                return Mathf.Max(LeastWait, 60f - (Time.time - _diedAt));
            }

            var at = (Vector2)transform.position;

            var others = 0;
            foreach (var other in Character.All)
            {
                if (other != null && other.gameObject != gameObject && ((Vector2)other.transform.position - at).sqrMagnitude <= Round * Round)
                {
                    others++;
                }
            }

            // The body itself is not counted. With 0 others the wait is 20 s, with 5 about 6.7 s,
            // with 10 it is 4 s, and from 15 on it hits the 3 s floor.
            return Mathf.Clamp(MostWait / (1f + 0.4f * others), LeastWait, MostWait);
        }

        /// <summary>
        /// A body destroyed before it was baked is still baked on its way out, as long as the scene is still
        /// there and the death is not too fresh.
        /// </summary>
        private void OnDestroy()
        {
            if (!_baked && !_quitting)
            {
                // An unloading scene is not baked into. A body destroyed less than 1.5 s after the
                // death goes unstamped.
                if (gameObject.scene.isLoaded && Time.time - _diedAt >= KeptFrom)
                {
                    CorpseBake.Bake(gameObject, _rag != null ? _rag.CorpseRoot : null);
                }
            }
        }

        /// <summary>Puts away a body that was not watched dying (one this machine only spawned, or taken over from another) straight away, rather than counting it up too.</summary>
        public void HideBaked()
        {
            if (_baked)
            {
                return;
            }

            _baked = true;
            // Anything stuck in the body goes with it.
            StuckBlade.LetGoOf(GetComponent<Character>());

            // The sweep calls this right after adding the watch, before Start has found the
            // ragdoll, so the ragdoll is looked up here.
            var loose = _rag != null ? _rag.CorpseRoot : GetComponentInChildren<Ragdoll>(true)?.CorpseRoot;
            if (loose != null)
            {
                // The loose parts are hidden, not stamped; nothing of this body is baked.
                loose.gameObject.SetActive(false);
            }

            Still(transform);
            Hide();
        }

        private void Bake()
        {
            _baked = true;
            StuckBlade.LetGoOf(GetComponent<Character>());

            var loose = _rag != null ? _rag.CorpseRoot : null;

            var id = NetEntities.IdOf(gameObject);
            // Added before baking, even when the bake stamps nothing.
            if (!id.IsNone)
            {
                // Other machines' sweeps put this body away as well.
                CorpseBake.BakedIds.Add(id.Value);
            }
            Interaction.Remains.Baked(gameObject);
            // Must come before Hide, since only enabled sprites are gathered.
            var baked = CorpseBake.Bake(gameObject, loose);
            if (loose != null)
            {
                // Once stamped, the loose parts would otherwise be drawn twice.
                if (baked)
                {
                    loose.gameObject.SetActive(false);
                }
                else
                {
                    // With nothing stamped, the loose parts stay visible but frozen, and _baked
                    // keeps this from being tried again.
                    Still(loose);
                }
            }

            Still(transform);
            // The body is left frozen where it lies, still visible.
            if (!baked)
            {
                return;
            }

            Hide();
        }

        private void Hide()
        {
            // Hidden rather than destroyed, so what replicates the body keeps running until it is gone.
            foreach (var sprite in GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Gather skips disabled sprites, so a second bake of this body stamps nothing.
                sprite.enabled = false;
            }

            foreach (var particles in GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || behaviour == this)
                {
                    continue;
                }

                // What replicates the death and the fade behind it is still needed on the machines that did not
                // see it happen, so it is left running until the body is actually gone.
                var just = behaviour.GetType().Namespace ?? "";
                // Any namespace starting with Net, such as Net.Replication or Net.Wire, is kept
                // running.
                if (just.StartsWith("Net"))
                {
                    continue;
                }

                // Everything else is stood down.
                behaviour.enabled = false;
            }
        }

        private static void Still(Transform root)
        {
            foreach (var body in root.GetComponentsInChildren<Rigidbody2D>(true))
            {
                // Includes inactive children; turning simulated off takes each body out of physics
                // entirely.
                body.simulated = false;
            }

            foreach (var collider in root.GetComponentsInChildren<Collider2D>(true))
            {
                collider.enabled = false;
            }

            foreach (var animator in root.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }
        }
    }
}
