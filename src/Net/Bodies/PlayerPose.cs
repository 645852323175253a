using UnityEngine;

namespace Net.Bodies
{
    /// <summary>A player body's whole pose in one value: where it is and goes, what it holds and presses, how it stands. BodyRead takes it off a body, PlayerStates packs it into the entity state and back.</summary>
    public struct PlayerPose
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public Vector2 Move;
        public Vector2 AimPoint;
        public bool Sprint;
        public bool Crouch;
        public bool Block;
        public bool AttackHeld;
        public bool OffHeld;
        public bool AltHeld;
        public bool Combat;
        public bool Visor;
        public bool Rolling;
        public bool Down;
        public bool Dead;
        public bool Mounted;
        public bool Drawn;
        public bool Sitting;
        public bool InBoard;
        /// <summary>The stance's lane.</summary>
        public int Lane;
        public int Grip;
        /// <summary>The guard's way, in eighths.</summary>
        public int GuardWay;
        public uint Presses;
        public float StandingHeight;
        /// <summary>What is carried, by its load id; 0 for nothing.</summary>
        public byte Carried;
        public Vector2 RollWay;
        public bool Vaulting;
        public Vector2 VaultWay;
        /// <summary>The entity aimed at, and the one face-locked on; 0 for none.</summary>
        public uint AimTarget;
        public uint FaceLock;
    }
}
