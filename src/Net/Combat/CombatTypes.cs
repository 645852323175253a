using Player;

namespace Net.Combat
{
    /// <summary>Which hand a blow came from; two bits on the wire.</summary>
    public enum BlowHand : byte
    {
        Main = 0,
        Off = 1,
        Shield = 2,
    }

    /// <summary>What struck in a contact; three bits on the wire, 0 to 4. Blade is the plain case.</summary>
    public enum ContactKind : byte
    {
        Blade = 0,
        Bash = 1,
        Hook = 2,
        Butt = 3,
        ShieldBash = 4,
    }

    /// <summary>What a contact the server allowed met: one byte, shared with <see cref="ContactRefusal"/> by the verdict.</summary>
    public enum ContactMet : byte
    {
        Open = 0,
        Guarded = 1,
        Parried = 2,
        Evaded = 3,
        Shield = 4,
    }

    /// <summary>Why the server refused a contact; None allows it.</summary>
    public enum ContactRefusal : byte
    {
        None = 0,
        NoSuchBlow = 1,
        TooMany = 2,
        OutOfReach = 3,
        TooOld = 4,
        Repeat = 5,
        Gone = 6,
        NotAllowed = 7,
        Parried = 8,
        Stuffed = 9,
    }

    /// <summary>What kind of blow a claim is; one byte on the wire. Bash carries its push and guard cost.</summary>
    public enum BlowKind : byte
    {
        Blade = 0,
        Bash = 1,
        Arrow = 2,
        Thrown = 3,
    }

    /// <summary>How a swing ended.</summary>
    public enum BlowEnd : byte
    {
        None = 0,
        /// <summary>Still going.</summary>
        Open = 1,
        Finished = 2,
        Landed = 3,
        Interrupted = 4,
        Parried = 5,
        Staggered = 6,
        Bound = 7,
        Stuck = 8,
    }

    /// <summary>Where a hit is settled: here, by a claim or a report to the world process, or not at all.</summary>
    public enum Route : byte
    {
        Here = 0,
        Claim = 1,
        Report = 2,
        Ignore = 3,
    }

    /// <summary>Why a blow was taken back by its owner; one bit on the wire.</summary>
    public enum VoidWhy : byte
    {
        StopHit = 0,
        BrokenOff = 1,
    }

    /// <summary>What happened to a blade stuck in someone, or to a haft held in a bind; one byte on the wire.</summary>
    public enum StuckNews : byte
    {
        Lodge = 0,
        Bite = 1,
        Tug = 2,
        Out = 3,
        Tear = 4,
        Break = 5,
        Wear = 6,
        Snap = 7,
        HaftBite = 8,
        HaftTug = 9,
        HaftOut = 10,
    }

    /// <summary>How a guard met a blow, as it stood when the blow arrived.</summary>
    public struct Defence
    {
        public bool perfectDodge;
        public bool evaded;
        public bool guarded;
        public bool met;
        public bool parried;
    }

    /// <summary>Who settles a hit, and how old a claim and how deep a rewind may be.</summary>
    public interface ICombatPolicy
    {
        /// <summary>Seconds.</summary>
        float MaxClaimAge { get; }
        /// <summary>Seconds.</summary>
        float RewindCap { get; }
        Route Melee(Character attacker, Character victim);
        Route Missile(Character attacker, Character victim);
    }
}
