using System;
using System.Linq;
using System.Reflection;
using Modes;
using Modes.Battle;
using Modes.Brawl;
using Modes.Profiles;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The modes as the start and the title menu reach them: the menu, the campaign, the battle, a hosted brawl and its rotation, a chest server's console, the RP village's newcomer and typed commands, the build profiles.</summary>
    [Collection("Engine")]
    public class ModesTests : IDisposable
    {
        private readonly string _dataWas = System.Environment.GetEnvironmentVariable("GAME_DATA");

        /// <summary>Each test's game keeps its saves and settings in a fresh folder, as <see cref="ModeTests.StartGame"/> gives the start.</summary>
        public ModesTests()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", System.IO.Directory.CreateTempSubdirectory("game-").FullName);
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", _dataWas);
        }

        /// <summary>Boots the game in this process and runs frames until the title menu is up.</summary>
        private static void BootToMenu()
        {
            // Frames follow real time, as in the start: the world builds some of itself on workers.
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            for (int i = 0; i < 50 && !UI.Pixel.MainMenu.IsUp; i++)
            {
                Assert.True(EngineHost.Frame());
            }
        }

        [Fact]
        public void WithNoModeNamedTheCampaignTitleMenuComesUp()
        {
            BootToMenu();

            Assert.True(UI.Pixel.MainMenu.IsUp);
            Assert.Equal("campaign", GameModes.Current.Info.Id);
            Assert.False(ModeFlow.Running);
        }

        [Fact]
        public void AHostedBrawlOnTheRingStartsAFreeForAllMatch()
        {
            int port = 2000 + 20000 + System.Environment.ProcessId % 20000;
            (int code, string output) = StartGame(20, null, null, "[ArenaGround] The ring:",
                "-host", "-mode", "brawl", "-map", "ring", "-rules", "ffa", "-port", port.ToString());

            Assert.Contains("[ModeFlow] command line: Host brawl", output);
            Assert.Contains("[ArenaGround] The ring:", output);
            Assert.Contains($"[net] hosting brawl on UDP port {port}, up to 16 players", output);
            Assert.Contains($"[ModeFlow] hosting brawl for 16 on port {port}", output);
            Assert.Contains("[ModeFlow] Host brawl: Waiting", output);
        }

        [Fact]
        public void ADedicatedChestServerStartsAndHoldsTheMatchFromItsConsole()
        {
            int port = 2000 + 20000 + System.Environment.ProcessId % 20000 + 1;
            (int code, string output) = StartGame(20, "READY", "startmatch\nholdmatch\n", null, "-server", "-mode", "brawl", "-rules", "chest", "-port", port.ToString(), "-quitafter", "6");

            Assert.Contains($"READY port={port} world=village mode=brawl", output);
            Assert.Contains("A fresh match starts.", output);
            Assert.Contains("Held.", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void TheBattleProfileLaysTheMenuOutAndItsAutostartPlaysTheBattle()
        {
            BootToMenu();
            ProfileBoot.Load("battle", out string problem);
            Assert.Null(problem);
            System.Collections.Generic.List<MenuEntry> menu = ProfileBoot.Entries(() => { }, () => { });
            Assert.Equal(new[] { "Battle", MenuPlan.SettingsLabel, MenuPlan.QuitLabel }, menu.ConvertAll(e => e.Label));
            Assert.Equal(BattleMode.Id, menu[0].Mode.Info.Id);

            (int code, string output) = StartGame(20, null, null, "[ModeFlow] Offline battle: Playing", "-profile", "battle");
            Assert.Contains("[ModeFlow] command line: Offline battle [profile: Mode battle]", output);
            Assert.Contains("[ModeFlow] Offline battle: Playing", output);
        }

        [Fact]
        public void ADedicatedProfileRunsTheServerItNames()
        {
            int port = 2000 + 20000 + System.Environment.ProcessId % 20000 + 2;
            (int code, string output) = StartGame(20, null, null, null, "-profile", "brawlserver", "-port", port.ToString(), "-quitafter", "3");

            Assert.Contains("[ModeFlow] command line: Dedicated brawl [profile: Dedicated brawl]", output);
            Assert.Contains($"READY port={port} world=village mode=brawl", output);
            Assert.Equal(0, code);
        }

        /// <summary>Runs frames, as time passes, until <paramref name="done"/> holds or <paramref name="seconds"/> run out.</summary>
        private static bool FramesUntil(Func<bool> done, float seconds)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                EngineHost.Frame();
            }
            return done();
        }

        /// <summary>The campaign's title-menu entry of that id, as the menu lists it.</summary>
        private static MenuEntry CampaignEntry(string id)
        {
            var entries = new System.Collections.Generic.List<MenuEntry>();
            GameModes.Find("campaign").AddMenuEntries(entries);
            return entries.Find(e => e.Id == id);
        }

        /// <summary>The main map's camera, which the stand-in's empty scenes do not hold: with it the loading screen's settle sees the grass done.</summary>
        private static void Eye(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (scene.name != "MainGame") return;
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            view.AddComponent<global::Camera.CameraMovement>();
        }

        [Fact]
        public void TheCampaignStartsNewContinuesLoadsAndADeathReloadsTheNewestSaveUnderYouFell()
        {
            BootToMenu();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            int loaded = 0;
            Action heard = () => loaded++;
            Saving.Saves.Loaded += heard;
            try
            {
                Assert.False(CampaignEntry("continue").Enabled());

                // New game: the menu fades out and the main map loads behind the loading screen.
                CampaignEntry("new").Chosen();
                Assert.True(FramesUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainGame" && !UI.Pixel.LoadingScreen.IsUp, 20f));
                var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
                Player.PlayerMovement body = ModeHooks.Bodies.Spawn(slot, SpawnPlan.At(new Vector2(2f, 1f)), Net.BodyMode.Local);
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                Assert.NotNull(Saving.Saves.Save(null, Saving.Saves.ManualKind, out string error));
                Assert.Null(error);
                Assert.True(CampaignEntry("continue").Enabled());

                // Continue: the newest save comes back.
                CampaignEntry("continue").Chosen();
                Assert.True(FramesUntil(() => loaded == 1 && !UI.Pixel.LoadingScreen.IsUp, 20f));

                // Load a save: the journal opens on the diary, and its "Read on from here" loads the chosen entry.
                CampaignEntry("load").Chosen();
                var journal = UnityEngine.Object.FindAnyObjectByType<UI.Pixel.Journal>();
                var chapters = (Array)typeof(UI.Pixel.Journal).GetField("_chapters", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(journal);
                UI.Pixel.DiaryChapter diary = null;
                foreach (object c in chapters) diary ??= c as UI.Pixel.DiaryChapter;
                EngineHost.Frame();
                Assert.True(diary.Chosen >= 0);
                diary.Load(diary.Chosen);
                if (diary.AskingLoad) diary.Load(diary.Chosen);
                Assert.True(FramesUntil(() => loaded == 2 && !UI.Pixel.LoadingScreen.IsUp, 20f));

                // A death: the newest save loads again under "You fell".
                body = ModeHooks.Bodies.Spawn(slot, SpawnPlan.At(new Vector2(2f, 1f)), Net.BodyMode.Local);
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                body.Health.Damage(10000f, Vector2.left, Core.Enums.DamageType.Physical, 0f, null, body.GetComponentInChildren<Player.Hurtbox>(), Player.WoundKind.Cut);
                string above = null;
                FieldInfo cardOf = typeof(UI.Pixel.LoadingScreen).GetField("_card", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(FramesUntil(() =>
                {
                    var screen = UnityEngine.Object.FindAnyObjectByType<UI.Pixel.LoadingScreen>();
                    if (UI.Pixel.LoadingScreen.IsDown && screen != null) above ??= ((UI.Pixel.LoadingCard)cardOf.GetValue(screen))?.Above;
                    return loaded == 3;
                }, 20f));
                Assert.Equal("You fell", above);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                Saving.Saves.Loaded -= heard;
            }
        }

        /// <summary>A save written in a new game; the game started again comes up at its title menu, whose Load a save opens the journal on the diary's saves and stays open with nobody in the world, and the entry picked loads.</summary>
        [Fact]
        public void TheTitleMenusLoadASaveShowsTheDiarysSavesAndLoadsThePickedOne()
        {
            BootToMenu();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            int loaded = 0;
            Action heard = () => loaded++;
            try
            {
                CampaignEntry("new").Chosen();
                Assert.True(FramesUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainGame" && !UI.Pixel.LoadingScreen.IsUp, 20f));
                var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
                ModeHooks.Bodies.Spawn(slot, SpawnPlan.At(new Vector2(2f, 1f)), Net.BodyMode.Local);
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                Assert.NotNull(Saving.Saves.Save(null, Saving.Saves.ManualKind, out string error));

                BootToMenu();
                Saving.Saves.Loaded += heard;
                Assert.True(UI.Pixel.MainMenu.IsUp);
                Assert.True(CampaignEntry("load").Enabled());
                CampaignEntry("load").Chosen();
                var journal = UnityEngine.Object.FindAnyObjectByType<UI.Pixel.Journal>();
                FieldInfo phase = typeof(UI.Pixel.Journal).GetField("_phase", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(FramesUntil(() => !UI.Pixel.Journal.IsOpen || phase.GetValue(journal).ToString() == "Open", 10f));
                Assert.True(UI.Pixel.Journal.IsOpen, "the journal shut at the title menu");
                var chapters = (Array)typeof(UI.Pixel.Journal).GetField("_chapters", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(journal);
                UI.Pixel.DiaryChapter diary = null;
                foreach (object c in chapters) diary ??= c as UI.Pixel.DiaryChapter;
                Assert.True(diary.Reading);
                Assert.Single(diary.Entries);

                diary.Choose(0);
                diary.Load(diary.Chosen);
                Assert.True(FramesUntil(() => loaded == 1 && !UI.Pixel.LoadingScreen.IsUp, 20f));
                Assert.Equal("MainGame", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.False(UI.Pixel.Journal.IsOpen);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                Saving.Saves.Loaded -= heard;
            }
        }

        [Fact]
        public void AVillageNewcomerGetsTheKitAndTheTypedCommandsAnswerFromClientAndConsole()
        {
            int port = 20000 + (System.Environment.ProcessId + 2100 + 3) % 20000;
            using var server = ServerProcess.Start("-server", "-auth", "none", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);

            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            string answer = null;
            Action<ushort, string> heard = (_, text) => answer = text;
            Net.Admin.GmNet.Answered += heard;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            try
            {
                int shown = 0;
                Assert.True(FramesUntil(() => ++shown > 5, 30f));
                Assert.True(ModeFlow.BeginClient(new Net.ConnectRequest { Address = "127.0.0.1", Port = (ushort)port, Name = "Bob" }));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing, 30f), "the client reached " + ModeFlow.Stage + "\n" + server.Output);
                // The newcomer's first spawn: bandages in the bag (the torch and the purse need their items).
                Assert.True(server.WaitFor("adding item: Bandage, 3", 10), server.Output);

                // The character screen's Create, as its button sends it.
                string made = "waiting";
                Modes.Rp.CharacterMaking.Send("Jan Kos", Modes.Rp.CharacterLook.Plain, why => made = why);
                Assert.True(FramesUntil(() => made != "waiting", 20f), server.Output);
                Assert.Null(made);

                Assert.True(Net.Chat.ChatNet.Typed("/whois Bob", Net.Chat.ChatChannel.Say));
                Assert.True(FramesUntil(() => answer != null, 20f), server.Output);
                Assert.StartsWith("Jan Kos", answer);
                answer = null;
                Assert.True(Net.Chat.ChatNet.Typed("/faction list", Net.Chat.ChatChannel.Say));
                Assert.True(FramesUntil(() => answer != null, 20f), server.Output);
                Assert.Contains("sasov - Šášov: 1 member", answer);
                answer = null;
                Assert.True(Net.Chat.ChatNet.Typed("/rank Bob member sasov", Net.Chat.ChatChannel.Say));
                Assert.True(FramesUntil(() => answer != null, 20f), server.Output);
                Assert.Equal("Only the faction's leader or a GM may do that.", answer);
                answer = null;
                Assert.True(Net.Chat.ChatNet.Typed("/economy", Net.Chat.ChatChannel.Say));
                Assert.True(FramesUntil(() => answer != null, 20f), server.Output);
                Assert.Equal("Only a GM or a dev may do that.", answer);

                // The console is a GM: it takes Bob in, ranks him, renames him, and reads the ledger.
                server.Type("faction add Bob sasov");
                server.Type("rank Bob captain sasov");
                Assert.True(server.WaitFor("is captain of Šášov now.", 10), server.Output);
                server.Type("faction info sasov");
                Assert.True(server.WaitFor("Captain: Jan Kos (here)", 10), server.Output);
                server.Type("rename Bob Jan Novak");
                server.Type("economy");
                Assert.True(server.WaitFor("[ledger] merchants hold", 10), server.Output);
                answer = null;
                Assert.True(Net.Chat.ChatNet.Typed("/whois Bob", Net.Chat.ChatChannel.Say));
                Assert.True(FramesUntil(() => answer != null, 20f), server.Output);
                Assert.StartsWith("Jan Novak", answer);
            }
            finally
            {
                Net.Admin.GmNet.Answered -= heard;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
                server.Type("stop now");
                server.Exit(15);
            }
        }

        [Fact]
        public void ABrawlersDeathIsWatchedAndRespawnedAndTheMatchEndsInAMapVoteThatMovesTheRotationOn()
        {
            int port = 20000 + (System.Environment.ProcessId + 2100 + 5) % 20000;
            // Each frame is a quarter second of play, so the three seconds to a respawn and the vote's 25 pass in a few hundred frames.
            EngineHost.FixedFrameTime = 0.25f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "brawl", "-map", "ring", "-rules", "ffa" }, out string error);
            Assert.Null(error);
            try
            {
                Assert.True(ModeFlow.BeginHost(GameModes.Find("brawl"), false, (ushort)port, 16));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 30f), "the host reached " + ModeFlow.Stage);
                Assert.Equal("ring", ArenaMap.Current.Id);

                // The herdsman's armour (five up from the kettle hat and mail the picker opens on) is picked and saved; the picker
                // opened again and saved as it stands keeps it for the respawn.
                if (LoadoutScreen.IsOpen) LoadoutScreen.Close();
                Assert.True(FramesUntil(() => !UI.Pixel.PixelGameHost.IsOpen, 5f));
                BrawlPicker.Open();
                EngineHost.Frame();
                foreach (KeyCode key in Enumerable.Repeat(KeyCode.RightArrow, 8).Concat(Enumerable.Repeat(KeyCode.UpArrow, 5)).Append(KeyCode.Return).Append(KeyCode.Tab))
                {
                    InputState.Tap(key);
                    EngineHost.Frame();
                    EngineHost.Frame();
                }
                Assert.True(FramesUntil(() => !UI.Pixel.PixelGameHost.IsOpen, 5f));
                Assert.Contains(Player.PlayerMovement.Local.GetComponent<Player.Outfit>().Worn, w => w.name.StartsWith("VestSheepskin"));
                BrawlPicker.Open();
                EngineHost.Frame();
                EngineHost.Frame();
                InputState.Tap(KeyCode.Tab);
                EngineHost.Frame();
                Assert.True(FramesUntil(() => !UI.Pixel.PixelGameHost.IsOpen, 5f));

                // A death: the spectator's view, then a body again.
                Player.PlayerMovement body = Player.PlayerMovement.Local;
                body.Health.Damage(10000f, Vector2.left, Core.Enums.DamageType.Physical, 0f, null, body.GetComponentInChildren<Player.Hurtbox>(), Player.WoundKind.Cut);
                EngineHost.Frame();
                Assert.True(ArenaSpectator.Watching);
                // Outside a siege the dead wait until they ask to come back, with the respawn key.
                for (int i = 0; i < 4; i++) EngineHost.Frame();
                InputState.Tap(Core.Controls.Key(Core.Control.Respawn));
                EngineHost.Frame();
                Assert.True(ArenaSpectator.Asked);
                Assert.True(FramesUntil(() => Player.PlayerMovement.Local != null && Player.PlayerMovement.Local != body && Player.PlayerMovement.Local.IsAlive, 15f));
                Assert.False(ArenaSpectator.Watching);
                Assert.Contains(Player.PlayerMovement.Local.GetComponent<Player.Outfit>().Worn, w => w.name.StartsWith("VestSheepskin"));

                // The bout's clock runs out (held while one player is on, so it is ended here as the clock would), and the vote goes to another map.
                Assert.True(ArenaMatch.Finish());
                Assert.True(ArenaMatch.Choices.Count > 1);
                int other = ArenaMatch.Choices.FindIndex(m => m != ArenaMap.Current);
                ArenaMap next = ArenaMatch.Choices[other];
                ArenaMatch.Vote(other);
                Assert.True(FramesUntil(() => ArenaMap.Current == next && ModeFlow.Stage == FlowStage.Playing, 30f), "on " + ArenaMap.Current?.Id + ", " + ModeFlow.Stage);
            }
            finally
            {
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
            }
        }

        /// <summary>The battle field's camera, which the stand-in's empty BrawlArena scene does not hold: with it the loading screen's settle sees the grass done.</summary>
        internal static void BattleEye(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (scene.name != "BrawlArena") return;
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            view.AddComponent<global::Camera.CameraMovement>();
        }

        [Fact]
        public void TheBattleFromTheTitleMenuStartsOnSpaceAndItsArmiesFightUntilOneSideIsGone()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += BattleEye;
            try
            {
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 10f));
                var entries = new System.Collections.Generic.List<MenuEntry>();
                GameModes.Find(BattleMode.Id).AddMenuEntries(entries);
                entries.Find(e => e.Id == BattleMode.PlayId).Chosen();
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && !UI.Pixel.LoadingScreen.IsUp, 20f), "the battle reached " + ModeFlow.Stage);
                BattleField field = BattleField.Instance;
                Assert.Equal(BattleField.Phase.Setup, field.Now);

                // Three shieldmen in Austria's arms against one mercenary in Celje's, as the panels' count and arms rows set them.
                for (int u = 0; u < BattleField.Units.Length; u++)
                {
                    field.Left.counts[u] = BattleField.Units[u].id == "shieldman" ? 3 : 0;
                    field.Right.counts[u] = BattleField.Units[u].id == "mercenary" ? 1 : 0;
                }
                field.Left.arms = "Austria";
                field.Right.arms = "Celje";
                BattleField.Save();
                InputState.Tap(KeyCode.Space);
                Assert.True(FramesUntil(() => field.Now == BattleField.Phase.Fighting, 10f), "the field is at " + field.Now);
                Assert.Equal(3, field.Standing(0));
                Assert.Equal(1, field.Standing(1));
                foreach (Player.NpcBrain man in UnityEngine.Object.FindObjectsByType<Player.NpcBrain>(FindObjectsSortMode.None))
                {
                    Assert.True(man.GetComponentInChildren<Player.CharacterInventory>().HasWeapon, man.name + " has no weapon from his kit");
                    // The kits show no arms, so each man wears a sash dyed in his side's paint.
                    Player.ArmorPiece sash = man.GetComponentsInChildren<Player.ArmorPiece>(true).Single(piece => piece.name == "Sash");
                    string arms = man.faction == Core.Enums.Faction.Red ? "Austria" : "Celje";
                    Assert.Equal((Color32)Player.HeraldryCatalog.Of(arms).paint, Loadouts.DyeOf(sash.GetComponent<Player.PieceFinish>().tints[3]).Colour);
                }

                // A minute of the fight at most.
                float began = Time.time;
                Assert.True(FramesUntil(() => field.Now == BattleField.Phase.Over || Time.time - began > 60f, 30f), "still fighting");
                Assert.Equal(BattleField.Phase.Over, field.Now);
                Assert.NotEqual(-1, field.Winner);
                Assert.Equal(0, field.Standing(1 - field.Winner));
                Assert.True(field.Standing(field.Winner) > 0);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= BattleEye;
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Running, 5f);
            }
        }

        [Fact]
        public void EachHostedBrawlRuleStartsOnItsMapAndThePickedLoadoutArmsTheHostAsTheRuleAllows()
        {
            int port = 21000 + (System.Environment.ProcessId % 50) * 10;
            EngineHost.FixedFrameTime = 0.25f;
            foreach (string rules in new[] { "duel", "skirmish", "siege", "gunfight" })
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "brawl", "-rules", rules }, out string error);
                Assert.Null(error);
                try
                {
                    Assert.True(ModeFlow.BeginHost(GameModes.Find("brawl"), false, (ushort)port++, 16));
                    Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 20f), rules + ": the host reached " + ModeFlow.Stage);
                    Assert.Equal(rules, ArenaRules.Current.Id);
                    // The first body opens the picker: these rules issue no kit of their own.
                    Assert.True(LoadoutScreen.IsOpen, rules);
                    var held = Player.PlayerMovement.Local.GetComponentInChildren<Player.CharacterInventory>();

                    // A longbow with a longsword carried: a duel bars the bow and the sword takes its place.
                    var pick = Loadouts.Fresh(0);
                    pick.Weapon = Array.IndexOf(BrawlKit.Weapons, "Longbow");
                    pick.Carried[0] = Array.IndexOf(BrawlKit.Weapons, "Longsword");
                    BrawlMode.Pick(pick);
                    EngineHost.Frame();
                    switch (rules)
                    {
                        case "duel":
                            Assert.Equal("ring", ArenaMap.Current.Id);
                            Assert.False(Skirmish.Active);
                            Assert.Equal("Longsword(Clone)", held.CurrentWeaponHeld?.name);
                            break;
                        case "skirmish":
                            Assert.True(Skirmish.Active);
                            // One player alone waits for a second side.
                            Assert.Equal(Skirmish.Phase.Waiting, Skirmish.Now);
                            // Bows are allowed: the longbow stays the weapon.
                            Assert.Equal("Longbow(Clone)", held.CurrentWeaponHeld?.name);
                            break;
                        case "siege":
                            Assert.Equal("sasov", ArenaMap.Current.Id);
                            Assert.True(Siege.Active);
                            Assert.Equal("Longbow(Clone)", held.CurrentWeaponHeld?.name);
                            break;
                        case "gunfight":
                            Assert.True(Gunfight.Active && Skirmish.Active);
                            Assert.Equal("ford", ArenaMap.Current.Id);
                            // The rules issue the knife and the guns in place of the sword a duel would leave, and a gun is held.
                            Assert.NotNull(held.CurrentWeaponHeld?.GetComponent<Firearms.Firearm>());
                            break;
                    }
                }
                finally
                {
                    ModeFlow.Leave();
                    FramesUntil(() => !ModeFlow.Online, 5f);
                }
            }
        }

        [Fact]
        public void ALoadoutsBuildIsKeptWhenTheLoadoutsAreReadAgain()
        {
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            Loadouts.Forget();
            Loadouts.Saved[0].Girth = 3;
            Loadouts.Save();
            Loadouts.Forget();
            Assert.Equal(3, Loadouts.Saved[0].Girth);
        }

        /// <summary>The studio server's stand-in on the fixed port Resources/Testing/ReportKey names, once another test's has let it go, as CoreTests starts it.</summary>
        private static System.Diagnostics.Process StartStudio(string data)
        {
            const int studioPort = 5080;
            bool Taken()
            {
                try
                {
                    using var client = new System.Net.Sockets.TcpClient();
                    return client.ConnectAsync("127.0.0.1", studioPort).Wait(200) && client.Connected;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (Taken() && watch.Elapsed.TotalSeconds < 30) System.Threading.Thread.Sleep(250);
            string root = AppContext.BaseDirectory;
            while (root != null && !System.IO.Directory.Exists(System.IO.Path.Combine(root, "stubs", "StudioServer")))
                root = System.IO.Path.GetDirectoryName(root.TrimEnd('/'));
            var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { "run", "--project", System.IO.Path.Combine(root, "stubs", "StudioServer"), "--", "--port", studioPort.ToString(), "--data", data })
                psi.ArgumentList.Add(a);
            System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi);
            var ready = new System.Threading.ManualResetEventSlim();
            p.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith("Studio server on")) ready.Set(); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            Assert.True(ready.Wait(60000), "the studio server's stand-in did not start on " + studioPort);
            return p;
        }

        [Fact]
        public void APlayerSignsInWithASteamTicketQueuesForRankedAndReadsTheLeaderboardFromTheStudio()
        {
            string data = System.IO.Directory.CreateTempSubdirectory("studio-").FullName;
            using System.Diagnostics.Process studio = StartStudio(data);
            try
            {
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);

                // Signed in at the start with a Steam web ticket: the studio keeps the account.
                Assert.True(FramesUntil(() => PlayAccount.Token != null, 15f), "not signed in: " + PlayAccount.Problem);
                string me = Steamworks.SteamUser.GetSteamID().m_SteamID.ToString();
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(data, "accounts", me + ".json")));
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 15f));

                // Ranked: the queue takes him and says how many wait. The first status poll is put off a
                // few seconds, so its answer cannot cross the queue's own on the way back.
                typeof(RankedClient).GetField("_nextAsk", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, UnityEngine.Time.unscaledTime + 3f);
                RankedClient.Queue();
                Assert.True(FramesUntil(() => RankedClient.InQueue == 1, 10f), "queue: " + RankedClient.Now + " " + RankedClient.Problem);
                Assert.Equal(RankedClient.State.Queued, RankedClient.Now);
                RankedClient.Leave();
                Assert.True(FramesUntil(() => RankedClient.Now == RankedClient.State.Idle && RankedClient.InQueue == 0, 10f), "left: " + RankedClient.Now);

                // The leaderboards open on the ranked board, read from the studio.
                LeaderboardScreen.Open();
                var heard = (System.Collections.IDictionary)typeof(LeaderboardScreen).GetField("Heard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(FramesUntil(() => heard.Contains("ranked"), 10f));
                Assert.Null(typeof(LeaderboardScreen).GetField("_problem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            }
            finally
            {
                studio.Kill(true);
            }
        }

        [Fact]
        public void AnRpHostPutsAMemberOutEndsNoAllianceReadsTheNewcomersCoinInTheLedgerStandsUpAgainAfterAFallAndVotesTheNightAway()
        {
            int port = 21000 + (System.Environment.ProcessId % 50) * 10 + 9;
            // Each frame is a quarter second of play, so the half minute to a respawn passes in 120 frames.
            EngineHost.FixedFrameTime = 0.25f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            // The main map's world clock, as its scene holds one.
            World.WorldClock clock = null;
            Action<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> world = (scene, _) =>
            {
                if (scene.name == "MainGame") clock = new GameObject("World").AddComponent<World.WorldClock>();
            };
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += world;
            string answer = null;
            Action<ushort, string> heard = (_, text) => answer = text;
            Net.Admin.GmNet.Answered += heard;
            ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "rp" }, out string error);
            Assert.Null(error);
            string Typed(string line)
            {
                answer = null;
                Assert.True(Net.Chat.ChatNet.Typed(line, Net.Chat.ChatChannel.Say), line);
                Assert.True(FramesUntil(() => answer != null, 5f), line);
                return answer;
            }
            try
            {
                Assert.True(ModeFlow.BeginHost(GameModes.Find("rp"), false, (ushort)port, 8));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 40f), "the host reached " + ModeFlow.Stage);
                string me = Net.Roster.Local.Name;

                // The host is a GM: he takes himself into Šášov and puts himself out again.
                Assert.Equal(me + " is one of Šášov now.", Typed("/faction add " + me + " sasov"));
                Assert.Equal(me + " is put out of Šášov.", Typed("/faction remove " + me + " sasov"));
                Assert.Equal("They are not allies.", Typed("/alliance end sasov sasov"));
                // The newcomer's purse is the day's only coin made, on the day the clock is on when it asks (it runs on while the village settles).
                Assert.StartsWith($"[ledger] day {clock.Day}: made 8 d (newcomer 8)", Typed("/ledger"));

                // Night: his vote is the one needed, and the clock races on towards the morning.
                Typed("/time 23:00");
                Assert.Equal(World.DayPeriod.Night, clock.Period);
                EngineHost.Frame();
                InputState.Tap(Core.Controls.Key(Core.Control.Vote));
                Assert.True(FramesUntil(() => clock.IsFastForwarding, 5f), "no sleep at " + clock.Clock);
                // A racing world clock makes each frame of the stand-in very long: the scene's clock goes now.
                UnityEngine.Object.DestroyImmediate(clock.gameObject);
                clock = null;

                // A fall: half a minute later he is on his feet in a new body.
                Player.PlayerMovement body = Player.PlayerMovement.Local;
                body.Health.Damage(10000f, Vector2.left, Core.Enums.DamageType.Physical, 0f, null, body.GetComponentInChildren<Player.Hurtbox>(), Player.WoundKind.Cut);
                EngineHost.Frame();
                float fell = Time.unscaledTime;
                Assert.True(FramesUntil(() => Player.PlayerMovement.Local != null && Player.PlayerMovement.Local != body && Player.PlayerMovement.Local.IsAlive, 20f));
                Assert.InRange(Time.unscaledTime - fell, Modes.Rp.RpRespawn.After - 0.5f, Modes.Rp.RpRespawn.After + 1f);
            }
            finally
            {
                Net.Admin.GmNet.Answered -= heard;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= world;
                if (clock != null) UnityEngine.Object.DestroyImmediate(clock.gameObject);
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
            }
        }

        [Fact]
        public void ABrawlHostWithTheStudiosSecretVouchesForASignedInPlayerAndReportsHisXpWhenTheBoutEnds()
        {
            string data = System.IO.Directory.CreateTempSubdirectory("studio-").FullName;
            using System.Diagnostics.Process studio = StartStudio(data);
            var heard = new System.Collections.Concurrent.ConcurrentQueue<string>();
            studio.OutputDataReceived += (_, e) => { if (e.Data != null) heard.Enqueue(e.Data); };
            bool Heard(string line) => heard.ToArray().Any(h => h.Contains(line));
            int port = 20000 + (System.Environment.ProcessId + 2100 + 6) % 20000;
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += BattleEye;
            ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "brawl", "-map", "ring", "-rules", "ffa", "-listsecret", "studio-test" }, out string error);
            Assert.Null(error);
            ServerProcess client = null;
            try
            {
                Assert.True(ModeFlow.BeginHost(GameModes.Find("brawl"), false, (ushort)port, 16));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 30f), "the host reached " + ModeFlow.Stage);

                // A player from the start, signed in to the studio with his Steam ticket, sends his token once he has a body.
                client = ServerProcess.Start("-connect", "127.0.0.1:" + port, "-name", "Kaja");
                Assert.True(FramesUntil(() => Net.Roster.All.Any(s => !s.IsLocal && s.Body != null), 40f), client.Output);
                Assert.True(FramesUntil(() => Heard("POST /api/play/verify 200"), 20f), client.Output);

                // Ten seconds alive earn him one xp; the bout's end reports it.
                FramesUntil(() => false, 11f);
                Assert.True(ArenaMatch.Finish());
                string account = System.IO.Path.Combine(data, "accounts", Steamworks.SteamUser.GetSteamID().m_SteamID + ".json");
                string saved = null;
                int Kept(string field)
                {
                    try
                    {
                        saved = System.IO.File.ReadAllText(account);
                        using var json = System.Text.Json.JsonDocument.Parse(saved);
                        return json.RootElement.GetProperty(field).GetInt32();
                    }
                    catch (Exception e) when (e is System.IO.IOException || e is System.Text.Json.JsonException)
                    {
                        return -1;
                    }
                }
                Assert.True(FramesUntil(() => Kept("xp") >= 1, 20f), saved);
                Assert.True(Kept("seconds") >= 10, saved);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= BattleEye;
                client?.Dispose();
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
                studio.Kill(true);
            }
        }

        [Fact]
        public void ADedicatedBrawlServerStartedFromTheCommandLineTakesAClientsGiveUpOverTheFactionRequestsOfTheSameId()
        {
            int port = 20000 + (System.Environment.ProcessId + 2100 + 7) % 20000;
            using var server = ServerProcess.Start("-server", "-mode", "brawl", "-rules", "ffa", "-auth", "none", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += BattleEye;
            try
            {
                Assert.True(ModeFlow.BeginClient(new Net.ConnectRequest { Address = "127.0.0.1", Port = (ushort)port, Name = "Kaja" }));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 30f), "the client reached " + ModeFlow.Stage + "\n" + server.Output);
                Player.PlayerMovement body = Player.PlayerMovement.Local;
                FramesUntil(() => Time.time - body.Health.LastStruckAt >= BrawlMode.GiveUpAfterHit, 10f);

                // The pause menu's Respawn: the server lets him fall, and he watches.
                BrawlMode.GiveUp();
                Assert.True(FramesUntil(() => !body.IsAlive || ArenaSpectator.Watching, 10f), server.Output);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= BattleEye;
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
                server.Type("stop now");
                server.Exit(15);
            }
        }

        [Fact]
        public void ARankedBrawlHostedFromTheStartOffersItsSlotToTheStudioEveryFewSeconds()
        {
            string data = System.IO.Directory.CreateTempSubdirectory("studio-").FullName;
            using System.Diagnostics.Process studio = StartStudio(data);
            int polls = 0;
            studio.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.Contains("POST /api/ranked/slot 200")) System.Threading.Interlocked.Increment(ref polls); };
            int port = 20000 + (System.Environment.ProcessId + 2100 + 9) % 20000;
            try
            {
                using var host = ServerProcess.Start("-server", "-mode", "brawl", "-rules", "ranked", "-slot", "duel-1", "-listsecret", "studio-test", "-port", port.ToString());
                Assert.True(host.WaitFor("[ModeFlow] Dedicated brawl: Playing", 40), host.Output);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (polls < 2 && watch.Elapsed.TotalSeconds < 15) System.Threading.Thread.Sleep(100);
                Assert.True(polls >= 2, "the studio heard " + polls + " slot polls\n" + host.Output);
            }
            finally
            {
                studio.Kill(true);
            }
        }

        [Fact]
        public void ACastleGuardOffersTheHostAnErrandHeTakesAndHisDeliveryIsPaidFromTheStewardsPurse()
        {
            int port = 20000 + (System.Environment.ProcessId + 2100 + 10) % 20000;
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "rp" }, out string error);
            Assert.Null(error);
            try
            {
                Assert.True(ModeFlow.BeginHost(GameModes.Find("rp"), false, (ushort)port, 8));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 40f), "the host reached " + ModeFlow.Stage);
                Player.PlayerMovement me = Player.PlayerMovement.Local;
                string account = Net.Roster.Local.Account;

                // The castle and one of its guards beside the host, as the main map holds them.
                new GameObject("SasovCastle").transform.position = me.transform.position + new Vector3(10f, 0f, 0f);
                GameObject made = Player.BodyKit.Make(Net.Bodies.PrefabTable.Get("body/NPC"), (Vector2)me.transform.position + Vector2.right);
                Player.BodyKit.Wake(made);
                var guard = made.GetComponent<Player.NpcBrain>();
                Assert.True(FramesUntil(() => guard.transform.Find("Work") != null, 5f));
                var work = guard.transform.Find("Work").GetComponent<Modes.Rp.WorkAsk>();

                // Asked, he names an errand; asked again, the host takes it and the pay leaves the steward's purse.
                work.Interact(me, -1);
                RP.Jobs.Job offer = Modes.Rp.JobsNet.PendingFrom(guard);
                Assert.NotNull(offer);
                Assert.Equal("Take the work", work.InteractionText);
                work.Interact(me, -1);
                RP.Jobs.Job job = Assert.Single(Modes.Rp.JobsNet.Board.Of(account));
                Assert.Equal(RP.Jobs.JobState.Open, job.State);
                Assert.Equal(RP.Jobs.JobKind.Fetch, job.Kind);

                // He comes back with the goods and is paid.
                var bag = Player.CharacterInventory.Of(me);
                Assert.True(bag.AddItem(Saving.Content.Item("item/" + job.Item), (uint)job.Count).Item1);
                int coin = new RP.Glue.RpCoinWallet(bag).Denars;
                work.Interact(me, -1);
                Assert.Equal(RP.Jobs.JobState.Done, job.State);
                Assert.Equal(coin + job.Pay, new RP.Glue.RpCoinWallet(bag).Denars);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
            }
        }

        /// <summary>A request from a joined player's game, handed to the host's handler as his session hands it on arrival.</summary>
        private static Net.Deny Asks(Net.PlayerSlot who, byte request, Action<Net.Wire.BitWriter> write)
        {
            var args = new Net.Wire.BitWriter();
            write(args);
            var read = new Net.Wire.BitReader(args.Buffer, 0, args.ByteLength);
            return Net.Requests.HandlerFor(request)(who, ref read, new Net.Wire.BitWriter());
        }

        [Fact]
        public void AVillageGuestTradesCoinForTheHostsBandageAndHisLogOutSavesHimWhereHeStoodAndSendsHisGameBackToTheMenu()
        {
            int port = 20000 + (System.Environment.ProcessId + 2100 + 8) % 20000;
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Eye;
            ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "rp" }, out string error);
            Assert.Null(error);
            ServerProcess guestGame = null;
            int Bandages(Player.CharacterInventory bag) => RP.Economy.TradeTable.Held(Interaction.BagStore.Side(bag), Modes.Rp.RpMode.SpawnBandage, RP.Items.ItemTag.None);
            int Coin(Player.CharacterInventory bag) => new RP.Glue.RpCoinWallet(bag).Denars;
            try
            {
                Assert.True(ModeFlow.BeginHost(GameModes.Find("rp"), false, (ushort)port, 8));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 40f), "the host reached " + ModeFlow.Stage);
                guestGame = ServerProcess.Start("-connect", "127.0.0.1:" + port, "-name", "Kaja");
                Net.PlayerSlot guest = null;
                Assert.True(FramesUntil(() => (guest = Net.Roster.All.FirstOrDefault(s => !s.IsLocal && s.Body != null)) != null, 40f), guestGame.Output);
                Player.PlayerMovement host = Player.PlayerMovement.Local;
                Player.PlayerMovement guestBody = (Player.PlayerMovement)guest.Body;
                var hostBag = Player.CharacterInventory.Of(host);
                var guestBag = Player.CharacterInventory.Of(guestBody);
                Assert.True(FramesUntil(() => Bandages(hostBag) == 3 && Bandages(guestBag) == 3, 10f));
                int hostCoin = Coin(hostBag), guestCoin = Coin(guestBag);

                // The host steps up to his guest and asks at the prompt on him; the guest asks back, and the table opens.
                host.transform.position = guestBody.transform.position + Vector3.right;
                guestBody.transform.Find(Modes.Rp.TradeAsk.Child).GetComponent<Modes.Rp.TradeAsk>().Interact(host, -1);
                Assert.Equal(RP.Economy.TradeWhy.Asked, Modes.Rp.PlayerTradeNet.LastWhy);
                Assert.Equal(Net.Deny.None, Asks(guest, 226, w => w.Str8(Net.Roster.Local.Account, 255)));
                Assert.NotNull(Modes.Rp.PlayerTradeNet.Current);

                // A bandage for three denars, accepted by both.
                var mine = new RP.Economy.TradeOffer();
                mine.Goods.Add(new RP.Economy.TradeLine(Modes.Rp.RpMode.SpawnBandage, RP.Items.ItemTag.None, 1));
                Modes.Rp.PlayerTradeNet.SetOffer(mine);
                Assert.Equal(RP.Economy.TradeWhy.None, Modes.Rp.PlayerTradeNet.LastWhy);
                Assert.Equal(Net.Deny.None, Asks(guest, 227, w => Modes.Rp.PlayerTradeNet.WriteOffer(w, new RP.Economy.TradeOffer { Coin = 3 })));
                Modes.Rp.PlayerTradeNet.AcceptTable();
                Assert.Equal(Net.Deny.None, Asks(guest, 228, w => w.VarU((uint)Modes.Rp.PlayerTradeNet.Table.Of(guest.Account).Version)));
                Assert.Null(Modes.Rp.PlayerTradeNet.Current);
                Assert.True(Modes.Rp.PlayerTradeNet.LastDone);
                Assert.Equal((2, hostCoin + 3), (Bandages(hostBag), Coin(hostBag)));
                Assert.Equal((4, guestCoin - 3), (Bandages(guestBag), Coin(guestBag)));

                // His pause menu's "Log out": a minute later he is saved where he stood, his body goes and his game is sent off.
                Vector2 stood = guestBody.transform.position;
                Assert.Equal(Net.Deny.None, Asks(guest, 112, w => w.Bool(true)));
                float asked = Time.unscaledTime;
                EngineHost.FixedFrameTime = 0.25f;
                Assert.True(FramesUntil(() => !Net.Roster.All.Contains(guest), 30f), guestGame.Output);
                Assert.InRange(Time.unscaledTime - asked, Modes.Rp.RpLogout.Wait - 0.5f, Modes.Rp.RpLogout.Wait + 5f);
                EngineHost.FixedFrameTime = 0f;
                Assert.True(FramesUntil(() => guestBody == null, 2f));
                Net.Persist.CharacterRecord record = Net.Persist.CharacterStore.Of(guest.Account);
                Assert.True(record?.Pos != null && Vector2.Distance(stood, record.Pos.Value) < 0.5f, "saved at " + record?.Pos);
                Assert.True(guestGame.WaitFor("You have left the valley.", 10), guestGame.Output);
                Assert.True(guestGame.WaitFor("scene MainMenu loaded", 20), guestGame.Output);
            }
            finally
            {
                EngineHost.FixedFrameTime = 0f;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Eye;
                guestGame?.Dispose();
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
            }
        }

        /// <summary>The start as a dedicated server in its own process with a fresh data folder, its output gathered and its console open for typing.</summary>
        private sealed class ServerProcess : IDisposable
        {
            private readonly System.Diagnostics.Process _process;
            private readonly System.Text.StringBuilder _output = new System.Text.StringBuilder();

            private ServerProcess(System.Diagnostics.Process process)
            {
                _process = process;
            }

            public string Output
            {
                get { lock (_output) return _output.ToString(); }
            }

            public static ServerProcess Start(params string[] flags)
            {
                var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
                psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Start.dll"));
                foreach (string f in flags) psi.ArgumentList.Add(f);
                psi.Environment["GAME_DATA"] = System.IO.Directory.CreateTempSubdirectory("game-").FullName;
                var game = new ServerProcess(System.Diagnostics.Process.Start(psi));
                game._process.OutputDataReceived += (_, e) => game.Add(e.Data);
                game._process.ErrorDataReceived += (_, e) => game.Add(e.Data);
                game._process.BeginOutputReadLine();
                game._process.BeginErrorReadLine();
                return game;
            }

            private void Add(string line)
            {
                if (line == null) return;
                lock (_output) _output.AppendLine(line);
            }

            /// <summary>Waits until the output holds the text; false when the time runs out or the process ends first.</summary>
            public bool WaitFor(string text, int seconds)
            {
                DateTime until = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < until && !_process.HasExited)
                {
                    if (Output.Contains(text)) return true;
                    System.Threading.Thread.Sleep(100);
                }
                return Output.Contains(text);
            }

            public void Type(string line)
            {
                if (_process.HasExited) return;
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            /// <summary>The exit code, or -1 when it had to be killed after the given time.</summary>
            public int Exit(int seconds)
            {
                if (!_process.WaitForExit(seconds * 1000))
                {
                    _process.Kill(true);
                    _process.WaitForExit();
                    return -1;
                }
                return _process.ExitCode;
            }

            public void Dispose()
            {
                if (!_process.HasExited) _process.Kill(true);
                _process.WaitForExit();
                _process.Dispose();
            }
        }

        /// <summary>The start as its own process, as <see cref="ModeTests.StartGame"/> runs it: lines typed at its console once a line starts with <paramref name="typeAt"/>, and stopped once one starts with <paramref name="stopAt"/>.</summary>
        private static (int Code, string Output) StartGame(int seconds, string typeAt, string typed, string stopAt, params string[] flags)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            foreach (string f in flags) psi.ArgumentList.Add(f);
            psi.Environment["GAME_DATA"] = System.IO.Directory.CreateTempSubdirectory("game-").FullName;
            using System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi);
            var output = new System.Text.StringBuilder();
            p.OutputDataReceived += (_, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                if (typeAt != null && e.Data != null && e.Data.StartsWith(typeAt))
                {
                    p.StandardInput.Write(typed);
                    p.StandardInput.Flush();
                }
                if (stopAt != null && e.Data != null && e.Data.StartsWith(stopAt))
                {
                    p.Kill(true);
                }
            };
            p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(seconds * 1000)) p.Kill(true);
            p.WaitForExit();
            lock (output) return (p.HasExited ? p.ExitCode : -1, output.ToString());
        }

        [Fact]
        public void TwoPlayersQueuedForRankedAreMatchedOnTheDuelServerThatOffersItsSlotAndTheGameJoinsIt()
        {
            string data = System.IO.Directory.CreateTempSubdirectory("studio-").FullName;
            using System.Diagnostics.Process studio = StartStudio(data);
            var heard = new System.Collections.Concurrent.ConcurrentQueue<string>();
            studio.OutputDataReceived += (_, e) => { if (e.Data != null) heard.Enqueue(e.Data); };
            int port = 20000 + (System.Environment.ProcessId + 2100 + 11) % 20000;
            // The duel server lets anyone knock, as a LAN test does: a keyed server with no list turns every player away.
            using var duel = ServerProcess.Start("-server", "-mode", "brawl", "-rules", "ranked", "-slot", "duel-1", "-listsecret", "studio-test", "-auth", "none", "-port", port.ToString());
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += BattleEye;
            try
            {
                Assert.True(FramesUntil(() => PlayAccount.Token != null && UI.Pixel.MainMenu.IsUp, 20f), "not signed in: " + PlayAccount.Problem);
                Assert.True(duel.WaitFor("[ModeFlow] Dedicated brawl: Playing", 40), duel.Output);

                // The other player's game signs in with its own Steam ticket and queues.
                using var web = new System.Net.Http.HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080") };
                string Post(string path, string json, string token)
                {
                    using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, path) { Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json") };
                    if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using var response = web.Send(request);
                    string text = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.IsSuccessStatusCode, path + ": " + text);
                    return text;
                }
                const string other = "76561197960269999";
                string ticket = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes("steam-standin-ticket|" + other + "|" + PlayAccount.Identity + "|0a1b2c"));
                string signedIn = Post("/api/play/signin", "{\"ticket\":\"" + ticket + "\",\"steamid\":\"" + other + "\",\"name\":\"Kaja\"}", null);
                string token = System.Text.Json.JsonDocument.Parse(signedIn).RootElement.GetProperty("token").GetString();
                Post("/api/ranked/queue", "{\"name\":\"Kaja\",\"protocol\":21}", token);

                // This game queues too: the studio pairs the two on the duel server, and the game joins it.
                RankedClient.Queue();
                Assert.True(FramesUntil(() => RankedClient.Opponent == "Kaja", 30f), "queue: " + RankedClient.Now + " " + RankedClient.Problem + "\n" + string.Join("\n", heard));
                Assert.True(FramesUntil(() => ModeFlow.Stage == FlowStage.Playing, 40f), "the player reached " + ModeFlow.Stage + " " + RankedClient.Now + " " + ModeFlow.LastError + "\n" + duel.Output);
                Assert.Equal(RankedClient.State.Ready, RankedClient.Now);
                Assert.True(duel.WaitFor("[join] account=steam:" + Steamworks.SteamUser.GetSteamID().m_SteamID + " ", 10), duel.Output);
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= BattleEye;
                ModeFlow.Leave();
                FramesUntil(() => !ModeFlow.Online, 5f);
                studio.Kill(true);
            }
        }
    }
}
