using System;
using System.Collections.Generic;
using Environment;
using Net;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using RP.Items;
using Saving;
using Storage;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// A container in the world: a chest, a strongbox, a sack or a cask.
    /// Walk up to it and press Use: its <see cref="StorageWindow"/>
    /// opens, its lid turns, and what is in it is saved with the world.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Put it on the (2D) object holding its collider and its
    /// <see cref="SpriteRenderer"/>. Its starting items go in the first
    /// time it is filled; one that a save or the registry already filled
    /// keeps what those hold.
    /// </para>
    /// <para>
    /// Its body lives in a <see cref="StorageModel"/>: who owns it,
    /// its lock, what is in it. An owner is read off this inspector
    /// (<see cref="ownerAccount"/>, <see cref="ownerRole"/>,
    /// <see cref="ownerArea"/>) unless <see cref="Owned"/> decides it.
    /// </para>
    /// </remarks>
    [DisallowMultipleComponent]
    public class Chest : MonoBehaviour, ISaved, IInteractable, IStorageHost, IRequestsItself
    {
        /// <summary>How far from the chest a carrier may stand and still move its contents: the window's reach.</summary>
        public const float HaulRange = StorageWindow.Reach;

        /// <summary>What it is. A kind with its own sprites and space.</summary>
        [Header("What it is")]
        public ContainerKind kind;

        /// <summary>Slots in it; 0 is its kind's (a chest 15, an iron-bound one 20, a strongbox 6, a sack or a cask 4).</summary>
        [Min(0)]
        [Tooltip("Slots in it; 0: its kind's (a chest 15, an iron-bound one 20, a strongbox 6, a sack or a cask 4).")]
        public int slots;

        /// <summary>What the screen calls it ("The miller's chest"). Empty: by its kind (Chest, Strongbox...).</summary>
        [Tooltip("What the screen calls it (\"The miller's chest\"). Empty: by its kind (Chest, Strongbox...).")]
        public string title = "";

        /// <summary>The most kilos it holds; below 0: its kind's.</summary>
        [Tooltip("The most kilos it holds; below 0: its kind's.")]
        public float maxKg = -1f;

        /// <summary>
        /// Its name in the world's files and the plan ("smithy.chest"):
        /// the same on every machine, so a server keeps what is in it.
        /// Empty: it is saved where it sits in the scene, like anything
        /// else.
        /// </summary>
        [Tooltip("Its name in the world's files and the plan (\"smithy.chest\"): the same on every machine, so a server keeps what is in it. Empty: it is saved where it sits in the scene, like anything else.")]
        public string key = "";

        /// <summary>Whose it is, and so who may take from it.</summary>
        [Header("Whose")]
        [Tooltip("A character it belongs to (the miller). Taking from it is theft unless it is theirs.")]
        public Character owner;

        /// <summary>RP: the account it belongs to (steam:7656...).</summary>
        [Tooltip("RP: the account it belongs to (steam:7656...).")]
        public string ownerAccount = "";

        /// <summary>RP: everyone of this role owns it (Blacksmith).</summary>
        [Tooltip("RP: everyone of this role owns it (Blacksmith).")]
        public string ownerRole = "";

        /// <summary>Whoever owns this private area (its key) owns it.</summary>
        [Tooltip("Whoever owns this private area (its key) owns it.")]
        public string ownerArea = "";

        /// <summary>How the screen names the owner ("Juraj the miller"); empty: the owner's own name.</summary>
        [Tooltip("How the screen names the owner (\"Juraj the miller\"); empty: the owner's own name.")]
        public string ownerName = "";

        /// <summary>Its lock. Only a kind that locks (a chest, a strongbox) has one fitted.</summary>
        [Header("Its lock")]
        public bool hasLock;
        /// <summary>
        /// Counts only where a lock is fitted: Ensure sets the model locked only when the lock is
        /// both fitted and ticked here, so with no lock fitted this stays ignored.
        /// </summary>
        public bool locked = true;
        /// <summary>
        /// Used only while the model holds no lock kind of its own (below 0); a kind restored into
        /// the model wins over this.
        /// </summary>
        public LockKind lockKind = LockKind.Simple;

        /// <summary>The key id its key is cut for; the same id as a house's doors keys them alike. Empty: no key opens it, only a pick.</summary>
        [Tooltip("The key id its key is cut for; the same id as a house's doors keys them alike. Empty: no key opens it, only a pick.")]
        public string keyId = "";

        /// <summary>What it is, for its key's name: "the miller's chest" gets "Key to the miller's chest".</summary>
        [Tooltip("What it is, for its key's name: \"the miller's chest\" -> \"Key to the miller's chest\".")]
        public string keyLabel = "";

        /// <summary>Its sprite: its <see cref="SpriteRenderer"/>, or the one on it or under it.</summary>
        [Header("Looks")]
        [Tooltip("Shows it closed and open. Empty: the first SpriteRenderer on it or under it.")]
        public SpriteRenderer look;

        /// <summary>Closed and open. Empty: its kind's from Resources/Storage/Chests.</summary>
        [Tooltip("Empty: its kind's from Resources/Storage/Chests.")]
        public Sprite closedSprite;

        /// <summary>Closed and open. Empty: its kind's from Resources/Storage/Chests.</summary>
        [Tooltip("Empty: its kind's from Resources/Storage/Chests.")]
        public Sprite openSprite;

        /// <summary>What is in it at first, put in the first time it is filled.</summary>
        [Header("In it at first")]
        public List<CharacterInventory.StartingItem> contents = new List<CharacterInventory.StartingItem>();

        /// <summary>The keys lying in it at first: <c>{key id, what it opens, how many}</c>, put in as iron keys cut for those key ids.</summary>
        [Tooltip("Keys lying in it at first (made for their key ids).")]
        public List<KeyInside> keys = new List<KeyInside>();

        /// <summary>A key lying in a chest at first, for a lock it fits.</summary>
        [Serializable]
        public struct KeyInside
        {
            /// <summary>
            /// Named through KeyNames when filled; an id that registers as 0 puts no key in.
            /// </summary>
            [Tooltip("The key id it is cut for (a lock's Key Id).")]
            public string keyId;

            [Tooltip("What it opens, for its name (\"the miller's chest\").")]
            public string label;

            /// <summary>
            /// Fill puts at least one in, even where this reads 0.
            /// </summary>
            [Min(1)]
            public int count;
        }

        /// <summary>All enabled chests in the scene. Kept by OnEnable/OnDisable.</summary>
        public static readonly List<Chest> All = new List<Chest>();

        /// <summary>
        /// The role a character has, for a chest that everyone of a role
        /// owns. Unset: no role owns anything.
        /// </summary>
        public static Func<Character, string> RoleOf;

        /// <summary>
        /// Who owns this chest, to whom it answers, decided by the
        /// village; set by whatever decides (the miller's chest asks
        /// whether it is the miller). Unset, or no answer: the
        /// inspector's fields decide.
        /// </summary>
        [NonSerialized]
        public Func<Character, Ownership?> Owned;

        SavePhase ISaved.Phase => SavePhase.Early;

        JToken ISaved.Save() => Model.Snapshot();

        void ISaved.Load(JToken data)
        {
            // Anything but an object leaves both the model and the filled flag as they were.
            if (data is not JObject)
                return;
            Model.Restore(data);
            // Marked filled, so that if Awake runs after this load, it does not add the starting
            // items on top of what was loaded.
            _filled = true;
            SyncLock();
        }

        /// <summary>
        /// Brings its lock in the scene and its lid in line with the
        /// model, after a load: a lock that differs is relocked or
        /// unlocked to match.
        /// </summary>
        public void SyncLock()
        {
            // The lock part is null where none is fitted, or before Awake made it. Relock and
            // Unlock are called only when lock and model disagree.
            if (_lock != null && _model != null && _lock.locked != _model.Lock.Locked)
            {
                if (_model.Lock.Locked)
                    _lock.Relock();
                else
                    _lock.Unlock(true);
            }

            // The lid is redrawn even with no lock, since a load can change nothing but the
            // contents.
            Show();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Unity can keep statics from one play session to the next, so both are cleared before
            // any scene wakes.
            All.Clear();
            RoleOf = null;
        }

        /// <summary>Its name in a managed world's files and on the wire: the spawner's key, so the server's copy of it, or where it stands in a scene made by hand.</summary>
        public void NameAs(WorldKey netKey) => _netKey = netKey;

        WorldKey _netKey;

        /// <summary>Its name on the wire: the one given by <see cref="NameAs"/>, else made from its key or where it stands.</summary>
        public WorldKey NetKey
        {
            get
            {
                // Worked out once and kept. Moving the chest later does not change its name.
                if (_netKey.IsNone)
                {
                    var p = transform.position;
                    // A key wins over the position. Position is rounded to 1/32 of a unit: (1.5,
                    // -2.25) gives "chest@48,-72", and two unkeyed chests within the same 1/32
                    // cell share a name.
                    _netKey = WorldKey.Of(!string.IsNullOrEmpty(key)
                        ? "chest:" + key
                        : $"chest@{Mathf.RoundToInt(p.x * 32)},{Mathf.RoundToInt(p.y * 32)}");
                }

                return _netKey;
            }
        }

        /// <summary>The chest it names, if it is here.</summary>
        public static Chest Find(WorldKey netKey)
        {
            // A none key never matches, even a chest whose own name is none.
            if (netKey.IsNone)
                return null;
            // Only enabled chests are in All, so a disabled one is not found.
            foreach (var c in All)
                if (c != null && c.NetKey == netKey)
                    return c;
            return null;
        }

        /// <summary>Its body, made the first time somebody asks: its sizes, its owner, its lock.</summary>
        public StorageModel Model
        {
            get
            {
                Ensure();
                return _model;
            }
        }

        /// <summary>Its lock in the scene, so it opens and closes together with the lid. Null where no lock is fitted.</summary>
        public Lock LockPart => _lock;

        /// <summary>For the screen: the title, in words the player knows.</summary>
        public string Title => string.IsNullOrEmpty(title) ? StorageKinds.Of(kind).Title : title;

        /// <summary>Somebody has it open.</summary>
        public bool IsOpen => _viewers > 0;

        StorageModel _model;
        Lock _lock;
        int _viewers;
        bool _filled;

        /// <summary>
        /// The body, the first time it is asked for: a chest with a key
        /// shares the registry's body under that key, whatever the order
        /// of loading and waking.
        /// </summary>
        void Ensure()
        {
            if (_model != null)
                return;
            var k = StorageKinds.Of(kind);
            // Slots 0 means the kind's count; anything else is held to 1..64, so 100 becomes 64. A
            // negative maxKg means the kind's.
            _model = new StorageModel(Mathf.Clamp(slots > 0 ? slots : k.Slots, 1, 64),
                maxKg >= 0 ? maxKg : k.MaxKg, StorageCatalog.Game) { Title = Title, Owner = OwnerOf() };
            // A lock only where the kind can take one.
            _model.Lock.Fitted = hasLock && k.Lockable;
            // Locked only where fitted, so hasLock false with locked true gives an unlocked model.
            _model.Lock.Locked = _model.Lock.Fitted && locked;
            _model.Lock.KeyId = KeyRules.Normalize(keyId);
            _model.Lock.Kind = (int)lockKind;
            // With a key, the registry's model for it replaces the one just built, and _filled
            // says whether that model already has its contents. Everything set above then applies
            // only where the registry keeps this one.
            _model = !string.IsNullOrEmpty(key) ? ContainerRegistry.Shared.Register(key, _model, out _filled) : _model;
        }

        void Awake()
        {
            // Ensure may already have run through Load or Model, in which case this returns at
            // once.
            Ensure();
            if (!_filled)
                Fill();
            if (look == null)
                look = GetComponentInChildren<SpriteRenderer>();
            if (!string.IsNullOrEmpty(keyId))
                KeyNames.Shared.Register(keyId, keyLabel);
            // The registry's model decides, which for a keyed chest may not match this inspector.
            if (_model.Lock.Fitted)
                MakeLock();
            Show();
        }

        /// <summary>
        /// Puts its starting items and keys in it, once.
        /// </summary>
        void Fill()
        {
            // Set before filling, so starting items go in once per model.
            _filled = true;
            foreach (var item in contents)
            {
                // An empty row or a zero amount adds nothing.
                if (item.item == null || item.amount == 0)
                    continue;
                var s = KeyItems.Stack(item.item, (int)item.amount);
                _model.Fill(s.Id, s.Count, s.Tag);
            }

            foreach (var k in keys)
            {
                // 0 from Register means the id gave no key; nothing is put in for it.
                var id = KeyNames.Shared.Register(k.keyId, k.label);
                if (id != 0)
                    _model.Fill("IronKey", Mathf.Max(1, k.count), ItemTag.OfKey(id, 0ul));
            }
        }

        void MakeLock()
        {
            // DontSave keeps the lock out of the scene file. Awake builds it again every time.
            var go = new GameObject("Chest Lock") { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            _lock = go.AddComponent<Lock>();
            // The lock's name follows the chest's, as 16 hex digits: a value of 255 gives
            // "lock:00000000000000ff".
            _lock.NetKey = WorldKey.Of("lock:" + NetKey.Value.ToString("x16"));
            _lock.keyId = _model.Lock.KeyId;
            _lock.keyLabel = keyLabel;
            // Same seed, same lock on every machine. A kind below 0 falls back to the inspector's.
            _lock.Roll(_model.Lock.Kind >= 0 ? (LockKind)_model.Lock.Kind : lockKind, Seed());
            // The lock starts as the model says, which after a load is the saved state rather than
            // the inspector's.
            _lock.locked = _model.Lock.Locked;
            // Whose it is, the lock asks the chest.
            _lock.WhoseTo = WhoseTo;
            // The model follows the lock whichever way it turns.
            _lock.Unlocked += _ => { _model.Lock.Locked = false; Show(); };
            // Both handlers also redraw the lid.
            _lock.Relocked += _ => { _model.Lock.Locked = true; Show(); };
        }

        int Seed()
        {
            var p = transform.position;
            // A keyed chest seeds from its key. Otherwise * binds before ^: x = 0.5, y = 0 gives
            // 16 * 73856093 ^ 0 = 1181697488. Larger products wrap around silently.
            return string.IsNullOrEmpty(key)
                ? Mathf.RoundToInt(p.x * 32) * 73856093 ^ Mathf.RoundToInt(p.y * 32) * 19349663
                : (int)KeyRules.Cut(key);
        }

        void OnEnable()
        {
            // Guarded so a repeated OnEnable does not list it twice.
            if (!All.Contains(this))
                All.Add(this);
        }

        void OnDisable() => All.Remove(this);

        // ---------------------------------------------------------------- owner

        /// <summary>Who the inspector says owns it; none at all is the common chest, to be taken from.</summary>
        StoreOwner OwnerOf()
        {
            // The first one set wins: character, then account, then role, then area. An account or
            // area owner takes ownerName as it stands, even empty.
            if (owner != null)
                return StoreOwner.Of(OwnerKind.Actor, ActorId(owner), string.IsNullOrEmpty(ownerName) ? owner.name : ownerName);
            if (!string.IsNullOrEmpty(ownerAccount))
                return StoreOwner.Of(OwnerKind.Account, ownerAccount, ownerName);
            if (!string.IsNullOrEmpty(ownerRole))
                return StoreOwner.Of(OwnerKind.Role, ownerRole, string.IsNullOrEmpty(ownerName) ? ownerRole : ownerName);
            if (!string.IsNullOrEmpty(ownerArea))
                return StoreOwner.Of(OwnerKind.Area, ownerArea, ownerName);
            return StoreOwner.Nobody;
        }

        /// <summary>
        /// The id that holds someone's private things: their player's
        /// account, or—for a body with none, a character standing in the
        /// world—"npc:" and its name. Null for nobody at all.
        /// </summary>
        public static string ActorId(Character who)
        {
            if (who == null)
                return null;
            var slot = Roster.ByBody(who);
            // Two unaccounted characters of the same name get the same id.
            return slot != null && !string.IsNullOrEmpty(slot.Account) ? slot.Account : "npc:" + who.name;
        }

        /// <summary>
        /// Who owns it and what they answer to here and now: the
        /// village's word if it has one, else the inspector's, where
        /// the private area it stands in counts too.
        /// </summary>
        public Ownership WhoseTo(Character who)
        {
            if (Owned != null)
            {
                // A null answer falls through to the inspector's owner.
                var decided = Owned(who);
                if (decided.HasValue)
                    return decided.Value;
            }

            // The private area the chest stands in, or no area key where there is none.
            var here = PrivateArea.At(transform.position);
            // No role matches while RoleOf is unset.
            return StorageLaw.Whose(Model.Owner, ActorId(who), r => RoleOf != null && RoleOf(who) == r,
                a =>
                {
                    var area = PrivateArea.Named(a);
                    return area != null && area.Owns(who);
                },
                here != null ? here.Key : null);
        }

        /// <summary>One who owns it: its owner, else the first owner of its area; null if there is none.</summary>
        public Character Victim()
        {
            if (owner != null)
                return owner;
            // A named area first, else the one it stands in. Only the first owner of the list is
            // returned.
            var area = !string.IsNullOrEmpty(ownerArea) ? PrivateArea.Named(ownerArea) : PrivateArea.At(transform.position);
            return area != null && area.owners.Count > 0 ? area.owners[0] : null;
        }

        /// <summary>Whose it is, as the screen names it: "" for nobody at all.</summary>
        public string OwnerName => Model.Owner.Name ?? "";

        /// <summary>Its closed picture as paint, for a screen that has no sprite of it.</summary>
        public PixelPaint Picture => closedSprite != null
            ? PixelUI.Pixels(closedSprite)
            : ChestLooks.Picture(kind, false);

        // ------------------------------------------------------------- lid

        MonoBehaviour IStorageHost.Body => this;

        /// <summary>
        /// The screen turned the lock: unlock to open it, relock to shut
        /// it. Nothing happens where no lock is fitted.
        /// </summary>
        public void Turned(bool open)
        {
            if (_lock == null)
                return;
            if (open)
                _lock.Unlock(true);
            else
                _lock.Relock();
            // The model keeps whatever the lock now says.
            _model.Lock.Locked = _lock.locked;
            Show();
        }

        /// <summary>
        /// Somebody opened or closed it: the lid shows it and makes a
        /// sound.
        /// </summary>
        public void Opened(bool open)
        {
            // Held at 0, so an extra close cannot leave the count negative.
            _viewers = Mathf.Max(0, _viewers + (open ? 1 : -1));
            Show();
            // A sack and a cask have their own sound; the rest creak and shut.
            Audio.GameSounds.At(kind == ContainerKind.Sack ? "World/Drop/Cloth"
                : kind == ContainerKind.Cask ? "World/Drop/Wood"
                : open ? "World/Door/Creak" : "World/Door/Shut",
                transform.position, open ? 0.45f : 0.35f, 7f, Audio.AudioBus.World);
        }

        /// <summary>
        /// Sets the lid open or shut outright, where it shows otherwise:
        /// the count of viewers starts again from it.
        /// </summary>
        public void Lid(bool open)
        {
            // Nothing happens, and no sound plays, when the lid already shows that way.
            if (open == _viewers > 0)
                return;
            // From 0, opening leaves one viewer and closing leaves none.
            _viewers = 0;
            Opened(open);
        }

        void Show()
        {
            if (look == null)
                return;
            var s = _viewers > 0
                ? (openSprite != null ? openSprite : ChestLooks.Sprite(kind, true))
                : (closedSprite != null ? closedSprite : ChestLooks.Sprite(kind, false));
            // Assigned only on a change.
            if (s != null && look.sprite != s)
                look.sprite = s;
        }

        // --------------------------------------------------- IInteractable

        /// <summary>Usable when it is here and nothing of the game's own is up.</summary>
        public bool Interactable
        {
            get => isActiveAndEnabled && !PixelGameHost.IsOpen && !Lockpicking.IsOpen;
            // Setting is ignored; Interactable always follows the getter.
            set { } // A chest is not a thing to switch off.
        }

        /// <summary>What Use says on it; empty: "Open", or "Look in" for a sack.</summary>
        [NonSerialized]
        public string prompt;

        /// <summary>"Open", "Locked" or the chest's own word.</summary>
        public string InteractionText => !Model.Lock.Holds
            ? (string.IsNullOrEmpty(prompt) ? (kind == ContainerKind.Sack ? "Look in" : "Open") : prompt)
            : "Locked";

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        /// <summary>
        /// With no local player the body is null, and Interact does nothing.
        /// </summary>
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        /// <inheritdoc />
        public bool CanInteract(Character actor) => isActiveAndEnabled && actor != null;

        /// <summary>
        /// Into its window, the way a door opens; only for the body
        /// that is the local player's own.
        /// </summary>
        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable)
                return;
            var slot = Roster.Local;
            // Compared as plain references: only the local player's own body opens the window.
            if (slot == null || slot.Body != (object)actor)
                return;
            StorageWindow.Open(this, actor);
        }
    }
}
