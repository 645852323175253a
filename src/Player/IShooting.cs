namespace Player
{
    /// <summary>
    /// Something a body looses arrows or thrown things from (a bow, a crossbow, a carried load).
    /// The wire asks everything about a loose through this (Net.Combat.Shots).
    /// </summary>
    public interface IShooting
    {
        /// <summary>What it looses.</summary>
        Arrow Ammunition { get; }
        /// <summary>The fastest it looses.</summary>
        float MostSpeed { get; }
        /// <summary>The most arrows it looses at once.</summary>
        int MostArrows { get; }
        /// <summary>The least seconds between two looses.</summary>
        float LeastGap { get; }
        /// <summary>How wide the fan is for this many arrows.</summary>
        float Spread(int count);
        /// <summary>The speed spread for this many arrows.</summary>
        float Variance(int count);
        /// <summary>True when it can loose now, or did within grace seconds.</summary>
        bool Ready(float grace);
        /// <summary>It loosed this many at this speed.</summary>
        void Loosed(int count, float speed);
    }
}
