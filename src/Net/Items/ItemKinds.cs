namespace Net.Items
{
    /// <summary>How an interactable is used online: not at all, here on the client, by a request to the world process, or as a carried object or an anchored one.</summary>
    public enum NetUse : byte
    {
        None = 0,
        Here = 1,
        Request = 2,
        Object = 3,
        Anchored = 4,
    }

    /// <summary>What an item instance holds beside its item: nothing, written text, or a tag. One byte on the wire and in the save.</summary>
    public enum InstanceKind : byte
    {
        None = 0,
        Text = 1,
        Tag = 2,
    }

    /// <summary>Where the agreement on a client's loadout stands: nothing pending, a correction due, or a retry deferred.</summary>
    public enum AgreementStep : byte
    {
        None = 0,
        Correct = 1,
        RetryDeferred = 2,
    }
}
