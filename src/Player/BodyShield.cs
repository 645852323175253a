using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// A body's own energy shield: builds an EnergyShield on the body, keeps it up while the body is
    /// alive and not rolled, and brings it back at full strength some seconds after it gives way.
    public sealed class BodyShield : MonoBehaviour
    {
        /// Every enabled body shield.
        public static readonly List<BodyShield> All = new List<BodyShield>();
        void OnEnable() => All.Add(this);
        /// <summary>
        /// Dropping the shield on disable keeps it from staying up on a disabled body.
        /// </summary>
        void OnDisable() { All.Remove(this); if (_shield != null) _shield.Drop(); }

        /// The nearest body shield within a distance of a point, or null.
        public static BodyShield Near(Vector2 at, float within)
        {
            // best starts at within², so only shields within range count. On equal distance, the
            // later shield in All wins.
            BodyShield nearest = null; float best = within * within;
            foreach (var s in All)
            {
                float d = ((Vector2)s.transform.position - at).sqrMagnitude;
                if (d <= best) { best = d; nearest = s; }
            }
            return nearest;
        }

        [Tooltip("The ball's radius, world units.")] public float radius = 1.1f;
        [Tooltip("Its middle over the ground under the body, world units.")] public float height = 0.55f;
        [Tooltip("The damage it takes before it gives way.")] public float strength = 250f;
        [Tooltip("Seconds it is down once it has given way.")] public float recharge = 6f;
        [Tooltip("Where its generator sits, from the body's feet as drawn, world units.")] public Vector2 generator = new Vector2(0f, 0.45f);
        public Color colour = new Color(0.42f, 0.72f, 1f, 1f);
        float _brokeAt = -1f;
        [System.NonSerialized] public AudioClip upSound, downSound;

        Character _body;
        EnergyShield _shield;
        void Awake() => _body = GetComponent<Character>();

        void Update()
        {
            // The EnergyShield is built once, on the first Update, and reused after that.
            if (_shield == null)
            {
                _shield = EnergyShield.On(gameObject, radius, colour);
                _shield.upSound = upSound; _shield.downSound = downSound;
                _shield.height = height; _shield.generator = generator;
                _shield.stopsShots = true;
                _shield.strength = strength;
                _shield.Broke += () =>
                {
                    _brokeAt = Time.time;
                    Net.Combat.BlastNet.Shield(transform.position, false);
                };
            }
            // A _brokeAt of -1 means not broken. After recharge seconds, strength is reset to full
            // before the shield is raised again below.
            if (_brokeAt >= 0f && Time.time - _brokeAt >= recharge)
            {
                _brokeAt = -1f;
                _shield.strength = strength;
            }
            bool up = _body != null && _body.IsAlive && !WheelForm.Rolled(_body) && _brokeAt < 0f;
            // Raise and Drop are only called when the wanted state differs from the current one.
            if (up != _shield.Up) { if (up) _shield.Raise(); else _shield.Drop(); }
        }

        /// Its generator has burned out: down until the recharge has run its course.
        public void Broken() { _brokeAt = Time.time; if (_shield != null) _shield.Drop(); }
    }
}
