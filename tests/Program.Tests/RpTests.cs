using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Games;
using Net.Persist;
using Newtonsoft.Json.Linq;
using Player;
using RP;
using RP.Crafting;
using RP.Data;
using RP.Glue;
using RP.Mining;
using Saving;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    /// <summary>The RP jobs: the data, crafting at a station, mining, local saves, campfires, a locked chest.</summary>
    [Collection("Engine")]
    public class RpTests
    {
        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
        }

        [Fact]
        public void TheRpDataLoadsAndARecipeIsCraftedAtItsStationFromTheBag()
        {
            Boot();
            RpItemRegistry.Reread();
            RpDataSet data = RpItemRegistry.Boot();
            foreach (string file in new[] { "items.json", "recipes.json", "stations.json" })
                Assert.DoesNotContain(data.LoadErrors, e => e.StartsWith(file));

            var world = new RpWorldState(data);
            const ulong bench = 7, crafter = 1;
            world.Crafting.AddStation(bench, "workbench");
            CharacterInventory inv = new GameObject("crafter").AddComponent<CharacterInventory>();
            inv.AddItem(RpItemRegistry.Item("Log"), 2);
            var bag = new RpBagStore(inv);

            CraftOutcome began = world.Crafting.Begin(crafter, bench, "split_firewood", bag, 0);
            Assert.True(began.Ok, began.Reason);
            CraftOutcome done = world.Crafting.Finish(crafter, began.Token, FinishReport.Timed(), bag, began.Seconds);

            Assert.True(done.Ok, done.Reason);
            Assert.Equal(1, bag.Count("Log"));
            Assert.Equal(4, bag.Count("Firewood"));
        }

        [Fact]
        public void AMinerDigsAShiftLeavesWithTheCatchLessTheTollAndTheMineIsSavedAndRestored()
        {
            Boot();
            DefaultSections.Register();
            IStoreSection section = Stores.World.First(s => s.Key == MinesSection.SectionKey);
            var entrance = new GameObject("Old shaft").AddComponent<MineEntrance>();
            MineSim sim = entrance.Mine();
            Assert.Same(sim, entrance.Mine());
            Assert.True(sim.Join(1, new MinerKit { Tool = MineTool.Pickaxe, Lamp = MineLamp.MinersLamp, Tallow = 3, Props = 20, Basket = true }));

            var pilot = new MineAutopilot(1) { Cells = 40 };
            var commands = new List<MineCommand>();
            for (int tick = 0; tick < 200000 && pilot.Now != MineAutopilot.Phase.Done; tick++)
            {
                commands.Clear();
                pilot.Step(sim, commands);
                foreach (MineCommand c in commands) sim.Apply(in c);
                sim.Tick();
            }
            MineExit exit = sim.TakeExit(1);

            Assert.NotNull(exit);
            Assert.True(pilot.Dug > 0);
            Assert.NotEmpty(exit.Load);
            var haul = new List<KeyValuePair<string, int>>(exit.Load);
            List<KeyValuePair<string, int>> toll = Urbura.Take(haul, MineEntrance.UrburaTally, RpData.Mine);
            Assert.NotEmpty(toll);
            foreach (KeyValuePair<string, int> taken in toll)
                Assert.Equal(exit.Count(taken.Key) - taken.Value, haul.Find(kv => kv.Key == taken.Key).Value);

            JToken saved = section.Capture();
            byte[] before = sim.Snapshot();
            var tally = new Dictionary<string, int>(MineEntrance.UrburaTally);
            MineEntrance.ForgetAll();
            section.Restore(saved, 0);

            MineSim back = entrance.Mine();
            Assert.NotSame(sim, back);
            Assert.Equal(before, back.Snapshot());
            Assert.Equal(tally, new Dictionary<string, int>(MineEntrance.UrburaTally));
        }

        [Fact]
        public void EveryOreTheMineLaysIsOreAndTakesDiggingWhileRockAndTheOpenKindsAreNot()
        {
            var config = new MineConfig();
            foreach (KeyValuePair<CellKind, int> budget in config.BudgetMilli)
            {
                Assert.True(Cell.IsOre(budget.Key), budget.Key + " is laid as ore");
                Assert.True(config.Hardness[(byte)budget.Key] > 0, budget.Key + " takes digging");
            }
            Assert.True(Cell.IsOre(CellKind.ClayPocket));
            foreach (CellKind rock in new[] { CellKind.Air, CellKind.Soil, CellKind.Rock, CellKind.DeepRock, CellKind.Rubble, CellKind.Surface, CellKind.Bedrock })
                Assert.False(Cell.IsOre(rock), rock + " is no ore");
            Assert.Equal(99, config.RoofS[(byte)CellKind.Air]);
        }

        [Fact]
        public void ACampaignIsWrittenWithInkListedLoadedBackRefusedFromANewerVersionAndDeleted()
        {
            string data = System.Environment.GetEnvironmentVariable("GAME_DATA");
            string folder = Directory.CreateTempSubdirectory("game-").FullName;
            System.Environment.SetEnvironmentVariable("GAME_DATA", folder);
            try
            {
                Boot();
                Assert.True(Modes.CampaignFlow.NewGame(null, null));
                for (int i = 0; i < 60 && SceneManager.GetActiveScene().name != "MainGame"; i++) EngineHost.Frame();
                RpItemRegistry.Reread();
                RpItemRegistry.Boot();
                var body = new GameObject("Player");
                body.AddComponent<PlayerMovement>();
                CharacterInventory bag = body.AddComponent<CharacterInventory>();
                bag.AddItem(RpItemRegistry.Item("Ink"), 2);
                bag.AddItem(RpItemRegistry.Item("Firewood"), 1);
                EngineHost.Frame();
                Money.Loose = 37;
                Assert.True(RP.Camp.Food.Uses(body.GetComponent<PlayerMovement>(), bag, new StackKey(RpItemRegistry.Item("Firewood"), default)));
                RP.Camp.CampfireState laid = Assert.Single(RP.Camp.Campfires.Book.Fires.Values);

                SaveInfo written = Saves.Write(null, out string error);

                Assert.True(written != null, error);
                Assert.Equal(1, Saves.Ink);
                SaveInfo listed = Assert.Single(Saves.List());
                Assert.Equal(written.Slot, listed.Slot);
                Assert.Equal(Saves.ManualKind, listed.Kind);

                Money.Loose = 5;
                RP.Camp.Campfires.Forget(laid.Id);
                bool loaded = false;
                Assert.True(Saves.Load(listed));
                Saves.Loaded += () => loaded = true;
                for (int i = 0; i < 300 && !loaded; i++) EngineHost.Frame();
                Assert.True(loaded);
                Assert.Equal(37, Money.Loose);
                RP.Camp.CampfireState back = Assert.Single(RP.Camp.Campfires.Book.Fires.Values);
                Assert.Equal((laid.Id, laid.X, laid.Y), (back.Id, back.X, back.Y));
                Assert.Equal("MainGame", SceneManager.GetActiveScene().name);

                var settling = System.Diagnostics.Stopwatch.StartNew();
                while (Saves.Busy && settling.Elapsed.TotalSeconds < 20) EngineHost.Frame();
                Assert.False(Saves.Busy);
                string world = Path.Combine(listed.Folder, Saves.WorldFile);
                File.WriteAllText(world, File.ReadAllText(world).Replace("\"version\":1", "\"version\":2"));
                Assert.False(Saves.Load(listed));

                Saves.Delete(listed);
                Assert.Empty(Saves.List());
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", data);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AStoryEventSavesIntoTheAutosaveAndASleepInABedIntoTheRestSave()
        {
            string data = System.Environment.GetEnvironmentVariable("GAME_DATA");
            string folder = Directory.CreateTempSubdirectory("game-").FullName;
            System.Environment.SetEnvironmentVariable("GAME_DATA", folder);
            try
            {
                Boot();
                Assert.True(Modes.CampaignFlow.NewGame(null, null));
                for (int i = 0; i < 60 && SceneManager.GetActiveScene().name != "MainGame"; i++) EngineHost.Frame();
                PlayerMovement sleeper = new GameObject("Player").AddComponent<PlayerMovement>();
                sleeper.gameObject.AddComponent<CharacterInventory>();
                Frames(2);

                // The event as the scene holds it, with its "save the game" step, into the one autosave.
                var go = new GameObject("Milestone");
                go.SetActive(false);
                var story = go.AddComponent<Story.StoryEvent>();
                story.actions.Add(new Story.SaveGameAction { waitUpTo = 5f });
                go.SetActive(true);
                Frames(2);
                story.Run();
                for (int i = 0; i < 50 && !Saves.List().Any(s => s.Auto); i++) EngineHost.Frame();
                Assert.Equal(Saves.AutoKind, Assert.Single(Saves.List()).Kind);

                // A bed: an hour's sleep, the dark, and the rest save written after it.
                var bed = new GameObject("Bed").AddComponent<Interaction.Bed>();
                bed.Interact(sleeper, 1);
                var resting = System.Diagnostics.Stopwatch.StartNew();
                while (!Saves.List().Any(s => s.Rest) && resting.Elapsed.TotalSeconds < 15) EngineHost.Frame();
                Assert.Contains(Saves.List(), s => s.Rest && s.Slot == Saves.RestSlot);
                Assert.Contains(Saves.List(), s => s.Auto && s.Slot == Saves.AutoSlot);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", data);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FirewoodIsLaidLitStokedAndDousedPorkRoastedOverItAndACarriedFishGoesOff()
        {
            RP.Camp.CampfireState fire = LitFire(out PlayerMovement cook, out CharacterInventory bag, "WillowWithies", "Pork", "Waterskin");
            var camp = new RP.Camp.CampBag(bag);
            Chore(cook, fire, Work.ChoreKind.Roast, "Pork");
            Assert.Equal("Pork", fire.Spit.Item);
            EngineHost.FixedFrameTime = 1f;
            for (int i = 0; i < 200 && RP.Camp.Cookery.Stage(fire.Spit.Done) != RP.Camp.Doneness.Done; i++) EngineHost.Frame();
            Chore(cook, fire, Work.ChoreKind.TakeOff, "Pork");

            var pork = new List<RP.Items.ItemStack>();
            camp.Stacks("Pork", pork);
            Assert.True(Assert.Single(pork).Tag.IsFood);
            Assert.NotEqual(0, pork[0].Tag.Fare);

            // More wood on it, then water over it.
            bag.AddItem(RpItemRegistry.Item("Firewood"), 1);
            double fuel = fire.FuelAt(RP.Camp.Campfires.Now);
            Chore(cook, fire, Work.ChoreKind.Stoke, "Firewood");
            Assert.True(fire.FuelAt(RP.Camp.Campfires.Now) > fuel);
            Assert.Equal(0, camp.Count("Firewood"));
            Chore(cook, fire, Work.ChoreKind.Douse, null);
            Assert.False(fire.Burning(RP.Camp.Campfires.Now));

            // A fresh fish carried two days (the scene's clock wound on) goes off in the bag, as the food keeper settles it.
            Net.Roster.Add(new Net.PlayerSlot { Peer = ulong.MaxValue, Account = "local", Name = "Cook", IsLocal = true, Body = cook });
            var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
            bag.AddItem(RpItemRegistry.Item("FreshFish"), 1);
            EngineHost.FixedFrameTime = 0.1f;
            Frames(5);
            var fish = new List<RP.Items.ItemStack>();
            camp.Stacks("FreshFish", fish);
            Assert.True(Assert.Single(fish).Tag.IsFood);
            clock.Jump(48 * 60);
            for (int i = 0; i < 20 && camp.Count("StinkingTrout") == 0; i++) EngineHost.Frame();
            Assert.Equal(0, camp.Count("FreshFish"));
            Assert.Equal(1, camp.Count("StinkingTrout"));
        }

        [Fact]
        public void PorkPutInAClayPotAtALitFireIsLadledOutAsTwoBowlsOfStewAndThePotComesBack()
        {
            RP.Camp.CampfireState fire = LitFire(out PlayerMovement cook, out CharacterInventory bag, "ClayCookingPot", "Waterskin", "Pork");
            var camp = new RP.Camp.CampBag(bag);
            Chore(cook, fire, Work.ChoreKind.Pot, "Pork");
            Assert.Equal("ClayCookingPot", fire.Pot.Item);
            Assert.Equal(0, camp.Count("ClayCookingPot"));
            EngineHost.FixedFrameTime = 1f;
            for (int i = 0; i < 200 && RP.Camp.Cookery.Stage(fire.Pot.Done) != RP.Camp.Doneness.Done; i++) EngineHost.Frame();
            Chore(cook, fire, Work.ChoreKind.Ladle, "ClayCookingPot");

            Assert.Null(fire.Pot);
            Assert.Equal(1, camp.Count("ClayCookingPot"));
            var stew = new List<RP.Items.ItemStack>();
            camp.Stacks("StewBowl", stew);
            Assert.Equal(2, Assert.Single(stew).Count);
            Assert.True(stew[0].Tag.IsFood);
        }

        [Fact]
        public void ACarrotAloneCookedInThePotIsTooLittleToLadleAndStaysInThePotOnTheFire()
        {
            RP.Camp.CampfireState fire = LitFire(out PlayerMovement cook, out CharacterInventory bag, "ClayCookingPot", "Waterskin", "Carrot");
            var camp = new RP.Camp.CampBag(bag);
            Chore(cook, fire, Work.ChoreKind.Pot, "Carrot");
            EngineHost.FixedFrameTime = 1f;
            for (int i = 0; i < 200 && RP.Camp.Cookery.Stage(fire.Pot.Done) != RP.Camp.Doneness.Done; i++) EngineHost.Frame();

            Assert.Null(RP.Camp.CampJobs.Begin(cook, fire.Id, Work.ChoreKind.Ladle, "ClayCookingPot", out uint ticket, out float seconds));
            System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(seconds * 0.85f - 0.2f));
            Assert.Equal(RP.Camp.CampWords.Little, RP.Camp.CampJobs.Finish(cook, ticket, out _));

            Assert.NotNull(fire.Pot);
            Assert.Equal("Carrot", Assert.Single(fire.Pot.In).Id);
            Assert.Equal(0, camp.Count("ClayCookingPot"));
        }

        /// <summary>A new campaign's scene with a cook at a fire he laid from his firewood and lit with
        /// flint, steel and tinder; his bag holds the other items named.</summary>
        private static RP.Camp.CampfireState LitFire(out PlayerMovement cook, out CharacterInventory bag, params string[] items)
        {
            Boot();
            Assert.True(Modes.CampaignFlow.NewGame(null, null));
            for (int i = 0; i < 60 && SceneManager.GetActiveScene().name != "MainGame"; i++) EngineHost.Frame();
            RpItemRegistry.Reread();
            RpItemRegistry.Boot();
            var body = new GameObject("Player");
            cook = body.AddComponent<PlayerMovement>();
            bag = body.AddComponent<CharacterInventory>();
            foreach (string id in new[] { "Firewood", "FlintAndSteel", "TinderFungus" }) bag.AddItem(RpItemRegistry.Item(id), 1);
            foreach (string id in items) bag.AddItem(RpItemRegistry.Item(id), 1);
            var camp = new RP.Camp.CampBag(bag);

            Assert.True(RP.Camp.Food.Uses(cook, bag, new StackKey(RpItemRegistry.Item("Firewood"), default)));
            RP.Camp.CampfireState fire = Assert.Single(RP.Camp.Campfires.Book.Fires.Values);
            Assert.Equal(0, camp.Count("Firewood"));
            Chore(cook, fire, Work.ChoreKind.Light, null);
            Assert.True(fire.Lit);
            Assert.Equal(0, camp.Count("TinderFungus"));
            return fire;
        }

        /// <summary>A chore at the fire as the camp's jobs run it: begun, the time it takes, finished.</summary>
        private static void Chore(PlayerMovement worker, RP.Camp.CampfireState fire, Work.ChoreKind kind, string item)
        {
            Assert.Null(RP.Camp.CampJobs.Begin(worker, fire.Id, kind, item, out uint ticket, out float seconds));
            System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(seconds * 0.85f - 0.2f));
            Assert.Null(RP.Camp.CampJobs.Finish(worker, ticket, out _));
        }

        private static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Frame();
        }

        /// <summary>Holds a key for some frames, then lets it go.</summary>
        private static void Hold(KeyCode key, int frames)
        {
            InputState.Press(key);
            Frames(frames);
            InputState.Release(key);
            Frames(1);
        }

        private static (PlayerMovement Smith, CharacterInventory Bag) Smith()
        {
            RpItemRegistry.Reread();
            RpItemRegistry.Boot();
            var body = new GameObject("Player");
            return (body.AddComponent<PlayerMovement>(), body.AddComponent<CharacterInventory>());
        }

        [Fact]
        public void ABladeIsHeatedStruckQuenchedAndTemperedWithTheKeysAndHandedOut()
        {
            Boot();
            (PlayerMovement smith, CharacterInventory bag) = Smith();
            var hearth = new GameObject("Hearth").AddComponent<RP.Forging.ForgeStation>();
            hearth.output = "SwordBlade";
            var pack = new RpBagStore(bag);

            hearth.Interact(smith, -1);
            Assert.True(UI.Pixel.PixelGameHost.IsOpen);
            Frames(3);
            // Into the fire, the bellows held until it glows, out again and four blows.
            Hold(KeyCode.F, 1);
            Hold(KeyCode.LeftShift, 70);
            Hold(KeyCode.F, 1);
            for (int blow = 0; blow < 4; blow++) Hold(KeyCode.Space, 5);
            // Back in to the quench heat, Enter held to finish shaping, into the water.
            Hold(KeyCode.F, 1);
            InputState.Press(KeyCode.LeftShift);
            Frames(5);
            Hold(KeyCode.Return, 7);
            InputState.Release(KeyCode.LeftShift);
            Hold(KeyCode.Alpha1, 1);
            // The temper colours run; Space plunges it, and once the card is up Enter takes it.
            Frames(20);
            Hold(KeyCode.Space, 1);
            Frames(5);
            Hold(KeyCode.Return, 1);
            Frames(5);

            Assert.False(UI.Pixel.PixelGameHost.IsOpen);
            Assert.Equal(1, pack.Count("SwordBlade") + pack.Count("ScrapIron"));
        }

        [Fact]
        public void ABloomeryChargeIsTakenAndWorkedAtTheBellowsIntoBlooms()
        {
            Boot();
            (PlayerMovement smith, CharacterInventory bag) = Smith();
            bag.AddItem(RpItemRegistry.Item("IronOre"), 9);
            bag.AddItem(RpItemRegistry.Item("Charcoal"), 9);
            var pack = new RpBagStore(bag);
            var furnace = new GameObject("Bloomery").AddComponent<RP.Smelting.BloomeryStation>();

            furnace.Interact(smith, -1);
            Assert.True(UI.Pixel.PixelGameHost.IsOpen);
            Assert.Equal(0, pack.Count("IronOre") + pack.Count("Charcoal"));
            // A steady beat: a stroke each time the bellows have filled, until the card is taken.
            for (int beat = 0; beat < 120 && UI.Pixel.PixelGameHost.IsOpen; beat++)
            {
                Hold(KeyCode.Space, 1);
                Frames(5);
            }

            Assert.False(UI.Pixel.PixelGameHost.IsOpen);
            Assert.True(pack.Count("IronBloom") >= 2, "good blooms: " + pack.Count("IronBloom"));
            Assert.Equal(3, pack.Count("IronBloom") + pack.Count("ScrapIron") + pack.Count("CastIron") + pack.Count("Slag"));
        }

        [Fact]
        public void AtTheSmithsCounterCharcoalIsBoughtScrapSoldAndABloomHaggledOver()
        {
            Boot();
            (PlayerMovement buyer, CharacterInventory bag) = Smith();
            bag.AddItem(RpItemRegistry.Item("ScrapIron"), 2);
            bag.AddItem(RpItemRegistry.Item("IronBloom"), 1);
            bag.AddItem(RpItemRegistry.Item("Groschen"), 5);
            var pack = new RpBagStore(bag);
            CraftStation counter = SmithsCounter(buyer);
            Frames(2);
            // The day's budget, as the market's clock pays it in.
            StationHost.Active.World.Market.SetPurse("smith", 200);

            counter.OnInteracted();
            Frames(3);
            Assert.True(UI.Pixel.PixelGameHost.IsOpen);
            // The sell tab: the bloom (a haggle) and the scrap; all the scrap sold with the use key.
            Hold(KeyCode.DownArrow, 1);
            Hold(Core.Controls.Key(Core.Control.UseItem), 1);
            Frames(3);
            Assert.Equal(0, pack.Count("ScrapIron"));
            Assert.True(RpCoin(bag) > 20, "coin after the sale: " + RpCoin(bag));
            int before = RpCoin(bag);
            // The buy tab: one charcoal for two denars.
            Hold(KeyCode.RightArrow, 1);
            Hold(KeyCode.Return, 1);
            Frames(3);
            Assert.Equal(1, pack.Count("Charcoal"));
            Assert.Equal(before - 2, RpCoin(bag));
            // Back to the bloom: Enter opens the haggle, asked lower each time until he takes it.
            Hold(KeyCode.LeftArrow, 1);
            Hold(KeyCode.Return, 1);
            Frames(10);
            before = RpCoin(bag);
            for (int round = 0; round < 40 && pack.Count("IronBloom") > 0; round++)
            {
                Hold(KeyCode.A, 1);
                Hold(KeyCode.Return, 1);
                Frames(25);
            }

            Assert.Equal(0, pack.Count("IronBloom"));
            Assert.True(RpCoin(bag) > before, "coin after the haggle: " + RpCoin(bag));
        }

        [Fact]
        public void AtTheSmithsCounterAClickOnTheBuyTabsLabelTurnsToTheGoodsForSale()
        {
            Boot();
            (PlayerMovement buyer, _) = Smith();
            SmithsCounter(buyer);
            for (int i = 0; i < 100 && StationHost.Active?.Local == null; i++) EngineHost.Frame();

            var counter = new RP.Stations.CounterBoard(StationHost.Active.Local, null);
            Assert.True(counter.Selling);
            // The Buy tab is drawn from x 90 of the tab strip, y 26 to 37; its label sits at x 98.
            counter.Step(0.1f, new GameInput { Mouse = new Vector2Int(100, 31), Click = true });
            Assert.False(counter.Selling);
        }

        /// <summary>The host's own slot for <paramref name="buyer"/>, as the mode's flow gives it, and the smith's counter standing in the scene.</summary>
        private static CraftStation SmithsCounter(PlayerMovement buyer)
        {
            Net.Roster.Add(new Net.PlayerSlot { Peer = ulong.MaxValue, Account = "local", Name = "Host", IsLocal = true, Body = buyer });
            var box = new GameObject("Smith's counter");
            box.SetActive(false);
            var counter = box.AddComponent<CraftStation>();
            counter.stationType = "counter";
            counter.planId = "smith-counter";
            counter.trader = "smith";
            box.SetActive(true);
            return counter;
        }

        /// <summary>Hosts the RP village in this process (on a port of its own, with a fresh data folder) and runs <paramref name="play"/> once the local body stands in it, as a <paramref name="newcomer"/> who made his character or as the host's bare body; a camera stands in the scene, as the scene holds one.</summary>
        internal static void Village(int port, System.Action<PlayerMovement> play, bool newcomer = true)
        {
            string data = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            Modes.ModeArgs.Current = Modes.ModeArgs.Parse(new[] { "game", "-host", "-mode", "rp" }, out _);
            SceneManager.sceneLoaded += Eye;
            try
            {
                Assert.True(Modes.ModeFlow.BeginHost(Modes.GameModes.Find("rp"), false, (ushort)port, 4));
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (!(Modes.ModeFlow.Stage == Modes.FlowStage.Playing && PlayerMovement.Local != null) && watch.Elapsed.TotalSeconds < 60) EngineHost.Frame();
                Assert.Equal(Modes.FlowStage.Playing, Modes.ModeFlow.Stage);
                if (!newcomer)
                {
                    play(PlayerMovement.Local);
                    return;
                }
                // The newcomer's character screen: a name and a look, as its Create button sends them.
                string made = "waiting";
                Modes.Rp.CharacterMaking.Send("Jan Kos", Modes.Rp.CharacterLook.Plain, why => made = why);
                for (int i = 0; i < 100 && (made == "waiting" || UI.Pixel.CharacterScreen.Pending); i++) EngineHost.Frame();
                Assert.Null(made);
                // Then the faction's choice, put off with Escape: the player stays his own man.
                for (int i = 0; i < 50 && !UI.Pixel.FactionScreen.IsOpen; i++) EngineHost.Frame();
                Hold(KeyCode.Escape, 1);
                Frames(2);
                Assert.False(Core.Controls.Blocked);
                play(PlayerMovement.Local);
            }
            finally
            {
                SceneManager.sceneLoaded -= Eye;
                Modes.ModeFlow.Leave();
                for (int i = 0; i < 50 && Modes.ModeFlow.Online; i++) EngineHost.Frame();
                System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            }
        }

        private static void Eye(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "MainGame") return;
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            view.AddComponent<global::Camera.CameraMovement>();
        }

        /// <summary>A lone orchard tree of the scene's kind, grown where it stands.</summary>
        private static Environment.ProceduralTree OrchardTree(Vector2 at)
        {
            var spot = new GameObject("Orchard tree") { hideFlags = HideFlags.DontSaveInEditor };
            spot.transform.position = at;
            spot.SetActive(false);
            var tree = spot.AddComponent<Environment.ProceduralTree>();
            tree.sheet = new Texture2D(64, 64);
            tree.kinds = Environment.ProceduralTree.Kinds.Green;
            spot.SetActive(true);
            return tree;
        }

        [Fact]
        public void InTheVillageAnOrchardTreesWindfallIsPickedUpAndTheTreeFelledForItsWoodAndWoodcuttingPractised()
        {
            Village(24011, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                var pack = new RpBagStore(bag);
                Vector2 foot = (Vector2)body.transform.position + new Vector2(2f, 0f);
                Environment.ProceduralTree tree = OrchardTree(foot);

                // The windfall under it: the foraging field puts a target there; the chore is held with the interact key.
                RP.Foraging.ForageTarget windfall = null;
                for (int i = 0; i < 80 && windfall == null; i++)
                {
                    EngineHost.Frame();
                    windfall = Object.FindObjectsByType<RP.Foraging.ForageTarget>(FindObjectsSortMode.None).FirstOrDefault(t => t.Spot.OnTree);
                }
                Assert.NotNull(windfall);
                string fruit = RP.Foraging.Forage.Of(windfall.Spot.Kind).Item;
                Work.ChoreOffer offer = RP.Foraging.Forage.Offer(windfall.Spot, 1, false);
                body.transform.position = windfall.ApproachFor(body.transform.position, offer, false);
                InputState.Press(Core.Controls.Key(Core.Control.Interact));
                windfall.Interact(body, 0);
                for (int i = 0; i < 100 && pack.Count(fruit) == 0; i++) EngineHost.Frame();
                InputState.Release(Core.Controls.Key(Core.Control.Interact));
                Assert.Equal(1, pack.Count(fruit));

                // A sword taken up from the ground; its cutting blows (as the blade deals them) notch from the left and
                // cut through from the right until the tree falls, lands, and its wood is in the bag.
                var sword = Object.Instantiate(Resources.Load<GameObject>("body/Sword"), body.transform.position, Quaternion.identity).GetComponent<WeaponPickup>();
                Frames(2);
                bag.PickUp(sword);
                for (int i = 0; i < 100 && bag.CurrentWeaponHeld != sword; i++) EngineHost.Frame();
                Assert.Equal("sword", RP.Woodcutting.WoodlotWorld.ToolInHand(bag), ignoreCase: true);
                var key = RP.Woodcutting.TreeKey.At(foot.x, foot.y);
                long practised = RP.Skills.Glue.SkillWorld.Mine.Xp(RP.Skills.SkillId.Woodcutting);
                Environment.Breakable trunk = tree.GetComponentInChildren<Environment.Breakable>();
                for (int blow = 1; blow < 200 && Environment.FelledTrees.View(key).Stage == RP.Woodcutting.TreeStage.Standing; blow++)
                {
                    bool notched = Environment.FelledTrees.View(key).NotchSide != 0;
                    body.transform.position = foot + new Vector2(notched ? 1.2f : -1.2f, 0f);
                    trunk.Hit(20f, foot + Vector2.up * 0.5f, body.transform.position, body.GroundY, 1f, blow, WoundKind.Cut, body, null);
                    Frames(4);
                }
                Assert.NotEqual(RP.Woodcutting.TreeStage.Standing, Environment.FelledTrees.View(key).Stage);
                for (int i = 0; i < 200 && pack.Count("Log") == 0; i++) EngineHost.Frame();
                Assert.Equal(RP.Woodcutting.TreeStage.Felled, Environment.FelledTrees.View(key).Stage);
                Assert.True(pack.Count("Log") >= 2, "logs: " + pack.Count("Log"));
                Assert.True(pack.Count("Brushwood") > 0);
                Assert.True(tree.IsStump);
                // The fall and its logs are practice: the woodcutting skill rose with the use.
                Assert.True(RP.Skills.Glue.SkillWorld.Mine.Xp(RP.Skills.SkillId.Woodcutting) > practised);
            });
        }

        [Fact]
        public void InTheVillageABeggarIsGivenADenarThroughHisAlmsOptionAndRemembersTheGiver()
        {
            Village(24014, body =>
            {
                CharacterInventory purse = body.GetComponent<CharacterInventory>();
                int had = new RpCoinWallet(purse).Denars;
                // A villager seated at a begging place, as the village's lives seat their beggar there.
                var beggar = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = (Vector2)body.transform.position + new Vector2(1f, 0f), Facing = Vector2.left });
                Life.Alms.Take(beggar, new Life.Alms.Seat { Id = "church porch", At = beggar.transform.position });
                Frames(2);
                var alms = beggar.GetComponentInChildren<Life.AlmsTalk>();
                Assert.NotNull(alms);
                Assert.True(alms.CanInteract(body));

                alms.Interact(body, 0);
                Frames(3);

                Assert.Equal(had - 1, new RpCoinWallet(purse).Denars);
                Assert.Equal(1, new RpCoinWallet(beggar.GetComponent<CharacterInventory>()).Denars);
                Life.Bond bond = Life.Acquaintance.Book.Of(Life.Acquaintance.PersonOf(beggar), Law.Reputation.AccountOf(body), Life.Acquaintance.Now);
                Assert.True(bond.Gave > 0f);
            });
        }

        [Fact]
        public void OnMarketDayAStallOnTheVillageGreenIsRentedForFourCoins()
        {
            Village(24015, body =>
            {
                CharacterInventory purse = body.GetComponent<CharacterInventory>();
                int had = new RpCoinWallet(purse).Denars;
                // The castle village's area as the scene holds it, round the body, and the clock at nine on market day.
                Vector2 at = body.transform.position;
                var village = new GameObject("Šášov Podhradie");
                village.SetActive(false);
                var ring = new List<Unity.Mathematics.float3>();
                foreach (Vector2 corner in new[] { new Vector2(-20f, -20f), new Vector2(20f, -20f), new Vector2(20f, 20f), new Vector2(-20f, 20f) })
                    ring.Add(new Unity.Mathematics.float3(at.x + corner.x, at.y + corner.y, 0f));
                village.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(ring, UnityEngine.Splines.TangentMode.Linear, true) };
                village.AddComponent<Environment.VillageArea>();
                village.SetActive(true);
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                double marketMorning = (RP.Events.MarketDayRules.Weekday + 7 * (1 + (int)(clock.TotalMinutes / (7 * 1440)))) * 1440d + 9 * 60;
                clock.Jump(marketMorning - clock.TotalMinutes);
                Assert.True(RP.Events.MarketDay.Town(out _));

                // At the first stall's front the stall spot offers renting; the rent is taken.
                body.transform.position = RP.Events.MarketDay.PlayerStall(0);
                RP.Events.StallSpot stall = Object.FindObjectsByType<RP.Events.StallSpot>(FindObjectsSortMode.None).Single(s => s.Index == 0);
                for (int i = 0; i < 20 && !stall.Interactable; i++) EngineHost.Frame();
                Assert.True(stall.Interactable);
                stall.Interact(body, -1);

                Assert.Equal(0, RP.Events.MarketDay.Stalls.StallOf(Law.Reputation.AccountOf(body), RP.Events.MarketDay.Today));
                Assert.Equal(had - 4, new RpCoinWallet(purse).Denars);
            });
        }

        [Fact]
        public void InTheVillageTheBarberSurgeonBindsAHurtManForHisFee()
        {
            Village(24016, body =>
            {
                CharacterInventory purse = body.GetComponent<CharacterInventory>();
                purse.AddItem(RpItemRegistry.Item("Denar"), 20);
                int had = new RpCoinWallet(purse).Denars;
                // The valley's relief and a barber's shop as the scene holds them; the village's lives give him his craft.
                new GameObject("Valley Relief").AddComponent<Environment.ValleyRelief>();
                var barber = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = (Vector2)body.transform.position + new Vector2(1.5f, 0f), Facing = Vector2.left });
                barber.gameObject.AddComponent<Interaction.Merchant>().kind = Life.BarberCare.Kind;
                Life.BarberCare care = null;
                for (int i = 0; i < 30 && care == null; i++)
                {
                    EngineHost.Frame();
                    care = barber.GetComponentInChildren<Life.BarberCare>();
                }
                Assert.NotNull(care);
                Assert.False(care.Interactable);

                CharacterStats stats = body.Health.stats;
                stats.SetHealth(stats.MaxHealth * 0.7f, false);
                Assert.True(care.Interactable);
                int fee = Life.BarberCare.Fee(body);
                care.Interact(body, -1);

                Assert.Equal(stats.MaxHealth, stats.health);
                Assert.Equal(had - fee, new RpCoinWallet(purse).Denars);
                Assert.False(care.Interactable);
            });
        }

        /// <summary>A river of the scene's kind, laid along a line from <paramref name="from"/> to <paramref name="to"/>.</summary>
        private static void River(Vector2 from, Vector2 to, float width)
        {
            var laid = new GameObject("River");
            laid.SetActive(false);
            var line = new List<Unity.Mathematics.float3> { new Unity.Mathematics.float3(from.x, from.y, 0f), new Unity.Mathematics.float3(to.x, to.y, 0f) };
            laid.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, false) };
            laid.AddComponent<Environment.WaterArea>().width = width;
            laid.SetActive(true);
        }

        [Fact]
        public void OnTheLordsRiverAFishTrapLeftThreeDaysIsPoachedSeenAndReportedAndALineIsCastAndGivenUp()
        {
            Village(24012, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                Vector2 at = body.transform.position;
                River(at + new Vector2(2.5f, -20f), at + new Vector2(2.5f, 20f), 3f);
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                clock.Jump(clock.MinutesUntil(12, 0));
                bag.AddItem(RpItemRegistry.Item("WillowFishTrap"), 3);
                foreach (string tackle in new[] { "FishHooks", "HorsehairLine" })
                    bag.AddItem(RpItemRegistry.Item(tackle), 2);
                var reported = new List<Law.Offence>();
                Law.Justice.Reported += crime => reported.Add(crime.offence);
                // A villager on the bank, who sees what is taken from the lord's water once the newcomer's shelter is over.
                var villager = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = at + new Vector2(-1.5f, 0f), Facing = Vector2.right });
                for (int i = 0; i < 300 && !villager.Sees(body); i++) EngineHost.Frame();

                // The fish trap: set at the spot the game finds in wading water, left three days (the clock wound on as a GM
                // winds it), lifted again;
                // a trap that comes up empty is set once more.
                ItemData caught = null;
                for (int set = 0; set < 3 && caught == null; set++)
                {
                    RP.Hunt.TrapSpot spot = Object.FindObjectsByType<RP.Hunt.TrapSpot>(FindObjectsSortMode.None).First(s => s.name == "Fish Trap Spot");
                    for (int i = 0; i < 20 && !spot.Interactable; i++) EngineHost.Frame();
                    Assert.True(spot.Interactable);
                    spot.Interact(body, -1);
                    Frames(2);
                    RP.Hunt.TrapView trap = Assert.Single(Object.FindObjectsByType<RP.Hunt.TrapView>(FindObjectsSortMode.None));
                    clock.Jump(72 * 60);
                    trap.Interact(body, -1);
                    Frames(2);
                    Assert.Empty(Object.FindObjectsByType<RP.Hunt.TrapView>(FindObjectsSortMode.None));
                    caught = new[] { "Burbot", "RoachOnWithy", "CrayfishBasket", "Barbel" }.Select(Fishing).FirstOrDefault(f => bag.AmountOf(f) > 0);
                }
                Assert.NotNull(caught);
                Assert.True(bag.Rows.Any(r => !r.IsPlain && Net.Items.Instances.TagOf(r.Inst).IsStolen), "the catch is marked as the lord's");
                Assert.Equal(Law.Offence.Theft, Assert.Single(reported));

                // The line: the fishing spot on the bank casts it into the river and the fishing board comes up. Its bait is
                // fresh bread, as bread kept over the trap's three days has gone mouldy.
                bag.AddItem(RpItemRegistry.Item("BreadSlice"), 2);
                RP.Hunt.FishingSpot bank = Object.FindObjectsByType<RP.Hunt.FishingSpot>(FindObjectsSortMode.None).Single();
                for (int i = 0; i < 20 && !bank.Interactable; i++) EngineHost.Frame();
                Assert.True(bank.Interactable);
                bank.Interact(body, -1);
                Assert.True(RP.Hunt.Fishing.IsFishing(body));
                Assert.True(UI.Pixel.PixelGameHost.IsOpen);
                // Escape held gives the line up before a bite: the board closes and the cast is dropped.
                Frames(5);
                Hold(KeyCode.Escape, 12);
                Frames(2);
                Assert.False(UI.Pixel.PixelGameHost.IsOpen);
                Assert.False(RP.Hunt.Fishing.IsFishing(body));
            });
        }

        private static ItemData Fishing(string id) => RP.Hunt.Fishing.Item(id);

        [Fact]
        public void ALineCastAtTheRiverBitesIsStruckWoundInAndLandsItsFishAndACastThatNothingBitesEndsByItself()
        {
            Village(7921, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                Vector2 at = body.transform.position;
                River(at + new Vector2(2.5f, -20f), at + new Vector2(2.5f, 20f), 3f);
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                foreach (string tackle in new[] { "FishHooks", "HorsehairLine", "BreadSlice" })
                    bag.AddItem(RpItemRegistry.Item(tackle), 10);
                RP.Hunt.FishingSpot bank = Object.FindObjectsByType<RP.Hunt.FishingSpot>(FindObjectsSortMode.None).Single();

                // In the cool of the morning a line is cast until a fish takes the bait (one drawn empty is given up with
                // Escape); its bite is struck and the fish wound in as the game's own angler plays it, pressing the keys.
                clock.Jump(clock.MinutesUntil(7, 0));
                RP.Hunt.FishFight fight = null;
                for (int cast = 0; cast < 8 && fight?.State != RP.Hunt.Cast.Landed; cast++)
                {
                    fight = CastLine(bank, body, out bool bites);
                    if (!bites)
                    {
                        Hold(KeyCode.Escape, 12);
                        continue;
                    }
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (!fight.Over && watch.Elapsed.TotalSeconds < 120)
                    {
                        RP.Hunt.FishFight.Angler(fight, out bool lift, out bool strike, out float lean);
                        Key(KeyCode.Space, lift || strike);
                        Key(KeyCode.D, lean > 0f);
                        Key(KeyCode.A, lean < 0f);
                        EngineHost.Frame();
                    }
                    foreach (KeyCode key in new[] { KeyCode.Space, KeyCode.D, KeyCode.A }) InputState.Release(key);
                    Assert.True(fight.Over, "the fight: " + fight.State);
                    CloseBoard();
                }
                Assert.Equal(RP.Hunt.Cast.Landed, fight.State);
                ItemData landed = Fishing(fight.Catch.Id);
                Assert.Equal(1u, bag.AmountOf(landed));
                Assert.False(RP.Hunt.Fishing.IsFishing(body));
                // Landed fish are no bait for what follows.
                bag.RemoveItem(landed, 1);

                // At midnight a line is cast until none is drawn to bite; left alone it runs out of the fishes'
                // patience and ends as empty, its board waiting only for the press that closes it.
                clock.Jump(clock.MinutesUntil(0, 0));
                bool empty = false;
                for (int cast = 0; cast < 12 && !empty; cast++)
                {
                    fight = CastLine(bank, body, out bool bites);
                    if (bites)
                    {
                        Hold(KeyCode.Escape, 12);
                        continue;
                    }
                    empty = true;
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (!fight.Over && watch.Elapsed.TotalSeconds < 120) EngineHost.Frame();
                    Assert.Equal(RP.Hunt.Cast.Empty, fight.State);
                    Assert.True(UI.Pixel.PixelGameHost.IsOpen);
                    CloseBoard();
                }
                Assert.True(empty, "every cast at midnight drew a bite");
                Assert.False(RP.Hunt.Fishing.IsFishing(body));
            });
        }

        [Fact]
        public void OutsideTheVillageASnareCheckedAfterItsWaitPutsItsCatchInTheBagAndAHazelThicketGivesItsNuts()
        {
            Village(7922, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                var pack = new RpBagStore(bag);
                bag.AddItem(RpItemRegistry.Item("HareSnare"), 10);
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                clock.Jump(clock.MinutesUntil(18, 0));

                // Out on open ground that the game takes for snaring: off the road, outside the village.
                Vector2 home = body.transform.position;
                Vector2 Way(int i) => new Vector2(Mathf.Cos(i * Mathf.PI / 4f), Mathf.Sin(i * Mathf.PI / 4f));
                Vector2 field = Enumerable.Range(1, 30).SelectMany(r => Enumerable.Range(0, 8).Select(i => home + Way(i) * (r * 8f)))
                    .First(p => Modes.GameModes.Current.InWorld(p) && RP.Hunt.Snaring.SnareGround(p) && Enumerable.Range(0, 8).All(i => RP.Hunt.Snaring.SnareGround(p + Way(i) * 3f)));
                body.transform.position = field;

                // The snare set, left a day and a night and taken up again; one that comes up empty is set once more.
                RP.Hunt.TrapSpot spot = Object.FindObjectsByType<RP.Hunt.TrapSpot>(FindObjectsSortMode.None).First(s => s.name == "Snare Spot");
                ItemData caught = null;
                for (int set = 0; set < 8 && caught == null; set++)
                {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (!spot.Interactable && watch.Elapsed.TotalSeconds < 20) EngineHost.Frame();
                    Assert.True(spot.Interactable);
                    spot.Interact(body, -1);
                    Frames(2);
                    RP.Hunt.TrapView snare = Assert.Single(Object.FindObjectsByType<RP.Hunt.TrapView>(FindObjectsSortMode.None));
                    clock.Jump(30 * 60);
                    snare.Interact(body, -1);
                    Frames(2);
                    Assert.Empty(Object.FindObjectsByType<RP.Hunt.TrapView>(FindObjectsSortMode.None));
                    caught = new[] { "HareCarcass", "HazelGrouse", "PartridgeBrace" }.Select(Fishing).FirstOrDefault(c => c != null && bag.AmountOf(c) > 0);
                }
                Assert.NotNull(caught);

                // A hazel thicket about him: the foraging field puts its bushes there, and one is gathered for its nuts.
                var thicket = new GameObject("Hazel thicket");
                thicket.SetActive(false);
                thicket.transform.position = field;
                var ground = thicket.AddComponent<Environment.FoliageArea>();
                ground.size = new Vector2(24f, 24f);
                ground.bushes = Environment.FoliageArea.BushKind.Thicket;
                ground.species = Environment.FoliageArea.Species.Hazel;
                thicket.SetActive(true);
                body.transform.position = field + new Vector2(2f, 0f);
                RP.Foraging.ForageTarget hazel = null;
                var look = System.Diagnostics.Stopwatch.StartNew();
                while (hazel == null && look.Elapsed.TotalSeconds < 20)
                {
                    EngineHost.Frame();
                    hazel = Object.FindObjectsByType<RP.Foraging.ForageTarget>(FindObjectsSortMode.None).FirstOrDefault(t => t.Spot.Kind == RP.Foraging.ForageKind.Hazelnuts);
                }
                Assert.NotNull(hazel);
                Work.ChoreOffer offer = RP.Foraging.Forage.Offer(hazel.Spot, 1, false);
                body.transform.position = hazel.ApproachFor(body.transform.position, offer, false);
                InputState.Press(Core.Controls.Key(Core.Control.Interact));
                hazel.Interact(body, 0);
                var gather = System.Diagnostics.Stopwatch.StartNew();
                while (pack.Count("Hazelnuts") == 0 && gather.Elapsed.TotalSeconds < 30) EngineHost.Frame();
                InputState.Release(Core.Controls.Key(Core.Control.Interact));
                Assert.Equal(1, pack.Count("Hazelnuts"));
            });
        }

        /// <summary>Casts from the spot on the bank once it offers the line, and hands back the fight its board plays, and whether the host's draw bites.</summary>
        private static RP.Hunt.FishFight CastLine(RP.Hunt.FishingSpot bank, PlayerMovement body, out bool bites)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!bank.Interactable && watch.Elapsed.TotalSeconds < 20) EngineHost.Frame();
            Assert.True(bank.Interactable);
            bank.Interact(body, -1);
            Assert.True(UI.Pixel.PixelGameHost.IsOpen);
            bites = !RP.Hunt.Fishing.Of(body).Catch.None;
            object shown = typeof(UI.Pixel.PixelGameHost).GetField("_game", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Object.FindAnyObjectByType<UI.Pixel.PixelGameHost>());
            return Assert.IsType<RP.Hunt.FishingBoard>(shown).Fight;
        }

        /// <summary>Presses Enter, as the player closes an ended board, until it is gone.</summary>
        private static void CloseBoard()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (UI.Pixel.PixelGameHost.IsOpen && watch.Elapsed.TotalSeconds < 20) Hold(KeyCode.Return, 1);
            Assert.False(UI.Pixel.PixelGameHost.IsOpen);
        }

        private static void Key(KeyCode key, bool down)
        {
            if (down) InputState.Press(key);
            else InputState.Release(key);
        }

        [Fact]
        public void InTheVillageABedrollIsPlacedWithTheBuildKeyStockedRaisedAndTakenDownAgain()
        {
            Village(24013, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                bag.AddItem(RpItemRegistry.Item("Bedroll"), 1);
                var pack = new RpBagStore(bag);

                // The build key opens the placer, E steps from the lean-to past the tent to the bedroll, and a click
                // (left of the body, off the menu's list) puts it down.
                Hold(Core.Controls.Key(Core.Control.Build), 1);
                Assert.True(RP.Build.BuildPlacer.Placing);
                Hold(KeyCode.E, 1);
                Hold(KeyCode.E, 1);
                InputState.MousePosition = UnityEngine.Camera.main.WorldToScreenPoint(body.transform.position + new Vector3(-1.5f, 0.5f, 0f));
                Frames(3);
                Hold(KeyCode.Mouse0, 1);
                Assert.False(RP.Build.BuildPlacer.Placing);
                RP.Build.BuildState bed = Assert.Single(RP.Build.Builds.Known.Values);
                Assert.Equal(RP.Build.BuildKind.Bedroll, bed.Kind);
                Assert.False(bed.Done);

                // The chores at it, as its view offers them: the bedroll brought, the work done, and, once it stands, taken down.
                BuildChore(body, bed, Work.ChoreKind.Bring, "Bedroll");
                Assert.Equal(0, pack.Count("Bedroll"));
                BuildChore(body, bed, Work.ChoreKind.Raise, null);
                Assert.True(bed.Done);
                BuildChore(body, bed, Work.ChoreKind.Dismantle, null);
                Assert.Empty(RP.Build.Builds.Known);
                Assert.Equal(1, pack.Count("Bedroll"));
            });
        }

        /// <summary>A chore at a build as the host's build jobs run it: begun, the time it takes, finished.</summary>
        private static void BuildChore(PlayerMovement worker, RP.Build.BuildState build, Work.ChoreKind kind, string item)
        {
            Assert.Null(RP.Build.BuildJobs.Begin(worker, build.Id, kind, item, out uint ticket, out float seconds));
            System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(System.Math.Max(0f, seconds * 0.85f - 0.2f)));
            Assert.Null(RP.Build.BuildJobs.Finish(worker, ticket, out _));
        }

        private static int RpCoin(CharacterInventory bag) => new RpCoinWallet(bag).Denars;

        [Fact]
        public void GoodsTakenFromAGuardsChestBeforeHisEyesAreFinedWhenHeTakesTheThief()
        {
            Boot();
            // Into the village straight, leaving the menu (and its hold on the controls) behind.
            SceneManager.LoadScene("MainGame");
            Frames(2);
            RpItemRegistry.Reread();
            RpItemRegistry.Boot();
            var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            PlayerMovement thief = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
            CharacterInventory bag = thief.GetComponentInChildren<CharacterInventory>();
            bag.AddItem(RpItemRegistry.Item("Florin"), 1);
            var guard = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(1.5f, 0f), Facing = Vector2.left });
            guard.faction = Core.Enums.Faction.Soldier;
            var box = new GameObject("Guardhouse chest");
            box.SetActive(false);
            var chest = box.AddComponent<Interaction.Chest>();
            chest.owner = guard;
            box.SetActive(true);
            chest.Model.Put("IronOre", default, 2);
            Frames(5);
            var sentences = new List<Law.Sentence>();
            Law.Justice.Sentenced += (who, officer, sentence, paid) => sentences.Add(sentence);

            Assert.True(Interaction.StorageWindow.Open(chest, thief));
            Frames(3);
            Storage.StorageScreen screen = Interaction.StorageWindow.Board.Screen;
            Assert.True(screen.TakeUp(Storage.StoreSide.Box, 0));
            Assert.True(screen.Drop(Storage.StoreSide.Bag, -1).Moved > 0);
            Hold(KeyCode.Escape, 1);
            Frames(3);
            Assert.True(Law.Justice.InTheAct(thief) || Law.Justice.Find(thief) != null);

            // The thief stands and submits; the guard, his own goods gone, arrests and fines him.
            for (int i = 0; i < 300 && sentences.Count == 0; i++) EngineHost.Frame();

            Assert.Equal(Law.Sentence.Fined, Assert.Single(sentences));
            Assert.True(new RpCoinWallet(bag).Denars < 100);
        }

        [Fact]
        public void AtNightTheTownGateIsBarredAndTheWatchConfrontsAManOutInItsStreetsForTheCurfew()
        {
            Boot();
            SceneManager.LoadScene("MainGame");
            Frames(2);
            var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            PlayerMovement walker = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
            var guard = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(3f, 0f), Facing = Vector2.left });
            guard.faction = Core.Enums.Faction.Soldier;
            // The town's gate as the scene holds it, with its curfew over the streets round it, and the clock at eleven at night.
            var gateway = new GameObject("Town gate");
            gateway.transform.position = new Vector3(10f, 0f, 0f);
            gateway.SetActive(false);
            var gate = gateway.AddComponent<Environment.FenceGate>();
            gateway.AddComponent<Environment.GateCurfew>().townRadius = 40f;
            gateway.SetActive(true);
            var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
            clock.Jump(clock.MinutesUntil(23, 0));
            // The guard stands his watch at a post in the street, facing along it towards the walker, as the village's folk post a watchman.
            guard.gameObject.AddComponent<NpcSchedule>().blocks.Add(new NpcSchedule.Block { name = "Watch", start = 0f, activity = new GuardActivity { place = guard.transform.position, facing = Core.Enums.Dir.Left } });
            var steps = new List<Law.Offence>();
            Law.Justice.Stepped += (lawman, who, charge, rung) => { if (lawman == guard && who == walker) steps.Add(charge); };

            for (int i = 0; i < 300 && steps.Count == 0; i++) EngineHost.Frame();

            Assert.True(Law.Curfew.InForce(walker.transform.position, Law.Justice.Hour));
            Assert.True(gate.barred);
            Assert.Contains(Law.Offence.Curfew, steps);
        }

        [Fact]
        public void ALockPickedUnderAGuardsEyesIsReportedAndThePickingStopped()
        {
            Boot();
            SceneManager.LoadScene("MainGame");
            Frames(2);
            RpItemRegistry.Reread();
            RpItemRegistry.Boot();
            var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            PlayerMovement picker = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
            picker.GetComponentInChildren<CharacterInventory>().AddItem(RpItemRegistry.Item("Lockpicks"), 1);
            var guard = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(2f, 0f), Facing = Vector2.left });
            guard.faction = Core.Enums.Faction.Soldier;
            var door = new GameObject("Cellar door").AddComponent<Interaction.Lock>();
            door.transform.position = new Vector3(0.5f, 0f, 0f);
            Frames(5);
            var reported = new List<Law.Offence>();
            Law.Justice.Reported += crime => reported.Add(crime.offence);

            UI.Pixel.Lockpicking.Begin(door);
            Assert.True(UI.Pixel.Lockpicking.IsOpen);
            for (int i = 0; i < 100 && UI.Pixel.Lockpicking.IsOpen; i++) EngineHost.Frame();

            Assert.False(UI.Pixel.Lockpicking.IsOpen);
            Assert.Equal(Law.Offence.Lockpicking, Assert.Single(reported));
            Assert.Equal(Law.Offence.Lockpicking, Law.Justice.KnownFor(picker));
            Assert.True(door.locked);
        }

        [Fact]
        public void AMinorOffenceAfterAMurderHasLapsedIsKnownAsItselfAlone()
        {
            var book = new Law.LawBook<object>();
            var who = new object();
            book.Commit(who, Law.Offence.Murder, 0f);
            // A day later the murder's heat and fine are long gone.
            Assert.Equal(Law.Offence.None, book.Find(who).Known(86400f, book.Tuning));

            Law.LawRecord r = book.Commit(who, Law.Offence.Trespass, 86400f);

            Assert.Equal(Law.Offence.Trespass, r.Known(86400f, book.Tuning));
        }

        [Fact]
        public void BellowsLeftIdleGiveSlagAndBellowsRushedRunTheIronToCast()
        {
            var idle = new RP.Smelting.BellowsSim(20);
            var rushed = new RP.Smelting.BellowsSim(20);
            while (!idle.Over) idle.Tick();
            while (!rushed.Over)
            {
                rushed.Pump();
                rushed.Tick();
            }

            Assert.All(idle.Results, o => Assert.Equal(RP.Smelting.BloomOutcome.Slag, o));
            Assert.Equal(0, idle.Total);
            Assert.Contains(RP.Smelting.BloomOutcome.Cast, rushed.Results);
            Assert.Contains(rushed.Outputs(), kv => kv.Key == "CastIron");
        }

        [Fact]
        public void ALockedChestRefusesUntilItsKeyUnlocksItThenItsGoodsComeOut()
        {
            Boot();
            Assert.True(Modes.CampaignFlow.NewGame(null, null));
            for (int i = 0; i < 60 && SceneManager.GetActiveScene().name != "MainGame"; i++) EngineHost.Frame();
            RpItemRegistry.Reread();
            RpItemRegistry.Boot();
            var box = new GameObject("Cellar chest");
            box.SetActive(false);
            var chest = box.AddComponent<Interaction.Chest>();
            chest.kind = Storage.ContainerKind.IronBound;
            chest.hasLock = true;
            chest.keyId = "cellar";
            box.SetActive(true);
            chest.Model.Put("Firewood", default, 3);
            var body = new GameObject("Player");
            PlayerMovement carrier = body.AddComponent<PlayerMovement>();
            CharacterInventory bag = body.AddComponent<CharacterInventory>();
            var wood = new RpBagStore(bag);

            Assert.True(Interaction.StorageWindow.Open(chest, carrier));
            Storage.StorageScreen screen = Interaction.StorageWindow.Board.Screen;
            Assert.True(screen.Locked);
            Assert.Equal(0, screen.All(Storage.StoreSide.Box));
            Assert.False(screen.TryUnlock());

            bag.AddItem(Interaction.KeyItems.For("cellar"), 1);
            Assert.True(screen.CanUnlock);
            Assert.True(screen.TryUnlock());
            Assert.False(screen.Locked);
            Assert.Equal(3, screen.All(Storage.StoreSide.Box));
            Assert.Equal(3, wood.Count("Firewood"));
        }

        [Fact]
        public void AtTheHerdsmansCounterAEweIsBoughtIntoHisPenWateredShornForPracticeAndSoldBack()
        {
            Village(35001, body =>
            {
                // The rp mode opened the husbandry with the kinds of animals.json.
                Assert.True(RP.Husbandry.Glue.Husbandry.Active);
                RP.Husbandry.HusbandrySim sim = RP.Husbandry.Glue.Husbandry.Sim;
                Assert.Equal("sheep", sim.Config.Kind("Ewe").Species);
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                bag.AddItem(RpItemRegistry.Item("Denar"), 40);
                bag.AddItem(RpItemRegistry.Item("Bucket"), 1);
                bag.AddItem(RpItemRegistry.Item("SheepShears"), 1);
                var pack = new RpBagStore(bag);
                ulong me = RP.Husbandry.Glue.Husbandry.ActorOf(body);
                Vector2 at = body.transform.position;
                // His yard, an empty byre round where he stands and a sty beside it, as the host's test yard lays them, and
                // the herdsman's counter at his side, as the scene holds it.
                List<RP.Husbandry.PenRecord> pens = RP.Husbandry.TestYard.Lay(sim, me, at.x + 4.5f, at.y, 8f, 6f, new string[0], new string[0]);
                var counter = new GameObject("Herdsman's counter");
                counter.transform.position = at + new Vector2(1.5f, 0f);
                RP.Husbandry.Glue.LivestockCounter desk = counter.AddComponent<RP.Husbandry.Glue.LivestockCounter>();
                Frames(3);

                // The board at the counter: the first beast for sale, a ewe, asked for and bought (Enter twice) into his byre.
                int had = RpCoin(bag);
                desk.Interact(body, -1);
                Assert.True(UI.Pixel.PixelGameHost.IsOpen);
                Hold(KeyCode.Return, 1);
                Hold(KeyCode.Return, 1);
                Frames(3);
                RP.Husbandry.AnimalRecord ewe = Assert.Single(sim.AnimalList, a => a.Owner == me);
                Assert.Equal("Ewe", ewe.Kind);
                Assert.Equal(pens[0].Id, ewe.Pen);
                Assert.Equal(had - 30, RpCoin(bag));
                Hold(KeyCode.Escape, 1);
                Frames(5);
                Assert.False(UI.Pixel.PixelGameHost.IsOpen);

                // The chores: the byre's water trough filled from the bucket, the ewe shorn for her wool.
                var trough = Object.FindObjectsByType<RP.Husbandry.Glue.PenPlace>(FindObjectsSortMode.None)
                    .Single(p => p.Pen == pens[0].Id && p.Spot == Work.WorkSpot.WaterTrough);
                int water = pens[0].Water;
                Chore(trough, body, "ater");
                Assert.True(pens[0].Water > water, "water " + pens[0].Water);
                RP.Husbandry.Glue.AnimalTag beast = null;
                for (int i = 0; i < 20 && beast == null; i++)
                {
                    EngineHost.Frame();
                    beast = Object.FindObjectsByType<RP.Husbandry.Glue.AnimalTag>(FindObjectsSortMode.None).FirstOrDefault();
                }
                Assert.NotNull(beast);
                RP.Skills.ActorSkills skills = sim.Settings.Skills.Of(me);
                long practised = skills.Xp(RP.Skills.SkillId.Husbandry);
                Chore(beast, body, "hear");
                Assert.Equal(1, pack.Count("Wool"));
                // The shearing is practice: his husbandry rose with it.
                Assert.True(skills.Xp(RP.Skills.SkillId.Husbandry) > practised, "husbandry xp " + skills.Xp(RP.Skills.SkillId.Husbandry));

                // Sold back at the counter (the sell tab, Enter twice): the ewe is his no more, his coin less the toll.
                desk.Interact(body, -1);
                Hold(KeyCode.RightArrow, 1);
                Hold(KeyCode.Return, 1);
                Hold(KeyCode.Return, 1);
                Frames(3);
                Assert.DoesNotContain(sim.AnimalList, a => a.Owner == me);
                Assert.True(RpCoin(bag) > had - 30, "coin after the sale: " + RpCoin(bag));
                Hold(KeyCode.Escape, 1);
            });
        }

        /// <summary>A chore at a target as its interaction menu offers it: picked by name, held with the interact key from beside it until it ends.</summary>
        internal static void Chore(Work.Glue.ChoreTarget target, PlayerMovement body, string option)
        {
            body.transform.position = target.WorkPoint + new Vector2(0f, -0.6f);
            Frames(1);
            target.OnInteractionBegin();
            List<string> names = target.GetComponent<Interaction.ExtraInteractions>().Options.Select(o => o.Name).ToList();
            int pick = names.FindIndex(n => n.Contains(option));
            Assert.True(pick >= 0, string.Join(" | ", names));
            InputState.Press(Core.Controls.Key(Core.Control.Interact));
            target.Interact(body, pick);
            var runner = Work.Glue.WorkRunner.For(body);
            Assert.True(runner.Busy, string.Join(" | ", names));
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (runner.Busy && watch.Elapsed.TotalSeconds < 20) EngineHost.Frame();
            InputState.Release(Core.Controls.Key(Core.Control.Interact));
            target.OnInteractionEnd();
            Frames(2);
        }

        [Fact]
        public void AWildEweKilledIsSkinnedAndButcheredForItsHideAndMuttonAndAHenKilledDropsFeathers()
        {
            Village(35002, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                bag.AddItem(RpItemRegistry.Item("Knife"), 1);
                Vector2 at = body.transform.position;
                // A flock of sheep and one of hens grazing near him, as the valley holds them.
                var flock = new GameObject("flock").AddComponent<Animals.GrazerFlock>();
                flock.transform.position = at + new Vector2(3f, 0f);
                flock.females = 1; flock.males = 0; flock.young = 0; flock.roam = 1f; flock.seed = 7;
                var hens = new GameObject("hens").AddComponent<Animals.FowlFlock>();
                hens.transform.position = at + new Vector2(-3f, 0f);
                hens.females = 1; hens.males = 0; hens.roam = 1f; hens.seed = 3;
                for (int i = 0; i < 20 && (flock.members.Count == 0 || hens.members.Count == 0); i++) EngineHost.Frame();

                // The hen struck dead: her feathers fall round her.
                Animals.Fowl hen = hens.members[0];
                hen.GetComponent<Environment.Breakable>().Hit(10000f, hen.transform.position, at, at.y, 1f, 1, WoundKind.Cut, body);
                Frames(3);
                Assert.True(Dropped("Feathers") >= 2, "feathers: " + Dropped("Feathers"));

                // The ewe struck dead by him is laid as a carcass to dress: nothing falls at once, her hide comes off
                // with the knife and her mutton with it after, and then nothing is left of her.
                Animals.Grazer ewe = flock.members[0];
                ewe.GetComponent<Environment.Breakable>().Hit(10000f, ewe.transform.position, at, at.y, 1f, 2, WoundKind.Cut, body);
                Frames(3);
                Work.Glue.CarcassTag carcass = ewe.GetComponent<Work.Glue.CarcassTag>();
                Assert.NotNull(carcass);
                Assert.Equal(0, Dropped("Sheepskin") + Dropped("Mutton"));
                Chore(carcass, body, "kin");
                Assert.Equal(1, Dropped("Sheepskin"));
                Chore(carcass, body, "utcher");
                Assert.InRange(Dropped("Mutton"), 2, 3);
                Assert.True(carcass == null);
            });
        }

        /// <summary>How many of an item lie on the ground.</summary>
        internal static int Dropped(string id) => Object.FindObjectsByType<ItemPickup>(FindObjectsSortMode.None)
            .Where(p => p.ItemData == RpItemRegistry.Item(id)).Sum(p => (int)p.Amount);

        [Fact]
        public void ALayingOnlyDropFallsFromALayingHenAndNotFromOneThatIsNot()
        {
            var book = new RP.Husbandry.DropBook();
            book.Add(RP.Husbandry.DropBook.ParseAsset(
                "  m_Name: Hen\n  creatures:\n  - Hen\n  drops:\n  - item: {fileID: 0}\n    id: Egg\n    when: 0\n    laying: 1\n"));
            Assert.Equal(new[] { ("Egg", 1) }, book.Roll("Hen", true, false, false, true, RP.Husbandry.DropStage.Killed, new RP.Util.RpRandom(1)));
            Assert.Empty(book.Roll("Hen", true, false, false, false, RP.Husbandry.DropStage.Killed, new RP.Util.RpRandom(1)));
        }

        [Fact]
        public void TheLordsGamekeeperSellsLeaveToFishForFourDenarsAndTheLetterCoversTheBearer()
        {
            Village(35003, body =>
            {
                CharacterInventory purse = body.GetComponent<CharacterInventory>();
                purse.AddItem(RpItemRegistry.Item("Denar"), 10);
                int had = RpCoin(purse);
                // The valley's relief and the lord's hall, as the scene holds them; the keeper walks his round there.
                new GameObject("Valley Relief").AddComponent<Environment.ValleyRelief>();
                new GameObject("SasovCastle").transform.position = body.transform.position + new Vector3(0f, 8f, 0f);
                NpcBrain keeper = null;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (!RP.Hunt.Gamekeepers.Any(out keeper, null) && watch.Elapsed.TotalSeconds < 30) EngineHost.Frame();
                Assert.NotNull(keeper);
                string lord = Holdings.Of("SasovCastle");
                Assert.False(RP.Hunt.Preserve.HasLeave(body, lord, RP.Hunt.Quarry.Fish));

                // Beside him, his second door: leave to fish, bought with the first option.
                body.transform.position = keeper.transform.position + new Vector3(1f, 0f, 0f);
                Frames(1);
                RP.Hunt.KeeperTalk talk = keeper.GetComponentInChildren<RP.Hunt.KeeperTalk>();
                Assert.NotNull(talk);
                Assert.True(talk.CanInteract(body));
                talk.Interact(body, 0);

                Assert.Equal(had - RP.Hunt.GameRights.PriceOf("fish"), RpCoin(purse));
                Assert.Equal(RP.Hunt.GameRights.PriceOf("fish"), RpCoin(keeper.GetComponent<CharacterInventory>()));
                Assert.True(RP.Hunt.Preserve.HasLeave(body, lord, RP.Hunt.Quarry.Fish));
                Assert.False(RP.Hunt.Preserve.HasLeave(body, lord, RP.Hunt.Quarry.SmallGame));
            });
        }

        [Fact]
        public void InTheVillageAGardenBedIsSownWateredDayByDayAsTheClockIsWoundOnAndItsTurnipsHarvested()
        {
            Village(35004, body =>
            {
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                bag.AddItem(RpItemRegistry.Item("TurnipSeed"), 1);
                bag.AddItem(RpItemRegistry.Item("Bucket"), 1);
                var pack = new RpBagStore(bag);
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                Frames(2);
                // His garden bed, dug and standing beside him as the world's save brings it back.
                var bed = new RP.Build.BuildState
                {
                    Id = 1, Kind = RP.Build.BuildKind.GardenBed, X = body.transform.position.x + 1.5f, Y = body.transform.position.y,
                    Owner = Work.Glue.Dressing.ActorOf(body), Placed = RP.Build.Builds.Now, Visited = RP.Build.Builds.Now,
                    Done = true, Health = RP.Build.BuildSpecs.Of(RP.Build.BuildKind.GardenBed).Health,
                };
                RP.Build.Builds.Restore(new List<RP.Build.BuildState> { bed });

                BuildChore(body, bed, Work.ChoreKind.Sow, "TurnipSeed");
                Assert.Equal(0, pack.Count("TurnipSeed"));
                Assert.Equal(RP.Build.GardenStage.Sown, RP.Build.Garden.Stage(bed.Plot, RP.Build.Builds.Now));
                // Nothing to harvest while it is green.
                Assert.Equal("nothing", RP.Build.BuildJobs.Begin(body, bed.Id, Work.ChoreKind.Harvest, "Turnip", out _, out _));

                // Watered each morning, the clock wound on a day (as a GM winds it) and the bed's day passed, until it is ripe.
                int days = 0;
                for (; days < 8 && !RP.Build.Garden.Ready(bed.Plot, RP.Build.Builds.Now); days++)
                {
                    if (bed.Plot.Wet < 0.75f) BuildChore(body, bed, Work.ChoreKind.Watering, null);
                    Assert.Equal(1f, bed.Plot.Wet);
                    clock.Jump(24 * 60);
                    Frames(25);
                }
                Assert.True(RP.Build.Garden.Ready(bed.Plot, RP.Build.Builds.Now), "grown " + bed.Plot.Grown);
                Assert.InRange(days, 3, 7);

                BuildChore(body, bed, Work.ChoreKind.Harvest, "Turnip");
                Assert.Null(bed.Plot);
                Assert.InRange(pack.Count("Turnip"), 4, 8);
            });
        }

        [Fact]
        public void TheVillageServerFromTheStartPutsUpTheStationsOfItsPlanAndKeepsItsHerdsInTheWorldItSaves()
        {
            string game = Directory.CreateTempSubdirectory("game-").FullName;
            (int code, string log) = CoreTests.RunStartIn(game, 60, "-server", "-port", "36001", "-quitafter", "3");
            Assert.True(code == 0, "exit " + code + ":\n" + log);

            Assert.Contains("[RP stations] 3 stations of the SasovPodhradie plan in place (3 planned)", log);
            Assert.DoesNotContain("[RP stations] plan:", log);
            // The world it saved on quitting holds every station, each under its own key and type.
            JObject world = JObject.Parse(File.ReadAllText(Path.Combine(game, "Server", "worlds", "village", "world.json")));
            var stations = world["sections"]["stations"]["crafting"]["stations"].Select(s => (string)s["type"]).OrderBy(t => t).ToList();
            Assert.Equal(new[] { "counter", "counter", "workbench" }, stations);
            // The husbandry opened in the world process with the village's mode, so its herd book is saved with the world.
            Assert.NotNull(world["sections"]?["animals"]?["husbandry"]);
        }

        /// <summary>A village of the scene's kind round <paramref name="at"/>, its layout holding an inn: the inn's door, its tap and a bed, as the generated village files them.</summary>
        private static GameObject Inn(string name, Vector2 at, Vector2 door)
        {
            var layout = ScriptableObject.CreateInstance<Environment.VillageLayout>();
            layout.groups = new[] { "Spots" };
            layout.pieces = new[]
            {
                new Environment.VillageLayout.Piece { name = "Spot inn door", position = door, from = 0, count = 1 },
                new Environment.VillageLayout.Piece { name = "Spot inn tap", position = door + new Vector2(1f, 2f), from = 1, count = 1 },
                new Environment.VillageLayout.Piece { name = "Spot inn bed", position = door + new Vector2(-1f, 3f), from = 2, count = 1 },
            };
            layout.parts = new[]
            {
                new Environment.VillageLayout.Part { component = 1, type = "Player.Spot, Program", json = "{\"id\":\"inn/door\",\"household\":\"inn\"}" },
                new Environment.VillageLayout.Part { component = 1, type = "Player.Spot, Program", json = "{\"id\":\"inn/tap\",\"household\":\"inn\"}" },
                new Environment.VillageLayout.Part { component = 1, type = "Player.Spot, Program", json = "{\"id\":\"inn/sleep\",\"household\":\"inn\"}" },
            };
            return Hamlet(name, at, 20f, layout);
        }

        /// <summary>A village area of the scene's kind: a square ring <paramref name="half"/> each way round <paramref name="at"/>, with its layout if it has one.</summary>
        private static GameObject Hamlet(string name, Vector2 at, float half, Environment.VillageLayout layout = null)
        {
            var village = new GameObject(name);
            village.SetActive(false);
            var ring = new List<Unity.Mathematics.float3>();
            foreach (Vector2 corner in new[] { new Vector2(-half, -half), new Vector2(half, -half), new Vector2(half, half), new Vector2(-half, half) })
                ring.Add(new Unity.Mathematics.float3(at.x + corner.x, at.y + corner.y, 0f));
            village.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(ring, UnityEngine.Splines.TangentMode.Linear, true) };
            village.AddComponent<Environment.VillageArea>().layout = layout;
            village.SetActive(true);
            return village;
        }

        /// <summary>An inn of the village with its door at <paramref name="door"/>, beside the player at <paramref name="home"/>, the clock set to 19:00, and the tavern the evenings keep for it once they have it.</summary>
        private static RP.Events.TavernEvenings.Tavern EveningAtTheInn(Vector2 home, Vector2 door)
        {
            // The ground round the inn, as the player's walk there has the grid lay it.
            var ground = new Rect(door - Vector2.one * 40f, Vector2.one * 80f);
            Core.NavGrid.Want(ground);
            for (int i = 0; i < 300 && !Core.NavGrid.Known(ground); i++) EngineHost.Frame();
            Inn("Šášov Podhradie", home, door);
            var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
            clock.Jump(clock.MinutesUntil(19, 0));
            RP.Events.TavernEvenings.Tavern inn = null;
            for (int i = 0; i < 300 && inn == null; i++)
            {
                EngineHost.Frame();
                inn = RP.Events.TavernEvenings.Nearest(door, 6f);
            }
            Assert.NotNull(inn);
            return inn;
        }

        [Fact]
        public void OnAnEveningInTheVillageTavernMenAreWalkedInAndPlayTheirRoundsOfDice()
        {
            Village(36011, body =>
            {
                Vector2 door = (Vector2)body.transform.position + new Vector2(3f, 0f);
                // The evening's drinkers are walked in from the lanes round about.
                RP.Events.TavernEvenings.Tavern inn = EveningAtTheInn(body.transform.position, door);
                Assert.Equal(door, inn.Front);
                Assert.True(RP.Events.TavernEvenings.Names(inn, 4).Length >= 2);

                // With the player at the table, the rounds come one after another.
                float first = inn.NextRound;
                for (int i = 0; i < 600 && inn.NextRound == first; i++) EngineHost.Frame();
                Assert.True(inn.NextRound > first, "no round was played");
            });
        }

        [Fact]
        public void TheTavernsMenAreLetGoWhenThePlayerWalksOffAndWalkedInAgainWhenHeComesBackThatEvening()
        {
            Village(36051, body =>
            {
                Vector2 home = body.transform.position;
                Vector2 door = home + new Vector2(3f, 0f);
                RP.Events.TavernEvenings.Tavern inn = EveningAtTheInn(home, door);

                // He walks off, out of the tavern's sight, and the men go home.
                body.transform.position = home + new Vector2(100f, 0f);
                for (int i = 0; i < 300 && RP.Events.TavernEvenings.Names(inn, 4).Length > 0; i++) EngineHost.Frame();
                Assert.Empty(RP.Events.TavernEvenings.Names(inn, 4));

                // Back before closing time, he finds the evening's men walked in again.
                body.transform.position = home;
                for (int i = 0; i < 300 && RP.Events.TavernEvenings.Names(inn, 4).Length < 2; i++) EngineHost.Frame();
                Assert.True(RP.Events.TavernEvenings.Names(inn, 4).Length >= 2, "the tavern stayed empty");
            });
        }

        [Fact]
        public void WhenAnotherVillageLoadsTheTavernsMenAreLetGoBeforeTheEveningIsPeopledAgain()
        {
            Village(36052, body =>
            {
                Vector2 home = body.transform.position;
                Vector2 door = home + new Vector2(3f, 0f);
                RP.Events.TavernEvenings.Tavern inn = EveningAtTheInn(home, door);
                List<NpcBrain> men = Character.All.OfType<NpcBrain>().Where(m => m.GetComponent<HomePost>()?.At == door).ToList();
                Assert.True(men.Count >= 2, men.Count + " men");

                // A hamlet down the road comes into the world, and the tavern's list is made again.
                Hamlet("Lhota", home + new Vector2(300f, 0f), 20f);
                RP.Events.TavernEvenings.Tavern again = null;
                for (int i = 0; i < 300 && (again == null || again == inn); i++)
                {
                    EngineHost.Frame();
                    again = RP.Events.TavernEvenings.Nearest(door, 6f);
                }
                Assert.NotSame(inn, again);
                Assert.All(men, m => Assert.True(m == null, m + " is still in the world"));
            });
        }

        [Fact]
        public void AtNightHighwaymenComeToTheFireOfAManTendingItAloneOutsideTheVillage()
        {
            Village(36013, body =>
            {
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                clock.Jump(clock.MinutesUntil(22, 0));

                // A fire laid and lit at his feet.
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                foreach (string id in new[] { "Firewood", "FlintAndSteel", "TinderFungus" }) bag.AddItem(RpItemRegistry.Item(id), 1);
                Assert.True(RP.Camp.Food.Uses(body, bag, new StackKey(RpItemRegistry.Item("Firewood"), default)));
                RP.Camp.CampfireState fire = Assert.Single(RP.Camp.Campfires.Book.Fires.Values);
                Chore(body, fire, Work.ChoreKind.Light, null);

                // The valley's book as a saved world brings it back: he came two days ago and has lit two fires since;
                // and the night's roll comes up.
                string account = Law.Reputation.AccountOf(body);
                RP.Events.ValleyEvents.Book.Restore(new JObject
                {
                    ["came"] = new JObject { [account] = clock.TotalMinutes - 2880 },
                    ["fires"] = new JObject { [account] = 2 },
                });
                Roll(new Sure());
                try
                {
                    for (int i = 0; i < 300 && RP.Events.ValleyEvents.Book.RunningOf(RP.Events.EventKind.Raid) == 0; i++) EngineHost.Frame();
                    Assert.Equal(1, RP.Events.ValleyEvents.Book.RunningOf(RP.Events.EventKind.Raid));
                    Vector2 camp = new Vector2(fire.X, fire.Y);
                    var men = Character.All.OfType<NpcBrain>().Where(m => m.faction == Core.Enums.Faction.Bandit).ToList();
                    Assert.True(men.Count >= 2, men.Count + " highwaymen");
                    Assert.All(men, m => Assert.True(((Vector2)m.transform.position - camp).magnitude > 35f));

                    // They walk in on the fire from where they came, out of the player's sight as they set out.
                    bool near = false;
                    for (int i = 0; i < 1500 && !near; i++)
                    {
                        EngineHost.Frame();
                        near = men.Any(m => ((Vector2)m.transform.position - camp).magnitude < 22f);
                    }
                    Assert.True(near, "the highwaymen stand at " + string.Join(", ", men.Select(m => m.transform.position)) + ", the fire at " + camp);
                }
                finally
                {
                    Roll(new System.Random());
                    RP.Events.ValleyEvents.Book.Restore(null);
                }
            });
        }

        [Fact]
        public void AtNightAThiefComesToTheLogShedOfAManAwayPicksItsLockAndCarriesOffItsGoods()
        {
            Village(36014, body =>
            {
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                clock.Jump(clock.MinutesUntil(23, 0));

                // His finished log shed, forty paces off, with firewood in it, as the saved world brings it back.
                ulong owner = Work.Glue.Dressing.ActorOf(body);
                Vector2 at = (Vector2)body.transform.position + new Vector2(0f, 40f);
                RP.Build.Builds.Restore(new List<RP.Build.BuildState>
                {
                    new RP.Build.BuildState { Id = 7, Kind = RP.Build.BuildKind.Shed, X = at.x, Y = at.y, Owner = owner,
                        Placed = clock.TotalMinutes - 2880, Visited = clock.TotalMinutes, Worked = 150, Done = true, Health = 400 },
                });
                Frames(2);
                var shed = Interaction.Chest.Find(new Net.Wire.WorldKey(Net.Wire.Fnv.Hash64("build/7")));
                Assert.NotNull(shed);
                shed.Model.Put("Firewood", default, 3);

                // The valley's book: he came two days ago; and the night's roll comes up.
                RP.Events.ValleyEvents.Book.Restore(new JObject { ["came"] = new JObject { ["a:" + owner] = clock.TotalMinutes - 2880 } });
                Roll(new Sure());
                try
                {
                    for (int i = 0; i < 300 && RP.Events.ValleyEvents.Book.RunningOf(RP.Events.EventKind.ShedThief) == 0; i++) EngineHost.Frame();
                    Assert.Equal(1, RP.Events.ValleyEvents.Book.RunningOf(RP.Events.EventKind.ShedThief));
                    NpcBrain thief = Assert.Single(Character.All.OfType<NpcBrain>().Where(m => m.faction == Core.Enums.Faction.Bandit));

                    // He walks to the door, works at the lock a while, and the firewood goes into his bag.
                    var loot = new RpBagStore(CharacterInventory.Of(thief));
                    for (int i = 0; i < 1500 && loot.Count("Firewood") == 0; i++) EngineHost.Frame();
                    Assert.True(loot.Count("Firewood") == 3, "the thief stands at " + thief.transform.position + ", the shed at " + at);
                    Assert.Equal(0, Enumerable.Range(0, shed.Model.Count).Sum(i => shed.Model[i].Count));
                }
                finally
                {
                    Roll(new System.Random());
                    RP.Events.ValleyEvents.Book.Restore(null);
                }
            });
        }

        /// <summary>The valley's roll: its runner's dice replaced by <paramref name="dice"/>.</summary>
        private static void Roll(System.Random dice)
        {
            var runner = typeof(RP.Events.ValleyEvents).GetField("_runner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            typeof(RP.Events.ValleyEvents).GetField("_roll", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(runner, dice);
        }

        /// <summary>Dice that always come up lowest.</summary>
        private sealed class Sure : System.Random
        {
            protected override double Sample() => 0d;
        }

        [Fact]
        public void APeddlerWalksHisRoundBetweenTwoVillagesAndSellsAtEach()
        {
            Village(36012, body =>
            {
                Vector2 at = body.transform.position;
                new GameObject("Valley Relief").AddComponent<Environment.ValleyRelief>();
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                clock.Jump(clock.MinutesUntil(9, 0));
                if (Life.PeddlerPlan.IsSunday(Life.PeddlerPlan.DayOf(clock.TotalMinutes))) clock.Jump(clock.MinutesUntil(9, 0));
                Vector2 west = at + new Vector2(-9f, 0f), east = at + new Vector2(9f, 0f);
                Hamlet("Brezie", west, 6f);
                Hamlet("Lazy", east, 6f);

                // The village's lives plan a round between the two and make its peddler where his timetable has him
                // (made again when the valley's places are counted anew, so he is looked up each time).
                var peddlers = new List<NpcBrain>();
                NpcBrain Peddler()
                {
                    Life.Lives.Peddlers(peddlers);
                    return peddlers.Count == 1 ? peddlers[0] : null;
                }
                Life.PeddlerActivity Round(NpcBrain man) => (Life.PeddlerActivity)man.GetComponent<NpcSchedule>().blocks[0].activity;
                NpcBrain peddler = null;
                for (int i = 0; i < 300 && peddler == null; i++)
                {
                    EngineHost.Frame();
                    peddler = Peddler();
                }
                Assert.NotNull(peddler);
                Assert.IsType<Life.PeddlerActivity>(peddler.GetComponent<NpcSchedule>().blocks[0].activity);
                Interaction.Merchant stall = peddler.GetComponent<Interaction.Merchant>();
                Assert.NotNull(stall);
                Assert.Equal("Peddler", stall.title);

                // The morning goes on until he sets out along the road from the village he sells at.
                Vector2 home = ((Vector2)peddler.transform.position - west).sqrMagnitude < ((Vector2)peddler.transform.position - east).sqrMagnitude ? west : east;
                Vector2 to = home == west ? east : west;
                Assert.Equal("selling", Round(peddler).Describe());
                for (int step = 0; step < 400 && !(peddler != null && ((Vector2)peddler.transform.position - home).magnitude > 4f); step++)
                {
                    clock.Jump(1);
                    Frames(2);
                    peddler = Peddler();
                }
                Assert.True(peddler != null && ((Vector2)peddler.transform.position - home).magnitude > 4f, "the peddler never left " + home);

                // The same man walks the road to the other village and cries his wares there.
                NpcBrain walker = peddler;
                bool midway = false;
                for (int i = 0; i < 1500 && !(Round(walker).Describe() == "selling" && ((Vector2)walker.transform.position - to).magnitude < 5f); i++)
                {
                    if (i % 10 == 0) clock.Jump(1);
                    EngineHost.Frame();
                    midway |= ((Vector2)walker.transform.position - (home + to) / 2f).magnitude < 3f;
                }
                Assert.Same(walker, Peddler());
                Assert.True(midway, "the peddler was never seen on the road between the villages");
                Assert.True(((Vector2)walker.transform.position - to).magnitude < 5f, "the peddler stands at " + walker.transform.position + ", the village at " + to);
                Assert.Equal("selling", Round(walker).Describe());
            });
        }

        [Fact]
        public void InTheCampaignAPlayerWithoutTackleAtTheRiverIsToldHeNeedsHooksAndLine()
        {
            string data = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            SceneManager.sceneLoaded += Eye;
            try
            {
                // A new campaign from the title menu: no RP item has been asked for before the cast.
                for (int i = 0; i < 50 && !UI.Pixel.MainMenu.IsUp; i++) EngineHost.Frame();
                var entries = new List<Modes.MenuEntry>();
                Modes.GameModes.Find("campaign").AddMenuEntries(entries);
                entries.Find(e => e.Id == "new").Chosen();
                for (int i = 0; i < 300 && !(SceneManager.GetActiveScene().name == "MainGame" && !UI.Pixel.LoadingScreen.IsUp); i++) EngineHost.Frame();
                Assert.Equal("MainGame", SceneManager.GetActiveScene().name);
                var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
                PlayerMovement body = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(new Vector2(2f, 1f)), Net.BodyMode.Local);
                Frames(5);
                Vector2 at = body.transform.position;
                River(at + new Vector2(2.5f, -20f), at + new Vector2(2.5f, 20f), 3f);

                Assert.Equal(RP.Hunt.FishWords.NoTackle, RP.Hunt.Fishing.Begin(body, at + new Vector2(2.5f, 0f), out _));
                Assert.False(RP.Hunt.Fishing.IsFishing(body));
            }
            finally
            {
                SceneManager.sceneLoaded -= Eye;
                System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            }
        }

        /// <summary>A guard who sees a man take goods of his says the law's arrest line, which floats over his head.</summary>
        [Fact]
        public void AGuardWhoSeesATheftSaysTheArrestLine()
        {
            NpcBrain guard = InTown(new Vector2(3f, 0f), out PlayerMovement thief);
            guard.faction = Core.Enums.Faction.Soldier;

            Assert.True(Law.Justice.Report(Law.Offence.Theft, thief, guard, thief.transform.position));
            string said = null;
            for (int i = 0; i < 100 && said == null; i++)
            {
                EngineHost.Frame();
                said = SaidOver(guard);
            }

            Assert.Equal("You're under arrest. Come quietly.", said);
        }

        /// <summary>A bandit's purse, rolled from his own random seed, is picked of one thing and saved; put back on a bandit
        /// of a new session, whose own seed is another, it holds the rest as it was left.</summary>
        [Fact]
        public void ABanditsPartlyPickedPurseComesBackFromItsSaveAsItWasLeft()
        {
            Boot();
            Interaction.Pocket Purse()
            {
                var bandit = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = Vector2.zero, Facing = Vector2.left });
                bandit.faction = Core.Enums.Faction.Bandit;
                var purse = bandit.GetComponent<Interaction.Pocket>();
                Assert.NotNull(purse);
                purse.denars = 105;
                return purse;
            }
            string Keys(IEnumerable<Games.PurseThing> things) => string.Join("; ", things.Select(t => $"{t.Look}|{t.Name}|{t.Worth}|{t.Seed}|{t.Amount}"));

            Interaction.Pocket picked = Purse();
            List<Games.PurseThing> left = picked.Contents.ToList();
            picked.Resolve(null, Games.Wearer.Standing, false, false, new List<Games.PurseThing> { left[0] });
            left.RemoveAt(0);
            JToken saved = ((ISaved)picked).Save();
            Assert.NotNull(saved);

            Interaction.Pocket loaded = Purse();
            ((ISaved)loaded).Load(saved);
            Assert.Equal(Keys(left), Keys(loaded.Contents));
        }

        /// <summary>In a fight a brigand who first sees the player says his spot_enemy line, and his fellow, with nothing in
        /// his hands and no nerve, breaks and runs with his flee line.</summary>
        [Fact]
        public void InAFightAManWhoSpotsHisFoeAndOneWhoRunsSayTheirLines()
        {
            NpcBrain brigand = InTown(new Vector2(3f, 1f), out PlayerMovement player);
            var runner = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(3f, -1f), Facing = Vector2.left });
            brigand.GetComponentInChildren<CharacterInventory>().EquipDirect(Object.Instantiate(Resources.Load<GameObject>("body/Sword"), brigand.transform.position, Quaternion.identity).GetComponent<WeaponPickup>());
            Assert.True(brigand.SetSetting("nerve", 1f) && runner.SetSetting("nerve", 0f));
            // The bark caller takes in who is about every two seconds; a man it has not taken in yet changes state unheard.
            var caller = Object.FindAnyObjectByType<BarkCaller>();
            var known = (System.Collections.IDictionary)typeof(BarkCaller).GetField("_was", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caller);
            for (int i = 0; i < 100 && !(known.Contains(brigand) && known.Contains(runner)); i++) EngineHost.Frame();

            // The player stands for the castle, whom brigands fall on at sight.
            player.faction = Core.Enums.Faction.Soldier;
            brigand.faction = runner.faction = Core.Enums.Faction.Bandit;
            var heard = new HashSet<string>();
            for (int i = 0; i < 600 && !(heard.Contains("brigand: There he is! Get him!") && heard.Contains("runner: Run! Run for your life!")); i++)
            {
                EngineHost.Frame();
                heard.Add("brigand: " + SaidOver(brigand));
                heard.Add("runner: " + SaidOver(runner));
            }

            Assert.Contains("brigand: There he is! Get him!", heard);
            Assert.Contains("runner: Run! Run for your life!", heard);
        }

        /// <summary>The village scene with the player standing in it and a man of the place at <paramref name="at"/>, facing him.</summary>
        private static NpcBrain InTown(Vector2 at, out PlayerMovement player)
        {
            Boot();
            SceneManager.LoadScene("MainGame");
            Frames(2);
            var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            player = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
            var man = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = Net.BodyMode.Local, At = at, Facing = Vector2.left });
            Frames(5);
            return man;
        }

        /// <summary>The bark floating over a body's head, as the dialogue view shows it.</summary>
        private static string SaidOver(Character who)
        {
            var view = Object.FindAnyObjectByType<UI.Pixel.DialogueView>();
            var barks = (System.Collections.IList)typeof(UI.Pixel.DialogueView).GetField("_barks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
            foreach (object said in barks)
                if (said.GetType().GetField("Who").GetValue(said) == who)
                    return ((UI.Pixel.SpeechBubble)said.GetType().GetField("Bubble").GetValue(said)).Line.Text;
            return null;
        }

        /// <summary>A training yard as the scene holds it, its trainer with his sword and his lines: the trainer's talk opens the
        /// lesson and hands the player the sword, and with it in the yard the trainer speaks his first instruction.</summary>
        [Fact]
        public void ATrainingYardsLessonSpeaksItsFirstInstruction()
        {
            NpcBrain trainer = InTown(new Vector2(2f, 0f), out PlayerMovement pupil);
            // His own sword in hand, and the training one he hands over on the yard's rack.
            trainer.GetComponentInChildren<CharacterInventory>().EquipDirect(Object.Instantiate(Resources.Load<GameObject>("body/Sword"), trainer.transform.position, Quaternion.identity).GetComponent<WeaponPickup>());
            var sword = Object.Instantiate(Resources.Load<GameObject>("body/Sword"), trainer.transform.position + Vector3.up, Quaternion.identity).GetComponent<WeaponPickup>();
            Frames(5);
            var ground = new GameObject("Training yard");
            ground.SetActive(false);
            ground.AddComponent<UnityEngine.Splines.SplineContainer>();
            var yard = ground.AddComponent<Story.TrainingYard>();
            yard.trainer = trainer;
            yard.rack.Add(new Story.TrainingYard.Choice { id = "sword", pickup = sword });
            yard.lines = Script("Yard", "=== lesson_lock ===\nTrainer: \"Lock your eyes on me, and keep them there.\"\n-> END\n");
            ground.SetActive(true);
            var said = new List<string>();
            void Shown(Dialogue.Conversation talk, Dialogue.DialogueLine line) => said.Add(line.Text);
            Dialogue.DialogueManager.LineShown += Shown;
            try
            {
                Dialogue.DialogueManager.Play(Script("Trainer", "=== start ===\n<<lesson open sword>>\n-> END\n"));
                for (int i = 0; i < 200 && said.Count == 0; i++) EngineHost.Frame();

                Assert.Same(sword, pupil.GetComponentInChildren<CharacterInventory>().CurrentWeaponHeld);
                Assert.True(yard.Running);
                Assert.Equal("Lock your eyes on me, and keep them there.", Assert.Single(said));
            }
            finally
            {
                Dialogue.DialogueManager.LineShown -= Shown;
                yard.Stop();
            }
        }

        /// <summary>A dialogue script of the given text, as a scene's asset holds it.</summary>
        private static Dialogue.DialogueScript Script(string name, string source)
        {
            Dialogue.DialogueScript script = ScriptableObject.CreateInstance<Dialogue.DialogueScript>();
            script.name = name;
            script.source = source;
            script.Compile();
            return script;
        }

        /// <summary>A blow that opens a man's trunk pulls his guts out, and his organs and meat fly from the GoreSheet.</summary>
        [Fact]
        public void ABodyTornOpenThrowsItsPiecesFromTheGoreSheet()
        {
            NpcBrain man = InTown(new Vector2(2f, 0f), out _);
            Hurtbox trunk = man.GetComponentsInChildren<Hurtbox>().First(h => h.region == Hurtbox.Region.Torso);

            WeaponDamage.Open(trunk, trunk.Center, Vector2.right, 1f, true, false, true);

            GoreSheet sheet = GoreSheet.Loaded;
            List<Sprite> thrown = Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Where(r => r.name == "Giblet").Select(r => r.sprite).ToList();
            Assert.Contains(thrown, s => sheet.meat.Contains(s));
            Assert.Contains(thrown, s => sheet.liver.Contains(s) || sheet.lungs.Contains(s));
        }

        /// <summary>A cow grazing with her herd lows now and then: the CritterSounds' moo, played where she stands.</summary>
        [Fact]
        public void AGrazingCowLowsWithTheCritterSoundsMoo()
        {
            Boot();
            SceneManager.LoadScene("MainGame");
            Frames(2);
            var herd = new GameObject("herd").AddComponent<Animals.GrazerFlock>();
            herd.cattle = Animals.GrazerFlock.Herd.Village;
            herd.females = 1; herd.males = 0; herd.young = 0; herd.roam = 4f; herd.seed = 7;
            UnityEngine.Audio.AudioResource moo = Environment.CritterSounds.Get().moo;
            AudioSource lowing = null;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (lowing == null && watch.Elapsed.TotalSeconds < 60)
            {
                EngineHost.Frame();
                lowing = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).FirstOrDefault(a => a.resource == moo && a.isPlaying);
            }

            Assert.NotNull(lowing);
            Animals.Grazer cow = Assert.Single(herd.members);
            Assert.Equal(Animals.GrazerKind.Cow, cow.breed.kind);
            Assert.True(Vector2.Distance(lowing.transform.position, cow.transform.position) < 1f, "lowed at " + lowing.transform.position);
        }
    }
}
