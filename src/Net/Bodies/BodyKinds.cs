using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// Codes of the body messages, the same number in the request space (a client asks) and the
    /// event space (the world tells it on): 35 and 36.
    /// </summary>
    public static class MessageKind
    {
        public const byte PlayNote = 35;
        public const byte Mend = 36;
    }

    /// <summary>Where a held thing is shown on a body.</summary>
    public enum HeldPlace : byte
    {
        Main = 0,
        Off = 1,
        Shield = 2,
    }

    /// <summary>What the server made of one owner state: whether it was taken, and the move's verdict.</summary>
    public struct FollowVerdict
    {
        public bool Taken;
        public MoveVerdict Move;
    }

    /// <summary>The owner's own timing sent with his state: his tick now, the correction he has taken, and his one-way delay.</summary>
    public struct OwnerTiming
    {
        /// <summary>The owner sent his timing at all.</summary>
        public bool Known;
        public double NowTick;
        public ushort CorrectionTaken;
        public float OneWaySeconds;
    }

    /// <summary>An owner's guard as the server placed it on its timeline.</summary>
    public struct GuardStamp
    {
        public GuardSample Guard;
        public double Tick;
        public double ChangedTick;
        public double RenderTick;
    }

    /// <summary>One physics step of a puppet: the velocity to move at, or a place to put it at once.</summary>
    public struct SteerStep
    {
        public Vector2 Velocity;
        public bool Place;
        public Vector2 PlaceAt;
    }
}
