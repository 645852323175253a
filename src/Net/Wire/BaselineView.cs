namespace Net.Wire
{
    /// <summary>One slot as the policy sees it: enough to rank, never the state itself.</summary>
    public struct BaselineView
    {
        public int Slot;

        /// <summary>The identity the peer stored (0 none) - a reused slot is
        /// only believed to be the predicted object when this matches.</summary>
        public uint Id;

        /// <summary>Bumps with every identity change, so an ack for the previous
        /// tenant of a slot cannot move a new tenant's ledger.</summary>
        public int Epoch;
        public float Accum;

        public bool HasAcked;
        public ushort AckedSeq;
        /// <summary>
        /// SentSinceAck compares these long full sequences, not the 16-bit AckedSeq.
        /// </summary>
        public long AckedFull;
        public EntityState Acked;

        public bool HasSent;
        public long LastSentFull;

        /// <summary>The full sequence of the last sent packet that changed the state.</summary>
        public long LastChangeFull;
        public EntityState LastSent;
        public float Distance;
        public float Weight;
        public bool Forced;

        /// <summary>A change was sent that the peer has not acked yet.</summary>
        public bool SentSinceAck => HasSent && (!HasAcked || LastChangeFull > AckedFull);
    }
}
