using UnityEngine;
using static Core.Enums;

namespace Player
{
    /// <summary>
    /// A lance carried by a rider. Held upright in the right hand while riding; lowered at a mark
    /// (PlayerMovement on the attack key, Joust on the charge) it levels toward him, and when its
    /// tip reaches him it misses, glances, shatters or unhorses him. A shattered lance is not
    /// whole until mended (a new course) or another is taken up.
    /// </summary>
    [DisallowMultipleComponent]
    public class Lance : MonoBehaviour
    {
        /// <summary>What a lance does to the man it reaches.</summary>
        public enum Outcome
        {
            Miss,
            Glance,
            Shatter,
            Unhorse
        }

        public Color32 paint = new Color32(150, 34, 30, byte.MaxValue);
        public Color32 second = new Color32(222, 212, 186, byte.MaxValue);

        [Tooltip("Ridden at someone in earnest: its hits hurt. Off, a tilting lance that only unhorses.")]
        public bool war = true;

        [Tooltip("How well its rider keeps his seat when struck, 0 to 1.")]
        [Range(0f, 1f)]
        public float seat = 0.5f;

        [Tooltip("Length, world units.")]
        public float length = 3.6f;

        /// <summary>The outcome of the next strike, or null to leave it to chance. Used once.</summary>
        [System.NonSerialized] public Outcome? planned;

        /// <summary>How far back from the butt the hand holds it, as a share of the length.</summary>
        const float HeldAt = 0.25f;

        /// <summary>How far from the tip a body is reached.</summary>
        const float Reach = 0.35f;

        Character _who;
        GameObject _drawn;
        float _level; // 0 upright, 1 lowered
        bool _struck; // This lowering has struck already

        public bool Whole { get; private set; } = true;

        public bool IsLowered { get; private set; }

        /// <summary>Whom it was lowered at; null when raised or lowered at no one.</summary>
        public Character Aimed { get; private set; }

        /// <summary>Whole, and its rider sits a horse.</summary>
        public bool Ready => isActiveAndEnabled && Whole && _who != null && _who.Riding != null && _who.Riding.Sat;

        /// <summary>Puts a lance in a rider's hand, painted, and whole.</summary>
        public static Lance Give(Character to, Color32 paint, Color32 second)
        {
            if (to == null) return null;
            if (!to.TryGetComponent(out Lance lance)) lance = to.gameObject.AddComponent<Lance>();
            lance.paint = paint;
            lance.second = second;
            lance.Mend();
            return lance;
        }

        /// <summary>A lance drawn lying along a direction at a spot.</summary>
        public static GameObject Lay(Vector2 at, Vector2 along, Color32 paint, Color32 second, float length)
        {
            var drawn = Draw(paint, second, length);
            drawn.transform.position = at;
            drawn.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
            return drawn;
        }

        public void Lower(Character mark)
        {
            if (!Whole) return;
            if (!IsLowered) _struck = false;
            IsLowered = true;
            Aimed = mark;
        }

        public void Raise()
        {
            IsLowered = false;
            Aimed = null;
        }

        /// <summary>Whole again, and upright.</summary>
        public void Mend()
        {
            Whole = true;
            Raise();
            Redraw();
        }

        /// <summary>Lays the lance down where the rider is and lets go of it.</summary>
        public void PutDown()
        {
            if (Whole)
            {
                var lying = new GameObject("Lance");
                lying.transform.position = transform.position;
                var laid = lying.AddComponent<LyingLance>();
                laid.paint = paint;
                laid.second = second;
                laid.war = war;
            }
            Destroy(this);
        }

        void Awake()
        {
            _who = GetComponent<Character>();
        }

        void OnEnable() => Redraw();

        void OnDisable()
        {
            Raise();
            if (_drawn != null) _drawn.SetActive(false);
        }

        void OnDestroy()
        {
            if (_drawn != null) Destroy(_drawn);
        }

        void LateUpdate()
        {
            var riding = _who != null ? _who.Riding : null;
            var hand = riding != null ? riding.HandRight : null;
            bool shown = riding != null && riding.Sat && hand != null;
            if (_drawn != null) _drawn.SetActive(shown);
            if (!shown)
            {
                if (IsLowered) Raise();
                return;
            }

            _level = Mathf.MoveTowards(_level, IsLowered ? 1f : 0f, Time.deltaTime * 2.5f);
            Vector2 ahead = riding.Horse.WayToWorld(Vector2.right).normalized;
            Vector2 way = Way(hand.position, ahead);
            _drawn.transform.position = new Vector3(hand.position.x, hand.position.y, _drawn.transform.position.z) - (Vector3)(way * (length * HeldAt));
            _drawn.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(way.y, way.x) * Mathf.Rad2Deg);

            if (IsLowered && Whole && !_struck && _level > 0.9f && Net.Authority.Decides)
                Reaches((Vector2)hand.position + way * (length * (1f - HeldAt)), ahead);
        }

        /// <summary>Upright it leans forward; lowered it levels on the mark, within 30 degrees of the way ahead.</summary>
        Vector2 Way(Vector2 hand, Vector2 ahead)
        {
            float forward = Mathf.Atan2(ahead.y, ahead.x) * Mathf.Rad2Deg;
            float level = forward;
            if (Aimed != null)
            {
                Vector2 to = Aiming.CenterMass(Aimed) - hand;
                if (to.sqrMagnitude > 0.01f)
                    level = forward + Mathf.Clamp(Mathf.DeltaAngle(forward, Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg), -30f, 30f);
            }
            // Upright is 75 degrees up from the way ahead, tipped toward the side the horse faces.
            float upright = ahead.x >= 0f ? 75f : 105f;
            float angle = Mathf.LerpAngle(upright, level, _level) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>The tip meets the first living body in reach: the mark, or anyone when lowered at no one.</summary>
        void Reaches(Vector2 tip, Vector2 ahead)
        {
            Character hit = null;
            if (Aimed != null)
            {
                if (Aimed.IsAlive && Vector2.Distance(Aiming.CenterMass(Aimed), tip) < Reach) hit = Aimed;
            }
            else
            {
                foreach (Character c in Character.All)
                {
                    if (c == null || c == _who || !c.IsAlive) continue;
                    if (Vector2.Distance(c.transform.position, tip) < Reach) { hit = c; break; }
                }
            }
            if (hit == null) return;
            _struck = true;

            // Closing speed as a share of 9, as MountedHands reckons a couched blow.
            float share = Mathf.Clamp01(MountedPower.Speed(_who, hit, true) / 9f);
            Outcome outcome = planned ?? Roll(hit, share);
            planned = null;
            Strike(hit, outcome, share, ahead, tip);
        }

        Outcome Roll(Character hit, float share)
        {
            if (Random.value < 0.2f) return Outcome.Miss;
            var theirs = hit.Riding;
            float held = hit.TryGetComponent(out Lance lance) ? lance.seat : 0.5f;
            if (theirs != null && theirs.Sat && Random.value < Mathf.Clamp01((share - 0.35f) * 1.6f) * (1f - held))
                return Outcome.Unhorse;
            return Random.value < 0.35f + 0.4f * share ? Outcome.Shatter : Outcome.Glance;
        }

        void Strike(Character hit, Outcome outcome, float share, Vector2 ahead, Vector2 tip)
        {
            if (outcome == Outcome.Miss) return;
            var theirs = hit.Riding;
            switch (outcome)
            {
                case Outcome.Unhorse:
                    if (theirs != null && theirs.Sat)
                        theirs.Unhorse(ahead * (4f * share) + ((Vector2)(hit.transform.position - transform.position)).normalized * 2f, 1.8f, 0.35f);
                    break;
                case Outcome.Shatter:
                    Whole = false;
                    Raise();
                    Redraw();
                    theirs?.RiderDrawn?.Sitting.Struck(560f * share, -220f * share);
                    break;
                default:
                    theirs?.RiderDrawn?.Sitting.Struck(260f * share, -100f * share);
                    break;
            }
            _who.Riding?.RiderDrawn?.Sitting.Struck(260f * share, 0f);
            // Only a war lance hurts; a tilting lance only knocks about.
            if (war && hit.Health != null)
                hit.Health.Damage((outcome == Outcome.Glance ? 12f : 30f) * (0.5f + share), ahead, DamageType.Physical, 0f, _who);
        }

        /// <summary>The drawing in the hand: the whole lance, or the stump left of a shattered one.</summary>
        void Redraw()
        {
            if (_drawn != null) Destroy(_drawn);
            _drawn = Draw(paint, second, Whole ? length : length * 0.4f);
            _drawn.SetActive(false);
        }

        /// <summary>A thin pole in the paint, striped with the second colour, its butt at the origin.</summary>
        static GameObject Draw(Color32 paint, Color32 second, float length)
        {
            const int PerUnit = 32;
            int wide = Mathf.Max(2, Mathf.RoundToInt(length * PerUnit));
            var texture = new Texture2D(wide, 2) { filterMode = FilterMode.Point };
            for (int x = 0; x < wide; x++)
            {
                // Slanting bands of the second colour every 8 pixels, the last eighth bare wood.
                bool tip = x > wide * 7 / 8;
                for (int y = 0; y < 2; y++)
                    texture.SetPixel(x, y, tip ? new Color32(196, 170, 120, 255) : ((x + y) / 4) % 2 == 0 ? paint : second);
            }
            texture.Apply();
            var drawn = new GameObject("Lance");
            var renderer = drawn.AddComponent<SpriteRenderer>();
            renderer.sprite = Sprite.Create(texture, new Rect(0, 0, wide, 2), new Vector2(0f, 0.5f), PerUnit);
            return drawn;
        }
    }
}
