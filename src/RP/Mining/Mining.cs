/*
 * Holds the shared pieces of an underground mining shift: the packed byte for each cell, the kit a
 * miner takes down, the commands and events passed while below, and what a miner carries and
 * brings out. A cell byte keeps its kind in the low four bits and flags in the high four, and the
 * Cell helpers read it. MineCommand values are built through its static factories. A shift ends in
 * a MineExit, whose load Urbura.Take can tax against a running tally the caller keeps between
 * calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RP.Mining
{
    public static class Cell
    {
        /// <summary>
        /// The low nibble is the CellKind and the upper four bits are separate flags, so kind 3
        /// with Prop and Rich is 0x93.
        /// </summary>
        public const byte KindMask = 0x0F;
        public const byte Prop = 1 << 4;
        public const byte Ladder = 1 << 5;
        public const byte Stressed = 1 << 6;
        public const byte Rich = 1 << 7;

        // the receiving mirror only: what this box knows of a cell it has never stood in
        public const byte Unknown = 0xFF;

        /// <summary>
        /// Kind strips the flag bits, so Unknown reads as kind 15, and Blocks reports Unknown as
        /// solid.
        /// </summary>
        public static CellKind Kind(byte c) { return (CellKind)(c & KindMask); }
        /// <summary>
        /// Open and Blocks look only at the kind, so flags such as Prop or Ladder never change
        /// whether a cell is open.
        /// </summary>
        public static bool Open(byte c) { return (c & KindMask) == 0; }
        public static bool Blocks(byte c) { return (c & KindMask) != 0; }
        /// <summary>
        /// This depends on CellKind declaring every ore between IronOre and ClayPocket. Reordering the
        /// enum changes what counts as ore.
        /// </summary>
        public static bool IsOre(CellKind k) { return k >= CellKind.IronOre && k <= CellKind.ClayPocket; }

        public static bool Diggable(CellKind k)
        {
            // Any kind except Air, Sky and Bedrock can be dug.
            return k != CellKind.Air && k != CellKind.Sky && k != CellKind.Bedrock;
        }

        public static bool Soft(CellKind k)
        {
            return k == CellKind.Soil || k == CellKind.Clay || k == CellKind.Rubble || k == CellKind.ClayPocket;
        }
    }

    /// <summary>
    /// What a miner goes down with: by default full health and stamina at 100, a pickaxe, a miner's
    /// lamp and one tallow.
    /// </summary>
    public sealed class MinerKit
    {
        public string Name = "";
        public int Hp = 100;
        public int MaxHp = 100;
        public int Mining;
        public MineTool Tool = MineTool.Pickaxe;
        public MineLamp Lamp = MineLamp.MinersLamp;
        public bool Basket;
        public int FuelSeconds;
        public int Tallow = 1;
        public int Props;
        public int Ladders;
        public int Stamina = 100;
        public bool Injured;
    }

    public struct MineCommand
    {
        public MineCommandKind Kind;
        public int Actor;
        public sbyte X;          // intent -1..1 (Move)
        public sbyte Y;          // intent -1..1 (Move)
        public int Cell;         // the cell being worked
        public HandItem Item;    // what is being placed (Place)
        public int PoseX;        // the body's current offset inside the cell
        public int PoseY;

        public static MineCommand Move(int actor, int x, int y)
        {
            // Only the sign of each direction is kept, so Move(a, 5, -3) gives X = 1 and Y = -1.
            return new MineCommand { Kind = MineCommandKind.Move, Actor = actor, X = (sbyte)Math.Sign(x), Y = (sbyte)Math.Sign(y) };
        }
        public static MineCommand Jump(int actor) { return new MineCommand { Kind = MineCommandKind.Jump, Actor = actor }; }
        public static MineCommand Dig(int actor, int cell) { return new MineCommand { Kind = MineCommandKind.Dig, Actor = actor, Cell = cell }; }
        public static MineCommand StopDig(int actor) { return new MineCommand { Kind = MineCommandKind.StopDig, Actor = actor }; }
        public static MineCommand Place(int actor, int cell, HandItem item) { return new MineCommand { Kind = MineCommandKind.Place, Actor = actor, Cell = cell, Item = item }; }
        public static MineCommand TakeHeap(int actor) { return new MineCommand { Kind = MineCommandKind.TakeHeap, Actor = actor }; }
        public static MineCommand Leave(int actor) { return new MineCommand { Kind = MineCommandKind.Leave, Actor = actor }; }
        public static MineCommand CallOut(int actor) { return new MineCommand { Kind = MineCommandKind.CallOut, Actor = actor }; }
        /// <summary>
        /// Unlike Move, Pose carries its offsets as given.
        /// </summary>
        public static MineCommand Pose(int actor, int x, int y) { return new MineCommand { Kind = MineCommandKind.Pose, Actor = actor, PoseX = x, PoseY = y }; }

        public override string ToString()
        {
            return string.Format("{0} #{1} x{2} y{3} cell{4} {5} ({6},{7})", Kind, Actor, X, Y, Cell, Item, PoseX, PoseY);
        }
    }

    /// <summary>
    /// The meaning of A, B and Item depends on Kind.
    /// </summary>
    public struct MineEvent
    {
        public MineEventKind Kind;
        public int Actor;
        public int Cell;
        public int A;
        public int B;
        public string Item;

        public override string ToString()
        {
            return string.Format("{0} #{1} cell{2} A{3} B{4} {5}", Kind, Actor, Cell, A, B, Item);
        }
    }

    // What a shift underground brought up.
    public sealed class MineExit
    {
        public int Actor;
        public ExitReason Reason;
        public readonly List<KeyValuePair<string, int>> Load = new List<KeyValuePair<string, int>>();
        public int Props;
        public int Ladders;
        public int Tallow;
        public int FuelSeconds;
        public int Hp;
        public bool Injured;
        public int Stamina;
        public int ToolWear;

        /// <summary>
        /// Returns the value of the first entry for the item, or 0 when there is none; a later
        /// entry with the same key is not added in.
        /// </summary>
        public int Count(string item)
        {
            for (int i = 0; i < Load.Count; i++)
                if (Load[i].Key == item) return Load[i].Value;
            return 0;
        }
    }

    // What a miner is carrying, in order.
    public sealed class Load
    {
        /// <summary>
        /// Items and Counts run in parallel: index i of one belongs to index i of the other, and
        /// Add keeps them the same length.
        /// </summary>
        public readonly List<string> Items = new List<string>();
        public readonly List<int> Counts = new List<int>();
        public int Grams;

        public int Count(string item)
        {
            int i = Items.IndexOf(item);
            return i < 0 ? 0 : Counts[i];
        }

        public void Add(string item, int n, int gramsEach)
        {
            // A zero or negative count is ignored, so no empty entry is ever added.
            if (n <= 0) return;
            int i = Items.IndexOf(item);
            if (i < 0) { Items.Add(item); Counts.Add(n); }
            else Counts[i] += n;
            // Grams grows by the weight given in this call, so adding 3 at 6 each adds 18 whatever
            // weight earlier calls used.
            Grams += n * gramsEach;
        }

        public void Clear() { Items.Clear(); Counts.Clear(); Grams = 0; }
        public bool Empty { get { return Items.Count == 0; } }
    }

    public static class Urbura
    {
        // One lump of every 1000 / UrburaPermille of a taxed item brought up, counted on in the
        // tally. The counter is written back whether or not anything was taken.
        public static List<KeyValuePair<string, int>> Take(List<KeyValuePair<string, int>> load, IDictionary<string, int> tally, MineConfig config)
        {
            var took = new List<KeyValuePair<string, int>>();
            // Integer division: a permille of 100 gives one lump in 10 and 300 gives one in 3.
            // Above 1000, per becomes 0, so nothing is taken and the tally is untouched.
            int per = config.UrburaPermille > 0 ? 1000 / config.UrburaPermille : 0;
            if (per <= 0) return took;
            for (int i = 0; i < load.Count; i++)
            {
                string item = load[i].Key;
                int have = load[i].Value;
                // An untaxed or empty entry leaves both the load and the tally alone.
                if (!config.Taxed.Contains(item) || have <= 0) continue;
                int got0;
                tally.TryGetValue(item, out got0);
                // With per 10, a tally of 7 and 5 brought up, total is 12: one lump is taken, 4
                // stay in the load and 2 carry over.
                int total = got0 + have;
                int lumps = total / per;
                tally[item] = total % per;
                if (lumps <= 0) continue;
                // A take is never more than what this load holds.
                lumps = Math.Min(lumps, have);
                took.Add(new KeyValuePair<string, int>(item, lumps));
                // The caller's list is changed in place, as well as returning what was taken.
                load[i] = new KeyValuePair<string, int>(item, have - lumps);
            }
            // Drops every entry now at zero or below, including any, taxed or not, that came in
            // that way.
            load.RemoveAll(kv => kv.Value <= 0);
            return took;
        }
    }
}
