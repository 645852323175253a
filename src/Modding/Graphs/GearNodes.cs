/*
 * Gives graphs actions on characters: weapons and worn pieces change through a captured and
 * re-applied loadout, coin moves through Games.Money, people of the world take orders through
 * their Zenrilin units, and new ones are made from kits. Hand is the only entry point. It builds
 * each node definition, binds it to a handler in the kit, and groups the variants into catalog
 * families at the end. Handlers read pins from the Step, report bad input with s.Problem and write
 * their output pins. Gear handlers then call Told so the change reaches other machines. Made and
 * _nextPerson are static state shared by every graph, reset by Forget at subsystem registration.
 */
using System.Collections.Generic;
using static Core.Enums;
using Player;
using Saving;
using Net.Bodies;
using Net.Items;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Value = Modding.Graphs.Value;

namespace Modding.Graphs
{
    /// <summary>What a graph can do to a person's gear and day: a weapon into the hand or away,
    /// a piece put on or taken off, coin given, taken or paid, orders to a person of the world,
    /// and a new person of the world made out of a kit.
    ///
    ///   call   Give weapon into the hand, Take weapon away, Put on, Take off, Give money,
    ///          Take money, Pay, Send ..., Make a person, Stop fighting, the orders.
    ///   get    Money of.</summary>
    public static class GearNodes
    {
        /// <summary>The cap on how much coin a money node moves at once, in denars -
        /// a graph can't pay out ridiculous amounts or stuff a purse without limit.</summary>
        public const int MostMoney = 1000000;

        /// <summary>How many people the graphs may have of the world at once - Make a person
        /// keeps the ones it makes live here; when this many live, it makes no more.</summary>
        public const int MostPeople = 64;

        /// <summary>The first token a graph's people get online.</summary>
        const uint FirstPerson = 0x7800_0000;

        /// <summary>How far a fleeing person is told to go.</summary>
        public const float FleeDistance = 18f;

        const string GearCat = "Items";
        const string MoneyCat = "Money";
        const string OrdersCat = "People";
        /// <summary>
        /// TakeWeapon compares the chosen text against these exact strings, so renaming one changes
        /// which hands it empties.
        /// </summary>
        static readonly string[] Which = { "in hand", "off hand", "every weapon" };
        // Made people are kept here until they die, so the cap can count them.
        static uint _nextPerson = FirstPerson;
        static readonly List<NpcBrain> Made = new List<NpcBrain>();
        /// <summary>
        /// Passed as the side of every action node built here, the orders included.
        /// </summary>
        const NodeSide Auth = NodeSide.Authority;

        /// <summary>
        /// Registers every node of this class into the kit and then the families that group them.
        /// Handlers for the Act nodes return 0; the pure "Money of" handler returns -1.
        /// </summary>
        public static void Hand(NodeKit kit)
        {
            // An object pin typed as a GameObject, with a catalog thing as its default.
            PinDef Thing(string name, string given, string tip) =>
                GraphNodes.In(name, PinKind.Object, given, "UnityEngine.GameObject", tip);
            var give = GraphNodes.Act("call/Game.GiveWeapon", "Give weapon into the hand", GearCat, Auth, true,
                "Puts a weapon of the catalog in somebody's hand, in a free slot of theirs (the one in hand put away). "
                + "If it won't go with what the other hand holds, the other hand is emptied.",
                CharacterIn("who"), Thing("weapon", "thing/Falchion", "A weapon: \"thing/Falchion\""),
                GraphNodes.Out("given", PinKind.Bool));
            var take = GraphNodes.Act("call/Game.TakeWeapon", "Take weapon away", GearCat, Auth, true,
                "Takes a weapon off somebody for good: it is gone, not dropped (online too)",
                CharacterIn("who"), GraphNodes.Choice("which", Which, "in hand"), GraphNodes.Out("taken", PinKind.Bool));
            // The Variant label names each node within the family that groups it at the end of
            // Hand.
            give.Variant = "give into the hand"; take.Variant = "take away";
            kit.Add(give, GiveWeapon); kit.Add(take, TakeWeapon);

            var wear = GraphNodes.Act("call/Game.Wear", "Put on", GearCat, Auth, true,
                "Puts a piece of the catalog on somebody, as when they put it on themselves: what it pushes off "
                + "the same layer falls at their feet, its effects go on",
                CharacterIn("who"), Thing("piece", "thing/Gambeson", "A piece to wear: \"thing/Gambeson\""),
                GraphNodes.Out("worn", PinKind.Bool));
            var off = GraphNodes.Act("call/Game.TakeOff", "Take off", GearCat, Auth, true,
                "Takes a worn piece off somebody: it falls at their feet. Nothing happens if they don't wear it.",
                CharacterIn("who"), Thing("piece", "thing/Gambeson", "The piece, as the catalog names it"),
                GraphNodes.Out("off", PinKind.Bool));
            wear.Variant = "put on"; off.Variant = "take off";
            kit.Add(wear, Wear); kit.Add(off, TakeOff);

            // A missing body or bag reads as 0 denars, with no problem raised.
            kit.Add(GraphNodes.Pure("get/Game.MoneyOf", "Money of", MoneyCat, true,
                "How much coin somebody carries, in denars", CharacterIn("who"), GraphNodes.Out("denars", PinKind.Int)),
                s => { var inv = BagOf(s, 0); s.Out(0, Value.Of(inv != null ? Games.Money.Total(inv) : 0)); return -1; });

            var give2 = GraphNodes.Act("call/Game.GiveMoney", "Give money", MoneyCat, Auth, true,
                "Coin worth so much into somebody's purse, in the fewest coins",
                CharacterIn("who"), DenarsIn("denars"));
            var take2 = GraphNodes.Act("call/Game.TakeMoney", "Take money", MoneyCat, Auth, true,
                "Takes so much out of somebody's purse, with change given back in coin. Nothing is taken if they "
                + "have too little.", CharacterIn("who"), DenarsIn("denars"), GraphNodes.Out("paid", PinKind.Bool));
            var pay = GraphNodes.Act("call/Game.Pay", "Pay", MoneyCat, Auth, true,
                "One pays another so much, coins and change changing hands. Nothing changes hands if the payer has too little.",
                CharacterIn("from"), CharacterIn("to"), DenarsIn("denars"), GraphNodes.Out("paid", PinKind.Bool));
            give2.Variant = "give"; take2.Variant = "take"; pay.Variant = "pay";
            kit.Add(give2, s =>
            {
                // The amount is clamped to 0..MostMoney, so a negative amount gives nothing and
                // 2,000,000 gives 1,000,000. This node has no output pin, so a missing bag fails
                // silently.
                var inv = BagOf(s, 0); int n = Mathf.Clamp(s.Int(1), 0, MostMoney);
                if (inv != null && n > 0) Games.Money.Give(n, inv);
                return 0;
            });
            kit.Add(take2, s =>
            {
                var inv = BagOf(s, 0); int n = Mathf.Clamp(s.Int(1), 0, MostMoney);
                // "paid" is false without a bag, or when Games.Money.Pay refuses the amount.
                s.Out(0, Value.Of(inv != null && Games.Money.Pay(n, inv)));
                return 0;
            });
            kit.Add(pay, s =>
            {
                var from = BagOf(s, 0); var to = BagOf(s, 1); int n = Mathf.Clamp(s.Int(2), 0, MostMoney);
                // The order of the && matters: coin is taken from the payer only after both bags
                // are found and differ, and it is given to the payee only if that taking
                // succeeded. Paying oneself reports false.
                bool done = from != null && to != null && from != to && Games.Money.Pay(n, from);
                if (done) Games.Money.Give(n, to);
                s.Out(0, Value.Of(done));
                return 0;
            });

            // Each order node goes through Order, which binds a handler that reads pin 1 according
            // to the ZenrilinOrder given.
            var goTo = Order(kit, "call/Game.OrderGoTo", "Send to", "go to",
                "Sends somebody to a place: they walk there and stay about it", Zenrilin.ZenrilinOrder.Move,
                NpcIn("who"), GraphNodes.In("to", PinKind.Vector));
            var attack = Order(kit, "call/Game.OrderAttack", "Set on", "attack",
                "Turns somebody on another, whatever their side would think of them: they go for them "
                + "(fighting or running is still down to their nerve)", Zenrilin.ZenrilinOrder.Attack,
                NpcIn("who"), CharacterIn("target"));
            var follow = Order(kit, "call/Game.OrderFollow", "Follow", "follow",
                "Somebody keeps near another and goes where they go", Zenrilin.ZenrilinOrder.Follow,
                NpcIn("who"), CharacterIn("leader"));
            var guard = Order(kit, "call/Game.OrderGuard", "Guard a place", "guard",
                "Somebody goes to a place and keeps it, going after whoever comes near", Zenrilin.ZenrilinOrder.Guard,
                NpcIn("who"), GraphNodes.In("at", PinKind.Vector));
            var hold = Order(kit, "call/Game.OrderHold", "Hold", "hold",
                "Somebody stays where they stand, fighting from there", Zenrilin.ZenrilinOrder.Hold, NpcIn("who"));
            // Flee uses the Move order like "Send to"; Order tells the two apart by the node id.
            var flee = Order(kit, "call/Game.OrderFlee", "Flee from", "flee",
                "Somebody runs from a person or a place, a good way off", Zenrilin.ZenrilinOrder.Move,
                NpcIn("who"), GraphNodes.In("from", PinKind.Any, tip: "Whom or where they run from: a person, a thing or a position"));
            var back = Order(kit, "call/Game.OrderRoutine", "Back to their day", "back to their day",
                "Somebody given orders goes back to their own day: their home, their rounds, their schedule",
                Zenrilin.ZenrilinOrder.Routine, NpcIn("who"));

            kit.Add(GraphNodes.Act("call/Game.SpawnPerson", "Make a person", OrdersCat, Auth, true,
                "Makes a person of the world at a place: dressed and armed as a kit says (Resources/Kits: brigand, "
                + "peasant, knight, militia...), on a side. At most " + MostPeople + " made by graphs live at once.",
                GraphNodes.In("kit", PinKind.Text, "brigand", tip: "A kit's name: brigand, peasant, hunter, militia, knight, watchman..."),
                GraphNodes.Choice("side", Sides, "Bandit", "Core.Enums.Faction"),
                GraphNodes.In("at", PinKind.Vector),
                GraphNodes.In("name", PinKind.Text, "", tip: "Their name (empty: the kit's)"),
                GraphNodes.Out("made", PinKind.Object, "Player.NpcBrain")),
                SpawnPerson);

            kit.Add(GraphNodes.Act("call/Game.Calm", "Stop fighting", OrdersCat, Auth, false,
                "Somebody lets their fight go and calms down. Set on somebody by an order, they hold where "
                + "they stand instead.", NpcIn("who")), s =>
                {
                    // A missing brain is ignored without a problem, unlike the order nodes.
                    var brain = s.Obj<NpcBrain>(0);
                    if (brain == null) return 0;
                    // Only an attack order is swapped for a hold on the spot, planned at the
                    // current position with the current look direction. Other orders stay as they
                    // were, and brain.Calm runs either way.
                    if (brain.TryGetComponent(out Zenrilin.ZenrilinUnit unit) && unit.Order == Zenrilin.ZenrilinOrder.Attack)
                    {
                        Vector2 here = brain.transform.position;
                        unit.Apply(Zenrilin.ZenrilinOrder.Hold,
                            Zenrilin.ZenrilinOrders.Plan(Zenrilin.ZenrilinOrder.Hold, here, 0, 0, 1, here, brain.LookDirection), null, here);
                    }
                    brain.Calm();
                    return 0;
                });

            // The node definitions in each family become the dropdown choices of one catalog
            // entry.
            NodeCatalog.AddFamily("orders", "Order", "Tells a person of the world what to do; the dropdown picks the order.",
                goTo, attack, follow, guard, hold, flee, back);
            NodeCatalog.AddFamily("weapon", "Weapon", "Gives somebody a weapon into the hand, or takes one away.", give, take);
            NodeCatalog.AddFamily("wear", "Wear", "Puts a piece on somebody, or takes one off.", wear, off);
            NodeCatalog.AddFamily("money", MoneyCat, "Gives, takes or pays coin.", give2, take2, pay);
            // These families are built from bare ids and labels rather than from definitions made
            // in Hand.
            NodeCatalog.AddFamily(new NodeFamily
            {
                Key = "fire", Title = "Fire", Category = OrdersCat, About = "Sets somebody alight, or puts the fire out.",
                Variants = new[]
                {
                    new NodeVariant { Id = "call/Game.SetOnFire", Label = "set on fire" },
                    new NodeVariant { Id = "call/Game.PutOutFire", Label = "put out" }
                }
            });
            NodeCatalog.AddFamily(new NodeFamily
            {
                Key = "items", Title = "Give or take item", Category = GearCat, About = "Puts items into somebody's bag, or takes them out.",
                Variants = new[]
                {
                    new NodeVariant { Id = "call/Game.GiveItem", Label = "give" },
                    new NodeVariant { Id = "call/Game.TakeItem", Label = "take" }
                }
            });
            NodeCatalog.AddFamily(new NodeFamily
            {
                Key = "send", Title = "Send", Category = "Graph", About = "Sends a value to the graphs on players' machines; the dropdown picks to whom.",
                Variants = new[]
                {
                    new NodeVariant { Id = "call/Graph.SendToEveryone", Label = "to everyone" },
                    new NodeVariant { Id = "call/Graph.SendToPlayer", Label = "to a player" },
                    new NodeVariant { Id = "call/Graph.SendNear", Label = "near a place" }
                }
            });
        }

        static int GiveWeapon(Step s)
        {
            // Alive raises its own problem for a missing or dead character, so the weapon check
            // below only complains when somebody is there to arm.
            Character who = Alive(s, 0, "give a weapon to");
            GameObject thing = s.Obj<GameObject>(1);
            string id = Catalog(thing);
            bool given = false;
            if (who && (id == null || thing.GetComponentInChildren<WeaponPickup>(true) == null))
                s.Problem("\"Give weapon into the hand\" gives the catalog's weapons: \"thing/Falchion\"");
            else if (who)
            {
                var inv = CharacterInventory.Of(who);
                if (inv != null)
                {
                    // Works on a copy: the current loadout is captured, edited, checked with
                    // Valid, and only then applied.
                    var lo = new Loadout();
                    inv.CaptureLoadout(lo, true);
                    // Slots 0-4 hold weapons. States 5, 6 and 7 belong to the loose item of the
                    // main hand, the off hand and the arm, as in TakeWeapon.
                    int slot = FreeSlot(lo);
                    lo.Slot[slot] = BodyContent.Of(id);
                    lo.States[slot] = null;
                    // The new weapon goes into the main hand, and any loose item there is dropped
                    // from the loadout together with its state.
                    lo.Main = (sbyte)slot;
                    lo.MainLoose = ContentId.None;
                    lo.States[5] = null;
                    lo.Sheathed = false;
                    // Out of whichever hand lost its weapon with the slot moving.
                    if (lo.Off == slot) lo.Off = -1;
                    if (lo.Arm == slot) lo.Arm = -1;
                    // An invalid combination is retried once with both the off hand and the arm
                    // emptied, loose items and their states 6 and 7 included.
                    if (!lo.Valid())
                    {
                        lo.Off = lo.Arm = -1;
                        lo.OffLoose = lo.ArmLoose = ContentId.None;
                        lo.States[6] = lo.States[7] = null;
                    }
                    // The slot is also checked for None, so an id that BodyContent can't resolve
                    // reports a problem instead of applying an empty hand.
                    if (lo.Valid() && !lo.Slot[slot].IsNone)
                    {
                        inv.ApplyLoadout(lo);
                        Told(who, inv);
                        given = true;
                    }
                    else s.Problem("\"Give weapon into the hand\": " + who.name + " can't hold it");
                }
            }
            s.Out(0, Value.Of(given));
            return 0;
        }

        /// <summary>A free weapon slot of a loadout, else the one in hand (put away).</summary>
        static int FreeSlot(Loadout lo)
        {
            // Picks the first empty slot that neither the off hand nor the arm claims. For
            // example, with slots 0 and 1 filled and the arm on empty slot 2, slot 3 is chosen.
            for (int i = 0; i < 5; i++) if (lo.Slot[i].IsNone && lo.Off != i && lo.Arm != i) return i;
            // With no free slot the in-hand slot is reused. With nothing in hand, slot 0 is reused
            // and its weapon is overwritten.
            return lo.Main >= 0 ? lo.Main : 0;
        }

        static int TakeWeapon(Step s)
        {
            Character who = Alive(s, 0, "take a weapon from");
            string which = s.Text(1);
            // "in hand" clears only the main hand, "off hand" only the off hand and arm, and
            // "every weapon" both plus all five slots. Any other text clears both hands but leaves
            // the stowed slots.
            bool main = which != "off hand", off = which != "in hand", all = which == "every weapon";
            bool taken = false;
            if (who)
            {
                var inv = CharacterInventory.Of(who);
                if (inv != null)
                {
                    var lo = new Loadout();
                    inv.CaptureLoadout(lo, true);
                    if (main) taken |= Clear(lo, ref lo.Main, ref lo.MainLoose, 5);
                    // The off hand counts as both the Off and the Arm holders, with loose states 6
                    // and 7.
                    if (off) { taken |= Clear(lo, ref lo.Off, ref lo.OffLoose, 6); taken |= Clear(lo, ref lo.Arm, ref lo.ArmLoose, 7); }
                    if (all)
                        for (int i = 0; i < 5; i++)
                            if (!lo.Slot[i].IsNone) { lo.Slot[i] = ContentId.None; lo.States[i] = null; taken = true; }
                    // The loadout is applied only if something was removed and the result is
                    // valid. Otherwise the captured copy is dropped and "taken" reports false.
                    if (taken && lo.Valid())
                    {
                        inv.ApplyLoadout(lo);
                        Told(who, inv);
                    }
                    else taken = false;
                }
            }
            s.Out(0, Value.Of(taken));
            return 0;
        }

        /// <summary>Empties one hand of its loadout - the weapon leaves for good.</summary>
        static bool Clear(Loadout lo, ref sbyte slot, ref ContentId loose, int looseState)
        {
            // A hand may point at a slot, carry a loose item, or both, and both are cleared. For
            // example, Main = 2 with a loose main item empties slot 2, nulls States[2] and
            // States[5], sets Main to -1 and returns true.
            bool any = false;
            if (slot >= 0)
            {
                lo.Slot[slot] = ContentId.None; lo.States[slot] = null; slot = -1; any = true;
            }
            if (!loose.IsNone)
            {
                loose = ContentId.None; lo.States[looseState] = null; any = true;
            }
            return any;
        }

        static int Wear(Step s)
        {
            Character who = Alive(s, 0, "dress");
            GameObject piece = s.Obj<GameObject>(1);
            string id = Catalog(piece);
            bool worn = false;
            if (who)
            {
                // Only a catalog prefab holding an ArmorPiece can be worn; the Put on node's
                // default is "thing/Gambeson".
                if (id == null || piece.GetComponentInChildren<ArmorPiece>(true) == null)
                    s.Problem("\"Put on\" puts on the catalog's pieces: \"thing/Gambeson\"");
                else
                {
                    var inv = CharacterInventory.Of(who);
                    // Without an outfit there is nothing to wear onto, and "worn" stays false with
                    // no problem raised.
                    if (inv != null && inv.Outfit != null)
                    {
                        // A throwaway spawn: worn, or gone.
                        GameObject fresh = Content.Spawn(id, who.transform.position, Quaternion.identity);
                        var armor = fresh != null ? fresh.GetComponentInChildren<ArmorPiece>(true) : null;
                        var pickup = fresh != null ? fresh.GetComponentInChildren<ItemPickup>(true) : null;
                        // The pickup may be null; the spawned armor piece and the wearer's
                        // position go to inv.Wear along with it.
                        worn = armor != null && inv.Wear(pickup, armor, who.transform.position);
                        if (worn)
                        {
                            // The outfit is rearranged only after a successful wear.
                            Outfit.Arrange(inv.Outfit.transform);
                            Told(who, inv);
                        }
                        else if (fresh != null) Object.Destroy(fresh);
                    }
                }
            }
            s.Out(0, Value.Of(worn));
            return 0;
        }

        static int TakeOff(Step s)
        {
            Character who = Alive(s, 0, "undress");
            // A thing that isn't a catalog prefab gives a null id, and the node reports false
            // without a problem.
            string id = Catalog(s.Obj<GameObject>(1));
            bool off = false;
            if (who && id != null)
            {
                var inv = CharacterInventory.Of(who);
                if (inv != null && inv.TakeOffNow(BodyContent.Of(id)))
                {
                    Told(who, inv);
                    off = true;
                }
            }
            s.Out(0, Value.Of(off));
            return 0;
        }

        /// <summary>Marks a body as changed for the other machines and, for a remote player's
        /// body, corrects that player's loadout.</summary>
        static void Told(Character c, CharacterInventory inv)
        {
            // A body without a NetId is not touched for replication.
            NetId id = NetEntities.IdOf(c.gameObject);
            if (!id.IsNone) NetEntities.Touch(id);
            // Only a player slot that is not local gets its loadout corrected. A body with no
            // roster slot, and the local player's body, get only the touch above.
            var slot = Net.Roster.ByBody(c);
            if (slot != null && !slot.IsLocal) Net.Items.LoadoutNet.Correct(slot, inv);
        }

        static NodeDef Order(NodeKit kit, string id, string title, string label, string tip,
            Zenrilin.ZenrilinOrder order, params PinDef[] pins)
        {
            // Every order node shares the People category and the authority side; only the tip,
            // pins and ZenrilinOrder differ.
            var def = GraphNodes.Act(id, title, OrdersCat, Auth, true, tip, pins);
            def.Variant = label;
            // Flee shares ZenrilinOrder.Move with "Send to" and is told apart only by this id, so
            // renaming the id turns fleeing into walking to the pin's spot.
            bool flee = id == "call/Game.OrderFlee";
            kit.Add(def, s =>
            {
                var p = s.Obj<NpcBrain>(0);
                // Players and the dead are refused, and the problem text names the node by its
                // title.
                if (p == null || !p.IsAlive) { s.Problem("\"" + s.Def.Title + "\" orders a person of the world (not a player, not the dead)"); return 0; }
                Vector2 from = p.transform.position, spot = from;
                Character mark = null;
                // Move and Guard take their spot from pin 1. Flee instead asks NpcSteering for a
                // spot away from that pin, passing FleeDistance. Hold and Routine keep the current
                // position with no mark.
                if (order == Zenrilin.ZenrilinOrder.Move || order == Zenrilin.ZenrilinOrder.Guard)
                    spot = flee ? NpcSteering.FleeSpot(p, s.Vector(1), FleeDistance, from) : s.Vector(1);
                else if (order == Zenrilin.ZenrilinOrder.Attack || order == Zenrilin.ZenrilinOrder.Follow)
                {
                    mark = s.Obj<Character>(1);
                    // Attack and Follow need a living mark other than the person ordered, and they
                    // aim at the mark's current position.
                    if (mark == null || !mark.IsAlive || mark == p) { s.Problem("\"" + s.Def.Title + "\" needs somebody else, alive"); return 0; }
                    spot = mark.transform.position;
                }
                // The target id is 0 when there is no mark.
                var plan = Zenrilin.ZenrilinOrders.Plan(order, spot, mark != null ? NpcNet.IdOfAny(mark) : 0, 0, 1, from, Vector2.zero);
                // The flee plan's speed is set to 1 after planning.
                if (flee) plan.Speed = 1f;
                Zenrilin.ZenrilinUnit.On(p).Apply(order, plan, mark, spot);
                return 0;
            });
            return def;
        }

        /// <summary>Everybody a graph made is forgotten at start-up, and the tokens start
        /// back from the first.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            // Tokens count up again from FirstPerson.
            _nextPerson = FirstPerson;
            Made.Clear();
        }

        static int SpawnPerson(Step s)
        {
            // The kit name is trimmed before lookup, so " knight " finds the knight kit.
            string name = s.Text(0).Trim();
            var kit = NpcKit.Find(name);
            Faction side = GraphEnum<Faction>.Read(s.In(1));
            Vector2 at = s.Vector2(2);
            string called = s.Text(3).Trim();
            NpcBrain made = null;

            // Destroyed or dead people are pruned before counting, so the cap of MostPeople counts
            // only those made by graphs that still live.
            Made.RemoveAll(b => b == null || !b.IsAlive);
            if (kit == null) s.Problem("\"Make a person\": no kit \"" + name + "\" (brigand, peasant, hunter, militia, knight...)");
            else if (Made.Count >= MostPeople) s.Problem("\"Make a person\": graphs have made " + MostPeople + " people who still live - no more for now");
            else
            {
                // An empty name falls back to the kit object's own name.
                if (called.Length == 0) called = kit.name;
                if (Net.Authority.Online)
                {
                    // Each online person takes the next token. The token is spent even when
                    // NpcMaker.Make returns null, so tokens are never reused.
                    var order = new NpcMaker.Order { Name = called, Kit = name, Side = side, Id = _nextPerson++ };
                    made = NpcMaker.Make(order, at, Vector2.down);
                }
                else made = Offline(kit, side, at, called);
                if (made != null)
                {
                    // Only a person actually made gets a home at the spawn spot and is counted
                    // against the cap.
                    made.SetHome(at);
                    Made.Add(made);
                }
                else s.Problem("\"Make a person\": nobody could be made here");
            }
            // The "made" pin carries null on any failure.
            s.Out(0, Value.Obj(made));
            return 0;
        }

        /// <summary>A kit-made person when not online: an NPC body of the prefab table,
        /// dressed by the kit, on a side.</summary>
        static NpcBrain Offline(NpcKit kit, Faction side, Vector2 at, string name)
        {
            // Offline, a body comes from the prefab table rather than from NpcMaker, and it gets
            // no token.
            var body = PrefabTable.Get("body/NPC");
            if (body == null) return null;
            GameObject made = BodyKit.Make(body, at);
            var brain = made != null ? made.GetComponent<NpcBrain>() : null;
            if (brain == null)
            {
                // A made object without an NpcBrain is destroyed, through its parent when it has
                // one.
                if (made != null) Object.Destroy(made.transform.parent != null ? made.transform.parent.gameObject : made);
                return null;
            }
            brain.faction = side;
            brain.sideId = "";
            // The dress seed is drawn from 1 to int.MaxValue - 1, because Random.Range excludes
            // its int upper bound, so two people made from one kit may dress differently.
            Outfitter.Dress(brain, kit, null, Random.Range(1, int.MaxValue), false);
            // The body is woken only after it has been given a side and dressed.
            BodyKit.Wake(made);
            brain.SetFacingOverride(Vector2.down);
            brain.name = name;
            return brain;
        }

        static Character Alive(Step s, int pin, string what)
        {
            var c = s.Obj<Character>(pin);
            if (c == null || !c.IsAlive) { s.Problem("nobody alive to " + what); return null; }
            // Also returns null when GraphGen.InWorld rejects the character; that check is given
            // the step, and no problem is raised here.
            return GraphGen.InWorld(s, c) ? c : null;
        }

        /// <summary>The bag of somebody's body, for the money nodes.</summary>
        static CharacterInventory BagOf(Step s, int pin) =>
            s.Obj<Character>(pin) is { } c ? CharacterInventory.Of(c) : null;

        /// <summary>The catalog id of a catalog prefab, or null.</summary>
        static string Catalog(GameObject prefab)
        {
            // Only the catalog's own prefab passes: Content.Prefab(id) must return that very
            // object, so a spawned copy with the same id gives null.
            string id = prefab != null ? Content.ThingId(prefab) : null;
            return id != null && Content.Prefab(id) == prefab ? id : null;
        }

        internal static PinDef CharacterIn(string name = "who") => GraphNodes.In(name, PinKind.Object, type: "Player.Character");
        internal static PinDef NpcIn(string name = "who") => GraphNodes.In(name, PinKind.Object, tip: "A person of the world, not a player", type: "Player.NpcBrain");
        /// <summary>
        /// Defaults to 10 denars.
        /// </summary>
        internal static PinDef DenarsIn(string name = "denars") => GraphNodes.In(name, PinKind.Int, 10, tip: "In denars: a groschen is 12, a florin 240");

        /// <summary>
        /// The side choice offers the Faction names, and GraphEnum&lt;Faction&gt; reads the chosen
        /// one back in SpawnPerson.
        /// </summary>
        static readonly string[] Sides = System.Enum.GetNames(typeof(Faction));
    }
}
