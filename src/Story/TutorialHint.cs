namespace Story
{
    /// <summary>The tutorial's hints, in the order the game first teaches them; saved by name.</summary>
    public enum TutorialHint
    {
        None = 0,
        Journal,
        Walk,
        Look,
        Run,
        Talk,
        Answer,
        Use,
        Cycle,
        Bag,
        UseItem,
        Map,
        Crouch,
        Hide,
        Listen,
        Lure,
        Throw,
        Sleep,
        Fog
    }

    /// <summary>Whether a hint shows on its own when its time comes, or only once a story event asks for it.</summary>
    public enum TutorialTrigger
    {
        Automatic = 0,
        StoryEvent = 1
    }
}
