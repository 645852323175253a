using UnityEngine;
using static Core.Enums;
using Player;

namespace Environment
{
    /// <summary>
    /// Something that can be hit and broken down, such as one board of a barred door. It takes a hit with
    /// the same arguments a <see cref="ProceduralWeapon"/> swing passes. It plays the impact effect through
    /// <see cref="ImpactEffects"/> and reports a hit that leaves it standing, or the hit that breaks it.
    /// </summary>
    public class Breakable : MonoBehaviour
    {
        /// <summary>How much damage it takes before it breaks.</summary>
        public float health = 40f;

        public HitMaterial material = HitMaterial.Wood;

        /// <summary>Where it stands on the ground, for the reach test and the impact height.</summary>
        public Vector2 ground;
        public float tall = 0.7f;

        public float grips;

        /// <summary>Raised once, by the hit that breaks it, with the direction it was struck away in.</summary>
        public event System.Action<Breakable, Vector2> Broke;

        /// <summary>Still standing, but hit: the damage and the direction of the blow.</summary>
        public event System.Action<Breakable, float, Vector2> Struck;

        /// <summary>The remaining health as a fraction of what it had at the first hit.</summary>
        public float Left => _whole > 0f ? Mathf.Clamp01(health / _whole) : 1f;

        /// <summary>True once it has broken, so later hits do not count.</summary>
        public bool Broken { get; private set; }

        /// <summary>Where the last hit landed.</summary>
        public Vector2 LastPoint { get; private set; }

        /// <summary>Where the last hit came from.</summary>
        public Vector2 LastFrom { get; private set; }

        /// <summary>The kind of wound the last hit dealt.</summary>
        public WoundKind LastKind { get; private set; } = WoundKind.Blunt;
        /// <summary>Who dealt the last hit, and with what.</summary>
        public Character LastBy { get; private set; }
        public ProceduralWeapon LastWith { get; private set; }

        private int _swing = int.MinValue;
        private float _whole;

        public bool Hit(float damage, Vector2 point, Vector2 from, float fromGroundY, float reach, int swing,
                        WoundKind kind = WoundKind.Blunt, Character by = null, ProceduralWeapon with = null)
        {
            // A swing counts once however many frames its arc overlaps this, since the swing id is
            // remembered. The id starts at int.MinValue so that the first real swing differs from
            // it.
            if (Broken || swing == _swing) return false;
            // Attacker and target must stand at similar heights. With a reach of 1 the ground
            // heights may differ by up to 0.95.
            if (Mathf.Abs(fromGroundY - ground.y) > reach * 0.7f + 0.25f) return false;

            // The full health is taken at the first hit, so health set any time before then still
            // counts, and Left reads 1 until struck.
            if (_whole <= 0f) _whole = health;
            _swing = swing;
            health -= damage;
            LastPoint = point;
            LastFrom = from;
            LastKind = kind;
            LastBy = by;
            LastWith = with;

            Vector2 away = from - point;
            float height = Mathf.Clamp(point.y - ground.y, 0.05f, tall);
            // A blow of 25 damage or more plays the effect at full strength, and smaller ones
            // scale down linearly.
            ImpactEffects.Hit(material, point, away, Mathf.Clamp01(damage / 25f), height);

            // away points back toward the attacker, so its negation is the way the blow pushes. A
            // near-zero vector falls back to right.
            Vector2 awayFromSwing = -away;
            if (health > 0f)
            {
                Struck?.Invoke(this, damage, awayFromSwing.sqrMagnitude > 0.0001f ? awayFromSwing.normalized : Vector2.right);
                return true;
            }

            // Broken is set before Broke is raised, so a hit landing from inside a handler is
            // refused.
            Broken = true;
            Broke?.Invoke(this, awayFromSwing.sqrMagnitude > 0.0001f ? awayFromSwing.normalized : Vector2.right);
            return true;
        }
    }
}
