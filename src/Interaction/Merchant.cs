using System.Collections.Generic;
using Net.Items;
using Player;
using RP.Items;
using Saving;
using Storage;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// A trader: the keeper of a stock and purse kept under its key by MerchantState. Opens the trade screen,
    /// holds the keeper still while dealing, and calls out a seller recognised as a thief.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Merchant : MonoBehaviour, IInteractable, IRequestsItself, IStorageHost
    {
        /// <summary>
        /// One merchant per key: the last one enabled under a key takes it.
        /// </summary>
        static readonly Dictionary<string, Merchant> ByKey = new Dictionary<string, Merchant>(System.StringComparer.Ordinal);

        /// <summary>How near the castle a merchant trades at the castle's prices.</summary>
        public const float CastleReach = 40f;

        static GameObject _castle;
        static UnityEngine.SceneManagement.Scene _castleScene;

        [Tooltip("What they trade as: a merchants.json id - Innkeeper, Smith, Craftsman, Farmer.")]
        public string kind = "Innkeeper";

        [Tooltip("Their lasting id in the world file - their stock and purse are kept by it. Empty: where they stand in the scene.")]
        public string id = "";

        [Tooltip("What the trade screen calls them. Empty: the kind's name.")]
        public string title = "";

        [Tooltip("Where they trade, for the prices: a merchants.json place (sasovpodhradie, sasovcastle, ladomer). Empty: the village their key names, else the castle or village they stand in. Set it here (on every machine), not at runtime.")]
        public string place = "";

        Character _body;
        NpcBrain _brain;
        Damagable _hurt;
        bool _open;
        int _held;
        bool _tookHold;
        Character _telling;
        int _tellingWorth;
        bool _enabled = true;
        readonly Dictionary<Character, int> _toldOn = new Dictionary<Character, int>();

        /// <summary>
        /// The statics survive a domain-reload-disabled play mode, where field initializers do not
        /// run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ByKey.Clear();
            _castle = null;
            _castleScene = default;
        }

        /// <summary>The live merchants by key (OnEnable / OnDisable).</summary>
        public static Merchant Find(string key)
        {
            // A destroyed merchant still listed counts as none.
            return key != null && ByKey.TryGetValue(key, out Merchant merchant) && merchant != null ? merchant : null;
        }

        /// <summary>Everyone currently seated to trade.</summary>
        public static IEnumerable<Merchant> All => ByKey.Values;

        string _key;

        /// <summary>The id this merchant's stock and purse are kept under.</summary>
        public string Key => _key ?? (_key = MakeKey());

        /// <summary>The kind named, as traded at this merchant's place: merchants.json.</summary>
        public MerchantKind Kind => MerchantBook.KindAt(kind, Place);

        string _place;
        Vector2 _placedAt;
        bool _placeByWhere;

        /// <summary>The place this one trades in, for the prices: the set <see cref="place"/>, else the place the key names,
        /// else the castle or village they stand in - read again once they have walked off from where it was read.</summary>
        public string Place
        {
            get
            {
                // A set or key-given place is kept for good. One read from position is kept until
                // they are more than 5 units away (25 squared).
                if (_place != null && (!_placeByWhere || ((Vector2)transform.position - _placedAt).sqrMagnitude <= PlaceReach * PlaceReach))
                {
                    return _place;
                }
                _placeByWhere = false;
                if (!string.IsNullOrEmpty(place))
                {
                    return _place = MerchantBook.Fold(place);
                }
                string kept = MerchantBook.PlaceOfKey(Key);
                if (kept != null)
                {
                    return _place = kept;
                }
                _placeByWhere = true;
                _placedAt = transform.position;
                return _place = Where(_placedAt);
            }
        }

        /// <summary>Beyond this distance from where the place was read, it is read again.</summary>
        const float PlaceReach = 5f;

        /// <summary>The place at a point: the castle when near it, else the nearest village with prices of its own. "" none.</summary>
        static string Where(Vector2 at)
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // The castle is looked up by name only when the active scene changes.
            if (_castleScene != scene)
            {
                _castleScene = scene;
                _castle = GameObject.Find("SasovCastle");
            }
            // Within 40 units, compared squared: 1600.
            if (_castle != null && ((Vector2)_castle.transform.position - at).sqrMagnitude <= CastleReach * CastleReach)
            {
                return MerchantBook.Fold("SasovCastle");
            }
            string village = Law.Reputation.VillageName(Law.Reputation.VillageAt(at, 15f));
            // Only a village within 15 units that has prices of its own counts.
            return MerchantBook.Place(village) != null ? MerchantBook.Fold(village) : "";
        }

        /// <summary>The stock and purse kept for this merchant.</summary>
        public MerchantState State => MerchantState.Of(Key, Kind);

        /// <summary>Whoever stands behind this table (no body: this behaviour is its own).</summary>
        public Character Person => _body;

        string MakeKey()
        {
            if (!string.IsNullOrEmpty(id))
            {
                // The prefix tells where the key came from. By position it is quarter units, so
                // (10.3, -2.1) gives "p:41,-8".
                return "m:" + id;
            }
            string saved = SaveId.Of(gameObject);
            return string.IsNullOrEmpty(saved)
                ? "p:" + Mathf.RoundToInt(transform.position.x * 4f) + "," + Mathf.RoundToInt(transform.position.y * 4f)
                : "s:" + saved;
        }

        void Awake()
        {
            _body = GetComponentInParent<Character>();
            _brain = _body as NpcBrain;
            // A trigger is added only when there is no collider, so the merchant can be found for
            // interaction.
            if (GetComponent<Collider2D>() == null)
            {
                var trigger = gameObject.AddComponent<CircleCollider2D>();
                trigger.isTrigger = true;
                trigger.radius = 0.5f;
            }
        }

        void OnEnable()
        {
            ByKey[Key] = this;
        }

        void OnDisable()
        {
            // Removes the entry only if it is still this one, so a merchant that took the key
            // since is kept.
            if (ByKey.TryGetValue(Key, out Merchant also) && also == this)
            {
                ByKey.Remove(Key);
            }
            // Disabling ends any hold on the keeper.
            LetGo();
        }

        /// <summary>Seats a kind of merchant on a standing body. The key names whose table this is; the title is what the screen calls the keeper, the place the town the prices answer to. Null: no body, or no such kind.</summary>
        public static Merchant Seat(GameObject npc, string kind, string key, string title = null, string place = null)
        {
            var body = npc != null ? npc.GetComponentInParent<Character>() : null;
            if (body == null || MerchantBook.Kind(kind) == null || string.IsNullOrEmpty(key))
            {
                return null;
            }
            if (!body.TryGetComponent(out Merchant merchant))
            {
                merchant = body.gameObject.AddComponent<Merchant>();
            }
            // Re-keying a body reseats it.
            if (ByKey.TryGetValue(merchant.Key, out Merchant was) && was == merchant)
            {
                ByKey.Remove(merchant.Key);
            }
            merchant.kind = kind;
            merchant.title = title ?? "";
            merchant._key = key;
            merchant.place = place ?? merchant.place;
            // Cleared so Place is read again for the new key and place.
            merchant._place = null;
            // A disabled merchant is listed later by OnEnable, under the key just set.
            if (merchant.isActiveAndEnabled)
            {
                ByKey[key] = merchant;
            }
            if (Net.Authority.Online && Net.Authority.Decides)
            {
                TradeNet.Seated(merchant);
            }
            return merchant;
        }

        /// <summary>Seats a villager at the merchant kind of his trade, keyed by his household and rank. Null when trading is off or the trade has no kind.</summary>
        public static Merchant Seat(GameObject npc, VillageBook.Trade trade, string household, int rank)
        {
            if (!Modes.GameModes.Allows(Modes.Feature.Trading))
            {
                return null;
            }
            MerchantKind kind = MerchantBook.ForTrade(trade);
            if (kind == null)
            {
                return null;
            }
            // Household "mill", rank 2 gives the key "v:mill/2".
            return Seat(npc, kind.Id, "v:" + household + "/" + rank);
        }

        public bool Interactable
        {
            get => _enabled && isActiveAndEnabled && Modes.GameModes.Allows(Modes.Feature.Trading) && Kind != null && Willing && !PixelGameHost.IsOpen;
            // Only the switch is set; the getter still checks trading, kind, willingness and open
            // screens.
            set => _enabled = value;
        }

        /// <summary>Whether the keeper will trade now: alive, no bandit, and neither fighting nor asleep.</summary>
        public bool Willing => _body == null || _body.IsAlive && _body.faction != Core.Enums.Faction.Bandit
                                && (_brain == null || !_brain.Engaged && !_brain.Asleep);

        /// <summary>Whether the keeper turns <paramref name="who"/> away.</summary>
        public bool Shuns(Character who)
        {
            return _brain != null && Law.Reputation.Shuns(_brain, who);
        }

        /// <summary>How much the keeper has heard of <paramref name="who"/>'s stealing, 0 to 1. Only players are known for it.</summary>
        public float HeardOfTheft(Character who)
        {
            if (!(who is PlayerMovement))
            {
                return 0f;
            }
            Law.Known known = _brain != null
                ? _brain.HeardOf(who)
                : Law.Reputation.Heard(Law.Reputation.VillageAt(transform.position, 15f), who);
            return Mathf.Clamp01(known.Stole);
        }

        public uint Village => StolenGoods.VillageMark(StolenGoods.VillageOf(_brain, transform.position));

        public uint Self => StolenGoods.OwnerMark(_body);

        public uint House
        {
            get
            {
                Environment.PrivateArea area = _brain != null ? Environment.PrivateArea.At(_brain.Home) : null;
                // 0 when the keeper has no home area.
                return area != null ? Storage.StorageLaw.NameHash(area.Key) : 0u;
            }
        }

        public string InteractionText => "Trade";

        public Vector3? PromptAt => transform.position + Vector3.up * 1.6f;

        public float ReachBehind => 0.05f;

        public void OnInteractionBegin()
        {
        }

        public void OnInteractionEnd()
        {
        }

        public void OnInteracted()
        {
            Character body = Net.Roster.Local != null ? Net.Roster.Local.Body : null;
            // With no roster body, the scene's player is used.
            Interact(body != null ? body : PlayerMovement.Find(), -1);
        }

        /// <summary>Opens the trade for <paramref name="actor"/>: a client asks the host; a shunned one is only greeted.</summary>
        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable)
            {
                return;
            }
            if (Net.Authority.IsClient)
            {
                // The host decides, shunning included; a client does nothing more here.
                TradeNet.Ask(this, actor);
                return;
            }
            if (Shuns(actor))
            {
                _brain.Welcome(actor);
                return;
            }
            // The keeper is held only if the screen really opened.
            if (StorageWindow.OpenWith(this, actor, new MerchantLink(this, actor)))
            {
                Hold(actor);
            }
        }

        /// <summary>The keeper knows <paramref name="what"/> for stolen: once a day per seller, he calls out on them.</summary>
        public void Recognised(Character seller, ItemStack what)
        {
            // Only the deciding machine calls out, and only one call-out waits at a time.
            if (!Net.Authority.Decides || seller == null || _telling != null || !Law.Justice.IsSubject(seller))
            {
                return;
            }
            int today = StolenGoods.Today;
            // Each seller is called out on at most once per day.
            if (_toldOn.TryGetValue(seller, out int told) && told == today)
            {
                return;
            }
            _toldOn[seller] = today;
            _telling = seller;
            // Reference value, floored at 0, times count, floored at 1: ref 12 × 3 = 36, and ref
            // -1 gives 0.
            _tellingWorth = Mathf.Max(0, MerchantBook.Ref(Kind, what.Id, what.Tag)) * Mathf.Max(1, what.Count);
            // The report comes from CallOut a moment later, not within this call.
            Invoke(nameof(CallOut), 0.05f);
        }

        void CallOut()
        {
            Character thief = _telling;
            // Cleared first, so an early return still leaves room for the next seller.
            _telling = null;
            if (thief == null || _body == null || !_body.IsAlive)
            {
                return;
            }
            // The trade is torn down before the theft is reported.
            LetGo();
            if (ReferenceEquals(StorageWindow.Showing, this))
            {
                StorageWindow.Board?.Abort();
            }
            TradeNet.Drop(this);
            Law.Justice.Report(Law.Offence.Theft, thief, null, transform.position, _tellingWorth, _brain);
        }

        /// <summary>Keeps the keeper still, facing the buyer, while a trade is open.</summary>
        public void Hold(Character buyer)
        {
            if (!Net.Authority.Decides || _body == null || !_body.IsAlive)
            {
                return;
            }
            // Counts open trades. Control is taken on the first only, and never from a body that
            // is already scripted.
            if (_held++ == 0 && !_body.IsScripted)
            {
                _body.TakeScriptControl();
                _tookHold = true;
                _hurt = _body.GetComponent<Damagable>();
                // Striking the keeper ends the trade.
                _hurt?.onDamaged.AddListener(Struck);
            }
            if (_tookHold && buyer != null)
            {
                _body.ScriptLookAt(buyer.transform);
            }
        }

        /// <summary>One trade fewer; the last one lets the keeper go.</summary>
        public void Let()
        {
            // An extra Let is ignored, so the count never goes below 0.
            if (_held <= 0)
            {
                return;
            }
            if (--_held == 0)
            {
                LetGo();
            }
        }

        void LetGo()
        {
            // Ends every hold at once, whatever the count.
            _held = 0;
            _hurt?.onDamaged.RemoveListener(Struck);
            _hurt = null;
            // Gives back only the control this took.
            if (_tookHold && _body != null && _body.IsScripted)
            {
                _body.ReleaseScriptControl(false);
            }
            _tookHold = false;
        }

        void Struck()
        {
            LetGo();
            if (ReferenceEquals(StorageWindow.Showing, this))
            {
                StorageWindow.Board?.Abort();
            }
            TradeNet.Drop(this);
        }

        public Storage.StorageModel Model => State?.Stock;

        public string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(title))
                {
                    return title;
                }
                return Kind?.En ?? "Merchant";
            }
        }

        public PixelPaint Picture => null;

        public string OwnerName => "";

        public Storage.Ownership WhoseTo(Character who)
        {
            return Storage.Ownership.Nobodys;
        }

        public Character Victim()
        {
            return null;
        }

        public Lock LockPart => null;

        public bool IsOpen => _open;

        public void Opened(bool open)
        {
            bool was = _open;
            _open = open;
            // Acts only on open turning to closed; repeated closes do nothing.
            if (!was || open)
            {
                return;
            }
            // A client tells the host, which lets the keeper go.
            if (Net.Authority.IsClient)
            {
                TradeNet.Closed(this);
                return;
            }
            Let();
        }

        public void Turned(bool open)
        {
        }

        MonoBehaviour IStorageHost.Body => this;
    }
}
