/*
 * Groups per-horse net state (identity, pose, seating and a hidden body) as plain public fields
 * with no logic.
 */
using System.Collections.Generic;
using Animals;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Npcs
{
    /// <summary>What the net keeps about one horse.</summary>
    internal sealed class HorseTrack
    {
        public Horse Horse;
        public NetId Id;
        public bool Scene;
        public uint Record;
        public HorsePose Pose;
        public uint SeatedFor;
        public HorseRider Seat;
        public Character HiddenBody;
        /// <summary>
        /// Readonly fixes the list instance; only its contents can change.
        /// </summary>
        public readonly List<Renderer> Hidden = new List<Renderer>();
    }
}
