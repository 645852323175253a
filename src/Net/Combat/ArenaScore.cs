/*
 * Holds one player's arena statistics and their wire form; only Peer, Name, Kills, Deaths, Damage
 * and Ping are written, so the streak and NPC fields arrive as zero on receivers.
 */
using Net.Wire;

namespace Net.Combat
{
    public struct ArenaScore
    {
        public ulong Peer;
        public string Name;
        public int Kills, Deaths, Streak, BestStreak, NpcKills;
        public float Damage, Ping, NpcDamage;

        public void Write(BitWriter w)
        {
            w.U64(Peer);
            // A null name is sent as "Player".
            w.Str8(Name ?? "Player", 48);
            w.VarU((uint)Kills);
            w.VarU((uint)Deaths);
            w.F32(Damage);
            w.F32(Ping);
        }

        public static ArenaScore Read(ref BitReader r) => new ArenaScore
        {
            Peer = r.U64(),
            Name = r.Str8(48),
            Kills = (int)r.VarU(),
            Deaths = (int)r.VarU(),
            Damage = r.F32(),
            Ping = r.F32()
        };
    }
}
