namespace Net.Admin
{
    /// <summary>Whatever prints server notices: to everybody, or privately to one player.</summary>
    public interface INotices
    {
        bool ToAll(string from, string text);
        bool ToPeer(ulong peer, string from, string text, ulong fromPeer);
    }
}
