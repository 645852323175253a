namespace Story
{
    /// <summary>Where a quest stands in the log; saved by name.</summary>
    public enum QuestStatus
    {
        NotStarted = 0,
        NotTaken = NotStarted,
        Active = 1,
        Completed = 2,
        Failed = 3,
        Hidden = 4
    }

    /// <summary>What just happened to a quest, as QuestLog.Changed tells it.</summary>
    public enum QuestChange
    {
        Started,
        StageChanged,
        Progressed,
        ObjectiveCompleted,
        Completed,
        Failed,
        Cancelled,
        Reset
    }

    /// <summary>How a value is held against a number.</summary>
    public enum Compare
    {
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual
    }

    /// <summary>The music's mood a story event asks for, or Keep to leave it; the rest are Audio.MusicMood one up.</summary>
    public enum MusicMoodChoice
    {
        Keep = 0,
        Calm = 1,
        Explore = 2,
        Tense = 3,
        Combat = 4
    }
}
