namespace Modding.Bench.Changes
{
    /// <summary>What editor a field of the inspector gets.</summary>
    public enum FieldKind
    {
        Other,
        Bool,
        Whole,
        Number,
        Text,
        Choice,
        Colour,
        Vector,
        Picture,
        Sound,
        Link,
        List,
        Group,
        Class,
    }
}
