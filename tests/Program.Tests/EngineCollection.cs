using Xunit;

namespace Program.Tests
{
    /// <summary>The engine's state is static: tests that boot it run one at a time.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection
    {
    }
}
