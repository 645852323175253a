/*
 * Drives the game from xUnit in two ways. Some tests launch Start.dll as a child process with the
 * game's own flags and a data folder of its own, then read back the exit code, the log and the
 * files it wrote. Others boot the engine inside this process through EngineHost and pump its
 * frames by hand, feeding input through InputState. Several tests also run the StudioServer
 * project on a fixed port and poll its data folder for what the game uploaded. Process-wide state
 * is set per test and, where saved first, restored in finally blocks: the GAME_DATA, STEAM_USER_ID
 * and STEAM_DATA_DIR variables, engine statics and the fixed frame time. The "Engine" collection
 * keeps xUnit from running any of these tests alongside each other, which that shared state
 * requires.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Modes.Brawl;
using Net;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Reports;
using UnityEngine;
using Xunit;
using Zenrilin;

namespace Program.Tests
{
    /// <summary>Core and the rest: reports, firearms, animals and the game-master tool, through the game's own code.</summary>
    [Collection("Engine")]
    public class CoreTests
    {
        /// <summary>The address Resources/Testing/ReportKey names for the studio server.</summary>
        private const int StudioPort = 5080;

        /// <summary>A component whose frame throws, as a fault in the game's code does.</summary>
        private class Faulty : MonoBehaviour
        {
            /// <summary>
            /// Shared by every Faulty instance. The fault test sets it to a fresh GUID so that the
            /// thrown message, and the report built from it, can be told apart from reports that
            /// other runs post to the same server.
            /// </summary>
            public static string Token = "";

            /// <summary>
            /// Throws on every frame the component is alive, which is why the test destroys it
            /// right after one frame and so counts on a single exception report.
            /// </summary>
            private void Update()
            {
                throw new InvalidOperationException("a fault in the frame " + Token);
            }
        }

        /// <summary>
        /// Walks up from the test binaries' folder, one parent at a time, until it finds a folder
        /// that holds stubs/StudioServer. It returns null once GetDirectoryName runs past the root
        /// without a match.
        /// </summary>
        private static string RepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "StudioServer")))
            {
                // TrimEnd drops a trailing slash first, since GetDirectoryName("/a/b/") gives
                // "/a/b" and the loop would never climb.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        /// <summary>
        /// A port counts as taken when a TCP connect to it on the loopback address completes within
        /// 200 ms. A refused connect surfaces from Wait as an AggregateException and reads as free,
        /// and so does a connect that does not finish in time.
        /// </summary>
        private static bool PortTaken(int port)
        {
            try
            {
                using var client = new TcpClient();
                return client.ConnectAsync("127.0.0.1", port).Wait(200) && client.Connected;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>Starts the studio server's stand-in on the port the build's report key names, once the port is free.</summary>
        private static Process StartStudio(string data)
        {
            // Polls every 250 ms for up to 30 s so that a studio server killed by an earlier test
            // can release the port. After that the start goes ahead anyway, and the readiness wait
            // below decides.
            var watch = Stopwatch.StartNew();
            while (PortTaken(StudioPort) && watch.Elapsed.TotalSeconds < 30) System.Threading.Thread.Sleep(250);
            // Both streams are redirected and both are read below, so neither pipe's buffer can
            // fill and stall the child.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // dotnet run builds and starts the project. The arguments after "--" go to the server
            // itself: the port, and the folder whose reports, accounts, text and log subfolders
            // the tests read and write.
            foreach (string a in new[] { "run", "--project", Path.Combine(RepoRoot(), "stubs", "StudioServer"), "--", "--port", StudioPort.ToString(), "--data", data })
                psi.ArgumentList.Add(a);
            Process p = Process.Start(psi);
            var ready = new System.Threading.ManualResetEventSlim();
            // Readiness is the server's own line starting with "Studio server on". The handler
            // runs on a thread-pool thread, so it signals the waiting test thread through the
            // event.
            p.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith("Studio server on")) ready.Set(); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Waits up to 60 s, since dotnet run may first have to build the project.
            Assert.True(ready.Wait(60000), "the studio server's stand-in did not start on " + StudioPort);
            // The caller owns the process and must kill it, tree included, in its finally block.
            return p;
        }

        /// <summary>Runs the start as a process with the game's own flags and a fresh data folder; the exit code and what it logged.</summary>
        private static (int code, string log) RunStart(int seconds, params string[] flags)
        {
            // Each call gets a new temporary data folder, so no run sees settings, logs or reports
            // left by another.
            return RunStartIn(Directory.CreateTempSubdirectory("game-").FullName, seconds, flags);
        }

        /// <summary>Runs the start as a process with <paramref name="game"/> as its data folder; its exit code and what it logged, once it quit by itself.</summary>
        internal static (int code, string log) RunStartIn(string game, int seconds, params string[] flags)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            foreach (string flag in flags) psi.ArgumentList.Add(flag);
            // GAME_DATA is set only in the child's environment, and this process's own variable is
            // left as it was.
            psi.Environment["GAME_DATA"] = game;
            var log = new System.Text.StringBuilder();
            using Process p = Process.Start(psi);
            // Both handlers append under one lock because they fire on separate threads and
            // StringBuilder is not thread-safe. The null Data sent at end of stream appends an
            // empty line.
            p.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // On timeout the whole process tree is killed and waited on before the test fails, so
            // no game keeps running, or keeps holding its port, into later tests. The failure
            // message carries everything logged so far.
            if (!p.WaitForExit(seconds * 1000))
            {
                p.Kill(true);
                p.WaitForExit();
                lock (log) Assert.Fail("the run did not quit in " + seconds + " s:\n" + log);
            }
            // The parameterless WaitForExit also waits until the redirected streams are drained,
            // so the log is complete when it is returned.
            p.WaitForExit();
            lock (log) return (p.ExitCode, log.ToString());
        }

        [Fact]
        public void TheBenchFromTheStartTimesTheHostedVillageAndLogsItsFigures()
        {
            // Hosted, the village's player is made with his camera, so the world settles around it
            // (a campaign run here has no scene player, and its load waits out the grass).
            (int code, string log) = RunStart(90, "-bench", "1", "-host", "-port", "28011");

            // A clean exit with code 0 means the bench ran to its end and quit by itself.
            Assert.Equal(0, code);
            // The groups are 1 the frame count, 2 the seconds, 3 the average fps and 4 the 1% low.
            // A line such as "[Bench] High, 100 % drawn, 1280x720 | 540 frames in 9.0 s | avg 60.0
            // fps (16.7 ms) | 1% low 45.1 fps" gives 540 and 9.0.
            System.Text.RegularExpressions.Match figures = System.Text.RegularExpressions.Regex.Match(log,
                @"\[Bench\] High, 100 % drawn, \d+x\d+ \| (\d+) frames in ([\d.]+) s \| avg ([\d.]+) fps \([\d.]+ ms\) \| 1% low ([\d.]+) fps");
            // The whole log is the failure message, so a missing or changed figures line shows
            // what the run printed instead.
            Assert.True(figures.Success, log);
            Assert.True(int.Parse(figures.Groups[1].Value) > 0);
            // Parsed with the invariant culture so that the dot reads as a decimal point whatever
            // the machine's culture. At least one second must have been timed and at least one
            // frame counted.
            Assert.True(double.Parse(figures.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) >= 1.0);
        }

        [Fact]
        public void ARecordJobFromTheStartWritesItsVideoItsStillsAndItsReport()
        {
            // Each record test writes its job into a temporary folder. Paths go into the JSON with
            // forward slashes, because a Windows backslash would start an escape sequence inside a
            // JSON string.
            string dir = Directory.CreateTempSubdirectory("record-").FullName;
            string job = Path.Combine(dir, "job.json");
            // Three frames make a video through ffmpeg, their stills kept beside it.
            File.WriteAllText(job, "{\"name\":\"still\",\"outDir\":\"" + Path.Combine(dir, "out").Replace("\\", "/")
                + "\",\"ffmpeg\":\"ffmpeg\",\"pngs\":true,\"frames\":3,\"width\":64,\"height\":36,\"settle\":0.5,\"loadWait\":40,\"at\":[3,2],\"hour\":12}");

            (int code, string log) = RunStart(90, "-record", job, "-host", "-port", "28012");

            // The log is the failure message, so a failed record shows what the game printed.
            Assert.True(code == 0, log);
            // The report is matched as formatted text, with a space after each colon, so a change
            // in how it is serialised breaks these checks.
            string report = File.ReadAllText(Path.Combine(dir, "out", "still.json"));
            Assert.Contains("\"ok\": true", report);
            Assert.Contains("\"frames\": 3", report);
            byte[] video = File.ReadAllBytes(Path.Combine(dir, "out", "still.mp4"));
            // An MP4 file begins with a box whose type, at bytes 4 to 7, reads ftyp. This checks
            // that ffmpeg produced the container without decoding any video.
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(video, 4, 4));
            // LoadImage replaces the texture's 2x2 size with the PNG's own, so width and height
            // afterwards show the job's 64 by 36 for the first still, frame 0000.
            var still = new Texture2D(2, 2);
            Assert.True(still.LoadImage(File.ReadAllBytes(Path.Combine(dir, "out", "still_f0000.png"))));
            Assert.Equal(64, still.width);
            Assert.Equal(36, still.height);
        }

        [Fact]
        public void ARecordJobWhoseFfmpegQuitsEarlyStillEndsWithItsReport()
        {
            // "true" as the ffmpeg command runs a program that exits at once without reading its
            // input. The pipe therefore closes while most of the 200 frames are still to be
            // written.
            string dir = Directory.CreateTempSubdirectory("record-").FullName;
            string job = Path.Combine(dir, "job.json");
            // The job's ffmpeg quits at once, as one does that refuses its input, and more frames follow
            // than the frame queue holds.
            File.WriteAllText(job, "{\"name\":\"quit\",\"outDir\":\"" + dir.Replace("\\", "/")
                + "\",\"ffmpeg\":\"true\",\"frames\":200,\"width\":16,\"height\":16,\"settle\":0.2,\"loadWait\":40}");

            (int code, string log) = RunStart(90, "-record", job, "-host", "-port", "28017");

            // Exit code 2, ok false and a reason that starts with "frames: " are how a failed job
            // must end. The report is still written, to the folder named in outDir.
            Assert.True(code == 2, log);
            string report = File.ReadAllText(Path.Combine(dir, "quit.json"));
            Assert.Contains("\"ok\": false", report);
            Assert.Contains("\"why\": \"frames: ", report);
        }

        [Fact]
        public void ARecordJobWithNoOutputFolderWritesItsReportWhereItRuns()
        {
            string dir = Directory.CreateTempSubdirectory("record-").FullName;
            string job = Path.Combine(dir, "job.json");
            // The job leaves outDir out, so its files go to the folder the run starts in, this one's.
            string name = "nodir" + Guid.NewGuid().ToString("N");
            // With no outDir, both the report and the CSV that "bench" writes land in the child's
            // working directory. The child inherits that directory from this process, so the
            // relative paths used here reach the files.
            File.WriteAllText(job, "{\"name\":\"" + name + "\",\"bench\":true,\"frames\":1,\"width\":16,\"height\":16,\"settle\":0.2,\"loadWait\":40}");
            try
            {
                (int code, string log) = RunStart(90, "-record", job, "-host", "-port", "28018");

                Assert.True(code == 0, log);
                Assert.Contains("\"ok\": true", File.ReadAllText(name + ".json"));
            }
            finally
            {
                // File.Delete does not throw when the file is missing, so this cleanup also works
                // after a run that wrote nothing.
                File.Delete(name + ".json");
                File.Delete(name + "_frames.csv");
            }
        }

        [Fact]
        public void AFaultInTheFrameAndABugReportReachTheStudioServer()
        {
            string data = Directory.CreateTempSubdirectory("studio-").FullName;
            string game = Directory.CreateTempSubdirectory("game-").FullName;
            // GAME_DATA is changed for this whole process, because the engine boots inside it. The
            // old value is put back in finally.
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", game);
            using Process studio = StartStudio(data);
            try
            {
                // Each frame advances game time by 0.1 s whatever the wall clock does, so the 80
                // frames below are eight seconds of play.
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // Fails early when the build's report address does not point at the local server
                // started above.
                Assert.Equal("http://127.0.0.1:" + StudioPort, GameReports.Url);
                Faulty.Token = Guid.NewGuid().ToString("N");
                var faulty = new GameObject("faulty").AddComponent<Faulty>();
                // One frame runs Faulty.Update once, and its exception is what the game must
                // report. The object is destroyed right after so that no further faults follow.
                EngineHost.Frame();
                UnityEngine.Object.Destroy(faulty.gameObject);
                // A player's bug, through the report key and its window: typed, the first kind ticked, sent.
                for (int i = 0; i < 80; i++) EngineHost.Frame();
                InputState.Tap(Core.Controls.Key(Core.Control.Report));
                // The report key must open the window within five seconds of wall-clock frames.
                Assert.True(FramesUntil(() => UI.Pixel.ReportWindow.IsOpen, 5f));
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                // Typed through the Input System keyboard as text input, with the token appended
                // so this bug report can be found among others.
                UnityEngine.InputSystem.Keyboard.current.Type("the sword went through the wall " + Faulty.Token);
                // RightArrow picks the category. Then Control is held across the Return tap and
                // released three frames later, so the send chord is seen on a frame where both
                // keys are down.
                InputState.Tap(KeyCode.RightArrow);
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                InputState.Press(KeyCode.LeftControl);
                InputState.Tap(KeyCode.Return);
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                InputState.Release(KeyCode.LeftControl);

                // The server stores each report it receives as a JSON file under reports in its
                // data folder.
                string folder = Path.Combine(data, "reports");
                string[] ours = Array.Empty<string>();
                var watch = Stopwatch.StartNew();
                // Frames keep running while waiting, since the game sends during its frames. The
                // short sleep lets real time pass for the network. Only files that contain this
                // run's token are counted, so reports from other runs on the same port are
                // ignored.
                while (watch.Elapsed.TotalSeconds < 15 && ours.Length < 2)
                {
                    EngineHost.Frame();
                    System.Threading.Thread.Sleep(5);
                    if (Directory.Exists(folder))
                        ours = Directory.GetFiles(folder, "*.json").Select(File.ReadAllText).Where(s => s.Contains(Faulty.Token)).ToArray();
                }

                Assert.Equal(2, ours.Length);
                // The fault arrives as an exception report that carries the thrown message.
                Assert.Contains(ours, s => s.Contains("\"kind\":\"exception\"") && s.Contains("a fault in the frame"));
                // The bug arrives as a bug report in the Broken category, with a shot attached and
                // the typed text.
                Assert.Contains(ours, s => s.Contains("\"kind\":\"bug\"") && s.Contains("\"category\":\"Broken\"") && s.Contains("\"shot\":") && s.Contains("the sword went through the wall"));
            }
            finally
            {
                studio.Kill(true);
                System.Environment.SetEnvironmentVariable("GAME_DATA", before);
            }
        }

        /// <summary>A scripted shot whose frame holds the main thread longer than the hang watch allows.</summary>
        public sealed class StalledShot : Recording.IShot
        {
            /// <summary>
            /// Every member except Frame does nothing. Aim and Size return false and leave their
            /// outputs at their defaults.
            /// </summary>
            public void Setup() { }
            public void Begin() { }
            public void Tick() { }
            /// <summary>
            /// Five seconds of sleep on whichever thread calls Frame, which for a recording is the
            /// game's main thread.
            /// </summary>
            public void Frame(int n) => System.Threading.Thread.Sleep(5000);
            public void End() { }
            public bool Aim(out Vector2 at) { at = default; return false; }
            public bool Size(out float size) { size = 0f; return false; }
        }

        [Fact]
        public void AMainThreadThatStopsIsWrittenToHangTxt()
        {
            string dir = Directory.CreateTempSubdirectory("record-").FullName;
            // A data folder chosen here, not inside RunStart, so hang.txt can be found after the
            // run.
            string game = Directory.CreateTempSubdirectory("game-").FullName;
            // The "shot" entry is this test assembly's own path, written with forward slashes to
            // keep the JSON string free of escapes. The recording child loads StalledShot from it.
            string job = Path.Combine(dir, "job.json");
            // The job's plug-in is this assembly: its shot stalls in its frame.
            File.WriteAllText(job, "{\"name\":\"stall\",\"outDir\":\"" + dir.Replace("\\", "/") + "\",\"frames\":1,\"width\":16,\"height\":16,"
                + "\"settle\":0.2,\"loadWait\":40,\"shot\":\"" + typeof(StalledShot).Assembly.Location.Replace("\\", "/") + "\"}");

            (int code, string log) = RunStartIn(game, 90, "-record", job, "-host", "-port", "28014");

            // Neither the exit code nor the log is checked, only that the hang was written down.
            // The log is the failure message when the file is missing.
            string hang = Path.Combine(game, "hang.txt");
            Assert.True(File.Exists(hang), log);
            string said = File.ReadAllText(hang);
            // The file must say both that the main thread stopped ending frames and that the
            // thread was aborted.
            Assert.Contains("the main thread has ended no frame for", said);
            Assert.Contains("aborting it", said);
        }

        /// <summary>
        /// Pumps engine frames until the condition holds or the wall-clock limit passes, then
        /// returns the condition once more, so a condition met on the last frame still counts. The
        /// limit is in real seconds, while each frame's game time is EngineHost.FixedFrameTime: at
        /// 0.25, a 30 s wait can cover far more than 30 s of play.
        /// </summary>
        private static bool FramesUntil(Func<bool> done, float seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds) EngineHost.Frame();
            return done();
        }

        /// <summary>
        /// Counts the gzip'd JSON pieces in one kind's folder, or 0 while that folder does not
        /// exist yet. The game keeps kinds such as BalanceLog under its data folder, and the studio
        /// server files them under lower-case names under its own.
        /// </summary>
        private static int Stored(string data, string kind)
        {
            string folder = Path.Combine(data, kind);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json.gz").Length : 0;
        }

        [Fact]
        public void ThePlayAndBalanceLogsOfAFightAreWrittenAndSentToTheStudioServer()
        {
            string data = Directory.CreateTempSubdirectory("studio-").FullName;
            string game = Directory.CreateTempSubdirectory("game-").FullName;
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            // Both folders are fresh, so any piece counted below was written by this test.
            System.Environment.SetEnvironmentVariable("GAME_DATA", game);
            using Process studio = StartStudio(data);
            try
            {
                // A quarter second of play a frame.
                EngineHost.FixedFrameTime = 0.25f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // A hosted brawl, and a fight in it.
                Modes.ModeArgs.Current = Modes.ModeArgs.Parse(new[] { "game", "-host", "-mode", "brawl", "-map", "ring", "-rules", "ffa" }, out string error);
                Assert.Null(error);
                // Hosts the brawl on port 28013, which no other test here uses, with 16 as the
                // last argument.
                Assert.True(Modes.ModeFlow.BeginHost(Modes.GameModes.Find("brawl"), false, 28013, 16));
                // Thirty wall-clock seconds for the host to reach Playing with a local body
                // spawned. The stage reached is in the message.
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing && Player.PlayerMovement.Local != null, 30f), "the host reached " + Modes.ModeFlow.Stage);
                Player.PlayerMovement body = Player.PlayerMovement.Local;
                // The loadout screen a brawler spawns into, left with Escape.
                InputState.Tap(KeyCode.Escape);
                // Controls stay blocked while the loadout screen is up, and walking only works
                // once they are free.
                Assert.True(FramesUntil(() => !Core.Controls.Blocked, 10f));
                InputState.Press(Core.Controls.Key(Core.Control.MoveRight));
                // Twenty frames at 0.25 s are five seconds of walking right, followed by as long
                // standing still.
                for (int i = 0; i < 20; i++) EngineHost.Frame();
                InputState.Release(Core.Controls.Key(Core.Control.MoveRight));
                for (int i = 0; i < 20; i++) EngineHost.Frame();
                // Damage far past any health kills the local body. Its own hurtbox is given as the
                // part hit, with a cut as the wound.
                body.Health.Damage(10000f, Vector2.left, Core.Enums.DamageType.Physical, 0f, null, body.GetComponentInChildren<Player.Hurtbox>(), Player.WoundKind.Cut);
                for (int i = 0; i < 10; i++) EngineHost.Frame();
                // Leaving ends the fight, which closes its balance piece.
                Modes.ModeFlow.Leave();

                // Leaving closes the fight's balance piece: it is written off the game's thread, and sent five seconds of play after it closed.
                Assert.True(FramesUntil(() => !Modes.ModeFlow.Online, 10f), "the host stays online");
                var written = Stopwatch.StartNew();
                while (Stored(game, "BalanceLog") == 0 && Stored(data, "balancelog") == 0 && written.Elapsed.TotalSeconds < 30) System.Threading.Thread.Sleep(100);
                // Fails when nothing was written at all within 30 s, as distinct from written but
                // not sent.
                Assert.True(Stored(game, "BalanceLog") > 0 || Stored(data, "balancelog") > 0, "no balance piece was written");
                // Frames now drive the upload. At 0.25 s a frame, the five seconds after the piece
                // closed are 20 frames.
                Assert.True(FramesUntil(() => Stored(data, "balancelog") > 0, 60f), $"balance {Stored(data, "balancelog")}, kept {Stored(game, "BalanceLog")}");

                // A second a frame from here: the play log uploads on its own clock, thirty seconds into the run and then every five minutes.
                EngineHost.FixedFrameTime = 1f;
                // At one second a frame, the thirty seconds into the run are thirty frames, well
                // inside the 60 s wall-clock limit.
                Assert.True(FramesUntil(() => Stored(data, "playlog") > 0, 60f), $"play {Stored(data, "playlog")}, kept {Stored(game, "PlayLog")}");
            }
            finally
            {
                // Leave again so that a host left running by a failed assertion does not carry
                // into the next test.
                Modes.ModeFlow.Leave();
                studio.Kill(true);
                System.Environment.SetEnvironmentVariable("GAME_DATA", before);
            }
        }

        [Fact]
        public void APieceOfPlayInTheWorldIsWrittenToThePerformanceLogAndSentToTheStudioServer()
        {
            string data = Directory.CreateTempSubdirectory("studio-").FullName;
            string game = Directory.CreateTempSubdirectory("game-").FullName;
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", game);
            using Process studio = StartStudio(data);
            try
            {
                // What a fresh process starts from, which earlier tests in this one leave behind: the log's
                // folder under their data folder, their open piece, and the flag of a load they left covered.
                const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
                // Private statics are reached by name, so renaming _folder or _loadFrom makes
                // GetField return null and these lines throw. Nulling _folder lets the log take
                // its folder afresh under the new GAME_DATA.
                typeof(PerfLog).GetField("_folder", hidden).SetValue(null, null);
                // Forget drops any piece that an earlier test left open in this process.
                PerfLog.Forget();
                // Setting -1d here clears the covered load that an earlier test left behind.
                typeof(Environment.BuildTimes).GetField("_loadFrom", hidden).SetValue(null, -1d);
                // A quarter second of play a frame.
                EngineHost.FixedFrameTime = 0.25f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // Fifteen seconds in the world: the performance log measures only there, a row each ten.
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
                // Sixty frames at 0.25 s are the fifteen seconds in the world, enough for at least
                // one ten-second row.
                for (int i = 0; i < 60; i++) EngineHost.Frame();
                // Back to the menu: the piece ends, is written, and goes out.
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");

                // The switch to the menu must get a piece to the server within 30 wall-clock
                // seconds of frames.
                Assert.True(FramesUntil(() => Stored(data, "perflog") > 0, 30f), "nothing stored");
                // Once sent, the local copy must be gone. This reads the PerfLog folder under the
                // game's data folder, which writing the piece made.
                Assert.True(FramesUntil(() => Directory.GetFiles(Path.Combine(game, "PerfLog"), "*.json.gz").Length == 0, 10f), "the piece was kept after it was sent");
                // The first stored piece is unpacked through GZipStream and parsed as JSON, so its
                // contents are checked, not just its presence.
                using var gz = new System.IO.Compression.GZipStream(File.OpenRead(Directory.GetFiles(Path.Combine(data, "perflog"), "*.json.gz")[0]), System.IO.Compression.CompressionMode.Decompress);
                JObject piece = JObject.Parse(new StreamReader(gz).ReadToEnd());
                Assert.Equal("MainMenu", (string)piece["scene"]);
                Assert.NotEmpty((JArray)piece["rows"]);
                // The first row's "n" must be at least 30.
                Assert.True((int)piece["rows"][0]["n"] >= 30);
            }
            finally
            {
                studio.Kill(true);
                System.Environment.SetEnvironmentVariable("GAME_DATA", before);
            }
        }

        /// <summary>Hands a request to the world process's handler for its code, as a session does, and reads the reason it gives.</summary>
        private static Deny Ask(byte code, PlayerSlot who, BitWriter args, out string why)
        {
            // The handler writes its answer into reply. When it writes anything, the reason string
            // comes first.
            var reply = new BitWriter();
            // A fresh reader over args on every call, so one writer can be asked with more than
            // once and is always read from its start.
            var reader = new BitReader(args.Buffer, 0, args.ByteLength);
            // The handler takes the reader by ref, as a session passes it, and its Deny result is
            // the verdict.
            Deny deny = Requests.HandlerFor(code)(who, ref reader, reply);
            var back = new BitReader(reply.Buffer, 0, reply.ByteLength);
            // An empty reply gives a null reason. Str8 is read with 120 as its argument.
            why = reply.ByteLength > 0 ? back.Str8(120) : null;
            return deny;
        }

        [Fact]
        public void TheGameMastersToolServesItsAccountOnlyOnceTheLoginGrantsIt()
        {
            string before = System.Environment.GetEnvironmentVariable("STEAM_USER_ID");
            // This process's user becomes the one ZenrilinGate names, and the seat below carries
            // its Account. Between the two halves of the test, only the grant changes.
            System.Environment.SetEnvironmentVariable("STEAM_USER_ID", ZenrilinGate.SteamText);
            try
            {
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                EngineHost.Frame();
                // A local seat on peer 1 with the gate's account, built as a session would hand it
                // to the handlers.
                var seat = new PlayerSlot { Peer = 1, Account = ZenrilinGate.Account, Name = "gm", IsLocal = true };
                var enter = new BitWriter();
                var look = new BitWriter();
                // Two floats, 12 then -4, as the arguments of the request sent under code 194.
                look.F32(12f);
                look.F32(-4f);

                // With only the royalguard grant heard, code 192 is refused as not his to use.
                // Code 194 is refused because the tool was never entered.
                Grants.Heard(new JArray("royalguard"));
                Assert.Equal(Deny.NotAllowed, Ask(192, seat, enter, out string why));
                Assert.Equal("Not yours to use.", why);
                Assert.Equal(Deny.NotAllowed, Ask(194, seat, look, out why));
                Assert.Equal("Zenrilin is not on.", why);

                // Once zenrilin is heard, the same seat gets Deny.None for both codes, and the
                // same look buffer is reread from its start by Ask.
                Grants.Heard(new JArray("zenrilin"));
                Assert.Equal(Deny.None, Ask(192, seat, enter, out _));
                Assert.Equal(Deny.None, Ask(194, seat, look, out _));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("STEAM_USER_ID", before);
            }
        }
        [Fact]
        public void ALanguagePackFetchedFromTheStudioServerIsWhatLocSays()
        {
            string data = Directory.CreateTempSubdirectory("studio-").FullName;
            // The team's German pack, as the studio server keeps it.
            Directory.CreateDirectory(Path.Combine(data, "text"));
            // The pack's format comes from Core.StudioText.Format, so the file matches what this
            // build reads. Each ui entry maps the English text in "en" to its German in "to".
            File.WriteAllText(Path.Combine(data, "text", "de.json"),
                "{\"format\":\"" + Core.StudioText.Format + "\",\"lang\":\"de\",\"name\":\"German\",\"native\":\"Deutsch\","
                + "\"text\":{\"ui\":[{\"en\":\"The arena\",\"to\":\"Die Arena\"}]}}");
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            // A fresh game data folder holds no pack, so "Die Arena" can only come from the
            // server.
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            using Process studio = StartStudio(data);
            try
            {
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                EngineHost.Frame();
                // Picked in the settings.
                Core.Loc.Language = "de";
                var watch = Stopwatch.StartNew();
                // Frames run while waiting because the fetch completes during them. The loop ends
                // only when the translation works and "de" is in the list of languages, or after
                // 10 s.
                while (watch.Elapsed.TotalSeconds < 10 && (Core.Loc.T("The arena") != "Die Arena" || Array.IndexOf(Core.Loc.Languages, "de") < 0))
                {
                    EngineHost.Frame();
                    System.Threading.Thread.Sleep(5);
                }
                Assert.Equal("Die Arena", Core.Loc.T("The arena"));
                Assert.Contains("de", Core.Loc.Languages);
            }
            finally
            {
                studio.Kill(true);
                System.Environment.SetEnvironmentVariable("GAME_DATA", before);
            }
        }

        [Fact]
        public void TheFirstKillWinsItsAchievementAndTheRoadCountsUpItsStatOnSteam()
        {
            string before = System.Environment.GetEnvironmentVariable("STEAM_DATA_DIR");
            // A fresh Steam data folder, so no achievement or stat starts out won. The old value
            // is restored in finally.
            System.Environment.SetEnvironmentVariable("STEAM_DATA_DIR", Directory.CreateTempSubdirectory("steam-").FullName);
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            try
            {
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                EngineHost.Frame();
                // Both must be up before the checks below, or the achievement reads would test
                // nothing.
                Assert.True(Core.Steam.Ready);
                Assert.True(Core.Achievements.Counting);
                // Player and NPC bodies a unit apart, made and woken through the game's body kit.
                // Three frames let them settle.
                GameObject me = Player.BodyKit.Make(Net.Bodies.PrefabTable.Get("body/Player"), new Vector2(0f, 0f));
                Player.BodyKit.Wake(me);
                GameObject foe = Player.BodyKit.Make(Net.Bodies.PrefabTable.Get("body/NPC"), new Vector2(1f, 0f));
                Player.BodyKit.Wake(foe);
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                // GetAchievement returns whether the lookup worked, and its out value says whether
                // the achievement is won.
                Assert.True(Steamworks.SteamUserStats.GetAchievement("FIRST_BLOOD", out bool had));
                Assert.False(had);

                // The player's blow fells him.
                foe.GetComponent<Damagable>().Damage(10000f, Vector2.right, Core.Enums.DamageType.Physical, 0f, me.GetComponent<Player.PlayerMovement>());
                // The player's PlayerMovement is passed as the source of the blow. One frame later
                // the kill must have won FIRST_BLOOD.
                EngineHost.Frame();
                Assert.True(Steamworks.SteamUserStats.GetAchievement("FIRST_BLOOD", out bool won));
                Assert.True(won);

                // A progress achievement: its stat counts up and it is won at the catalog's mark.
                for (int i = 0; i < 4; i++) Core.Achievements.Add("THE_LONG_ROAD");
                // Four adds leave the stat at 4 and the achievement unwon. The fifth add below
                // wins it, so the catalog's mark for THE_LONG_ROAD is five.
                Assert.Equal(4, Core.Steam.StatOf("long_road"));
                Assert.True(Steamworks.SteamUserStats.GetAchievement("THE_LONG_ROAD", out won));
                Assert.False(won);
                Core.Achievements.Add("THE_LONG_ROAD");
                Assert.True(Steamworks.SteamUserStats.GetAchievement("THE_LONG_ROAD", out won));
                Assert.True(won);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("STEAM_DATA_DIR", before);
            }
        }

        [Fact]
        public void AFriendsInviteFromSteamJoinsHisServerAndSetsThePresenceThatInvitesOthers()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            string steam = System.Environment.GetEnvironmentVariable("STEAM_DATA_DIR");
            // A fresh Steam data folder, so no connect presence is left from another run. It is
            // restored in finally.
            System.Environment.SetEnvironmentVariable("STEAM_DATA_DIR", Directory.CreateTempSubdirectory("steam-").FullName);
            // The friend's brawl server, which lets in those who bring its word.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            // The friend's server runs as its own process on port 28015 with the password oak7, so
            // only a join that carries that word gets in.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Start.dll"), "-server", "-mode", "brawl", "-port", "28015", "-auth", "none", "-password", "oak7", "-quitafter", "60" })
                psi.ArgumentList.Add(a);
            psi.Environment["GAME_DATA"] = Directory.CreateTempSubdirectory("game-").FullName;
            using Process server = Process.Start(psi);
            var ready = new System.Threading.ManualResetEventSlim();
            // Readiness is the server's line starting with "READY". Output is otherwise dropped.
            server.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith("READY")) ready.Set(); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                Assert.True(ready.Wait(60000), "the server did not come up");
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // Waits for the main menu before the invite arrives, as a player would accept one
                // there.
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 10f));
                // No connect presence exists before any join.
                Assert.Null(Steamworks.SteamStandIn.Presence("connect"));

                // The friend's presence line, handed over as he is picked in the friends list.
                Steamworks.SteamStandIn.Post(new Steamworks.GameRichPresenceJoinRequested_t { m_rgchConnect = "-connect 127.0.0.1:28015 -invite oak7" });
                // Thirty seconds for the join to reach Playing. The stage and the last error go
                // into the message.
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing, 30f), "the join reached " + Modes.ModeFlow.Stage + " " + Modes.ModeFlow.LastError);
                // The joined client does not decide for the world.
                Assert.False(Net.Authority.Decides);
                // The presence now carries the same connect line, so others can join through this
                // player in turn.
                Assert.Equal("-connect 127.0.0.1:28015 -invite oak7", Steamworks.SteamStandIn.Presence("connect"));

                Modes.ModeFlow.Leave();
                Assert.True(FramesUntil(() => !Modes.ModeFlow.Online, 10f));
                // Going offline clears the connect presence again.
                Assert.Null(Steamworks.SteamStandIn.Presence("connect"));
            }
            finally
            {
                // Leave again so that a join left up by a failed assertion does not carry into the
                // next test.
                Modes.ModeFlow.Leave();
                server.Kill(true);
                System.Environment.SetEnvironmentVariable("STEAM_DATA_DIR", steam);
            }
        }

        /// <summary>Plays a one-line dialogue script through the game's dialogue manager, as a scene's script would run the command.</summary>
        private static void Say(string command)
        {
            // A throwaway script named ArenaDesk, which wraps the single command in a start knot
            // that ends right after it.
            Dialogue.DialogueScript script = ScriptableObject.CreateInstance<Dialogue.DialogueScript>();
            script.name = "ArenaDesk";
            script.source = "=== start ===\n" + command + "\n-> END\n";
            script.Compile();
            // Played as a bark. Three frames let the manager run the command before the caller
            // checks its effect.
            Dialogue.DialogueManager.Play(script, bark: true);
            for (int i = 0; i < 3; i++) EngineHost.Frame();
        }

        [Fact]
        public void TheArenaRefereesAWaveAndItsDialogueCommandsSendClearAndHeal()
        {
            // A data folder of its own, so what this run leaves is nobody else's crash.
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            // 0.1 s a frame, so every ten frames below are one second of play.
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            // The referee, the arena and the player, as the scene holds them.
            GameObject body = Player.BodyKit.Make(Net.Bodies.PrefabTable.Get("body/Player"), new Vector2(0f, 0f));
            // Woken through the body kit, so it stands as a played body in the arena scene.
            Player.BodyKit.Wake(body);
            var player = body.GetComponent<Player.PlayerMovement>();
            var yard = new GameObject("Arena");
            // The yard stays inactive while its components are added and filled in. Unity runs
            // Awake and OnEnable only once the object is active, so both components start with
            // their kinds, gates and entry already set.
            yard.SetActive(false);
            var arena = yard.AddComponent<Testing.Arena>();
            // One kind, the peasant, whose id the wave command below refers to.
            arena.kinds = new[] { new Testing.Arena.Kind { id = "peasant", name = "Peasant", kit = "peasant", skill = 0.3f } };
            arena.npcPrefab = Net.Bodies.PrefabTable.Get("body/NPC");
            var gate = new GameObject("FoeGate");
            // Foes come in through a gate twelve units east, and the player is taken to the entry
            // at eight.
            gate.transform.position = new Vector3(12f, 0f, 0f);
            arena.foeGates = new[] { gate.transform };
            var entry = new GameObject("Entry");
            entry.transform.position = new Vector3(8f, 0f, 0f);
            var trial = yard.AddComponent<Alpha.ArenaTrial>();
            trial.player = player;
            trial.arena = arena;
            trial.entry = entry.transform;
            trial.settle = 0.1f;
            yard.SetActive(true);
            // Five frames for the trial and arena to start after activation.
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            // Two peasants picked on the roll.
            Assert.Null(trial.Begin(new[] { 2 }, 0.3f));
            // Begin returns null when it accepts the roll. The trial then reaches Fighting within
            // 100 frames, ten seconds of play, with the player moved to within half a unit of the
            // entry.
            for (int i = 0; i < 100 && trial.Stage != Alpha.TrialStage.Fighting; i++) EngineHost.Frame();
            Assert.Equal(Alpha.TrialStage.Fighting, trial.Stage);
            Assert.InRange(Vector2.Distance(player.transform.position, entry.transform.position), 0f, 0.5f);
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            // Ten frames on, both rolled peasants stand in the arena.
            Assert.Equal(2, arena.Standing);
            // Killing every NPC of the bandit faction ends the wave, and within 20 frames the
            // trial must report Won.
            foreach (Player.NpcBrain foe in UnityEngine.Object.FindObjectsByType<Player.NpcBrain>(FindObjectsSortMode.None))
                if (foe.faction == Core.Enums.Faction.Bandit) foe.GetComponent<Damagable>().Kill();
            for (int i = 0; i < 20 && trial.Stage == Alpha.TrialStage.Fighting; i++) EngineHost.Frame();
            Assert.Equal(Alpha.TrialStage.Won, trial.Stage);

            // The scripts' test commands.
            Say("<<test_clear>>");
            // test_clear takes every standing foe away.
            Assert.Equal(0, arena.Standing);
            // "peasant 3 friends 0.5" must bring three standing within ten frames.
            Say("<<test_wave peasant 3 friends 0.5>>");
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.Equal(3, arena.Standing);
            Say("<<test_clear>>");
            Assert.Equal(0, arena.Standing);
            var stats = body.GetComponent<Player.CharacterStats>();
            // Health set to 5, and test_heal must bring it back to MaxHealth.
            stats.SetHealth(5f);
            Say("<<test_heal>>");
            Assert.Equal(stats.MaxHealth, stats.health);
        }

        [Fact]
        public void TheGameMasterSpawnsMovesOrdersAndTakesOverAPersonOfTheWorld()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            string before = System.Environment.GetEnvironmentVariable("STEAM_USER_ID");
            System.Environment.SetEnvironmentVariable("STEAM_USER_ID", ZenrilinGate.SteamText);
            try
            {
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                EngineHost.Frame();
                // A local seat on peer 8101 with the gate's account, which has entered the tool by
                // the assert below.
                var seat = new PlayerSlot { Peer = 8101, Account = ZenrilinGate.Account, Name = "gm", IsLocal = true };
                Grants.Heard(new JArray("zenrilin"));
                // The tool is entered first. As the grant test shows, requests such as code 194
                // are refused before that.
                Assert.Equal(Deny.None, Ask(192, seat, new BitWriter(), out _));

                // Two peasants, as the panel's palette asks for them.
                var spawn = new BitWriter();
                // The spawn ask is written with ZenrilinWire for two peasants at (20, 6).
                ZenrilinWire.WriteSpawn(spawn, new ZenrilinSpawnAsk { Entry = "peasant", Count = 2, At = new Vector2(20f, 6f) });
                var reply = new BitWriter();
                var reader = new BitReader(spawn.Buffer, 0, spawn.ByteLength);
                // Called without Ask because this reply carries more than a reason: an empty
                // reason string, then the ids of the bodies made.
                Assert.Equal(Deny.None, Requests.HandlerFor(195)(seat, ref reader, reply));
                var back = new BitReader(reply.Buffer, 0, reply.ByteLength);
                Assert.Equal("", back.Str8(120));
                var ids = new System.Collections.Generic.List<uint>();
                // ReadIds fills the list from the rest of the reply and returns non-null when that
                // worked.
                Assert.NotNull(ZenrilinWire.ReadIds(ref back, ids));
                Assert.Equal(2, ids.Count);
                Player.Character first = ZenrilinWorld.CharacterOf(ids[0]);
                Assert.NotNull(first);
                // One frame for the spawned bodies to settle before the move.
                EngineHost.Frame();

                // Moved four to the east together.
                Vector2 was = first.transform.position;
                var move = new BitWriter();
                // Both ids are moved by (4, 0). The check allows the first body to end up to 1.5
                // units off the exact offset.
                ZenrilinWire.WriteMove(move, ids, new Vector2(4f, 0f));
                Assert.Equal(Deny.None, Ask(197, seat, move, out string why));
                Assert.InRange(((Vector2)first.transform.position - was - new Vector2(4f, 0f)).magnitude, 0f, 1.5f);

                // Told to hold where they stand.
                var order = new BitWriter();
                // A Hold order at first's current position for both ids, with 0 and Vector2.right
                // as the order's remaining arguments.
                ZenrilinWire.WriteOrder(order, ZenrilinOrder.Hold, ids, first.transform.position, 0, Vector2.right);
                Assert.Equal(Deny.None, Ask(198, seat, order, out why));

                // Moved while holding, they hold at the new spot, and a group saved of them keeps it.
                var again = new BitWriter();
                ZenrilinWire.WriteMove(again, ids, new Vector2(4f, 0f));
                Assert.Equal(Deny.None, Ask(197, seat, again, out why));
                var saved = new System.Collections.Generic.List<ZenrilinSpawn>();
                // Compose writes the ids' spawns into saved. The first still holds, with OrderAt
                // equal to where he now stands, so the second move carried the hold point along.
                ZenrilinWorld.Compose(ids, saved);
                Assert.Equal(ZenrilinOrder.Hold, saved[0].Order);
                Assert.Equal((Vector2)first.transform.position, saved[0].OrderAt);

                // Taken over, then let go.
                var possess = new BitWriter();
                // Code 199 takes a single U32 id and gives the body a Driver. Code 200, with no
                // arguments, must clear it again.
                possess.U32(ids[1]);
                Player.Character second = ZenrilinWorld.CharacterOf(ids[1]);
                Assert.Equal(Deny.None, Ask(199, seat, possess, out why));
                Assert.NotNull(second.Driver);
                Assert.Equal(Deny.None, Ask(200, seat, new BitWriter(), out why));
                Assert.Null(second.Driver);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("STEAM_USER_ID", before);
            }
        }

        [Fact]
        public void TheGameMastersDeskOnAClientOfADedicatedRpServerSpawnsDeletesSetsTheSkyPilotsAndAsksTheServerByItsClicks()
        {
            // The studio keeps the game master's account with its grant; the RP server vouches for him there.
            string data = Directory.CreateTempSubdirectory("studio-").FullName;
            // The account is stored as accounts/<id>.json under the studio's data folder, with the
            // grant list the game master needs.
            Directory.CreateDirectory(Path.Combine(data, "accounts"));
            File.WriteAllText(Path.Combine(data, "accounts", ZenrilinGate.SteamText + ".json"),
                "{\"steamid\":\"" + ZenrilinGate.SteamText + "\",\"name\":\"gm\",\"grants\":[\"zenrilin\"]}");
            using Process studio = StartStudio(data);
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            string before = System.Environment.GetEnvironmentVariable("STEAM_USER_ID");
            System.Environment.SetEnvironmentVariable("STEAM_USER_ID", ZenrilinGate.SteamText);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            // A dedicated server on port 7910 with its list secret set. Its output is kept for
            // failure messages.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Start.dll"), "-server", "-port", "7910", "-auth", "none", "-listsecret", "studio-test", "-quitafter", "240" })
                psi.ArgumentList.Add(a);
            psi.Environment["GAME_DATA"] = Directory.CreateTempSubdirectory("game-").FullName;
            using Process server = Process.Start(psi);
            var said = new System.Text.StringBuilder();
            var ready = new System.Threading.ManualResetEventSlim();
            // Both streams are appended under one lock, as in RunStartIn. A line starting with
            // "READY" signals that the server is up.
            server.OutputDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); if (e.Data != null && e.Data.StartsWith("READY")) ready.Set(); };
            server.ErrorDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // A snapshot of the server's output so far, taken under the same lock.
            string Log() { lock (said) return said.ToString(); }
            // Panel hit rectangles are in UI pixels. scale turns them into screen pixels once the
            // UI scale is known after joining.
            float scale = 1f;
            // Where a target of the panel, as it was painted last, lies on the screen.
            Vector3 On(ZenrilinPanel.Act act, int value)
            {
                // The last matching hit is taken. Last throws when the panel has painted no such
                // target.
                RectInt at = ZenrilinDesk.Panel.Hits.Last(h => h.Act == act && h.Value == value).At;
                // The rectangle's centre times scale, with y flipped because screen coordinates
                // count up from the bottom. A hit at x 10, y 20, 40 wide and 10 high, at scale 2,
                // gives (60, Screen.height - 50).
                return new Vector3((at.x + at.width / 2f) * scale, Screen.height - (at.y + at.height / 2f) * scale, 0f);
            }
            void Click(Vector3 at)
            {
                // A click moves the pointer and taps the left button, then runs three frames for
                // the UI and network to react.
                InputState.MousePosition = at;
                InputState.Tap(KeyCode.Mouse0);
                for (int i = 0; i < 3; i++) EngineHost.Frame();
            }
            Vector3 Seen(Vector2 world) => UnityEngine.Camera.main.WorldToScreenPoint(world);
            // Null when no mark with that id is known, which is how the test sees that a body was
            // deleted.
            ZenrilinMark? Mark(uint id) => ZenrilinNet.Marks.Where(m => m.Id == id).Select(m => (ZenrilinMark?)m).FirstOrDefault();
            // A peasant put down where the view's middle is, as the server rolls him back.
            uint PutDown(System.Collections.Generic.List<uint> known)
            {
                // The camera's position is the world point under the view's middle, so the new
                // peasant must appear near it.
                Vector2 ground = UnityEngine.Camera.main.transform.position;
                Click(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
                ZenrilinMark made = default;
                // FirstOrDefault gives a default mark with Id 0 when nothing new is made. A
                // non-zero Id therefore means a made body the server reported that is not in
                // known.
                Assert.True(FramesUntil(() => (made = ZenrilinNet.Marks.FirstOrDefault(m => m.Made && !known.Contains(m.Id))).Id != 0, 15f), ZenrilinNet.Said + "\n" + Log());
                known.Add(made.Id);
                // The body must stand within 3 units of the clicked ground.
                Assert.InRange((made.At - ground).magnitude, 0f, 3f);
                return made.Id;
            }
            try
            {
                Assert.True(ready.Wait(60000), "the server did not come up\n" + Log());
                // 0 runs frames in real time, matching the server's own clock.
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // The menu must be up and the play account signed in, because the studio vouches
                // only for a signed-in player.
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp && PlayAccount.Token != null, 20f), "not signed in: " + PlayAccount.Problem);
                // A main camera tagged MainCamera and kept across loads, so Camera.main and its
                // camera movement survive the scene that the join loads.
                var view = new GameObject("Main Camera") { tag = "MainCamera" };
                view.AddComponent<UnityEngine.Camera>().orthographic = true;
                view.AddComponent<Camera.CameraMovement>();
                UnityEngine.Object.DontDestroyOnLoad(view);
                Assert.True(Modes.ModeFlow.BeginClient(new ConnectRequest { Address = "127.0.0.1", Port = 7910, Name = "gm" }));
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing && Player.PlayerMovement.Local != null, 40f), "the join reached " + Modes.ModeFlow.Stage + " " + Modes.ModeFlow.LastError + "\n" + Log());
                // Read only once the join is Playing, as On uses it for every click that follows.
                scale = UI.Pixel.PixelUI.Scale;
                KeyCode f2 = Core.Controls.Key(Core.Control.Zenrilin);

                // 1. F2 takes the seat (once the studio has vouched for him) and the panel is painted; F2 again gives it back.
                for (int i = 0; i < 4 && !ZenrilinMode.Active; i++)
                {
                    InputState.Tap(f2);
                    FramesUntil(() => ZenrilinMode.Active, 5f);
                }
                Assert.True(FramesUntil(() => ZenrilinDesk.Panel != null && ZenrilinDesk.Panel.Hits.Count > 0, 5f), ZenrilinNet.Said + "\n" + Log());
                // "took the camera" is looked for in the server's output, not the client's.
                Assert.Contains("took the camera", Log());
                InputState.Tap(f2);
                Assert.True(FramesUntil(() => !ZenrilinMode.Active && ZenrilinDesk.Panel == null, 5f));
                InputState.Tap(f2);
                // Re-entered, the panel must paint again and the marks of the world's bodies must
                // arrive.
                Assert.True(FramesUntil(() => ZenrilinDesk.Panel != null && ZenrilinDesk.Panel.Hits.Count > 0 && ZenrilinNet.Marks.Count > 0, 10f), ZenrilinNet.Said);

                // 2. The palette's peasant, then the ground: he stands there on the server. A click on him picks him, and Delete takes him away.
                Click(On(ZenrilinPanel.Act.Entry, 0));
                // Ids of bodies already made, so PutDown accepts only a new one and adds it to the
                // list.
                var known = ZenrilinNet.Marks.Where(m => m.Made).Select(m => m.Id).ToList();
                uint first = PutDown(known);
                Click(Seen(Mark(first).Value.At));
                // A Pilot target appearing on the panel shows that he is picked.
                Assert.True(FramesUntil(() => ZenrilinDesk.Panel.Hits.Any(h => h.Act == ZenrilinPanel.Act.Pilot), 3f), "he was not picked");
                InputState.Tap(KeyCode.Delete);
                // After Delete, his mark must leave the list within ten seconds.
                Assert.True(FramesUntil(() => Mark(first) == null, 10f), ZenrilinNet.Said);

                // 3. Noon and a clear sky from the top bar: the server rules on both (this RP server runs no world clock or weather of its own).
                Click(On(ZenrilinPanel.Act.Hour, 2));
                // The server's reply shows up in ZenrilinNet.Said, and with no clock it must be
                // exactly this text.
                Assert.True(FramesUntil(() => ZenrilinNet.Said == "No world clock is running.", 10f), ZenrilinNet.Said);
                Click(On(ZenrilinPanel.Act.Weather, 0));
                // Weather value 0 gets the matching reply about the missing weather system.
                Assert.True(FramesUntil(() => ZenrilinNet.Said == "No weather system is running.", 10f), ZenrilinNet.Said);

                // 4. A second peasant taken over, walked right by the move key, and handed back.
                uint second = PutDown(known);
                // The same pick as before: a click on the body's screen point, then a wait for the
                // Pilot target.
                Click(Seen(Mark(second).Value.At));
                Assert.True(FramesUntil(() => ZenrilinDesk.Panel.Hits.Any(h => h.Act == ZenrilinPanel.Act.Pilot), 3f), "he was not picked");
                Click(On(ZenrilinPanel.Act.Pilot, 0));
                // Piloting equals his id once the server has handed the body over.
                Assert.True(FramesUntil(() => ZenrilinNet.Piloting == second, 10f), ZenrilinNet.Said);
                Vector2 stood = Mark(second).Value.At;
                KeyCode right = Core.Controls.Key(Core.Control.MoveRight);
                InputState.Press(right);
                // Held until he stands more than 1.5 units right of where he stood. The key is
                // released whether or not that happened, and the result is asserted after.
                bool walked = FramesUntil(() => Mark(second).Value.At.x - stood.x > 1.5f, 10f);
                InputState.Release(right);
                Assert.True(walked, "he stood at " + stood + ", now " + Mark(second).Value.At);
                // Space ends the piloting, and Piloting falls back to 0.
                InputState.Tap(KeyCode.Space);
                Assert.True(FramesUntil(() => ZenrilinNet.Piloting == 0, 10f));

                // 5. The Server tab, the first player, and who he is.
                Click(On(ZenrilinPanel.Act.Tab, -1));
                string answer = null;
                // Answered passes an id and the text; only the text is kept.
                Action<ushort, string> heard = (_, text) => answer = text;
                // Answered is static, so the handler is removed in finally to keep it from firing
                // in later tests.
                Net.Admin.GmNet.Answered += heard;
                try
                {
                    Click(On(ZenrilinPanel.Act.Command, (int)ZenrilinPanel.Cmd.Whois));
                    Assert.True(FramesUntil(() => answer != null, 10f));
                }
                finally
                {
                    Net.Admin.GmNet.Answered -= heard;
                }
                // The whois answer names the game master's account.
                Assert.Contains(ZenrilinGate.Account, answer);
            }
            finally
            {
                // Leaves, then gives the client up to five seconds to go offline before the server
                // and studio are killed.
                Modes.ModeFlow.Leave();
                FramesUntil(() => !Modes.ModeFlow.Online, 5f);
                server.Kill(true);
                studio.Kill(true);
                System.Environment.SetEnvironmentVariable("STEAM_USER_ID", before);
            }
        }

        /// <summary>A gun of the name in the hand of a player's body in the arena's scene.</summary>
        private static Firearms.Firearm GunInHand(string name)
        {
            // 0.05 s a frame, so twenty frames are one second of play. This holds for every test
            // that calls this helper.
            EngineHost.FixedFrameTime = 0.05f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            EngineHost.Frame();
            // A bare body with a Rigidbody2D and PlayerMovement, built without a prefab. The gun
            // is its child, so it sits in this body's hand.
            var body = new GameObject("Player");
            body.AddComponent<Rigidbody2D>();
            body.AddComponent<Player.PlayerMovement>();
            var held = new GameObject(name);
            held.transform.SetParent(body.transform);
            var art = new Texture2D(60, 16);
            // A blank 60 by 16 texture at 16 pixels per unit makes a sprite 3.75 by 1 units,
            // pivoted at its centre.
            held.AddComponent<SpriteRenderer>().sprite = Sprite.Create(art, new Rect(0, 0, 60, 16), new Vector2(0.5f, 0.5f), 16f);
            return held.AddComponent<Firearms.Firearm>();
        }

        [Fact]
        public void TheViewLeansTowardTheMouseOverADrawnGunAndHoldsThere()
        {
            var gun = GunInHand("rifle");
            var view = new GameObject("View");
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            var rig = view.AddComponent<Camera.CameraMovement>();
            // The rig follows the gun's body, not the gun itself.
            rig.target = gun.transform.parent;
            // The mouse in the view's top right corner, the gun held up: the view reaches out toward it and settles.
            InputState.MousePosition = new Vector3(1920f, 1080f, 0f);
            InputState.Press(KeyCode.Mouse0);
            // The button is held for 100 frames, five seconds, long enough for the view to move
            // out and settle.
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            InputState.Release(KeyCode.Mouse0);
            // The lean is measured from the followed body to the view.
            Vector2 lean = view.transform.position - rig.target.position;
            // More than a unit both right and up shows the view leaned toward the corner, and
            // under 30 units shows it stayed near the body.
            Assert.True(lean.x > 1f && lean.y > 1f && lean.magnitude < 30f, "leaned " + lean);
        }

        [Fact]
        public void AThreatWhileTheViewsFeelIsSwitchedOffLeavesTimeAtFullSpeed()
        {
            // FixedFrameTime is not set here, so the value the last test left is used.
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            EngineHost.Frame();
            var view = new GameObject("View");
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            var feel = view.AddComponent<Camera.CameraFeel>();
            // One frame with the feel enabled, so it has started before it is switched off.
            EngineHost.Frame();
            // Switched off, its Update never comes round to end a slow, so an enemy's threat must not start one.
            feel.enabled = false;
            Camera.CameraFeel.Threat();
            EngineHost.Frame();
            // After a frame, time must still run at full speed.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ABoltGunFiresOnAttackAndReloadsOnTheSecondaryKey()
        {
            var gun = GunInHand("rifle");
            // A bolt gun that fires single shots. Five frames let it set up.
            gun.boltAction = true;
            gun.mode = Firearms.Firearm.FireMode.Single;
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            InputState.Press(KeyCode.Mouse0);
            // The trigger is held 20 frames, one second, and released for 20 more. Single fire
            // spends exactly one round.
            for (int i = 0; i < 20; i++) EngineHost.Frame();
            InputState.Release(KeyCode.Mouse0);
            for (int i = 0; i < 20; i++) EngineHost.Frame();
            Assert.True(gun.LastShotAt > 0f);
            // One round gone from the 30 that the reload below restores, with a round chambered
            // again afterwards.
            Assert.Equal(29, gun.Rounds);
            Assert.True(gun.Chambered);

            // Special is the secondary key. Within three frames a reload must have begun, and it
            // gets up to 200 frames, ten seconds, to finish.
            InputState.Tap(Core.Controls.Key(Core.Control.Special));
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.True(gun.IsReloading);
            for (int i = 0; i < 200 && gun.IsReloading; i++) EngineHost.Frame();
            Assert.False(gun.IsReloading);
            Assert.Equal(30, gun.Rounds);
        }

        /// <summary>A rifle from its prefab in the hand of the player's body, spawned as the mode spawns it, with its camera, so the cursor aims.</summary>
        [Fact]
        public void ARoundFiredAtABodyInFrontOfTheGunHurtsIt()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            // 0.02 s a frame, so fifty frames are a second of play.
            EngineHost.FixedFrameTime = 0.02f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
            EngineHost.Frame();
            var slot = new PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            // Spawned through the mode's own body hooks as a local body, so it is built as a
            // played body with its camera.
            Player.PlayerMovement player = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
            // A training dummy four metres in front of him, as the arena's scene stands one: a body held on its spot.
            Alpha.TrainingDummy.At(new Vector2(4f, 0f), Net.Bodies.PrefabTable.Get("body/NPC"));
            var bag = player.GetComponentInChildren<Player.CharacterInventory>();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            // Single also asserts that the dummy is the only NPC in the scene.
            Player.Character target = UnityEngine.Object.FindObjectsByType<Player.NpcBrain>(FindObjectsSortMode.None).Single();
            // A pickup instantiated from the modding resources at the player's spot and equipped
            // directly. Up to 300 frames wait for the hands to finish drawing it.
            var pickup = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Modding/AKs-74u"), player.transform.position, Quaternion.identity).GetComponent<Player.WeaponPickup>();
            bag.EquipDirect(pickup);
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            // IsType both checks that the equipped weapon is a Firearm and casts it.
            var gun = Assert.IsType<Firearms.Firearm>(pickup.Weapon);
            gun.mode = Firearms.Firearm.FireMode.Single;
            // No jam, so the single press must fire.
            gun.jamChance = 0f;
            float before = target.Health.Health;
            Player.Character by = null;
            // Records who damaged the dummy's health and ignores every other hit in the scene.
            void Heard(Damagable hit, Player.Character who, float _)
            {
                if (hit == target.Health) by = who;
            }

            void Aimed(int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    // The pointer is re-aimed each frame at 0.45 above the dummy's origin, since
                    // the camera can move between frames.
                    UnityEngine.InputSystem.Mouse.current.MoveTo(UnityEngine.Camera.main.WorldToScreenPoint(target.transform.position + new Vector3(0f, 0.45f, 0f)));
                    EngineHost.Frame();
                }
            }
            // AnyDamaged is static, so the handler is removed in finally to keep it out of later
            // tests.
            Damagable.AnyDamaged += Heard;
            try
            {
                // Thirty frames of aim without firing, after which the dummy must be untouched.
                Aimed(30);
                Assert.Equal(before, target.Health.Health);
                UnityEngine.InputSystem.Mouse.current.Press(0);
                // Pressed for three frames, then thirty more while the round travels.
                Aimed(3);
                UnityEngine.InputSystem.Mouse.current.Release(0);
                Aimed(30);
            }
            finally
            {
                Damagable.AnyDamaged -= Heard;
            }

            // Exactly one round spent from a full magazine, the dummy hurt, and the player named
            // as the one who hurt it.
            Assert.Equal(gun.magazineSize - 1, gun.Rounds);
            Assert.True(target.Health.Health < before, $"health {before} -> {target.Health.Health}");
            Assert.Same(player, by);
        }

        [Fact]
        public void AClientsShotGoesToTheServerAndComesBackAsTheServersRound()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            // A gunfight server, whose rules hand every body the rifle.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            // A brawl server with gunfight rules on port 28016, run as its own process.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Start.dll"), "-server", "-mode", "brawl", "-rules", "gunfight", "-port", "28016", "-auth", "none", "-quitafter", "90" })
                psi.ArgumentList.Add(a);
            psi.Environment["GAME_DATA"] = Directory.CreateTempSubdirectory("game-").FullName;
            using Process server = Process.Start(psi);
            var said = new System.Text.StringBuilder();
            var ready = new System.Threading.ManualResetEventSlim();
            // Output is kept for failure messages, and a line starting with "READY" signals that
            // the server is up.
            server.OutputDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); if (e.Data != null && e.Data.StartsWith("READY")) ready.Set(); };
            server.ErrorDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                Assert.True(ready.Wait(60000), "the server did not come up");
                // Frames in real time, as the server runs them, and the camera the game's scene holds, so the load settles.
                EngineHost.FixedFrameTime = 0f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Assert.True(FramesUntil(() => UI.Pixel.MainMenu.IsUp, 10f));
                // A main camera kept across loads, so it survives the scene the join loads.
                var view = new GameObject("Main Camera") { tag = "MainCamera" };
                view.AddComponent<UnityEngine.Camera>().orthographic = true;
                UnityEngine.Object.DontDestroyOnLoad(view);
                // Joins as Bob, then waits up to 30 s for Playing with a local body.
                Assert.True(Modes.ModeFlow.BeginClient(new ConnectRequest { Address = "127.0.0.1", Port = 28016, Name = "Bob" }));
                Assert.True(FramesUntil(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing && Player.PlayerMovement.Local != null, 30f), "the join reached " + Modes.ModeFlow.Stage + " " + Modes.ModeFlow.LastError + "\n" + said);
                Player.PlayerMovement me = Player.PlayerMovement.Local;
                var bag = me.GetComponentInChildren<Player.CharacterInventory>();
                // A loadout picked: the rules put the rifle in his hands; the picker is left with Escape.
                BrawlMode.Pick(Loadouts.Fresh(0));
                // Up to 15 s for the rules to put a firearm in his hand after the pick.
                Assert.True(FramesUntil(() => bag.CurrentWeaponHeld?.GetComponent<Firearms.Firearm>() != null, 15f), "no rifle in hand: " + bag.CurrentWeaponHeld?.name + "\n" + said);
                InputState.Tap(KeyCode.Escape);
                Assert.True(FramesUntil(() => !Core.Controls.Blocked, 10f));
                var gun = bag.CurrentWeaponHeld.GetComponent<Firearms.Firearm>();
                // Waits for the hands to finish before firing.
                FramesUntil(() => !bag.HandsBusy, 10f);
                // Rounds before firing, kept only for the failure message.
                int rounds = gun.Rounds;

                // The trigger held, the cursor ahead of him: the client plays its rounds at once and sends
                // them to the server, whose own rounds come back to it as the server's shots.
                UnityEngine.InputSystem.Mouse.current.MoveTo(Camera.CameraMovement.Active.View.WorldToScreenPoint(me.transform.position + new Vector3(3f, 0.45f, 0f)));
                // The cursor sits three units ahead of him and 0.45 up. The trigger is held until
                // a shot is recorded or five seconds pass.
                InputState.Press(KeyCode.Mouse0);
                // Held until the rifle, lowered at his side while idle, comes up and a round leaves it.
                FramesUntil(() => gun.LastShotAt > 0f, 5f);
                InputState.Release(KeyCode.Mouse0);
                // ShotsHeard counts rounds the server sent back. The client's own LastShotAt would
                // not show that the server took the shot.
                Assert.True(FramesUntil(() => Firearms.FirearmNet.ShotsHeard > 0, 10f), $"heard {Firearms.FirearmNet.ShotsHeard}, rounds {rounds} -> {gun.Rounds}, shot at {gun.LastShotAt}\n" + said);
            }
            finally
            {
                Modes.ModeFlow.Leave();
                FramesUntil(() => !Modes.ModeFlow.Online, 5f);
                server.Kill(true);
            }
        }

        [Fact]
        public void AMatchlockTouchedOffIsSpentAndIsLoadedAgainStepByStep()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            var gun = GunInHand("matchlock");
            gun.muzzleLoader = true;
            gun.mode = Firearms.Firearm.FireMode.Single;
            // A sound barrel: it neither bursts nor fouls on this shot.
            gun.burstChance = 0f;
            // With neither burst nor jam, the shot's only outcome is firing. Five frames let the
            // gun set up, loaded.
            gun.jamChance = 0f;
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(gun.Loaded);

            // The match touched to the pan: the powder burns down, the ball goes, and the barrel is empty.
            InputState.Press(KeyCode.Mouse0);
            // Held 40 frames, two seconds, while the match burns down to the shot.
            for (int i = 0; i < 40; i++) EngineHost.Frame();
            InputState.Release(KeyCode.Mouse0);
            for (int i = 0; i < 20; i++) EngineHost.Frame();
            // A shot was recorded, and the barrel is no longer loaded.
            Assert.True(gun.LastShotAt > 0f);
            Assert.False(gun.Loaded);

            // Loaded again: powder, ball, ram, prime.
            InputState.Tap(Core.Controls.Key(Core.Control.Special));
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.True(gun.IsReloading);
            // Up to 600 frames, thirty seconds, for every step of the load to finish.
            for (int i = 0; i < 600 && gun.IsReloading; i++) EngineHost.Frame();
            Assert.False(gun.IsReloading);
            Assert.True(gun.Loaded);
        }

            [Fact]
        public void AFlockOfSheepGrazesAboutItsSpot()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            // Five females and no other members, kept within a roam of 8 around the flock's spot
            // at (10, 2).
            var flock = new GameObject("flock").AddComponent<Animals.GrazerFlock>();
            flock.transform.position = new Vector3(10f, 2f, 0f);
            flock.females = 5;
            flock.males = 0;
            flock.young = 0;
            flock.roam = 8f;
            flock.seed = 7;
            // Every state value seen on any frame from any member.
            var seen = new System.Collections.Generic.HashSet<byte>();
            // 600 frames at 0.1 s are sixty seconds of play.
            for (int i = 0; i < 600; i++)
            {
                EngineHost.Frame();
                foreach (Animals.Grazer g in flock.members) seen.Add(g.NetDoing);
            }

            // Only the five females make up the flock.
            Assert.Equal(5, flock.members.Count);
            // What each is doing, as the wire carries it: 2 walking, 3 grazing.
            Assert.Contains((byte)2, seen);
            Assert.Contains((byte)3, seen);
            // Each sheep must end within 1.4 times the roam, 11.2 units, of Home.
            foreach (Animals.Grazer g in flock.members)
                Assert.InRange(Vector2.Distance(g.transform.position, flock.Home), 0f, flock.roam * 1.4f);
        }
        [Fact]
        public void HensAndPigsLiveInTheirHerdsAndAPigStruckDeadIsLaidAsACarcass()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            // Every carcass laid while this test runs, with the body and its drop.
            var laid = new System.Collections.Generic.List<(Component body, Animals.Drops.Body drop)>();
            Animals.Carcasses.Laid += (body, drop) => laid.Add((body, drop));
            var flock = new GameObject("hens").AddComponent<Animals.FowlFlock>();
            flock.transform.position = new Vector3(-10f, 2f, 0f);
            flock.females = 4;
            flock.males = 1;
            flock.seed = 3;
            var herd = new GameObject("pigs").AddComponent<Animals.SwineHerd>();
            herd.transform.position = new Vector3(12f, -3f, 0f);
            herd.sows = 2;
            herd.boars = 1;
            herd.young = 0;
            herd.seed = 5;
            // The states seen from each herd over 300 frames, thirty seconds at 0.1 s.
            var hens = new System.Collections.Generic.HashSet<byte>();
            var pigs = new System.Collections.Generic.HashSet<byte>();
            for (int i = 0; i < 300; i++)
            {
                EngineHost.Frame();
                foreach (Animals.Fowl f in flock.members) hens.Add(f.NetDoing);
                foreach (Animals.Swine p in herd.members) pigs.Add(p.NetDoing);
            }

            // Five hens from four females and one male, and three pigs from two sows and a boar.
            Assert.Equal(5, flock.members.Count);
            Assert.Equal(3, herd.members.Count);
            // What each is doing, as the wire carries it: both walk (1) and find something else to do.
            Assert.Contains((byte)1, hens);
            Assert.Contains((byte)1, pigs);
            // More than two states each, so both did more than walk and one other thing.
            Assert.True(hens.Count > 2 && pigs.Count > 2, $"hens {string.Join(",", hens)}, pigs {string.Join(",", pigs)}");
            // Hens and pigs must each end within twice their roam of Home.
            foreach (Animals.Fowl f in flock.members)
                Assert.InRange(Vector2.Distance(f.transform.position, flock.Home), 0f, flock.roam * 2f);
            foreach (Animals.Swine p in herd.members)
                Assert.InRange(Vector2.Distance(p.transform.position, herd.Home), 0f, herd.roam * 2f);

            // A sow struck down: she dies where she stands and is laid as a carcass.
            Animals.Swine sow = herd.members.Find(p => p.DropBody.female);
            // Nothing has been laid before the blow.
            Assert.Empty(laid);
            // A hit far past any health, coming from just left of her. One frame later she must be
            // dead and laid exactly once.
            sow.GetComponent<Environment.Breakable>().Hit(10000f, sow.transform.position, (Vector2)sow.transform.position + Vector2.left, sow.transform.position.y, 1f, 1, Player.WoundKind.Cut);
            EngineHost.Frame();
            Assert.True(sow.Dead);
            Assert.Single(laid);
            Assert.Same(sow, laid[0].body);
            // The carcass is a female one of kind "Sow".
            Assert.Equal("Sow", laid[0].drop.kind);
            Assert.True(laid[0].drop.female);
        }

            [Fact]
        public void TheChosenGraphicsPresetIsLoadedAtTheNextStartAndAnOldSaveStillCounts()
        {
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            try
            {
                // A Boot without frames is enough to read the preset. Each Boot reads the saved
                // settings again, as a new start would.
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // A machine that is neither a Steam Deck nor on-chip graphics starts on High.
                Assert.Equal(Core.Detail.Preset.High, Core.Detail.Current);

                // Set keeps the choice, so the next Boot finds UltraLow.
                Core.Detail.Set(Core.Detail.Preset.UltraLow);
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Assert.Equal(Core.Detail.Preset.UltraLow, Core.Detail.Current);
                // UltraLow gives 2 for Pixels and turns Effects off.
                Assert.Equal(2, Core.Detail.Pixels);
                Assert.False(Core.Detail.Effects);

                // A save from before presets: "detail" 0 was the plain look, now Medium.
                PlayerPrefs.DeleteKey("graphics");
                // With the "graphics" key deleted, the old "detail" value is what the start reads.
                // A detail of 0 maps to Medium with light level 2.
                PlayerPrefs.SetInt("detail", 0);
                // Save writes the prefs out before the next Boot reads them.
                PlayerPrefs.Save();
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                Assert.Equal(Core.Detail.Preset.Medium, Core.Detail.Current);
                Assert.Equal(2, Core.Detail.LightLevel);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", before);
            }
        }
        [Fact]
        public void TheLanguageKeyRoundsTheLanguagesAndItsPadButtonRebindIsKeptForTheNextStart()
        {
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            try
            {
                EngineHost.FixedFrameTime = 0.1f;
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                // A fresh data folder starts in English.
                Assert.Equal("en", Core.Loc.Language);

                // The key walks on to the next language, Slovak, and round again.
                InputState.Tap(Core.Controls.Key(Core.Control.Language));
                for (int i = 0; i < 2; i++) EngineHost.Frame();
                Assert.Equal("sk", Core.Loc.Language);
                InputState.Tap(Core.Controls.Key(Core.Control.Language));
                for (int i = 0; i < 2; i++) EngineHost.Frame();
                // Two presses come back to en, so the key cycles through en and sk in that order.
                Assert.Equal("en", Core.Loc.Language);

                // Put on the pad's top button, as the controls page stores a pressed button; it says which verb shares it.
                Assert.Equal(Core.Control.CombatMode, Core.PadBinds.Rebind(Core.Control.Language, new Core.PadBind(Core.PadButton.North)));
                // Rebind returned CombatMode as the verb already on North. The Boot that follows
                // shows whether the bind survives a restart.
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                // A virtual gamepad added to the Input System. Three frames let the game pick it
                // up.
                var pad = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>();
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Assert.Equal(Core.PadButton.North, Core.Controls.PadKey(Core.Control.Language).Button);
                pad.buttonNorth.Press();
                EngineHost.Frame();
                pad.buttonNorth.Release();
                EngineHost.Frame();
                // One press of North moves the language from en to sk.
                Assert.Equal("sk", Core.Loc.Language);

                // Back to its default, which is not the top button.
                Core.PadBinds.Default(Core.Control.Language);
                // Default puts the language verb back on its own button, and North no longer
                // carries it.
                Assert.NotEqual(Core.PadButton.North, Core.Controls.PadKey(Core.Control.Language).Button);
                pad.buttonNorth.Press();
                EngineHost.Frame();
                pad.buttonNorth.Release();
                EngineHost.Frame();
                // North pressed again leaves the language at sk.
                Assert.Equal("sk", Core.Loc.Language);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", before);
            }
        }

            [Fact]
        public void AHorseIsMountedAndRiddenForwardOnTheReins()
        {
            EngineHost.FixedFrameTime = 0.05f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            var beast = new GameObject("horse");
            // No gravity on either body, so both stay where they are put.
            beast.AddComponent<Rigidbody2D>().gravityScale = 0f;
            var horse = beast.AddComponent<Animals.Horse>();
            var mount = beast.AddComponent<Animals.HorseMount>();
            // A wander of 0 keeps the horse from moving on its own before the ride.
            horse.wander = 0f;
            // Tacked with a riding saddle, so the horse can be mounted.
            horse.Tack(true, Animals.Saddle.Riding, Animals.Livery.Own);
            var body = new GameObject("Player");
            // The rider starts half a unit right of the horse and 0.6 up from it.
            body.transform.position = new Vector3(0.5f, 0.6f, 0f);
            body.AddComponent<Rigidbody2D>().gravityScale = 0f;
            // A Body child holding HandL and HandR, with Feet beside it: named parts built by hand
            // for a rider made without a prefab.
            var trunk = new GameObject("Body");
            trunk.transform.SetParent(body.transform, false);
            new GameObject("HandL").transform.SetParent(trunk.transform, false);
            new GameObject("HandR").transform.SetParent(trunk.transform, false);
            new GameObject("Feet").transform.SetParent(body.transform, false);
            var rider = body.AddComponent<Player.PlayerMovement>();
            // Ten frames for horse and rider to start before the prompt is read.
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            // The interact key on the horse's prompt.
            Assert.Equal("Mount", mount.InteractionText);
            Assert.True(mount.Interactable);
            mount.OnInteracted();
            // Up to 100 frames, five seconds, for the mount to reach Seated.
            for (int i = 0; i < 100 && rider.Riding.Now != Player.Riding.Phase.Seated; i++) EngineHost.Frame();
            Assert.Equal(Player.Riding.Phase.Seated, rider.Riding.Now);
            Assert.Same(horse, rider.Riding.Horse);

            // On the reins, forward walks it on the way it faces, and he goes with it.
            Vector2 from = horse.transform.position;
            // WayToWorld turns the horse's own right into world space, which is the way it faces.
            Vector2 ahead = horse.WayToWorld(Vector2.right);
            InputState.Press(Core.Controls.Key(Core.Control.MoveUp));
            // MoveUp held for 60 frames, three seconds of riding.
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            Vector2 went = (Vector2)horse.transform.position - from;
            // More than a unit travelled along the facing way, while he stays seated within a unit
            // of the horse.
            Assert.True(Vector2.Dot(went, ahead) > 1f, $"the horse went {went}, facing {ahead}");
            Assert.Equal(Player.Riding.Phase.Seated, rider.Riding.Now);
            Assert.InRange(Vector2.Distance(body.transform.position, horse.transform.position), 0f, 1f);
        }
        [Fact]
        public void AHorseIsPettedThenLedOnTheReinsBehindThePlayer()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            var beast = new GameObject("horse");
            beast.AddComponent<Rigidbody2D>().gravityScale = 0f;
            var horse = beast.AddComponent<Animals.Horse>();
            beast.AddComponent<Animals.HorseMount>();
            horse.wander = 0f;
            // Bridled: the reins are what is led.
            horse.Tack(true, Animals.Saddle.Riding, Animals.Livery.Own);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            // ToWorld places the player in the horse's own frame, 0.4 along and 1.2 across, beside
            // him.
            GameObject me = Player.BodyKit.Make(Net.Bodies.PrefabTable.Get("body/Player"), horse.ToWorld(new Vector2(0.4f, 1.2f)));
            Player.BodyKit.Wake(me);
            var player = me.GetComponent<Player.PlayerMovement>();
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            // The pet and lead interactions are looked up among the horse's children.
            var pet = beast.GetComponentInChildren<Animals.HorsePet>();
            var lead = beast.GetComponentInChildren<Animals.HorseLead>();

            // Beside him: a stroke along the mane, and none again until it is done.
            Assert.Equal("Pet", pet.InteractionText);
            Assert.True(pet.Interactable);
            pet.OnInteracted();
            EngineHost.Frame();
            // Not interactable while the stroke runs. Twenty-five frames later, two and a half
            // seconds, it can be used again.
            Assert.False(pet.Interactable);
            for (int i = 0; i < 25; i++) EngineHost.Frame();
            Assert.True(pet.Interactable);

            // In front of his head: the reins taken, and he follows the player who walks off.
            me.transform.position = horse.ToWorld(new Vector2(1.3f, 0f));
            // The Rigidbody2D position is set as well as the transform, so physics does not put
            // the body back where it was.
            me.GetComponent<Rigidbody2D>().position = me.transform.position;
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.Equal("Lead", lead.InteractionText);
            Assert.True(lead.Interactable);
            // Taking the reins links both ways: the player leads this horse, and the horse is led
            // by his transform.
            lead.OnInteracted();
            EngineHost.Frame();
            Assert.Same(horse, player.Leading.Led);
            Assert.Same(me.transform, horse.LedBy);
            Vector2 from = horse.transform.position;
            // The key is chosen by the sign of x from the horse to the player, so he walks away
            // and the horse is drawn after him.
            Vector2 away = ((Vector2)me.transform.position - from).normalized;
            InputState.Press(away.x >= 0f ? Core.Controls.Key(Core.Control.MoveRight) : Core.Controls.Key(Core.Control.MoveLeft));
            // Twenty frames, two seconds at 0.1 s.
            for (int i = 0; i < 20; i++) EngineHost.Frame();
            Vector2 went = (Vector2)horse.transform.position - from;
            // The horse must have gone more than a unit in the same x direction and still be led.
            Assert.True(Mathf.Abs(went.x) > 1f && Mathf.Sign(went.x) == Mathf.Sign(away.x), $"the horse went {went}");
            Assert.Same(horse, player.Leading.Led);
        }

            [Fact]
        public void ARunThatEndedWithoutQuittingIsReportedAsACrashAtTheNextStart()
        {
            string data = Directory.CreateTempSubdirectory("studio-").FullName;
            using Process studio = StartStudio(data);
            try
            {
                // A fresh token, so this run's crash report can be told from any other on the same
                // server.
                string token = Guid.NewGuid().ToString("N");
                // What a run keeps while it lives: left behind, it says the run never quit.
                string marker = "{\"started\":1,\"at\":2,\"version\":\"1.0\",\"scene\":\"MainGame\",\"log\":\"last words " + token + "\"}";
                // The child's data folder, prepared before it starts.
                string game = Directory.CreateTempSubdirectory("game-").FullName;
                Directory.CreateDirectory(Path.Combine(game, "Reports"));
                // The marker goes to Reports/running.json under the child's data folder, where the
                // next start looks for it.
                File.WriteAllText(Path.Combine(game, "Reports", "running.json"), marker);

                // The start to the menu, as a player's, stopped after a while.
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
                // No flags, so the start goes to the menu as a normal launch.
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
                psi.Environment["GAME_DATA"] = game;
                using (Process run = Process.Start(psi))
                {
                    // Output is read and dropped, so the child never blocks on a full pipe.
                    run.BeginOutputReadLine();
                    run.BeginErrorReadLine();
                    string folder = Path.Combine(data, "reports");
                    var watch = Stopwatch.StartNew();
                    // Other runs on this machine may post to the same port, so the wait is for this run's own report.
                    while (watch.Elapsed.TotalSeconds < 12 && !(Directory.Exists(folder) && Directory.GetFiles(folder, "*.json").Any(f => File.ReadAllText(f).Contains(token))))
                        System.Threading.Thread.Sleep(100);
                    // Killed once its report is there or after 12 s. The crash report comes from
                    // the marker left before the start, not from this kill.
                    run.Kill(true);
                    run.WaitForExit();
                }

                // An absent reports folder gives an empty list, and the assertion then fails.
                string[] stored = Directory.Exists(Path.Combine(data, "reports"))
                    ? Directory.GetFiles(Path.Combine(data, "reports"), "*.json").Select(File.ReadAllText).ToArray()
                    : Array.Empty<string>();
                // The stored crash report carries the marker's last log line with this run's
                // token.
                Assert.Contains(stored, r => r.Contains("\"kind\":\"crash\"") && r.Contains("last words " + token));
            }
            finally
            {
                studio.Kill(true);
            }
        }
    }
}
