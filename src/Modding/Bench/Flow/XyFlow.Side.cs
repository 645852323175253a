namespace Modding.Bench.Flow {
  public static partial class XyFlow {

    /// <summary>The side of a node a pin hangs off of.</summary>
    public enum Side { Left, Right, Top, Bottom }
  }
}
