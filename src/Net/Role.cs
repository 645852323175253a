namespace Net
{
    /// <summary>What this process is in a session: no session, a dedicated server, a listen host, or a client.</summary>
    public enum Role : byte
    {
        Offline = 0,
        Server = 1,
        Host = 2,
        Client = 3,
    }
}
