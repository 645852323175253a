namespace Net.Items
{
    /// <summary>What the host does with a client's notice of its loadout: take it, wait for it to settle, or correct the client.</summary>
    public enum NoticeOutcome : byte
    {
        Accept = 0,
        Defer = 1,
        Correct = 2,
    }
}
