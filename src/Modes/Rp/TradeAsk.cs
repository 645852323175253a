using Interaction;
using Net;
using Player;
using RP.Economy;
using UI.Pixel;
using UnityEngine;

namespace Modes.Rp
{
    /// <summary>
    /// The interaction that lets one player ask another to trade. Lives on the other player's GameObject and is only added while
    /// trading is on. The interaction itself touches nothing: it asks the server, and the trade opens when the server says so.
    /// </summary>
    public sealed class TradeAsk : MonoBehaviour, IInteractable, IRequestsItself
    {
        public const string Child = "TradeAsk";
        /// <summary>
        /// The setter ignores writes. The prompt shows only for another living player, while no
        /// trade is open and no pixel game is up.
        /// </summary>
        public bool Interactable { get { return isActiveAndEnabled && PlayerTradeNet.On && _body != null && _body.IsAlive && Them != null && !Them.IsLocal && PlayerTradeNet.Current == null && !PixelGameHost.IsOpen; } set { } }
        /// <summary>
        /// Shows "Trade back" when this player is the one whose ask is pending.
        /// </summary>
        public string InteractionText { get { return PlayerTradeNet.AskedBy != null && Them?.Name == PlayerTradeNet.AskedBy ? "Trade back" : "Trade"; } }
        public Vector3? PromptAt { get { return transform.position + Vector3.up * 1.6f; } }
        public float ReachBehind { get { return 0.1f; } }

        Player.Character _body;

        private void Awake() { _body = GetComponentInParent<Player.Character>(); }

        private PlayerSlot Them { get { return _body != null ? Roster.ByBody(_body) : null; } }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        /// <summary>
        /// The local player acts, with no option chosen.
        /// </summary>
        public void OnInteracted() { Interact(Roster.Local?.Body, -1); }
        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable) return;
            PlayerSlot them = Them;
            if (them != null) PlayerTradeNet.AskTrade(them.Account);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() { Character.Woke -= Woke; Character.Woke += Woke; }

        private static void Woke(Character who)
        {
            // Only characters that wake while trading is on get the prompts.
            if (who == null || !PlayerTradeNet.On) return;
            // The child name guards against adding the prompt twice.
            if (who is PlayerMovement && who.transform.Find(Child) == null) Add<TradeAsk>(who, Child);
            // Merchants of a settled shop also get a shelf prompt.
            Merchant m = who.GetComponent<Merchant>();
            if (m != null && PlayerTradeNet.Settled(m.Key) && who.transform.Find(ShelfAsk.Child) == null) Add<ShelfAsk>(who, ShelfAsk.Child);
            // Any waking character may start the watcher; Watch does nothing except on the
            // deciding side.
            PlayerTradeNet.Run();
        }

        private static void Add<T>(Player.Character who, string name) where T : Component
        {
            // Created at runtime and kept out of scene saves.
            var go = new GameObject(name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(who.transform, false);
            // Same layer as the character it hangs from.
            go.layer = who.gameObject.layer;
            var c = go.AddComponent<CircleCollider2D>();
            c.isTrigger = true; c.radius = 0.5f;
            go.AddComponent<T>();
        }
    }

    /// <summary>
    /// The interaction that opens the board of goods players have left for sale at a merchant of a settled shop.
    /// </summary>
    public sealed class ShelfAsk : MonoBehaviour, IInteractable, IRequestsItself
    {
        public const string Child = "Shelf";
        private Merchant _m;
        private Player.Character _body;
        /// <summary>
        /// A merchant without a Character body still allows the prompt.
        /// </summary>
        public bool Interactable { get { return isActiveAndEnabled && PlayerTradeNet.On && _m != null && (_body == null || _body.IsAlive) && !PixelGameHost.IsOpen; } set { } }
        public string InteractionText { get { return "Goods for sale"; } }
        public Vector3? PromptAt { get { return transform.position + Vector3.up * 1.6f; } }
        public float ReachBehind { get { return 0.05f; } }

        private void Awake() { _m = GetComponentInParent<Merchant>(); _body = GetComponentInParent<Player.Character>(); }
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() { Interact(Roster.Local?.Body, -1); }
        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable) return;
            ShelfBoard.Open(_m);
        }
    }
}
