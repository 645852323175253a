using System;

namespace UI.Pixel
{
    // One reading of the link's health, kept apart from the pip. A band holds while the round trip stays within
    // a margin past its edges, so a reading hovering on one edge keeps its last word. Silence is its own grade:
    // nothing heard for a while is not a bad number.
    public sealed class NetQuality
    {
        public enum Grade : byte { Unknown, Good, Fair, Poor, Silent }

        public const int GoodUnder = 120;   // milliseconds
        public const int FairUnder = 250;
        public const int Margin = 20;       // a band holds for this much past its edge
        /// <summary>
        /// Seconds.
        /// </summary>
        public const double SilentAfter = 2.0;

        public Grade Now { get; private set; } = Grade.Unknown;
        public int RttMs { get; private set; }
        public double Silence { get; private set; }

        /// <summary>
        /// -1 means nothing counted yet: the first Step takes any count as just heard, so silence
        /// starts at 0.
        /// </summary>
        private long _heard = -1;
        private double _heardAt;

        // One frame's reading from the round trip and what the link has taken in; returns the band now.
        public Grade Step(int rttMs, long messagesIn, double now)
        {
            if (_heard < 0 || messagesIn != _heard)
            {
                _heard = messagesIn;
                _heardAt = now;
            }
            // Max(0) keeps silence from going negative if now comes before the last heard time.
            Silence = Math.Max(0, now - _heardAt);
            RttMs = Math.Max(0, rttMs);

            // Silence is tested before the round trip, so an old good figure cannot hide it.
            if (Silence > SilentAfter)
                return Now = Grade.Silent;
            // No reading keeps the current band, except that Silent drops back to Unknown.
            if (RttMs <= 0)
                return Now = Now == Grade.Silent ? Grade.Unknown : Now;
            // Bands hold past their edges: Good holds below 140, Fair from 100 to 269, Poor from
            // 230 up. At Good, 130 stays Good; from Unknown, 130 gives Fair.
            bool held = Now switch
            {
                Grade.Good => RttMs < GoodUnder + Margin,
                Grade.Fair => RttMs >= GoodUnder - Margin && RttMs < FairUnder + Margin,
                Grade.Poor => RttMs >= FairUnder - Margin,
                _ => false
            };
            if (held) return Now;
            return Now = RttMs < GoodUnder ? Grade.Good : RttMs < FairUnder ? Grade.Fair : Grade.Poor;
        }

        // The words for each grade.
        public static string Words(Grade g) => g switch
        {
            Grade.Good => "Good connection",
            Grade.Fair => "Some delay",
            Grade.Poor => "Heavy delay",
            Grade.Silent => "The server is not answering",
            _ => "Connecting"
        };
    }
}
