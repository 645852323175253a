/*
 * Declares plain data for a body's intent, the specs used to create a player body or an NPC, and
 * one recorded mark on a shield.
 */
using System;
using Net;
using Net.Wire;
using UnityEngine;
using UnityEngine.Audio;

namespace Player
{
    public struct BodyIntent
    {
        public Vector2 Move;
        public bool Sprint;
        public bool Crouch;
        public bool Block;
        public Vector2 AimPoint;
        public Character AimTarget;
        /// <summary>
        /// AimGroundY is nullable, so null means no value is set and 0 is a real value.
        /// </summary>
        public float? AimGroundY;
        public Character FaceLock;
        public int Stance;
        public bool AttackPressed;
        public bool AttackHeld;
        public bool AttackReleased;
        public bool OffPressed;
        public bool OffHeld;
        public bool Secondary;
        public bool Feint;
        public bool Special;
        public bool Alt;
        public bool CombatMode;
    }

    public struct BodySpec
    {
        public BodyMode Mode;
        public NetId Id;
        public ulong Owner;
        public Vector2 At;
        public Vector2 Facing;
        public byte[] Appearance;
        public bool StartingKit;
        public string Name;
    }

    /// <summary>
    /// NpcSpec repeats BodySpec's fields but adds Prefab and Driver and drops StartingKit and Name.
    /// </summary>
    [Serializable]
    public struct NpcSpec
    {
        public string Prefab;
        public BodyMode Mode;
        public NetId Id;
        public ulong Owner;
        public Vector2 At;
        public Vector2 Facing;
        public byte[] Appearance;
        public ICharacterDriver Driver;
    }

    public struct ShieldScar
    {
        /// <summary>
        /// These two are constants shared by every scar, not stored per instance.
        /// </summary>
        public const float TearShare = 0.35f;
        public const float TearStrength = 0.8f;
        public Vector2 Pixel;
        public Vector2 Way;
        public WoundKind Kind;
        public float Strength;
        public float Wear;
        public bool Tear;
        public int Seed;
        public float At;
    }
}
