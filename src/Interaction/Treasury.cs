using System;
using System.Collections.Generic;
using Games;
using Modes;
using Modes.Rp;
using Net;
using Net.Items;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using RP.Items;
using Saving;
using Storage;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// A faction's chest - everything the faction keeps. Its key goes with the faction's leader, not any one ruler,
    /// so a new leader simply inherits it. The lock can be upgraded and the chest carried off.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Chest))]
    [DefaultExecutionOrder(-50)]
    public sealed class Treasury : MonoBehaviour
    {
        [Tooltip("The faction whose chest it is (Modes.Rp.FactionQuery: \"sasov\"). Its leader holds the key.")]
        public string faction = "sasov";

        [Tooltip("Šášov's coffer at first, on a world that has never had it (a saved world keeps what is in it): Kremnica gold florins, silver groschen, denars. Only Šášov's own treasury - a founded faction's chest starts empty.")]
        public int startingFlorins = 12, startingGroschen = 150, startingDenars = 300;

        [Tooltip("The faction's name on the bounty notes it pays for (\"Šášov castle\").")]
        public string title = "Šášov castle";

        [Tooltip("What it is, for its key's name: \"the Šášov treasury\" makes \"Key to the Šášov treasury\".")]
        public string keyLabel = "the Šášov treasury";

        public static readonly List<Treasury> All = new();
        public static readonly Dictionary<string, Row> Rows = new();
        public static Action<string, Character> Opened;

        public const float Hand = 3f;

        Chest _chest;
        float _carriedSince;
        bool _seen;
        bool _hidden;

        /// <summary>A faction chest's record: what replicates and is saved.</summary>
        public sealed class Row
        {
            public Vector2 At;
            public bool Moved, Founded, Carried, Disbanded;
            public string Faction = "", Title = "", Label = "", KeyId = "";
            public LockKind Lock = LockKind.Fine;
            public ContainerKind Kind = ContainerKind.IronBound;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Cleared before the first scene loads, so a play session without a domain reload
            // starts with no chests from the last one.
            All.Clear();
            Rows.Clear();
            Opened = null;
            _runner = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Removed first so a second boot never subscribes twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            FactionQuery.SeatOf = SeatOf;
        }

        static void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (Authority.Online) MakeFounded();
        }

        public Chest Chest => _chest != null ? _chest : _chest = GetComponent<Chest>();

        public Row State
        {
            get
            {
                // The first read makes the row from the inspector fields. An empty or null faction
                // shares the one "" row.
                if (!Rows.TryGetValue(faction ?? "", out Row r))
                {
                    r = new Row { Faction = faction, Title = title, Label = keyLabel, KeyId = BaseKey,
                                  Lock = Chest.lockKind, Kind = Chest.kind, At = transform.position };
                    Rows[faction ?? ""] = r;
                }
                return r;
            }
        }

        public string BaseKey => BaseKeyOf(faction);

        public static string BaseKeyOf(string faction) => KeyRules.Normalize($"treasury.{faction}");

        public bool Disbanded => State.Disbanded;

        public bool Carried => State.Carried;

        Character _carrier;

        public Character Carrier => _carrier;

        public static Treasury Of(string faction)
        {
            foreach (Treasury t in All) if (t != null && t.faction == faction) return t;
            return null;
        }

        public static Treasury Of(WorldKey chest)
        {
            foreach (Treasury t in All) if (t != null && t.Chest != null && t.Chest.NetKey == chest) return t;
            return null;
        }

        /// <summary>Where a faction's chest is right now (Modes.Rp.FactionQuery.SeatOf): carried, it is with its bearer.</summary>
        public static Vector2? SeatOf(string faction)
        {
            if (string.IsNullOrEmpty(faction)) return null;
            Treasury t = Of(faction);
            // A carried chest's seat is wherever its bearer stands.
            if (t != null && !t.Disbanded) return t._carrier != null ? (Vector2)t._carrier.transform.position : (Vector2)t.transform.position;
            return Rows.TryGetValue(faction, out Row r) && !r.Disbanded ? (Vector2?)r.At : null;
        }

        // ---- the faction itself --------------------------------------------------------------

        /// <summary>Founds a faction's chest and gives its key to the founder.</summary>
        public static Treasury Found(string faction, string title, Vector2 at, Character founder)
        {
            if (Authority.IsClient || string.IsNullOrEmpty(faction)) return null;
            Treasury existing = Of(faction);
            // A standing faction keeps its chest and key. Only a new or disbanded one gets a fresh
            // key.
            if (existing != null && !existing.Disbanded) return existing;

            Row r;
            // A new faction starts with a simple lock at the founder's place. A disbanded
            // faction's row keeps its old place, grade and kind.
            if (!Rows.TryGetValue(faction, out r)) { r = new Row { Faction = faction, Kind = ContainerKind.IronBound, Lock = LockKind.Simple, At = at, Founded = true, Moved = true }; Rows[faction] = r; }
            r.Title = string.IsNullOrEmpty(title) ? faction : title;
            r.Label = $"the chest of {r.Title}";
            r.Disbanded = false;
            // A fresh key means keys from before a disbanding no longer fit.
            r.KeyId = NewKey(faction);

            Treasury made = existing != null ? existing : Make(r);
            if (made != null) { made.title = r.Title; made.keyLabel = r.Label; made.Fit(r.KeyId); }
            Told(r);
            KeyItems.Give(CharacterInventory.Of(founder), r.KeyId, r.Label);
            Debug.Log($"[treasury] {faction}'s chest founded at {at}");
            return made;
        }

        public static void Disband(string faction)
        {
            if (Authority.IsClient || faction == null || !Rows.TryGetValue(faction, out Row r)) return;
            // The chest stays in the world. Disbanding only makes it nobody's: no leader, no
            // members, no seat.
            r.Disbanded = true;
            Told(r);
        }

        static Treasury Make(Row r)
        {
            Treasury made = null;
            ChestSpawner.Make(null, r.At, r.Kind, "Chest of " + r.Faction, c =>
            {
                c.key = "treasury." + r.Faction;
                c.title = "Chest of " + r.Title; c.hasLock = true; c.locked = true;
                c.lockKind = r.Lock; c.keyId = r.KeyId; c.keyLabel = r.Label;
                made = c.gameObject.AddComponent<Treasury>();
                made.faction = r.Faction; made.title = r.Title; made.keyLabel = r.Label;
            });
            return made;
        }

        /// <summary>On every scene load while online: a founded faction's chest that is not in the scene is made.</summary>
        public static void MakeFounded()
        {
            // Copied because making a chest can add rows through State while this loop runs.
            foreach (Row r in new List<Row>(Rows.Values))
                if (r.Founded && Of(r.Faction) == null) Make(r);
        }

        // ---- the chest itself ---------------------------------------------------------------

        void Reset()
        {
            Chest c = GetComponent<Chest>(); if (c == null) return;
            // A treasury needs a chest that can hold a lock, so these kinds are swapped for an
            // iron-bound one.
            if (c.kind == ContainerKind.Wooden || c.kind == ContainerKind.Sack || c.kind == ContainerKind.Cask) c.kind = ContainerKind.IronBound;
            c.hasLock = true; c.locked = true; c.lockKind = LockKind.Fine; Prepare(c);
        }

        void OnValidate() { Chest c = GetComponent<Chest>(); if (c != null) Prepare(c); }

        void Prepare(Chest c)
        {
            if (string.IsNullOrEmpty(faction)) return;
            if (string.IsNullOrEmpty(c.key)) c.key = "treasury." + faction;
            if (string.IsNullOrEmpty(c.title)) c.title = "Treasury";
            c.hasLock = true;
            if (string.IsNullOrEmpty(c.keyId)) c.keyId = BaseKey;
            // Unlike the other fields, the key's label is always overwritten with this
            // component's.
            c.keyLabel = keyLabel;
        }

        void Awake()
        {
            Prepare(Chest);
            Coffer(Chest);
        }

        /// <summary>Šášov's coffer at first - Kremnica's coins in the chest - on a world that has never had it: a saved world keeps what is in it.</summary>
        void Coffer(Chest c)
        {
            // A coin kind already in the starting contents, or a count of zero, is left as it is.
            if (c == null || faction != "sasov") return;
            (string id, int denars)[] kinds = { ("Florin", startingFlorins), ("Groschen", startingGroschen), ("Denar", startingDenars) };
            foreach (var k in kinds)
            {
                ItemData coin = k.denars > 0 ? Content.Item(k.id) : null;
                if (coin == null || c.contents.Exists(s => s.item == coin)) continue;
                c.contents.Add(new CharacterInventory.StartingItem { item = coin, amount = (uint)k.denars });
            }
        }

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }

        void OnDisable() { All.Remove(this); }

        void Start()
        {
            Chest.Owned = Whose;
            MakeLockPart();
            Apply(State);
        }

        /// <summary>The faction's members' own; anyone else's theirs (a lock to pick).</summary>
        Ownership? Whose(Character who)
        {
            // Outside an online role-play game, or once disbanded, the chest has no owner at all.
            if (Disbanded || who == null || !Authority.Online || !(GameModes.Current is RpMode)) return null;
            return FactionQuery.IsMember(who, faction) ? Ownership.Mine : Ownership.Theirs;
        }

        /// <summary>The chest's own child, like a door's, so a swinging lock does not drag the chest.</summary>
        void MakeLockPart()
        {
            // Not saved with the scene, since Start makes it anew each time.
            var part = new GameObject("Faction Chest") { hideFlags = HideFlags.DontSave };
            part.transform.SetParent(transform, false);
            part.layer = gameObject.layer;
            // The chest's own box collider's shape if it has one, else a default one.
            var box = part.AddComponent<BoxCollider2D>();
            box.isTrigger = true;
            if (TryGetComponent(out BoxCollider2D src)) { box.size = src.size; box.offset = src.offset; }
            else { box.size = new Vector2(0.8f, 0.5f); box.offset = new Vector2(0, 0.25f); }
            part.AddComponent<TreasuryLock>().Treasury = this;
        }

        /// <summary>Fits the chest's lock, and its lock part, to a key id.</summary>
        public void Fit(string keyId)
        {
            keyId = KeyRules.Normalize(keyId); Chest c = Chest;
            // An id that normalizes to nothing leaves the lock as it was.
            if (c == null || keyId.Length == 0) return;
            KeyNames.Shared.Register(keyId, keyLabel);
            c.keyId = keyId; c.keyLabel = keyLabel;
            c.Model.Lock.KeyId = keyId;
            if (c.LockPart != null) { c.LockPart.keyId = keyId; c.LockPart.keyLabel = keyLabel; }
        }

        /// <summary>Refits the lock to a grade: a new grade rolls a new set of pins.</summary>
        void FitLock(LockKind kind)
        {
            Chest c = Chest;
            c.lockKind = kind;
            c.Model.Lock.Kind = (int)kind;
            // The seed comes from the chest's key and the grade, so every machine refitting this
            // chest to this grade rolls the same pins. A lock part already at the grade keeps its
            // pins.
            if (c.LockPart != null && c.LockPart.kind != kind) c.LockPart.Roll(kind, (int)KeyRules.Cut(c.key) ^ (int)kind * 83492791);
        }

        /// <summary>Every machine, on replication: the faction's key (leaders pass), its lock's grade, its place.</summary>
        public void Apply(Row r)
        {
            if (r == null) return;
            title = string.IsNullOrEmpty(r.Title) ? title : r.Title;
            keyLabel = string.IsNullOrEmpty(r.Label) ? keyLabel : r.Label;
            Fit(string.IsNullOrEmpty(r.KeyId) ? BaseKey : r.KeyId);
            if (Chest.lockKind != r.Lock || (Chest.LockPart != null && Chest.LockPart.kind != r.Lock)) FitLock(r.Lock);
            // A chest being followed on this machine is not snapped back to the row's last
            // set-down place.
            if (r.Moved && _carrier == null) transform.position = new Vector3(r.At.x, r.At.y, transform.position.z);
            Hide(r.Carried);
        }

        void Hide(bool carried)
        {
            // Toggling only on a change keeps repeated Apply calls from re-enabling renderers or
            // colliders that something else turned off. Children are included, so the lock part's
            // trigger goes too.
            if (carried == _hidden) return;
            _hidden = carried;
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true)) r.enabled = !carried;
            foreach (Collider2D c in GetComponentsInChildren<Collider2D>(true)) c.enabled = !carried;
        }

        public static void Heard(Row r)
        {
            if (r == null || string.IsNullOrEmpty(r.Faction)) return;
            Rows[r.Faction] = r;
            // The key's name is registered before the chest is made or refitted, so its key items
            // read correctly on arrival.
            KeyNames.Shared.Register(r.KeyId, r.Label);
            Treasury made = Of(r.Faction);
            if (made != null) made.Apply(r);
            else if (r.Founded) Make(r);
        }

        static void Told(Row r) => BountyNet.RowChanged(r);

        static string NewKey(string faction) => KeyRules.Normalize(BaseKeyOf(faction) + "." + Guid.NewGuid().ToString("N").Substring(0, 8));

        // ---- leadership and keys -------------------------------------------------------------

        /// <summary>Whether the faction stands and is led by this character.</summary>
        public bool LedBy(Character who) => !Disbanded && Leads(who, faction);

        /// <summary>The faction's leader, or on a client the local player whom the server names leader.</summary>
        public static bool Leads(Character who, string faction)
        {
            if (who == null || string.IsNullOrEmpty(faction)) return false;
            if (FactionQuery.AtLeast(who, faction, FactionRank.Leader)) return true;
            // On a client, faction ranks may not be known, so the server's word is taken, but only
            // for the local player's own body.
            return Authority.IsClient && BountyNet.ILead(faction)
                && Roster.Local != null && ReferenceEquals(Roster.Local.Body, who);
        }

        /// <summary>Any of its members.</summary>
        public bool MemberIs(Character who) => !Disbanded && who != null && FactionQuery.IsMember(who, faction);

        /// <summary>The chest's key remade by its leader; the leader gets the new one.</summary>
        public bool Rekey(Character leader) => !Authority.IsClient && LedBy(leader) && RekeyFor(leader);

        /// <summary>Remakes the chest's key and gives the new one to the receiver, taking their old keys to it.</summary>
        public bool RekeyFor(Character receiver)
        {
            if (Authority.IsClient || Chest == null) return false;
            // This does not check leadership; callers must.
            Row r = State;
            r.KeyId = NewKey(faction);
            // The lock is refitted before the row is sent, so the replicated key and the local
            // lock never disagree.
            Fit(r.KeyId);
            if (Chest.LockPart != null) Chest.LockPart.Relock();
            Chest.Model.Lock.Locked = Chest.Model.Lock.Fitted;
            Told(r);
            CharacterInventory bag = CharacterInventory.Of(receiver);
            // Old keys come out before the new one goes in. Otherwise the new key, sharing the
            // base prefix, would be taken too.
            TakeOldKeys(bag);
            KeyItems.Give(bag, r.KeyId, keyLabel);
            Audio.GameSounds.At("World/Lock/Snap", transform.position, 0.7f, 6f, Audio.AudioBus.World);
            return true;
        }

        /// <summary>The previous keys of this chest out of the bag before the new one goes in.</summary>
        void TakeOldKeys(CharacterInventory bag)
        {
            if (bag == null) return;
            string baseKey = BaseKey;
            // Walked from the end because removing a stack shifts the ones after it.
            for (int t = bag.ItemsCount() - 1; t >= 0; t--)
            {
                ItemData it = bag.ItemAt(t);
                if (!KeyItems.TryCut(it, out uint cut)) continue;
                string id = KeyNames.Shared.IdOf(cut) ?? (it.name.Length > "Key~".Length ? it.name.Substring("Key~".Length) : "");
                // This matches the bare base key and every key minted by NewKey (base plus "." and
                // eight hex digits), but not another faction's key that merely starts with the
                // same letters.
                if (id == baseKey || id.StartsWith(baseKey + ".", StringComparison.Ordinal)) bag.RemoveItem(it, bag.CountAt(t));
            }
        }

        // ---- upgrading the lock ------------------------------------------------------------

        /// <summary>What a faction pays for stepping its chest's lock up to a grade, in denars.</summary>
        public static int PriceOf(LockKind kind)
        {
            switch (kind)
            {
                case LockKind.Simple: return 40;
                case LockKind.Sturdy: return 100;
                case LockKind.Fine: return 300;
                case LockKind.Masterwork: return 800;
                default: return 0;
            }
        }

        /// <summary>The words for a lock grade.</summary>
        public static string NameOf(LockKind kind)
        {
            switch (kind)
            {
                case LockKind.Simple: return "a plain iron lock";
                case LockKind.Sturdy: return "a sturdy iron lock";
                case LockKind.Fine: return "a fine brass lock";
                case LockKind.Masterwork: return "a masterwork lock";
                default: return "a crude lock";
            }
        }

        /// <summary>The next grade up, or none at the top grade.</summary>
        public LockKind? Better => (int)State.Lock < 4 ? (LockKind?)(State.Lock + 1) : null;

        /// <summary>Steps the lock up one grade for its leader: pays the new grade's price off the chest's own coin first, then off the leader's bag, refits the lock and rekeys it.</summary>
        public Deny Upgrade(Character leader)
        {
            if (Authority.IsClient || !LedBy(leader)) return Deny.NotAllowed;
            LockKind? next = Better;
            if (next == null) return Deny.Invalid;
            LockKind kind = next.Value;
            int price = PriceOf(kind);
            CharacterInventory bag = CharacterInventory.Of(leader);
            // The chest's own coin goes first. The leader's bag is charged only if the chest
            // cannot cover the whole price, never a split of the two.
            if (TreasuryCoin.Take(Chest.Model, price)) CoinBook.Gone("lock", price);
            else if (!(bag != null && Money.CanAfford(price, bag) && Money.Pay(price, bag))) return Deny.NoMoney;
            else CoinBook.Gone("lock", price, leader);
            State.Lock = kind;
            FitLock(kind);
            // And the new key onto the leader.
            RekeyFor(leader);
            Debug.Log($"[treasury] {faction}'s chest fitted with a {kind} lock for {price} d");
            return Deny.None;
        }

        // ---- carrying it off --------------------------------------------------------------

        /// <summary>Its grade's chest as a heavy to be carried ("Chest_&lt;Kind&gt;"), found among the heavies.</summary>
        public static Heavy HeavyOf(ContainerKind kind)
        {
            string name = "Chest_" + kind;
            // Found by name, so a chest kind whose heavy is named otherwise cannot be lifted.
            foreach (Heavy h in Heavy.All) if (h != null && h.name == name) return h;
            return null;
        }

        public bool CanLift(Character who)
            => who != null && who.IsAlive && !who.IsDown && !who.Mounted
            && who.Carrying != null && !who.Carrying.Active
            && !Carried
            && HeavyOf(Chest.kind) != null;

        /// <summary>Shoulders it with its contents: the chest is hidden and follows its bearer. Answers the reason the player was refused.</summary>
        public Deny Lift(Character who)
        {
            if (Authority.IsClient || who == null) return Deny.Invalid;
            if (!CanLift(who))
            {
                if (Carried || Chest.IsOpen) return Deny.Busy;
                return Deny.NotAllowed;
            }
            // CanLift does not look at the lid, so an open chest is refused here too.
            if (Chest.IsOpen) return Deny.Busy;
            // 9 is 3 squared, so a lifter more than three units from the chest is refused.
            if (((Vector2)who.transform.position - (Vector2)transform.position).sqrMagnitude > 9f) return Deny.TooFar;
            Row r = State;
            r.Carried = true;
            _carrier = who; _carriedSince = Time.time; _seen = false;
            Hide(true);
            BountyNet.RowChanged(r);
            // Only lifting someone else's chest is reported, valued at the coin it holds.
            if (Chest.WhoseTo(who) == Ownership.Theirs)
                Law.Justice.Report(Law.Offence.Theft, who, Chest.Victim(), transform.position, TreasuryCoin.Total(Chest.Model));
            // On a remote player's character, that player's own client takes up the load. The
            // server shoulders it only for its own player or for characters no client owns.
            if (!(Authority.Online && who is PlayerMovement mov && !PlayerMovement.Mine(mov)))   // a remote player's own client takes up the load
                who.Carrying.Take(HeavyOf(Chest.kind));
            Run();
            return Deny.None;
        }

        void SetDown(Vector2 at)
        {
            _carrier = null;
            Row r = State;
            r.Carried = false; r.Moved = true; r.At = at;
            transform.position = new Vector3(at.x, at.y, transform.position.z);
            Hide(false);
            BountyNet.RowChanged(r);
        }

        void Follow()
        {
            if (!Carried) return;
            Character c = _carrier;
            Heavy h = HeavyOf(Chest.kind);
            // Its bearer, alive and still carrying this chest's heavy: the chest goes with them.
            if (c != null && c.IsAlive && c.Carrying != null && h != null && c.Carrying.Load == h)
            {
                _seen = true;
                Vector2 p = c.transform.position;
                transform.position = new Vector3(p.x, p.y, transform.position.z);
                // The place is kept current in the row but only sent on SetDown, so others see it
                // move when it is set down. SeatOf reads the bearer live meanwhile.
                State.At = p;
                return;
            }
            // Just shouldered and the load not yet seen: give it a few seconds before setting it down.
            if (!_seen && c != null && c.IsAlive && Time.time - _carriedSince < 3f) return;
            SetDown(c != null ? (Vector2)c.transform.position : (Vector2)transform.position);
        }

        static void Run()
        {
            if (_runner != null) return;
            // Hidden, unsaved and kept across scene loads, so one runner serves every chest for
            // the session. OnDestroy lets Run make a fresh one.
            var go = new GameObject("Faction Chests") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        static Runner _runner;
        sealed class Runner : MonoBehaviour
        {
            float _next;

            void Update()
            {
                // Server only, about seven times a second on unscaled time, so pausing time does
                // not stop carried chests from following.
                if (Authority.IsClient || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.15f;
                // Walked backwards so a chest leaving All during Follow does not skip the next
                // one.
                for (int i = All.Count - 1; i >= 0; i--) if (All[i] != null) All[i].Follow();
            }

            void OnDestroy() { if (_runner == this) _runner = null; }
        }

        // ---- the save ----------------------------------------------------------------------

        public static void Write(BitWriter w, Row r)
        {
            // Read must take the same fields in the same order with the same lengths, or every
            // field after a mismatch is misread.
            w.Str8(r.Faction, 32); w.Str8(r.Title, 64); w.Str8(r.Label, 96); w.Str8(r.KeyId, 64);
            w.U8((byte)r.Lock); w.U8((byte)r.Kind); w.F32(r.At.x); w.F32(r.At.y);
            w.Bool(r.Moved); w.Bool(r.Founded); w.Bool(r.Carried); w.Bool(r.Disbanded);
        }

        public static Row Read(ref BitReader r)
        {
            return new Row
            {
                Faction = r.Str8(32), Title = r.Str8(64), Label = r.Str8(96), KeyId = r.Str8(64),
                Lock = (LockKind)Mathf.Min(r.U8(), 4), Kind = (ContainerKind)r.U8(),
                At = new Vector2(r.F32(), r.F32()),
                Moved = r.Bool(), Founded = r.Bool(), Carried = r.Bool(), Disbanded = r.Bool(),
            };
        }

        /// <summary>
        /// Carried is not saved, so a loaded chest is never carried, and it sits at the last place
        /// it was set down.
        /// </summary>
        public static JObject ToJson(Row r) => new()
        {
            ["title"] = r.Title, ["label"] = r.Label, ["key"] = r.KeyId, ["lock"] = (int)r.Lock, ["kind"] = (int)r.Kind,
            ["x"] = r.At.x, ["y"] = r.At.y, ["moved"] = r.Moved, ["founded"] = r.Founded, ["disbanded"] = r.Disbanded,
        };

        public static Row FromJson(string faction, JToken t) => new()
        {
            Faction = faction, Title = t.Value<string>("title") ?? faction, Label = t.Value<string>("label") ?? "",
            KeyId = t.Value<string>("key") ?? BaseKeyOf(faction), Lock = (LockKind)Mathf.Clamp(t.Value<int?>("lock") ?? 3, 0, 4),
            Kind = (ContainerKind)(t.Value<int?>("kind") ?? 1),
            At = new Vector2(t.Value<float?>("x") ?? 0, t.Value<float?>("y") ?? 0),
            Moved = t.Value<bool?>("moved") ?? false, Founded = t.Value<bool?>("founded") ?? false, Disbanded = t.Value<bool?>("disbanded") ?? false,
        };
    }

    /// <summary>A faction's coin: a chest's florins, groschen and denars, counted in denars.</summary>
    public static class TreasuryCoin
    {
        static readonly (string id, int denars)[] Coins = { ("Florin", 100), ("Groschen", 4), ("Denar", 1) };

        public static int Total(StorageModel box)
        {
            if (box == null) return 0;
            // Summed as a long and clamped, so a huge hoard reports int.MaxValue rather than
            // wrapping negative.
            long total = 0;
            foreach (var c in Coins) total += (long)box.CountOf(c.id, default) * c.denars;
            return (int)Math.Min(total, int.MaxValue);
        }

        /// <summary>
        /// Coins are spent lowest value first (denars, then groschen, then florins). Each kind's
        /// take is rounded up, so the last coins can overshoot the price, and the overshoot is paid
        /// back below as change. Example: a price of 300 from 50 groschen and 12 florins takes all
        /// 50 groschen (200 d) and then 1 florin, exactly 300.
        /// </summary>
        public static bool Take(StorageModel box, int denars)
        {
            // A price of zero or less always succeeds and touches nothing, even with no box.
            // Otherwise a missing box refuses.
            if (box == null || denars <= 0) return denars <= 0;
            if (Total(box) < denars) return false;
            var backup = box.Snapshot();
            int taken = 0;
            for (int i = Coins.Length - 1; i >= 0 && taken < denars; i--)
                for (int t = 0; t < box.Count && taken < denars; t++)
                {
                    ItemStack st = box[t];
                    // Only plain, untagged coin stacks are spent. Tagged coins still count in
                    // Total, so a chest can pass the check above and still come up short.
                    if (st.Count <= 0 || st.Id != Coins[i].id || !st.Tag.IsNone) continue;
                    int want = Math.Min((denars - taken + Coins[i].denars - 1) / Coins[i].denars, st.Count);
                    if (box.Take(t, want, null, out _)) taken += want * Coins[i].denars;
                }
            // If the coins fall short or the change does not fit, the box is restored from the
            // snapshot, so a refused payment never leaves a half-emptied chest. Example: 40 d from
            // a lone florin takes 100 and puts back 15 groschen.
            if (taken < denars || Put(box, taken - denars) > 0) { box.Restore(backup); return false; }
            return true;
        }

        /// <summary>As many of each kind as fit going down in value; the denars left over.</summary>
        public static int Put(StorageModel box, int denars)
        {
            // Greedy, florins first. Example: 60 d is 0 florins and 15 groschen. Whatever the box
            // will not hold comes back as the remainder.
            if (box == null || denars <= 0) return Math.Max(0, denars);
            foreach (var c in Coins)
            {
                int want = denars / c.denars;
                if (want > 0) denars -= box.Fill(c.id, want) * c.denars;
            }
            return denars;
        }
    }
}
