namespace Net.Admin
{
    // The names of the timing steps ServerBoot puts into the engine's player loop, so it can find
    // and replace its own steps.

    /// <summary>The first step of a frame.</summary>
    public struct FrameBegin { }

    /// <summary>The last step of a frame.</summary>
    public struct FrameEnd { }

    /// <summary>Before the 2D physics step.</summary>
    public struct PhysicsBegin { }

    /// <summary>After the 2D physics step.</summary>
    public struct PhysicsEnd { }

    /// <summary>Before a scripts' update stage.</summary>
    public struct ScriptsBegin { }

    /// <summary>After a scripts' update stage.</summary>
    public struct ScriptsEnd { }
}
