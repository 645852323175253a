using System;

namespace Modes
{
    /// <summary>The pages of the connect screen: hosting a world, joining one, or both.</summary>
    [Flags]
    public enum ConnectPages
    {
        Host = 1,
        Join = 2,
        Both = Host | Join,
    }
}
