/*
 * Checks how the start turns a command line into a boot plan, and runs a dedicated server from the
 * start as a child process. Route parses argv into ModeArgs, keeping any parse error, and passes
 * both to BootRoute.Decide with the first registered mode as the fallback. Each case then reads
 * only the plan's action, mode, port, connect address or problem. StartGame launches Start.dll
 * under dotnet with its own temporary GAME_DATA folder and merges stdout and stderr into one
 * buffer. It returns the exit code with that text so a test can assert on logged lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using Modes;
using Xunit;

namespace Program.Tests
{
    /// <summary>The start's route: the command line, what it decides, and a dedicated server run from the start.</summary>
    [Collection("Engine")]
    public class ModeTests
    {
        /// <summary>
        /// The parse error is handed on rather than asserted, so a bad flag still yields a plan
        /// whose Problem names it.
        /// </summary>
        private static BootPlan Route(params string[] argv)
        {
            ModeArgs args = ModeArgs.Parse(argv, out string error);
            return BootRoute.Decide(args, false, GameModes.Find, GameModes.All[0], error);
        }

        [Fact]
        public void TheCommandLineChoosesHostJoinOfflineOrTheMenuWithItsProblem()
        {
            // Flag and mode names are matched regardless of case here: --Host and Brawl give a
            // Host plan for the mode whose id is brawl, on port 7010.
            BootPlan host = Route("game", "--Host", "-mode", "Brawl", "-port", "7010");
            Assert.Equal(BootAction.Host, host.Action);
            Assert.Equal("brawl", host.Mode.Info.Id);
            Assert.Equal(7010, host.Port);

            // With both -connect and -host on the line the plan is Join, and the port 7020 is
            // taken from after the bracketed IPv6 address.
            BootPlan join = Route("game", "-connect", "[::1]:7020", "-host");
            Assert.Equal(BootAction.Join, join.Action);
            Assert.Equal(7020, join.Connect.Port);

            Assert.Equal(BootAction.Offline, Route("game", "-mode", "battle").Action);
            BootPlan server = Route("game", "-server", "-mode", "brawl");
            Assert.Equal(BootAction.Dedicated, server.Action);
            Assert.Equal("brawl", server.Mode.Info.Id);

            // 70000 is above the 65535 largest port number, so the plan falls back to the campaign
            // menu and its problem names the -port flag.
            BootPlan bad = Route("game", "-port", "70000");
            Assert.Equal(BootAction.Campaign, bad.Action);
            Assert.Contains("-port", bad.Problem);
            // An unknown mode name also falls back to the menu, with a problem naming it.
            Assert.Contains("no mode called", Route("game", "-mode", "golf").Problem);
        }

        [Fact]
        public void ADedicatedServerWithABadCommandLineExitsWithTwo()
        {
            // Under -server there is no menu to fall back to, so a bad line gives an Exit plan
            // with code 2 instead of a Campaign plan.
            ModeArgs args = ModeArgs.Parse(new[] { "-server", "-host" }, out string error);
            BootPlan plan = BootRoute.Decide(args, false, GameModes.Find, GameModes.All[0], error);
            Assert.Equal(BootAction.Exit, plan.Action);
            Assert.Equal(2, plan.ExitCode);
        }

        [Fact]
        public void TheStartRunsADedicatedServerUntilItsQuitTime()
        {
            // The port is spread over 20000 to 39999 by process id, so runs in separate processes
            // on one machine are unlikely to share it.
            int port = 20000 + System.Environment.ProcessId % 20000;
            (int code, string output) = StartGame(60, "-server", "-port", port.ToString(), "-quitafter", "5");

            // The READY line reports the bound port, world and default mode; the saved line and
            // exit code 0 show that the -quitafter shutdown path ran to the end.
            Assert.Contains($"READY port={port} world=village mode=rp", output);
            Assert.Contains("world saved (Shutdown)", output);
            Assert.Equal(0, code);
        }

        /// <summary>Runs the start as its own process, as a player's command line does, with a fresh data folder.</summary>
        internal static (int Code, string Output) StartGame(int seconds, params string[] flags)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            foreach (string f in flags) psi.ArgumentList.Add(f);
            // A fresh temporary folder for each run keeps saves and settings from one run out of
            // the next.
            psi.Environment["GAME_DATA"] = Directory.CreateTempSubdirectory("game-").FullName;
            using Process p = Process.Start(psi);
            var output = new System.Text.StringBuilder();
            // Both handlers run on thread-pool threads, so appends lock on the builder; the null
            // Data that ends each stream appends one empty line.
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // After the timeout the whole process tree is killed; the unbounded WaitForExit then
            // also waits for the redirected streams to drain, so the buffer is complete.
            if (!p.WaitForExit(seconds * 1000)) p.Kill(true);
            p.WaitForExit();
            // -1 stands for a process that has not exited; the lock keeps a late handler from
            // appending while the text is read.
            lock (output) return (p.HasExited ? p.ExitCode : -1, output.ToString());
        }
    }
}
