/*
 * Holds default tuning for simulated bots (movement, idling, goal biases, request and uplink
 * timing) plus world-layout fields that For overwrites from a scenario.
 */
using System;
using UnityEngine;

namespace Net.Wire.Sim {
    public sealed partial class SimBotConfig {
        public float WalkSpeed = 2.2f;

        public float SprintSpeed = 5.5f;
        public float Accel = 14f;

        public float SprintChance = 0.15f;

        public float IdleMin = 0.3f;

        public float IdleMax = 2.5f;

        public float GoalRange = 25f;

        public float TavernBias = 0.25f;

        public float ChestBias = 0.2f;
        public float ItemBias = 0.25f;

        public float RequestsPerSecond = 0.8f;

        public int MaxInFlight = 4;

        public double UplinkInterval = 0.04;

        public double MinUplinkInterval = 0.02;

        public float PressesPerSecond = 1f;

        public float CheatFactor = 1f;

        public bool AutoReady = true;

        /// <summary>
        /// Rect takes x, y, width and height, so the default area spans -70 to 70 on x and -50 to
        /// 50 on y.
        /// </summary>
        public Rect Area = new Rect(-70f, -50f, 140f, 100f);
        public Vector2 Tavern = Vector2.zero;
        /// <summary>
        /// Stays empty unless For fills it with one spot per scenario chest.
        /// </summary>
        public Vector2[] ChestSpots = Array.Empty<Vector2>();
        public int ChestSlots = 12;
        public int Fixtures = 64;
        public float PickReach = 2.5f;
        public float ChestReach = 3f;
    }
}
