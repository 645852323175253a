namespace Modding.Bench.Changes
{
    /// <summary>One address the address book lists: the address, its kind (the word before the first slash, or "rp"), its title and the group it is listed under.</summary>
    public sealed class Named
    {
        public readonly string Address;
        public readonly string Kind;
        public readonly string Title;
        public readonly string Group;

        public Named(string address, string kind, string title, string group)
        {
            Address = address;
            Kind = kind;
            Title = title;
            Group = group;
        }

        public override string ToString() => Address;
    }
}
