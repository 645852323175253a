namespace RP.Sharpening
{
    /// <summary>Where a blade is whetted: on the bench grindstone, or with a stone in hand.</summary>
    public enum WhetMode : byte
    {
        Bench,
        Whetstone,
    }

    /// <summary>How the blade was held to the stone on a stroke.</summary>
    public enum StrokeAngle : byte
    {
        True,
        Close,
        Steep,
        Flat,
    }

    /// <summary>How close to the beat a stroke fell, best first.</summary>
    public enum StrokeTiming : byte
    {
        Clean,
        Good,
        Rough,
        Skid,
    }

    /// <summary>The grit being worked: coarse, then fine, then done.</summary>
    public enum WhetStage : byte
    {
        Coarse,
        Fine,
        Done,
    }

    /// <summary>The beat of a whetting: the lead-in, the strokes, turning the blade, flipping the stone.</summary>
    public enum WhetPhase : byte
    {
        Lead,
        Strokes,
        Turning,
        AwaitFlip,
        Flipping,
        Done,
    }

    /// <summary>A mistake the autopilot makes on purpose.</summary>
    public enum WhetFlub : byte
    {
        None,
        Early,
        Late,
        Skid,
        Steep,
        Flat,
    }

    /// <summary>What happened at the stone.</summary>
    public enum WhetEventKind : byte
    {
        Count,
        Beat,
        Stroke,
        Missed,
        SegmentDone,
        BurnCleared,
        Turned,
        StageDone,
        Flipped,
        Done,
    }

    /// <summary>Something that happened at the stone: on which segment, with a value; a stroke
    /// carries how it was judged.</summary>
    public struct WhetEvent
    {
        public WhetEventKind Kind;
        public int Segment;
        public int A;
        public StrokeTiming Timing;
        public StrokeAngle Angle;
        /// <summary>How far off the beat the stroke fell, in seconds; early is negative.</summary>
        public float Off;
        /// <summary>The keenness the stroke gave.</summary>
        public float Gain;
    }

    /// <summary>What the hands do this step: the blade's tilt, and a stroke, a flip or leaving.</summary>
    public struct WhetHands
    {
        public float Aim;
        public bool Stroke;
        public bool Flip;
        public bool Leave;
    }

    /// <summary>A scratch left on a segment by a bad stroke.</summary>
    public struct WhetScratch
    {
        public int Segment;
        public float Along;
        public float Up;
        public float Length;
        public bool Deep;
        public double At;
    }

    /// <summary>What an edge struck, for how much it dulls.</summary>
    public enum EdgeHit : byte
    {
        Flesh,
        Blocked,
        WoodSword,
        WoodAxe,
        Mail,
        Plate,
        Stone,
    }
}
