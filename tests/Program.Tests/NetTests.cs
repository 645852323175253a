using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Modes;
using Net;
using Net.Chat;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The dedicated server's console and two processes playing together, each run from the start.</summary>
    [Collection("Engine")]
    public class NetTests
    {
        private const int Offset = 1100;

        /// <summary>A free port for this test run: the process id plus this class's offset, then the test's own step.</summary>
        private static int Port(int step) => 20000 + (System.Environment.ProcessId + Offset + step * 7) % 20000;

        [Fact]
        public void TheServerConsoleAnswersTypedCommandsAndStops()
        {
            using var server = GameProcess.Start("-server", "-port", Port(0).ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);

            server.Type("stat");
            Assert.True(server.WaitFor("door: up to 24 players", 20), server.Output);
            server.Type("stop now");

            Assert.Equal(0, server.Exit(15));
            Assert.Contains("players 0/24", server.Output);
            Assert.Contains("The server stops now.", server.Output);
            Assert.Contains("world saved (Shutdown)", server.Output);
        }

        [Fact]
        public void AClientJoinsADedicatedServerAndGetsItsBody()
        {
            int port = Port(1);
            using var server = GameProcess.Start("-server", "-auth", "none", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);

            using (var client = GameProcess.Start("-connect", "127.0.0.1:" + port, "-name", "Bob"))
            {
                Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output);
                Assert.Contains("Client rp: Loading", client.Output);
                Assert.DoesNotContain("no body of this player's own", client.Output);

                server.Type("players");
                Assert.True(server.WaitFor("[player] rtt", 20), server.Output);
                Assert.Matches(@"Bob #1 \(steam:\d+\) \[player\] rtt \d+ ms at \(", server.Output);
                client.Kill();
            }

            Assert.True(server.WaitFor("[leave] account=", 15), server.Output);
            server.Type("stop now");
            Assert.Equal(0, server.Exit(15));
            Assert.Contains("name=Bob peer=1 roles=player", server.Output);
            Assert.DoesNotContain("no body for Bob", server.Output);
        }

        [Fact]
        public void AHostThroughTheRelayIsJoinedByItsCode()
        {
            var relay = ("RELAY_DIR", Directory.CreateTempSubdirectory("relay-").FullName);
            using var host = GameProcess.StartWith(relay, "-host", "-relay");
            Assert.True(host.WaitFor("[ModeFlow] Host rp: Playing", 30), host.Output);
            string code = Regex.Match(host.Output, @"through Relay, join code ([A-Z0-9]+)").Groups[1].Value;
            Assert.NotEmpty(code);

            using var client = GameProcess.StartWith(relay, "-join", code, "-name", "Bob");
            Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output);
            Assert.Contains("[net] joining a Relay room as steam:", client.Output);
            Assert.Contains("Client rp: Loading", client.Output);
            Assert.DoesNotContain("no body of this player's own", client.Output);
        }

        [Fact]
        public void TheWhitelistRefusesAnUnlistedClientWithTheReasonAndLetsItInOnceListedWithItsKey()
        {
            int port = Port(2);
            using var server = GameProcess.Start("-server", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);

            string steamId;
            using (var refused = GameProcess.Start("-connect", "127.0.0.1:" + port, "-name", "Bob"))
            {
                Assert.True(refused.WaitFor("[ModeFlow] failed:", 30), refused.Output);
                Assert.Contains("[ModeFlow] failed: Not on this village's list", refused.Output);
                steamId = Regex.Match(refused.Output, @"as steam:(\d+)").Groups[1].Value;
            }
            Assert.DoesNotContain("[join]", server.Output);

            server.Type("whitelist add Bob " + steamId);
            Assert.True(server.WaitFor("Join key: ", 20), server.Output);
            string key = Regex.Match(server.Output, @"Join key: ([A-Z0-9-]+)").Groups[1].Value;
            using (var listed = GameProcess.Start("-connect", "127.0.0.1:" + port, "-name", "Bob", "-key", key))
            {
                Assert.True(listed.WaitFor("Client rp: Playing", 30), listed.Output);
                Assert.True(server.WaitFor("[join] account=steam:" + steamId + " name=Bob", 15), server.Output);
            }

            server.Type("stop now");
            Assert.Equal(0, server.Exit(15));
        }

        [Fact]
        public void TheSaveCommandWritesTheWorldAndTheCharacterOfWhoIsOn()
        {
            int port = Port(3);
            using var server = GameProcess.Start("-server", "-auth", "none", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);
            string world = Path.Combine(server.Data, "Server", "worlds", "village");

            using (var client = GameProcess.Start("-connect", "127.0.0.1:" + port, "-name", "Bob"))
            {
                Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output);
                server.Type("save");
                Assert.True(server.WaitFor("world saved (Admin)", 20), server.Output);

                Assert.Contains("\"reason\":\"Admin\"", File.ReadAllText(Path.Combine(world, "world.json")));
                // The store writes off the game's thread, the characters after the world.
                string[] characters = Directory.GetFiles(Path.Combine(world, "characters"), "*.json");
                for (int i = 0; i < 50 && characters.Length == 0; i++)
                {
                    Thread.Sleep(100);
                    characters = Directory.GetFiles(Path.Combine(world, "characters"), "*.json");
                }
                Assert.Single(characters);
                Assert.Contains("\"name\": \"Bob\"", File.ReadAllText(characters[0]));
            }

            server.Type("stop now");
            Assert.Equal(0, server.Exit(15));
        }

        [Fact]
        public void AClientsSayLineReachesTheServerLogAndAnUnknownWordGoesToTheCommandsWithItsRank()
        {
            int port = Port(4);
            using var server = GameProcess.Start("-server", "-auth", "none", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);

            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            try
            {
                // The menu comes up first; the player joins from it once it stands.
                int shown = 0;
                Assert.True(Frames(() => ++shown > 5 && !Environment.Grass.Busy, 30));
                SceneCamera();
                Assert.True(ModeFlow.BeginClient(new ConnectRequest { Address = "127.0.0.1", Port = (ushort)port, Name = "Bob" }));
                Assert.True(Frames(() => ModeFlow.Stage == FlowStage.Playing, 30), "the client reached " + ModeFlow.Stage + "\n" + server.Output);

                Assert.True(ChatNet.Typed("/s good evening", ChatChannel.Ooc));
                Assert.True(Frames(() => server.Output.Contains("[chat] Say Bob"), 20), server.Output);
                Assert.Contains("[chat] Say Bob: good evening", server.Output);

                string answer = null;
                Net.Admin.GmNet.Answered += (_, text) => answer = text;
                Assert.True(ChatNet.Typed("/players", ChatChannel.Say));
                Assert.True(Frames(() => answer != null, 20), server.Output);
                Assert.Equal("Not allowed: 'players' needs helper.", answer);
            }
            finally
            {
                ModeFlow.Leave();
                Frames(() => !ModeFlow.Online, 5);
                server.Type("stop now");
                server.Exit(15);
            }
        }

        [Fact]
        public void AServerAnnouncesItselfToTheStudioListAndTheBrowserReadsItBack()
        {
            using Process studio = StartStudio(Directory.CreateTempSubdirectory("studio-").FullName);
            string title = "Test village " + Guid.NewGuid().ToString("N").Substring(0, 8);
            int port = Port(7);
            using var server = GameProcess.Start("-server", "-auth", "none", "-port", port.ToString(), "-listname", title);
            try
            {
                Assert.True(server.WaitFor("READY port=", 30), server.Output);

                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Net.Browse.ListedServer row = null;
                Assert.True(Frames(() =>
                {
                    // As the browser's panel does each frame it is open.
                    Net.Browse.ServerList.Want();
                    foreach (Net.Browse.ListedServer s in Net.Browse.ServerList.All)
                        if (s.name == title) row = s;
                    return row != null;
                }, 20), "listed: " + string.Join(", ", System.Linq.Enumerable.Select(Net.Browse.ServerList.All, s => s.name)) + "\n" + server.Output);

                Assert.Equal("rp", row.mode);
                Assert.Equal(port, row.port);
                Assert.Equal(24, row.max);
                Assert.True(row.up);
                Assert.False(row.relay);
                Assert.Equal("127.0.0.1:" + port, row.Where);

                // Stopped, the server says goodbye and its row leaves the list.
                server.Type("stop now");
                Assert.Equal(0, server.Exit(15));
                Net.Browse.ServerList.Refresh();
                int stamp = Net.Browse.ServerList.Stamp;
                Assert.True(Frames(() =>
                {
                    Net.Browse.ServerList.Want();
                    return Net.Browse.ServerList.Stamp != stamp && !System.Linq.Enumerable.Any(Net.Browse.ServerList.All, s => s.name == title);
                }, 10), server.Output);
            }
            finally
            {
                server.Kill();
                studio.Kill(true);
            }
        }

        /// <summary>The address Resources/Testing/ReportKey names for the studio server.</summary>
        private const int StudioPort = 5080;

        /// <summary>Starts the studio server's stand-in on the port the build's report key names, once the port is free.</summary>
        private static Process StartStudio(string data)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (PortTaken(StudioPort) && DateTime.UtcNow < until) Thread.Sleep(250);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            string repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs", "StudioServer"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            foreach (string a in new[] { "run", "--project", Path.Combine(repo, "stubs", "StudioServer"), "--", "--port", StudioPort.ToString(), "--data", data })
                psi.ArgumentList.Add(a);
            Process p = Process.Start(psi);
            var ready = new ManualResetEventSlim();
            p.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith("Studio server on")) ready.Set(); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            Assert.True(ready.Wait(60000), "the studio server's stand-in did not start on " + StudioPort);
            return p;
        }

        private static bool PortTaken(int port)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                return client.ConnectAsync("127.0.0.1", port).Wait(200) && client.Connected;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>The camera the game's scene holds, kept across the load, so the loading screen's grass settles.</summary>
        private static void SceneCamera()
        {
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            UnityEngine.Object.DontDestroyOnLoad(view);
        }

        /// <summary>Joins the server from the menu's join as Bob and waits for the body.</summary>
        private static void Join(int port, GameProcess server)
        {
            Assert.True(ModeFlow.BeginClient(new ConnectRequest { Address = "127.0.0.1", Port = (ushort)port, Name = "Bob" }));
            Assert.True(Frames(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 30), "the client reached " + ModeFlow.Stage + " (" + ModeFlow.LastError + ")\n" + server.Output);
        }

        /// <summary>Runs frames until the condition holds; false when the time runs out first.</summary>
        private static bool Frames(Func<bool> done, int seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (done()) return true;
                EngineHost.Frame();
            }
            return done();
        }

        /// <summary>The start as its own process with a fresh data folder, its output gathered and its standard input open for typing.</summary>
        private sealed class GameProcess : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();

            private GameProcess(Process process, string data)
            {
                _process = process;
                Data = data;
            }

            /// <summary>The process's GAME_DATA folder.</summary>
            public string Data { get; }

            public string Output
            {
                get { lock (_output) return _output.ToString(); }
            }

            public static GameProcess Start(params string[] flags) => StartWith(null, flags);

            /// <summary>Starts it with one more setting in its environment (a name and a value), or none.</summary>
            public static GameProcess StartWith((string Name, string Value)? setting, params string[] flags)
            {
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
                foreach (string f in flags) psi.ArgumentList.Add(f);
                string data = Directory.CreateTempSubdirectory("game-").FullName;
                psi.Environment["GAME_DATA"] = data;
                if (setting != null) psi.Environment[setting.Value.Name] = setting.Value.Value;
                var game = new GameProcess(Process.Start(psi), data);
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
                while (DateTime.UtcNow < until)
                {
                    if (Output.Contains(text)) return true;
                    if (_process.HasExited)
                    {
                        _process.WaitForExit();
                        return Output.Contains(text);
                    }
                    Thread.Sleep(100);
                }
                return false;
            }

            public void Type(string line)
            {
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            /// <summary>The exit code, or -1 when it had to be killed after the given time.</summary>
            public int Exit(int seconds)
            {
                if (!_process.WaitForExit(seconds * 1000))
                {
                    Kill();
                    return -1;
                }
                _process.WaitForExit();
                return _process.ExitCode;
            }

            public void Kill()
            {
                if (!_process.HasExited) _process.Kill(true);
                _process.WaitForExit();
            }

            public void Dispose()
            {
                Kill();
                _process.Dispose();
            }
        }
    }
}
