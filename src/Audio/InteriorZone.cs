/*
 * Trigger areas that muffle outside sound while a character accepted by Player.PlayerMovement.Mine
 * is inside. A static stack of occupied zones gives Current, and _last keeps the zone most
 * recently entered or still occupied so its cutoff, volume, fade and rain settings outlive the
 * exit. A shared Step action, added to Environment.LookOver on enable, eases the static Amount
 * toward 1 while inside and 0 outside. Other code reads it through MuffleAt, CutoffFor, VolumeFor,
 * Muffle and RainHidden; entering and leaving also move mixer snapshots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
namespace Audio
{
    [RequireComponent(typeof(Collider2D))]
    public class InteriorZone : MonoBehaviour
    {
        /// <summary>
        /// Zones the player is in, most recently entered last.
        /// </summary>
        static readonly List<InteriorZone> Occupied = new();
        static readonly List<InteriorZone> Enabled = new();
        /// <summary>
        /// Rate is 1/fadeTime, so a 0.6 s fade moves 1.67 per second; with no zone known it is 2
        /// per second. Amount holds when no zone is enabled.
        /// </summary>
        static readonly System.Action Step = () =>
        {
            if (Enabled.Count == 0) return;
            // After leaving every zone, _last still sets the fade-out rate.
            var ruling = Current != null ? Current : _last;
            var rate = ruling != null ? 1f / ruling.fadeTime : 2f;
            _amount = Mathf.MoveTowards(_amount, Current != null ? 1f : 0f,
                rate * Time.deltaTime);
        };

        [Tooltip("How muffled the outside gets. Lower is duller - 22000 is not at all, 800 like through a wall.")]
        [Range(200f, 22000f)] public float muffleCutoff = 900f;

        [Tooltip("How loud the outside still is, inside.")]
        [Range(0f, 1f)] public float muffleVolume = 0.6f;

        [Tooltip("Seconds the muffling takes to come in or go away.")]
        [Min(0.01f)] public float fadeTime = 0.6f;

        [Tooltip("Stops the rain falling on screen while inside.")]
        public bool hideRain = true;

        [Header("Mixer (optional)")]
        public AudioMixerSnapshot insideSnapshot;
        public AudioMixerSnapshot outsideSnapshot;
        [Min(0f)] public float snapshotTime = 0.5f;

        public const float OpenCutoff = 22000f;
        /// <summary>
        /// Stays set after leaving so fade-out and muffle settings keep using it.
        /// </summary>
        static InteriorZone _last;
        static float _amount;
        Collider2D _area;
        /// <summary>
        /// Player colliders inside; a body with several colliders enters and leaves once.
        /// </summary>
        int _overlaps;

        public static InteriorZone Current =>
            Occupied.Count > 0 ? Occupied[Occupied.Count - 1] : null;
        public static float Amount => _amount;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Occupied.Clear();
            _last = null;
            _amount = 0f;
        }

        /// <summary>
        /// A position inside the last zone shares the player's side and is not muffled; anywhere
        /// else gets Amount.
        /// </summary>
        public static float MuffleAt(Vector2 position)
        {
            if (_amount <= 0f || _last == null) return 0f;
            if (_last._area != null && _last._area.OverlapPoint(position)) return 0f;
            return _amount;
        }

        /// <summary>
        /// Muffle 0 gives 22000 Hz and 1 the zone's cutoff; 0.5 with 900 gives 11450.
        /// </summary>
        public static float CutoffFor(float muffle) =>
            Mathf.Lerp(OpenCutoff, _last != null ? _last.muffleCutoff : 900f, muffle);

        /// <summary>
        /// Muffle 0.5 with 0.6 gives 0.8.
        /// </summary>
        public static float VolumeFor(float muffle) =>
            Mathf.Lerp(1f, _last != null ? _last.muffleVolume : 0.6f, muffle);

        public static void Muffle(AudioSource source, float muffle)
        {
            if (source == null) return;
            source.TryGetComponent(out AudioLowPassFilter low);
            // Near zero turns the filter off; one is added only when muffling is needed.
            if (muffle <= 0.001f)
            {
                if (low != null) low.enabled = false;
                return;
            }
            if (low == null) low = source.gameObject.AddComponent<AudioLowPassFilter>();
            low.enabled = true;
            low.cutoffFrequency = CutoffFor(muffle);
        }

        public static float RainHidden =>
            _last != null && _last.hideRain ? _amount : 0f;

        public static IReadOnlyList<InteriorZone> All => Enabled;

        /// <summary>
        /// True over any enabled rain-hiding zone, whether or not the player is there.
        /// </summary>
        public static bool Covers(Vector2 position)
        {
            foreach (var zone in Enabled)
                if (zone.hideRain && zone._area != null
                    && zone._area.OverlapPoint(position)) return true;
            return false;
        }

        /// <summary>
        /// The first enabled zone in enable order wins.
        /// </summary>
        public static InteriorZone At(Vector2 position)
        {
            foreach (var zone in Enabled)
                if (zone._area != null && zone._area.OverlapPoint(position)) return zone;
            return null;
        }

        public Bounds Area =>
            _area != null ? _area.bounds : new Bounds(transform.position, new Vector3(3f, 3f, 0f));

        void Awake()
        {
            _area = GetComponent<Collider2D>();
            // Forced to a trigger so the enter and exit callbacks fire.
            _area.isTrigger = true;
        }

        void OnEnable()
        {
            Enabled.Add(this);
            Environment.LookOver.Add(Step);
        }

        void OnDisable()
        {
            // A re-enabled zone counts overlaps from zero.
            _overlaps = 0;
            Occupied.Remove(this);
            Enabled.Remove(this);
        }

        /// <summary>
        /// Accepts colliders on the character's own Rigidbody2D, or any collider when it has none.
        /// </summary>
        static bool OwnBody(Collider2D other)
        {
            var body = other.GetComponentInParent<Player.Character>();
            var rb = body != null ? body.GetComponent<Rigidbody2D>() : null;
            return rb == null || other.attachedRigidbody == rb;
        }

        void OnTriggerEnter2D(Collider2D other)
        {
            if (!enabled || other.isTrigger || !Player.PlayerMovement.Mine(other.GetComponentInParent<Player.Character>()) || !OwnBody(other)) return;
            // Only the first collider counts as entering.
            if (_overlaps++ > 0) return;
            // Removing first moves a re-entered zone to the top.
            Occupied.Remove(this);
            Occupied.Add(this);
            _last = this;
            var snapshot = insideSnapshot != null ? insideSnapshot : AudioMix.Inside;
            if (snapshot != null) snapshot.TransitionTo(snapshotTime);
        }

        void OnTriggerExit2D(Collider2D other)
        {
            if (other.isTrigger || !Player.PlayerMovement.Mine(other.GetComponentInParent<Player.Character>()) || !OwnBody(other)) return;
            _overlaps = Mathf.Max(0, _overlaps - 1);
            if (_overlaps > 0) return;
            Occupied.Remove(this);
            // Still inside another zone: it rules, and no snapshot changes.
            if (Current != null)
            {
                _last = Current;
                return;
            }
            var snapshot = outsideSnapshot != null ? outsideSnapshot : AudioMix.Outside;
            if (snapshot != null) snapshot.TransitionTo(snapshotTime);
        }

        void OnDrawGizmos()
        {
            var area = _area != null ? _area : GetComponent<Collider2D>();
            if (area == null) return;
            Gizmos.color = new Color(0.9f, 0.7f, 0.4f, 0.4f);
            Gizmos.DrawWireCube(area.bounds.center, area.bounds.size);
        }
    }
}
