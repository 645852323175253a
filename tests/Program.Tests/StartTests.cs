using System.Reflection;
using Interaction;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    /// <summary>The start, as the host runs it: the game's boot statics, the first scene, frames, the quit.</summary>
    [Collection("Engine")]
    public class StartTests
    {
        [Fact]
        public void TheStartRunsTheBootStaticsLoadsTheFirstSceneAndEndsWithTheQuitCode()
        {
            Bounties.Post("guards", "captain", "outlaw", "Outlaw", 100, 0);
            EngineHost.FixedFrameTime = 0.02f;

            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);

            Assert.Empty(Bounties.All);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(EngineHost.Frame());
            Application.Quit(3);
            Assert.False(EngineHost.Frame());
            Assert.Equal(3, EngineHost.ExitCode);
        }
    }
}
