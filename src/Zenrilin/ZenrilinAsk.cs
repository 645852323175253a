namespace Zenrilin
{
    /// <summary> What a game master's request is charged as against his budget. </summary>
    public enum ZenrilinAsk : byte
    {
        Look,
        Leave,
        Spawn,
        Delete,
        Move,
        Order,
        Possess,
        Release,
        Pilot,
        Hour,
        Weather,
    }

    /// <summary> What a trigger does when somebody of its faction comes into it, in the order of ZenrilinTriggers.DoNames. </summary>
    public enum ZenrilinDo : byte
    {
        Group,
        Announce,
        Hour,
        Weather,
        Order,
    }

    /// <summary>
    /// What one body is to do under an order, worked out by ZenrilinOrders.Plan: where it walks and how
    /// fast, where it is grounded and how far it may stray, whom it goes for or follows, whether the day's
    /// own schedule stops, or whether it is handed back to its own life.
    /// </summary>
    public struct ZenrilinPlan
    {
        public bool Walk;
        public UnityEngine.Vector2 To;
        public float Speed;
        public bool Ground;
        public UnityEngine.Vector2 Home;
        public float Leash;
        public float Wander;
        public bool StopsDay;
        public uint Target;
        public bool Attack;
        public bool Follow;
        public bool Restore;
        public UnityEngine.Vector2 Facing;
    }

    /// <summary> A game master's request to set something down: which palette entry, how many, where, facing which way, and how fitted. </summary>
    public struct ZenrilinSpawnAsk
    {
        public string Entry;
        public byte Count;
        public UnityEngine.Vector2 At;
        public float Facing;
        public byte Tier;
        public string Kit;
        public string Side;
        public string Faction;
        public string Arms;
        public ZenrilinOrder Order;
        public UnityEngine.Vector2 OrderAt;
    }

    /// <summary> One body on the game master's map, as the server rolls them to him. </summary>
    public struct ZenrilinMark
    {
        /// <summary> What a mark stands for. </summary>
        public enum What : byte
        {
            Npc,
            Player,
            OwnBody,
            Beast,
            Piece,
        }

        public uint Id;
        public What Is;
        public byte Side;
        public bool Dead;
        public bool Made;
        public UnityEngine.Vector2 At;
        public string Name;
    }

    /// <summary> A trigger's area as the game master's map shows it. </summary>
    public struct ZenrilinArea
    {
        public uint Id;
        public UnityEngine.Vector2 At;
        public bool Box;
        public UnityEngine.Vector2 Size;
        public ZenrilinDo Do;
        public bool Done;
        public string Label;
    }
}
