namespace Net.Wire
{
    /// <summary>
    /// One delivered message.
    ///
    /// Data[Offset, Offset+Length) is the payload.
    /// </summary>
    public struct Packet
    {
        public ulong From;
        public Channel Channel;

        public byte[] Data;
        public int Offset, Length;

        /// <summary>
        /// Each call makes a fresh reader at Offset, so one reader's position never affects
        /// another.
        /// </summary>
        public BitReader Reader() => new(Data, Offset, Length);
    }
}
