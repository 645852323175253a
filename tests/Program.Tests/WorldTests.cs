/*
 * Boots the game engine fresh for each case and drives it frame by frame through EngineHost.Frame,
 * checking the world's systems: clock and weather, buildings, roofs, fences and gates, terrain and
 * cliffs, fire, trees and woods, critters and herds, villages, place generators, the build cache,
 * audio and network sync. Each case builds its scene objects by hand and often keeps them inactive
 * until every field is set, so their setup runs on the finished values. Cases that wait on
 * background work loop frames until a condition holds or a wall-clock limit passes, then assert.
 * Private state in Critters, GenCache, BuildTimes, BuildQueue and PauseMenu is read or reset
 * through reflection, so renaming those fields breaks these cases. Cases that change process-wide
 * state (GAME_DATA, net authority, net events, scene hooks) put it back in finally blocks.
 */
using System.Linq;
using System.Reflection;
using Camera;
using Environment;
using Net.Admin;
using Net.Sync;
using Net.Wire;
using Player;
using UnityEngine;
using World;
using WorldLight;
using Xunit;

namespace Program.Tests
{
    /// <summary>The world: its clock and weather as the server's console turns them, and its buildings.</summary>
    [Collection("Engine")]
    public class WorldTests
    {
        /// <summary>
        /// Every case starts here, so each begins from a newly booted engine. The frame time is set
        /// ahead of Boot on every call, so no earlier case's setting carries over.
        /// </summary>
        private static void Boot()
        {
            // Timed waits in the cases are counted in frames of this length. A case that runs a
            // fixed number of frames depends on it.
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
        }

        /// <summary>
        /// Runs one console line with the console issuer and the admin role and returns the reply
        /// text. The cases check replies with Assert.Contains, so only a fragment of the wording
        /// has to match.
        /// </summary>
        private static string Console(AdminConsole console, string line)
        {
            return console.Run(line, "stdin", AdminConsole.ConsoleIssuer, PlayerRoles.Admin, true);
        }

        [Fact]
        public void TheConsoleJumpsTheClockAndTurnsLocksAndReleasesTheWeatherWhileTheClockRunsAndFastForwards()
        {
            // The clock runs freely in this case; no minutesPerSecond is set. The ten frames below
            // let it advance before anything is measured.
            Boot();
            // The world's scene holds one clock and one weather system; the stand-in's scenes come empty.
            var world = new GameObject("World");
            WorldClock clock = world.AddComponent<WorldClock>();
            WeatherSystem weather = world.AddComponent<WeatherSystem>();
            // The clock and weather hands are registered with SyncCommands so the time and weather
            // console commands can reach them. Without this the console lines below would have
            // nothing to act on.
            SyncCommands.Register(ClockNet.Hand, WeatherNet.Hand);
            var console = new AdminConsole(null, null);
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            double ran = clock.TotalMinutes;
            // The clock does not begin at midnight. It begins at a start hour, so after ten frames
            // its total is already past 8 × 60 = 480 minutes.
            Assert.True(ran > 8 * 60, "the clock runs from its start hour");
            Assert.Contains("Time wound on 1 h 30 min", Console(console, "time +90"));
            // "+90" adds ninety minutes, so the difference from the reading taken just before
            // should be 90. The range goes up to 91 to allow for the clock advancing a little on
            // its own during the command.
            Assert.InRange(clock.TotalMinutes - ran, 90, 91);
            // An absolute time sets the clock to that reading instead of adding to it, and the
            // reply names the target time.
            Assert.Contains("on to 18:30", Console(console, "time 18:30"));
            Assert.Equal("18:30", clock.Clock);

            // FastForward returns a non-null value when a run toward 6:00 has started.
            // IsFastForwarding stays true until the run ends.
            Assert.NotNull(clock.FastForward(6, 0, 1f));
            Assert.True(clock.IsFastForwarding);
            // Twelve frames give the run time to finish. Afterwards the clock must read hour 6 and
            // report that it is no longer fast-forwarding.
            for (int i = 0; i < 12; i++) EngineHost.Frame();
            Assert.False(clock.IsFastForwarding);
            Assert.Equal(6, clock.Hour);

            // The weather argument "sto" is a prefix that is matched to Storm. "lock" keeps that
            // weather in place until it is released.
            Assert.Contains("The weather turns Storm and stays", Console(console, "weather sto lock"));
            // Moves the clock forward twelve hours. Unlocked weather could change over that time,
            // so the Storm check below shows that the lock holds.
            Console(console, "time +12h");
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.Equal("Storm", weather.Current.name);
            Assert.True(weather.IsLocked);
            // After release the reply says the weather changes by chance again, and IsLocked is
            // cleared.
            Assert.Contains("changes by chance again", Console(console, "weather release"));
            Assert.False(weather.IsLocked);
        }
    

        [Fact]
        public void ABuildingOnItsVolumeBuildsItselfWithRoomsAFloorAndADoor()
        {
            Boot();
            var house = new GameObject("House");
            // The house stays inactive while its volume, opening and Building are configured.
            // Activating it afterwards means Building starts with the finished shape and door.
            house.SetActive(false);
            HeightVolume volume = house.AddComponent<HeightVolume>();
            volume.size = new Vector2(6f, 4f);
            // The corner points match size 6 × 4 around the origin: x from -3 to 3 and y from -2
            // to 2.
            volume.points = new System.Collections.Generic.List<Vector2> { new Vector2(-3f, -2f), new Vector2(3f, -2f), new Vector2(3f, 2f), new Vector2(-3f, 2f) };
            volume.height = 2.5f;
            // The door sits centred on the front wall at y -2. It is 1 wide and its opening
            // reaches from the ground to 1.8, below the wall height of 2.5.
            volume.openings.Add(new HeightVolume.Opening { name = "Door", center = new Vector2(0f, -2f), size = new Vector2(1f, 0.5f), bottom = 0f, top = 1.8f, filling = HeightVolume.Opening.Filling.Door });
            Building building = house.AddComponent<Building>();
            building.kit = new Texture2D(512, 512);
            building.interior = true;
            // PlayerOpacity on the same object fades the building's front when a body is inside
            // and restores it when the body leaves.
            PlayerOpacity roof = house.AddComponent<PlayerOpacity>();
            house.SetActive(true);
            // The build is not finished in a fixed number of frames, so frames are run until rooms
            // appear or ten seconds of wall time pass. Five more frames follow to let the floor
            // and door finish.
            var built = System.Diagnostics.Stopwatch.StartNew();
            while (building.RoomCount == 0 && built.Elapsed.TotalSeconds < 10) EngineHost.Frame();
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            Assert.Contains(building, Building.All);
            Assert.True(building.RoomCount > 0, "rooms");
            Assert.NotNull(house.transform.Find("Building Floor"));
            // The door opening is filled with a SwingingGate. Searching with true includes
            // inactive children, so an inactive gate still counts.
            Assert.NotEmpty(house.GetComponentsInChildren<SwingingGate>(true));

            Player.PlayerMovement body = new GameObject("Body").AddComponent<Player.PlayerMovement>();
            body.transform.position = building.RoomMiddle(0);
            // SetLocal makes this body the local player's body. The roof reveal below reacts to
            // that body's position.
            Player.PlayerMovement.SetLocal(body);
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.True(roof.IsRevealed, "the roof fades with a body inside");
            // The reveal fades over several frames. After eight frames the front's alpha should
            // have reached revealedAlpha to three decimals.
            for (int i = 0; i < 8; i++) EngineHost.Frame();
            SpriteRenderer front = house.transform.Find("Building Front").GetComponent<SpriteRenderer>();
            Assert.Equal(roof.revealedAlpha, front.color.a, 3);
            // Five units right of the room's middle is past the house's half-width of 3, so the
            // body is outside. The loop then runs frames until the reveal ends, with a five-second
            // limit.
            body.transform.position = building.RoomMiddle(0) + new Vector2(5f, 0f);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (roof.IsRevealed && watch.Elapsed.TotalSeconds < 5) EngineHost.Frame();
            Assert.False(roof.IsRevealed, "and comes back when it walks out");
            // Eight more frames let the fade back finish, so the front returns to full alpha 1.
            for (int i = 0; i < 8; i++) EngineHost.Frame();
            Assert.Equal(1f, front.color.a, 3);
        }

        /// <summary>A gable roof with no eaves is solid over the walls and stops at them: just in front of a wall, at the height its slope would reach there, there is nothing.</summary>
        [Fact]
        public void ARoofWithNoOverhangEndsAtItsWalls()
        {
            Boot();
            // Only the volume's shape is tested here. No Building is added and no frames are run;
            // SolidAt answers from size, height and roof shape alone.
            HeightVolume volume = new GameObject("House").AddComponent<HeightVolume>();
            volume.size = new Vector2(6f, 4f);
            volume.height = 2.5f;
            volume.roof = HeightVolume.RoofShape.RidgeX;

            // y 1.9 is just inside the back wall at half-depth 2. Height 2.55 is above the wall
            // top of 2.5 but under the roof slope, so the point is solid.
            Assert.True(volume.SolidAt(new Vector2(0f, 1.9f), 2.55f), "the roof over the back wall");
            // y -2.1 is 0.1 outside the front wall. Height 2.4 is below even the wall top, yet
            // nothing is solid there, because the roof does not extend past the wall.
            Assert.False(volume.SolidAt(new Vector2(0f, -2.1f), 2.4f), "in front of the front wall");
        }
    

        [Fact]
        public void ACampGeneratorLaysItsPlanAndHooksItsSleepingSpots()
        {
            Boot();
            var camp = new GameObject("Camp");
            CampGenerator generator = camp.AddComponent<CampGenerator>();
            // Two frames run before Generate so the generator's own start-up has finished when the
            // plan is laid.
            for (int i = 0; i < 2; i++) EngineHost.Frame();

            generator.Generate();
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            Assert.False(generator.Plan.Empty);
            Assert.NotEmpty(generator.Plan.items);
            // The camp's spots must be at least as many as its people, so everyone has a place to
            // sleep.
            Assert.True(generator.Plan.spots.Count >= generator.camp.people, "a place to sleep for each of them");
            // The hooks object under the camp holds the Spot components that are attached for the
            // plan's spots.
            Assert.NotNull(camp.transform.Find(PlaceGenerator.HooksName));
            Assert.NotEmpty(camp.GetComponentsInChildren<Player.Spot>(true));
        }
    

        [Fact]
        public void TheReliefGivesTheGroundItsHeightsAndACliffStandsUpAlongItsLineToItsHeight()
        {
            Boot();
            // A relief of three by two cells of 10 units from (-10, -10), a step of 0.01 a height.
            var bytes = new System.Collections.Generic.List<byte>(System.Text.Encoding.ASCII.GetBytes("RLF1"));
            foreach (float f in new[] { -10f, -10f, 10f }) bytes.AddRange(System.BitConverter.GetBytes(f));
            bytes.AddRange(System.BitConverter.GetBytes(3));
            bytes.AddRange(System.BitConverter.GetBytes(2));
            bytes.AddRange(System.BitConverter.GetBytes(0.01f));
            foreach (ushort h in new ushort[] { 0, 500, 1000, 0, 500, 1000 }) bytes.AddRange(System.BitConverter.GetBytes(h));
            var valley = new GameObject("Valley");
            // The valley is activated only after its relief asset is set, so ValleyRelief finds
            // the data when it starts.
            valley.SetActive(false);
            valley.AddComponent<ValleyRelief>().relief = new TextAsset(bytes.ToArray());
            valley.SetActive(true);

            var rock = new GameObject("Rock");
            rock.SetActive(false);
            var line = new System.Collections.Generic.List<Unity.Mathematics.float3> { new Unity.Mathematics.float3(20f, 0f, 0f), new Unity.Mathematics.float3(30f, 0f, 0f) };
            rock.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, false) };
            Cliff cliff = rock.AddComponent<Cliff>();
            cliff.kit = new Texture2D(512, 512);
            // Setting vary and rough to zero keeps the cliff even along its line, so its height
            // can be checked against fixed bounds.
            cliff.vary = 0f;
            cliff.rough = 0f;
            bool laid = false;
            // Laid is a static event. Checking c == cliff means only this cliff's completion ends
            // the wait, not any other cliff's.
            Cliff.Laid += c => laid |= c == cliff;
            rock.SetActive(true);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!laid && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();

            // These asserts read the relief itself. The origin gives 2.5 and x 5 gives 5, which
            // are values between the sample heights of 0, 5 and 10.
            Assert.Equal(2.5f, Relief.HeightAt(Vector2.zero), 3);
            Assert.Equal(5f, Relief.HeightAt(new Vector2(5f, 0f)), 3);
            Assert.True(laid, "the cliff was laid");
            // Its columns stand as volumes; blank art leaves nothing of it to draw.
            Assert.NotEmpty(rock.GetComponentsInChildren<HeightVolume>(true));
            // x 25 is the midpoint of the cliff's line from 20 to 30. There the height must be
            // between 80 % and 100 % of cliff.height.
            Assert.InRange(Cliff.HeightAt(new Vector2(25f, 0f)), 0.8f * cliff.height, cliff.height);
            // Three units off the line in y, the cliff reports no height at all.
            Assert.Equal(0f, Cliff.HeightAt(new Vector2(25f, 3f)));
        }
    

        [Fact]
        public void TheCameraFollowsItsTargetZoomsAndShakesBackToWhereItWas()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            // The camera stays inactive until its target and settings are in place, so
            // CameraMovement starts with them.
            eye.SetActive(false);
            UnityEngine.Camera view = eye.AddComponent<UnityEngine.Camera>();
            view.orthographic = true;
            view.orthographicSize = 5f;
            CameraMovement follow = eye.AddComponent<CameraMovement>();
            // With mouseInfluence at zero only the target moves the camera, so it should settle
            // exactly on (10, 4).
            follow.mouseInfluence = 0f;
            follow.target = new GameObject("Target").transform;
            follow.target.position = new Vector3(10f, 4f, 0f);
            eye.SetActive(true);
            for (int i = 0; i < 60; i++) EngineHost.Frame();

            Assert.InRange(Vector2.Distance(eye.transform.position, new Vector2(10f, 4f)), 0f, 0.05f);
            // The camera's orthographic size settles at 1.12 times the size it was given: 5 × 1.12
            // = 5.6.
            Assert.Equal(5f * 1.12f, view.orthographicSize, 2);
            follow.SetZoom(2f);
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            // A zoom of 2 halves that size: 5.6 / 2 = 2.8, checked to two decimals after sixty
            // frames.
            Assert.Equal(5f * 1.12f / 2f, view.orthographicSize, 2);

            CameraShaker.Shake(CameraShaker.Kind.Blast);
            EngineHost.Frame();
            // One frame after the Blast shake the camera must be off its target by more than
            // 0.0001 and less than 0.06. Ten frames later it must be back within 0.01.
            float shaken = Vector2.Distance(eye.transform.position, new Vector2(10f, 4f));
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.InRange(shaken, 0.0001f, 0.06f);
            Assert.InRange(Vector2.Distance(eye.transform.position, new Vector2(10f, 4f)), 0f, 0.01f);
        }
    

        [Fact]
        public void AFireSpreadsOverTheGroundAndBurnsOut()
        {
            Boot();
            // Starts a fire at (40, 40). The loop below records the farthest point the fire
            // reaches.
            Fire.Start(new Vector2(40f, 40f), 0f, null, 0.5f, 6f);
            var loose = new System.Collections.Generic.List<Vector2>();
            float widest = 0f;
            int frames = 0;
            do
            {
                EngineHost.Frame();
                // Loose refills the list with the positions of the fire's currently loose points
                // each frame. widest keeps the largest distance from the start seen so far.
                Fire.Loose(loose);
                foreach (Vector2 at in loose) widest = Mathf.Max(widest, Vector2.Distance(at, new Vector2(40f, 40f)));
            }
            while (++frames < 4000 && (loose.Count > 0 || frames < 10));

            Assert.True(widest > 0.5f, "it spread " + widest);
            Assert.Empty(loose);
            // Once the fire has burnt out, nothing burns within 3 of the start, but the ground
            // there is recorded as burnt.
            Assert.False(Fire.BurningNear(new Vector2(40f, 40f), 3f));
            Assert.True(Fire.IsBurnt(new Vector2(40f, 40f)));
        }
    

        [Fact]
        public void APalisadeGateIsBarredByItsLeverItsLogLaidBesideItWhenOpenedAndTakenUpAgain()
        {
            Boot();
            // The fence runs from x 60 to 68 along y 0. The gate is placed at its middle, x 64.
            Fence fence = FenceAlong("Palisade", 60f, 68f, Fence.Style.Palisade);
            GameObject wall = fence.gameObject;
            fence.palisadeSheet = new Texture2D(1024, 1400);
            var door = new GameObject("Gate");
            // The gate is parented to the wall before the wall is activated, so the fence finds
            // the gate when it builds.
            door.transform.SetParent(wall.transform, false);
            door.transform.position = new Vector3(64f, 0f, 0f);
            FenceGate gate = door.AddComponent<FenceGate>();
            gate.width = 1.6f;
            gate.barred = true;
            wall.SetActive(true);
            GateBar bar = null;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Building the gate's bar takes frames. The loop waits until a GateBar exists and has
            // its Record, or until ten seconds pass.
            while ((bar == null || bar.Record == null) && watch.Elapsed.TotalSeconds < 10)
            {
                EngineHost.Frame();
                bar = wall.GetComponentInChildren<GateBar>(true);
            }
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            Assert.NotNull(bar);
            // A 1.6-wide gate is built as two swinging wings.
            Assert.Equal(2, wall.GetComponentsInChildren<SwingingGate>(true).Length);
            Assert.True(bar.Down, "barred from the start, its log across it");
            // "Fence Gate Bar" is the blocker object. Its active state is what closes or opens the
            // way through the gate.
            GameObject blocks = wall.transform.Find("Fence Gate Bar").gameObject;
            Assert.True(blocks.activeSelf, "the way is shut");

            // Unbarring takes three frames. The log must come off the gate, and Record.hasLog must
            // show that it is no longer across it.
            gate.barred = false;
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.False(bar.Down);
            Assert.False(bar.Record.hasLog);
            Assert.False(blocks.activeSelf, "the way is open");
            GateLog laid = Object.FindAnyObjectByType<GateLog>();
            Assert.NotNull(laid);
            // The log is laid beside the gate, between 0.1 and 2 units from the gate's centre at
            // (64, 0), not on top of it.
            Assert.InRange(Vector2.Distance(laid.transform.position, new Vector2(64f, 0f)), 0.1f, 2f);

            gate.barred = true;
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            // Barring again takes up the same log lying beside the gate. That object ends
            // inactive, and the bar goes back down.
            Assert.True(bar.Down, "the log beside it is taken up and laid across again");
            Assert.True(blocks.activeSelf);
            Assert.False(laid.isActiveAndEnabled);
        }

        [Fact]
        public void AWattleFenceBlocksTheWayAcrossEveryBayWhereItsPanelStands()
        {
            Boot();
            Fence fence = FenceAlong("Wattle", 80f, 84f, Fence.Style.Wattle);
            GameObject wall = fence.gameObject;
            // With broken set to zero every panel stands, so every bay should have an enabled
            // NavBlock.
            fence.broken = 0f;
            wall.SetActive(true);
            Core.NavBlock[] bays = new Core.NavBlock[0];
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // NavBlocks appear once the fence has built. The loop waits for the first ones, with a
            // ten-second limit.
            while (bays.Length == 0 && watch.Elapsed.TotalSeconds < 10)
            {
                EngineHost.Frame();
                bays = wall.GetComponentsInChildren<Core.NavBlock>(true);
            }

            Assert.NotEmpty(bays);
            Assert.All(bays, bay => Assert.True(bay.enabled, "a standing panel shuts its bay"));
        }
    

        [Fact]
        public void TheDaysLightDarkensWithTheClockAndATorchBurnsOnlyInTheDark()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<UnityEngine.Camera>().orthographic = true;
            WorldClock clock = new GameObject("World").AddComponent<WorldClock>();
            // With minutesPerSecond at zero the clock only moves when Jump is called. Each light
            // reading then matches the time that was set.
            clock.minutesPerSecond = 0f;
            var sky = new GameObject("Global Light 2D");
            sky.SetActive(false);
            // The light is a global Light2D. DayNightLighting is expected to drive it, and later
            // asserts read it back through day.globalLight.
            sky.AddComponent<UnityEngine.Rendering.Universal.Light2D>().lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Global;
            DayNightLighting day = sky.AddComponent<DayNightLighting>();
            // The curve is 0.2 at its ends and 1 at 0.5. The asserts fit reading it at the day's
            // fraction: noon at 0.5 gives 1, and 23:30 at about 0.98 gives a little above 0.2.
            day.intensity = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.2f));
            sky.SetActive(true);
            var lamp = new GameObject("Torch");
            lamp.SetActive(false);
            UnityEngine.Rendering.Universal.Light2D flame = lamp.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
            // onlyAtNight makes the torch nearly dark by day and lit at night.
            lamp.AddComponent<TorchLight>().onlyAtNight = true;
            lamp.SetActive(true);

            // MinutesUntil gives the minutes from now to the next 12:00, so the jump lands on
            // noon. Forty frames let the light follow.
            clock.Jump(clock.MinutesUntil(12, 0));
            for (int i = 0; i < 40; i++) EngineHost.Frame();
            Assert.Equal(1f, day.globalLight.intensity, 2);
            Assert.True(day.globalLight.color.grayscale > 0.9f, "white at noon");
            Assert.InRange(flame.intensity, 0f, 0.05f);

            clock.Jump(clock.MinutesUntil(23, 30));
            for (int i = 0; i < 40; i++) EngineHost.Frame();
            Assert.InRange(day.globalLight.intensity, 0.2f, 0.3f);
            Assert.True(day.globalLight.color.b > day.globalLight.color.r, "moonlit blue at night");
            // At night the torch must be lit between 0.7 and 1.25, which allows for any flicker in
            // its intensity.
            Assert.InRange(flame.intensity, 0.7f, 1.25f);
        }
    

        [Fact]
        public void ABoardedDoorIsPrisedOpenABoardAtATimeFromOutside()
        {
            Boot();
            var house = new GameObject("Boarded House");
            house.SetActive(false);
            HeightVolume volume = house.AddComponent<HeightVolume>();
            volume.size = new Vector2(6f, 4f);
            volume.points = new System.Collections.Generic.List<Vector2> { new Vector2(-3f, -2f), new Vector2(3f, -2f), new Vector2(3f, 2f), new Vector2(-3f, 2f) };
            volume.height = 2.5f;
            // The house matches the first building case, but its door is boarded. The boards hold
            // both door leaves shut until every board is gone.
            volume.openings.Add(new HeightVolume.Opening { name = "Door", center = new Vector2(0f, -2f), size = new Vector2(1f, 0.5f), bottom = 0f, top = 1.8f, filling = HeightVolume.Opening.Filling.Door, boarded = true });
            Building building = house.AddComponent<Building>();
            building.kit = new Texture2D(512, 512);
            building.interior = true;
            house.SetActive(true);
            for (int i = 0; i < 30; i++) EngineHost.Frame();

            Player.PlayerMovement body = new GameObject("Body").AddComponent<Player.PlayerMovement>();
            // y 3 is behind the back wall at y 2. Seen from the front door at y -2, that is the
            // inward side, so the boards cannot be worked from there.
            body.transform.position = new Vector3(0f, 3f, 0f);
            // A body coming into the world has the building built again, over a few frames.
            for (int i = 0; i < 30; i++) EngineHost.Frame();
            BoardedDoor boards = house.GetComponentInChildren<BoardedDoor>(false);
            Assert.NotNull(boards);
            // A new set of boards has BoardedDoor.Count(1f) of them.
            Assert.Equal(BoardedDoor.Count(1f), boards.Left);
            SwingingGate[] leaves = house.GetComponentsInChildren<SwingingGate>(false);
            // Every leaf that is found active must be held shut while any board remains.
            Assert.All(leaves, leaf => Assert.True(leaf.held, "held shut by the boards"));
            Assert.False(boards.CanInteract(body), "not from inside");
            // y -3 is one unit in front of the door. One frame lets the door see the body there
            // before the first board is taken.
            body.transform.position = new Vector3(0f, -3f, 0f);
            EngineHost.Frame();
            int before = boards.Left;
            // Each Interact takes off one board. CanInteract is false right after a board, until
            // the pause between boards has passed.
            boards.Interact(body, -1);
            Assert.Equal(before - 1, boards.Left);
            Assert.False(boards.CanInteract(body), "a pause between boards");
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Boards are taken whenever CanInteract allows, with frames in between, until none are
            // left or ten seconds pass.
            while (boards.Left > 0 && watch.Elapsed.TotalSeconds < 10)
            {
                if (boards.CanInteract(body)) boards.Interact(body, -1);
                EngineHost.Frame();
            }
            Assert.Equal(0, boards.Left);
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            // Three frames after the last board the leaves are no longer held.
            Assert.All(leaves, leaf => Assert.False(leaf.held, "the door gives once the last board is off"));
        }
    

        /// <summary>The tallest log volume of the palisade standing within reach of x.</summary>
        private static float LogsAt(GameObject wall, float x, float reach)
        {
            // Only active volumes named exactly "Fence Log" count. A log is counted when its x is
            // within reach of x, and the tallest one is returned; zero means no log stands there.
            float tallest = 0f;
            foreach (HeightVolume log in wall.GetComponentsInChildren<HeightVolume>(false))
                if (log.name == "Fence Log" && Mathf.Abs(log.transform.position.x - x) <= reach) tallest = Mathf.Max(tallest, log.height);
            return tallest;
        }

        [Fact]
        public void ACutLaidOverAPalisadeSawsItsLogsDownToTheSill()
        {
            Boot();
            var wall = new GameObject("Palisade");
            wall.SetActive(false);
            var line = new System.Collections.Generic.List<Unity.Mathematics.float3> { new Unity.Mathematics.float3(80f, 0f, 0f), new Unity.Mathematics.float3(86f, 0f, 0f) };
            wall.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, false) };
            Fence fence = wall.AddComponent<Fence>();
            fence.style = Fence.Style.Palisade;
            fence.palisadeSheet = new Texture2D(1024, 1400);
            // ruin at zero lets every log stand whole, so the cut alone explains any shorter log.
            fence.ruin = 0f;
            wall.SetActive(true);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (LogsAt(wall, 83f, 3f) == 0f && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(LogsAt(wall, 83f, 0.3f) > 2f, "whole logs stand there");

            var saw = new GameObject("Cut");
            saw.transform.position = new Vector3(83f, 0f, 0f);
            // The cut at x 83 with from set to 0.5 saws the logs there down to 0.5. The loop waits
            // until the tallest log nearby is no more than 0.6.
            FenceCut cut = saw.AddComponent<FenceCut>();
            cut.from = 0.5f;
            watch.Restart();
            while (LogsAt(wall, 83f, 0.3f) > 0.6f && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            Assert.Equal(0.5f, LogsAt(wall, 83f, 0.3f), 2);
            // x 80.5 is 2.5 units from the cut, so logs there keep their full height.
            Assert.True(LogsAt(wall, 80.5f, 0.3f) > 2f, "the logs beyond it stand whole");
        }
    

        /// <summary>How tall the trunk of a tree stands, as the light sees it.</summary>
        private static float Bole(ProceduralTree tree)
        {
            // The trunk's height is read from the HeightVolume of the child named "Tree Trunk
            // Shape". If that child is missing, the result is 0.
            Transform shape = tree.transform.Find("Tree Trunk Shape");
            return shape != null ? shape.GetComponent<HeightVolume>().height : 0f;
        }

        [Fact]
        public void ATreeGrowsFromItsArtAndStandsAsAStumpOrAYoungTreeAsItsTileWasFelled()
        {
            Boot();
            var spot = new GameObject("Oak");
            spot.transform.position = new Vector3(120f, 5f, 0f);
            spot.SetActive(false);
            ProceduralTree tree = spot.AddComponent<ProceduralTree>();
            // A blank 64 × 64 sheet is enough for the tree to grow. Size and kind come from kinds
            // and the tree's own rules.
            tree.sheet = new Texture2D(64, 64);
            tree.kinds = ProceduralTree.Kinds.Green;
            spot.SetActive(true);
            EngineHost.Frame();
            Assert.Equal(0, tree.Kind);
            // The grown tree is 6 tall and its trunk is 2, one third of that. The young-tree check
            // below keeps the same ratio.
            Assert.Equal(6f, tree.GrownTall, 3);
            Assert.False(tree.IsStump);
            Assert.Equal(2f, Bole(tree), 3);
            Assert.NotNull(spot.GetComponentInChildren<Breakable>());

            // The felling tells its tiles here, and the tree is grown again as each now stands.
            FelledTrees.Begin();
            var tile = RP.Woodcutting.TreeKey.At(120f, 5f);
            FelledTrees.Set(tile, new RP.Woodcutting.TreeView { Stage = RP.Woodcutting.TreeStage.Felled, Growth = RP.Woodcutting.Growth.Stump });
            // Regrow rebuilds the tree from its tile's current state. Stump becomes true, the
            // trunk drops to StumpHeight, and the Breakable is removed.
            tree.Regrow();
            EngineHost.Frame();
            Assert.True(tree.IsStump);
            Assert.Equal(FelledTrees.StumpHeight, Bole(tree), 3);
            Assert.Null(spot.GetComponentInChildren<Breakable>());

            FelledTrees.Set(tile, new RP.Woodcutting.TreeView { Stage = RP.Woodcutting.TreeStage.Felled, Growth = RP.Woodcutting.Growth.Young });
            tree.Regrow();
            EngineHost.Frame();
            Assert.False(tree.IsStump);
            // A young tree keeps the trunk share of the full tree: 2 of 6 scaled to YoungTall,
            // giving 2 × YoungTall / 6.
            Assert.Equal(2f * FelledTrees.YoungTall / 6f, Bole(tree), 3);
            FelledTrees.End();
        }
    

        /// <summary>An object laid along a spline through the points given.</summary>
        private static GameObject Along(string name, bool closed, params float[] xy)
        {
            // The object is returned inactive, so callers add and configure components before
            // activating it.
            var laid = new GameObject(name);
            laid.SetActive(false);
            var line = new System.Collections.Generic.List<Unity.Mathematics.float3>();
            // xy holds x, y pairs in order. An odd count would read past the end at xy[i + 1].
            for (int i = 0; i < xy.Length; i += 2) line.Add(new Unity.Mathematics.float3(xy[i], xy[i + 1], 0f));
            laid.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, closed) };
            return laid;
        }

        [Fact]
        public void AWoodGrowsItsTreesAndLittersItsGroundButNotItsRiverRoadOrFloor()
        {
            Boot();
            // The wood is a closed square from (200, 0) to (220, 20). The river crosses it at x
            // 205, the lane at y 15, and the floor runs at y 5 from x 214 to 218.
            GameObject wood = Along("Wood", true, 200f, 0f, 220f, 0f, 220f, 20f, 200f, 20f);
            ForestArea forest = wood.AddComponent<ForestArea>();
            forest.sheet = new Texture2D(64, 64);
            forest.kinds = ProceduralTree.Kinds.Green;
            forest.tall = new Vector2(4f, 8f);
            forest.spacing = 4f;
            GameObject river = Along("River", false, 205f, -5f, 205f, 25f);
            river.AddComponent<WaterArea>().width = 3f;
            GameObject lane = Along("Lane", false, 195f, 15f, 225f, 15f);
            lane.AddComponent<Road>().width = 2f;
            Platform floor = new GameObject("Floor").AddComponent<Platform>();
            floor.line.Add(new Vector2(214f, 5f));
            floor.line.Add(new Vector2(218f, 5f));
            // The floor is already active from creation. The three spline objects are activated
            // together once all of them are set up, so each finds the others.
            foreach (GameObject laid in new[] { wood, river, lane }) laid.SetActive(true);
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            Assert.True(wood.GetComponentsInChildren<ProceduralTree>().Length > 10, "its trees are grown");
            Assert.True(System.Array.Exists(wood.GetComponentsInChildren<ProceduralTree>(), t => t.Kind == 0));
            // Depth gives how far inside the wood a point lies and sets on when the point is in
            // it. (210, 10) is the wood's centre.
            Assert.True(ForestArea.Depth(new Vector2(210f, 10f), out bool on) > 0.5f && on);
            Assert.True(WaterArea.DepthAt(new Vector2(205f, 8f)) > 0.5f);
            Assert.True(GroundClutter.LeafLitter(new Vector2(212f, 8f)) > 0f, "leaves lie under the trees");
            // Each zero checks one place inside the wood where no leaf litter may lie: the river
            // at x 205, the lane at y 15 and the floor at (216, 5). (230, 8) is outside the wood.
            Assert.Equal(0f, GroundClutter.LeafLitter(new Vector2(205f, 8f)));
            Assert.Equal(0f, GroundClutter.LeafLitter(new Vector2(210f, 15f)));
            Assert.Equal(0f, GroundClutter.LeafLitter(new Vector2(216f, 5f)));
            Assert.Equal(0f, GroundClutter.LeafLitter(new Vector2(230f, 8f)));
        }
    

        [Fact]
        public void ABarredGateHackedAtGivesWayAndItsBarFallsToTheGround()
        {
            Boot();
            var wall = new GameObject("Palisade");
            wall.SetActive(false);
            var line = new System.Collections.Generic.List<Unity.Mathematics.float3> { new Unity.Mathematics.float3(140f, 0f, 0f), new Unity.Mathematics.float3(148f, 0f, 0f) };
            wall.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, false) };
            Fence fence = wall.AddComponent<Fence>();
            fence.style = Fence.Style.Palisade;
            fence.palisadeSheet = new Texture2D(1024, 1400);
            // logHealth is set to 40. It is lowered here so that the hits of 30 below need only a
            // few swings to break a wing.
            fence.logHealth = 40f;
            var door = new GameObject("Gate");
            door.transform.SetParent(wall.transform, false);
            door.transform.position = new Vector3(144f, 0f, 0f);
            FenceGate gate = door.AddComponent<FenceGate>();
            gate.width = 1.6f;
            gate.barred = true;
            wall.SetActive(true);
            GateBar bar = null;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while ((bar == null || bar.Record == null) && watch.Elapsed.TotalSeconds < 10)
            {
                EngineHost.Frame();
                bar = wall.GetComponentInChildren<GateBar>(true);
            }
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(bar.Down);
            Breakable leaf = null;
            foreach (SwingingGate wing in wall.GetComponentsInChildren<SwingingGate>(true))
                leaf ??= wing.GetComponentInChildren<Breakable>(true);
            Assert.NotNull(leaf);

            watch.Restart();
            // Each swing hits 0.8 above the leaf's ground, straight downward, with a new swing
            // number. Swinging stops once a wing is smashed or ten seconds pass.
            for (int swing = 1; !bar.Record.AnySmashed && watch.Elapsed.TotalSeconds < 10; swing++)
            {
                Vector2 at = leaf.ground + new Vector2(0f, 0.8f);
                leaf.Hit(30f, at, at + Vector2.down, leaf.ground.y, 1f, swing, Player.WoundKind.Cut);
                EngineHost.Frame();
            }
            for (int i = 0; i < 3; i++) EngineHost.Frame();

            Assert.True(bar.Record.AnySmashed, "a wing gave way");
            Assert.False(bar.Down);
            // A smashed wing takes the bar with it. The bar is no longer down, Record.gone is true
            // and a GateLog lies in the scene.
            Assert.True(bar.Record.gone, "the bar fell with it");
            Assert.NotNull(Object.FindAnyObjectByType<GateLog>());
            Assert.False(wall.transform.Find("Fence Gate Bar").gameObject.activeSelf, "the way is open");
        }
    

        /// <summary>The kinds of the critters living now, by name.</summary>
        private static System.Collections.Generic.List<string> Living()
        {
            var kinds = new System.Collections.Generic.List<string>();
            // Reads the private static _instance of Critters and its private _live list through
            // reflection. Each live critter's public kind field is returned as text.
            object critters = typeof(Critters).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var live = (System.Collections.IList)typeof(Critters).GetField("_live", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(critters);
            foreach (object critter in live) kinds.Add(critter.GetType().GetField("kind").GetValue(critter).ToString());
            return kinds;
        }

        [Fact]
        public void ButterfliesLiveInViewByDayAndLeaveAtNightForFireflies()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<UnityEngine.Camera>().orthographic = true;
            WorldClock clock = new GameObject("World").AddComponent<WorldClock>();
            clock.minutesPerSecond = 0f;
            // A hundred frames at the clock's starting time let butterflies appear in the camera's
            // view.
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.Contains("Butterfly", Living());

            clock.Jump(clock.MinutesUntil(23, 0));
            // After the jump to 23:00, 150 frames give the butterflies time to leave and fireflies
            // time to appear.
            for (int i = 0; i < 150; i++) EngineHost.Frame();
            Assert.DoesNotContain("Butterfly", Living());
            Assert.Contains("Firefly", Living());
        }
    

        [Fact]
        public void AVillageIsMadeAroundTheCameraAndLetGoBehindIt()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<UnityEngine.Camera>().orthographic = true;
            VillageLayout layout = ScriptableObject.CreateInstance<VillageLayout>();
            // The layout's box spans x -10 to 310. The well at (2, 1) is near the camera at the
            // origin, and the mill at x 300 is far from it.
            layout.box = Rect.MinMaxRect(-10f, -10f, 310f, 10f);
            layout.pieces = new[]
            {
                new VillageLayout.Piece { name = "Well", position = new Vector3(2f, 1f, 0f) },
                new VillageLayout.Piece { name = "Mill", position = new Vector3(300f, 0f, 0f) },
            };
            var village = new GameObject("Village");
            village.SetActive(false);
            village.AddComponent<UnityEngine.Splines.SplineContainer>();
            // The village stays inactive until its layout is set, so VillageArea starts with the
            // pieces.
            village.AddComponent<VillageArea>().layout = layout;
            village.SetActive(true);
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            Assert.NotNull(Made(village, "Well"));
            // Made finds only active objects. The mill is not made while the camera is far from
            // it.
            Assert.Null(Made(village, "Mill"));
            // Moving the camera to x 300 makes the mill. After ten frames the well, now far
            // behind, must be gone.
            eye.transform.position = new Vector3(300f, 0f, -10f);
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.NotNull(Made(village, "Mill"));
            Assert.Null(Made(village, "Well"));
        }

        [Fact]
        public void AVillageHouseholdWithADoorButNoBedIsKeptInTheVillageBook()
        {
            Boot();
            VillageLayout layout = ScriptableObject.CreateInstance<VillageLayout>();
            // The piece points to parts starting at index 0, one part in total. That part is a
            // Player.Spot whose JSON gives it an id and a household named "shed".
            layout.pieces = new[] { new VillageLayout.Piece { name = "Spot shed door", position = new Vector3(4f, 2f, 0f), from = 0, count = 1 } };
            layout.parts = new[] { new VillageLayout.Part { component = 1, type = "Player.Spot, Program", json = "{\"id\":\"shed/door\",\"household\":\"shed\"}" } };
            var village = new GameObject("Village");
            village.SetActive(false);
            VillageArea area = village.AddComponent<VillageArea>();
            area.layout = layout;

            // The village object is never activated. VillageBook.Of works from the area's layout
            // alone.
            VillageBook book = VillageBook.Of(area);
            Assert.NotNull(book);
            // The single household's front is the piece's position (4, 2), taken from the spot.
            Assert.Equal(new Vector2(4f, 2f), Assert.Single(book.Households).Front);
        }

        /// <summary>A fence of the style along y 0 from x <paramref name="from"/> to <paramref name="to"/>, its object still switched off.</summary>
        private static Fence FenceAlong(string name, float from, float to, Fence.Style style)
        {
            // The fence is returned inactive, so the caller can set style fields, such as sheets
            // and ruin, and add gates before activating it.
            var wall = new GameObject(name);
            wall.SetActive(false);
            var line = new System.Collections.Generic.List<Unity.Mathematics.float3> { new Unity.Mathematics.float3(from, 0f, 0f), new Unity.Mathematics.float3(to, 0f, 0f) };
            wall.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, false) };
            Fence fence = wall.AddComponent<Fence>();
            fence.style = style;
            return fence;
        }

        /// <summary>A house of one room and a door on its volume, switched on.</summary>
        private static Building House(string name, Vector3 at, bool furnished)
        {
            // Position is set before activation, and Furnishing, when asked for, is added while
            // the house is still inactive. Both are in place when the building starts.
            var house = new GameObject(name);
            house.transform.position = at;
            house.SetActive(false);
            HeightVolume volume = house.AddComponent<HeightVolume>();
            volume.size = new Vector2(6f, 4f);
            volume.points = new System.Collections.Generic.List<Vector2> { new Vector2(-3f, -2f), new Vector2(3f, -2f), new Vector2(3f, 2f), new Vector2(-3f, 2f) };
            volume.height = 2.5f;
            volume.openings.Add(new HeightVolume.Opening { name = "Door", center = new Vector2(0f, -2f), size = new Vector2(1f, 0.5f), bottom = 0f, top = 1.8f, filling = HeightVolume.Opening.Filling.Door });
            Building building = house.AddComponent<Building>();
            building.kit = new Texture2D(512, 512);
            building.interior = true;
            if (furnished) house.AddComponent<Furnishing>();
            house.SetActive(true);
            return building;
        }

        [Fact]
        public void MarketRuinStackWaysideWorkyardAndChurchyardLayTheirPlansHookTheirSpotsAndAreMadeNearTheView()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<UnityEngine.Camera>().orthographic = true;
            Building shell = House("Burnt House", new Vector3(0f, 0f, 0f), false);
            // The ruin generator sits on the house shell and is given fire as the cause. The
            // asserts below expect the roof to be gone, the shell charred and ash in the plan.
            RuinGenerator ruin = shell.gameObject.AddComponent<RuinGenerator>();
            ruin.ruin = new RuinSettings { cause = RuinCause.Fire, decay = 0.8f, overgrown = 0.5f };
            var places = new System.Collections.Generic.List<PlaceGenerator> { ruin };
            // Each generator type is added to its own object through AddComponent(Type). places[0]
            // is the ruin, so the market is places[1] and the stack is places[2].
            foreach (System.Type kind in new[] { typeof(MarketGenerator), typeof(StackGenerator), typeof(WaysideGenerator), typeof(WorkyardGenerator), typeof(ChurchyardGenerator) })
                places.Add((PlaceGenerator)new GameObject(kind.Name).AddComponent(kind));
            for (int i = 0; i < 2; i++) EngineHost.Frame();
            // Generate runs after two frames of start-up. One frame after it, each plan must have
            // items and one Spot component for every plan spot.
            foreach (PlaceGenerator place in places) place.Generate();
            EngineHost.Frame();

            foreach (PlaceGenerator place in places)
            {
                Assert.True(place.Plan.items.Count > 0, place.name + " lays its things");
                Assert.Equal(place.Plan.spots.Count, place.GetComponentsInChildren<Player.Spot>(true).Length);
            }
            Assert.True(places[1].Plan.spots.Count > 10, "the market's sellers and buyers");
            Assert.True(shell.roofless, "the fire took the roof");
            Assert.True(shell.charred > 0.5f);
            Assert.Contains(ruin.Plan.shapes, s => s.kind == "ash");

            // What the places lay is made from the kit's props as the view comes near them: the stack's piles, and every prop
            // of the market's plan, loose or in a pile, the loose ones standing on their footprints, and its ground.
            PlaceGenerator market = places[1], stack = places[2];
            var laid = new System.Collections.Generic.HashSet<string>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The check looks for a DirtArea of kind Mud named "Mud at the well" under the market,
            // including inactive children.
            bool Mud() => market.GetComponentsInChildren<DirtArea>(true).Any(mud => mud.name == "Mud at the well" && mud.kind == DirtArea.Kind.Mud);
            // The loop runs until every prop in the market's plan has been seen under its made
            // object, the mud exists and the stack has a made object, with a ten-second limit.
            while ((!market.Plan.items.All(it => laid.Contains(it.prop)) || !Mud() || stack.transform.Find(PlaceGenerator.MadeName) == null) && watch.Elapsed.TotalSeconds < 10)
            {
                EngineHost.Frame();
                Transform stalls = market.transform.Find(PlaceGenerator.MadeName);
                // Names are collected over all frames, with "(Clone)" removed, so a prop counts
                // once it has appeared even if it is later replaced.
                if (stalls != null) laid.UnionWith(stalls.GetComponentsInChildren<Transform>(true).Select(t => t.name.Replace("(Clone)", "")));
            }
            Assert.Empty(market.Plan.items.Select(it => it.prop).Where(prop => !laid.Contains(prop)).Distinct());
            PolygonCollider2D well = market.GetComponentsInChildren<PolygonCollider2D>(true).Single(c => c.name == "Well(Clone)");
            // The well's collider must be exactly as wide as GenSizes gives for "Well", measured
            // from its points' smallest to largest x.
            Assert.Equal(GenSizes.Of("Well").x, well.points.Max(q => q.x) - well.points.Min(q => q.x), 3);
            Assert.True(Mud(), "the mud at the well");
            Transform made = stack.transform.Find(PlaceGenerator.MadeName);
            Assert.NotNull(made);
            Assert.NotEmpty(made.GetComponentsInChildren<HeightVolume>(true));
            // At x 500 the camera is far from all places, so five frames later none of them keeps
            // a made object.
            eye.transform.position = new Vector3(500f, 0f, -10f);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.All(places, place => Assert.Null(place.transform.Find(PlaceGenerator.MadeName)));
        }

        /// <summary>Stands for a new run: the cache's folder is looked up again and nothing it held in memory is left.</summary>
        private static void NewRun()
        {
            // Every change is made under GenCache's own lock object, so no background work sees a
            // half-reset cache. Clearing _folder makes the folder be resolved again, which picks
            // up a changed GAME_DATA.
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            lock (typeof(GenCache).GetField("Lock", hidden).GetValue(null))
            {
                typeof(GenCache).GetField("_folder", hidden).SetValue(null, null);
                ((System.Collections.IDictionary)typeof(GenCache).GetField("Held", hidden).GetValue(null)).Clear();
                typeof(GenCache).GetField("_held", hidden).SetValue(null, 0L);
            }
        }

        /// <summary>How many times the build times have counted that.</summary>
        private static int Counted(string what)
        {
            // BuildTimes keeps a private static dictionary of counts by label. A label that was
            // never counted gives 0.
            var counted = (System.Collections.IDictionary)typeof(BuildTimes).GetField("Counted", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return counted.Contains(what) ? (int)counted[what] : 0;
        }

        [Fact]
        public void AHouseIsFurnishedAndWhatItDrewIsKeptOnDiskAndReadBackTheNextRun()
        {
            // The previous GAME_DATA value is saved and restored in finally. Each run writes to a
            // new temporary folder, and NewRun makes the cache pick that folder up.
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            string data = System.IO.Directory.CreateTempSubdirectory("world-").FullName;
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            NewRun();
            try
            {
                Boot();
                Building house = House("Cottage", new Vector3(-40f, 30f, 0f), true);
                Furnishing dressed = house.GetComponent<Furnishing>();
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (dressed.Plan.Empty && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
                Assert.Contains(dressed.Plan.items, it => it.prop.StartsWith("Table"));
                Assert.Contains(dressed.Plan.items, it => it.prop.StartsWith("Chest"));
                string folder = System.IO.Path.Combine(data, "GenCache");
                watch.Restart();
                while (System.IO.Directory.GetFiles(folder, "*.gen").Length == 0 && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
                Assert.NotEmpty(System.IO.Directory.GetFiles(folder, "*.gen"));
                // After the write, Size reports zero entries and no .part files remain.
                Assert.Equal((0, 0), (GenCache.Size().entries, System.IO.Directory.GetFiles(folder, "*.part").Length));

                // The second run clears memory again and boots, so the same cottage at the same
                // place has to be read back from the .gen file on disk.
                NewRun();
                Boot();
                int hits = Counted("Building cache hit");
                // The second house is built without Furnishing. Only its building is expected to
                // hit the cache, and the hit count must rise by exactly one.
                House("Cottage", new Vector3(-40f, 30f, 0f), false);
                watch.Restart();
                while (Counted("Building cache hit") == hits && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
                Assert.Equal(hits + 1, Counted("Building cache hit"));
                // What it still has on the way lands before the next test builds.
                PropertyInfo busy = typeof(Building).Assembly.GetType("Environment.BuildQueue").GetProperty("Busy");
                while ((bool)busy.GetValue(null) && watch.Elapsed.TotalSeconds < 20) EngineHost.Frame();
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
                NewRun();
                // The temporary folder is deleted after the cache is cleared. An IOException
                // during the delete is ignored.
                try { System.IO.Directory.Delete(data, true); } catch (System.IO.IOException) { }
            }
        }

        [Fact]
        public void BirdsAndBeesComeOutByDayAndLeaveAtNight()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<UnityEngine.Camera>().orthographic = true;
            WorldClock clock = new GameObject("World").AddComponent<WorldClock>();
            clock.minutesPerSecond = 0f;
            // The clock is frozen at 13:00 before the flock and hive exist, so both start in
            // daytime.
            clock.Jump(clock.MinutesUntil(13, 0));
            BirdFlock crows = new GameObject("Crows").AddComponent<BirdFlock>();
            crows.transform.position = new Vector3(2f, 1f, 0f);
            new GameObject("Hive").AddComponent<BeeHive>().transform.position = new Vector3(-2f, -1f, 0f);
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.True(crows.Present);
            // Exactly count crows must be alive, no more and no fewer.
            Assert.Equal(crows.count, Living().FindAll(kind => kind == "Crow").Count);
            Assert.Contains("Bee", Living());

            clock.Jump(clock.MinutesUntil(23, 0));
            // A bee lives 20 s at most, at no more than 0.05 s a frame: 400 frames.
            for (int i = 0; i < 1000 && (Living().Contains("Crow") || Living().Contains("Bee")); i++) EngineHost.Frame();
            Assert.False(crows.Present);
            Assert.DoesNotContain("Crow", Living());
            Assert.DoesNotContain("Bee", Living());
        }

        /// <summary>Keeps what the world process tells everyone, as its session would carry it.</summary>
        private sealed class Told : Net.INetEvents
        {
            /// <summary>
            /// Keeps only the latest payload for each message kind. A later send of the same kind
            /// replaces the earlier one.
            /// </summary>
            public readonly System.Collections.Generic.Dictionary<byte, byte[]> Last = new System.Collections.Generic.Dictionary<byte, byte[]>();
            /// <summary>
            /// Copies the written bytes up to ByteLength, so what is kept is just the message and
            /// none of the writer's unused buffer.
            /// </summary>
            public void ToAll(byte kind, BitWriter payload) => Last[kind] = payload.Buffer[..payload.ByteLength];
            /// <summary>
            /// Messages to a single peer are stored the same way as broadcasts. The other routes
            /// are dropped.
            /// </summary>
            public void ToPeer(ulong peer, byte kind, BitWriter payload) => ToAll(kind, payload);
            public void ToInterest(NetId subject, byte kind, BitWriter payload) { }
            public void ToRadius(Vector2 at, float radius, byte kind, BitWriter payload) { }
            public void On(byte kind, Net.NetEventHandler handler, bool atRenderTime) { }

            /// <summary>Hands the last of that kind to this process's handler, as a client hears it.</summary>
            public void Hear(byte kind)
            {
                // Hands the stored bytes to the handler registered for that kind, as peer 0. If
                // nothing of that kind was sent, Last throws.
                var read = new BitReader(Last[kind], 0, Last[kind].Length);
                Net.NetEvents.HandlerFor(kind)(0, ref read);
            }
        }

        [Fact]
        public void TheWorldsClockAndWeatherAreSentAndAClientFollowsThem()
        {
            Boot();
            var told = new Told();
            // All net events go into Told for the length of the case. The finally block restores
            // the offline role and clears Impl.
            Net.NetEvents.Impl = told;
            try
            {
                Net.Authority.Set(Net.Role.Server);
                var world = new GameObject("World");
                WorldClock clock = world.AddComponent<WorldClock>();
                world.AddComponent<WeatherSystem>();
                var console = new AdminConsole(null, null);
                // Three frames run before the commands, and three after, so the clock and weather
                // have sent their state.
                for (int i = 0; i < 3; i++) EngineHost.Frame();
                Console(console, "time 18:30");
                Console(console, "weather sto lock");
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // Kinds 10 and 11 are read back as the clock and weather messages. The clock's
                // minutes may be up to one minute behind the live clock, because the clock kept
                // running after sending.
                var read = new BitReader(told.Last[10], 0, told.Last[10].Length);
                Assert.InRange(ClockMsg.Read(ref read).Minutes - clock.TotalMinutes, -1.0, 0.0);
                read = new BitReader(told.Last[11], 0, told.Last[11].Length);
                WeatherMsg sent = WeatherMsg.Read(ref read);
                Assert.Equal("Storm", sent.Name);
                Assert.True(sent.Locked);

                // The server's world is destroyed and a frame run before switching to Client. Only
                // the client's clock and weather remain to receive the messages.
                Object.Destroy(world);
                EngineHost.Frame();
                Net.Authority.Set(Net.Role.Client);
                var mine = new GameObject("World");
                WorldClock follows = mine.AddComponent<WorldClock>();
                WeatherSystem weather = mine.AddComponent<WeatherSystem>();
                EngineHost.Frame();
                // The stored clock and weather messages are handed to the client's handlers.
                // Frames then run until the clock shows hour 18.
                told.Hear(10);
                told.Hear(11);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (follows.Hour != 18 && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                Assert.Equal(18, follows.Hour);
                Assert.Equal("Storm", weather.Current.name);
                Assert.True(weather.IsLocked);
                Assert.False(ClockNet.Hand.Ready, "a following clock takes no commands");
                // A clock that follows the server refuses Jump, and the clock's command hand
                // reports it is not ready.
                Assert.False(follows.Jump(60));
            }
            finally
            {
                Net.Authority.Set(Net.Role.Offline);
                Net.NetEvents.Impl = null;
            }
        }

        [Fact]
        public void AFlockWithItsRamAndLambsGrazesAndAWildSwineHerdIsMadeAboutItsSpot()
        {
            Boot();
            // Loads the ArenaAlpha scene and runs one frame so it is in place before the animals
            // are made.
            UnityEngine.SceneManagement.SceneManager.LoadScene("ArenaAlpha");
            EngineHost.Frame();
            // A flock as it comes: a ram, and each ewe with a lamb at her heels more often than not.
            var flock = new GameObject("flock").AddComponent<Animals.GrazerFlock>();
            flock.transform.position = new Vector3(10f, 2f, 0f);
            // Fixed seeds make the flock and herd come out the same on every run, so the kind
            // counts asserted below hold.
            flock.seed = 7;
            var herd = new GameObject("boar").AddComponent<Animals.SwineHerd>();
            herd.transform.position = new Vector3(-12f, -3f, 0f);
            herd.wild = true;
            herd.seed = 5;
            var seen = new System.Collections.Generic.HashSet<byte>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Each frame adds every grazer's NetDoing value to seen. Frames run until walking (2)
            // and grazing (3) have both been seen, with a sixty-second limit.
            while (!(seen.Contains(2) && seen.Contains(3)) && watch.Elapsed.TotalSeconds < 60)
            {
                EngineHost.Frame();
                foreach (Animals.Grazer g in flock.members) seen.Add(g.NetDoing);
            }

            var kinds = flock.members.ConvertAll(g => g.breed.kind);
            // A flock has one ram and as many ewes as females. Every lamb has a mother set.
            Assert.Single(kinds, k => k == Animals.GrazerKind.Ram);
            Assert.Contains(Animals.GrazerKind.Lamb, kinds);
            Assert.Equal(flock.females, kinds.FindAll(k => k == Animals.GrazerKind.Ewe).Count);
            Assert.All(flock.members.FindAll(g => g.breed.kind == Animals.GrazerKind.Lamb), lamb => Assert.NotNull(lamb.mother));
            // What they do, as the wire carries it: 2 walking, 3 grazing.
            Assert.Contains((byte)2, seen);
            Assert.Contains((byte)3, seen);

            var pigs = herd.members.ConvertAll(p => p.breed.kind);
            Assert.Equal(herd.boars, pigs.FindAll(k => k == Animals.SwineKind.WildBoar).Count);
            Assert.Equal(herd.sows, pigs.FindAll(k => k == Animals.SwineKind.WildSow).Count);
            Assert.Contains(Animals.SwineKind.Squeaker, pigs);
            // No pig may be farther from the herd's Home than twice its roam.
            Assert.All(herd.members, p => Assert.InRange(Vector2.Distance(p.transform.position, herd.Home), 0f, herd.roam * 2f));
        }

        [Fact]
        public void TheVillagesStationsStandWithTheirPropsAndARamBoughtAtTheHerdsmansCounterStandsInHisPenAndTheNextDealGoesThrough()
        {
            // Village runs the body of the case in a village scene with a player body. Each case
            // passes its own number.
            RpTests.Village(35301, body =>
            {
                // The stations of the village's plan, each built of the kit's props as its plan's look has it.
                foreach ((string station, string prop) in new[] { ("village-workbench", "Workbench"), ("smith-counter", "Counter_Goods"), ("herdsman-counter", "Counter_Goods") })
                {
                    GameObject built = GameObject.Find("RP " + station);
                    Assert.NotNull(built);
                    // Each station's prop is instanced under "RP look". It must sit at the
                    // station's own 2D position and have a sprite and a collider.
                    Transform part = built.transform.Find("RP look/" + prop + "(Clone)");
                    Assert.NotNull(part);
                    Assert.Equal((Vector2)built.transform.position, (Vector2)part.position);
                    Assert.NotNull(part.GetComponent<SpriteRenderer>().sprite);
                    Assert.NotNull(part.GetComponent<PolygonCollider2D>());
                }

                RP.Husbandry.HusbandrySim sim = RP.Husbandry.Glue.Husbandry.Sim;
                CharacterInventory bag = body.GetComponent<CharacterInventory>();
                // 80 Denar cover both purchases below.
                bag.AddItem(RP.Glue.RpItemRegistry.Item("Denar"), 80);
                ulong me = RP.Husbandry.Glue.Husbandry.ActorOf(body);
                Vector2 at = body.transform.position;
                // His empty byre and sty, and the counter at his side, as the scene holds them.
                var pens = RP.Husbandry.TestYard.Lay(sim, me, at.x + 4.5f, at.y, 8f, 6f, new string[0], new string[0]);
                var counter = new GameObject("Herdsman's counter");
                counter.transform.position = at + new Vector2(1.5f, 0f);
                RP.Husbandry.Glue.LivestockCounter desk = counter.AddComponent<RP.Husbandry.Glue.LivestockCounter>();
                for (int i = 0; i < 3; i++) EngineHost.Frame();

                // The board's second beast, the ram, asked for and bought (Enter twice); then the first, a ewe.
                desk.Interact(body, -1);
                Assert.True(UI.Pixel.PixelGameHost.IsOpen);
                foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.Return, KeyCode.Return, KeyCode.UpArrow, KeyCode.Return, KeyCode.Return })
                {
                    InputState.Tap(key);
                    for (int i = 0; i < 3; i++) EngineHost.Frame();
                }
                var mine = sim.AnimalList.Where(a => a.Owner == me).Select(a => a.Kind).ToList();
                // The actor's animals appear in the order bought: the ram, then the ewe.
                Assert.Equal(new[] { "Ram", "Ewe" }, mine);
                InputState.Tap(KeyCode.Escape);

                RP.Husbandry.Glue.AnimalTag ram = null;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The bought ram appears in the world as an AnimalTag of kind Ram. Frames run
                // until it does, with a twenty-second limit.
                while (ram == null && watch.Elapsed.TotalSeconds < 20)
                {
                    EngineHost.Frame();
                    ram = System.Array.Find(Object.FindObjectsByType<RP.Husbandry.Glue.AnimalTag>(FindObjectsSortMode.None), t => t.Kind == "Ram");
                }
                Assert.NotNull(ram);
                Animals.Grazer beast = ram.GetComponent<Animals.Grazer>();
                Assert.Equal(Animals.GrazerKind.Ram, beast.breed.kind);
                Vector2 stands = ram.transform.position;
                // The pen's X and Y are its centre, so the ram must lie within half the pen's
                // width and height of that centre.
                Assert.InRange(stands.x, pens[0].X - pens[0].W * 0.5f, pens[0].X + pens[0].W * 0.5f);
                Assert.InRange(stands.y, pens[0].Y - pens[0].H * 0.5f, pens[0].Y + pens[0].H * 0.5f);
            });
        }

        [Fact]
        public void TheMusicVolumeSetInTheSettingsReachesTheMixerAndGoingIndoorsMovesItToInside()
        {
            RpTests.Village(35302, body =>
            {
                UnityEngine.Audio.AudioMixer mixer = Audio.AudioMix.Mixer;
                Assert.NotNull(mixer);
                // Taps a key and then runs two frames so the menu handles it.
                void Tap(KeyCode key)
                {
                    InputState.Tap(key);
                    for (int i = 0; i < 2; i++) EngineHost.Frame();
                }

                // Escape, down to Settings, the Sound tab, down from Everything to Music, and a step down.
                Tap(KeyCode.Escape);
                Assert.True(UI.Pixel.PauseMenu.IsOpen);
                // The menu's paper unfolds on the interface's group.
                Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), a => a.clip != null && a.clip.name == "Unfold1" && a.outputAudioMixerGroup?.name == "Interface");
                UI.Pixel.PauseMenu pause = Object.FindAnyObjectByType<UI.Pixel.PauseMenu>();
                // Reads a private field of the pause menu by name through reflection.
                T Field<T>(string name) => (T)typeof(UI.Pixel.PauseMenu).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pause);
                // Moves down until the highlighted item is Settings, at most ten taps, so the
                // menu's order can change without breaking the case.
                for (int i = 0; i < 10 && Field<string[]>("_items")[Field<int>("_item")] != "Settings"; i++) Tap(KeyCode.DownArrow);
                Tap(KeyCode.Return);
                Assert.True(Field<bool>("_settings"));
                foreach (KeyCode key in new[] { KeyCode.E, KeyCode.DownArrow, KeyCode.LeftArrow })
                    Tap(key);
                // Music starts at full. One left step brings it to 0.25, and the mixer's
                // MusicVolume must hold Decibels(0.25).
                Assert.Equal(0.25f, Audio.AudioMix.Get(Audio.MixVolume.Music), 3);
                Assert.True(mixer.GetFloat("MusicVolume", out float music));
                Assert.Equal(Audio.AudioMix.Decibels(0.25f), music, 2);
                Tap(KeyCode.Escape);
                Tap(KeyCode.Escape);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (UI.Pixel.PauseMenu.IsOpen && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();

                // A house's inside, as the scene holds one: walking in muffles the outdoor ambience by the Inside snapshot.
                var inside = new GameObject("Cottage inside");
                inside.transform.position = (Vector2)body.transform.position + new Vector2(6f, 0f);
                // A 4 × 3 trigger six units to the right of the body marks the inside. The body is
                // moved into it.
                inside.AddComponent<BoxCollider2D>().isTrigger = true;
                inside.GetComponent<BoxCollider2D>().size = new Vector2(4f, 3f);
                Audio.InteriorZone zone = inside.AddComponent<Audio.InteriorZone>();
                Assert.True(mixer.GetFloat("AmbienceOutdoorCutoff", out float open));
                // Outside, the ambience cutoff is 22000. Inside, frames run until it falls to 900,
                // and the interior zone must become Current.
                Assert.Equal(22000f, open);
                body.transform.position = inside.transform.position;
                float cutoff = open;
                watch.Restart();
                while (cutoff > 900f && watch.Elapsed.TotalSeconds < 20)
                {
                    EngineHost.Frame();
                    mixer.GetFloat("AmbienceOutdoorCutoff", out cutoff);
                }
                Assert.Same(zone, Audio.InteriorZone.Current);
                Assert.Equal(900f, cutoff);
            });
        }

        /// <summary>The battle screen's arms row, turned by the wheel over it, offers no arms and the eight the heraldry holds;
        /// in the RP world a guard post of Šášov's is manned by the threats with a man-at-arms in his lord's arms, who wears its tabard.</summary>
        [Fact]
        public void TheBattleScreenOffersTheEightArmsAndAGarrisonManWearsHisLordsTabard()
        {
            string data = System.Environment.GetEnvironmentVariable("GAME_DATA");
            // The battle part runs with a new temporary GAME_DATA. The finally block restores the
            // earlier value.
            System.Environment.SetEnvironmentVariable("GAME_DATA", System.IO.Directory.CreateTempSubdirectory("game-").FullName);
            Boot();
            // ModesTests.BattleEye is hooked to scene loads for the battle part only and is
            // unhooked in finally.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += ModesTests.BattleEye;
            try
            {
                Assert.True(NetTests.Frames(() => UI.Pixel.MainMenu.IsUp, 10));
                var entries = new System.Collections.Generic.List<Modes.MenuEntry>();
                Modes.GameModes.Find(Modes.Battle.BattleMode.Id).AddMenuEntries(entries);
                // Picks the battle mode's play entry and calls Chosen on it. The case then waits
                // until the flow is Playing and the loading screen is down.
                entries.Find(e => e.Id == Modes.Battle.BattleMode.PlayId).Chosen();
                Assert.True(NetTests.Frames(() => Modes.ModeFlow.Stage == Modes.FlowStage.Playing && !UI.Pixel.LoadingScreen.IsUp, 20), "the battle reached " + Modes.ModeFlow.Stage);
                Modes.Battle.BattleField field = Modes.Battle.BattleField.Instance;
                // The left panel's arms row, under its heading: canvas rows 26 to 38.
                int scale = UI.Pixel.PixelUI.Scale;
                // Canvas point (40.5, 32.5) is multiplied by the UI scale. Its y is measured from
                // the top, so it is subtracted from Screen.height to give the mouse position in
                // screen coordinates.
                InputState.MousePosition = new Vector3(40.5f * scale, Screen.height - 32.5f * scale, 0f);
                var offered = new System.Collections.Generic.HashSet<string>();
                // Nine scroll steps with two frames each. The set collects each value the arms row
                // shows.
                for (int i = 0; i < 9; i++)
                {
                    InputState.Scroll(Vector2.up);
                    EngineHost.Frame();
                    EngineHost.Frame();
                    offered.Add(field.Left.arms);
                }
                // The order does not matter, since the values are sorted. The blank value sorts
                // first, followed by the eight arms.
                Assert.Equal(new[] { "", "Austria", "Celje", "Chalice", "Hungary", "Hunyadi", "Kremnica", "Stiavnica", "Zvolen" }, offered.OrderBy(a => a));
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= ModesTests.BattleEye;
                // Leaves the battle and waits until the flow has stopped before the village part
                // starts.
                Modes.ModeFlow.Leave();
                NetTests.Frames(() => !Modes.ModeFlow.Running, 5);
                System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            }

            RpTests.Village(35303, player =>
            {
                var post = new GameObject("Guard Post");
                post.SetActive(false);
                post.transform.position = player.transform.position + new Vector3(30f, 0f, 0f);
                // The post stays inactive while its tier is set. It is placed 30 units east of the
                // player.
                GuardPost kept = post.AddComponent<GuardPost>();
                kept.tier = GuardPost.Tier.Soldier;
                post.SetActive(true);
                // The post's faction maps to the arms "Celje", which must have a party in the
                // heraldry catalogue.
                string arms = Threats.ArmsOf(kept.faction);
                HeraldryCatalog.Party party = HeraldryCatalog.Of(arms);
                Assert.Equal("Celje", arms);
                Assert.NotNull(party);

                NpcBrain man = null;
                bool tabard = false;
                // Each frame looks for the NPC named Man-at-Arms and checks whether any worn
                // piece, by its bare name, is the party's tabard. The failure message tells
                // whether the post was never manned or the tabard was missing.
                Assert.True(NetTests.Frames(() =>
                {
                    man = Object.FindObjectsByType<NpcBrain>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == "Man-at-Arms");
                    Outfit outfit = man != null ? man.GetComponentInChildren<Outfit>(true) : null;
                    tabard = outfit != null && outfit.Worn.Any(piece => piece != null && Saving.Content.Bare(piece.gameObject.name) == party.tabard.name);
                    return tabard;
                }, 30), man == null ? "the post is not manned" : "he wears no tabard");
            }, newcomer: false);
        }

        /// <summary>On a hosted game the dev word horse, typed by a client the host lists as a dev, makes a horse in front of him, which the client sees there.</summary>
        [Fact]
        public void OnAHostedGameTheDevWordHorseMakesAHorseAClientSees()
        {
            int port = 35304;
            // BootPlayer returns the earlier state, and LeavePlayer puts it back in finally. The
            // using statement disposes of the host.
            string before = NetTests.BootPlayer();
            using var host = NetTests.StartHost(port, "Bob", "dev");
            try
            {
                // The host must log that it is playing before the client joins. Its output is
                // shown if it does not.
                Assert.True(host.WaitFor("[ModeFlow] Host rp: Playing", 30), host.Output);
                NetTests.Join(port, host);
                NetTests.MakeCharacter("Bob Miller");
                // The host's exact reply to the word "horse" shows that the host accepted the word
                // from this client.
                Assert.Equal("A horse in front of you.", NetTests.AskHost("horse", host));
                Animals.Horse seen = null;
                Assert.True(NetTests.Frames(() => (seen = Object.FindAnyObjectByType<Animals.Horse>()) != null, 10), "no horse on the client\n" + host.Output);
                // The horse must appear on the client within 3 units of the local player.
                Assert.InRange(Vector2.Distance(seen.transform.position, PlayerMovement.Local.transform.position), 0f, 3f);
            }
            finally
            {
                NetTests.LeavePlayer(before);
            }
        }

        /// <summary>In the RP world a cow of a grazing herd, struck dead, is laid as a carcass: skinned with the knife for her hide, then butchered for her beef, and nothing is left of her.</summary>
        [Fact]
        public void ACowOfAGrazingHerdStruckDeadIsSkinnedAndButcheredIntoItsDrops()
        {
            RpTests.Village(35305, body =>
            {
                // The knife goes into the body's bag before the cow is killed.
                body.GetComponent<CharacterInventory>().AddItem(RP.Glue.RpItemRegistry.Item("Knife"), 1);
                Vector2 at = body.transform.position;
                var herd = new GameObject("herd").AddComponent<Animals.GrazerFlock>();
                herd.cattle = Animals.GrazerFlock.Herd.Village;
                herd.transform.position = at + new Vector2(3f, 0f);
                // One female, no males, no young and seed 7 give a single cow within a 3-unit
                // roam.
                herd.females = 1; herd.males = 0; herd.young = 0; herd.roam = 3f; herd.seed = 7;
                Assert.True(NetTests.Frames(() => herd.members.Count > 0, 10));

                Animals.Grazer cow = herd.members[0];
                Assert.Equal(Animals.GrazerKind.Cow, cow.breed.kind);
                // A hit of 10000 kills the cow outright. Frames then run until a CarcassTag is on
                // her.
                cow.GetComponent<Breakable>().Hit(10000f, cow.transform.position, at, at.y, 1f, 2, WoundKind.Cut, body);
                Work.Glue.CarcassTag carcass = null;
                Assert.True(NetTests.Frames(() => (carcass = cow.GetComponent<Work.Glue.CarcassTag>()) != null, 10));
                // Chore is called with the fragment "kin", after which exactly one Rawhide has
                // dropped. With "utcher", four to six Beef drop.
                RpTests.Chore(carcass, body, "kin");
                Assert.Equal(1, RpTests.Dropped("Rawhide"));
                RpTests.Chore(carcass, body, "utcher");
                Assert.InRange(RpTests.Dropped("Beef"), 4, 6);
                // Once the carcass is destroyed, Unity's overridden equality makes it compare
                // equal to null.
                Assert.True(carcass == null);
            });
        }

        /// <summary>An active object of that name somewhere under the root.</summary>
        private static Transform Made(GameObject root, string name)
        {
            // Only active objects are searched, the root included. The first object with the name
            // is returned, or null if there is none.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(false))
                if (t.name == name) return t;
            return null;
        }
    }
}
