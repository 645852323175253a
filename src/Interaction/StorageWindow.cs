using System.Collections.Generic;
using Net.Items;
using Player;
using Storage;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Interaction
{
    /// <summary>The container window: opens a container's storage board over the pixel overlay for one carrier. It closes when the
    /// carrier walks out of reach, gets hurt or the container goes away. Theft from a local link goes to the town's law. A locked
    /// container the player chose to pick is handed to lockpicking after the window closes.</summary>
    public sealed class StorageWindow : MonoBehaviour
    {
        /// <summary>How close the carrier has to stay to the container; past it the window closes.</summary>
        public const float Reach = 3f;

        /// <summary>
        /// One window serves the whole game and outlives scene loads, because its object is made
        /// with DontDestroyOnLoad.
        /// </summary>
        private static StorageWindow _instance;
        private IStorageHost _host;
        private Character _actor;
        private StorageBoard _board;
        private IStorageLink _link;
        private LocalStorageLink _local;
        private Damagable _hurt;
        private Collider2D _footprint;
        private IStorageHost _toPick;
        private Character _picker;
        private bool _picking;

        /// <summary>Each container's last focus, so the window takes up where it left off.</summary>
        static readonly Dictionary<MonoBehaviour, StorageScreen.FocusMemo> Memos = new Dictionary<MonoBehaviour, StorageScreen.FocusMemo>();
        /// <summary>
        /// A reused scratch list, because Memos can't have keys removed while its keys are being
        /// enumerated.
        /// </summary>
        static readonly List<MonoBehaviour> Gone = new List<MonoBehaviour>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Statics can outlive a play session when domain reload is off, so they are cleared
            // before anything else initialises.
            _instance = null;
            Memos.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            SceneManager.sceneUnloaded -= Unloaded;
            SceneManager.sceneUnloaded += Unloaded;
        }

        // The memos go with the scene.
        static void Unloaded(Scene scene)
        {
            // Memos are keyed by components of the scene being unloaded, so they can't be used
            // again.
            Memos.Clear();
        }

        /// <summary>The open window's board; null with the window closed.</summary>
        public static StorageBoard Board => _instance != null ? _instance._board : null;

        /// <summary>The open window's link; null between openings.</summary>
        public static IStorageLink Link => _instance != null && _instance._board != null ? _instance._link : null;

        /// <summary>The container behind the open window; null between openings.</summary>
        public static IStorageHost Showing => _instance != null && _instance._board != null ? _instance._host : null;

        /// <summary>Opens the container's window for the carrier. A client asks the host for a chest instead. False when the pixel
        /// overlay or lockpicking is already busy.</summary>
        public static bool Open(IStorageHost host, Character actor)
        {
            // With the pixel overlay or lockpicking busy, nothing opens, so at most one board
            // shows at a time.
            if (host == null || host.Body == null || actor == null || PixelGameHost.IsOpen || Lockpicking.IsOpen) return false;
            // A client's chest answers through the network, and the window opens later through
            // OpenWith. Other hosts still open locally.
            if (Net.Authority.IsClient && host is Chest chest) return ContainersNet.Ask(chest, actor);
            return Make().Show(host, actor, null);
        }

        /// <summary>Opens the container's window over a given link, such as the one a network answer brings.</summary>
        public static bool OpenWith(IStorageHost host, Character actor, IStorageLink link)
        {
            if (host == null || host.Body == null || actor == null || link == null || PixelGameHost.IsOpen || Lockpicking.IsOpen) return false;
            return Make().Show(host, actor, link);
        }

        /// <summary>The window's component, made on the first use.</summary>
        static StorageWindow Make()
        {
            if (_instance == null) { GameObject shell = new GameObject("Storage Window");
                DontDestroyOnLoad(shell);
                _instance = shell.AddComponent<StorageWindow>();
            }
            return _instance;
        }

        /// <summary>Shows a container's window tied to one carrier and opens the board over the pixel overlay. Without
        /// <paramref name="given"/> a local link over the carrier's bag and the container's model is built.</summary>
        bool Show(IStorageHost host, Character actor, IStorageLink given)
        {
            CharacterInventory bag = CharacterInventory.Of(actor);
            if (bag == null) return false;
            StorageModel model = host.Model;
            LocalStorageLink local = null;
            IStorageLink link = given;
            // Theft is only tracked on a link built here. A given link arrives already set up.
            if (link == null) link = local = new LocalStorageLink(BagStore.Side(bag), model, Chest.ActorId(actor), host.WhoseTo(actor));

            StorageScreen screen = new StorageScreen(link, KeyNames.Shared);
            // Memos are keyed by the container's body, so each container remembers its own focus.
            if (Memos.TryGetValue(host.Body, out StorageScreen.FocusMemo remembered)) screen.Restore(remembered);
            StorageBoard board = new StorageBoard(screen)
            {
                Icons = link is ITradeLink ? new System.Func<string, RP.Items.ItemTag, PixelPaint>(MerchantCatalog.Icon) : StorageCatalog.Icon,
                BoxTitle = host.Title,
                BoxPicture = host.Picture,
                OwnerName = host.OwnerName,
                SideCap = () => Core.Controls.SideCap,
                Carried = () => { bag.RefreshArms(); return bag.CarriedKg; }
            };
            board.Cues.Play = (string set, float volume, float pitch) => Audio.GameSounds.UI(set, volume, pitch);

            if (local != null)
            {
                local.Stolen += Stolen;
                local.Turned += Turned;
            }
            else if (link is RemoteStorageLink net) net.Turned += Turned;
            board.Closed += Closed;
            PixelGameHost.Show(board);
            // The overlay can refuse the board. In that case no state is stored and Board, Link
            // and Showing stay null.
            if (!PixelGameHost.IsOpen) return false;

            _host = host;
            _actor = actor;
            _board = board;
            _link = link;
            _local = local;
            _footprint = host.Body.GetComponent<Collider2D>();
            _hurt = actor.GetComponent<Damagable>();
            _hurt?.onDamaged.AddListener(Hurt);

            // The container only shows as opened when its lock isn't holding.
            if (!model.Lock.Holds) host.Opened(true);
            return true;
        }

        /// <summary>Forwards a local link's theft to <see cref="Theft"/>.</summary>
        void Stolen(IReadOnlyList<StoreResult> taken, LawCall call)
        {
            Theft(_host, _actor, taken, call);
        }

        /// <summary>Reports the goods taken that weren't the taker's to the town's law.</summary>
        public static void Theft(IStorageHost host, Character actor, IReadOnlyList<StoreResult> taken, LawCall call)
        {
            // Nothing is reported when the law call has no one to tell.
            if (host == null || host.Body == null || actor == null || !call.Any || taken == null) return;
            var goods = new List<(ItemData item, int amount)>(taken.Count);
            foreach (StoreResult got in taken)
            {
                StoreResult goods1 = got;
                ItemData item = KeyItems.Item(goods1.What.Id, goods1.What.Tag);
                // Only the share that wasn't the taker's counts. Taking 5 of which 3 were someone
                // else's reports 3.
                if (goods1.NotTheirs > 0) goods.Add((item, goods1.NotTheirs));
            }
            Law.Justice.TookFrom(actor, host.Victim(), host.Body.transform.position, goods);
        }

        /// <summary>The link reported the lid turning; the container follows, and marks itself opened on the first open.</summary>
        void Turned(bool open)
        {
            if (_host == null || _host.Body == null) return;
            // This is read before Turned, which can change IsOpen.
            bool firstHand = !_host.IsOpen;
            _host.Turned(open);
            if (open && firstHand) _host.Opened(true);
        }

        void Closed(StorageBoard board, bool picked)
        {
            // An older board closing late must not tear down the board showing now.
            if (!ReferenceEquals(board, _board)) return; // a stale one, long gone
            // These are copied because Let clears the fields.
            IStorageHost host = _host;
            Character actor = _actor;
            if (host != null && host.Body != null) Memos[host.Body] = board.Screen.Memo;
            // This is read before Let clears _link.
            bool net = _link is RemoteStorageLink;
            Let();
            if (host != null && host.Body != null && host.IsOpen) host.Opened(false);
            if (net && host is Chest wire) ContainersNet.Closed(wire);
            // A locked container the player chose to pick: lockpicking starts once the window is gone.
            if (picked && host != null && host.Body != null && host.LockPart != null && host.LockPart.locked)
            {
                _toPick = host;
                _picker = actor;
                _picking = false;
            }
        }

        void Let()
        {
            // Unhooking here stops a later hit from aborting a different board.
            _hurt?.onDamaged.RemoveListener(Hurt);
            _hurt = null;
            if (_local != null)
            {
                _local.Stolen -= Stolen;
                _local.Turned -= Turned;
            }
            if (_link is RemoteStorageLink net) net.Turned -= Turned;
            _link = null;
            _local = null;
            _board = null;
            _host = null;
            _actor = null;
            _footprint = null;

            // Memos of containers that were destroyed are purged here.
            Gone.Clear();
            // A destroyed Unity object compares equal to null even while it is still held as a
            // key.
            foreach (MonoBehaviour memoized in Memos.Keys) if (memoized == null) Gone.Add(memoized);
            foreach (MonoBehaviour gone in Gone) Memos.Remove(gone);
        }

        /// <summary>A hurt carrier's window closes.</summary>
        void Hurt()
        {
            if (_board != null && !_board.Done) _board.Abort();
        }

        void Update()
        {
            if (_board != null) Watch();
            if (_toPick != null) Pick();
        }

        void Watch()
        {
            // A board that has already finished isn't aborted again.
            if (_board.Done) return;
            MonoBehaviour body = _host?.Body;
            bool gone = body == null || !body.isActiveAndEnabled || _actor == null || !_actor.isActiveAndEnabled;
            if (!gone)
            {
                Vector2 standing = _actor.transform.position;
                // Distance is measured to the collider's nearest point, so a wide container stays
                // in reach near its edge. Without an enabled collider, its position is used.
                Vector2 point = _footprint != null && _footprint.enabled ? _footprint.ClosestPoint(standing) : (Vector2)body.transform.position;
                // Strictly greater, so standing exactly at Reach keeps the window open.
                gone = Vector2.Distance(standing, point) > Reach;
            }
            if (gone) _board.Abort();
        }

        /// <summary>Runs lockpicking after the window closed, then opens the container again once the lock is picked.</summary>
        void Pick()
        {
            if (!_picking)
            {
                // Waits until the window's overlay has actually closed.
                if (PixelGameHost.IsOpen) return;
                Lock l = _toPick.Body != null ? _toPick.LockPart : null;
                if (l == null || !l.locked) { _toPick = null; return; }
                Lockpicking.Begin(l);
                // If Begin didn't open lockpicking, the pick is dropped rather than retried.
                _picking = Lockpicking.IsOpen;
                if (!_picking) _toPick = null;
                return;
            }
            if (Lockpicking.IsOpen) return;
            IStorageHost host = _toPick;
            Character actor = _picker;
            // The pending pick is cleared before Open, so a second pass can't start it again.
            _toPick = null;
            _picker = null;
            _picking = false;
            // The window opens again only after a successful pick. A failed pick or a vanished
            // container just ends it.
            if (host.Body != null && host.LockPart != null && !host.LockPart.locked && actor != null) Open(host, actor);
        }
    }
}
