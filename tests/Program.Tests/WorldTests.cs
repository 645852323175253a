using System.Reflection;
using Camera;
using Environment;
using Net.Admin;
using Net.Sync;
using Net.Wire;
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
        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
        }

        private static string Console(AdminConsole console, string line)
        {
            return console.Run(line, "stdin", AdminConsole.ConsoleIssuer, PlayerRoles.Admin, true);
        }

        [Fact]
        public void TheConsoleJumpsTheClockAndTurnsLocksAndReleasesTheWeatherWhileTheClockRunsAndFastForwards()
        {
            Boot();
            // The world's scene holds one clock and one weather system; the stand-in's scenes come empty.
            var world = new GameObject("World");
            WorldClock clock = world.AddComponent<WorldClock>();
            WeatherSystem weather = world.AddComponent<WeatherSystem>();
            SyncCommands.Register(ClockNet.Hand, WeatherNet.Hand);
            var console = new AdminConsole(null, null);
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            double ran = clock.TotalMinutes;
            Assert.True(ran > 8 * 60, "the clock runs from its start hour");
            Assert.Contains("Time wound on 1 h 30 min", Console(console, "time +90"));
            Assert.InRange(clock.TotalMinutes - ran, 90, 91);
            Assert.Contains("on to 18:30", Console(console, "time 18:30"));
            Assert.Equal("18:30", clock.Clock);

            Assert.NotNull(clock.FastForward(6, 0, 1f));
            Assert.True(clock.IsFastForwarding);
            for (int i = 0; i < 12; i++) EngineHost.Frame();
            Assert.False(clock.IsFastForwarding);
            Assert.Equal(6, clock.Hour);

            Assert.Contains("The weather turns Storm and stays", Console(console, "weather sto lock"));
            Console(console, "time +12h");
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.Equal("Storm", weather.Current.name);
            Assert.True(weather.IsLocked);
            Assert.Contains("changes by chance again", Console(console, "weather release"));
            Assert.False(weather.IsLocked);
        }
    

        [Fact]
        public void ABuildingOnItsVolumeBuildsItselfWithRoomsAFloorAndADoor()
        {
            Boot();
            var house = new GameObject("House");
            house.SetActive(false);
            HeightVolume volume = house.AddComponent<HeightVolume>();
            volume.size = new Vector2(6f, 4f);
            volume.points = new System.Collections.Generic.List<Vector2> { new Vector2(-3f, -2f), new Vector2(3f, -2f), new Vector2(3f, 2f), new Vector2(-3f, 2f) };
            volume.height = 2.5f;
            volume.openings.Add(new HeightVolume.Opening { name = "Door", center = new Vector2(0f, -2f), size = new Vector2(1f, 0.5f), bottom = 0f, top = 1.8f, filling = HeightVolume.Opening.Filling.Door });
            Building building = house.AddComponent<Building>();
            building.kit = new Texture2D(512, 512);
            building.interior = true;
            PlayerOpacity roof = house.AddComponent<PlayerOpacity>();
            house.SetActive(true);
            for (int i = 0; i < 30; i++) EngineHost.Frame();

            Assert.Contains(building, Building.All);
            Assert.True(building.RoomCount > 0, "rooms");
            Assert.NotNull(house.transform.Find("Building Floor"));
            Assert.NotEmpty(house.GetComponentsInChildren<SwingingGate>(true));

            Player.PlayerMovement body = new GameObject("Body").AddComponent<Player.PlayerMovement>();
            body.transform.position = building.RoomMiddle(0);
            Player.PlayerMovement.SetLocal(body);
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.True(roof.IsRevealed, "the roof fades with a body inside");
            body.transform.position = building.RoomMiddle(0) + new Vector2(5f, 0f);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (roof.IsRevealed && watch.Elapsed.TotalSeconds < 5) EngineHost.Frame();
            Assert.False(roof.IsRevealed, "and comes back when it walks out");
        }
    

        [Fact]
        public void ACampGeneratorLaysItsPlanAndHooksItsSleepingSpots()
        {
            Boot();
            var camp = new GameObject("Camp");
            CampGenerator generator = camp.AddComponent<CampGenerator>();
            for (int i = 0; i < 2; i++) EngineHost.Frame();

            generator.Generate();
            for (int i = 0; i < 5; i++) EngineHost.Frame();

            Assert.False(generator.Plan.Empty);
            Assert.NotEmpty(generator.Plan.items);
            Assert.True(generator.Plan.spots.Count >= generator.camp.people, "a place to sleep for each of them");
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
            valley.SetActive(false);
            valley.AddComponent<ValleyRelief>().relief = new TextAsset(bytes.ToArray());
            valley.SetActive(true);

            var rock = new GameObject("Rock");
            rock.SetActive(false);
            var line = new System.Collections.Generic.List<Unity.Mathematics.float3> { new Unity.Mathematics.float3(20f, 0f, 0f), new Unity.Mathematics.float3(30f, 0f, 0f) };
            rock.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(line, UnityEngine.Splines.TangentMode.Linear, false) };
            Cliff cliff = rock.AddComponent<Cliff>();
            cliff.kit = new Texture2D(512, 512);
            cliff.vary = 0f;
            cliff.rough = 0f;
            bool laid = false;
            Cliff.Laid += c => laid |= c == cliff;
            rock.SetActive(true);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!laid && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();

            Assert.Equal(2.5f, Relief.HeightAt(Vector2.zero), 3);
            Assert.Equal(5f, Relief.HeightAt(new Vector2(5f, 0f)), 3);
            Assert.True(laid, "the cliff was laid");
            // Its columns stand as volumes; blank art leaves nothing of it to draw.
            Assert.NotEmpty(rock.GetComponentsInChildren<HeightVolume>(true));
            Assert.InRange(Cliff.HeightAt(new Vector2(25f, 0f)), 0.8f * cliff.height, cliff.height);
            Assert.Equal(0f, Cliff.HeightAt(new Vector2(25f, 3f)));
        }
    

        [Fact]
        public void TheCameraFollowsItsTargetZoomsAndShakesBackToWhereItWas()
        {
            Boot();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.SetActive(false);
            UnityEngine.Camera view = eye.AddComponent<UnityEngine.Camera>();
            view.orthographic = true;
            view.orthographicSize = 5f;
            CameraMovement follow = eye.AddComponent<CameraMovement>();
            follow.mouseInfluence = 0f;
            follow.target = new GameObject("Target").transform;
            follow.target.position = new Vector3(10f, 4f, 0f);
            eye.SetActive(true);
            for (int i = 0; i < 60; i++) EngineHost.Frame();

            Assert.InRange(Vector2.Distance(eye.transform.position, new Vector2(10f, 4f)), 0f, 0.05f);
            Assert.Equal(5f * 1.12f, view.orthographicSize, 2);
            follow.SetZoom(2f);
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            Assert.Equal(5f * 1.12f / 2f, view.orthographicSize, 2);

            CameraShaker.Shake(CameraShaker.Kind.Blast);
            EngineHost.Frame();
            float shaken = Vector2.Distance(eye.transform.position, new Vector2(10f, 4f));
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.InRange(shaken, 0.0001f, 0.06f);
            Assert.InRange(Vector2.Distance(eye.transform.position, new Vector2(10f, 4f)), 0f, 0.01f);
        }
    

        [Fact]
        public void AFireSpreadsOverTheGroundAndBurnsOut()
        {
            Boot();
            Fire.Start(new Vector2(40f, 40f), 0f, null, 0.5f, 6f);
            var loose = new System.Collections.Generic.List<Vector2>();
            float widest = 0f;
            int frames = 0;
            do
            {
                EngineHost.Frame();
                Fire.Loose(loose);
                foreach (Vector2 at in loose) widest = Mathf.Max(widest, Vector2.Distance(at, new Vector2(40f, 40f)));
            }
            while (++frames < 4000 && (loose.Count > 0 || frames < 10));

            Assert.True(widest > 0.5f, "it spread " + widest);
            Assert.Empty(loose);
            Assert.False(Fire.BurningNear(new Vector2(40f, 40f), 3f));
            Assert.True(Fire.IsBurnt(new Vector2(40f, 40f)));
        }
    

        /// <summary>The kinds of the critters living now, by name.</summary>
        private static System.Collections.Generic.List<string> Living()
        {
            var kinds = new System.Collections.Generic.List<string>();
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
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.Contains("Butterfly", Living());

            clock.Jump(clock.MinutesUntil(23, 0));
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
            layout.box = Rect.MinMaxRect(-10f, -10f, 310f, 10f);
            layout.pieces = new[]
            {
                new VillageLayout.Piece { name = "Well", position = new Vector3(2f, 1f, 0f) },
                new VillageLayout.Piece { name = "Mill", position = new Vector3(300f, 0f, 0f) },
            };
            var village = new GameObject("Village");
            village.SetActive(false);
            village.AddComponent<UnityEngine.Splines.SplineContainer>();
            village.AddComponent<VillageArea>().layout = layout;
            village.SetActive(true);
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            Assert.NotNull(Made(village, "Well"));
            Assert.Null(Made(village, "Mill"));
            eye.transform.position = new Vector3(300f, 0f, -10f);
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.NotNull(Made(village, "Mill"));
            Assert.Null(Made(village, "Well"));
        }

        /// <summary>An active object of that name somewhere under the root.</summary>
        private static Transform Made(GameObject root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(false))
                if (t.name == name) return t;
            return null;
        }
    }
}
