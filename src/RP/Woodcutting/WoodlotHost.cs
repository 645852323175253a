using System.Collections.Generic;

namespace RP.Woodcutting
{
    /// <summary>One who swings at a tree, as the woodlot sees him: where he stands, the tool in
    /// his hand and his woodcutting, 0 to 100.</summary>
    public struct Chopper
    {
        public float X;
        public float Y;
        public string Tool;
        public int Woodcutting;
    }

    /// <summary>The world a <see cref="Woodlot"/> runs in: its trees and choppers, and where the
    /// wood, the hurts, the skill and the news of each fall go.</summary>
    public interface IWoodlotHost
    {
        bool Tree(TreeKey key, out TreeInfo tree);
        bool Actor(ulong actor, out Chopper me);
        void Give(ulong actor, TreeKey key, IReadOnlyList<KeyValuePair<string, int>> wood);
        void Drop(ulong actor, string item, int count, float x, float y);
        void Hurt(TreeKey key, FellZone zone, int damage, sbyte dir);
        void Shout(ulong actor, TreeKey key);
        void Xp(ulong actor, string action, int xp);
        void Wear(ulong actor, string tool, int hundredths);
        void Publish(TreeKey key, TreeView view);
        void Cue(in FellEvent e);
        void Refused(ulong actor, TreeKey key, FellDeny why);
    }
}
