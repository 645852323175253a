using System;
using System.Reflection;
using Modes;
using Modes.Battle;
using Modes.Brawl;
using Modes.Profiles;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The modes as the start and the title menu reach them: the menu, the battle, a hosted brawl, a chest server's console, the build profiles.</summary>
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
    }
}
