using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UI.Pixel;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Program.Tests
{
    /// <summary>The pixel screens, the dialogue and the minigames, through the game's own code.</summary>
    [Collection("Engine")]
    public class UiTests
    {
        private readonly ITestOutputHelper _out;

        public UiTests(ITestOutputHelper output)
        {
            _out = output;
        }

        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.Frame();
        }

        private static void Tap(KeyCode key)
        {
            InputState.Tap(key);
            Frames(2);
        }

        private static T Field<T>(object on, string name)
        {
            return (T)on.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(on);
        }

        [Fact]
        public void UiShotsFromTheStartWritesTheMenusAndLoadoutPagesAsPngs()
        {
            string dir = Directory.CreateTempSubdirectory("uishots-").FullName;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            psi.ArgumentList.Add("-uishots");
            psi.ArgumentList.Add(dir);
            psi.Environment["GAME_DATA"] = Directory.CreateTempSubdirectory("game-").FullName;
            using Process p = Process.Start(psi);
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The whole run writes hundreds of full-screen frames of the loadouts tour after these,
            // and takes minutes; the pages the shots begin with are what is read back here.
            string[] names = { "1_menu", "2_multiplayer", "3_loadouts", "3_loadouts_weapons", "3_loadouts_deck" };
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < 120 && !p.HasExited && !File.Exists(Path.Combine(dir, "loadouts_tour", "0000.png")))
            {
                System.Threading.Thread.Sleep(200);
            }
            bool running = !p.HasExited;
            if (running) p.Kill(true);
            p.WaitForExit();

            Assert.True(running);
            foreach (string name in names)
            {
                var shot = new Texture2D(2, 2);
                Assert.True(shot.LoadImage(File.ReadAllBytes(Path.Combine(dir, name + ".png"))), name);
                Assert.Equal(0, shot.width % 3);
                Assert.Equal(0, shot.height % 3);
                Assert.True(shot.width >= 1440 && shot.height >= 810, name);
                Color32[] px = shot.GetPixels32();
                Assert.Contains(px, c => c.r != px[0].r || c.g != px[0].g || c.b != px[0].b);
            }
        }

        [Fact]
        public void TheTitleMenuListsItsEntriesAndSettingsOpensTheSettings()
        {
            Boot();
            // The intro runs 3.65 s; a key pressed before then only skips it.
            Frames(80);
            MainMenu menu = UnityEngine.Object.FindAnyObjectByType<MainMenu>();
            Assert.True(MainMenu.IsUp);
            string[] items = Field<string[]>(menu, "_items");
            _out.WriteLine(string.Join("|", items));
            Assert.Contains("Settings", items);
            Assert.Contains("Quit", items);

            // Up from the first entry wraps to Quit, and once more reaches Settings.
            Tap(KeyCode.UpArrow);
            Tap(KeyCode.UpArrow);
            Assert.Equal("Settings", items[Field<int>(menu, "_item")]);
            Assert.False(PauseMenu.IsOpen);
            Tap(KeyCode.Return);

            Assert.True(PauseMenu.IsOpen);
        }

        [Fact]
        public void AConversationShowsItsChoicesAndTheChosenBranchSpeaksNext()
        {
            Boot();
            Frames(2);
            Dialogue.DialogueScript script = ScriptableObject.CreateInstance<Dialogue.DialogueScript>();
            script.name = "Miller";
            script.source = "=== start ===\n"
                + "Miller: \"Flour or bread?\"\n"
                + "* \"Flour.\"\n"
                + "    <<set $bought = \"flour\">>\n"
                + "* \"Bread.\"\n"
                + "    <<set $bought = \"bread\">>\n"
                + "<<if $bought == \"bread\">>\n"
                + "Miller: \"Bread it is.\"\n"
                + "<<else>>\n"
                + "Miller: \"Flour it is.\"\n"
                + "<<endif>>\n"
                + "-> END\n";
            script.Compile();

            Dialogue.Conversation talk = Dialogue.DialogueManager.Play(script);
            Assert.NotNull(talk);
            Frames(10);
            // Return finishes the writing of the line, or moves on once it is written.
            for (int i = 0; i < 6 && (talk.Choices == null || talk.Choices.Count == 0); i++)
            {
                Tap(KeyCode.Return);
                Frames(6);
            }
            Assert.Equal(2, talk.Choices.Count);

            Tap(KeyCode.Alpha2);
            Frames(8);
            Assert.Equal("Bread it is.", talk.Line.Text);
        }

        [Fact]
        public void AHazardRoundThrownWithTheKeysSettlesThePotWithThePlayer()
        {
            Boot();
            Frames(2);
            var game = new Games.HazardGame(new[] { "Matej", "Ondrej" }, 7);
            int paid = 0;
            game.PlayerCoin += groschen => paid += groschen;
            int mine = game.CoinsOf(0);
            int table = game.CoinsOf(0) + game.CoinsOf(1) + game.CoinsOf(2);
            PixelGameHost.Show(game);
            Assert.True(PixelGameHost.IsOpen);

            bool staked = false;
            for (int turn = 0; turn < 40 && !(staked && game.PotCoins == 0); turn++)
            {
                // Space stakes or covers on its press; held, it winds the throw, and let go, it throws.
                InputState.Press(KeyCode.Space);
                Frames(6);
                InputState.Release(KeyCode.Space);
                Frames(12);
                staked |= game.PotCoins > 0;
            }
            Frames(30);

            Assert.True(staked);
            Assert.Equal(0, game.PotCoins);
            Assert.Equal(mine + paid, game.CoinsOf(0));
            Assert.NotEqual(0, paid);
            Assert.Equal(table, game.CoinsOf(0) + game.CoinsOf(1) + game.CoinsOf(2));
        }
    }
}
