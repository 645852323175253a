namespace RP.Forging
{
    /// <summary>One command, stamped with its tick.</summary>
    public struct ForgeCommand
    {
        /// <summary>
        /// The factories leave this at 0, so the caller stamps the tick.
        /// </summary>
        public int Tick;
        public ForgeCommandKind Kind;
        /// <summary>Fire: 1 = into, 0 = out.  Bellows: 1 = open, 0 = closed.  Strike: the column.
        /// Quench: 1 = oil, 0 = water.</summary>
        public int A;
        /// <summary>Strike: the charge in ms.</summary>
        public int B;

        /// <summary>
        /// Finish, Quench, Plunge and Abort leave B at 0; Finish, Plunge and Abort leave A at 0
        /// too.
        /// </summary>
        public static ForgeCommand Finish() => new ForgeCommand { Kind = ForgeCommandKind.Finish };
        public static ForgeCommand Quench(bool oil) => new ForgeCommand { Kind = ForgeCommandKind.Quench, A = oil ? 1 : 0 };
        public static ForgeCommand Plunge() => new ForgeCommand { Kind = ForgeCommandKind.Plunge };
        public static ForgeCommand Abort() => new ForgeCommand { Kind = ForgeCommandKind.Abort };

        /// <summary>A blow is its column and its charge.</summary>
        public static ForgeCommand Strike(int column, int chargeMs)
            => new ForgeCommand { Kind = ForgeCommandKind.Strike, A = column, B = chargeMs };

        public static ForgeCommand Fire(bool into) => new ForgeCommand { Kind = ForgeCommandKind.Fire, A = into ? 1 : 0 };

        /// <summary>Opens or closes the bellows.</summary>
        public static ForgeCommand Bellows(bool on) => new ForgeCommand { Kind = ForgeCommandKind.Bellows, A = on ? 1 : 0 };

        public override string ToString() => $"@{Tick} {Kind} {A} {B}";
    }

    public sealed class ForgeResult
    {
        public bool Cracked, Aborted, Soft, Coarse;
        public int QRaw, Q, QCap;
        public double Shape, HeatCare, Hardening;
        public int Flaws, Blows, Wild, Charcoal, ScaleLost;
        public Temper Temper;
        public double KeenCap;
        public bool Brittle;
        public double Seconds;
    }

    /// <summary>
    /// Something that happened during a forging, with its column and two values.
    /// </summary>
    public struct ForgeEvent
    {
        public ForgeEventKind Kind;
        public int Column;
        public int A;
        public int B;

        /// <summary>
        /// Prints, for example, "Strike col3 A0 B0" for Kind Strike with Column 3 and both values
        /// 0.
        /// </summary>
        public override string ToString() => $"{Kind} col{Column} A{A} B{B}";
    }
}
