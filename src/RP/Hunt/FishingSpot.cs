/*
 * A single trigger that lasts across scenes and follows the local player. A few times a second,
 * Update checks that the player is alive, Preserve.On holds, no cast is running and the player is
 * tackled. It then calls Find, which searches rings outward for water at least 0.3 deep, moves the
 * spot to the bank and stores the cast point in _cast. The collider is enabled only while a spot
 * is found, and Interact hands the stored point to Angler.Cast.
 */
using Environment;
using Interaction;
using Net;
using Player;
using UI.Pixel;
using UnityEngine;

namespace RP.Hunt
{
    /// <summary>
    /// Where the line goes in - on the bank by any water deep enough to fish.
    /// <para>
    /// There is one per game. It moves to the bank near the local player while they are tackled
    /// and there is fishable water within reach; tapping it casts at the water found there.
    /// </para>
    /// </summary>
    public sealed class FishingSpot : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// The only instance; Boot creates it once per run and never in headless runs.
        /// </summary>
        private static FishingSpot _spot;

        private const float Near = 0.8f;    // the nearest the line can be taken in
        private const float Far = 3.2f;     // past this there is nothing to fish for
        /// <summary>
        /// Step is both the spacing between search rings and the closest a bank point may be to the
        /// player.
        /// </summary>
        private const float Step = 0.4f;
        private const float Out = 2.2f;     // the line is cast up to this far into the water
        /// <summary>
        /// Ways directions per ring, 22.5 degrees apart, starting along +x.
        /// </summary>
        private const int Ways = 16;

        private bool _enabled = true;
        private Vector2 _cast;
        private bool _on;
        /// <summary>
        /// Compared against unscaled time, so the search keeps running while the time scale is 0.
        /// </summary>
        private float _next;
        private CircleCollider2D _reach;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _spot = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // DontDestroyOnLoad keeps the object across scenes, so this check stops a second spot
            // being made after later loads.
            if (_spot != null || Core.Headless.Active) return;
            var go = new GameObject("Fishing Spot") { layer = 2 /* Ignore Raycast */ };
            DontDestroyOnLoad(go);
            _spot = go.AddComponent<FishingSpot>();
        }

        private void Awake()
        {
            // The trigger starts disabled; Update switches it on only while a spot is found.
            _reach = gameObject.AddComponent<CircleCollider2D>();
            _reach.isTrigger = true;
            _reach.radius = 0.5f;
            _reach.enabled = false;
        }

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.3f;           // the water search runs a few times a second

            var me = Roster.Local?.Body;
            bool on = false;
            Vector2 bank = default;

            if (me != null && me.IsAlive && Preserve.On && !Angler.Casting
                && Fishing.Tackled(CharacterInventory.Of(me), out _)
                && Find(me.transform.position, out bank, out _cast))
            {
                transform.position = new Vector3(bank.x, bank.y, 0f);
                on = true;
            }

            // The collider is touched only when the state changes, not on every search.
            if (on != _on) { _on = on; _reach.enabled = on; }
        }

        /// <summary>Searches outward from <paramref name="at"/> for fishable water: where to stand,
        /// and where the line goes in.</summary>
        private static bool Find(Vector2 at, out Vector2 bank, out Vector2 cast)
        {
            bank = at; cast = at;
            // The nearest ring wins, and within a ring the first fishable direction
            // counterclockwise from +x wins.
            for (float reach = Near; reach <= Far; reach += Step)
                for (int i = 0; i < Ways; i++)
                {
                    float a = i * Mathf.PI * 2f / Ways;
                    var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    Vector2 spot = at + dir * reach;
                    if (!Fishable(spot)) continue;

                    // Stand off the edge itself, not at it - and cast from out over the deep.
                    bank = at + dir * Mathf.Max(Step, reach - 0.5f);
                    cast = spot;
                    // Tries 2.2, 1.7, 1.2, 0.7 and 0.2 beyond the edge and keeps the farthest
                    // point that is still fishable, otherwise the edge point itself.
                    for (float further = Out; further > 0f; further -= 0.5f)
                    {
                        Vector2 c = spot + dir * further;
                        if (Fishable(c)) { cast = c; break; }
                    }
                    return true;
                }
            return false;
        }

        private static bool Fishable(Vector2 at) => WaterArea.DepthAt(at) >= 0.3f;

        #region IInteractable

        public bool Interactable
        {
            // The setter changes only _enabled; the getter also needs a found spot, no open board
            // and no running cast.
            get => _enabled && _on && !PixelGameHost.IsOpen && !Angler.Casting;
            set => _enabled = value;
        }

        public string InteractionText => "Fish";
        public Vector3? PromptAt => transform.position + Vector3.up * 0.6f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        /// <summary>
        /// A tap acts for the local player's body; the option is -1 and Interact does not use it.
        /// </summary>
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);
        public bool CanInteract(Character actor) => Interactable && actor != null;

        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable) return;
            Angler.Cast(actor, _cast);
        }

        #endregion
    }
}
