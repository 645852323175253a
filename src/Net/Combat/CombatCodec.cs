/*
 * Encodes combat events for the network as structs that each pair a Write onto a BitWriter with a
 * static Read from a BitReader. The format carries no field tags, so every Read must take values
 * in exactly the order its Write puts them, and any change must be made on both sides. CombatCodec
 * supplies the shared pieces: full-precision positions, compact F16 vectors, ticks, damage mixes
 * and the whole HitClaim layout used inside ClaimWord. Some words carry an optional tail gated by
 * a flag or by the attack kind, which the reader tests the same way.
 */
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat {
    /// <summary>
    /// A sound cue: writer and reader both pass 120 as the length limit for Set, and At travels at
    /// full F32 precision.
    /// </summary>
    public struct SoundWord {
        public string Set; public Vector2 At; public float Volume; public float Range; public float Pitch;
        public void Write(BitWriter w) { w.Str8(Set, 120); CombatCodec.Place(w, At); w.F32(Volume); w.F32(Range); w.F32(Pitch); }
        public static SoundWord Read(ref BitReader r) => new SoundWord { Set = r.Str8(120), At = CombatCodec.Place(ref r), Volume = r.F32(), Range = r.F32(), Pitch = r.F32() };
    }
    public static class CombatCodec {
        /// <summary>
        /// Place spends two F32 values on a world position, while Small spends two F16 values and
        /// is used for directions, offsets and hit points where less precision is accepted.
        /// </summary>
        public static void Place(BitWriter w, Vector2 v) { w.F32(v.x); w.F32(v.y); }
        public static Vector2 Place(ref BitReader r) => new Vector2(r.F32(), r.F32());
        public static void Small(BitWriter w, Vector2 v) { w.F16(v.x); w.F16(v.y); }
        public static Vector2 Small(ref BitReader r) => new Vector2(r.F16(), r.F16());
        /// <summary>
        /// The negated test sends zero for NaN as well as for zero or negative ticks. The whole
        /// part is floored and capped at uint.MaxValue, and the fraction is stored in 1/256 steps,
        /// rounded down and capped at 255; for 12.7 this writes 12 and 179 (0.7 × 256 = 179.2).
        /// </summary>
        public static void Tick(BitWriter w, double tick) { if (!(tick > 0)) tick = 0; uint whole = (uint)System.Math.Min(uint.MaxValue, System.Math.Floor(tick)); w.VarU(whole); w.U8((byte)System.Math.Min(255, (tick - whole) * 256)); }
        /// <summary>
        /// Rebuilds whole plus fraction over 256, so 12 and 179 come back as 12.69921875; a decoded
        /// tick can sit up to 1/256 below the sent one.
        /// </summary>
        public static double Tick(ref BitReader r) => r.VarU() + r.U8() / 256.0;
        public static void Mix(BitWriter w, DamageMix m) { w.F16(m.cut); w.F16(m.stab); w.F16(m.blunt); w.F16(m.pierce); }
        public static DamageMix Mix(ref BitReader r) => new DamageMix(r.F16(), r.F16(), r.F16(), r.F16());
        /// <summary>
        /// A null part is written as an empty string. The damage type and wound kind are cast to a
        /// byte, and lane uses a signed variable-length integer.
        /// </summary>
        public static void Claim(BitWriter w, in HitClaim c) {
            w.Bool(c.shield); w.Str8(c.part ?? "", 255); Small(w, c.point); w.F16(c.damage); w.F16(c.whole); Small(w, c.direction); Place(w, c.from);
            w.U8((byte)c.type); w.F16(c.poise); w.U8((byte)c.wound); Mix(w, c.mix); w.VarS(c.lane); w.Bool(c.master); w.Bool(c.riposte);
            w.F16(c.pierce); w.F16(c.bleed);w.F16(c.knockdown);
        }
        /// <summary>
        /// Reads fields in the order Claim writes them, casting the bytes straight back to the
        /// enums.
        /// </summary>
        public static HitClaim Claim(ref BitReader r) => new HitClaim {
            shield = r.Bool(), part = r.Str8(255), point = Small(ref r), damage = r.F16(), whole = r.F16(), direction = Small(ref r), @from = Place(ref r),
            type = (Core.Enums.DamageType)r.U8(), poise = r.F16(), wound = (WoundKind)r.U8(), mix = Mix(ref r), lane = r.VarS(), master = r.Bool(), riposte = r.Bool(),
            pierce = r.F16(), bleed = r.F16(), knockdown = r.F16()
        };
    }

    // One directed attack.
    public struct ClaimWord {
        /// <summary>
        /// Push and GuardCost travel only when Kind is Bash; for any other kind Read leaves them at
        /// zero whatever the sender held.
        /// </summary>
        public uint Attacker, Victim; public double Tick; public BlowKind Kind; public HitClaim Blow;
        public float Push, GuardCost;
        public void Write(BitWriter w) {
            w.U32(Attacker); w.U32(Victim); CombatCodec.Tick(w, Tick); w.U8((byte)Kind); CombatCodec.Claim(w, Blow);
            if (Kind == BlowKind.Bash) { w.F16(Push); w.F16(GuardCost); }
        }
        public static ClaimWord Read(ref BitReader r) {
            var c = new ClaimWord { Attacker = r.U32(), Victim = r.U32(), Tick = CombatCodec.Tick(ref r), Kind = (BlowKind)r.U8(), Blow = CombatCodec.Claim(ref r) };
            if (c.Kind == BlowKind.Bash) { c.Push = r.F16(); c.GuardCost = r.F16(); }
            return c;
        }
    }

    /// <summary>
    /// Seed travels through a uint cast, which keeps its bits, so negative seeds come back
    /// unchanged. A wound byte of 255 stands for no wound, so wound kinds sent here must stay below
    /// 255; Mix is preceded by a presence flag.
    /// </summary>
    public struct StruckWord {
        public uint Body, Attacker; public int Seed; public float Before, Damage, Poise, PierceNext, BleedNext; public Vector2 Direction; public Core.Enums.DamageType Type; public string Part;
        public WoundKind? Wound; public DamageMix? Mix;
        public void Write(BitWriter w) { w.U32(Body); w.U32(Attacker); w.U32((uint)Seed); w.F32(Before); w.F32(Damage); CombatCodec.Small(w, Direction); w.U8((byte)Type); w.F16(Poise); w.Str8(Part ?? "", 255); w.U8(Wound.HasValue ? (byte)Wound.Value : (byte)255); w.Bool(Mix.HasValue); if (Mix.HasValue) CombatCodec.Mix(w, Mix.Value); w.F16(PierceNext); w.F16(BleedNext); }
        /// <summary>
        /// The optional wound and mix sit before PierceNext and BleedNext, so those two are read
        /// only after the presence checks have consumed their bytes.
        /// </summary>
        public static StruckWord Read(ref BitReader r) { var s = new StruckWord { Body = r.U32(), Attacker = r.U32(), Seed = (int)r.U32(), Before = r.F32(), Damage = r.F32(), Direction = CombatCodec.Small(ref r), Type = (Core.Enums.DamageType)r.U8(), Poise = r.F16(), Part = r.Str8(255) }; byte wk = r.U8(); s.Wound = wk == 255 ? (WoundKind?)null : (WoundKind)wk; s.Mix = r.Bool() ? (DamageMix?)CombatCodec.Mix(ref r) : null; s.PierceNext = r.F16();s.BleedNext = r.F16(); return s; }
    }

    /// <summary>
    /// Push goes out as a compact vector while Point keeps full precision.
    /// </summary>
    public struct BlockWord {
        public uint Body; public bool Parried, Quiet, Muffled; public Vector2 Push, Point; public float Damage;
        public void Write(BitWriter w) { w.U32(Body); w.Bool(Parried); w.Bool(Quiet); w.Bool(Muffled); CombatCodec.Small(w, Push); CombatCodec.Place(w, Point); w.F16(Damage); }
        public static BlockWord Read(ref BitReader r) => new BlockWord { Body = r.U32(), Parried = r.Bool(), Quiet = r.Bool(), Muffled = r.Bool(), Push = CombatCodec.Small(ref r), Point = CombatCodec.Place(ref r), Damage = r.F16() };
    }
    /// <summary>
    /// When Placed is false Write stops after the flag, so Index and the scar, whose layout
    /// ScarWire owns, exist on the wire only for placed scars and Read leaves them default
    /// otherwise.
    /// </summary>
    public struct ShieldWord {
        public uint Body, Attacker; public int Seed; public float Damage; public Vector2 At, Direction; public WoundKind Kind;
        public bool Placed; public byte Index; public ShieldScar Scar;
        public void Write(BitWriter w) { w.U32(Body); w.U32(Attacker); w.U32((uint)Seed); w.F16(Damage); CombatCodec.Place(w, At); CombatCodec.Small(w, Direction); w.U8((byte)Kind); w.Bool(Placed); if (!Placed) return; w.U8(Index); ScarWire.Write(w, Scar); }
        public static ShieldWord Read(ref BitReader r) { var s = new ShieldWord { Body = r.U32(), Attacker = r.U32(), Seed = (int)r.U32(), Damage = r.F16(), At = CombatCodec.Place(ref r), Direction = CombatCodec.Small(ref r), Kind = (WoundKind)r.U8(), Placed = r.Bool() }; if (s.Placed) { s.Index = r.U8(); s.Scar = ScarWire.Read(ref r); } return s; }
    }
    public struct FallWord {
        public uint Body; public Vector2 Direction; public float Lying, Rising; public bool OnBack;
        public void Write(BitWriter w) { w.U32(Body); CombatCodec.Small(w, Direction); w.F16(Lying); w.F16(Rising); w.Bool(OnBack); }
        public static FallWord Read(ref BitReader r) => new FallWord { Body = r.U32(), Direction = CombatCodec.Small(ref r), Lying = r.F16(), Rising = r.F16(), OnBack = r.Bool() };
    }
    public struct DeathWord { public uint Body; public Vector2 Direction; public bool Chop;
        public void Write(BitWriter w) { w.U32(Body); CombatCodec.Small(w, Direction); w.Bool(Chop); }
        public static DeathWord Read(ref BitReader r) => new DeathWord { Body = r.U32(), Direction = CombatCodec.Small(ref r), Chop = r.Bool() };
    }
    /// <summary>
    /// A null Part is sent as empty; Seed round-trips through a uint cast like the other seeds.
    /// </summary>
    public struct OpenWord {
        public uint Body; public string Part; public Vector2 Local, Sweep; public float Force; public bool Cuts, Burst, Guts; public int Seed;
        public void Write(BitWriter w) { w.U32(Body); w.Str8(Part ?? "", 255); CombatCodec.Small(w, Local); CombatCodec.Small(w, Sweep); w.F16(Force); w.Bool(Cuts); w.Bool(Burst); w.Bool(Guts); w.U32((uint)Seed); }
        public static OpenWord Read(ref BitReader r) => new OpenWord { Body = r.U32(), Part = r.Str8(255), Local = CombatCodec.Small(ref r), Sweep = CombatCodec.Small(ref r), Force = r.F16(), Cuts = r.Bool(), Burst = r.Bool(), Guts = r.Bool(), Seed = (int)r.U32() };
    }
    public struct RecoilWord { public uint Attacker; public float Stagger, Spend, Wet; public bool Caught, Parried, Landed;
        public void Write(BitWriter w) { w.U32(Attacker); w.F16(Stagger); w.F16(Spend); w.F16(Wet); w.Bool(Caught); w.Bool(Parried); w.Bool(Landed); }
        public static RecoilWord Read(ref BitReader r) => new RecoilWord { Attacker = r.U32(), Stagger = r.F16(), Spend = r.F16(), Wet = r.F16(), Caught = r.Bool(), Parried = r.Bool(), Landed = r.Bool() };
    }
    public struct ArrowWord {
        public uint Shooter, Victim; public ArrowFate Fate; public string Part; public Vector2 Point; public int Seed;
        public void Write(BitWriter w) { w.U32(Shooter); w.U32(Victim); w.U8((byte)Fate); w.Str8(Part ?? "", 255); CombatCodec.Small(w, Point); w.U32((uint)Seed); }
        public static ArrowWord Read(ref BitReader r) => new ArrowWord { Shooter = r.U32(), Victim = r.U32(), Fate = (ArrowFate)r.U8(), Part = r.Str8(255), Point = CombatCodec.Small(ref r), Seed = (int)r.U32() };
    }
    public struct ClinchWord { public uint Attacker, Target; public int Seed;
        public void Write(BitWriter w) { w.U32(Attacker); w.U32(Target); w.U32((uint)Seed); }
        public static ClinchWord Read(ref BitReader r) => new ClinchWord { Attacker = r.U32(), Target = r.U32(), Seed = (int)r.U32() };
    }
    /// <summary>
    /// Loser is sent as its raw byte and cast back to sbyte, so -1 goes out as 255 and reads back
    /// as -1.
    /// </summary>
    public struct BindWord { public uint A, B; public Vector2 Point; public sbyte Loser;
        public void Write(BitWriter w) { w.U32(A); w.U32(B); CombatCodec.Place(w, Point); w.U8((byte)Loser); }
        public static BindWord Read(ref BitReader r) => new BindWord { A = r.U32(), B = r.U32(), Point = CombatCodec.Place(ref r), Loser = (sbyte)r.U8() };
    }
}
