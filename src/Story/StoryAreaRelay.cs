using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>
    ///     Reports characters entering and leaving a story area's trigger collider. Raised once
    ///     per character, however many of its colliders are inside.
    /// </summary>
    public class StoryAreaRelay : MonoBehaviour
    {
        // Scratch list for the overlap query when the relay is switched on.
        static readonly List<Collider2D> Overlaps = new();

        /// <summary>
        /// Each character inside maps to its colliders currently in the area. The character enters
        /// when its set first gains a collider and leaves when the set empties.
        /// </summary>
        readonly Dictionary<Character, HashSet<Collider2D>> _inside = new();
        /// <summary>
        /// Kept for reuse; Prune collects here first because _inside cannot change while it is
        /// being enumerated.
        /// </summary>
        readonly List<Character> _leaving = new();
        readonly List<Collider2D> _gone = new();

        Collider2D _area;

        // Set once Start has run. Until then the caller of For may not have subscribed, so whoever
        // is found inside is counted without raising Entered, and Start raises it for them.
        bool _started;

        /// <summary>
        ///     Someone entered the area.
        /// </summary>
        public event Action<Character> Entered;

        /// <summary>
        ///     Someone left the area.
        /// </summary>
        public event Action<Character> Exited;

        /// <summary>
        ///     Everyone the relay believes to be inside right now.
        /// </summary>
        public IEnumerable<Character> Inside
        {
            get
            {
                Prune();

                return _inside.Keys;
            }
        }

        /// <summary>
        ///     True when a character is inside the area.
        /// </summary>
        public bool Contains(Character character)
        {
            Prune();

            return character != null && _inside.ContainsKey(character);
        }

        // -----------------------------------------------------------------------------------------

        /// <summary>
        ///     The relay of an area, made on first use.
        /// </summary>
        public static StoryAreaRelay For(Collider2D area)
        {
            if (area == null) return null;

            if (!area.isTrigger)
                Debug.LogWarning($"Story area '{area.name}' is not a trigger collider, so nothing will ever be inside it.", area);

            // One relay per collider object; every caller for the same area shares it and its
            // events.
            return area.TryGetComponent(out StoryAreaRelay relay) ? relay : area.gameObject.AddComponent<StoryAreaRelay>();
        }

        void Start()
        {
            _started = true;

            foreach (Character character in new List<Character>(_inside.Keys))
                if (character != null) Entered?.Invoke(character);
        }

        void OnEnable()
        {
            // Whoever is already standing inside when the relay is switched on counts as entering.
            if (_area == null && !TryGetComponent(out _area)) return;

            Overlaps.Clear();

            ContactFilter2D filter = ContactFilter2D.noFilter;

            filter.useTriggers = true;

            // Overlap includes trigger colliders, but OnTriggerEnter2D drops them. Colliders
            // counted already are ignored by the hash set, so nobody enters twice.
            _area.Overlap(filter, Overlaps);

            foreach (Collider2D other in Overlaps) OnTriggerEnter2D(other);
        }

        // -----------------------------------------------------------------------------------------

        // The character a collider belongs to - only colliders attached to the character's own
        // body count, when it has one.
        static Character OwnBody(Collider2D other)
        {
            Character character = other.GetComponentInParent<Character>();

            if (character == null) return null;

            Rigidbody2D body = character.GetComponent<Rigidbody2D>();

            // When the character has a Rigidbody2D, only colliders attached to that body count. A
            // collider under the character on another body is ignored.
            return body == null || other.attachedRigidbody == body ? character : null;
        }

        void OnTriggerEnter2D(Collider2D other)
        {
            // Trigger colliders (other areas, sensors) never count as a character being present.
            if (other == null || other.isTrigger) return;

            Character character = OwnBody(other);

            if (character == null) return;

            if (!_inside.TryGetValue(character, out HashSet<Collider2D> hitboxes))
                _inside[character] = hitboxes = new();

            // The first collider in is the character entering; more of them stay one presence.
            if (hitboxes.Add(other) && hitboxes.Count == 1 && _started) Entered?.Invoke(character);
        }

        void OnTriggerExit2D(Collider2D other)
        {
            if (other == null || other.isTrigger) return;

            Character character = OwnBody(other);

            if (character == null || !_inside.TryGetValue(character, out HashSet<Collider2D> hitboxes)) return;

            // The last collider out is the character leaving the area.
            if (hitboxes.Remove(other) && hitboxes.Count == 0) Leave(character);
        }

        void Leave(Character character)
        {
            _inside.Remove(character);

            Exited?.Invoke(character);
        }

        // Drops characters and colliders that were destroyed or switched off - they never report
        // an exit of their own.
        void Prune()
        {
            // Collected and removed after the walk, because Leave changes _inside and raises
            // Exited.
            _leaving.Clear();

            foreach (KeyValuePair<Character, HashSet<Collider2D>> entry in _inside)
            {
                if (entry.Key == null)
                {
                    _leaving.Add(entry.Key);

                    continue;
                }

                _gone.Clear();

                // A disabled collider or inactive object sends no exit of its own, so it is
                // treated as gone.
                foreach (Collider2D hitbox in entry.Value)
                    if (hitbox == null || !hitbox.enabled || !hitbox.gameObject.activeInHierarchy) _gone.Add(hitbox);

                foreach (Collider2D hitbox in _gone) entry.Value.Remove(hitbox);

                if (entry.Value.Count == 0) _leaving.Add(entry.Key);
            }

            // A destroyed character is dropped without raising Exited; a live one whose colliders
            // all went leaves normally.
            foreach (Character character in _leaving)
                if (character == null) _inside.Remove(character);
                else Leave(character);
        }

        void OnDisable()
        {
            // Forgotten without anyone exiting - a scene change, an object switched off.
            _inside.Clear();
        }
    }
}
