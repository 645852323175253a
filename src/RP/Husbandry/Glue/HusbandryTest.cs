/*
 * Runs an offline husbandry trial in a scene. Start opens the husbandry if no mode has, then lays
 * two pens around this object through TestYard and places the herdsman's counter and the butcher's
 * frame on either side. It also sets the herdsman's purse, gives the nearest local character the
 * kit, and can spawn a farmhand scheduled to tend both pens. Update re-applies the growth switch
 * every frame and reads F7 to F10; OnDestroy undoes the growth override and any offline switch it
 * made. The actor and the kit both come from the local character nearest this object, so with no
 * such character the kit is skipped.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Player;
using RP.Glue;
using UnityEngine;
using World;

namespace RP.Husbandry.Glue
{
    /// <summary>
    /// The pens in a scene: an offline husbandry starts, two pens are laid in front of the
    /// character, the herdsman's counter and the butcher's frame stand beside them, and the
    /// player gets the herder's things. F7 pours the herd book into the debug log; F8 advances
    /// twelve game hours; F9 toggles the owner offline; F10 advances a game day.
    /// </summary>
    public class HusbandryTest : MonoBehaviour
    {
        /// <summary>
        /// Cloned so that editing this array in the inspector leaves TestYard's shared default
        /// untouched; sty below does the same.
        /// </summary>
        [Tooltip("Beasts in the byre and fold at the start, by kind (Cow, Bull, Calf, Ewe, Ram, Doe, Billy...). 8 a pen, 12 an owner in all.")]
        public string[] byre = (string[])TestYard.Byre.Clone();
        [Tooltip("Beasts in the sty and coop at the start (Sow, Boar, Piglet, Hen, Cock, Duck, Drake, Goose, Gander).")]
        public string[] sty = (string[])TestYard.Sty.Clone();
        [Tooltip("Each pen's size in world units (the two stand side by side).")]
        public Vector2 size = new Vector2(8f, 6f);
        [Tooltip("Give the player the herder's things: jugs, shears, a bucket, hay, grain, straw, a knife, a skinning knife, a cleaver.")]
        public bool kit = true;
        [Tooltip("Coin in the herdsman's purse to start with (denars).")]
        public int herdsmanPurse = 600;
        [Tooltip("The young grow up here, as in the RP village (Feature.Growth); off, as the campaign" +
                 " would have it, they stay young. Takes effect at once, in play too; the young" +
                 " beasts' alone (WoodcuttingTest has its own for the stumps).")]
        public bool growth = true;

        [Tooltip("A farmhand who tends both pens from their stores by day (an NPC with a " +
                 "Tend Animals block), from 5:00 to 20:30.")]
        public bool farmhand = true;

        /// <summary>
        /// Passed through TendActivity.KeeperId to TestYard.Lay and set on the farmhand's
        /// TendActivity, so the pens and the farmhand name the same keeper.
        /// </summary>
        public const string FarmhandKeeper = "farmhand-test";

        private bool _offline;

        void Start()
        {
            // Disabling the component here also stops Update, so the function keys do nothing in
            // an online game.
            if (Net.Authority.Online)
            {
                Debug.LogWarning("[RP] HusbandryTest is for offline trying only.");
                enabled = false;
                return;
            }
            Growing.ForcedHerds = growth;
            // With no world passed, Begin keeps no XP and gives the herdsman a market of his own,
            // unless a mode already opened the husbandry with a world.
            if (!Husbandry.Active) Husbandry.Begin(); // a game mode may already have opened it
            var me = Husbandry.HereNear(transform.position);
            ulong actor = Husbandry.ActorOf(me);
            Vector3 origin = transform.position;
            var skipped = new List<string>();
            // Beasts that don't fit are added to skipped rather than failing; a keeper of 0 means
            // the pens get no farmhand.
            var pens = TestYard.Lay(Husbandry.Sim, actor, origin.x, origin.y, size.x, size.y,
                byre, sty, skipped, farmhand ? TendActivity.KeeperId(FarmhandKeeper) : 0UL);
            foreach (string s in skipped) Debug.LogWarning($"[RP] HusbandryTest: no room for {s}");
            if (Husbandry.World == null) RpItemRegistry.Boot(); // no play world booted the items
            // The herdsman's counter on one side of the pens, the butcher's frame on the other.
            var counter = new GameObject("Herdsman's counter (test)");
            // With the default size of 8, the counter stands 10.5 units right of this object and
            // the frame 10.5 units left.
            counter.transform.position = origin + new Vector3(size.x + 2.5f, 0, 0);
            counter.AddComponent<LivestockCounter>();
            var frame = new GameObject("Butcher's frame (test)");
            frame.transform.position = origin + new Vector3(-size.x - 2.5f, 0, 0);
            frame.AddComponent<ButcherFrame>();
            SetPurse(herdsmanPurse);
            if (kit && me != null) Kit(me);
            HusbandryWorld.Flush();
            if (farmhand) Farmhand(pens, origin);
            Debug.Log($"[RP] husbandry test: pens {pens[0].Id} and {pens[1].Id} at {origin} for actor {actor} with " +
                      $"{Husbandry.Sim.CountInPen(pens[0].Id) + Husbandry.Sim.CountInPen(pens[1].Id)} beasts, " +
                      $"room for {Husbandry.Sim.Room(pens[1].Id, actor)} more. " +
                      "F7 herd book, F8 +12 game hours, F9 owner offline/online, F10 +1 game day");
        }

        static void SetPurse(int denars)
        {
            var f = Husbandry.Trade;
            // Trade is null when no receiving side exists, and then no purse is set.
            f?.Market?.SetPurse(f.TraderId, denars);
        }

        static void Kit(Character me)
        {
            var inv = me.GetComponentInChildren<CharacterInventory>(true);
            if (inv == null) return;
            var stock = new (string id, uint count)[]
            {
                ("EmptyClayJug", 3), ("SheepShears", 1), ("Bucket", 1),
                ("HayBundle", 8), ("BarleySack", 2), ("StrawTruss", 3), ("Rope", 1),
            };
            foreach ((string id, uint count) in stock)
            {
                // Each item is looked up in the registry first, then in content under "item/"; an
                // id found in neither is skipped without a warning.
                var data = RpItemRegistry.Item(id) ?? Saving.Content.Item($"item/{id}");
                if (data != null) inv.AddItem(data, count);
            }
            // The tools are things in the world, laid at the character's feet.
            Vector2 feet = me.transform.position;
            foreach (string id in new[] { "Knife", "Skinningknife", "Cleaver", "Pitchfork" })
            {
                var p = Saving.Content.Prefab($"thing/{id}");
                if (p != null)
                    Net.Items.WorldItems.SpawnThing(p, feet + UnityEngine.Random.insideUnitCircle * 0.6f);
            }
        }

        /// <summary>A farmhand spawned below the pens with one 05:00-20:30 block tending both
        /// pens and a free evening after it.</summary>
        void Farmhand(List<PenRecord> pens, Vector3 at)
        {
            // With the default pen height of 6, the farmhand spawns 4.6 units below this object.
            var spawn = (Vector2)at + new Vector2(0, -size.y * 0.5f - 1.6f); // below the pens
            NpcSpec spec = new NpcSpec { Mode = Net.BodyMode.Local, At = spawn, Facing = Vector2.up };
            Character body = BodyKit.SpawnNpc(in spec);
            if (body == null)
            {
                Debug.LogWarning("[RP] husbandry test: no farmhand - the NPC table gave no body");
                return;
            }
            body.name = "Farmhand (test)";
            var sched = body.gameObject.AddComponent<NpcSchedule>();
            var tend = new TendActivity { keeper = FarmhandKeeper, yard = spawn };
            foreach (PenRecord p in pens) tend.pens.Add(p.Key);
            // Block starts are in hours, so 5f is 05:00; the Evening block at 20.5f (20:30) is
            // what ends the tending.
            sched.blocks.Add(new NpcSchedule.Block { name = "Tend the pens", start = 5f, activity = tend });
            sched.blocks.Add(new NpcSchedule.Block
            {
                name = "Evening", start = 20.5f,
                activity = new FreeActivity { atPlace = true, place = spawn },
            });
            Debug.Log($"[RP] husbandry test: a farmhand ({FarmhandKeeper}) tends both pens 5:00-20:30 from their stores");
        }

        void Update()
        {
            Growing.ForcedHerds = growth; // each frame, so the knob above takes effect live
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null || !Husbandry.Active) return;
            if (kb.f7Key.wasPressedThisFrame)
                Debug.Log("[RP] herd book: " + Husbandry.Sim.Snapshot().ToString(Formatting.None));
            var wc = World.WorldClock.Instance; // the world clock, when the scene has one
            // 6 × 120 is 720 game minutes, which is twelve hours; F10 below advances 1440 minutes,
            // one day.
            if (kb.f8Key.wasPressedThisFrame && wc != null) wc.Advance(6d * 120d);
            if (kb.f10Key.wasPressedThisFrame && wc != null) wc.Advance(24d * 60d);
            if (kb.f9Key.wasPressedThisFrame)
            {
                _offline = !_offline;
                // Env copies IsOnline into the tick's facts on every tick, so the sim sees every
                // owner as offline from the next tick onward.
                Husbandry.IsOnline = _offline ? _ => false : Husbandry.DefaultOnline;
                Debug.Log("[RP] husbandry test: the owner is " + (_offline ? "offline - needs stop at 30" : "online again"));
            }
        }

        void OnDestroy()
        {
            // Null removes the forced setting, so herd growth goes back to whatever the world
            // decides.
            Growing.ForcedHerds = null;
            // The predicate is restored only if F9 left it replaced, so one set elsewhere is not
            // overwritten.
            if (_offline) Husbandry.IsOnline = Husbandry.DefaultOnline;
        }
    }
}
