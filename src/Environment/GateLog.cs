using Interaction;
using Net.Wire;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A bar log lying on the ground by a gate. Anyone alive, within reach and standing at its height
    /// can pick it up.
    ///
    /// A log laid in a scene takes its key from where it lies; one spawned at run time is handed its
    /// key, and is destroyed rather than hidden when it goes. One spawned for another heavy put down
    /// lies as that heavy's own body, and taking it up takes that heavy.
    /// </summary>
    public class GateLog : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// One pixel is 1/32 of a unit, matching the sprite's 32 pixels per unit. At 46 pixels the
        /// log is 1.4375 units long.
        /// </summary>
        const float Pixel = 0.03125f;
        const int Length = 46;

        /// <summary>
        /// Set only while Spawn builds a log, so Awake keeps the handed key instead of deriving one
        /// from position.
        /// </summary>
        static bool _spawning;
        static Sprite _look;

        public WorldKey Key { get; private set; }

        /// <summary>Made at run time rather than laid in the scene.</summary>
        public bool Spawned { get; private set; }

        /// <summary>What taking it up takes: the bar log, or the other heavy it lies as.</summary>
        public Player.Heavy Heavy => _heavy != null ? _heavy : BarLogs.Log;

        /// <summary>The heavy other than the log whose body this is; null for a log.</summary>
        Player.Heavy _heavy;

        public bool Interactable { get; set; } = true;

        public string InteractionText =>
            Heavy != null && !string.IsNullOrEmpty(Heavy.takeText) ? Heavy.takeText : "Pick up";

        internal static GateLog Spawn(WorldKey key, Vector2 at, bool fell, Player.Heavy heavy = null)
        {
            // Another heavy than the log lies as the body it leaves where it is put down.
            Player.Heavy other = heavy != null && heavy != BarLogs.Log && heavy.lies != null ? heavy : null;
            var go = other != null ? Instantiate(other.lies) : new GameObject("Gate Log");
            go.hideFlags = HideFlags.DontSave;
            // Kept inactive until Key and Spawned are set, so Awake and OnEnable run only after
            // both are set.
            go.SetActive(false);
            go.transform.position = at;
            _spawning = true;
            var log = go.AddComponent<GateLog>();
            log.Key = key;
            log.Spawned = true;
            log._heavy = other;
            go.SetActive(true);
            _spawning = false;
            if (other != null) return log;
            // Headless machines play no sound. A log that fell gets the falling sound, and any
            // other gets the drop.
            if (fell && !Core.Headless.Active)
                Audio.SoundSets.Play("World/Wood/Fall", at, 0.8f, 14f, Random.Range(0.9f, 1.05f), Audio.AudioBus.World);
            else if (!Core.Headless.Active)
                Audio.SoundSets.Play("World/Drop/Wood", at, 0.7f, 12f, Random.Range(0.85f, 1f), Audio.AudioBus.World);
            return log;
        }

        void Awake()
        {
            // A scene log's key is its position in whole pixels. For example, (2.5, -1) gives
            // "glog:80,-32", and two logs on the same pixel share a key.
            if (!_spawning)
                Key = WorldKey.Of("glog:" + Mathf.RoundToInt(transform.position.x * 32f) + "," +
                                  Mathf.RoundToInt(transform.position.y * 32f));

            // Another heavy's body is drawn as it is.
            if (_heavy == null)
            {
                var sr = GetComponent<SpriteRenderer>();
                if (sr == null) sr = gameObject.AddComponent<SpriteRenderer>();
                sr.sprite = Look();
                sr.spriteSortPoint = SpriteSortPoint.Pivot;
            }

            var box = GetComponent<BoxCollider2D>();
            if (box == null) box = gameObject.AddComponent<BoxCollider2D>();
            box.isTrigger = true;
            box.size = new Vector2(Length * Pixel, 0.5f);
            box.offset = new Vector2(0f, 0.1f);
        }

        void OnEnable()
        {
            // Registers only in play mode. OnDisable unregisters either way.
            if (Application.isPlaying) BarLogs.Register(this);
        }

        void OnDisable() => BarLogs.Unregister(this);

        internal void Gone()
        {
            // A spawned log has no place in the scene to come back to, so it is destroyed. A scene
            // log is only switched off and keeps its key.
            if (Spawned)
            {
                Destroy(gameObject);
                return;
            }
            gameObject.SetActive(false);
        }

        public void OnInteractionBegin() { }

        public void OnInteractionEnd() { }

        public void OnInteracted() => Interact(Player.PlayerMovement.Find(), -1);

        /// <summary>
        /// The actor must be able to carry, not carrying this heavy already, and must stand within
        /// 1.8 units.
        /// </summary>
        public bool CanInteract(Player.Character actor) =>
            Interactable && isActiveAndEnabled && actor != null && actor.IsAlive && actor.Carrying != null &&
            Heavy != null && actor.Carrying.Load != Heavy &&
            ((Vector2)actor.transform.position - (Vector2)transform.position).sqrMagnitude < 1.8f * 1.8f &&
            Reaches(actor);

        /// <summary>Whether the actor stands on foot at the height the log lies at.</summary>
        internal bool Reaches(Player.Character actor)
        {
            Vector2 at = transform.position;
            // The floor is the higher of the cliff height (when any cliffs exist) and the building
            // floor. A mounted actor never reaches.
            float floor = Mathf.Max(Cliff.All.Count > 0 ? Cliff.HeightAt(at) : 0f, Building.FloorAt(at));
            return !actor.Mounted && Mathf.Abs(actor.standingHeight - floor) <= 0.5f;
        }

        public void Interact(Player.Character actor, int option)
        {
            if (CanInteract(actor)) BarLogs.PickUp(this, actor);
        }

        static Sprite Look()
        {
            // Built once and shared by every log.
            if (_look != null) return _look;

            var bands = new[] { Fence.Edge, Fence.PlankSide, Fence.Plank, Fence.Plank, Fence.PlankTop, Fence.Edge };
            int w = bands.Length;
            var face = new Color32[Length * w];
            for (int x = 0; x < Length; x++)
            for (int y = 0; y < w; y++)
            {
                bool end = x == 0 || x == Length - 1;
                // The end columns are clear in their top and bottom rows, which rounds the log's
                // corners.
                Color32 colour = !end ? bands[y] : (y != 0 && y != w - 1 ? Fence.Edge : default(Color32));
                // Hashing x/3 and x/5 groups the grain into streaks of 3 and 5 columns, the same
                // on every machine.
                if (!end && y == 2 && Fence.Hash((uint)(x / 3 * 7 + 11)) % 4 == 0) colour = Fence.PlankPale;
                else if (!end && y == 1 && Fence.Hash((uint)(x / 5 * 13 + 3)) % 5 == 0) colour = Fence.PlankDark;
                face[y * Length + x] = colour;
            }

            var t = new Texture2D(Length, w, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "Gate Log";
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels32(face);
            t.Apply(false);

            // The pivot sits at the bottom centre, so Pivot sorting orders the log by where it
            // touches the ground.
            _look = Sprite.Create(t, new Rect(0f, 0f, Length, w), new Vector2(0.5f, 0f), 32f, 0, SpriteMeshType.FullRect);
            _look.hideFlags = HideFlags.DontSave;
            return _look;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.8f, 0.55f, 0.25f, 0.9f);
            Vector3 c = transform.position;
            Gizmos.DrawLine(c + Vector3.left * Length * Pixel * 0.5f, c + Vector3.right * Length * Pixel * 0.5f);
        }
    }
}
