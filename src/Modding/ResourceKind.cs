namespace Modding
{
    /// <summary>What a resource is. The order indexes ResourceIndex's lists and its usual extensions.</summary>
    public enum ResourceKind
    {
        None,
        Picture,
        Sound,
        Text,
    }
}
