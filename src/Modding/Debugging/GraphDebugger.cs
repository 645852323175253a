namespace Modding.Debugging
{
    /// <summary>
    /// The graph debugger's switches, set from the bench's settings.
    /// </summary>
    public static class GraphDebugger
    {
        /// <summary>Shows the last value along a wire under the pointer; on unless the settings say otherwise.</summary>
        public static bool WireValues = true;
    }
}
