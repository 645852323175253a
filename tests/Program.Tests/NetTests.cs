using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        /// <summary>A free port of this class's range (22000-22999) for this test run: the process id plus an offset, then the test's own step.</summary>
        private static int Port(int step) => 22000 + (System.Environment.ProcessId + Offset + step * 7) % 1000;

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
            Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output + "\nthe host:\n" + host.Output);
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

            string before = BootPlayer();
            try
            {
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
                LeavePlayer(before);
                server.Type("stop now");
                server.Exit(15);
            }
        }

        [Fact]
        public void AClientOfAHostWalksAndIsMovedAndBothSidesSeeItsBodyThere()
        {
            int port = Port(5);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, "Bob", "gm");
            try
            {
                Assert.True(host.WaitFor("[ModeFlow] Host rp: Playing", 30), host.Output);
                Join(port, host);
                MakeCharacter("Bob Miller");
                // The host puts the client's body away from where the host's own player stands (the
                // crowd would press it), and the client's own body is there.
                Assert.Matches(@"is at \(20, -8\)\.$", AskHost("tp \"Bob Miller\" 20 -8", host));
                Assert.True(Frames(() => Vector2.Distance(Player.PlayerMovement.Local.transform.position, new Vector2(20f, -8f)) < 0.5f, 10),
                    "the client stays at " + (Vector2)Player.PlayerMovement.Local.transform.position + "\n" + host.Output);
                int stay = 0;
                Frames(() => ++stay > 30, 5);
                Vector2 from = Player.PlayerMovement.Local.transform.position;
                Vector2 seenFrom = Where("Bob Miller", host);
                Assert.True(Vector2.Distance(from, new Vector2(20f, -8f)) < 0.5f, "the client went back to " + from);
                Assert.True(Vector2.Distance(seenFrom, new Vector2(20f, -8f)) < 0.5f, "the host has it at " + seenFrom);

                // Then the client walks with a key, and the host sees it go.
                UnityEngine.InputSystem.Keyboard.current.Press(UnityEngine.InputSystem.Key.D);
                DateTime until = DateTime.UtcNow.AddSeconds(1.5);
                Frames(() => DateTime.UtcNow > until, 3);
                UnityEngine.InputSystem.Keyboard.current.Release(UnityEngine.InputSystem.Key.D);
                until = DateTime.UtcNow.AddSeconds(1);
                Frames(() => DateTime.UtcNow > until, 3);

                Vector2 to = Player.PlayerMovement.Local.transform.position;
                Vector2 seenTo = Where("Bob Miller", host);
                Assert.True(to.x - from.x > 1f, $"the client moved from {from} to {to}");
                Assert.True(seenTo.x - seenFrom.x > 1f, $"the host saw it go from {seenFrom} to {seenTo}\n" + host.Output);
                Assert.True(Vector2.Distance(to, seenTo) < 0.5f, $"the client is at {to}, the host has it at {seenTo}");
                Assert.True(ModeFlow.Online, host.Output);

                // Bandages the host gives reach the client's own bag.
                var bag = Player.PlayerMovement.Local.GetComponentInChildren<Player.CharacterInventory>();
                var bandage = Resources.Load<Player.ItemData>("body/Bandage");
                uint had = bag.AmountOf(bandage);
                Assert.Equal("Bob got 2 x Bandage.", AskHost("give \"Bob Miller\" Bandage 2", host));
                Assert.True(Frames(() => bag.AmountOf(bandage) == had + 2, 10), $"the bag holds {bag.AmountOf(bandage)} bandages after {had}\n" + host.Output);
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        /// <summary>Joins the RP host as Bob Miller, puts Hal at (20, -8) and Bob at (<paramref name="x"/>, -8), and finds Hal's body on the client.</summary>
        internal static Player.Character BesideHal(int port, GameProcess host, float x)
        {
            string at = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(host.WaitFor("[ModeFlow] Host rp: Playing", 30), host.Output);
            Join(port, host);
            MakeCharacter("Bob Miller");
            Assert.Equal("Hal is at (20, -8).", AskHost("tp Hal 20 -8", host));
            Assert.Equal($"Bob is at ({at}, -8).", AskHost($"tp \"Bob Miller\" {at} -8", host));
            Player.PlayerMovement me = Player.PlayerMovement.Local;
            Player.Character hal = null;
            Assert.True(Frames(() =>
            {
                foreach (Player.Character body in UnityEngine.Object.FindObjectsByType<Player.Character>(FindObjectsSortMode.None))
                    if (body != me && Vector2.Distance(body.transform.position, new Vector2(20f, -8f)) < 0.5f) hal = body;
                return hal != null && Vector2.Distance(me.transform.position, new Vector2(x, -8f)) < 0.5f;
            }, 10), "no body of Hal's there on the client");
            return hal;
        }

        [Fact]
        public void AClientTakesUpASwordTheHostLaysDownAndItsBlowHurtsTheHostsPlayer()
        {
            int port = Port(10);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, "Bob", "gm");
            try
            {
                Player.Character hal = BesideHal(port, host, 20.9f);
                Player.PlayerMovement me = Player.PlayerMovement.Local;

                // The host lays a sword at Bob's feet; his interact key takes it up, and the host lets him keep it.
                Assert.Equal("Made thing Sword at (21.3, -8).", AskHost("spawn thing Sword 21.3 -8", host));
                new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
                var bag = me.GetComponentInChildren<Player.CharacterInventory>();
                // The RP mode's starting torch is a pickup too: the sword is waited for by name.
                Assert.True(Frames(() => System.Array.Exists(UnityEngine.Object.FindObjectsByType<Player.WeaponPickup>(FindObjectsSortMode.None), p => p.name.StartsWith("Sword")), 10));
                InputState.Tap(Core.Controls.Key(Core.Control.Interact));
                DateTime kept = DateTime.UtcNow.AddSeconds(2);
                Frames(() => DateTime.UtcNow > kept, 4);
                Assert.True(bag.CurrentWeaponHeld != null, "the sword went back\n" + host.Output);

                // Swung at Hal until the spawn's shelter (15 s) is over and a blow lands: the host
                // judges Bob's claim, hurts its own player and tells the client his health.
                float health = hal.Health.Health;
                DateTime until = DateTime.UtcNow.AddSeconds(40);
                while (DateTime.UtcNow < until && hal.Health.Health >= health)
                {
                    UnityEngine.InputSystem.Mouse.current.MoveTo(Camera.CameraMovement.Active.View.WorldToScreenPoint(hal.transform.position));
                    UnityEngine.InputSystem.Mouse.current.Press(0);
                    for (int i = 0; i < 5; i++) EngineHost.Frame();
                    UnityEngine.InputSystem.Mouse.current.Release(0);
                    DateTime swung = DateTime.UtcNow.AddSeconds(1.5);
                    Frames(() => DateTime.UtcNow > swung, 3);
                }
                Assert.True(hal.Health.Health < health, $"Hal's health {health} -> {hal.Health.Health}\n" + host.Output);
                Assert.True(hal.IsAlive);
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        /// <summary>A peer granted a change is waited for while the change is due, and one that matches is never corrected.</summary>
        [Fact]
        public void AGrantedLoadoutChangeIsWaitedForAndAMatchingOneIsLeftAlone()
        {
            var agreement = new Net.Items.LoadoutAgreement();
            agreement.Granted(5, 0);
            Assert.Equal(Net.Items.AgreementStep.None, agreement.Tick(5, 1, false, false));
            Assert.Equal(Net.Items.AgreementStep.None, agreement.Tick(5, 10, true, false));
        }

        [Fact]
        public void AClientSearchesTheDeadHostsSackAndWhatItTakesOutAndPutsInIsSeenOnTheHost()
        {
            int port = Port(11);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, "Bob", "gm");
            try
            {
                Player.Character hal = BesideHal(port, host, 21f);
                Player.PlayerMovement me = Player.PlayerMovement.Local;

                // Hal carries two logs (an item the RP registry makes at runtime) when he dies; his sack on
                // the client is opened through the host, and shows what the host filled it with.
                Assert.Equal("Hal got 2 x Log.", AskHost("give Hal Log 2", host));
                Assert.Equal("Hal is dead.", AskHost("kill Hal", host));
                Interaction.Chest sack = null;
                Assert.True(Frames(() => (sack = Interaction.Remains.On(hal.gameObject)) != null, 10), "no sack on Hal's body");
                sack.Interact(me, -1);
                Assert.True(Frames(() => Interaction.StorageWindow.Link != null, 10), "the sack did not open\n" + host.Output);
                Storage.IStorageLink link = Interaction.StorageWindow.Link;
                int Row(Storage.IStoreSide side, string id)
                {
                    for (int i = 0; i < side.Count; i++) if (side[i].Id == id && side[i].Count > 0) return i;
                    return -1;
                }
                int Count(Storage.IStoreSide side, string id) => Row(side, id) < 0 ? 0 : side[Row(side, id)].Count;
                Assert.Equal(2, Count(link.Box, "Log"));
                int bread = Count(link.Box, "BreadSlice");
                int mine = Count(link.Bag, "BreadSlice");
                Assert.True(mine > 0, "the starting kit's bread did not reach the client's bag");

                // The logs taken out reach Bob's bag, and the host has them there.
                Assert.Equal(2, link.Move(Storage.StoreSide.Box, Row(link.Box, "Log"), -1, 2).Moved);
                Assert.True(Frames(() => Count(link.Box, "Log") == 0 && Count(link.Bag, "Log") == 2, 10), "the logs stay in the sack\n" + host.Output);
                Assert.Equal("Bob gave up 2 x Log.", AskHost("take \"Bob Miller\" Log 2", host));
                Assert.True(Frames(() => Count(link.Bag, "Log") == 0, 10));

                // A slice of bread put in is in the sack as the host tells it.
                Assert.Equal(1, link.Move(Storage.StoreSide.Bag, Row(link.Bag, "BreadSlice"), -1, 1).Moved);
                Assert.True(Frames(() => Count(link.Box, "BreadSlice") == bread + 1, 10), "the sack holds " + Count(link.Box, "BreadSlice") + " slices\n" + host.Output);
                Assert.Equal(mine - 1, Count(link.Bag, "BreadSlice"));
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        /// <summary>A client of a dedicated siege, whose mod sells two kits, asks the shop for the second; the server takes the ask, and the client holds the kit's sword.</summary>
        [Fact]
        public void AClientBuysASiegeKitAndHoldsIt()
        {
            int port = Port(12);
            const string Manifest = @"{ ""id"": ""siegemod"", ""title"": ""Siege mod"", ""sieges"": [ { ""name"": ""hold"", ""attackers"": [ { ""name"": ""Peasants"" } ],
  ""kits"": [ { ""title"": ""Militia"" }, { ""title"": ""Sergeant"", ""weapon"": ""Longsword"" } ] } ] }";
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            Directory.CreateDirectory(Path.Combine(data, "Mods", "siegemod"));
            File.WriteAllText(Path.Combine(data, "Mods", "siegemod", "mod.json"), Manifest);
            using var server = GameProcess.StartIn(data, null, "-server", "-mode", "brawl", "-rules", "siegemod/hold", "-mods", "siegemod", "-auth", "none", "-port", port.ToString());
            Assert.True(server.WaitFor("READY port=", 30), server.Output);
            string before = BootPlayer();
            try
            {
                // The client switches the same mod on, as its mods menu would.
                string mine = Path.Combine(System.Environment.GetEnvironmentVariable("GAME_DATA"), "Mods", "siegemod");
                Directory.CreateDirectory(mine);
                File.WriteAllText(Path.Combine(mine, "mod.json"), Manifest);
                Modding.Mods.Switch("siegemod", true);
                Join(port, server);
                Assert.True(Frames(() => Modes.Brawl.SiegeShop.Active, 15), "no siege shop on the client\n" + server.Output);
                Assert.Equal(0, Modes.Brawl.SiegeShop.MyWorn);
                Player.CharacterInventory Bag() => Player.CharacterInventory.Of(Player.PlayerMovement.Local);
                string sword = Saving.Content.Prefab("thing/Longsword").name + "(Clone)";

                Modes.Brawl.SiegeShop.Ask(1);
                Assert.True(Frames(() => Modes.Brawl.SiegeShop.MyWorn == 1 && Bag()?.CurrentWeaponHeld?.name == sword, 15),
                    $"worn {Modes.Brawl.SiegeShop.MyWorn}, held {Bag()?.CurrentWeaponHeld?.name}\n" + server.Output);
            }
            finally
            {
                LeavePlayer(before);
                server.Type("stop now");
                server.Exit(15);
            }
        }

        /// <summary>A client's sack set down by the drop key on a host: the host lays it where it was put down and tells the client, on whose side it lies there, and the interact key takes it up again from the host.</summary>
        [Fact]
        public void AClientsSackPutDownOnAHostLiesThereOnBothSidesAndIsTakenUpAgain()
        {
            int port = Port(13);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, "Bob", "gm");
            try
            {
                BesideHal(port, host, 25f);
                Player.PlayerMovement me = Player.PlayerMovement.Local;
                new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
                Player.Heavy sack = Resources.Load<Player.Heavy>("Heavies/Sack");
                // Shouldered as from a heap of them; the drop key sets it down, and the client lays nothing itself.
                Assert.True(me.Carrying.Take(sack));
                InputState.Tap(Core.Controls.Key(Core.Control.DropWeapon));
                Environment.GateLog laid = null;
                Assert.True(Frames(() => (laid = UnityEngine.Object.FindAnyObjectByType<Environment.GateLog>()) != null, 10), "no sack lies on the client\n" + host.Output);
                Assert.False(me.Carrying.Active);
                Assert.Same(sack, laid.Heavy);
                Assert.True(Vector2.Distance(laid.transform.position, me.transform.position) < 0.5f, $"laid at {(Vector2)laid.transform.position}, the client at {(Vector2)me.transform.position}");

                // Taken up again: the host grants it and both sides lose the lying sack.
                InputState.Tap(Core.Controls.Key(Core.Control.Interact));
                Assert.True(Frames(() => me.Carrying.Load == sack && laid == null, 10), "the sack was not taken up\n" + host.Output);
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        /// <summary>
        /// Past two minutes of play, by the host's own ticks (its net clock is real time, so the test waits them out),
        /// a client still sees the host's player go where the host puts him, and once he is back on his feet after a
        /// fall, his new body too.
        /// </summary>
        [Fact]
        public void AClientStillSeesTheHostsPlayerMoveAfterTwoMinutesOfPlayAndHisBodyRespawnedAfterThat()
        {
            int port = Port(14);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, "Bob", "gm");
            try
            {
                Player.Character hal = BesideHal(port, host, 23f);
                Player.PlayerMovement me = Player.PlayerMovement.Local;
                double joined = Net.Replication.ReplicationRuntime.ServerTickNow;
                double Played() => (Net.Replication.ReplicationRuntime.ServerTickNow - joined) / Net.Replication.ReplicationRuntime.TickHz;
                bool There(Player.Character body, float x, float y) => body != null && Vector2.Distance(body.transform.position, new Vector2(x, y)) < 0.5f;

                // Well past the minute that spends the first allowance of snapshot bytes, Hal goes where the host puts him.
                Assert.True(Frames(() => Played() > 92, 150), "played " + Played());
                Assert.Equal("Hal is at (21, -6).", AskHost("tp Hal 21 -6", host));
                Assert.True(Frames(() => There(hal, 21f, -6f), 10), $"after {Played():0} s of play Hal stays at {(Vector2)hal.transform.position}\n" + host.Output);

                // He falls, and half a minute later, past two minutes of play, he is back in a new body, which goes where the host puts it.
                Assert.Equal("Hal is dead.", AskHost("kill Hal", host));
                Player.Character again = null;
                Assert.True(Frames(() =>
                {
                    foreach (Player.Character body in UnityEngine.Object.FindObjectsByType<Player.Character>(FindObjectsSortMode.None))
                        if (body != me && body != hal && body.IsAlive) again = body;
                    return again != null;
                }, 45), "no new body of Hal's on the client\n" + host.Output);
                Assert.True(Played() > 120, "played " + Played());
                Assert.Equal("Hal is at (20, -8).", AskHost("tp Hal 20 -8", host));
                Assert.True(Frames(() => There(again, 20f, -8f), 10), $"after {Played():0} s of play Hal's new body stays at {(Vector2)again.transform.position}\n" + host.Output);
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        /// <summary>A container's rows carry their tags as text (the wire's move, the chest's snapshot and its save): each kind of tag reads back as it was.</summary>
        [Fact]
        public void AStacksTagReadsBackFromItsTextForm()
        {
            var tags = new[]
            {
                RP.Items.ItemTag.OfQuality(74, iron: true, maker: 9, brittle: true),
                RP.Items.ItemTag.OfDocument(120, 3),
                RP.Items.ItemTag.OfKey(77),
                RP.Items.ItemTag.OfQuality(40).WithStolen(12, 3, 7),
                RP.Items.ItemTag.None.WithFood(600, 2),
            };
            foreach (RP.Items.ItemTag tag in tags)
                Assert.Equal(tag, RP.Items.ItemTag.Parse(tag.ToString()));
            Assert.Equal("", RP.Items.ItemTag.None.ToString());
        }

        [Fact]
        public void TheSameAccountJoiningAfterARestartGetsItsCharacterBackFromTheWorldStore()
        {
            int port = Port(6);
            var bob = ("STEAM_USER_ID", "5");
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            using (var server = GameProcess.StartIn(data, null, "-server", "-auth", "none", "-port", port.ToString()))
            {
                Assert.True(server.WaitFor("READY port=", 30), server.Output);
                using (var client = GameProcess.StartWith(bob, "-connect", "127.0.0.1:" + port, "-name", "Bob"))
                {
                    Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output);
                    server.Type("tp Bob 12 6");
                    Assert.True(server.WaitFor("Bob is at (12, 6).", 20), server.Output);
                }
                Assert.True(server.WaitFor("[leave] account=steam:76561197960265733", 15), server.Output);
                server.Type("stop now");
                Assert.Equal(0, server.Exit(15));
                // The first arrival got the starting kit.
                Assert.Contains("adding item: Bandage", server.Output);
            }

            // A new server process on the same data: nothing is left of the first but its files.
            using (var server = GameProcess.StartIn(data, null, "-server", "-auth", "none", "-port", port.ToString()))
            {
                Assert.True(server.WaitFor("READY port=", 30), server.Output);
                Assert.Contains("world village: Loaded", server.Output);
                using (var client = GameProcess.StartWith(bob, "-connect", "127.0.0.1:" + port, "-name", "Bob"))
                {
                    Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output);
                    server.Type("players");
                    Assert.True(server.WaitFor("[player] rtt", 20), server.Output);
                    Assert.Matches(@"Bob #1 \(steam:76561197960265733\) \[player\] rtt \d+ ms at \(12, 6\)", server.Output);
                }
                server.Type("stop now");
                Assert.Equal(0, server.Exit(15));
                Assert.DoesNotContain("adding item: Bandage", server.Output);
            }
        }

        /// <summary>
        /// On a dedicated server a client takes up what the console lays at his feet: a gambeson, an arming cap
        /// and the kettle hat that goes over it, a heater shield and a hatchet. The server keeps each by its id;
        /// after a save and a restart on the same data he rejoins holding and wearing them, and the hatchet in
        /// his hand is woodcutting's axe.
        /// </summary>
        [Fact]
        public void WhatAClientTakesFromTheConsoleIsKeptByItsIdAcrossARestart()
        {
            int port = Port(15);
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            string characters = Path.Combine(data, "Server", "worlds", "village", "characters");
            string[] things = { "Gambeson", "ArmingCap", "Kettlehat", "HeaterShield", "Hatchet" };
            string Id(Component thing) => thing != null ? Saving.Content.ThingId(thing.gameObject) : null;
            bool Has(Player.PlayerMovement me, string thing) => Id(Player.CharacterInventory.Of(me).CurrentWeaponHeld) == "thing/" + thing
                || Id(Player.Shield.On(me)) == "thing/" + thing || me.GetComponent<Player.Outfit>().Worn.Any(piece => Id(piece) == "thing/" + thing);
            string Saved() => Directory.Exists(characters) ? string.Concat(Directory.GetFiles(characters, "*.json").Select(File.ReadAllText)) : "";
            string before = BootPlayer();
            try
            {
                using (GameProcess server = GameProcess.StartIn(data, null, "-server", "-auth", "none", "-port", port.ToString()))
                {
                    Assert.True(server.WaitFor("READY port=", 30), server.Output);
                    Join(port, server);
                    MakeCharacter("Bob Miller");
                    Assert.Equal("Bob is at (20, -8).", server.Ask("tp Bob 20 -8"));
                    var interaction = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
                    foreach (string thing in things)
                    {
                        Assert.Equal("Made thing " + thing + " at (20.4, -8).", server.Ask("spawn thing " + thing + " 20.4 -8"));
                        Assert.True(Frames(() => interaction.Current is Component offered && offered.name == thing + "(Clone)", 10), thing + " is not offered\n" + server.Output);
                        InputState.Tap(Core.Controls.Key(Core.Control.Interact));
                        Assert.True(Frames(() => Has(Player.PlayerMovement.Local, thing), 10), thing + " was not taken\n" + server.Output);
                    }

                    // The server's own record of him names each by its id.
                    server.Type("save");
                    Assert.True(server.WaitFor("world saved (Admin)", 20), server.Output);
                    Assert.True(Frames(() => things.All(thing => Saved().Contains("\"thing/" + thing + "\"")), 10), Saved());
                    server.Type("stop now");
                    Assert.Equal(0, server.Exit(15));
                }
                Assert.True(Frames(() => !ModeFlow.Running && UI.Pixel.MainMenu.IsUp, 20), "the client stays at " + ModeFlow.Stage);

                using (GameProcess server = GameProcess.StartIn(data, null, "-server", "-auth", "none", "-port", port.ToString()))
                {
                    Assert.True(server.WaitFor("READY port=", 30), server.Output);
                    Join(port, server);
                    Player.PlayerMovement me = Player.PlayerMovement.Local;
                    Assert.True(Frames(() => things.All(thing => Has(me, thing)), 15), "he came back without some of them\n" + server.Output);
                    Assert.Equal("Hatchet", RP.Woodcutting.WoodlotWorld.ToolInHand(Player.CharacterInventory.Of(me)));
                }
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        /// <summary>Two writers of the world's list of taken ids at once, the one a step behind the other: the file holds every id of the version it is recorded as holding.</summary>
        [Fact]
        public void TwoWritersOfTheTakenIdsAtOnceLeaveTheFullerListOnDisk()
        {
            string world = Directory.CreateTempSubdirectory("world-").FullName;
            var ledger = new Saving.TakenLedger();
            var journal = new Net.Persist.GoneJournal(world, ledger);
            for (int i = 0; i < 40; i++)
            {
                ledger.Add("early" + i);
                long behind = ledger.Version;
                Exception failed = null;
                using var together = new Barrier(2);
                var other = new Thread(() =>
                {
                    together.SignalAndWait();
                    try { journal.EnsureWritten(behind); } catch (Exception e) { failed = e; }
                });
                other.Start();
                together.SignalAndWait();
                ledger.Add("late" + i);
                journal.EnsureWritten(ledger.Version);
                other.Join();
                Assert.Null(failed);
                Assert.Equal(ledger.Version, journal.WrittenVersion);
                string[] onDisk = new Net.Persist.GoneJournal(world, new Saving.TakenLedger()).Read();
                Assert.Equal(ledger.Snapshot(out _), onDisk);
            }
        }

        /// <summary>On an RP host a new character made in the plain look wears every piece of it: the ones under, a Krpce on each foot, and his dye's russet tunic.</summary>
        [Fact]
        public void ANewCharacterWearsEveryPieceOfHisLook()
        {
            int port = Port(16);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, null, null);
            try
            {
                Assert.True(host.WaitFor("[ModeFlow] Host rp: Playing", 30), host.Output);
                Join(port, host);
                MakeCharacter("Bob Miller");
                var outfit = Player.PlayerMovement.Local.GetComponent<Player.Outfit>();
                string[] look = Modes.Rp.CharacterLook.Plain.Pieces().Select(piece => "thing/" + piece).OrderBy(id => id).ToArray();
                string[] Worn() => outfit.Worn.Select(piece => Saving.Content.ThingId(piece.gameObject)).OrderBy(id => id).ToArray();
                Assert.Contains("thing/TunicRusset", look);
                Assert.True(Frames(() => Worn().SequenceEqual(look), 15), "he wears " + string.Join(", ", Worn()) + "\n" + host.Output);
                foreach (string foot in new[] { "FootL", "FootR" })
                    Assert.Contains(outfit.Worn, piece => Saving.Content.ThingId(piece.gameObject) == "thing/Krpce" && piece.transform.IsChildOf(outfit.Part(foot)));
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        [Fact]
        public void ChatLinesGoByTheirChannelsAndARefusalComesBackWithItsReason()
        {
            int port = Port(8);
            string before = BootPlayer();
            using GameProcess host = StartHost(port, null, null);
            try
            {
                Assert.True(host.WaitFor("[ModeFlow] Host rp: Playing", 30), host.Output);
                Join(port, host);

                // Five lines at once are the most one may say; the sixth is too fast.
                Assert.True(ChatNet.Typed("/s good evening", ChatChannel.Ooc));
                Assert.True(ChatNet.Typed("/y to arms", ChatChannel.Say));
                Assert.True(ChatNet.Typed("/o brb", ChatChannel.Say));
                Assert.True(ChatNet.Typed("// back", ChatChannel.Say));
                Assert.True(ChatNet.Typed("/me bows", ChatChannel.Say));
                Assert.True(ChatNet.Typed("/w Hal psst", ChatChannel.Say));
                Assert.True(Frames(() => Heard("System : " + ChatServer.TooFastReason), 15), Lines() + host.Output);
                foreach (string line in new[] { "[chat] Say Bob: good evening", "[chat] Shout Bob: to arms", "[chat] Ooc Bob: brb", "[chat] Ooc Bob: back", "[chat] Me Bob: bows" })
                    Assert.True(host.WaitFor(line, 10), line + "\n" + host.Output);
                Assert.DoesNotContain("psst", host.Output);

                // The allowance comes back with time: a whisper to the host's player, then one to nobody.
                DateTime until = DateTime.UtcNow.AddSeconds(5);
                Frames(() => DateTime.UtcNow > until, 6);
                Assert.True(ChatNet.Typed("/w Hal psst", ChatChannel.Say));
                Assert.True(host.WaitFor("[chat] Whisper Bob -> Hal: psst", 10), host.Output);
                Assert.True(Frames(() => Heard("Whisper Bob -> Hal: psst"), 10), Lines());
                Assert.True(ChatNet.Typed("/w Nobody hi", ChatChannel.Say));
                Assert.True(Frames(() => Heard("System Nobody: " + Addressee.NobodyReason), 10), Lines());

                // What the player's own machine answers without asking anybody.
                Assert.True(ChatNet.Typed("/w", ChatChannel.Say));
                Assert.True(ChatNet.Typed("/r thanks", ChatChannel.Say));
                Assert.True(ChatNet.Typed("/help", ChatChannel.Say));
                Assert.True(Heard("System : " + ChatRules.WhomReason), Lines());
                Assert.True(Heard("System : " + ChatNet.NobodyWhisperedReason), Lines());
                Assert.True(Heard("System : " + ChatRules.HelpText), Lines());
                Assert.DoesNotContain("thanks", host.Output);
            }
            finally
            {
                LeavePlayer(before);
            }
        }

        [Fact]
        public void TheConsoleKeepsTheDoorAndTheWireAndTheWorldIsSavedByItselfAndBackedUp()
        {
            int port = Port(9);
            string bob = "steam:76561197960265733";
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            Directory.CreateDirectory(Path.Combine(data, "Server"));
            File.WriteAllText(Path.Combine(data, "Server", "server.json"), "{ \"autosaveSeconds\": 30 }");
            using var server = GameProcess.StartIn(data, null, "-server", "-auth", "none", "-port", port.ToString(), "-netsim", "2:0:0");
            Assert.True(server.WaitFor("READY port=", 30), server.Output);

            Assert.Equal("'he' could be: heal, help.", server.Ask("he"));

            // A kicked player is told why; a banned account is refused with the ban until it is lifted.
            using (var client = GameProcess.StartWith(("STEAM_USER_ID", "5"), "-connect", "127.0.0.1:" + port, "-name", "Bob"))
            {
                Assert.True(client.WaitFor("Client rp: Playing", 30), client.Output);
                Assert.Equal("Kicked Bob: too loud", server.Ask("kick Bob too loud"));
                Assert.True(client.WaitFor("[net] session ended: too loud", 15), client.Output);
            }
            Assert.StartsWith("Banned " + bob + ": Banned until ", server.Ask("ban " + bob + " 1 griefing"));
            using (var client = GameProcess.StartWith(("STEAM_USER_ID", "5"), "-connect", "127.0.0.1:" + port, "-name", "Bob"))
            {
                Assert.True(client.WaitFor("[ModeFlow] failed:", 30), client.Output);
                Assert.Matches(@"\[ModeFlow\] failed: Banned until .* UTC: griefing", client.Output);
            }
            Assert.Equal(bob + " may come again.", server.Ask("unban " + bob));
            Assert.DoesNotContain(bob, File.ReadAllText(Path.Combine(data, "Server", "bans.json")));

            // The whitelist: listed with a role, granted another, opened, shown, taken off, closed.
            Assert.StartsWith("Added steam:76561197960265800 \"Ann\" [player, gm]. Join key: ", server.Ask("whitelist add Ann 76561197960265800 gm"));
            Assert.Equal("Ann (steam:76561197960265800) is now player, admin.", server.Ask("grant Ann admin"));
            Assert.StartsWith("The list is open", server.Ask("whitelist open"));
            string list = server.Ask("whitelist list");
            Assert.StartsWith("Open list, 1 listed", list);
            Assert.Contains("steam:76561197960265800 \"Ann\" [player, admin] key", list);
            Assert.Equal("Ann (steam:76561197960265800) is off the list.", server.Ask("whitelist remove Ann"));
            Assert.Equal("The list is closed: only the listed come in.", server.Ask("whitelist close"));
            string file = File.ReadAllText(Path.Combine(data, "Server", "whitelist.json"));
            Assert.DoesNotContain("Ann", file);
            Assert.Matches("\"open\": *false", file);

            Assert.Equal("net: from debug up.", server.Ask("loglevel net debug"));
            Assert.Equal("net: from debug up.", server.Ask("loglevel net"));
            Assert.Equal("Network: 200 ms round trip, 30 ms jitter, 3% loss, 0% doubled.", server.Ask("netsim 200:30:3"));
            Assert.Equal("Network conditions off.", server.Ask("netsim off"));
            // No scene of this build holds the world clock or the weather (README).
            Assert.Equal("No world clock is running.", server.Ask("time 12:00"));
            Assert.Equal("No weather system is running.", server.Ask("weather rain"));

            // server.json's autosave comes by itself; a backup then copies what was saved.
            Assert.True(server.WaitFor("world saved (Autosave)", 60), server.Output);
            string world = Path.Combine(data, "Server", "worlds", "village");
            Assert.Equal("Backing up to " + Path.Combine(world, "backups"), Regex.Replace(server.Ask("backup"), @"[/\\]\d{8}-\d{4}\.$", ""));
            Assert.True(server.WaitFor("[save] backup ", 15), server.Output);
            string copy = Directory.GetDirectories(Path.Combine(world, "backups"))[0];
            Assert.Contains("\"reason\":\"Autosave\"", File.ReadAllText(Path.Combine(copy, "world.json")));

            server.Type("restart now");
            Assert.Equal(3, server.Exit(15));
            Assert.Contains("The server restarts now.", server.Output);
        }

        /// <summary>A world whose file is lost comes back from its newest whole backup, not as a fresh world.</summary>
        [Fact]
        public void AWorldWhoseFileIsLostComesBackFromItsBackup()
        {
            string world = Directory.CreateTempSubdirectory("world-").FullName;
            var writer = new Net.Persist.StoreWriter(null);
            var store = new Net.Persist.WorldStoreCore(world, "village", writer);
            Assert.Equal(Net.Persist.WorldLoad.Fresh, store.Load());
            Assert.True(store.Save(new Saving.IStoreSection[0], "Manual", out _));
            Assert.NotNull(Net.Persist.Backups.Make(world, DateTime.UtcNow));
            File.Delete(Net.Persist.StorePaths.WorldFile(world));
            Assert.Equal(Net.Persist.WorldLoad.FromBackup, new Net.Persist.WorldStoreCore(world, "village", writer).Load());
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

        /// <summary>
        /// Boots this process's engine as a player's own machine: frames in real time (other classes
        /// leave game time stepping by a fixed amount), a data folder of its own, the menu standing.
        /// Returns the GAME_DATA to put back.
        /// </summary>
        internal static string BootPlayer()
        {
            // The last test's scene goes first, and the ground work queued as it and earlier worlds went lands: a boot drops
            // the objects that work it off, and a load's settle would then wait on it for good. So the litter's worker is
            // made again by a repaint asked for here, and the surface tiles' pump is run by hand.
            foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()) UnityEngine.Object.Destroy(root);
            Environment.GroundClutter.Repaint(new Rect(0f, 0f, 1f, 1f));
            Type surfaces = typeof(Environment.GroundClutter).Assembly.GetType("Environment.SurfaceTiles");
            MethodInfo pump = surfaces.GetMethod("Pump", BindingFlags.NonPublic | BindingFlags.Static);
            PropertyInfo tiling = surfaces.GetProperty("Busy");
            Frames(() =>
            {
                if (!Environment.GroundClutter.Busy && !(bool)tiling.GetValue(null)) return true;
                pump.Invoke(null, null);
                return false;
            }, 30);
            string before = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", Directory.CreateTempSubdirectory("game-").FullName);
            EngineHost.FixedFrameTime = 0f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            // The menu comes up first; the player joins from it once it stands.
            int shown = 0;
            Assert.True(Frames(() => ++shown > 5 && !Environment.Grass.Busy, 30));
            SceneCamera();
            return before;
        }

        /// <summary>Leaves the session, if any, and puts GAME_DATA back.</summary>
        internal static void LeavePlayer(string before)
        {
            ModeFlow.Leave();
            Frames(() => !ModeFlow.Online, 5);
            System.Environment.SetEnvironmentVariable("GAME_DATA", before);
        }

        /// <summary>
        /// A host (Hal, another Steam user than this process's) on the port; with a name, the
        /// village's list names this process's account under it with the roles given.
        /// </summary>
        internal static GameProcess StartHost(int port, string listed, string roles)
        {
            string data = Directory.CreateTempSubdirectory("game-").FullName;
            if (listed != null)
            {
                string village = Path.Combine(data, "Hosted", "village");
                Directory.CreateDirectory(village);
                File.WriteAllText(Path.Combine(village, "whitelist.json"),
                    "{ \"version\": 1, \"open\": true, \"players\": [ { \"account\": \"steam:" + Net.Session.LocalIdentity.SteamId()
                    + "\", \"name\": \"" + listed + "\", \"roles\": [\"player\", \"" + roles + "\"] } ] }");
            }
            return GameProcess.StartIn(data, ("STEAM_USER_ID", "2"), "-host", "-port", port.ToString(), "-auth", "none", "-name", "Hal");
        }

        /// <summary>A new account makes its character first, as the screen's Done sends it; then the faction screen's first row, chosen with Return, keeps it a villager.</summary>
        internal static void MakeCharacter(string name)
        {
            Assert.True(Frames(() => UI.Pixel.CharacterScreen.IsOpen, 15));
            string refused = "";
            Modes.Rp.CharacterMaking.Send(name, Modes.Rp.CharacterLook.Plain, why => refused = why);
            Assert.True(Frames(() => !UI.Pixel.CharacterScreen.Pending, 15), "the screen stays: " + refused);
            Assert.True(Frames(() => UI.Pixel.FactionScreen.IsOpen, 15));
            InputState.Tap(KeyCode.Return);
            Assert.True(Frames(() => !UI.Pixel.FactionScreen.IsOpen, 15));
        }

        /// <summary>Runs an admin command on the host as this player types it in the chat, and waits for its answer.</summary>
        internal static string AskHost(string command, GameProcess host)
        {
            string answer = null;
            Action<ushort, string> heard = (_, text) => answer = text;
            Net.Admin.GmNet.Answered += heard;
            try
            {
                Assert.True(ChatNet.Typed("/" + command, ChatChannel.Say));
                Assert.True(Frames(() => answer != null, 20), command + "\n" + host.Output);
                return answer;
            }
            finally
            {
                Net.Admin.GmNet.Answered -= heard;
            }
        }

        /// <summary>Where the host's `players` command places the named player.</summary>
        private static Vector2 Where(string name, GameProcess host)
        {
            string answer = AskHost("players", host);
            Match at = Regex.Match(answer, Regex.Escape(name) + @" #\d+ .* at \(([-\d.]+), ([-\d.]+)\)");
            Assert.True(at.Success, answer);
            return new Vector2(float.Parse(at.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(at.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The chat lines this machine was given, each as "Channel From -> To: Text".</summary>
        private static string Lines()
        {
            var text = new StringBuilder();
            for (int i = 0; i < ChatNet.Inbox.Log.Count; i++) text.AppendLine(ChatNet.Inbox.Log[i].Line.ToString());
            return text.ToString();
        }

        private static bool Heard(string line) => Lines().Contains(line + System.Environment.NewLine);

        /// <summary>Joins the server from the menu's join as Bob and waits for the body.</summary>
        internal static void Join(int port, GameProcess server)
        {
            Assert.True(ModeFlow.BeginClient(new ConnectRequest { Address = "127.0.0.1", Port = (ushort)port, Name = "Bob" }));
            Assert.True(Frames(() => ModeFlow.Stage == FlowStage.Playing && Player.PlayerMovement.Local != null, 30), "the client reached " + ModeFlow.Stage + " (" + ModeFlow.LastError + ")\n" + server.Output);
        }

        /// <summary>Runs frames until the condition holds; false when the time runs out first.</summary>
        internal static bool Frames(Func<bool> done, int seconds)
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
        internal sealed class GameProcess : IDisposable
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
                => StartIn(Directory.CreateTempSubdirectory("game-").FullName, setting, flags);

            /// <summary>Starts it on the data folder given, which may hold what an earlier run left.</summary>
            public static GameProcess StartIn(string data, (string Name, string Value)? setting, params string[] flags)
            {
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
                foreach (string f in flags) psi.ArgumentList.Add(f);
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

            /// <summary>Types a console command and waits for its answer: the first line the console
            /// writes after it that is not a timestamped log line (the lines after it that neither are
            /// nor look like a tagged log line go with it).</summary>
            public string Ask(string command)
            {
                int from = Output.Length;
                Type(command);
                DateTime until = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < until && !_process.HasExited)
                {
                    string[] lines = Output.Substring(from).Split('\n');
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        if (Logged(lines[i])) continue;
                        // Let the rest of a many-line answer come.
                        Thread.Sleep(200);
                        lines = Output.Substring(from).Split('\n');
                        var answer = new StringBuilder(lines[i].TrimEnd('\r'));
                        for (int j = i + 1; j < lines.Length - 1 && !Logged(lines[j]); j++) answer.Append('\n').Append(lines[j].TrimEnd('\r'));
                        return answer.ToString();
                    }
                    Thread.Sleep(100);
                }
                Assert.Fail("no answer to " + command + "\n" + Output);
                return null;
            }

            /// <summary>A log line of the server's, not an answer: timestamped, tagged as "[net] ...", or one the log file's copy shows.</summary>
            private bool Logged(string line)
            {
                line = line.TrimEnd('\r');
                return Regex.IsMatch(line, @"^(\d{4}-\d\d-\d\d |\[[A-Za-z]+\] |\s*$)")
                    || Regex.IsMatch(Output, @"\d\d:\d\d:\d\d [A-Z]+ " + Regex.Escape(line) + "\r?\n");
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
