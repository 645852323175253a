using System.Collections.Generic;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// One blow while its damage is being dealt: the body it was dealt to, how it was felt, and the
    /// limb cuts, armour pieces and rings that the dealing reports along the way. Records are pooled
    /// and stay open from Begin to End. Server and client both.
    /// </summary>
    public sealed class BlowRecord
    {
        /// <summary>
        /// Records being dealt, kept in the order they were begun.
        /// </summary>
        static readonly List<BlowRecord> Open = new List<BlowRecord>();
        /// <summary>
        /// Ended records waiting for reuse. End has already reset every field.
        /// </summary>
        static readonly Stack<BlowRecord> Spare = new Stack<BlowRecord>();
        static readonly List<ArmorPiece> Scratch = new List<ArmorPiece>();

        public Damagable Body { get; private set; }
        public Character Who { get; private set; }
        public WoundKind? Wound;
        public float Felt;
        public bool Stopped, Soaked, Wounded, OnArmour;
        public VitalHit Vital = VitalHit.None;
        public readonly List<Off> Cuts = new List<Off>();
        public readonly List<Worn> Pieces = new List<Worn>();
        public float Stagger, Rung, Reel;
        public int Mark;

        public struct Off { public string Part; public bool Crushed; }
        public struct Worn { public ArmorPiece Piece; public Net.Wire.ContentId Content; public byte Nth; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Open.Clear(); }

        public static BlowRecord Of(Character who)
        {
            if (ReferenceEquals(who, null)) return null;
            // The search runs from the newest, so when records for the same body overlap, the most
            // recently begun one receives the reports.
            for (int i = Open.Count - 1; i >= 0; i--) if (ReferenceEquals(Open[i].Who, who)) return Open[i];
            return null;
        }

        internal static BlowRecord Begin(Damagable body)
        {
            // A pooled record needs no clearing here, because End reset it.
            var blow = Spare.Count > 0 ? Spare.Pop() : new BlowRecord();
            blow.Body = body;
            blow.Who = body.Owner;
            Open.Add(blow);
            return blow;
        }

        internal static void End(BlowRecord blow)
        {
            Open.Remove(blow);
            blow.Body = null;
            blow.Who = null;
            blow.Wound = null;
            blow.Felt = blow.Stagger = blow.Rung = blow.Reel = 0f;
            blow.Stopped = blow.Soaked = blow.Wounded = blow.OnArmour = false;
            blow.Vital = VitalHit.None;
            blow.Cuts.Clear();
            blow.Pieces.Clear();
            blow.Mark = 0;
            Spare.Push(blow);
        }

        // Each reporter checks Open first, so a report made while no blow is open costs no work.

        public static void Cut(Character who, RagdollPart part, bool crushed)
        {
            // Only the part's name is kept, not the part itself.
            var blow = Open.Count > 0 && part != null ? Of(who) : null;
            if (blow != null) blow.Cuts.Add(new Off { Part = part.name, Crushed = crushed });
        }

        public static void Rang(Character who, float hard, float reel)
        {
            var blow = Open.Count > 0 ? Of(who) : null;
            if (blow == null) return;
            // Rings add up over the blow, while reel keeps only the largest.
            blow.Rung += hard;
            blow.Reel = Mathf.Max(blow.Reel, reel);
        }

        public static void Wore(ArmorPiece piece)
        {
            if (Open.Count == 0 || piece == null) return;
            Character who = piece.GetComponentInParent<Character>();
            var blow = Of(who);
            if (blow == null) return;
            for (int i = 0; i < blow.Pieces.Count; i++) if (blow.Pieces[i].Piece == piece) return; // A piece is recorded once per blow
            // Pieces without content are not recorded.
            if (Net.Bodies.BodyContent.Of(piece.gameObject).IsNone) return;

            // The piece's ordinal among the body's pieces that share its content.
            who.GetComponentsInChildren(false, Scratch);
            int n = 0;
            foreach (ArmorPiece p in Scratch)
            {
                if (p == piece) break;
                if (Net.Bodies.BodyContent.Of(p.gameObject) == Net.Bodies.BodyContent.Of(piece.gameObject)) n++;
            }
            Scratch.Clear();
            // Clamped so that it fits one byte.
            blow.Pieces.Add(new Worn { Piece = piece, Content = Net.Bodies.BodyContent.Of(piece.gameObject), Nth = (byte)Mathf.Min(n, 255) });
        }
    }

    /// <summary>One blow's haft settling, the body the bite found and the depth it stopped at.</summary>
    public struct HaftWord
    {
        public uint Attacker, Holder;
        public bool Off, HaftOff;
        public Vector2 Hilt;
        public float Angle, Depth;

        public void Write(BitWriter w)
        {
            w.U32(Attacker);
            w.U32(Holder);
            // Bit 0 holds Off and bit 1 holds HaftOff.
            w.U8((byte)((Off ? 1 : 0) | (HaftOff ? 2 : 0)));
            w.F32(Hilt.x);
            w.F32(Hilt.y);
            w.F32(Angle);
            // Depth is sent as a byte over 0 to 1. 0.5 becomes 128 and reads back as about 0.502.
            w.U8((byte)System.Math.Max(0, System.Math.Min(255, (int)System.Math.Round((double)(Depth * 255f)))));
        }

        public static HaftWord Read(ref BitReader r)
        {
            var w = new HaftWord { Attacker = r.U32(), Holder = r.U32() };
            byte b = r.U8();
            w.Off = (b & 1) != 0;
            w.HaftOff = (b & 2) != 0;
            w.Hilt = new Vector2(r.F32(), r.F32());
            w.Angle = r.F32();
            w.Depth = r.U8() / 255f;
            // The negated comparisons also refuse NaN hilt positions.
            if (w.Attacker == 0 || w.Holder == 0 || !(System.Math.Abs(w.Hilt.x) < 16f) || !(System.Math.Abs(w.Hilt.y) < 16f) || float.IsNaN(w.Angle) || float.IsInfinity(w.Angle)) throw new WireException("Bad haft bite");
            return w;
        }
    }

    /// <summary>
    /// A blow stopped at its target's haft: the attacker, the hand, the side it landed on and how
    /// hard it arrived.
    /// </summary>
    public struct HaftNewsWord
    {
        public uint Attacker;
        public bool Off;
        public byte Side;
        public float Power;

        public void Write(BitWriter w)
        {
            w.U32(Attacker);
            // Side sits above the Off bit. Read refuses any side above 2.
            w.U8((byte)((Off ? 1 : 0) | (Side << 1)));
            // Power is sent in steps of 1/60, so it spans 0 to 4.25. For example, 2.5 is sent as
            // 150.
            w.U8((byte)System.Math.Max(0, System.Math.Min(255, (int)System.Math.Round((double)(Power * 60f)))));
        }

        public static HaftNewsWord Read(ref BitReader r)
        {
            var w = new HaftNewsWord { Attacker = r.U32() };
            byte f = r.U8();
            w.Off = (f & 1) != 0;
            w.Side = (byte)(f >> 1);
            w.Power = r.U8() / 60f;
            if (w.Attacker == 0 || w.Side > 2) throw new WireException("Bad haft news");
            return w;
        }
    }

    /// <summary>
    /// One blow's wear on a body's weapon: the hand, the kind of wear, where along the weapon it
    /// fell and how much it cost.
    /// </summary>
    public struct WearWord
    {
        public uint Owner;
        public bool Off;
        public WearNews Kind;
        public float Along;
        public float Amount;

        public void Write(BitWriter w)
        {
            w.U32(Owner);
            // Kind must fit in the 7 bits above Off.
            w.U8((byte)((Off ? 1 : 0) | ((byte)Kind << 1)));
            // Along spans 0 to 1 in steps of 1/65535.
            w.U16((ushort)System.Math.Max(0, System.Math.Min(65535, (int)System.Math.Round((double)(Along * 65535f)))));
            w.U8((byte)System.Math.Max(0, System.Math.Min(255, (int)System.Math.Round((double)(Amount * 255f)))));
        }

        public static WearWord Read(ref BitReader r)
        {
            var w = new WearWord { Owner = r.U32() };
            byte f = r.U8();
            w.Off = (f & 1) != 0;
            w.Kind = (WearNews)(f >> 1);
            w.Along = r.U16() / 65535f;
            w.Amount = r.U8() / 255f;
            // A kind the enum does not define is refused.
            if (w.Owner == 0 || !System.Enum.IsDefined(typeof(WearNews), w.Kind)) throw new WireException("Bad weapon wear");
            return w;
        }
    }

    /// <summary>
    /// A weapon one blow broke: the hand, whether the blade gave and at which row, and the direction
    /// the pieces flew.
    /// </summary>
    public struct SnapWord
    {
        public uint Owner;
        public bool Off, Blade;
        public int Row;
        public Vector2 Toward;

        public void Write(BitWriter w)
        {
            w.U32(Owner);
            w.U8((byte)((Off ? 1 : 0) | (Blade ? 2 : 0)));
            // Writing clamps Row to 0–65535, but Read refuses rows above 4096.
            w.U16((ushort)System.Math.Max(0, System.Math.Min(65535, Row)));
            CombatCodec.Small(w, Toward);
        }

        public static SnapWord Read(ref BitReader r)
        {
            var w = new SnapWord { Owner = r.U32() };
            byte f = r.U8();
            w.Off = (f & 1) != 0;
            w.Blade = (f & 2) != 0;
            w.Row = r.U16();
            w.Toward = CombatCodec.Small(ref r);
            if (w.Owner == 0 || w.Row > 4096) throw new WireException("Bad broken weapon");
            // A direction outside ±8 or NaN is zeroed rather than refused.
            if (!(System.Math.Abs(w.Toward.x) <= 8f) || !(System.Math.Abs(w.Toward.y) <= 8f)) w.Toward = Vector2.zero;
            return w;
        }
    }
}
