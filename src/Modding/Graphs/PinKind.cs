namespace Modding.Graphs
{
    /// <summary>What a pin carries. Exec is the run wire; the rest are the kinds of value a wire holds.</summary>
    public enum PinKind
    {
        Exec,
        Bool,
        Int,
        Float,
        Text,
        Vector,
        Colour,
        Object,
        List,
        Map,
        Enum,
        Any,
    }

    /// <summary>What a Value holds now. Nothing is the default: an unwired pin.</summary>
    public enum Held : byte
    {
        Nothing,
        Bool,
        Int,
        Float,
        Text,
        Vector,
        Colour,
        Object,
        List,
        Map,
    }
}
