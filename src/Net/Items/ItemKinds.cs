namespace Net.Items
{
    /// <summary>How an interactable is used online: not at all, here on the client, or by a request to the world process; a carried object and an anchored one both go by request (the world process answers only Request).</summary>
    public enum NetUse : byte
    {
        None = 0,
        Here = 1,
        Request = 2,
        Object = Request,
        Anchored = Request,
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
