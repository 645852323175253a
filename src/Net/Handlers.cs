using Net.Wire;

namespace Net
{
    /// <summary>Answers one request on the world process; what it writes to reply goes back with the answer.</summary>
    public delegate Deny RequestHandler(PlayerSlot who, ref BitReader args, BitWriter reply);

    /// <summary>The answer to one request sent, with the reply's payload.</summary>
    public delegate void ReplyHandler(Deny result, ref BitReader payload);

    /// <summary>One event heard, at the server tick it was written for.</summary>
    public delegate void NetEventHandler(uint tick, ref BitReader r);

    /// <summary>One message of a kind, from a peer (0, the server, on a client).</summary>
    public delegate void MsgHandler(ulong from, ref BitReader r);

    /// <summary>One record of a kind in a batch from the server.</summary>
    public delegate void RecordHandler(uint tick, ref BitReader r);

    /// <summary>Answers a peek at a target it knows; true when it answered.</summary>
    public delegate bool PeekHandler(PlayerSlot who, in TargetRef target);
}
