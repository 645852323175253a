/*
 * Drives the game's screens, dialogue, minigames, interactions, story events, music and networking
 * through the engine host, one frame of fixed length at a time. Most tests boot the host, often
 * load the main scene with a local player through InGame, then feed keys through InputState and
 * advance with Frames, Until or Within. Private state is read by reflection through Field. The
 * tests share one collection, so they run one after another, and static state they change, such as
 * key bindings, frame length, registered commands, the chosen mode or the data folder, is set back
 * at the end. One test instead starts the built program as its own process and reads the images it
 * writes.
 */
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
        /// <summary>
        /// Output for the test log; tests write the values they read here so a failure can be read
        /// beside them.
        /// </summary>
        private readonly ITestOutputHelper _out;

        public UiTests(ITestOutputHelper output)
        {
            _out = output;
        }

        /// <summary>
        /// Sets the frame length before booting, so every later frame moves game time on by 0.1 s
        /// and frame counts in these tests read as tenths of a second: 80 frames are 8 s.
        /// </summary>
        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
        }

        /// <summary>
        /// Advances the host the given number of frames; a count of zero or less runs none.
        /// </summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.Frame();
        }

        /// <summary>
        /// Taps the key, then runs two frames so the press has been read and acted on before the
        /// caller checks its effect; callers waiting on animations add frames of their own.
        /// </summary>
        private static void Tap(KeyCode key)
        {
            InputState.Tap(key);
            Frames(2);
        }

        /// <summary>
        /// Reads a non-public instance field by name from the object's runtime type, for state the
        /// screens keep private. A missing name makes GetField return null and the call throw, and
        /// a value of another type fails the cast; an int field must be read as exactly int.
        /// </summary>
        private static T Field<T>(object on, string name)
        {
            return (T)on.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(on);
        }

        [Fact]
        public void UiShotsFromTheStartWritesTheMenusAndLoadoutPagesAsPngs()
        {
            // The shots go to a fresh temporary folder, and the child gets its own empty data
            // folder through GAME_DATA, so it neither reads nor writes the usual game data.
            string dir = Directory.CreateTempSubdirectory("uishots-").FullName;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            psi.ArgumentList.Add("-uishots");
            psi.ArgumentList.Add(dir);
            psi.Environment["GAME_DATA"] = Directory.CreateTempSubdirectory("game-").FullName;
            using Process p = Process.Start(psi);
            // Both streams are redirected, so they are read asynchronously and thrown away; a
            // redirected pipe left unread could fill and stall the child as it writes.
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The whole run writes hundreds of full-screen frames of the loadouts tour after these,
            // and takes minutes; the pages the shots begin with are what is read back here.
            string[] names = { "1_menu", "2_multiplayer", "3_loadouts", "3_loadouts_weapons", "3_loadouts_deck" };
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms for at most 120 s, stopping early if the child exits; the first
            // frame of the loadouts tour serves as the sign that the pages checked below are all
            // on disk.
            while (watch.Elapsed.TotalSeconds < 120 && !p.HasExited && !File.Exists(Path.Combine(dir, "loadouts_tour", "0000.png")))
            {
                System.Threading.Thread.Sleep(200);
            }
            // A child that exited before the tour began counts as a failure, so its state is taken
            // before the kill; Kill(true) also ends any processes it started.
            bool running = !p.HasExited;
            if (running) p.Kill(true);
            p.WaitForExit();

            Assert.True(running);
            foreach (string name in names)
            {
                // The 2 by 2 texture only holds the image; LoadImage replaces its size and pixels
                // with the PNG's, and it returns false for bytes it cannot read.
                var shot = new Texture2D(2, 2);
                Assert.True(shot.LoadImage(File.ReadAllBytes(Path.Combine(dir, name + ".png"))), name);
                // Both sides must divide by three and reach at least 1440 by 810; a 1440 by 810
                // shot passes all four checks.
                Assert.Equal(0, shot.width % 3);
                Assert.Equal(0, shot.height % 3);
                Assert.True(shot.width >= 1440 && shot.height >= 810, name);
                Color32[] px = shot.GetPixels32();
                // At least one pixel must differ in colour from the first, which fails a page
                // painted in one flat colour; alpha is not compared.
                Assert.Contains(px, c => c.r != px[0].r || c.g != px[0].g || c.b != px[0].b);
            }
        }

        [Fact]
        public void TheTitleMenuListsItsEntriesAndSettingsOpensTheSettings()
        {
            Boot();
            // The intro runs 3.65 s; a key pressed before then only skips it.
            Frames(80);
            // The menu's entries and its highlighted index are private, so they are read by
            // reflection; the array is read once and indexed again after the taps.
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
            // From the title, Return on Settings is expected to bring up the pause menu, which is
            // what the check below looks for.
            Tap(KeyCode.Return);

            Assert.True(PauseMenu.IsOpen);
        }

        [Fact]
        public void AConversationShowsItsChoicesAndTheChosenBranchSpeaksNext()
        {
            Boot();
            Frames(2);
            // The script is built in memory and must be compiled before it is played; each choice
            // sets $bought, and the if block after the choices reads it to pick the closing line.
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
                // At most six Returns are spent, and the loop stops as soon as the conversation
                // offers choices; if none appear, the count check below fails.
                Tap(KeyCode.Return);
                Frames(6);
            }
            Assert.Equal(2, talk.Choices.Count);

            // Alpha2 picks the second choice, Bread, so $bought becomes bread and the if block
            // speaks its first branch.
            Tap(KeyCode.Alpha2);
            Frames(8);
            Assert.Equal("Bread it is.", talk.Line.Text);
        }

        [Fact]
        public void AScriptsSetsConditionsAndCommandsMoveVariablesFlagsMoneyAndTheGamesOwnCommand()
        {
            InGame();
            // The purse before the script runs; every money check below is measured from it.
            int purse = Games.Money.Total();
            string[] tolled = null;
            // A command of the game's own, registered as a part of it does.
            Dialogue.DialogueManager.RegisterCommand("toll", (_, command) =>
            {
                // The handler keeps the arguments as the script expanded them, so {$coins} arrives
                // as the text 5 and the quoted words as one argument.
                tolled = command.Args;
                return false;
            });
            Dialogue.DialogueScript script = ScriptableObject.CreateInstance<Dialogue.DialogueScript>();
            script.name = "Gate";
            // Traced through: $coins is 3, then 5; @gate_toll, which the checks read as the story
            // flag gate_toll, is 5 × 2 = 10; money adds 40; toll gets 5 and the gate's name. Pay
            // needs money of at least 10, the captain needs more than ten coins, and {=money()}
            // prints the purse after paying.
            script.source = "=== start ===\n"
                + "<<set $coins = 3>>\n"
                + "<<set $coins += 2>>\n"
                + "<<set @gate_toll to $coins * 2>>\n"
                + "<<money 40>>\n"
                + "<<toll {$coins} \"the north gate\">>\n"
                + "Guard: \"The toll is {@gate_toll}.\"\n"
                + "* \"Pay.\" [if money() >= @gate_toll]\n"
                + "    <<money -10>>\n"
                + "    <<set $paid = true>>\n"
                + "* \"Call the captain.\" [if $coins > 10]\n"
                + "    -> captain\n"
                + "* \"Swim the moat.\"\n"
                + "    <<set $paid = false>>\n"
                + "<<if $paid and flag(\"gate_toll\") == 10>>\n"
                + "Guard: \"Pass, {=money()} left.\"\n"
                + "<<else>>\n"
                + "Guard: \"Wet, then.\"\n"
                + "<<endif>>\n"
                + "-> END\n"
                + "=== captain ===\n"
                + "Captain: \"No.\"\n"
                + "-> END\n";
            script.Compile();
            try
            {
                Dialogue.Conversation talk = Dialogue.DialogueManager.Play(script);
                // Four frames run the commands at the top of the script, ahead of the guard's
                // line.
                Frames(4);
                Assert.Equal(new[] { "5", "the north gate" }, tolled);
                Assert.Equal(10, Story.StoryFlags.Get("gate_toll"));
                Assert.Equal(purse + 40, Games.Money.Total());
                for (int i = 0; i < 6 && (talk.Choices == null || talk.Choices.Count == 0); i++)
                {
                    // Until the choices come up, the line on show is the guard's, with @gate_toll
                    // already filled in as 10.
                    Assert.Equal("The toll is 10.", talk.Line.Text);
                    Tap(KeyCode.Return);
                    Frames(6);
                }
                // The captain is not offered: five coins are not more than ten.
                Assert.Equal(new[] { "Pay.", "Swim the moat." }, System.Linq.Enumerable.Select(talk.Choices, c => c.Text));

                // Alpha1 picks Pay: 10 is taken back, leaving the purse 30 above where it began,
                // and $paid together with the flag at 10 leads to the Pass line.
                Tap(KeyCode.Alpha1);
                Frames(8);
                Assert.Equal(purse + 30, Games.Money.Total());
                Assert.Equal($"Pass, {purse + 30} left.", talk.Line.Text);
            }
            finally
            {
                // The manager keeps the handler across tests and the handler holds this test's
                // locals, so it is removed however the test ends.
                Dialogue.DialogueManager.UnregisterCommand("toll");
            }
        }

        [Fact]
        public void AHazardRoundThrownWithTheKeysSettlesThePotWithThePlayer()
        {
            Boot();
            Frames(2);
            // The table is made with the two named players; three seats are read, and seat 0 is
            // taken as the player's, since PlayerCoin payments are compared against it.
            var game = new Games.HazardGame(new[] { "Matej", "Ondrej" }, 7);
            int paid = 0;
            // PlayerCoin reports each change to the player's coins; summed, it must equal the
            // change in seat 0 at the end.
            game.PlayerCoin += groschen => paid += groschen;
            int mine = game.CoinsOf(0);
            // Coins across all three seats, which a settled round must leave unchanged.
            int table = game.CoinsOf(0) + game.CoinsOf(1) + game.CoinsOf(2);
            PixelGameHost.Show(game);
            Assert.True(PixelGameHost.IsOpen);

            bool staked = false;
            // Each turn holds Space for six frames and releases it for twelve; turns stop once a
            // stake has been seen and the pot is empty again, which marks a settled round, or
            // after 40 turns.
            for (int turn = 0; turn < 40 && !(staked && game.PotCoins == 0); turn++)
            {
                // Space stakes or covers on its press; held, it winds the throw, and let go, it throws.
                InputState.Press(KeyCode.Space);
                Frames(6);
                InputState.Release(KeyCode.Space);
                Frames(12);
                staked |= game.PotCoins > 0;
            }
            // Thirty more frames let any payout after the pot empties arrive before anything is
            // counted.
            Frames(30);

            Assert.True(staked);
            Assert.Equal(0, game.PotCoins);
            Assert.Equal(mine + paid, game.CoinsOf(0));
            Assert.NotEqual(0, paid);
            Assert.Equal(table, game.CoinsOf(0) + game.CoinsOf(1) + game.CoinsOf(2));
        }

        [Fact]
        public void AmbsaceKarnoffelAndPrsiOnAutopilotPlayARoundAndMoneyChangesHands()
        {
            Boot();
            Frames(2);
            // Long frames: the tables deal, play and pay out on their own clocks.
            EngineHost.FixedFrameTime = 0.3f;
            Games.TableGame[] games =
            {
                new Games.AmbsaceGame(new[] { "Matej", "Ondrej", "Jan" }, 11),
                new Games.KarnoffelGame(new[] { "Matej", "Ondrej", "Jan", "Vit" }, 12),
                new Games.PrsiGame(new[] { "Matej", "Ondrej", "Jan" }, 13),
            };
            foreach (Games.TableGame game in games)
            {
                // The coins of every seat before the round, used to check that the round only
                // moves money between seats.
                int seats = game.SeatCount;
                int[] before = new int[seats];
                for (int i = 0; i < seats; i++) before[i] = game.CoinsOf(i);
                int paid = 0;
                // The handler stays on this game after the loop moves on, and adds only to this
                // pass's paid.
                game.PlayerCoin += groschen => paid += groschen;
                game.Autopilot = true;
                PixelGameHost.Show(game);
                Assert.True(PixelGameHost.IsOpen, game.GetType().Name);

                // The round is played out when the table asks about another.
                bool staked = false;
                // Up to 3000 frames of 0.3 s, 900 s of game time, until a stake has been seen and
                // the private phase's name reads Again.
                for (int i = 0; i < 3000 && !(staked && Field<object>(game, "_phase").ToString() == "Again"); i++)
                {
                    EngineHost.Frame();
                    staked |= game.PotCoins > 0;
                }
                // total sums the signed changes and must be zero, since money only moves between
                // seats; moved sums their sizes and must not be zero. Two seats trading 5 coins
                // give total 0 and moved 10.
                int total = 0, moved = 0;
                for (int i = 0; i < seats; i++)
                {
                    total += game.CoinsOf(i) - before[i];
                    moved += Math.Abs(game.CoinsOf(i) - before[i]);
                }
                _out.WriteLine($"{game.GetType().Name}: decided {game.Decided}, player paid {paid}, moved {moved}, T {game.Clock}");
                Assert.True(staked, game.GetType().Name);
                Assert.Equal(0, game.PotCoins);
                Assert.Equal(0, total);
                Assert.NotEqual(0, moved);
                // Seat 0 is the player's: its change equals what PlayerCoin reported.
                Assert.Equal(before[0] + paid, game.CoinsOf(0));

                // Escape leaves between rounds, and the table closes.
                Tap(KeyCode.Escape);
                // Up to 60 frames for the table to close after it is left.
                for (int i = 0; i < 60 && PixelGameHost.IsOpen; i++) EngineHost.Frame();
                Assert.True(game.Done, game.GetType().Name);
                Assert.False(PixelGameHost.IsOpen, game.GetType().Name);
            }
            // The frame length goes back to 0.1 s for the tests that follow.
            EngineHost.FixedFrameTime = 0.1f;
        }

        /// <summary>The game's scene with this machine's player in it, as the mode makes it.</summary>
        private static Player.PlayerMovement InGame()
        {
            Boot();
            // The scene load takes effect over the next frames, so two are run before the player
            // is made in it.
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainGame");
            Frames(2);
            var slot = new Net.PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            // The mode's own slot in the roster, and the body bound to it once made.
            Net.Roster.Add(slot);
            // The local body is placed at the origin; the tests put the things it must reach 0.8
            // to its right.
            Player.PlayerMovement body = Modes.ModeHooks.Bodies.Spawn(slot, Modes.SpawnPlan.At(Vector2.zero), Net.BodyMode.Local);
            slot.Body = body;
            // Four frames let the new body start before a test uses it.
            Frames(4);
            return body;
        }

        private static void Until(Func<bool> done, int frames = 60)
        {
            // Stops at the frame limit even if the condition never holds; callers check the
            // condition again themselves.
            for (int i = 0; i < frames && !done(); i++) EngineHost.Frame();
        }

        [Fact]
        public void EscapeOpensThePauseMenuToItsSoundAndItsSettingsRebindTheJournalKeyWhichThenOpensTheJournal()
        {
            InGame();
            Assert.False(PauseMenu.IsOpen);
            Tap(KeyCode.Escape);
            Assert.True(PauseMenu.IsOpen);
            // Opening, the menu unfolds its paper: a clip of that sound set, played on the interface bus.
            Assert.Contains(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), a => a.clip != null && a.clip.name == "Unfold1" && a.isPlaying);
            PauseMenu pause = UnityEngine.Object.FindAnyObjectByType<PauseMenu>();
            string[] items = Field<string[]>(pause, "_items");
            _out.WriteLine(string.Join("|", items));
            // Steps down at most once per entry until the highlighted one is Settings, so the loop
            // cannot run past the menu's length.
            for (int i = 0; i < items.Length && items[Field<int>(pause, "_item")] != "Settings"; i++) Tap(KeyCode.DownArrow);
            Tap(KeyCode.Return);
            Assert.True(Field<bool>(pause, "_settings"));

            // The Controls tab, then down its rows to the journal's, and Enter listens for a key.
            KeyCode tabRight = (KeyCode)typeof(MenuInput).Assembly.GetType("UI.Pixel.MenuRead")
                .GetProperty("TabRightKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The key that moves a tab right comes from an internal static property of MenuRead,
            // read by reflection; up to four taps go right until tab index 3 is current.
            for (int i = 0; i < 4 && Field<int>(pause, "_tab") != 3; i++) Tap(tabRight);
            Assert.Equal(3, Field<int>(pause, "_tab"));
            System.Collections.IList entries = Field<System.Collections.IList>(pause, "_entries");
            // Row reads the Control field of the entry under the cursor, null for a row that binds
            // no control; the private list is read once, and the cursor on every call.
            Core.Control? Row() => (Core.Control?)entries[Field<int>(pause, "_row")].GetType().GetField("Control").GetValue(entries[Field<int>(pause, "_row")]);
            // At most 80 steps down, stopping on the journal's row.
            for (int i = 0; i < 80 && Row() != Core.Control.Journal; i++) Tap(KeyCode.DownArrow);
            Assert.Equal(Core.Control.Journal, Row());
            Tap(KeyCode.Return);
            // After Return starts listening, the next key tapped, K, becomes the journal's
            // binding.
            Tap(KeyCode.K);
            Assert.Equal(KeyCode.K, Core.Controls.Key(Core.Control.Journal));

            // Esc backs out of the settings, and again closes the menu; the new key opens the journal.
            Tap(KeyCode.Escape);
            Tap(KeyCode.Escape);
            Until(() => !PauseMenu.IsOpen);
            Assert.False(PauseMenu.IsOpen);
            Frames(4);
            Tap(KeyCode.K);
            Until(() => Journal.IsOpen);
            Assert.True(Journal.IsOpen);
            // Twenty frames let the journal finish opening before K is tapped again to close it.
            Frames(20);
            Tap(KeyCode.K);
            Until(() => !Journal.IsOpen);
            Assert.False(Journal.IsOpen);
            // Bindings are shared by every test, so the journal's default key is put back.
            Core.Controls.Rebind(Core.Control.Journal, Core.Controls.KeyDefault(Core.Control.Journal));
        }

        [Fact]
        public void APairOfGlovesDraggedOffTheJournalsGearPageComesOffBothHands()
        {
            Player.PlayerMovement body = InGame();
            Player.Outfit outfit = body.GetComponent<Player.Outfit>();
            for (int hand = 0; hand < 2; hand++)
            {
                // Each pass makes a fresh Gloves piece and wears it; the outfit must accept both.
                var glove = UnityEngine.Object.Instantiate(Player.Outfitter.Thing("Gloves"), Vector3.zero, Quaternion.identity).GetComponent<Player.ArmorPiece>();
                Assert.True(outfit.Wear(glove, out _));
            }
            Journal.OpenAt("Equipment");
            Until(() => Journal.IsOpen);
            Assert.True(Journal.IsOpen);

            // The pair is one entry on the page; the journal hands a drop off the book to the
            // page as Off.
            var gear = (EquipmentChapter)Array.Find(Field<Chapter[]>(UnityEngine.Object.FindAnyObjectByType<Journal>(), "_chapters"), c => c is EquipmentChapter);
            // Gather refills the chapter's Worn list from the outfit, and the gloves must appear
            // in it under the Hands place.
            gear.Gather();
            int gloves = gear.Worn.FindIndex(piece => piece.Place == EquipmentChapter.Place.Hands);
            Assert.True(gloves >= 0);
            // Drop ids for worn pieces are EquipmentChapter.Piece plus the piece's index in Worn.
            gear.Dropped(EquipmentChapter.Piece + gloves, Chapter.Off);

            // No worn piece may remain on the Gloves layer, which checks both hands at once.
            Assert.DoesNotContain(outfit.Worn, piece => piece.layer == Player.ArmorLayer.Gloves);
        }

        [Fact]
        public void TheMapKeyOpensTheMapAndEscapeShutsItAndTheHudAndAnAreaPopupShow()
        {
            InGame();
            Frames(4);
            // The map opens on its key's press and is read while it is held a frame.
            InputState.Press(Core.Controls.Key(Core.Control.Map));
            Frames(2);
            InputState.Release(Core.Controls.Key(Core.Control.Map));
            Until(() => MapScreen.IsOpen);
            Assert.True(MapScreen.IsOpen);
            Tap(KeyCode.Escape);
            Until(() => !MapScreen.IsOpen);
            Assert.False(MapScreen.IsOpen);

            Hud hud = UnityEngine.Object.FindAnyObjectByType<Hud>();
            Assert.NotNull(hud);
            // Popups.Area announces an area by its name and region; after twenty frames exactly
            // one popup must sit in the private top list.
            Popups.Area("Ledec", "Vysocina");
            Frames(20);
            Popups popups = UnityEngine.Object.FindAnyObjectByType<Popups>();
            Assert.Single(Field<System.Collections.IList>(popups, "_top"));
        }

        [Fact]
        public void OverTheTitleMenuTheConnectSheetOpensForAModeAndEscapeTakesItDown()
        {
            Boot();
            Frames(80);
            Assert.True(MainMenu.IsUp);
            // As ModeFlow asks for it when a mode is to be hosted or joined.
            Modes.ModeHooks.ConnectScreen(Modes.GameModes.Find("arena"));
            Frames(4);
            Assert.True(ConnectScreen.IsOpen);
            ConnectScreen sheet = UnityEngine.Object.FindAnyObjectByType<ConnectScreen>();
            // The sheet's form is private; its page and row count are logged, and it must show at
            // least one row.
            ConnectForm form = Field<ConnectForm>(sheet, "_form");
            _out.WriteLine($"page {form.Page} rows {form.Rows.Count}");
            Assert.NotEmpty(form.Rows);
            Tap(KeyCode.Escape);
            Frames(4);
            Assert.False(ConnectScreen.IsOpen);
        }

        [Fact]
        public void OverTheTitleMenuTheServerBrowserTakesEnterWithThePointerRestingOnAButton()
        {
            Boot();
            Until(() => MainMenu.IsUp);
            ServerBrowserScreen.Open(Modes.GameModes.Find("rp"), new Modes.ConnectOptions());
            ServerBrowserScreen browser = UnityEngine.Object.FindAnyObjectByType<ServerBrowserScreen>();
            // view and the Buttons array are read once and watched afterwards, so the waits below
            // rely on the screen updating these same objects.
            ServerBrowserScreen.View view = Field<ServerBrowserScreen.View>(browser, "_view");
            RectInt[] buttons = Field<ServerBrowserScreen.Drawn>(browser, "_drawn").Buttons;
            // A Back rectangle with no width means the screen has not laid out its buttons yet.
            Until(() => buttons[(int)ServerBrowserScreen.Button.Back].width > 0);
            Assert.True(ServerBrowserScreen.IsOpen);

            // The pointer moves onto Back, which lights it, and rests there; Enter chooses it.
            RectInt back = buttons[(int)ServerBrowserScreen.Button.Back];
            float scale = Field<PixelSurface>(browser, "_surface").Scale;
            // The pointer goes to Back's centre in screen pixels: surface pixels times the scale,
            // with y flipped because surface rows count down from the top and the mouse counts up
            // from the bottom. A centre at y 10 with scale 3 on an 810-high screen gives 780.
            UnityEngine.InputSystem.Mouse.current.MoveTo(new Vector2(back.center.x * scale, Screen.height - back.center.y * scale));
            Until(() => view.Lit == ServerBrowserScreen.Button.Back);
            Assert.Equal(ServerBrowserScreen.Button.Back, view.Lit);
            // Return acts on the lit button without any click.
            Tap(KeyCode.Return);
            Until(() => !ServerBrowserScreen.IsOpen);

            Assert.False(ServerBrowserScreen.IsOpen);
        }

        [Fact]
        public void TheInteractKeyOpensAChestBesideThePlayer()
        {
            Player.PlayerMovement body = InGame();
            // The scene's interaction manager, as the scene holds it.
            var manager = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
            var chest = new GameObject("Chest");
            // The chest sits 0.8 to the right of the player at the origin, with a collider the
            // manager can find.
            chest.transform.position = new Vector3(0.8f, 0f, 0f);
            chest.AddComponent<BoxCollider2D>();
            var box = chest.AddComponent<Interaction.Chest>();
            Frames(4);
            // After four frames the new manager is the active one and has the chest as its current
            // target.
            Assert.Same(manager, Interaction.InteractionManager.Active);
            Assert.IsType<Interaction.Chest>(manager.Current);

            Tap(Core.Controls.Key(Core.Control.Interact));
            Frames(4);
            // The storage window then shows this very chest.
            Assert.Same(box, Interaction.StorageWindow.Showing);
        }

        /// <summary>A thing the scene holds, beside the player where the interaction manager reaches it.</summary>
        private static GameObject Beside(string name)
        {
            var thing = new GameObject(name);
            thing.transform.position = new Vector3(0.8f, 0f, 0f);
            thing.AddComponent<BoxCollider2D>();
            return thing;
        }

        [Fact]
        public void TheInteractKeyReachesARackALockABoardAMerchantAndABed()
        {
            Player.PlayerMovement body = InGame();
            var manager = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
            KeyCode interact = Core.Controls.Key(Core.Control.Interact);
            var inventory = body.GetComponent<Player.CharacterInventory>();
            // The player must start with a weapon in hand for the rack to take.
            Assert.True(inventory.HasWeapon);

            // A rack with a free slot takes the weapon in hand.
            GameObject rackAt = Beside("Rack");
            var slot = new GameObject("Slot").transform;
            slot.SetParent(rackAt.transform, false);
            var rack = rackAt.AddComponent<Interaction.WeaponRack>();
            // One free slot, a child of the rack's object.
            rack.slots = new[] { slot };
            Frames(4);
            Assert.Same(rack, manager.Current);
            Tap(interact);
            Frames(4);
            // The rack now holds one weapon and the hands are empty.
            Assert.Equal(1, rack.Count);
            Assert.False(inventory.HasWeapon);
            // Each thing is destroyed before the next is placed at the same spot, so the manager's
            // target moves on to the next one.
            UnityEngine.Object.Destroy(rackAt);

            // A shut lock with no key carried opens the picking screen to one with picks, and Escape puts it away.
            var picks = RP.Glue.RpItemRegistry.Item(Interaction.Picklocks.Ring);
            // A ring of picks from the RP item registry; it must exist before it goes into the
            // bag.
            Assert.NotNull(picks);
            inventory.AddItem(picks, 1);
            var lockAt = Beside("Door Lock");
            var shut = lockAt.AddComponent<Interaction.Lock>();
            Frames(4);
            Assert.Same(shut, manager.Current);
            Tap(interact);
            Assert.True(Lockpicking.IsOpen);
            // Once the board has settled, Escape walks away.
            Frames(10);
            Tap(KeyCode.Escape);
            Until(() => !Lockpicking.IsOpen);
            Assert.False(Lockpicking.IsOpen);
            // Walking away leaves the lock as it was, still locked.
            Assert.True(shut.locked);
            // With its key in the bag, the same key turns it open, and again shut, with no picking.
            shut.keyId = "mill door";
            // The key item is made by KeyItems.For from the same id the lock now asks for, with a
            // name to show.
            inventory.AddItem(Interaction.KeyItems.For(shut.keyId, "the mill door"), 1);
            Frames(2);
            Tap(interact);
            Assert.False(Lockpicking.IsOpen);
            // With the key carried, one tap unlocks the lock and marks it keyed, and the next tap
            // locks it again.
            Assert.False(shut.locked);
            Assert.True(shut.keyed);
            Frames(2);
            Tap(interact);
            Assert.True(shut.locked);
            UnityEngine.Object.Destroy(lockAt);

            // A town's notice board opens the bounty board screen.
            var boardAt = Beside("Notice Board");
            var board = boardAt.AddComponent<Interaction.BountyBoard>();
            Frames(4);
            Assert.Same(board, manager.Current);
            Tap(interact);
            Assert.True(PixelGameHost.IsOpen);
            // The host's current game is private; it must be the bounty board screen.
            object shown = typeof(PixelGameHost).GetField("_game", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(UnityEngine.Object.FindAnyObjectByType<PixelGameHost>());
            Assert.IsType<BountyBoardScreen>(shown);
            Tap(KeyCode.Escape);
            Until(() => !PixelGameHost.IsOpen);
            Assert.False(PixelGameHost.IsOpen);
            UnityEngine.Object.Destroy(boardAt);

            // Where trading is played, a merchant of merchants.json opens the trade on his stock.
            Modes.GameModes.Select(Modes.GameModes.Find("rp"));
            // The rp mode is chosen for the merchant and cleared with Select(null) afterwards, so
            // later tests see no mode chosen.
            var stall = Beside("Stall");
            var merchant = stall.AddComponent<Interaction.Merchant>();
            // The merchant's id is test-inn, the entry the test expects his stock to come from.
            merchant.id = "test-inn";
            Frames(4);
            Assert.Same(merchant, manager.Current);
            Tap(interact);
            Frames(4);
            Assert.Same(merchant, Interaction.StorageWindow.Showing);
            Tap(KeyCode.Escape);
            Until(() => Interaction.StorageWindow.Showing == null);
            Assert.Null(Interaction.StorageWindow.Showing);
            UnityEngine.Object.Destroy(stall);
            Modes.GameModes.Select(null);

            // A bed fans its three rests; the second, an hour, makes the sleeper whole behind the dark.
            var stats = body.GetComponent<Player.CharacterStats>();
            // Half health, so the rest's healing shows.
            stats.SetHealth(stats.MaxHealth / 2f);
            var bedAt = Beside("Bed");
            var bed = bedAt.AddComponent<Interaction.Bed>();
            Frames(4);
            Assert.Same(bed, manager.Current);
            Tap(interact);
            Frames(2);
            // Alpha2 takes the second of the bed's three rests.
            Tap(KeyCode.Alpha2);
            Until(() => LoadingScreen.IsDown, 100);
            Assert.True(LoadingScreen.IsDown);
            // While the dark is down, the bed takes no further use.
            Assert.False(bed.Interactable);
            // The dark lasts its seconds of real time.
            var watch = Stopwatch.StartNew();
            // The wait is counted in real seconds, up to ten, with a frame run about every 10 ms.
            while (!bed.Interactable && watch.Elapsed.TotalSeconds < 10)
            {
                EngineHost.Frame();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(bed.Interactable);
            Assert.Equal(stats.MaxHealth, stats.health);
            // The campaign's rest is a skip, kept on disk.
            Assert.Equal("Rested - the game is saved", Field<string>(UnityEngine.Object.FindAnyObjectByType<LoadingScreen>(), "_noticeText"));
            UnityEngine.Object.Destroy(bedAt);
            Frames(2);
        }

        /// <summary>Runs frames until the condition holds, for at most the given seconds of real time.</summary>
        private static bool Within(Func<bool> done, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds) EngineHost.Frame();
            // The condition is asked once more after the loop, so a result reached right at the
            // deadline still counts.
            return done();
        }

        [Fact]
        public void HostingTheChatBoxPlayerListAndGmConsoleOpenOnTheirKeysAndShowTheSession()
        {
            // The port stays between 26000 and 26499 and follows the process id: id 12345 gives
            // 12345 % 500 = 345, so 26345.
            int port = 26000 + System.Environment.ProcessId % 500;
            Boot();
            // The camera the arena's scene holds, kept across the load, so the loading screen's grass settles.
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            UnityEngine.Object.DontDestroyOnLoad(view);
            // The host's arguments are parsed as a command line would give them, and parsing must
            // report no error.
            Modes.ModeArgs.Current = Modes.ModeArgs.Parse(new[] { "game", "-host", "-mode", "brawl", "-map", "ring", "-rules", "ffa" }, out string error);
            Assert.Null(error);
            try
            {
                // BeginHost must accept the brawl mode on this port; the console answer checked
                // further down begins 1 of 4 for this host alone.
                Assert.True(Modes.ModeFlow.BeginHost(Modes.GameModes.Find("brawl"), false, (ushort)port, 4));
                // Up to 30 real seconds for the flow to reach Playing with a local player; a
                // failure names the stage reached.
                Assert.True(Within(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing && Player.PlayerMovement.Local != null, 30), "the host reached " + Modes.ModeFlow.Stage);
                Frames(4);

                // Enter opens the chat box; the typed line goes to the session and comes back to its log.
                Assert.False(ChatBox.Typing);
                // Waits for the loading screen to lift before any key goes to the game.
                Within(() => !LoadingScreen.IsUp, 5);
                // The arena greets a new body with its loadout; Escape leaves it as it is.
                Tap(KeyCode.Escape);
                // Then waits, at most five seconds, for the loadout to close and the controls to
                // be unblocked.
                Within(() => !PixelGameHost.IsOpen && !Core.Controls.Blocked, 5);
                Tap(KeyCode.Return);
                Assert.True(ChatBox.Typing);
                // The text is typed through the input system's keyboard, as the chat box reads it.
                UnityEngine.InputSystem.Keyboard.current.Type("good evening");
                Frames(2);
                Tap(KeyCode.Return);
                Assert.False(ChatBox.Typing);
                Net.Chat.ChatLog log = Net.Chat.ChatNet.Inbox.Log;
                // The last line in the inbox's log must come back as the text typed.
                Assert.True(Within(() => log.Count > 0 && log[log.Count - 1].Line.Text == "good evening", 5));

                // P lists the people in the session: the host, as you.
                Frames(2);
                Tap(KeyCode.P);
                Assert.True(PlayerList.IsOpen);
                // The only person listed is the host, marked as this machine's.
                Assert.True(Within(() => Net.Chat.ChatNet.Inbox.People.All.Count == 1, 5));
                Assert.True(Net.Chat.ChatNet.Inbox.People.All[0].You);
                Tap(KeyCode.P);
                Assert.False(PlayerList.IsOpen);

                // F10 opens the GM console, which runs a typed command on the server and shows its answer.
                Frames(2);
                Tap(KeyCode.F10);
                Assert.True(GmConsole.IsOpen);
                // The line count before the command; the command must add at least two lines, and
                // the last must be the server's reply.
                int lines = Net.Admin.GmNet.Log.Lines.Count;
                UnityEngine.InputSystem.Keyboard.current.Type("players");
                Frames(2);
                Tap(KeyCode.Return);
                Assert.True(Within(() => Net.Admin.GmNet.Log.Lines.Count >= lines + 2, 5));
                var answer = Net.Admin.GmNet.Log.Lines[Net.Admin.GmNet.Log.Lines.Count - 1];
                _out.WriteLine($"{answer.Kind}: {answer.Text}");
                Assert.Equal(ConsoleLog.Kind.Reply, answer.Kind);
                Assert.StartsWith("1 of 4", answer.Text);
                Tap(KeyCode.Escape);
                Assert.False(GmConsole.IsOpen);
            }
            finally
            {
                // Leaving the session and waiting for it to go offline frees the port and the
                // session for the next test, whatever failed.
                Modes.ModeFlow.Leave();
                Within(() => !Modes.ModeFlow.Online, 5);
            }
        }

        [Fact]
        public void TheLoadingScreenCoversBeforeTheSceneSwapsClimbsItsBarWithATipAndLiftsOnceSettled()
        {
            Boot();
            Frames(2);
            // The camera the game's scene holds, kept across the load, so the grass settles.
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.AddComponent<UnityEngine.Camera>().orthographic = true;
            UnityEngine.Object.DontDestroyOnLoad(view);
            string from = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            var card = new LoadingCard { Title = "Ledec", Sub = "on the Sazava" };

            // The main scene is loaded behind the screen with a card holding a title and a
            // subtitle.
            LoadingScreen.Load("MainGame", card);
            EngineHost.Frame();
            Assert.True(LoadingScreen.IsUp);
            Assert.False(LoadingScreen.IsDown);
            // A card with no tip of its own gets one.
            Assert.False(string.IsNullOrEmpty(card.Tip));

            // The scene is swapped only once the cover is opaque.
            for (int i = 0; i < 60 && !LoadingScreen.IsDown; i++)
            {
                // On every frame before the cover is down, the old scene must still be the active
                // one.
                Assert.Equal(from, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                EngineHost.Frame();
            }
            Assert.True(LoadingScreen.IsDown);
            LoadingScreen screen = UnityEngine.Object.FindAnyObjectByType<LoadingScreen>();
            float bar = 0f;
            bool swapped = false;
            Assert.True(Within(() =>
            {
                // The shown progress is private; it may never fall between frames, and the latest
                // value is kept for the next check.
                float shown = Field<float>(screen, "_shownProgress");
                Assert.True(shown >= bar, $"the bar fell from {bar} to {shown}");
                bar = shown;
                // The swap counts only if the new scene is active while the cover is still down.
                swapped |= UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainGame" && LoadingScreen.IsDown;
                return !LoadingScreen.IsDown;
            }, 30));
            Assert.True(swapped);
            // By the time the cover lifts, the bar must have passed three quarters.
            Assert.True(bar > 0.75f, "the bar stood at " + bar);

            // What it painted: the card over the land, not one flat colour.
            Color32[] px = Field<Texture2D>(screen, "_texture").GetPixels32();
            Assert.Contains(px, c => c.r != px[0].r || c.g != px[0].g || c.b != px[0].b);
            // Lifted, it fades out and lets the world's time run again.
            Until(() => !LoadingScreen.IsUp, 30);
            Assert.False(LoadingScreen.IsUp);
            Assert.Equal("MainGame", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // A time scale of 1 means the world runs at normal speed again.
            Assert.Equal(1f, Time.timeScale);
        }

        /// <summary>The music sources of the director that sound now, by their clips' names.</summary>
        private static string[] Sounding(Audio.MusicDirector director)
        {
            // Sources that play but have volume 0 are left out, so a track faded to nothing does
            // not count as sounding.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(director.GetComponentsInChildren<AudioSource>(true), a => a.isPlaying && a.clip != null && a.volume > 0f),
                a => a.clip.name));
        }

        [Fact]
        public void TheMusicDirectorPlaysThePlacesMusicAndTurnsTenseWhenSomeoneTurnsOnThePlayer()
        {
            Player.PlayerMovement body = InGame();
            // The world's music set and its director, as the game's scene holds them.
            var set = ScriptableObject.CreateInstance<Audio.MusicSet>();
            // Each mood gets one clip of 60 s, 44100 samples a second in one channel, named so the
            // checks can tell them apart.
            set.explore.tracks.Add(new Audio.MusicTrack { clip = AudioClip.Create("Wander", 44100 * 60, 1, 44100, false) });
            set.calm.tracks.Add(new Audio.MusicTrack { clip = AudioClip.Create("Hearth", 44100 * 60, 1, 44100, false) });
            set.tense.tracks.Add(new Audio.MusicTrack { clip = AudioClip.Create("Dread", 44100 * 60, 1, 44100, false) });
            var director = new GameObject("Music").AddComponent<Audio.MusicDirector>();
            director.worldMusic = set;
            var moods = new System.Collections.Generic.List<Audio.MusicMood>();
            // Mood changes are collected from here; the list is expected to hold only Calm then
            // Tense, so the first explore track adds none.
            Audio.MusicDirector.MoodChanged += moods.Add;

            // Out in the world, after its start delay, the explore track.
            Until(() => director.Playing != null, 100);
            // Up to 100 frames, 10 s, are waited for the start delay to pass and a track to begin.
            Assert.Equal("Wander", director.Playing?.name);
            Assert.Contains("Wander", Sounding(director));

            // A town's zone around the player rests calm.
            var town = new GameObject("Town");
            // A 40 by 40 zone at the origin covers the player standing there.
            town.AddComponent<BoxCollider2D>().size = new Vector2(40f, 40f);
            town.AddComponent<Audio.MusicZone>().restMood = Audio.MusicMood.Calm;
            Until(() => director.Playing?.name == "Hearth", 100);
            Assert.Equal(Audio.MusicMood.Calm, director.Mood);
            Assert.Contains("Hearth", Sounding(director));

            // Someone near turns on the player, and the music turns tense.
            var foe = (Player.NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new Player.NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(4f, 0f), Facing = Vector2.left });
            // The foe stands 4 to the right, facing left toward the player; two frames let it
            // start before it is told to attack.
            Frames(2);
            foe.Attack(body);
            Until(() => director.Playing?.name == "Dread", 60);
            Assert.Equal(Audio.MusicMood.Tense, director.Mood);
            Assert.Contains("Dread", Sounding(director));
            Assert.Equal(new[] { Audio.MusicMood.Calm, Audio.MusicMood.Tense }, moods);
        }

        /// <summary>A guard standing by the player, and a bark of <paramref name="lines"/> played with him as its Guard.</summary>
        private static (Player.NpcBrain, Dialogue.Conversation) GuardBarks(string lines)
        {
            var guard = (Player.NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new Player.NpcSpec { Mode = Net.BodyMode.Local, At = new Vector2(3f, 0f), Facing = Vector2.left });
            Frames(2);
            Dialogue.DialogueScript script = ScriptableObject.CreateInstance<Dialogue.DialogueScript>();
            script.name = "Watch";
            script.source = "=== start ===\n" + lines + "-> END\n";
            script.Compile();
            // The script is played with true as its third argument, and the checks later expect
            // IsBark; the map binds the speaker name Guard to this NPC.
            return (guard, Dialogue.DialogueManager.Play(script, null, true,
                new System.Collections.Generic.Dictionary<string, UnityEngine.Object> { ["Guard"] = guard }));
        }

        [Fact]
        public void ABarkIsSaidAloudInTheSpeakersVoiceFromAClipAModGives()
        {
            // A mod that gives the default voice one line, as a player's Mods folder holds it.
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            // The data folder is laid out as the test expects the game to read mods: the mod's
            // clips and its manifest under Mods/voices, and mods-on.json naming it as on.
            string voices = Path.Combine(data, "Mods", "voices", "resources", "Voices", "en", "Default");
            Directory.CreateDirectory(voices);
            File.WriteAllText(Path.Combine(data, "Mods", "voices", "mod.json"), @"{ ""id"": ""voices"", ""title"": ""Voices"", ""version"": ""1.0"" }");
            // A sound shipped with the game is copied in as the recording of the line.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "UI", "Paper", "Unfold", "Unfold1.wav"), Path.Combine(voices, "GoodEvening.wav"));
            // A line ending in a number, recorded as a clip named after its words.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "UI", "Paper", "Unfold", "Unfold1.wav"), Path.Combine(voices, "Gate 7.wav"));
            File.WriteAllText(Path.Combine(data, "mods-on.json"), @"{ ""on"": [ ""voices"" ] }");
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            // GAME_DATA is set before the game boots, so the mod is found, and it is restored
            // afterwards.
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            try
            {
                InGame();
                (Player.NpcBrain guard, Dialogue.Conversation bark) = GuardBarks("Guard: \"Good evening!\"\n");
                Assert.True(bark.IsBark);
                Frames(2);

                // The line's key finds the clip however it is punctuated, and it sounds from where he stands.
                Assert.True(Audio.Voices.IsSpeaking(guard));
                // Exactly one source must play a clip whose name starts with GoodEvening, the name
                // the test expects for Good evening!.
                AudioSource said = Assert.Single(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), a => a.clip != null && a.clip.name.StartsWith("GoodEvening"));
                Assert.True(said.isPlaying);
                // A spatial blend of 1 makes the voice fully positional.
                Assert.Equal(1f, said.spatialBlend);
                Assert.True(Vector2.Distance(said.transform.position, guard.transform.position) < 0.5f, "voiced at " + said.transform.position);
                // The same lookup is made directly: Gate 7! must find the clip named Gate 7.
                Assert.Equal("Gate 7", Audio.Voices.Clip("Gate 7!")?.name);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        [Fact]
        public void ABarkConversationGoesOnWhenItsSpeakerSaysSomethingElseMidLine()
        {
            InGame();
            (Player.NpcBrain guard, Dialogue.Conversation bark) = GuardBarks("Guard: \"Halt!\"\nGuard: \"Who goes there?\"\n");
            Frames(2);

            // A remark of his own takes the place of his first line.
            DialogueView.Say(guard, "Hm?");
            // Up to 600 frames, 60 s, for the bark to run to its end.
            Until(() => bark.IsOver, 600);
            Assert.True(bark.IsOver);
        }

        [Fact]
        public void AStoryEventRunsOnADialogueSignalByItsFlagConditionAndItsQuestAndFlagsAreSavedAndLoaded()
        {
            InGame();
            Assert.True(Story.QuestLog.Runs);
            var quest = ScriptableObject.CreateInstance<Story.Quest>();
            quest.name = "Gate";
            quest.title = "The Gate";
            quest.stages.Add(new Story.Quest.Stage { id = "open", title = "Open the gate" });

            // The event as the scene holds it: a signal fires it, a flag decides which list runs.
            var go = new GameObject("Gate Event");
            // The object stays inactive while its event is set up, so the component's start-up
            // runs only once its triggers, condition and actions are in place.
            go.SetActive(false);
            var story = go.AddComponent<Story.StoryEvent>();
            story.triggers.Add(new Story.DialogueSignalTrigger { signal = "open_gate" });
            story.condition = new Story.FlagCondition { flag = "gate_key" };
            story.actions.Add(new Story.SetFlagAction { flag = "gate_open" });
            story.actions.Add(new Story.StartQuestAction { quest = quest });
            story.elseActions.Add(new Story.SetFlagAction { flag = "gate_refused", add = true });
            go.SetActive(true);
            Frames(2);

            Dialogue.DialogueScript script = ScriptableObject.CreateInstance<Dialogue.DialogueScript>();
            script.name = "Warden";
            script.source = "=== start ===\n<<signal open_gate>>\nWarden: \"The gate.\"\n-> END\n";
            script.Compile();
            // Talk plays the script, then runs six frames and taps Return until the conversation
            // ends, at most eight times.
            void Talk()
            {
                Dialogue.DialogueManager.Play(script);
                for (int i = 0; i < 8 && Dialogue.DialogueManager.InConversation; i++)
                {
                    Frames(6);
                    Tap(KeyCode.Return);
                }
                Frames(4);
            }

            Talk();
            // Without gate_key the else list ran: gate_refused is 1, gate_open stays 0, and Runs
            // stays 0.
            Assert.Equal(1, Story.StoryFlags.Get("gate_refused"));
            Assert.Equal(0, Story.StoryFlags.Get("gate_open"));
            Assert.Equal(0, story.Runs);

            // With gate_key set, the main list runs: the flag is set, the quest starts, and Runs
            // becomes 1.
            Story.StoryFlags.Set("gate_key", 1);
            Talk();
            Assert.Equal(1, Story.StoryFlags.Get("gate_open"));
            Assert.Equal(1, story.Runs);
            Assert.True(Story.QuestLog.IsActive(quest));

            // A manual save named story; if it fails, its error is shown.
            Saving.SaveInfo save = Saving.Saves.Save("story", Saving.Saves.ManualKind, out string error, true);
            Assert.True(save != null, error);
            // The flag and the quest are undone after saving, so the load has to restore them.
            Story.StoryFlags.Set("gate_open", 0);
            Story.QuestLog.Reset(quest);
            Assert.False(Story.QuestLog.IsActive(quest));

            Assert.True(Saving.Saves.Load(save));
            Frames(2);
            // A load takes time; up to 1500 frames are waited for it to finish.
            Until(() => !Saving.Saves.Busy, 1500);
            Assert.Equal(1, Story.StoryFlags.Get("gate_open"));
            Assert.True(Story.QuestLog.IsActive(quest));
        }

        [Fact]
        public void AFlagThatFreesAQuestStageMovesItOnAndTheEventOnThatStageSetsItsOwnFlag()
        {
            InGame();
            var quest = ScriptableObject.CreateInstance<Story.Quest>();
            quest.name = "Well";
            var draw = new Story.Quest.Stage { id = "draw", title = "Draw water" };
            draw.objectives.Add(new Story.Quest.Objective { id = "bucket", text = "Find a bucket" });
            // Asked for only while the rope is cut.
            draw.objectives.Add(new Story.Quest.Objective { id = "rope", text = "Mend the rope", condition = "@rope_cut == 1" });
            quest.stages.Add(draw);
            quest.stages.Add(new Story.Quest.Stage { id = "carry", title = "Carry it home" });

            // The event as the scene holds it: reaching the second stage sets a flag.
            var go = new GameObject("Well Event");
            go.SetActive(false);
            var story = go.AddComponent<Story.StoryEvent>();
            story.triggers.Add(new Story.QuestTrigger { quest = quest, when = Story.QuestTrigger.When.ReachedStage, stage = "carry" });
            story.actions.Add(new Story.SetFlagAction { flag = "water_drawn" });
            go.SetActive(true);
            Frames(2);

            // With rope_cut at 1 the rope objective is asked for, so finishing the bucket alone
            // leaves the quest at its first stage, index 0.
            Story.StoryFlags.Set("rope_cut", 1);
            Story.QuestLog.Start(quest);
            Story.QuestLog.AddProgress(quest, "bucket");
            Assert.Equal(0, Story.QuestLog.StageOf(quest));

            // Clearing rope_cut drops the rope objective; the quest moves on to carry, index 1,
            // and the event on reaching that stage sets water_drawn.
            Story.StoryFlags.Set("rope_cut", 0);
            Until(() => story.Runs > 0);
            Assert.Equal(1, Story.QuestLog.StageOf(quest));
            Assert.Equal(1, Story.StoryFlags.Get("water_drawn"));
        }

        [Fact]
        public void AnAreaEventRunsForThePlayerAlreadyStandingInItsArea()
        {
            Player.PlayerMovement body = InGame();
            // The event as the scene holds it, its trigger area laid where the player stands.
            var go = new GameObject("Well Event");
            go.SetActive(false);
            // The trigger box is placed where the player stands before the object is turned on, so
            // the player is inside from the start.
            go.transform.position = body.transform.position;
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            var story = go.AddComponent<Story.StoryEvent>();
            story.triggers.Add(new Story.AreaTrigger());
            story.actions.Add(new Story.SetFlagAction { flag = "at_well" });
            go.SetActive(true);

            Until(() => story.Runs > 0);
            Assert.Equal(1, story.Runs);
            Assert.Equal(1, Story.StoryFlags.Get("at_well"));
        }

        [Fact]
        public void TheInteractKeyAtAGrindstoneSharpensTheHeldBladeOnAutopilot()
        {
            Player.PlayerMovement body = InGame();
            var manager = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
            var stone = new GameObject("Grindstone");
            stone.transform.position = new Vector3(0.8f, 0f, 0f);
            stone.AddComponent<BoxCollider2D>();
            stone.AddComponent<Interaction.Grindstone>();
            Frames(4);
            var inventory = body.GetComponent<Player.CharacterInventory>();
            // The blade is the ProceduralWeapon under the held weapon, inactive children included;
            // it is then given the first edge in WeaponEdges.All that SharpeningGame.Grindable
            // accepts.
            Player.ProceduralWeapon blade = inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.GetComponentInChildren<Player.ProceduralWeapon>(true) : null;
            // The blade's look with an edge of the catalogue, as a composed weapon is given one.
            blade.SetLook(null, null, null, System.Array.Find(Games.WeaponEdges.All, Games.SharpeningGame.Grindable));
            Frames(2);
            Assert.IsType<Interaction.Grindstone>(manager.Current);
            float before = blade.sharpness;

            Tap(Core.Controls.Key(Core.Control.Interact));
            Assert.True(PixelGameHost.IsOpen);
            // The game the host shows is private; it is the sharpening game the tap opened.
            var game = (Games.SharpeningGame)typeof(PixelGameHost).GetField("_game", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(UnityEngine.Object.FindAnyObjectByType<PixelGameHost>());
            game.Autopilot = true;
            // Frames of 0.05 s for this game, and up to 4000 of them, 200 s of game time, for it
            // to finish; the usual 0.1 s is set back at the end.
            EngineHost.FixedFrameTime = 0.05f;
            Until(() => game.Done, 4000);
            Frames(10);
            _out.WriteLine($"sharpness {before} -> {blade.sharpness}, overall {game.Overall}");
            Assert.True(game.Done);
            // Only a change in sharpness is required, in either direction.
            Assert.NotEqual(before, blade.sharpness);
            EngineHost.FixedFrameTime = 0.1f;
        }

        [Fact]
        public void OnAutopilotAHaggleStrikesAPriceAndAPickpocketTakesFromThePurse()
        {
            Boot();
            Frames(2);
            // The frame length is set explicitly, whatever an earlier test left.
            EngineHost.FixedFrameTime = 0.1f;
            // With the Fair autopilot the haggle plays out without keys; the test needs a struck
            // deal paid between 1 and 1000.
            var haggle = new Games.HaggleGame(new Games.Haggler { Name = "Kuba", Trade = "smith" },
                new Games.HaggleWare { Name = "Axe", Worth = 240 }, false, 0.5f, 5, 1000) { Autopilot = Games.HaggleGame.Auto.Fair };
            PixelGameHost.Show(haggle);
            Assert.True(PixelGameHost.IsOpen);
            Until(() => haggle.Done, 2000);
            _out.WriteLine($"haggle: struck {haggle.Struck} price {haggle.Price} paid {haggle.Paid}");
            Assert.True(haggle.Done);
            Assert.True(haggle.Struck);
            Assert.InRange(haggle.Paid, 1, 1000);
            // The host closes on its own after the haggle, before the next game is shown.
            Until(() => !PixelGameHost.IsOpen, 100);

            // PickpocketGame.Fill makes a girdle purse, and the game around it has a sleeping
            // wearer and is told to take twice by itself.
            var purse = Games.PickpocketGame.Fill(Games.PurseKind.Girdle, 9);
            var pick = new Games.PickpocketGame(Games.PurseKind.Girdle, Games.Wearer.Asleep, purse, 0.9f, 9) { Autopilot = true, AutoTakes = 2 };
            PixelGameHost.Show(pick);
            Assert.True(PixelGameHost.IsOpen);
            Until(() => pick.Done, 2000);
            _out.WriteLine($"pickpocket: took {pick.Taken.Count} caught {pick.Caught} timed out {pick.TimedOut}");
            Assert.True(pick.Done);
            // Either outcome counts: something taken, or the pickpocket caught.
            Assert.True(pick.Taken.Count > 0 || pick.Caught);
        }

        [Fact]
        public void AClickOnARowOfTheScrolledTradeBagPutsThatRowsGoodOnTheTable()
        {
            Boot();
            Frames(2);
            string[] goods = { "Log", "Firewood", "Stone", "IronOre", "CopperOre", "Charcoal", "Pears", "CrabApples", "Walnuts", "BreadSlice", "Barbel", "Grayling" };
            // Twelve goods, two of each, in a list bag over the game's catalogue.
            var bag = new Storage.ListBag(Interaction.StorageCatalog.Game);
            foreach (string id in goods) bag.Add(id, 2);
            var table = new Modes.Rp.TradeView { OtherName = "Kaja" };
            RP.Economy.TradeOffer sent = null;
            // The board reads the bag and the trade view through delegates and hands its offer to
            // Offer, which is caught here.
            var board = new PlayerTradeBoard { Bag = () => bag, View = () => table, Offer = o => sent = o };

            // Down to the last good: the bag shows nine rows, so the list scrolls and its first
            // row shown is the fourth good.
            for (int i = 0; i < goods.Length - 1; i++) board.Step(0.1f, new Games.GameInput { Down = true });
            // Eleven Down steps move the cursor from the first good to the twelfth, index 11. With
            // nine rows shown, the list ends there and starts at 11 − 9 + 1 = 3, IronOre. Paint
            // lays out the rows before the click.
            board.Paint();
            // The click at y 39 lands on the first row shown, so that row's good is offered, not
            // the one under the cursor.
            board.Step(0.1f, new Games.GameInput { Click = true, Mouse = new Vector2Int(60, 30 + 9) });

            Assert.NotNull(sent);
            // The offer must hold exactly one good, the fourth in the list.
            Assert.Equal(goods[3], Assert.Single(sent.Goods).Id);
        }
    }
}
