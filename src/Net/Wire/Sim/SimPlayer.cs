using UnityEngine;

namespace Net.Wire.Sim
{
    /// <summary>
    /// What the simulator knows about one player: connection, owner clock, validator and
    /// bag state, rate counters.
    /// </summary>
    public sealed class SimPlayer
    {
        public ulong Peer;
        public string Account;
        public uint BodyId;
        public bool Spawned;
        /// <summary>
        /// -1 is outside every slot index, so it marks a player with no slot yet.
        /// </summary>
        public int Slot = -1;

        public readonly MoveValidator Validator = new MoveValidator();
        public readonly RequestWindow Window = new RequestWindow();
        public BagModel Bag;
        public SimOwnerClock Clock;

        // Owner sequence tracking.
        public bool HasOwnerSeq;
        public bool ValidatorClocked;
        public ushort LastOwnerSeq;

        // The controlled truth.
        public EntityState Follow;
        public double SampleTick;
        public uint EventOrder;

        /// <summary>
        /// Running tallies, only ever counted up in the shown code.
        /// </summary>
        public int Corrections, Reports, StaleStates, Clamps;
        public double ReadyAt;
        public long OwnerStates, Snapshots;
        public long BudgetLimited;

        /// <summary>
        /// Position is rebuilt from Follow on every read and is never stored. Updating Follow is
        /// enough to move it.
        /// </summary>
        public Vector2 Position =>
            new Vector2(Quant.Pos(Follow.X), Quant.Pos(Follow.Y));
    }

    public sealed class SimChest
    {
        public WorldKey Key;
        public Vector2 Pos;
        public ContainerModel Model;
    }
}
