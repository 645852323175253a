using System.Collections.Generic;

namespace RP.Smelting
{
    /// <summary>
    /// A bloomery smelt worked at the bellows. The furnace cools by itself and each stroke of the
    /// bellows blows it hotter; a stroke before the bellows have filled again gives only the share
    /// that has filled, so a steady beat is what holds the heat. Each bloom grows for a fixed time
    /// and comes to what the share of that time in the band says. Plain logic, in ticks.
    /// </summary>
    public sealed class BellowsSim
    {
        public const int TickRate = 30;
        /// <summary>A charge of 9 ore and 9 charcoal: three blooms of three each.</summary>
        public const int Blooms = 3;
        public const int BloomSeconds = 20;
        /// <summary>Seconds the bellows take to fill again.</summary>
        public const double RefillSeconds = 0.6;
        /// <summary>Degrees a full stroke adds.</summary>
        public const double PerStroke = 55;
        /// <summary>Share of the heat above the embers lost each second.</summary>
        public const double Cooling = 0.12;
        public const double Embers = 600, Start = 1000, Middle = 1225;
        /// <summary>Hotter than this the iron takes up carbon and runs out as cast iron.</summary>
        public const double CastAbove = 1330;

        public readonly int Skill;
        /// <summary>The band the heat is held in: 60 either side of the middle at skill 20, 100 at skill 100.</summary>
        public readonly double Lo, Hi;
        public readonly List<Stroke> Strokes = new List<Stroke>();
        public readonly List<BloomOutcome> Results = new List<BloomOutcome>();
        public readonly List<BellowsEvent> Events = new List<BellowsEvent>();

        public int Ticks { get; private set; }
        public double Heat { get; private set; } = Start;
        /// <summary>0 below the band, 1 in it, 2 over it, 3 hot enough to cast.</summary>
        public int Zone { get; private set; }
        public bool Over => Results.Count >= Blooms;
        /// <summary>How far the bloom on the hearth has grown, 0..1.</summary>
        public float Grown => (float)_bloomTicks / (BloomSeconds * TickRate);
        /// <summary>The smelt's score, 0..1: the blooms' shares of time in the band, a cast one
        /// counting half, over all the blooms of the charge.</summary>
        public double Total => _score / Blooms;
        public int PoorBlooms { get; private set; }

        /// <summary>One stroke of the bellows: its tick and the air it gave, 0..1.</summary>
        public struct Stroke
        {
            public int Tick;
            public double Air;
        }

        private int _bloomTicks, _inBand, _cast;
        private int _lastStroke = -1000;
        private double _score;

        public BellowsSim(int skill)
        {
            Skill = System.Math.Max(0, System.Math.Min(100, skill));
            double half = 50 + Skill * 0.5;
            Lo = Middle - half;
            Hi = Middle + half;
            Zone = ZoneOf(Heat);
        }

        /// <summary>One stroke of the bellows; the air it gave, 0..1, or 0 once the smelt is over.</summary>
        public double Pump()
        {
            if (Over) return 0;
            double air = System.Math.Min(1.0, (Ticks - _lastStroke) / (RefillSeconds * TickRate));
            _lastStroke = Ticks;
            Strokes.Add(new Stroke { Tick = Ticks, Air = air });
            Heat += PerStroke * air;
            Events.Add(new BellowsEvent { Kind = BellowsEventKind.Stroke, A = (int)System.Math.Round(air * 100) });
            return air;
        }

        public void Tick()
        {
            if (Over) return;
            Ticks++;
            Heat -= (Heat - Embers) * Cooling / TickRate;
            int zone = ZoneOf(Heat);
            if (zone != Zone)
            {
                Zone = zone;
                Events.Add(new BellowsEvent { Kind = BellowsEventKind.Zone, A = zone });
            }
            if (zone == 1) _inBand++;
            else if (zone == 3) _cast++;
            if (++_bloomTicks >= BloomSeconds * TickRate) Bloomed();
        }

        private int ZoneOf(double heat) => heat >= CastAbove ? 3 : heat > Hi ? 2 : heat >= Lo ? 1 : 0;

        // The bloom on the hearth is drawn out: good past 60% of its time in the band, poor past
        // 30%, slag below; a quarter of its time hot enough to cast makes it cast iron.
        private void Bloomed()
        {
            double share = _inBand / (double)_bloomTicks;
            bool cast = _cast >= _bloomTicks / 4;
            BloomOutcome o = cast ? BloomOutcome.Cast : share >= 0.6 ? BloomOutcome.Good
                           : share >= 0.3 ? BloomOutcome.Poor : BloomOutcome.Slag;
            if (o == BloomOutcome.Poor) PoorBlooms++;
            _score += cast ? share / 2 : share;
            Results.Add(o);
            _bloomTicks = _inBand = _cast = 0;
            Events.Add(new BellowsEvent { Kind = BellowsEventKind.Bloom, A = (int)o });
            if (Over) Events.Add(new BellowsEvent { Kind = BellowsEventKind.Done });
        }

        /// <summary>The items the finished blooms come to, by bare item id.</summary>
        public List<KeyValuePair<string, int>> Outputs()
        {
            var outs = new List<KeyValuePair<string, int>>();
            foreach (BloomOutcome o in Results)
            {
                string id = o == BloomOutcome.Good ? "IronBloom" : o == BloomOutcome.Poor ? "ScrapIron"
                          : o == BloomOutcome.Cast ? "CastIron" : "Slag";
                int at = outs.FindIndex(kv => kv.Key == id);
                if (at < 0) outs.Add(new KeyValuePair<string, int>(id, 1));
                else outs[at] = new KeyValuePair<string, int>(id, outs[at].Value + 1);
            }
            return outs;
        }
    }

    public enum BellowsEventKind : byte
    {
        Stroke,
        Zone,
        Bloom,
        Done,
    }

    /// <summary>Stroke: A is the air in percent. Zone: A is the new zone. Bloom: A is the outcome.</summary>
    public struct BellowsEvent
    {
        public BellowsEventKind Kind;
        public int A;
    }
}
