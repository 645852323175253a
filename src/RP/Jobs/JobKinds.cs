namespace RP.Jobs
{
    /// <summary>The errands a villager can give; saved and sent as a number, read from errands.json by name.</summary>
    public enum JobKind : byte
    {
        None,
        Letter,
        Parcel,
        Collect,
        Patrol,
        Fetch,
        Wood,
        Watch,
    }

    /// <summary>Where an errand stands; saved and sent as a number.</summary>
    public enum JobState : byte
    {
        Open,
        Taken,
        Done,
        Failed,
        Expired,
    }

    /// <summary>The coin an errand is paid from: the giver's house.</summary>
    public interface IJobPurse
    {
        int Coin { get; }

        /// <summary>Takes d out, or nothing when it is negative or more than there is.</summary>
        bool Take(int d);

        void Give(int d);
    }

    /// <summary>The bag an errand's goods are counted in, handed over and taken from. A seal of 0
    /// is the plain item; any other names one errand's copy.</summary>
    public interface IJobBag
    {
        int Count(string item, uint seal);

        bool Take(string item, uint seal, int n);

        bool Give(string item, uint seal, int n);
    }
}
