using System;
using System.Collections.Generic;
using Core;
using Interaction;
using Law;
using Newtonsoft.Json.Linq;
using Net;
using Net.Items;
using Net.Replication;
using Net.Wire;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;
using Work;
using Work.Glue;
using Random = System.Random;

namespace RP.Hunt
{
    /// <summary>
    ///     The result codes the server sends back when a player tries to SET or
    ///     CHECK a trap.
    /// </summary>
    public static class TrapWords
    {
        /// <summary>
        /// These codes travel as one reply byte, so both sides must agree on every value.
        /// </summary>
        public const byte None = 0;       // no word
        public const byte Set = 1;        // a trap went down
        public const byte SetWater = 2;   // a fish trap, set in standing water
        public const byte NoTrap = 3;     // nothing to set
        public const byte NotHere = 4;    // not here: not on trapping ground (SnareGround)
        public const byte NotWater = 5;   // only fish traps - in the water
        public const byte TooMany = 6;    // too many down already
        public const byte TooClose = 7;   // another trap within reach
        public const byte NotYours = 8;   // somebody else's gear
        public const byte Empty = 9;      // checked: nothing in it
        public const byte Robbed = 10;    // the catch was lost
        public const byte Caught = 11;    // the reply carries the catch
        public const byte TooFar = 12;    // there is no reaching it from here
        public const byte Gone = 13;      // it is not there any more

        /// <summary>The player-facing line for a code; null = silent (Caught, None).</summary>
        public static string Words(byte code)
        {
            switch (code)
            {
                case Set: return "The snare is set.";
                case SetWater: return "The trap is set in the water.";
                case NoTrap: return "You have nothing to set.";
                case NotHere: return "You cannot set a snare here.";
                case NotWater: return "Set it in water, knee to waist deep.";
                case TooMany: return "You have six set already.";
                case TooClose: return "Another trap is set too close.";
                case NotYours: return "That is somebody else's.";
                case Empty: return "Nothing in it.";
                case Robbed: return "Something had the catch before you - only a tuft of fur.";
                case TooFar: return "Too far from it.";
                case Gone: return "It is gone.";
                default: return null; // Caught: the item's name goes with it
            }
        }
    }

    /// <summary>
    ///     Snares and fish traps. The server holds the book of traps: it sets
    ///     and checks them, saves them, and tells every client where they lie.
    /// </summary>
    public static class Snaring
    {
        const string Section = "traps";

        // The player requests: set one / check one
        const byte OpSet = 0, OpCheck = 1;

        // request and event ids on the wire
        const int TrapRequest = 148, TrapSetEvent = 148, TrapGoneEvent = 149;

        /// <summary>
        /// The server allows 0.5 over this, so a request from 3.1 units away still passes.
        /// </summary>
        public const float Reach = 2.6f; // how far a hand reaches to a trap

        public static readonly TrapBook Book = new TrapBook();
        /// <summary>
        /// One shared generator. Draws are locked because System.Random is not safe across threads.
        /// </summary>
        static readonly Random Dice = new Random();
        static readonly Dictionary<uint, (TrapView View, uint Owner)> Shown
            = new Dictionary<uint, (TrapView, uint)>();

        /// <summary>
        /// Statics outlive play sessions when domain reload is off, so the book and views are
        /// emptied first.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Book.Clear();
            Shown.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Net.Requests.Handle(TrapRequest, OnTrap);
            Net.NetEvents.On(TrapSetEvent, OnSet);
            Net.NetEvents.On(TrapGoneEvent, OnGone);
            JoinState.Write(Section, WriteJoin);
            JoinState.Read(Section, ReadJoin);
            Stores.Register(new Store());
            // Unhooking first keeps a repeated boot from handling each role change twice.
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        static void RoleChanged(Role role)
        {
            // drop every shown trap; when we decide, show the book's own
            foreach (var entry in Shown.Values)
                if (entry.View != null) UnityEngine.Object.Destroy(entry.View.gameObject);
            Shown.Clear();
            // Only the deciding side redraws from its own book. Others wait for join state and
            // trap events.
            if (!Authority.Decides) return;
            foreach (var t in Book.All.Values) Show(t.Id, t.Kind, new UnityEngine.Vector2(t.X, t.Y), TrapWire.OwnerHash(t.Owner));
        }

        public static double Now => World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0.0;

        // ---- placing ground: land, where a snare can stand --------------------

        /// <summary>
        ///     Is this ground one a snare can be set on: dry, off marsh, off road,
        ///     outside any village, not inside an interior and not on a platform.
        /// </summary>
        public static bool SnareGround(Vector2 at)
        {
            // a marsh reads as land, so it is ruled out on its own
            return Environment.WaterArea.Beneath(at, out _) < 0.01f
                   && Environment.WaterArea.MarshAt(at) < 0.3f
                   && Environment.Road.KindAt(at) < 0
                   && Law.Reputation.VillageAt(at, 0f) < 0
                   && Audio.InteriorZone.At(at) == null
                   // and not on somebody's foundation slab or floor
                   && Environment.Platform.At(at) == null;
        }

        /// <summary>A fish trap belongs in standing water, knee to waist deep.</summary>
        public static bool TrapWater(Vector2 at)
        {
            float d = Environment.WaterArea.Beneath(at, out var kind);
            // Inclusive: 0.25 and 1.6 deep both pass, but marsh water never does.
            return d >= 0.25f && d <= 1.6f && kind != Environment.WaterArea.Kind.Marsh;
        }

        // ---- setting and checking: server truth ------------------------------

        /// <summary>Set a trap of this kind, from this hand, here - spends one trap.</summary>
        public static byte Set(Character who, TrapKind kind, Vector2 at)
        {
            // With the preserve rules off there is no trapping at all, and it is reported as
            // NotHere.
            if (!Preserve.On) return TrapWords.NotHere;
            if (who == null || !who.IsAlive || kind == TrapKind.None) return TrapWords.NotHere;
            if (Vector2.Distance(who.transform.position, at) > Reach + 0.5f) return TrapWords.TooFar;
            var bag = CharacterInventory.Of(who);
            var item = Fishing.Item(TrapRules.ItemOf(kind));
            // A missing trap is reported before any ground test.
            if (bag == null || item == null || bag.AmountOf(item) == 0) return TrapWords.NoTrap;
            if (kind == TrapKind.Snare ? !SnareGround(at) : !TrapWater(at))
                return kind == TrapKind.Snare ? TrapWords.NotHere : TrapWords.NotWater;
            string account = Reputation.AccountOf(who) ?? "";
            string refusal = Book.Why(account, at.x, at.y);
            if (refusal == "too_many") return TrapWords.TooMany;
            if (refusal == "too_close") return TrapWords.TooClose;
            // On a lord's land the trap is still laid, but it is marked as
            // poaching when its setter may not take its quarry there.
            bool mayKeep = Preserve.MayTake(who, at, TrapRules.QuarryOf(kind), out var lord);
            // The seed is drawn once at set time and stored with the trap. It lies in 1 to
            // int.MaxValue - 1, never 0.
            int seed;
            lock (Dice) seed = Dice.Next(1, int.MaxValue);
            // The trap leaves the bag only after every refusal has been passed, so a refused set
            // costs nothing.
            bag.RemoveItem(item, 1u);
            // The lord and the poaching verdict are fixed at set time. A later check does not ask
            // again.
            Told(Book.Set(kind, account, at.x, at.y, Now, seed, lord, !mayKeep));
            return kind != TrapKind.Snare ? TrapWords.SetWater : TrapWords.Set;
        }

        /// <summary>Check a trap: out it comes, or empty - or stripped.</summary>
        public static byte Check(Character who, uint id, out string caught)
        {
            caught = null;
            var t = Book.Get(id);
            // A missing trap is reported before distance or owner, so anyone learns only that it
            // is gone.
            if (t == null) return TrapWords.Gone;
            if (who == null || !who.IsAlive || Vector2.Distance(who.transform.position,
                    new UnityEngine.Vector2(t.X, t.Y)) > Reach + 0.5f)
                return TrapWords.TooFar;
            // Owners are compared by account without regard to case.
            if (!string.Equals(t.Owner, Reputation.AccountOf(who) ?? "",
                    StringComparison.OrdinalIgnoreCase))
                return TrapWords.NotYours;
            // The catch is rolled before the trap leaves the book. Removing and announcing it at
            // once means one check yields one catch.
            var check = TrapRules.Check(t, Now);
            Book.Take(id);
            ToldGone(id);
            var bag = CharacterInventory.Of(who);
            var at = new UnityEngine.Vector2(t.X, t.Y);
            // When the roll keeps the trap, the trap itself goes back to the checker.
            if (check.Kept) Give(who, bag, Fishing.Item(TrapRules.ItemOf(t.Kind)), default);
            if (check.Item == null)
                return check.Robbed ? TrapWords.Robbed : TrapWords.Empty;
            var catchItem = Fishing.Item(check.Item);
            if (catchItem != null)
            {
                // a poaching catch carries the lord's mark
                Give(who, bag, catchItem,
                    t.Poaching ? Preserve.Marked(default, t.Lord, at) : default);
                if (t.Poaching)
                {
                    // charged as theft, worth the catch's price
                    Preserve.Poached(who, at, Mathf.Max(1, catchItem.Price));
                }
            }
            caught = check.Item;
            return TrapWords.Caught;
        }

        static void Give(Character who, CharacterInventory bag, ItemData item, RP.Items.ItemTag tag)
        {
            if (item == null) return;
            // With no bag, or a full one, the item drops on the ground just beside the player.
            if (bag == null || !bag.AddItem(item, tag, 1u).Item1)
                WorldItems.Spawn(item, 1, (Vector2)who.transform.position
                                          + new Vector2(0.30f, -0.25f));
        }

        // ---- publish: a trap the server set, for every player -----------------

        static void Told(Trap t)
        {
            Show(t.Id, t.Kind, new Vector2(t.X, t.Y), TrapWire.OwnerHash(t.Owner));
            // Shown locally every time. Broadcast only when online and deciding.
            if (!Authority.Online || !Authority.Decides) return;
            var w = BitWriter.Rent(); TrapWire.Write(w, t);
            NetEvents.ToAll(TrapSetEvent, w); w.Return();
        }

        static void ToldGone(uint id)
        {
            Unshow(id);
            if (!Authority.Online || !Authority.Decides) return;
            var w = BitWriter.Rent(); w.VarU(id);
            NetEvents.ToAll(TrapGoneEvent, w); w.Return();
        }

        // ---- the wire ----------------------------------------------------------

        /// <summary>SET asks the kind + ground; CHECK the trap id: byte result, short line.</summary>
        static Deny OnTrap(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var me = who?.Body;
            if (me == null || !me.IsAlive) return Deny.NotAllowed;
            byte op = args.U8();
            if (op == OpSet)
            {
                var kind = (TrapKind)args.U8();
                var at = new Vector2(args.F32(), args.F32());
                // Kinds outside the known range are refused before Set sees them.
                if (kind == TrapKind.None || kind > TrapKind.FishTrap) return Deny.Invalid;
                reply.U8(Set(me, kind, at));
                // An empty line still goes out, so a set reply has the same layout as a check
                // reply.
                reply.Str8("", 32);
                return Deny.None;
            }

            if (op == OpCheck)
            {
                byte code = Check(me, args.VarU(), out string caught);
                reply.U8(code);
                reply.Str8(caught ?? "", 32);
                return Deny.None;
            }

            // Any op other than set or check is refused.
            return Deny.Invalid;
        }

        public static void AskSet(Character me, TrapKind kind, Vector2 at)
        {
            // With no server to ask, the rules run here and the answer is said at once.
            if (!Authority.IsClient)
            {
                Say(me, Set(me, kind, at), null);
                return;
            }

            var q = BitWriter.Rent();
            q.U8(OpSet);
            q.U8((byte)kind);
            q.F32(at.x);
            q.F32(at.y);
            Net.Requests.Send(TrapRequest, q, null, Answered(me));
            q.Return();
        }

        public static void AskCheck(Character me, uint id)
        {
            if (!Authority.IsClient)
            {
                Say(me, Check(me, id, out string caught), caught);
                return;
            }

            var q = BitWriter.Rent();
            q.U8(OpCheck);
            q.VarU(id);
            Net.Requests.Send(TrapRequest, q, null, Answered(me));
            q.Return();
        }

        static ReplyHandler Answered(Character me) => (Deny result, ref BitReader r) =>
        {
            // A refused request says nothing to the player.
            if (result != Deny.None) return;
            byte code = r.U8();
            string caught = r.Str8(32);
            // An empty name is turned back into null, so Say falls back to the code's own line.
            Say(me, code, caught.Length > 0 ? caught : null);
        };

        /// <summary>What a result code means, said to the player - and only to them.</summary>
        static void Say(Character me, byte word, string caught)
        {
            string words = TrapWords.Words(word);
            // Caught with no name falls to Words, which has no line for it, so nothing is said.
            string line = word == TrapWords.Caught && caught != null
                ? Loc.F("Caught: {0}", NameOf(caught))
                : words != null ? Loc.T(words) : null;
            if (!string.IsNullOrEmpty(line)) ChoreTarget.Say(me, line);
        }

        static string NameOf(string id)
        {
            var item = Fishing.Item(id);
            return item != null ? Loc.T(item.ItemName) : id;
        }

        /// <summary>Is this trap the local player's own? (what may be used here - the server still checks the owner.)</summary>
        public static bool Mine(uint owner)
        {
            // Offline, every trap is booked to "local". Owner 0 is never anyone's.
            string mine = Authority.Online ? Roster.Local?.Account : "local";
            return owner != 0 && owner == TrapWire.OwnerHash(mine);
        }

        // ---- the ground -------------------------------------------------------

        static void Show(uint id, TrapKind kind, Vector2 at, uint owner)
        {
            // Headless runs draw no traps.
            if (Core.Headless.Active) return;
            // Redrawing an id replaces its old view instead of stacking a second one.
            Unshow(id);
            var item = Fishing.Item(TrapRules.ItemOf(kind));
            var go = new UnityEngine.GameObject(kind == TrapKind.Snare ? "Snare" : "Fish Trap")
            {
                hideFlags = UnityEngine.HideFlags.DontSave,
                transform = { position = new UnityEngine.Vector3(at.x, at.y, 0) },
            };
            var view = go.AddComponent<TrapView>();
            view.Set(id, kind, owner, item != null ? item.GroundSprite : null);
            Shown[id] = (view, owner);
        }

        static void Unshow(uint id)
        {
            if (Shown.TryGetValue(id, out var entry) && entry.View != null)
                UnityEngine.Object.Destroy(entry.View.gameObject);
            Shown.Remove(id);
        }

        static void OnSet(uint tick, ref BitReader r)
        {
            var (id, kind, x, y, owner) = TrapWire.Read(ref r);
            if (kind == TrapKind.None) return;
            Show(id, kind, new Vector2(x, y), owner);
        }

        static void OnGone(uint tick, ref BitReader r) => Unshow(r.VarU());

        // ---- join -------------------------------------------------------------

        static bool WriteJoin(PlayerSlot who, BitWriter w)
        {
            // The count comes first, so the reader knows how many records follow.
            w.VarU((uint)Book.All.Count);
            foreach (var t in Book.All.Values) TrapWire.Write(w, t);
            return true;
        }

        static void ReadJoin(ref BitReader r)
        {
            foreach (var entry in Shown.Values)
                if (entry.View != null) UnityEngine.Object.Destroy(entry.View.gameObject);
            Shown.Clear();
            uint count = r.VarU();
            // At most 4096 traps are drawn from one join state.
            for (uint i = 0; i < count && i < 4096; i++)
            {
                var (id, kind, x, y, owner) = TrapWire.Read(ref r);
                if (kind != TrapKind.None) Show(id, kind, new Vector2(x, y), owner);
            }
        }

        sealed class Store : IStoreSection
        {
            public string Key => Section;

            /// <summary>
            /// Only the deciding side saves traps. Others write nothing for this section.
            /// </summary>
            public JToken Capture() => Authority.Decides ? Snaring.Book.Capture() : null;

            public void Restore(JToken data, int phase)
            {
                // Traps are restored in phase 0 only and drawn straight from the restored book.
                if (phase != 0) return;
                Snaring.Book.Restore(data);
                foreach (var t in Snaring.Book.All.Values)
                    Snaring.Show(t.Id, t.Kind, new UnityEngine.Vector2(t.X, t.Y), TrapWire.OwnerHash(t.Owner));
            }
        }
    }

    /// <summary>
    ///     A trap on the ground: its owner can USE it to take it up, with
    ///     whatever it caught.
    /// </summary>
    public sealed class TrapView : UnityEngine.MonoBehaviour, IInteractable, IRequestsItself
    {
        uint _id, _owner;
        TrapKind _kind;
        bool _enabled = true;

        public void Set(uint id, TrapKind kind, uint owner, UnityEngine.Sprite picture)
        {
            _id = id; _kind = kind; _owner = owner;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            gameObject.layer = 2;
            if (picture != null)
            {
                var sr = gameObject.AddComponent<UnityEngine.SpriteRenderer>();
                sr.sprite = picture;
                // a fish trap reads as something in the water
                if (kind == TrapKind.FishTrap) sr.color = new UnityEngine.Color(0.85f, 0.88f, 0.90f, 0.85f);
            }

            var col = gameObject.AddComponent<UnityEngine.CircleCollider2D>();
            col.isTrigger = true;
            // A trigger, so the trap never blocks movement. Its 0.45 radius is what the player
            // must touch to use it.
            col.radius = 0.45f;
        }

        public bool Interactable
        {
            // Only the owner's client offers the prompt, and never while the pixel game is open.
            get => _enabled && Snaring.Mine(_owner) && !PixelGameHost.IsOpen;
            set => _enabled = value;
        }

        public string InteractionText => _kind != TrapKind.Snare ? "Lift the fish trap" : "Take up the snare";
        public UnityEngine.Vector3? PromptAt => transform.position + UnityEngine.Vector3.up * 0.5f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        /// <summary>
        /// -1 means no particular option was chosen.
        /// </summary>
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        public bool CanInteract(Character actor) => actor != null && Interactable;

        public void Interact(Character actor, int option)
        {
            if (actor != null && Interactable) Snaring.AskCheck(actor, _id);
        }
    }
}
