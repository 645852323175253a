using Interaction;
using Player;
using RP.Stations;
using UI.Pixel;
using UnityEngine;

namespace RP.Glue
{
    /// <summary>
    /// A bench, a counter or a pile in the world: its plan id names it to the station server,
    /// which it joins through <see cref="StationHost"/> while enabled. Using it opens its board;
    /// the looks, when it has them, follow the server's state.
    /// </summary>
    public class CraftStation : MonoBehaviour, IInteractable
    {
        [Tooltip("The station type, as stations.json names it.")]
        public string stationType = "";
        [Tooltip("Unique among the stations: the key the server knows it by comes from it.")]
        public string planId = "";
        [Tooltip("The trader of a shop counter; empty for a bench.")]
        public string trader = "";
        [Tooltip("The owner's account; empty is open to anyone.")]
        public string ownerAccount = "";
        [Tooltip("One object per state the server reports; only the one of the state now is shown.")]
        public GameObject[] stateLooks;

        int _shown = -1;
        bool _started;

        public string Id => planId;
        public ulong Key => StationKeys.Of(planId);
        /// <summary>The owner's actor id; 0 for none.</summary>
        public ulong Owner => string.IsNullOrEmpty(ownerAccount) ? 0 : ActorIds.Of(ownerAccount);
        public bool IsCounter => !string.IsNullOrEmpty(trader);

        /// <summary>A station added by code gets its fields after AddComponent has enabled it, so
        /// the first registration waits for Start; later enables register at once.</summary>
        void Start()
        {
            _started = true;
            OnEnable();
        }

        void OnEnable()
        {
            if (_started) StationHost.Ensure().Register(this);
        }

        void OnDisable()
        {
            if (StationHost.Active != null) StationHost.Active.Unregister(this);
        }

        /// <summary>Shows the look of a state: that one object on, the others off; a state with no
        /// look shows the first.</summary>
        public void ShowState(int look)
        {
            if (stateLooks == null || stateLooks.Length == 0) return;
            if (look < 0 || look >= stateLooks.Length || stateLooks[look] == null) look = 0;
            if (look == _shown) return;
            _shown = look;
            for (int i = 0; i < stateLooks.Length; i++)
                if (stateLooks[i] != null) stateLooks[i].SetActive(i == look);
        }

        // ---------------------------------------------------------------- interaction

        public bool Interactable { get => isActiveAndEnabled && !PixelGameHost.IsOpen; set { } }

        public string InteractionText
        {
            get
            {
                var names = StationHost.Active != null ? StationHost.Active.Names : null;
                if (IsCounter) return names != null ? names.Trader(trader) : StationNames.Spaced(trader);
                return names != null ? names.Station(stationType) : StationNames.Spaced(stationType ?? "");
            }
        }

        /// <summary>Looking at it asks for its state ahead, so the board opens on fresh numbers.</summary>
        public void OnInteractionBegin()
        {
            if (StationHost.Active != null) StationHost.Active.Prefetch(this);
        }

        public void OnInteractionEnd() { }

        public void OnInteracted()
        {
            StationHost.Ensure().OpenHere(this);
        }

        public void Interact(Character actor, int option)
        {
            StationHost.Ensure().Use(this, actor);
        }
    }
}
