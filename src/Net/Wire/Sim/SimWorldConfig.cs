using System;
using UnityEngine;

namespace Net.Wire.Sim
{
    /// <summary>
    /// Every knob of the world the embedded sim runs. The defaults are a dense world:
    /// 150 fighters, 70 crowd animals and 50 ground items. Tune from here, not from a scene.
    /// </summary>
    public sealed class SimWorldConfig
    {
        public int Seed = 1;

        /// <summary>Where dwellers live and wander - the tavern's world area.</summary>
        public Rect Area = new Rect(-70f, -50f, 140f, 100f);

        /// <summary>The tavern: interior and the furniture's home.</summary>
        public Vector2 Tavern = Vector2.zero;

        /// <summary>
        /// This count feeds the teleport rate: 150 NPCs times 0.4 per minute is 60 per minute, or
        /// about one per second.
        /// </summary>
        public int Npcs = 150;
        public int Animals = 70;
        public int Items = 50;
        public int Props = 16;

        /// <summary>Slot capacity (truth ring + foreign-movement entities).</summary>
        public int Capacity = 1024;

        public float NpcWalk = 1.5f;
        public float NpcSprint = 5.5f;
        public float NpcAccel = 12f;

        public float AnimalWalk = 0.8f;
        public float AnimalTrot = 3.0f;
        public float AnimalAccel = 8f;

        /// <summary>A server-driven entity picks a fresh goal once within this range.</summary>
        public float NpcGoalRange = 25f;

        /// <summary>Missed-pathfind probability, in teleport jumps per NPC per minute.
        /// At 0.4/min/npc, 150 fighters expect about one teleport every second.</summary>
        public float TeleportsPerNpcPerMinute = 0.4f;

        /// <summary>Rate at which the crowd keeps reshuffling, on top of teleports.</summary>
        public float ChurnPerSecond = 0.5f;

        /// <summary>Ambience fixtures: world objects (fires, lamps, signs) that flip appearance.</summary>
        public int Fixtures = 64;
        public float FixtureFlipsPerSecond = 2f;

        /// <summary>Interactive props: only a player's push may move one.</summary>
        public float PropKicksPerSecond = 0.5f;

        // Containers.
        public int Contents = 8;
        /// <summary>Ground items that survive the first sweep; the rest are despawned.</summary>
        public int GroundItemsKept = 30;
        public int Chests = 6;
        public int ChestSlots = 12;
        /// <summary>Where the chests sit, in a ring around the tavern.</summary>
        public float ChestRing = 14f;

        public float PickReach = 2.5f;
        public float ChestReach = 3f;

        /// <summary>
        /// Units per second, alongside the NPC and animal speeds above.
        /// </summary>
        public float PlayerMaxSpeed = 6f;

        /// <summary>A transient population burst of NPCs. Infinity disables.</summary>
        public double CrowdFrom = double.PositiveInfinity;
        /// <summary>
        /// Both bounds default to positive infinity, which the summary above says disables the
        /// burst.
        /// </summary>
        public double CrowdUntil = double.PositiveInfinity;
        public int CrowdSize = 40;
        public float CrowdRadius = 5f;

        /// <summary>Frames the server publishes per second.</summary>
        public int FrameHz = 50;

        public int OwnerClockWindow = 50;

        public PlayerTimeline PlayerTimeline = PlayerTimeline.Playback;
        public double PlaybackMarginTicks = 1.0;

        public ReplicationConfig Replication = new ReplicationConfig();

        // Chest i's fixed position on the ring around the tavern.
        public Vector2 ChestSpot(int i)
        {
            // Math.Max keeps a zero chest count from dividing by zero. With 6 chests the step is
            // 60 degrees, so chest 1 sits at pi/3.
            float angle = i * (2f * Mathf.PI / Math.Max(1, Chests));
            // With ChestRing 14, chest 0 lands at Tavern + (14, 0). Every chest keeps the same
            // distance from the tavern.
            return Tavern + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ChestRing;
        }
    }
}
