using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    /// <summary>
    /// The plain rules the level-of-detail runners share: how much of a list is looked at each frame, how
    /// far a question about the crowd reaches, and whether a body is shown and posed.
    /// </summary>
    public static class LodRules
    {
        /// <summary> How far past the screen's edge a shown body stays shown, and a hidden one stays hidden short of. </summary>
        public const float ViewMargin = 2f;

        /// <summary> Within this of another player, an armed or fighting body is posed though nobody here sees it. </summary>
        public const float PoseNear = 30f;

        /// <summary>
        /// How many of `count` to look at this frame so that all are seen once every `every` seconds - at
        /// least one while there are any.
        /// </summary>
        public static int Slice(int count, float dt, float every)
        {
            if (count <= 0) return 0;
            if (every <= 0f) return count;
            return Mathf.Clamp(Mathf.CeilToInt(count * dt / every), 1, count);
        }

        /// <summary> How far round a body the crowd is asked for, to give way to anyone who might stand in its room. </summary>
        public static float GiveWayReach(float personalSpace, float mostRadius) => personalSpace + mostRadius;

        /// <summary> How near another body may come before this one gives way: its own room and the other's radius. </summary>
        public static float GiveWayRoom(float personalSpace, float radius) => personalSpace + radius;

        /// <summary> How far round a sound the crowd is asked for listeners. </summary>
        public static float NoiseReach(float range) => range;

        /// <summary> How far a body looks for anyone at all: the furthest of its ally, sight and losing ranges. </summary>
        public static float SensesReach(float allyRange, float sightRange, float loseRange) => Mathf.Max(allyRange, Mathf.Max(sightRange, loseRange));

        /// <summary> Past this distance nobody is seen, for a sight reaching `range`. </summary>
        public static float SightCutoff(float range) => range;

        /// <summary> The ground the world is simulated over: the pinned rectangle while one is set, else what is seen. </summary>
        public static Rect Sim(Rect seen, Rect? pinned) => pinned ?? seen;

        /// <summary> The distance to the nearest focus from the edge of the ground a body keeps to, never below 0. </summary>
        public static float FromEdge(float nearestFocus, float reach) => Mathf.Max(0f, nearestFocus - Mathf.Max(0f, reach));

        /// <summary>
        /// Whether a body is shown: never on a process with no screen, always one's own, and otherwise while
        /// it lies in the view - kept a little past the edge either way, so one standing on it does not flicker.
        /// </summary>
        public static bool Presents(bool headless, bool self, bool hasView, Rect view, Vector2 at, bool presenting)
        {
            if (headless) return false;
            if (self || !hasView) return true;

            float margin = presenting ? ViewMargin : ViewMargin * 0.5f;
            return at.x >= view.xMin - margin && at.x <= view.xMax + margin
                && at.y >= view.yMin - margin && at.y <= view.yMax + margin;
        }

        /// <summary>
        /// Whether a hidden body is still posed: only on the world process, where its limbs and weapon are
        /// what hits, and only while it is armed or fighting near another player.
        /// </summary>
        public static bool Poses(bool headless, bool worldProcess, bool armed, bool fighting, float nearestPlayer)
        {
            if (headless && !worldProcess) return false;
            if (!worldProcess) return false;
            return (armed || fighting) && nearestPlayer <= PoseNear;
        }

        /// <summary> The distance from `at` to the nearest of the points other than the one at `self` (-1 for none), infinity with none. </summary>
        public static float NearestOther(IReadOnlyList<Vector2> points, Vector2 at, int self)
        {
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < points.Count; i++)
            {
                if (i == self) continue;
                float squared = (points[i] - at).sqrMagnitude;
                if (squared < nearest) nearest = squared;
            }
            return float.IsPositiveInfinity(nearest) ? nearest : Mathf.Sqrt(nearest);
        }
    }
}
