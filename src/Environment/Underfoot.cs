using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Environment
{
    /// A loose thing lying on the ground, such as a dropped weapon, an item or a piece of armour.
    /// Once it has come to rest it is drawn on the ground layer and its colliders become triggers.
    /// Characters that walk over it are slowed, and they push it along.
    ///
    /// The characters standing on loose things are handled from one shared list, not by each thing
    /// on its own.
    public class Underfoot : MonoBehaviour
    {
        /// Loose things that at least one character is standing on.
        private static readonly List<Underfoot> Trodden = new List<Underfoot>();

        /// Share of the pace lost walking over it.
        [Tooltip("Share of the pace lost walking over it.")]
        [Range(0f, 0.8f)] public float drag = 0.45f;

        /// How much of the walker's own speed it ends up pushed along at, while their feet are on it.
        [Tooltip("How much of the walker's own speed it ends up pushed along at, while their feet are on it.")]
        [Range(0f, 1f)] public float scuff = 0.3f;

        /// Where among what lies on the ground it is drawn.
        [Tooltip("Where among what lies on the ground it is drawn.")]
        public int order = 1400;

        private Rigidbody2D _body;
        /// <summary>
        /// Time.fixedTime is never negative, so the first physics step is never taken as already
        /// scuffed.
        /// </summary>
        private float _scuffed = -1f;
        private readonly List<(SpriteRenderer renderer, int layerID, int order)> _sprites = new List<(SpriteRenderer, int, int)>();
        private readonly List<(SortingGroup group, int layerID, int order)> _groups = new List<(SortingGroup, int, int)>();
        private readonly List<Collider2D> _solid = new List<Collider2D>();
        private bool _settled;
        private float _still;
        private Collider2D _shape;

        private readonly List<Character> _over = new List<Character>();

        /// For each character standing on it, how many of that character's colliders touch it.
        private readonly List<int> _touches = new List<int>();

        protected virtual bool Owned => false;

        [UnityEngine.RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Trodden.Clear();
            // Clearing this makes the first look of a new session run at once.
            _nextLook = 0f;
        }

        private void Awake() => _body = GetComponent<Rigidbody2D>();

        private void OnDisable()
        {
            // Rise puts back the layers and solid colliders. Off is also needed for an unsettled
            // thing, since Rise returns early then.
            Rise();
            Off();
        }

        private void Update()
        {
            // Any parent counts as being held, unless Owned says the thing belongs where it is.
            bool held = !Owned && transform.parent != null;
            bool thrown = TryGetComponent<FlyingPart>(out FlyingPart flying) && flying.Moving;
            // 0.36 is a speed of 0.6 units per second, squared.
            bool loose = _body != null && _body.simulated && _body.linearVelocity.sqrMagnitude > 0.36f;
            if (held || thrown)
            {
                _still = 0f;
                Rise();
                return;
            }

            // The timer restarts on any motion above 0.6 before settling. After a quarter second
            // of stillness the thing settles. Once settled, motion alone never lifts it again;
            // only being held or thrown does.
            _still = loose && !_settled ? 0f : _still + Time.deltaTime;
            if (!_settled && _still > 1f / 4f)
            {
                Settle();
            }
        }

        /// Lays the thing on the ground. Its sorting groups are moved to the ground layer at the set
        /// order. When it has no groups, its sprites are moved there instead, each keeping its own order
        /// on top. Its solid colliders become triggers. What was there before is kept for Rise.
        public void Settle()
        {
            // A second call would overwrite the saved layers with the ground ones, and Rise could
            // no longer restore them.
            if (_settled) return;
            _settled = true;
            if (_body == null) _body = GetComponent<Rigidbody2D>();
            int groundLayer = SortingLayer.NameToID("GroundClutter");
            _sprites.Clear();
            _groups.Clear();
            _solid.Clear();
            // Headless runs skip sorting and change only the colliders.
            foreach (SortingGroup group in Headless.Active ? System.Array.Empty<SortingGroup>() : GetComponentsInChildren<SortingGroup>())
            {
                _groups.Add((group, group.sortingLayerID, group.sortingOrder));
                group.sortingLayerID = groundLayer;
                group.sortingOrder = order;
            }

            if (_groups.Count == 0 && !Headless.Active)
            {
                foreach (SpriteRenderer sprite in GetComponentsInChildren<SpriteRenderer>())
                {
                    _sprites.Add((sprite, sprite.sortingLayerID, sprite.sortingOrder));
                    sprite.sortingLayerID = groundLayer;
                    // Adding each sprite's own order keeps the sprites stacked as they were.
                    sprite.sortingOrder = order + sprite.sortingOrder;
                }
            }

            foreach (Collider2D hard in GetComponentsInChildren<Collider2D>())
            {
                // Colliders that were already triggers are not recorded, so Rise leaves them as
                // triggers.
                if (hard.isTrigger)
                {
                    continue;
                }

                _solid.Add(hard);
                hard.isTrigger = true;
            }
        }

        /// Puts back the layers, orders and solid colliders found by Settle, while the thing is held or
        /// thrown, and forgets who is standing on it.
        private void Rise()
        {
            if (!_settled) return;
            _settled = false;
            foreach ((SortingGroup group, int layerID, int sorting) in _groups)
            {
                if (group != null)
                {
                    group.sortingLayerID = layerID;
                    group.sortingOrder = sorting;
                }
            }

            foreach ((SpriteRenderer renderer, int layerID, int sorting) in _sprites)
            {
                if (renderer != null)
                {
                    renderer.sortingLayerID = layerID;
                    renderer.sortingOrder = sorting;
                }
            }

            foreach (Collider2D hard in _solid)
            {
                if (hard != null) hard.isTrigger = false;
            }

            _groups.Clear();
            _sprites.Clear();
            _solid.Clear();
            Off();
        }

        /// A character that touches it with more than one collider is counted once. It stays on the
        /// list until all of its colliders have left.
        private void OnTriggerEnter2D(Collider2D other)
        {
            Character who = other.GetComponentInParent<Character>();
            if (who == null) return;
            int at = _over.IndexOf(who);
            if (at >= 0)
            {
                _touches[at]++;
                return;
            }

            _over.Add(who);
            _touches.Add(1);
            // The thing joins the shared list only with its first walker, so it appears there
            // once.
            if (_over.Count == 1) Trodden.Add(this);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            Character who = other.GetComponentInParent<Character>();
            int at = who != null ? _over.IndexOf(who) : -1;
            // Exits from unknown colliders are ignored. A walker is dropped only when its last
            // touching collider leaves.
            if (at < 0 || --_touches[at] > 0) return;
            _over.RemoveAt(at);
            _touches.RemoveAt(at);
            if (_over.Count == 0) Trodden.Remove(this);
        }

        /// Forgets everyone standing on it and takes it off the shared list.
        private void Off()
        {
            // The thing is on the shared list exactly while someone stands on it.
            if (_over.Count > 0) Trodden.Remove(this);
            _over.Clear();
            _touches.Clear();
        }

        /// Called once per physics step for every thing on the shared list.
        private void Walked()
        {
            // The loop runs backwards because destroyed walkers are removed as it goes. Once one
            // walker has scuffed it in a step, the rest wait for the next step.
            for (int at = _over.Count - 1; at >= 0; at--)
            {
                Character who = _over[at];
                if (who == null)
                {
                    _over.RemoveAt(at);
                    _touches.RemoveAt(at);
                }
                else if (_settled && Time.fixedTime != _scuffed)
                {
                    Scuff(who);
                }
            }

            // This can take the thing off the list the Watch is walking. The Watch copes by
            // looping backwards.
            if (_over.Count == 0) Trodden.Remove(this);
        }

        private void Scuff(Character who)
        {
            if (!who.isActiveAndEnabled || !who.IsAlive || who.rb == null)
            {
                return;
            }

            // Only while their feet are at its height.
            if (Mathf.Abs(who.GroundY - transform.position.y) > 1f / 4f)
            {
                return;
            }

            Vector2 velocity = who.rb.linearVelocity;
            // 1/25 is a speed of 0.2 units per second, squared. Slower walkers neither push nor
            // get slowed.
            if (velocity.sqrMagnitude < 1f / 25f)
            {
                return;
            }

            _scuffed = Time.fixedTime;
            // Only simulated dynamic bodies are pushed. The walker is slowed either way.
            if (_body != null && _body.simulated && _body.bodyType == RigidbodyType2D.Dynamic)
            {
                // Pushed at the point of its shape nearest the walker's feet.
                Vector2 feet = new Vector2(who.transform.position.x, who.GroundY);
                if (_shape == null) _shape = GetComponentInChildren<Collider2D>();
                Vector2 point = _shape != null ? _shape.ClosestPoint(feet) : feet;

                // For example, mass 2, damping 3 and scuff 0.3 give 1.8. A walker at 2 units per
                // second then pushes with a force of 3.6. Damping under 1 counts as 1.
                float energy = _body.mass * Mathf.Max(1f, _body.linearDamping) * scuff;
                _body.AddForceAtPosition(velocity * energy, point);
            }

            if (who.Footing != null) who.Footing.Underfoot(drag);
        }

        private static float _nextLook;

        /// Creates the one object that runs the shared watch.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // The host survives scene loads, so there is one watch for the whole run.
            GameObject host = new GameObject("Underfoot");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<Watch>();
        }

        private sealed class Watch : MonoBehaviour
        {
            private void FixedUpdate()
            {
                // Backwards, since a thing can leave the list while the list is being walked.
                for (int at = Trodden.Count - 1; at >= 0; at--)
                {
                    // Walking one thing can take others off the list as well, which can leave the
                    // index past the end.
                    if (at >= Trodden.Count)
                    {
                        continue;
                    }

                    if (Trodden[at] == null)
                    {
                        Trodden.RemoveAt(at);
                    }
                    else
                    {
                        Trodden[at].Walked();
                    }
                }
            }

            /// Twice a second, gives every loose weapon, item and piece of armour lying in the world an
            /// Underfoot, unless it has one already.
            private void Update()
            {
                if (Time.time < _nextLook) return;
                _nextLook = Time.time + 1f / 2f;
                foreach (WeaponPickup weapon in WeaponPickup.LooseWeapons)
                {
                    Lay(weapon);
                }

                for (int at = ItemPickup.All.Count - 1; at >= 0; at--)
                {
                    Lay(ItemPickup.All[at]);
                }

                foreach (LooseArmor armored in LooseArmor.All.ToArray()) Lay(armored);
            }

            private static void Lay(Component thing)
            {
                // Only things without a parent get an Underfoot, which matches how Update treats a
                // parented thing as held.
                if (thing != null && thing.transform.parent == null && !thing.TryGetComponent<Underfoot>(out _))
                {
                    thing.gameObject.AddComponent<Underfoot>();
                }
            }
        }
    }
}
