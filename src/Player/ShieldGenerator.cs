/*
 * Turns a thrown pickup into a timed energy bubble. Update watches the child WeaponPickup for a
 * new throw and locks it against pickup, and on the deciding side it raises the bubble once the
 * pickup has lain still long enough or four seconds after the throw. Timeout and breakage both go
 * through GiveWay, which drops the bubble and broadcasts it; 1.2 seconds later the generator
 * destroys itself, reporting the removal first when online. Time stamps hold -1 until their step
 * happens, so Raise and Drop each act once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Net.Combat;
using Net.Items;

namespace Player
{
    /// <summary>
    ///     The shield generator: a pickup that, once thrown and lying still for a moment (or four seconds after the
    ///     throw), raises an <see cref="EnergyShield" /> around itself. The bubble gives way when its time runs out or
    ///     it is broken, and shortly after that the generator removes itself.
    /// </summary>
    public sealed class ShieldGenerator : MonoBehaviour
    {
        /// <summary>Every enabled generator.</summary>
        public static readonly List<ShieldGenerator> All = new List<ShieldGenerator>();

        [Tooltip("The bubble's radius, world units.")] public float radius = 2.2f;
        [Tooltip("Seconds it stays up.")] public float lasts = 20f;
        [Tooltip("The damage it takes before it gives way. 0 = only its time ends it.")]
        public float strength = 400f;
        [Tooltip("Seconds it lies still before it comes up.")] public float after = 0.5f;
        public Color colour = new Color(0.42f, 0.72f, 1f, 1f);
        [NonSerialized] public AudioClip upSound;
        [NonSerialized] public AudioClip downSound;

        private WeaponPickup _pickup;
        private EnergyShield _shield;

        private float _thrownAt = -1f;
        /// <summary>
        /// Starts below any throw time so the first throw counts; a later throw counts only with a
        /// newer time stamp, and it restarts the stillness wait.
        /// </summary>
        private float _seenThrow = float.NegativeInfinity;
        private float _stillSince = -1f;
        private float _upAt = -1f;
        private float _downAt = -1f;

        /// <summary>
        /// True only between Raise and Drop; once dropped it stays false although _upAt is set.
        /// </summary>
        public bool Up => _upAt >= 0f && _downAt < 0f;

        private void Awake()
        {
            _pickup = GetComponentInChildren<WeaponPickup>(true);
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        public static ShieldGenerator Near(Vector2 at, float within)
        {
            ShieldGenerator nearest = null;
            // Squared distances are compared, so there is no square root; one exactly at the limit
            // still counts, and null comes back when none is within reach.
            float best = within * within;
            foreach (ShieldGenerator s in All)
            {
                float separation = ((Vector2)s.transform.position - at).sqrMagnitude;
                if (separation > best) continue;
                best = separation;
                nearest = s;
            }

            return nearest;
        }

        private void Update()
        {
            if (_pickup == null) return;
            if (_pickup.ThrownBy != null && _pickup.ThrownAt > _seenThrow)
            {
                _seenThrow = _pickup.ThrownAt;
                _thrownAt = _pickup.ThrownAt;
                _stillSince = -1f;
            }

            // Runs on every peer, before the authority check, so no peer can pick the generator up
            // once it is thrown or raised.
            if ((_thrownAt >= 0f || _upAt >= 0f) && _pickup.Interactable) _pickup.Interactable = false;
            // Past here only the deciding side moves the generator through its stages.
            if (!Net.Authority.Decides) return;
            if (_thrownAt >= 0f && _upAt < 0f)
            {
                if (_pickup.IsFlying)
                {
                    _stillSince = -1f;
                }
                else if (_stillSince < 0f)
                {
                    _stillSince = Time.time;
                }

                // With after at 0.5, a pickup landing 1.0 s after the throw comes up at 1.5 s; one
                // still flying comes up at 4 s regardless.
                if ((_stillSince >= 0f && Time.time - _stillSince >= after) || Time.time - _thrownAt > 4f)
                {
                    Raise();
                    BlastNet.Shield(transform.position, true);
                }
            }
            else if (Up && Time.time - _upAt >= lasts)
            {
                GiveWay();
            }
            else if (_downAt >= 0f && Time.time - _downAt > 1.2f)
            {
                if (Net.Authority.Online) WorldThings.Taken(gameObject);
                Destroy(gameObject);
            }
        }

        /// <summary>
        ///     Takes the bubble down and tells the network it is gone.
        /// </summary>
        private void GiveWay()
        {
            Drop();
            BlastNet.Shield(transform.position, false);
        }

        /// <summary>
        ///     Raises the bubble once, with this generator's radius, colour, sounds and strength.
        /// </summary>
        public void Raise()
        {
            if (_upAt >= 0f) return;
            _upAt = Time.time;
            _shield = EnergyShield.On(gameObject, radius, colour);
            _shield.upSound = upSound;
            _shield.downSound = downSound;
            _shield.height = 0f;
            _shield.generator = new Vector2(0f, 0.05f);
            _shield.stopsShots = true;
            _shield.strength = strength;
            // A broken bubble goes through the same GiveWay as one that times out, so both
            // broadcast its fall.
            _shield.Broke += GiveWay;
            _shield.Raise();
        }

        public void Drop()
        {
            if (_downAt >= 0f) return;
            _downAt = Time.time;
            if (_shield != null) _shield.Drop();
        }
    }
}
