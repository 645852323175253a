using Player;

namespace Law
{
    /// <summary>What someone can be charged with; how much each counts for is in <see cref="Offences"/>.
    /// Sent and saved as a number.</summary>
    public enum Offence : byte
    {
        None,
        Trespass,
        Restricted,
        Curfew,
        SteelDrawn,
        RecklessShot,
        Brawl,
        Lockpicking,
        Theft,
        Pickpocket,
        Assault,
        Murder,
        Resisting,
    }

    /// <summary>The ladder of one encounter with the law, lowest first (see <see cref="Confrontation"/>).</summary>
    public enum Rung : byte
    {
        None,
        Notice,
        Warn,
        Order,
        Threaten,
        Arrest,
        Attack,
        /// <summary>Every rung below this one still asks the suspect to comply.</summary>
        Comply = Attack,
    }

    /// <summary>How a reckoning with the law ended.</summary>
    public enum Sentence : byte
    {
        Released,
        Fined,
        Escorted,
        Jailed,
        Refused,
    }

    /// <summary>What a village remembers someone for, least first; saved as a number.</summary>
    public enum Deed : byte
    {
        None,
        PickedLock,
        Stole,
        Hurt,
        Killed,
        KilledGuard,
    }

    /// <summary>How one tick of an encounter turned.</summary>
    public enum CaseTurn : byte
    {
        None,
        Stepped,
        CallForHelp,
        GaveUp,
        Fight,
        Escaped,
        Taken,
        Resolved,
    }

    /// <summary>What the law makes of one blow (see <see cref="Blows"/>).</summary>
    public enum BlowVerdict : byte
    {
        /// <summary>Not judged here: the old rules decide.</summary>
        Legacy,
        Accident,
        Warning,
        Assault,
        SelfDefence,
        Brawl,
        Duel,
    }

    /// <summary>What the suspect is doing now, as an encounter reads it.</summary>
    public struct Conduct
    {
        public bool Struck;
        public bool Yielded;
        public bool Lost;
        public bool InReach;
        public bool Fleeing;
        public bool Submitting;
        public bool Complying;
    }

    /// <summary>Decides what a reckoning comes to and takes what is paid.</summary>
    public interface ISentencing
    {
        Sentence Pass(Character offender, NpcBrain officer, Offence charge, int owed, out int paid);
    }
}

namespace Law
{
    /// <summary>What the caller measured of one blow, for <see cref="Blows.Judge"/>.</summary>
    public struct BlowFacts
    {
        /// <summary>The striker is under the law here and the victim under its protection.</summary>
        public bool Judged;
        public bool AtWar;
        /// <summary>The victim is the law, enforcing it on the striker.</summary>
        public bool VictimEnforcing;
        public bool VictimStarted;
        public bool AlreadyFighting;
        /// <summary>Both were at the same foe.</summary>
        public bool SharedEnemy;
        /// <summary>The damage as a share of the victim's whole health.</summary>
        public float DamageShare;
        public bool Aimed;
        public bool Landed;
        /// <summary>The accidents the striker already has standing.</summary>
        public int Accidents;
    }
}
