using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Modding.Graphs;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Mods as the game finds them, the node catalog their graphs are built from, the map editor and the mod bench.</summary>
    [Collection("Engine")]
    public class ModdingTests
    {
        /// <summary>This class's ports: 27000 to 27999.</summary>
        private static int Port(int step) => 27000 + System.Environment.ProcessId % 900 + step;

        private const string HelloGraph = @"{
  ""graph"": 1, ""name"": ""hello"",
  ""nodes"": [
    { ""id"": ""a"", ""node"": ""event/Graph.Started"" },
    { ""id"": ""b"", ""node"": ""call/Game.SetFlag"", ""values"": { ""flag"": ""testmod_seen"", ""value"": 7 } },
    { ""id"": ""c"", ""node"": ""get/Game.Flag"", ""values"": { ""flag"": ""testmod_seen"" } },
    { ""id"": ""d"", ""node"": ""call/Graph.Log"" }
  ],
  ""wires"": [
    { ""from"": ""a"", ""out"": ""then"", ""to"": ""b"", ""in"": ""in"" },
    { ""from"": ""b"", ""out"": ""then"", ""to"": ""d"", ""in"": ""in"" },
    { ""from"": ""c"", ""out"": ""value"", ""to"": ""d"", ""in"": ""text"" }
  ]
}";

        /// <summary>The same through nodes bound from the game's own code: its setter, and its event heard.</summary>
        private const string BoundGraph = @"{
  ""graph"": 1, ""name"": ""bound"",
  ""nodes"": [
    { ""id"": ""a"", ""node"": ""event/Graph.Started"" },
    { ""id"": ""b"", ""node"": ""call/Story.StoryFlags.Set"", ""values"": { ""flag"": ""bound_flag"", ""value"": 5 } },
    { ""id"": ""c"", ""node"": ""event/Story.StoryFlags.Changed"" },
    { ""id"": ""d"", ""node"": ""call/Graph.Log"" }
  ],
  ""wires"": [
    { ""from"": ""a"", ""out"": ""then"", ""to"": ""b"", ""in"": ""in"" },
    { ""from"": ""c"", ""out"": ""then"", ""to"": ""d"", ""in"": ""in"" },
    { ""from"": ""c"", ""out"": ""int322"", ""to"": ""d"", ""in"": ""text"" }
  ]
}";

        /// <summary>A brain's two functions: how much an NPC wants to sit (always most), and sitting down, which sets a story flag.</summary>
        private const string SitGraph = @"{
  ""graph"": 1, ""name"": ""sit"",
  ""functions"": [
    { ""name"": ""sitscore"", ""pure"": true,
      ""inputs"": [ { ""name"": ""who"", ""kind"": ""Object"" }, { ""name"": ""running"", ""kind"": ""Bool"" } ], ""outputs"": [ { ""name"": ""score"", ""kind"": ""Float"", ""value"": 1 } ],
      ""nodes"": [ { ""id"": ""a"", ""node"": ""fn/in"" }, { ""id"": ""b"", ""node"": ""fn/out"" } ] },
    { ""name"": ""sitdown"",
      ""inputs"": [ { ""name"": ""who"", ""kind"": ""Object"" } ],
      ""nodes"": [
        { ""id"": ""a"", ""node"": ""fn/in"" },
        { ""id"": ""b"", ""node"": ""call/Game.SetFlag"", ""values"": { ""flag"": ""knights_sat"", ""value"": 3 } },
        { ""id"": ""c"", ""node"": ""fn/out"" } ],
      ""wires"": [
        { ""from"": ""a"", ""out"": ""then"", ""to"": ""b"", ""in"": ""in"" },
        { ""from"": ""b"", ""out"": ""then"", ""to"": ""c"", ""in"": ""in"" } ] }
  ]
}";

        [Fact]
        public void AModInTheModsFolderLoadsAndItsGraphsSetAStoryFlagWhenTheSceneStarts()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "testmod");
            Directory.CreateDirectory(Path.Combine(mod, "graphs"));
            File.WriteAllText(Path.Combine(mod, "mod.json"),
                @"{ ""id"": ""testmod"", ""title"": ""Test mod"", ""version"": ""1.0"", ""format"": 4, ""graphs"": [ ""graphs/hello.graph.json"", ""graphs/bound.graph.json"" ] }");
            File.WriteAllText(Path.Combine(mod, "graphs", "hello.graph.json"), HelloGraph);
            File.WriteAllText(Path.Combine(mod, "graphs", "bound.graph.json"), BoundGraph);
            int port = Port(0);

            (int code, string output) = StartGame(data, 40, "-server", "-port", port.ToString(), "-quitafter", "3", "-mods", "testmod");

            Assert.Contains("[Mods] Test mod 1.0 (testmod", output);
            Assert.Contains("2 graphs", output);
            // The log line reads the flag the graph's previous node set.
            Assert.Contains("[Graphs] testmod hello: 7", output);
            Assert.Contains("[Graphs] testmod bound: 5", output);
            Assert.DoesNotContain("a node provider failed", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void ModsNamedOnTheCommandLineBringWhatTheyNeedFirstAndNoOthers()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            foreach ((string id, string manifest) in new[]
            {
                ("basemod", @"{ ""id"": ""basemod"", ""title"": ""Base mod"", ""version"": ""2.0"" }"),
                ("other", @"{ ""id"": ""other"", ""title"": ""Other mod"" }"),
                ("topmod", @"{ ""id"": ""topmod"", ""title"": ""Top mod"", ""requires"": [ { ""id"": ""basemod"", ""version"": ""1.5"" } ] }"),
            })
            {
                Directory.CreateDirectory(Path.Combine(data, "Mods", id));
                File.WriteAllText(Path.Combine(data, "Mods", id, "mod.json"), manifest);
            }
            int port = Port(1);

            (int code, string output) = StartGame(data, 40, "-server", "-port", port.ToString(), "-quitafter", "1", "-mods", "topmod");

            int baseAt = output.IndexOf("[Mods] Base mod 2.0 (basemod", StringComparison.Ordinal);
            int topAt = output.IndexOf("[Mods] Top mod (topmod", StringComparison.Ordinal);
            Assert.True(baseAt >= 0 && topAt > baseAt, output);
            Assert.DoesNotContain("(other,", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void TheNodeCatalogTakesEveryKitBrainNodesIncluded()
        {
            TextWriter was = Console.Error;
            var said = new StringWriter();
            Console.SetError(said);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                NodeCatalog.Forget();
                Assert.NotEmpty(NodeCatalog.Nodes);
            }
            finally
            {
                Console.SetError(was);
            }

            Assert.DoesNotContain("a node provider failed", said.ToString());
            Assert.NotNull(NodeCatalog.Find("flow/Branch"));
            Assert.NotNull(NodeCatalog.Find("call/Game.GiveMoney"));
            Assert.NotNull(NodeCatalog.Find("get/Game.IsIndoors"));
            Assert.NotNull(NodeCatalog.Find("brain/one/Think"));
            Assert.NotNull(GraphNodes.Run("brain/Current"));
        }

        [Fact]
        public void ModeMapeditOpensTheModsMapInTheEditorAndCtrlSSavesItsEdit()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "mapmod");
            Directory.CreateDirectory(Path.Combine(mod, "maps"));
            File.WriteAllText(Path.Combine(mod, "mod.json"),
                @"{ ""id"": ""mapmod"", ""title"": ""Map mod"", ""maps"": [ { ""name"": ""test"", ""title"": ""Test"", ""scene"": ""ring"", ""file"": ""maps/test.map.json"" } ] }");
            string file = Path.Combine(mod, "maps", "test.map.json");
            File.WriteAllText(file, @"{ ""map"": 1, ""name"": ""test"", ""title"": ""Test"", ""scene"": ""ring"" }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // What ModeBoot primes for "-mode mapedit -mod mapmod -map test": the offline flow of that mode.
                Modes.ModeArgs.Current = Modes.ModeArgs.Parse(new[] { "game", "-mode", "mapedit", "-mod", "mapmod", "-map", "test" }, out string error);
                Assert.Null(error);
                Assert.True(Modes.ModeFlow.BeginOffline(Modes.GameModes.Find("mapedit")));
                for (int i = 0; i < 600 && Modding.Bench.MapEdit.MapSession.Current?.Editor == null; i++) EngineHost.Frame();

                Modding.Bench.MapEdit.MapSession session = Modding.Bench.MapEdit.MapSession.Current;
                Assert.NotNull(session?.Editor);
                Assert.Empty(session.Problems);
                // The arena scene's camera, which the stand-in's empty scenes do not hold: the editor steers it and reads keys only with it.
                var eye = new GameObject("Main Camera");
                eye.AddComponent<UnityEngine.Camera>();
                eye.AddComponent<global::Camera.CameraMovement>();
                Assert.NotNull(session.Doc.AddThing("thing/Falchion", new Vector2(2f, 3f)));
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                InputState.Press(KeyCode.LeftControl);
                InputState.Tap(KeyCode.S);
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                InputState.Release(KeyCode.LeftControl);
                EngineHost.Frame();

                Assert.False(session.Doc.Unsaved);
                Assert.Contains("thing/Falchion", File.ReadAllText(file));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void TheMapEditorsF5TriesTheMapWithItsPeopleAndItemsAndF5GoesBackToEditing()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "playmod");
            Directory.CreateDirectory(Path.Combine(mod, "maps"));
            File.WriteAllText(Path.Combine(mod, "mod.json"),
                @"{ ""id"": ""playmod"", ""title"": ""Play mod"", ""maps"": [ { ""name"": ""field"", ""title"": ""Field"", ""scene"": ""ring"", ""file"": ""maps/field.map.json"" } ] }");
            File.WriteAllText(Path.Combine(mod, "maps", "field.map.json"), @"{ ""map"": 1, ""name"": ""field"", ""title"": ""Field"", ""scene"": ""ring"" }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                OpenMapEditor("playmod", "field");
                for (int i = 0; i < 600 && Modding.Bench.MapEdit.MapSession.Current?.Editor == null; i++) EngineHost.Frame();
                Modding.Bench.MapEdit.MapSession session = Modding.Bench.MapEdit.MapSession.Current;
                for (int i = 0; i < 600 && Modes.ModeFlow.Stage != Modes.FlowStage.Playing; i++) EngineHost.Frame();
                Modding.Maps.MapBuilt editing = session.Built;
                Assert.False(editing.Items || editing.People);

                Tap(KeyCode.F5);
                for (int i = 0; i < 5; i++) EngineHost.Frame();

                // A try: the editor's panel goes and the map is built with its people and items, as a fight has them.
                Assert.Equal(UnityEngine.UIElements.DisplayStyle.None, session.Editor.Root.style.display.value);
                Assert.True(session.Built.Items && session.Built.People);

                for (int i = 0; i < 60; i++) EngineHost.Frame();
                Tap(KeyCode.F5);
                for (int i = 0; i < 600 && (session.Built == null || session.Built == editing); i++) EngineHost.Frame();
                Assert.Equal(UnityEngine.UIElements.DisplayStyle.Flex, session.Editor.Root.style.display.value);
                // The scene is loaded again and the map built afresh for editing.
                Assert.NotNull(session.Built);
                Assert.NotSame(editing, session.Built);
                Assert.False(session.Built.Items || session.Built.People);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        /// <summary>Boots and opens the mod's map in the map editor, as `-mode mapedit -mod M -map N` does.</summary>
        private static void OpenMapEditor(string mod, string map)
        {
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            Modes.ModeArgs.Current = Modes.ModeArgs.Parse(new[] { "game", "-mode", "mapedit", "-mod", mod, "-map", map }, out string error);
            Assert.Null(error);
            // The arena scene's camera, which the stand-in's empty scenes do not hold; kept across the scene's loads,
            // so the loading screen settles and the editor steers it.
            var eye = new GameObject("Main Camera");
            eye.AddComponent<UnityEngine.Camera>();
            eye.AddComponent<global::Camera.CameraMovement>();
            UnityEngine.Object.DontDestroyOnLoad(eye);
            Assert.True(Modes.ModeFlow.BeginOffline(Modes.GameModes.Find("mapedit")));
        }

        /// <summary>A mod map of a stone house, a castle wall with a gate put on it, a fence, a road, a wood and a stone pile.</summary>
        private const string YardMap = @"{ ""map"": 1, ""name"": ""yard"", ""title"": ""Yard"", ""scene"": ""ring"", ""pieces"": [
  { ""id"": ""house"", ""kind"": ""building/stone-house"", ""x"": 0, ""y"": 0, ""lines"": [ { ""closed"": true, ""knots"": [
    { ""x"": -2, ""y"": -1.25, ""mode"": ""line"" }, { ""x"": 2, ""y"": -1.25, ""mode"": ""line"" }, { ""x"": 2, ""y"": 1.25, ""mode"": ""line"" }, { ""x"": -2, ""y"": 1.25, ""mode"": ""line"" } ] } ] },
  { ""id"": ""wall"", ""kind"": ""wall/castle-wall"", ""x"": 0, ""y"": 12, ""lines"": [ { ""knots"": [ { ""x"": -8, ""y"": 0, ""mode"": ""line"" }, { ""x"": 8, ""y"": 0, ""mode"": ""line"" } ] } ] },
  { ""id"": ""gate"", ""kind"": ""wall/wall-gate"", ""x"": 0, ""y"": 12 },
  { ""id"": ""fence"", ""kind"": ""fence/post-and-rail-fence"", ""x"": 14, ""y"": 0, ""lines"": [ { ""knots"": [ { ""x"": -4, ""y"": 0, ""mode"": ""line"" }, { ""x"": 4, ""y"": 0, ""mode"": ""line"" } ] } ] },
  { ""id"": ""road"", ""kind"": ""road/stone-road"", ""x"": 0, ""y"": -8, ""lines"": [ { ""knots"": [ { ""x"": -6, ""y"": 0 }, { ""x"": 0, ""y"": 1.5 }, { ""x"": 6, ""y"": 0 } ] } ] },
  { ""id"": ""wood"", ""kind"": ""wood/forest"", ""x"": -24, ""y"": 0, ""lines"": [ { ""closed"": true, ""knots"": [ { ""x"": -8, ""y"": -5 }, { ""x"": 8, ""y"": -5 }, { ""x"": 8, ""y"": 5 }, { ""x"": -8, ""y"": 5 } ] } ] },
  { ""id"": ""pile"", ""kind"": ""building/stone-pile"", ""x"": 6, ""y"": 6 } ] }";

        [Fact]
        public void AModMapPlayedInTheMapEditorStandsEachOfItsPiecesWithItsComponent()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "yardmod");
            Directory.CreateDirectory(Path.Combine(mod, "maps"));
            File.WriteAllText(Path.Combine(mod, "mod.json"),
                @"{ ""id"": ""yardmod"", ""title"": ""Yard mod"", ""maps"": [ { ""name"": ""yard"", ""title"": ""Yard"", ""scene"": ""ring"", ""file"": ""maps/yard.map.json"" } ] }");
            File.WriteAllText(Path.Combine(mod, "maps", "yard.map.json"), YardMap);
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            TextWriter wasOut = Console.Out, wasError = Console.Error;
            var said = new StringWriter();
            Console.SetOut(said);
            Console.SetError(said);
            try
            {
                OpenMapEditor("yardmod", "yard");
                for (int i = 0; i < 600 && Modding.Bench.MapEdit.MapSession.Current?.Built == null; i++) EngineHost.Frame();
                Modding.Bench.MapEdit.MapSession session = Modding.Bench.MapEdit.MapSession.Current;
                Modding.Maps.MapBuilt built = session.Built;

                Assert.Empty(session.Problems);
                foreach ((string id, Type kind) in new[] { ("house", typeof(Environment.Building)), ("wall", typeof(Environment.CastleWall)), ("gate", typeof(Environment.WallGate)),
                    ("fence", typeof(Environment.Fence)), ("road", typeof(Environment.Road)), ("wood", typeof(Environment.ForestArea)), ("pile", typeof(Environment.HeavyPile)) })
                {
                    Assert.True(built.Pieces.TryGetValue(id, out GameObject piece) && piece != null && piece.activeInHierarchy, id);
                    Assert.NotNull(piece.GetComponent(kind));
                }
                // The wall is built with the gate put on it as its way through.
                var wall = built.Pieces["wall"].GetComponent<Environment.CastleWall>();
                var gate = built.Pieces["gate"].GetComponent<Environment.WallGate>();
                for (int i = 0; i < 600 && !System.Linq.Enumerable.Any(wall.BuiltGates, g => g.owner == gate); i++) EngineHost.Frame();
                Assert.Contains(wall.BuiltGates, g => g.owner == gate);
                // The map goes, and the ground it leaves has its litter worked out again before the next boot,
                // which would leave those repaints queued for good.
                Modding.Maps.MapBuild.Clear(built);
                var clock = Stopwatch.StartNew();
                do EngineHost.Frame(); while (Environment.GroundClutter.Busy && clock.Elapsed.TotalSeconds < 120);
            }
            finally
            {
                Console.SetOut(wasOut);
                Console.SetError(wasError);
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
            Assert.DoesNotContain("MapKit is missing", said.ToString());
            Assert.DoesNotContain("this build has no", said.ToString());
        }

        [Fact]
        public void TheModBenchMakesANewModFromItsStartPage()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Modding.Bench.ModBench.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Assert.True(Modding.Bench.ModBench.IsOpen);
                var root = GameObject.Find("Mod bench").GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;

                UnityEngine.UIElements.PanelInput.Click(ButtonOf(root, "New mod"));
                EngineHost.Frame();
                var fields = root.Query<UnityEngine.UIElements.TextField>().ToList();
                UnityEngine.UIElements.PanelInput.Click(fields[fields.Count - 2]);
                UnityEngine.UIElements.PanelInput.Type("Long Sword");
                UnityEngine.UIElements.PanelInput.Click(ButtonOf(root, "Make it"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                string made = Path.Combine(data, "Mods", "longsword", "mod.json");
                Assert.Contains("\"title\": \"Long Sword\"", File.ReadAllText(made));
                // A new mod is switched on at once, to be tried.
                Assert.True(Modding.Mods.IsOn("longsword"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void TheModkitFlagWritesTheKitAtTheFirstSceneLoad()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            int port = Port(2);

            (int code, string output) = StartGame(data, 40, "-server", "-port", port.ToString(), "-quitafter", "1", "-modkit");

            string kit = Path.Combine(data, "ModKit");
            Assert.Contains("[ModKit] ", output);
            Assert.Contains("graph nodes in Nodes.md and nodes.json", output);
            Assert.Contains("\"count\"", File.ReadAllText(Path.Combine(kit, "addresses.json")));
            Assert.Contains("\"format\": 4", File.ReadAllText(Path.Combine(kit, "modkit.json")));
            Assert.StartsWith("Black Autumn: 1438 - ModKit", File.ReadAllText(Path.Combine(kit, "README.txt")));
            Assert.Contains("flow/Branch", File.ReadAllText(Path.Combine(kit, "nodes.json")));
            Assert.True(Directory.Exists(Path.Combine(kit, "Weapons")) && Directory.Exists(Path.Combine(kit, "Armour")));
            // Our guns in the catalog, each the one plain gun, written out with its picture and its numbers for modders to start from.
            Assert.Contains("[ModKit] 5 weapons", output);
            Assert.True(File.Exists(Path.Combine(kit, "Weapons", "AKs-74u.png")));
            Assert.Contains("\"base\"", File.ReadAllText(Path.Combine(kit, "Weapons", "AKs-74u.json")));
            Assert.Equal(0, code);
        }

        [Fact]
        public void AModsCommandRpPatchAndBrainTakeEffectInTheGame()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "knights");
            Directory.CreateDirectory(Path.Combine(mod, "brains"));
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""knights"", ""title"": ""Knights"", ""version"": ""1.0"",
  ""commands"": [ { ""word"": ""knight"", ""what"": ""a knight's kit"" } ],
  ""patches"": [ { ""patch"": ""rp/items/Log"", ""set"": { ""price"": 9 } } ],
  ""graphs"": [ ""brains/sit.graph.json"" ], ""brains"": [ ""brains/calm.brain.json"" ] }");
            File.WriteAllText(Path.Combine(mod, "brains", "sit.graph.json"), SitGraph);
            // The brain adds an activity of the mod's that every NPC wants most: sitting down, which sets a flag.
            File.WriteAllText(Path.Combine(mod, "brains", "calm.brain.json"), @"{ ""brain"": 1, ""title"": ""Calm"", ""add"": [ { ""name"": ""Sit"", ""score"": ""sitscore"", ""begin"": ""sitdown"" } ] }");
            File.WriteAllText(Path.Combine(data, "mods-on.json"), @"{ ""on"": [ ""knights"" ] }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.FixedFrameTime = 0.02f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
                EngineHost.Frame();

                Modding.Mods.Mod knights = Assert.Single(Modding.Mods.Loaded);
                Assert.True(knights.Problems.Count == 0, string.Join("\n", knights.Problems));
                Assert.Equal(9, RP.Glue.RpItemRegistry.Defs.Item("Log").Price);
                // The mod's word stands in the console's command table; with no body it says so.
                Assert.Equal("You have no body to dress.", Net.Admin.CommandTable.Run("knight", new Net.Admin.CommandContext { Issuer = "console", Console = true }));

                var npc = (Player.NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new Player.NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(3f, 0f), Facing = Vector2.left });
                for (int i = 0; i < 300 && Story.StoryFlags.Get("knights_sat") == 0; i++) EngineHost.Frame();

                Assert.Contains("knights/brains/calm.brain.json", ((Player.INpcMind)npc).Plan?.Source);
                Assert.Equal(3, Story.StoryFlags.Get("knights_sat"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void TheModsMenuSwitchesAModOnWithWhatItNeedsAndOffWithWhatNeedsIt()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            foreach ((string id, string manifest) in new[]
            {
                ("basemod", @"{ ""id"": ""basemod"", ""title"": ""Base mod"", ""version"": ""2.0"" }"),
                ("topmod", @"{ ""id"": ""topmod"", ""title"": ""Top mod"", ""requires"": [ { ""id"": ""basemod"", ""version"": ""1.5"" } ] }"),
            })
            {
                Directory.CreateDirectory(Path.Combine(data, "Mods", id));
                File.WriteAllText(Path.Combine(data, "Mods", id, "mod.json"), manifest);
            }
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Modding.ModsScreen.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // The list is in id order: the pen starts on basemod; down to topmod, and Enter switches it on.
                Tap(KeyCode.DownArrow);
                Tap(KeyCode.Return);
                Assert.True(Modding.Mods.IsOn("topmod") && Modding.Mods.IsOn("basemod"));
                Assert.Equal(2, Modding.Mods.Loaded.Count);

                Tap(KeyCode.UpArrow);
                Tap(KeyCode.Return);
                Assert.False(Modding.Mods.IsOn("basemod"));
                Assert.False(Modding.Mods.IsOn("topmod"));
                Assert.Empty(Modding.Mods.Loaded);
                Assert.Contains("\"on\": []", File.ReadAllText(Path.Combine(data, "mods-on.json")));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        /// <summary>A mod switched on in the mods menu of a running game brings its word to the console of a game hosted afterwards.</summary>
        [Fact]
        public void AModSwitchedOnInTheModsMenuThenAHostedGameAnswersTheModsWord()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            Directory.CreateDirectory(Path.Combine(data, "Mods", "knights"));
            File.WriteAllText(Path.Combine(data, "Mods", "knights", "mod.json"), @"{ ""id"": ""knights"", ""title"": ""Knights"",
  ""commands"": [ { ""word"": ""knight"", ""what"": ""a knight's kit"", ""weapon"": ""AKs-74u"" } ] }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            try
            {
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 20f));
                Assert.Empty(Modding.Mods.Loaded);
                Modding.ModsScreen.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Tap(KeyCode.Return);
                Assert.True(Modding.Mods.IsOn("knights"));
                Tap(KeyCode.Escape);

                Modes.ModeArgs.Current = Modes.ModeArgs.Parse(new[] { "game", "-host", "-mode", "rp" }, out string error);
                Assert.Null(error);
                Assert.True(Modes.ModeFlow.BeginHost(Modes.GameModes.Find("rp"), false, (ushort)Port(30), 8));
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing && Player.PlayerMovement.Local != null, 40f), "the host reached " + Modes.ModeFlow.Stage);
                // The word, run at the hosted game's console for the host's player, dresses his body.
                string said = Net.Admin.CommandTable.Run("knight", new Net.Admin.CommandContext { Issuer = Net.Admin.AdminNet.IssuerOf(Net.Roster.Local), Console = true });
                Assert.Equal("A knight's kit.", said);
                var held = Player.CharacterInventory.Of(Player.PlayerMovement.Local).CurrentWeaponHeld;
                Assert.Equal("thing/AKs-74u", held != null ? Saving.Content.ThingId(held.gameObject) : null);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                Modes.ModeFlow.Leave();
                FramesUntil(() => !Modes.ModeFlow.Online, 5f);
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void AModIsPublishedToTheWorkshopAsANewItemWithItsFilesAndPage()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string shop = Directory.CreateTempSubdirectory("workshop-").FullName;
            string mod = Path.Combine(data, "Mods", "shopmod");
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""shopmod"", ""title"": ""Shop mod"", ""version"": ""1.0"" }");
            var thumb = new Texture2D(4, 4);
            File.WriteAllBytes(Path.Combine(mod, "thumb.png"), thumb.EncodeToPNG());
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA"), wasShop = System.Environment.GetEnvironmentVariable("STEAM_WORKSHOP_DIR");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            System.Environment.SetEnvironmentVariable("STEAM_WORKSHOP_DIR", shop);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                for (int i = 0; i < 2; i++) EngineHost.Frame();
                Assert.True(Core.Steam.Ready);
                Modding.Workshop.Outcome outcome = null;

                Modding.Workshop.Publish(new Modding.Workshop.Item
                {
                    Folder = mod, Title = "Shop mod", Description = "A mod for the shop.", Preview = Path.Combine(mod, "thumb.png"),
                    Tags = new[] { "Weapons" }, Visibility = Modding.Workshop.Seen.Unlisted,
                }, o => outcome = o);
                for (int i = 0; i < 60 && outcome == null; i++) EngineHost.Frame();

                Assert.NotNull(outcome);
                Assert.True(outcome.Done, outcome.Problem);
                Assert.NotEqual(0UL, outcome.Id);
                string item = Path.Combine(shop, outcome.Id.ToString());
                Assert.Contains("Shop mod", File.ReadAllText(Path.Combine(item, "content", "mod.json")));
                Assert.Contains("A mod for the shop.", File.ReadAllText(Path.Combine(item, "item.json")));
                Assert.False(Modding.Workshop.Busy);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
                System.Environment.SetEnvironmentVariable("STEAM_WORKSHOP_DIR", wasShop);
            }
        }

        private static void Tap(KeyCode key)
        {
            InputState.Tap(key);
            for (int i = 0; i < 2; i++) EngineHost.Frame();
        }

        [Fact]
        public void TheBenchSettingsSheetChangesASettingAndKeepsIt()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Modding.Bench.ModBench.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                var root = GameObject.Find("Mod bench").GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
                UnityEngine.UIElements.Button gear = root.Query<UnityEngine.UIElements.Button>().ToList().Find(b => b.tooltip == "Settings");

                UnityEngine.UIElements.PanelInput.Click(gear);
                EngineHost.Frame();
                // The first on/off field of the first section: the option not chosen is clicked.
                UnityEngine.UIElements.VisualElement strip = root.Query(className: "s-pane").First().Query(className: "b-seg").First();
                UnityEngine.UIElements.VisualElement other = strip.Query(className: "b-seg-opt").ToList().Find(o => !o.ClassListContains("on"));
                UnityEngine.UIElements.PanelInput.Click(other);
                EngineHost.Frame();

                Assert.True(other.ClassListContains("on"));
                Modding.Bench.BenchSettings settings = Modding.Bench.BenchSettings.Current;
                Assert.Contains(settings.Sections[0].Fields, f => !settings.IsDefault(f.Id));
                UnityEngine.UIElements.PanelInput.Click(ButtonOf(root, "Done"));
                EngineHost.Frame();
                Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString("bench.settings", "")));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void TheBenchEditsAWeaponsNamePictureSoundsAndThumbnailAndSavesThemIntoTheMod()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "benchmod");
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""benchmod"", ""title"": ""Bench mod"", ""version"": ""1.0"",
  ""weapons"": [ { ""name"": ""longblade"", ""base"": ""Sword"", ""title"": ""Long blade"", ""picture"": ""longblade.png"" } ] }");
            File.WriteAllBytes(Path.Combine(mod, "longblade.png"), new Texture2D(16, 8).EncodeToPNG());
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "UI", "Paper", "Unfold", "Unfold1.wav"), Path.Combine(mod, "whoosh.wav"));
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Modding.Bench.ModBench.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                var root = GameObject.Find("Mod bench").GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
                // The mod's card on the start page opens it, on its first weapon.
                Press(root.Query(className: "b-card").First());
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // The pixel canvas: the pencil, on by default, draws where it is pressed.
                var stage = root.Q<Modding.Bench.PixelCanvas>();
                Vector2 at = stage.worldBound.center;
                UnityEngine.UIElements.PanelInput.PointerMove(root.panel, at);
                UnityEngine.UIElements.PanelInput.PointerDown(root.panel, at);
                UnityEngine.UIElements.PanelInput.PointerUp(root.panel, at);
                EngineHost.Frame();
                // The inspector: its name.
                UnityEngine.UIElements.TextField name = FieldOf(root, "Name", "Long blade");
                Press(name);
                UnityEngine.UIElements.PanelInput.Type(" II");
                UnityEngine.UIElements.PanelInput.Key(KeyCode.Return);
                EngineHost.Frame();
                // Its swing sound, one of the mod's folder.
                Press(Tipped(root, "Add a sound from the mod's folder"));
                EngineHost.Frame();
                Press(ItemOf(root, "whoosh.wav"));
                EngineHost.Frame();
                Press(ButtonOf(root, "Save"));
                EngineHost.Frame();

                string manifest = File.ReadAllText(Path.Combine(mod, "mod.json"));
                Assert.Contains("\"title\": \"Long blade II\"", manifest);
                Assert.Contains("\"whoosh.wav\"", manifest);
                var png = new Texture2D(2, 2);
                png.LoadImage(File.ReadAllBytes(Path.Combine(mod, "longblade.png")));
                Assert.Contains(png.GetPixels32(), c => c.a > 0);

                // The thumbnail: made from the weapon and kept as the mod's thumb.png.
                Press(root.Query(className: "b-modthumb").First());
                EngineHost.Frame();
                Press(ButtonOf(root, "Make it"));
                EngineHost.Frame();
                Press(ButtonOf(root, "Use this"));
                EngineHost.Frame();
                Assert.True(File.Exists(Path.Combine(mod, "thumb.png")));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void TheBenchGivesAGunsShotABoltOfItsOwnAndSavesItIntoTheMod()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "shotmod");
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""shotmod"", ""title"": ""Shot mod"",
  ""weapons"": [ { ""name"": ""carbine"", ""base"": ""AKs-74u"", ""picture"": ""carbine.png"", ""grip"": [ 2, 4 ] } ] }");
            var picture = new Texture2D(16, 8);
            picture.SetPixel(3, 3, Color.black);
            File.WriteAllBytes(Path.Combine(mod, "carbine.png"), picture.EncodeToPNG());
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Modding.Bench.ModBench.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                var root = GameObject.Find("Mod bench").GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
                Press(root.Query(className: "b-card").First());
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // The shot section's switch from the base's tracer to a bolt of its own, then its width.
                Press(root.Query(className: "b-seg-opt").ToList().Find(o => o.Query<UnityEngine.UIElements.Label>().ToList().Exists(l => l.text == "Bolt")));
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                UnityEngine.UIElements.TextField width = FieldOf(root, "Width, px");
                Press(width);
                width.SelectAll();
                UnityEngine.UIElements.PanelInput.Type("5");
                UnityEngine.UIElements.PanelInput.Key(KeyCode.Return);
                EngineHost.Frame();
                Press(ButtonOf(root, "Save"));
                EngineHost.Frame();

                var entry = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(mod, "mod.json")))["weapons"][0];
                Assert.NotNull(entry["shot"]);
                Assert.Equal(5, (int)entry["shot"]["width"]);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void TheBenchMakesAGraphWithAFunctionWordsABrainsActivityAChangeAndAMapAndSavesThemIntoTheMod()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "pagemod");
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""pagemod"", ""title"": ""Page mod"", ""version"": ""1.0"" }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Modding.Bench.ModBench.Open();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                var root = GameObject.Find("Mod bench").GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
                Press(root.Query(className: "b-card").First());
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // Graphs: a new one, and a function in it.
                Press(Tipped(root, "A new node graph"));
                EngineHost.Frame();
                Press(FieldOf(root, "Name", ""));
                UnityEngine.UIElements.PanelInput.Type("fire");
                Press(ButtonOf(root, "Make it"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Press(Tipped(root, "A new function"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // Words: the game's words in a language of the mod's.
                Press(Tipped(root, "A picture, sound or text of ours"));
                EngineHost.Frame();
                Press(ItemOf(root, "Words in a language…"));
                EngineHost.Frame();
                Press(FieldOf(root, "Code", ""));
                UnityEngine.UIElements.PanelInput.Type("cs");
                Press(FieldOf(root, "Its name", ""));
                UnityEngine.UIElements.PanelInput.Type("Čeština");
                Press(ButtonOf(root, "Make it"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                // Brains: an activity of the mod's own for a kind of NPC.
                Press(ItemOf(root, "Look at a kind"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Press(ButtonOf(root, "An activity of its own"));
                EngineHost.Frame();
                Press(FieldOf(root, "Name", ""));
                UnityEngine.UIElements.PanelInput.Type("Pray");
                Press(ButtonOf(root, "Make it"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // Changes: one of the game's RP items, changed.
                Press(Tipped(root, "Change anything of the game's"));
                EngineHost.Frame();
                UnityEngine.UIElements.PanelInput.Type("Log");
                EngineHost.Frame();
                Press(root.Query(className: "k-row").ToList().Find(r => r.Query<UnityEngine.UIElements.Label>().ToList().Exists(l => l.text == "Log")));
                EngineHost.Frame();
                Press(ItemOf(root, "Change it"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Press(FieldOf(root, "Price"));
                UnityEngine.UIElements.PanelInput.Type("9");
                UnityEngine.UIElements.PanelInput.Key(KeyCode.Return);
                EngineHost.Frame();
                Press(ButtonOf(root, "Save"));
                EngineHost.Frame();

                string manifest = File.ReadAllText(Path.Combine(mod, "mod.json"));
                Assert.Contains("graphs/Fire.graph.json", manifest);
                Assert.Contains("\"NewFunction\"", File.ReadAllText(Path.Combine(mod, "graphs", "Fire.graph.json")));
                Assert.Contains("texts/cs.json", manifest);
                Assert.Contains("Čeština", File.ReadAllText(Path.Combine(mod, "texts", "cs.json")));
                string brain = File.ReadAllText(Path.Combine(mod, "brains", "HighwaymanBandit.brain.json"));
                Assert.Contains("\"PrayScore\"", brain);
                Assert.Contains("\"PrayScore\"", File.ReadAllText(Path.Combine(mod, "graphs", "brains.graph.json")));
                Assert.Contains("rp/items/Log", File.ReadAllText(Path.Combine(mod, "patches", "changes.json")));
                Assert.Contains("\"price\": 9", File.ReadAllText(Path.Combine(mod, "patches", "changes.json")));

                // Maps: a new one over one of ours, written and opened in the map editor.
                Press(Tipped(root, "A map of your own"));
                EngineHost.Frame();
                Press(ButtonOf(root, "Make it and edit"));
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Assert.Contains("\"maps\"", File.ReadAllText(Path.Combine(mod, "mod.json")));
                Assert.Single(Directory.GetFiles(Path.Combine(mod, "maps"), "*.map.json"));
                Assert.NotNull(Modding.Bench.MapEdit.MapSession.Current);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void ANewChangeWhileTheModsPatchFileHasAMistakeGoesToAFileOfItsOwnAndLeavesThatFileAlone()
        {
            var manifest = Newtonsoft.Json.Linq.JObject.Parse(@"{ ""patches"": [ ""patches/changes.json"" ] }");
            var book = Modding.Bench.Changes.PatchBook.Read(manifest, _ => @"[ { ""patch"": ""rp/items/Log"", ");
            Assert.NotEmpty(book.Problems);
            var written = new System.Collections.Generic.Dictionary<string, string>();

            book.Make(Modding.Bench.Changes.PatchBook.Kinds.Patch, "rp/items/Axe");
            book.Save(manifest, (file, text) => written[file] = text);

            Assert.Contains("rp/items/Axe", Assert.Single(written).Value);
            Assert.DoesNotContain("patches/changes.json", written.Keys);
        }

        [Fact]
        public void SwappingTwoInputsOfAFunctionSwapsTheValueAndTheWireOfEachCallToIt()
        {
            var g = new Graph();
            var call = new GraphNode { Id = "c", Node = "fn/x" };
            call.Values["a"] = 1;
            call.Values["b"] = 2;
            g.Nodes.Add(call);
            g.Wires.Add(new Wire { From = "s", Out = "v", To = "c", In = "a" });
            var swap = new System.Collections.Generic.Dictionary<string, string> { ["a"] = "b", ["b"] = "a" };

            GraphFile.Follow(g, "fn/x", swap, null);

            Assert.Equal(2, (int)call.Values["a"]);
            Assert.Equal(1, (int)call.Values["b"]);
            Assert.Equal("b", Assert.Single(g.Wires).In);
        }

        [Fact]
        public void RenamingAFunctionRenamesItsCallsInTheOtherOpenGraphsOfTheMod()
        {
            var top = new Graph();
            var f = Modding.Bench.Flow.FunctionEdits.New(top, "Old");
            var other = new Graph();
            var call = new GraphNode { Id = "c", Node = NodeCatalog.FunctionId("m", "Old") };
            other.Nodes.Add(call);
            var docs = new[] { new Modding.Bench.Flow.GraphDoc("graphs/a.graph.json", top), new Modding.Bench.Flow.GraphDoc("graphs/b.graph.json", other) };

            Assert.True(Modding.Bench.Flow.FunctionEdits.RenameFunction(top, "m", f, "New", docs));

            Assert.Equal(NodeCatalog.FunctionId("m", "New"), call.Node);
        }

        [Fact]
        public void AModsWeaponMadeFromOneOfOursIsHandedOutByItsCommandWithItsNameAndNumbers()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "blades");
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""blades"", ""title"": ""Blades"",
  ""weapons"": [ { ""name"": ""Longblade"", ""base"": ""Sword"", ""title"": ""Long blade"", ""hit"": { ""damage"": 60 } } ],
  ""commands"": [ { ""word"": ""longblade"", ""what"": ""the long blade"", ""weapon"": ""Longblade"" } ] }");
            File.WriteAllText(Path.Combine(data, "mods-on.json"), @"{ ""on"": [ ""blades"" ] }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                EngineHost.FixedFrameTime = 0.02f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
                EngineHost.Frame();
                Modding.Mods.Mod blades = Assert.Single(Modding.Mods.Loaded);
                Assert.True(blades.Problems.Count == 0, string.Join("\n", blades.Problems));
                Assert.Contains("blades.Longblade", Modding.Mods.Weapons);

                var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
                Net.Roster.Add(slot);
                Player.PlayerMovement body = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
                // As the session's replication ties a player's slot to the body made for it.
                slot.Body = body;
                for (int i = 0; i < 5; i++) EngineHost.Frame();

                string said = Net.Admin.CommandTable.Run("longblade", new Net.Admin.CommandContext { Issuer = "Tester (tester)", Console = true });
                for (int i = 0; i < 5; i++) EngineHost.Frame();

                Assert.Equal("The long blade.", said);
                var held = Player.CharacterInventory.Of(body).CurrentWeaponHeld;
                Assert.NotNull(held);
                Assert.Equal("thing/blades.Longblade", Saving.Content.ThingId(held.gameObject));
                Assert.Equal("Long blade", held.GetComponentInChildren<Player.WeaponPickup>(true).displayName);
                Assert.Equal(60f, held.GetComponentInChildren<Player.WeaponDamage>(true).damage);
                Net.Roster.Remove(slot);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        /// <summary>Starts a dedicated server through the start with the mod on, its output gathered for said.</summary>
        private static Process StartModdedServer(string data, int port, string mod, out Func<string> said)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Start.dll"), "-server", "-auth", "none", "-port", port.ToString(), "-mods", mod }) psi.ArgumentList.Add(a);
            psi.Environment["GAME_DATA"] = data;
            Process server = Process.Start(psi);
            var output = new System.Text.StringBuilder();
            server.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            server.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            said = () => { lock (output) return output.ToString(); };
            return server;
        }

        [Fact]
        public void RefusedByAModdedServerTheClientTakesUpItsModsAndJoinsAgain()
        {
            string host = Directory.CreateTempSubdirectory("game-").FullName;
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            foreach (string folder in new[] { host, data })
            {
                Directory.CreateDirectory(Path.Combine(folder, "Mods", "joinmod"));
                File.WriteAllText(Path.Combine(folder, "Mods", "joinmod", "mod.json"), @"{ ""id"": ""joinmod"", ""title"": ""Join mod"", ""version"": ""1.0"" }");
            }
            int port = Port(10);
            using Process server = StartModdedServer(host, port, "joinmod", out Func<string> Said);
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            try
            {
                var ready = Stopwatch.StartNew();
                while (!Said().Contains("READY port=") && ready.Elapsed.TotalSeconds < 40 && !server.HasExited) System.Threading.Thread.Sleep(100);
                Assert.True(Said().Contains("READY port="), Said());
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 20f));
                Assert.False(Modding.Mods.IsOn("joinmod"));

                // Joined from the server list, with no mods on: the server refuses, naming its mods, and the mods page comes up.
                UI.Pixel.ConnectScreen.JoinListed(Modes.GameModes.Find("rp"), null, new UI.Pixel.ListedGame { Address = "127.0.0.1:" + port, Up = true });
                Assert.True(FramesUntil(() => Modding.ModsJoin.IsOpen, 30f), "no mods page; the client reached " + Modes.ModeFlow.Stage + "\n" + Said());

                // Its join button: the server's mods are switched on and the join goes again.
                Tap(KeyCode.Return);
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing, 30f), "the client reached " + Modes.ModeFlow.Stage + " " + Modes.ModeFlow.LastError + "\n" + Said());
                Assert.True(Modding.Mods.IsOn("joinmod"));
                Assert.Contains(Modding.Mods.Loaded, m => m.Id == "joinmod");
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                Modes.ModeFlow.Leave();
                FramesUntil(() => !Modes.ModeFlow.Online, 5f);
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
                if (!server.HasExited)
                {
                    server.StandardInput.WriteLine("stop now");
                    server.StandardInput.Flush();
                    if (!server.WaitForExit(15000)) server.Kill(true);
                }
            }
        }

        /// <summary>A count a graph keeps in saves: one more each time a scene starts.</summary>
        private const string KeepGraph = @"{
  ""graph"": 1, ""name"": ""keep"",
  ""vars"": [ { ""name"": ""count"", ""kind"": ""Int"", ""saved"": true, ""value"": 0 } ],
  ""nodes"": [
    { ""id"": ""a"", ""node"": ""event/Graph.Started"" },
    { ""id"": ""b"", ""node"": ""var/op/add/count"", ""values"": { ""value"": 1 } }
  ],
  ""wires"": [ { ""from"": ""a"", ""out"": ""then"", ""to"": ""b"", ""in"": ""in"" } ]
}";

        [Fact]
        public void AGraphsSavedCountGoesIntoASaveAndComesBackWhenTheSaveIsLoaded()
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string mod = Path.Combine(data, "Mods", "keepmod");
            Directory.CreateDirectory(Path.Combine(mod, "graphs"));
            File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""keepmod"", ""title"": ""Keep mod"", ""graphs"": [ ""graphs/keep.graph.json"" ] }");
            File.WriteAllText(Path.Combine(mod, "graphs", "keep.graph.json"), KeepGraph);
            File.WriteAllText(Path.Combine(data, "mods-on.json"), @"{ ""on"": [ ""keepmod"" ] }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            try
            {
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
                EngineHost.Frame();
                Modding.Mods.Mod keepmod = Assert.Single(Modding.Mods.Loaded);
                Assert.True(keepmod.Problems.Count == 0, string.Join("\n", keepmod.Problems));
                Modding.Graphs.LiveGraph keep = Assert.Single(Modding.Graphs.ModGraphs.Loaded);
                int Count() => (int)keep.SavedVars()["count"];
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
                EngineHost.Frame();
                int saved = Count();
                Assert.True(saved >= 2, "count " + saved);

                // The player's body, which a save needs.
                var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
                Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Saving.SaveInfo save = Saving.Saves.Save("graphsave", Saving.Saves.ManualKind, out string error, true);
                Assert.True(save != null, error);
                Assert.Contains("\"keepmod/graphs/keep.graph.json\"", File.ReadAllText(Path.Combine(save.Folder, "world.json")));
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
                EngineHost.Frame();
                Assert.Equal(saved + 1, Count());

                // Loading the save starts the scene again (one more), then gives the graph back what the save kept.
                Assert.True(Saving.Saves.Load(save));
                Assert.True(FramesUntil(() => !Saving.Saves.Busy, 60f));
                Assert.Equal(saved, Count());
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        /// <summary>Where the game is decided, news sent to every player every half second; where it is played, the news heard is logged.</summary>
        private const string NewsGraph = @"{
  ""graph"": 1, ""name"": ""news"",
  ""nodes"": [
    { ""id"": ""a"", ""node"": ""event/Graph.Every"", ""values"": { ""seconds"": 0.5 } },
    { ""id"": ""b"", ""node"": ""call/Graph.SendToEveryone"", ""values"": { ""name"": ""news"", ""value"": 42 } },
    { ""id"": ""c"", ""node"": ""event/Graph.ServerSent"", ""values"": { ""name"": ""news"" } },
    { ""id"": ""d"", ""node"": ""call/Graph.Log"" }
  ],
  ""wires"": [
    { ""from"": ""a"", ""out"": ""then"", ""to"": ""b"", ""in"": ""in"" },
    { ""from"": ""c"", ""out"": ""then"", ""to"": ""d"", ""in"": ""in"" },
    { ""from"": ""c"", ""out"": ""value"", ""to"": ""d"", ""in"": ""text"" }
  ]
}";

        [Fact]
        public void AModdedServersGraphSendsNewsThatTheClientsGraphHears()
        {
            string host = Directory.CreateTempSubdirectory("game-").FullName;
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            foreach (string folder in new[] { host, data })
            {
                string mod = Path.Combine(folder, "Mods", "newsmod");
                Directory.CreateDirectory(Path.Combine(mod, "graphs"));
                File.WriteAllText(Path.Combine(mod, "mod.json"), @"{ ""id"": ""newsmod"", ""title"": ""News mod"", ""graphs"": [ ""graphs/news.graph.json"" ] }");
                File.WriteAllText(Path.Combine(mod, "graphs", "news.graph.json"), NewsGraph);
            }
            File.WriteAllText(Path.Combine(data, "mods-on.json"), @"{ ""on"": [ ""newsmod"" ] }");
            int port = Port(20);
            using Process server = StartModdedServer(host, port, "newsmod", out Func<string> Said);
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            try
            {
                var ready = Stopwatch.StartNew();
                while (!Said().Contains("READY port=") && ready.Elapsed.TotalSeconds < 40 && !server.HasExited) System.Threading.Thread.Sleep(100);
                Assert.True(Said().Contains("READY port="), Said());
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 20f));

                Assert.True(Modes.ModeFlow.BeginClient(new Net.ConnectRequest { Address = "127.0.0.1", Port = (ushort)port, Name = "Bob" }));
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing, 30f), "the client reached " + Modes.ModeFlow.Stage + " " + Modes.ModeFlow.LastError + "\n" + Said());
                var heard = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(heard);
                try
                {
                    FramesUntil(() => heard.ToString().Contains("[Graphs] newsmod news: 42"), 10f);
                }
                finally
                {
                    Console.SetOut(console);
                }

                Assert.True(heard.ToString().Contains("[Graphs] newsmod news: 42"), "received " + Modding.Graphs.GraphNet.Received + "\n" + Said());
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                Modes.ModeFlow.Leave();
                FramesUntil(() => !Modes.ModeFlow.Online, 5f);
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
                if (!server.HasExited)
                {
                    server.StandardInput.WriteLine("stop now");
                    server.StandardInput.Flush();
                    if (!server.WaitForExit(15000)) server.Kill(true);
                }
            }
        }

        private static bool FramesUntil(Func<bool> done, float seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds) EngineHost.Frame();
            return done();
        }

        /// <summary>The game scene's camera, which the stand-in's empty scenes do not hold.</summary>
        private static void Eye(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (scene.name != "MainGame") return;
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            view.AddComponent<global::Camera.CameraMovement>();
        }

        /// <summary>Clicks an element as the player would: its scroll views first scrolled to bring it into view.</summary>
        private static void Press(UnityEngine.UIElements.VisualElement e)
        {
            Assert.NotNull(e);
            for (var up = e.parent; up != null; up = up.parent)
                if (up is UnityEngine.UIElements.ScrollView scroll) scroll.ScrollTo(e);
            UnityEngine.UIElements.PanelInput.Click(e);
        }

        /// <summary>The text field a label names, with this text in it.</summary>
        private static UnityEngine.UIElements.TextField FieldOf(UnityEngine.UIElements.VisualElement root, string label, string value = null)
        {
            foreach (var t in root.Query<UnityEngine.UIElements.TextField>().ToList())
                if (value == null || t.value == value)
                    foreach (var l in t.parent.Children())
                        if (l is UnityEngine.UIElements.Label named && named.text == label) return t;
            throw new Xunit.Sdk.XunitException("no field \"" + label + "\"");
        }

        /// <summary>The last element whose tooltip starts so.</summary>
        private static UnityEngine.UIElements.VisualElement Tipped(UnityEngine.UIElements.VisualElement root, string tip)
        {
            return root.Query<UnityEngine.UIElements.VisualElement>().ToList().FindLast(e => e.tooltip != null && e.tooltip.StartsWith(tip, StringComparison.Ordinal))
                ?? throw new Xunit.Sdk.XunitException("nothing tipped \"" + tip + "\"");
        }

        /// <summary>The last row of a list or menu that reads this text.</summary>
        private static UnityEngine.UIElements.VisualElement ItemOf(UnityEngine.UIElements.VisualElement root, string text)
        {
            return root.Query<UnityEngine.UIElements.VisualElement>().ToList().FindLast(e =>
                (e.ClassListContains("b-item") || e.ClassListContains("f-menu-row")) && e.Query<UnityEngine.UIElements.Label>().ToList().Exists(l => l.text == text))
                ?? throw new Xunit.Sdk.XunitException("no row \"" + text + "\"");
        }

        /// <summary>The bench's button that reads this text.</summary>
        private static UnityEngine.UIElements.Button ButtonOf(UnityEngine.UIElements.VisualElement root, string text)
        {
            foreach (var b in root.Query<UnityEngine.UIElements.Button>().ToList())
                foreach (var l in b.Query<UnityEngine.UIElements.Label>().ToList())
                    if (l.text == text) return b;
            throw new Xunit.Sdk.XunitException("no button \"" + text + "\"");
        }

        /// <summary>Runs the start as its own process with the given data folder.</summary>
        private static (int Code, string Output) StartGame(string data, int seconds, params string[] flags)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            foreach (string f in flags) psi.ArgumentList.Add(f);
            psi.Environment["GAME_DATA"] = data;
            using Process p = Process.Start(psi);
            var output = new System.Text.StringBuilder();
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(seconds * 1000)) p.Kill(true);
            p.WaitForExit();
            lock (output) return (p.HasExited ? p.ExitCode : -1, output.ToString());
        }
    }
}
