using System.Reflection;
using Net;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    /// <summary>The joust: the lists as a scene holds them, and two knights riding their courses at each other.</summary>
    [Collection("Engine")]
    public class JoustTests
    {
        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.02f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            SceneManager.LoadScene("MainGame");
            EngineHost.Frame();
        }

        /// <summary>An NPC knight in the saddle of a saddled horse at a spot, with a tilting lance in his hand.</summary>
        private static Character Knight(Vector2 at, Color32 paint)
        {
            var beast = new GameObject("horse");
            beast.transform.position = at;
            beast.AddComponent<Rigidbody2D>().gravityScale = 0f;
            var horse = beast.AddComponent<Animals.Horse>();
            beast.AddComponent<Animals.HorseMount>();
            horse.wander = 0f;
            horse.Tack(true, Animals.Saddle.Riding, Animals.Livery.Own);
            Character knight = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = at });
            EngineHost.Frame();
            Assert.True(Riding.Of(knight).Sit(horse));
            Lance lance = Lance.Give(knight, paint, new Color32(222, 212, 186, 255));
            lance.war = false;
            return knight;
        }

        /// <summary>
        /// The lists build their tilt and pavilions and carry their joust; two knights on the lanes
        /// either side of the tilt lower at each other, the first course both lances shatter on their
        /// marks, the second the knight now on the far lane unhorses the other, and the joust names
        /// him the winner.
        /// </summary>
        [Fact]
        public void TwoKnightsRunTheirCoursesAtTheListsAndOneUnhorsesTheOther()
        {
            Boot();
            // A spectator's view over the middle of the tilt, where they meet: a horse out of every
            // view neither steps nor poses its rider, and an unposed rider holds no lance.
            var view = new GameObject("view").AddComponent<UnityEngine.Camera>();
            view.orthographic = true;
            view.orthographicSize = 4f;
            view.transform.position = new Vector3(0f, 0f, -10f);
            var lists = new GameObject("lists").AddComponent<Environment.Lists>();
            EngineHost.Frame();
            Joust joust = lists.Joust;
            Assert.NotNull(joust);
            Assert.NotNull(GameObject.Find("Lists Tilt_End_Red").GetComponent<SpriteRenderer>().sprite);
            Assert.NotNull(GameObject.Find("Lists Pavilion_" + lists.west));

            // Each on his lane: the first rides the south side of the tilt, the second the north.
            Character first = Knight(lists.From + Vector2.down * 0.3f, new Color32(150, 34, 30, 255));
            Character second = Knight(lists.To + Vector2.up * 0.3f, new Color32(30, 60, 150, 255));
            Lance a = first.GetComponent<Lance>(), b = second.GetComponent<Lance>();
            joust.plan.Add((Lance.Outcome.Shatter, Lance.Outcome.Shatter));
            // They come round onto the other lanes for the second course: the first now rides north.
            joust.plan.Add((Lance.Outcome.Unhorse, Lance.Outcome.Miss));
            (Character won, Character lost) = (null, null);
            joust.Won += (w, l) => (won, lost) = (w, l);
            joust.Begin(first, second, 3);

            bool aLowered = false, bLowered = false, aShattered = false, bShattered = false;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (won == null && joust.Running && clock.Elapsed.TotalSeconds < 600)
            {
                EngineHost.Frame();
                aLowered |= a.IsLowered;
                bLowered |= b.IsLowered;
                if (joust.Course == 1)
                {
                    aShattered |= !a.Whole;
                    bShattered |= !b.Whole;
                }
            }

            Assert.True(aLowered && bLowered, $"lowered: first {aLowered}, second {bLowered}");
            Assert.True(aShattered && bShattered, $"shattered in the first course: first {aShattered}, second {bShattered}");
            Assert.Equal(2, joust.Course);
            Assert.Same(first, won);
            Assert.Same(second, lost);
            Assert.Same(first, joust.Winner);
            Assert.False(second.Riding.Sat);
            // The lists go with the scene, and the ground they leave has its litter worked out again before the next boot,
            // which would leave those repaints queued for good.
            SceneManager.LoadScene("MainGame");
            do EngineHost.Frame(); while (Environment.GroundClutter.Busy && clock.Elapsed.TotalSeconds < 660);
        }

        /// <summary>
        /// Lists laid away from the world's origin lay the tilt's collider line and the sand within
        /// the rails where the tilt is drawn, not as far out again.
        /// </summary>
        [Fact]
        public void ListsAwayFromTheOriginLayTheTiltLineAndTheSandUnderTheTilt()
        {
            Boot();
            var lists = new GameObject("lists");
            lists.transform.position = new Vector3(12f, 7f, 0f);
            lists.AddComponent<Environment.Lists>();
            EngineHost.Frame();
            var line = GameObject.Find("Lists Tilt Line");
            Vector2[] ends = line.GetComponent<EdgeCollider2D>().points;
            Vector2 a = line.transform.TransformPoint(ends[0]), b = line.transform.TransformPoint(ends[1]);
            Assert.Equal(12f, (a.x + b.x) * 0.5f, 3);
            Assert.Equal(7f, a.y, 3);
            var sand = GameObject.Find("Lists Sand").GetComponent<UnityEngine.Splines.SplineContainer>();
            Vector2 low = sand.transform.TransformPoint(sand.Spline[0].Position), high = sand.transform.TransformPoint(sand.Spline[2].Position);
            Assert.Equal(12f, (low.x + high.x) * 0.5f, 3);
            Assert.Equal(6.95f, (low.y + high.y) * 0.5f, 3);
            SceneManager.LoadScene("MainGame");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            do EngineHost.Frame(); while (Environment.GroundClutter.Busy && clock.Elapsed.TotalSeconds < 60);
        }
    }
}
