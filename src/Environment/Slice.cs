using System.Diagnostics;

namespace Environment
{
    // How long, in milliseconds, one of these coroutines may work before it hands
    // the frame back.
    internal static class Slice
    {
        /// <summary>
        /// Checked only between units of work, so a pass can run past this by one unit.
        /// </summary>
        public const double Most = 0.8;

        static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Called when a pass starts and after every yield out of it.
        public static void Start() => Clock.Restart();

        public static bool Over => Clock.Elapsed.TotalMilliseconds > Most;
    }
}
