using System.Reflection;
using Interaction;
using Modes;
using Modes.Profiles;
using UI.Pixel;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    /// <summary>The start, as the host runs it: the game's boot statics, the first scene, frames, the quit.</summary>
    [Collection("Engine")]
    public class StartTests
    {
        [Fact]
        public void TheStartRunsTheBootStaticsLoadsTheFirstSceneAndEndsWithTheQuitCode()
        {
            Bounties.Post("guards", "captain", "outlaw", "Outlaw", 100, 0);
            EngineHost.FixedFrameTime = 0.02f;

            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);

            Assert.Empty(Bounties.All);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(EngineHost.Frame());
            Application.Quit(3);
            Assert.False(EngineHost.Frame());
            Assert.Equal(3, EngineHost.ExitCode);
        }

        private static T Field<T>(object on, string name)
        {
            return (T)on.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(on);
        }

        /// <summary>-profile online, as the boot reads it: the title menu has ranked, the leaderboards and the mods, and each line chosen with the keys opens its screen, which Escape closes.</summary>
        [Fact]
        public void TheOnlineProfilesTitleMenuOpensRankedTheLeaderboardsAndTheMods()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-profile", "online" }, out string error);
            Assert.Null(error);
            ProfileBoot.Load(ModeArgs.Current.Profile, out string problem);
            Assert.Null(problem);
            // The title scene again, its menu laid out from the profile the boot read; the intro runs 3.65 s.
            SceneManager.LoadScene("MainMenu");
            for (int i = 0; i < 80; i++) EngineHost.Frame();
            MainMenu menu = Object.FindAnyObjectByType<MainMenu>();
            string[] items = Field<string[]>(menu, "_items");
            Assert.Equal(new[] { MenuPlan.RankedLabel, MenuPlan.LeaderboardsLabel, MenuPlan.ModsLabel, MenuPlan.SettingsLabel, MenuPlan.QuitLabel }, items[^5..]);

            foreach ((string line, System.Type screen) in new[] { (MenuPlan.RankedLabel, typeof(Modes.Brawl.RankedScreen)), (MenuPlan.LeaderboardsLabel, typeof(Modes.Brawl.LeaderboardScreen)), (MenuPlan.ModsLabel, typeof(Modding.ModsScreen)) })
            {
                for (int i = 0; i <= items.Length && items[Field<int>(menu, "_item")] != line; i++)
                {
                    InputState.Tap(KeyCode.DownArrow);
                    EngineHost.Frame();
                    EngineHost.Frame();
                }
                Assert.Equal(line, items[Field<int>(menu, "_item")]);
                InputState.Tap(KeyCode.Return);
                for (int i = 0; i < 20 && !PixelGameHost.IsOpen; i++) EngineHost.Frame();
                Assert.True(PixelGameHost.IsOpen, line + " opened nothing");
                PixelGameHost host = Object.FindAnyObjectByType<PixelGameHost>();
                Assert.IsType(screen, Field<object>(host, "_game"));

                // A screen lets the first frames' keys go by, as they may be the press that opened it.
                for (int i = 0; i < 20 && PixelGameHost.IsOpen; i++)
                {
                    InputState.Tap(KeyCode.Escape);
                    for (int f = 0; f < 5 && PixelGameHost.IsOpen; f++) EngineHost.Frame();
                }
                Assert.False(PixelGameHost.IsOpen, line + "'s screen stays up");
            }
        }
    }
}
