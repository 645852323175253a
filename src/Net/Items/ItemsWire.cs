/*
 * Defines the argument payloads of the item requests and how each is packed into and read from the
 * bit stream. Every Write clamps or quantises its values into a fixed width. Every Read rebuilds
 * the struct and throws WireException for anything outside the ranges the handlers rely on.
 * ThrowBook sits alongside them and refuses a throw number that is not later than the last one
 * taken.
 */
using Net.Combat;
using Net.Wire;
using UnityEngine;

namespace Net.Items
{
    // Which target to interact with, and which of what it offers to pick: what Act.Interact
    // carries.
    public struct InteractArgs
    {
        public const int MostOptions = 64;

        public TargetRef Target;
        public int Option;

        public void Write(BitWriter w)
        {
            Target.Write(w);
            // Option is clamped to -1..63 and shifted up by one, so -1 goes out as byte 0 and 63
            // as 64; Read subtracts the one again. Example: Option 5 is sent as 6.
            w.U8((byte)(Mathf.Max(-1, Mathf.Min(63, Option)) + 1));
        }

        public static InteractArgs Read(ref BitReader r)
        {
            var got = new InteractArgs { Target = TargetRef.Read(ref r), Option = r.U8() - 1 };
            // A byte can decode to as much as 254, so Read refuses any value of 64 or more, which
            // Write never produces.
            if (got.Target.Tag == RefTag.None || got.Option >= MostOptions)
            {
                throw new WireException("Bad interaction");
            }
            return got;
        }
    }

    // Dropping some of a stack: which stack, how many, and toward where.
    public struct DropArgs
    {
        public ItemKey Key;
        public uint Count;
        public Vector2 Toward;

        public void Write(BitWriter w)
        {
            Key.Write(w);
            w.VarU(Count);
            // The aim is squeezed into one byte by AimWire.Dir, so only a coarse direction
            // survives.
            w.U8(AimWire.Dir(Toward));
        }

        public static DropArgs Read(ref BitReader r)
        {
            var got = new DropArgs { Key = ItemKey.Read(ref r), Count = r.VarU(), Toward = AimWire.Dir(r.U8()) };
            // Counts must be 1 to 0x01000000, and a unique key may drop exactly one.
            if (got.Count == 0 || got.Count > 0x01000000 || got.Key.IsUnique && got.Count != 1)
            {
                throw new WireException("Bad drop of " + got.Count);
            }
            return got;
        }
    }

    // Using what is in your hand on somebody, or yourself: the patient's NetId, or 0 for
    // nobody.
    public struct UseArgs
    {
        public ItemKey Key;
        public uint Patient;

        public void Write(BitWriter w)
        {
            Key.Write(w);
            w.VarU(Patient);
        }

        /// <summary>
        /// Nothing is checked here; OnUse checks the key and the patient against the world.
        /// </summary>
        public static UseArgs Read(ref BitReader r)
        {
            return new UseArgs { Key = ItemKey.Read(ref r), Patient = r.VarU() };
        }
    }

    // Flung from your hand rather than down at your feet: the body it leaves from, the thing
    // it is, which throw of that body that was, and how it is flying.
    public struct ThrowArgs
    {
        public const float MostSpeed = 100f;

        public const float MostLag = 255f;

        public uint Body;

        public ContentId Content;
        public ushort Throw;
        public double Tick;
        public float Lag;
        public Vector2 From;
        public Vector2 Velocity;

        public void Write(BitWriter w)
        {
            w.U32(Body);
            w.U16(Content.Value);
            w.U16(Throw);
            CombatCodec.Tick(w, Tick);
            // Lag goes as fixed point in 1/256 steps. NaN becomes 0, a negative lag becomes 0, and
            // anything above MostLag is capped. Example: 0.5 is sent as 128, and the cap 255 as
            // 65280, under the 16-bit limit.
            w.U16((ushort)Mathf.Max(0f, Mathf.Min(65535f, Mathf.Round((float.IsNaN(Lag) ? 0f : Mathf.Min(Lag, MostLag)) * 256f))));
            CombatCodec.Place(w, From);
            w.F32(Velocity.x);
            w.F32(Velocity.y);
        }

        public static ThrowArgs Read(ref BitReader r)
        {
            var got = new ThrowArgs
            {
                Body = r.U32(),
                Content = new ContentId(r.U16()),
                Throw = r.U16(),
                Tick = CombatCodec.Tick(ref r),
                Lag = r.U16() / 256f,
                From = CombatCodec.Place(ref r),
                Velocity = new Vector2(r.F32(), r.F32())
            };
            if (got.Body == 0 || got.Content.IsNone || got.Throw == 0)
            {
                throw new WireException("Invalid throw identity");
            }
            // Positions must be finite and within 1e6 on each axis. Velocity must be finite with a
            // squared length of at most 1e4, which is a speed of at most MostSpeed. Write does not
            // clamp velocity, so a faster throw is written but refused here.
            if (!Finite(got.From.x) || !Finite(got.From.y) || Mathf.Abs(got.From.x) > 1e6f || Mathf.Abs(got.From.y) > 1e6f || !Finite(got.Velocity.x) || !Finite(got.Velocity.y) || got.Velocity.sqrMagnitude > 1e4f)
            {
                throw new WireException("Invalid throw flight");
            }
            return got;
        }

        private static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }
    }

    // The latest throw number of a body that has been taken.
    public sealed class ThrowBook
    {
        private ushort _taken;
        private bool _any;

        public ushort Taken => _any ? _taken : (ushort)0;

        // Takes a throw's own count, in the same wrapping order a send sequence is judged by:
        // one not later than the last taken is refused. 0 is never a throw.
        public bool Take(ushort number)
        {
            // The first nonzero number is always taken. Example: after 5, 6 is taken and 5 is
            // refused. A 1 is taken after any number but 1, which lets the count begin again.
            if (number == 0 || _any && !Seq.Newer(number, _taken) && !(number == 1 && _taken != 1))
            {
                return false;
            }
            _any = true;
            _taken = number;
            return true;
        }
    }

    // What a throw is released toward.
    public struct AimArgs
    {
        public Vector2 Toward;

        public void Write(BitWriter w)
        {
            // An aim with a squared length under 1e-8 is written as straight down, so the
            // quantiser always gets a direction.
            w.U16(Quant.Aim(Toward.sqrMagnitude > 1e-8f ? Toward : Vector2.down, 0f));
        }

        public static AimArgs Read(ref BitReader r)
        {
            Quant.Aim(r.U16(), out Vector2 direction, out _);
            return new AimArgs { Toward = direction };
        }
    }

    // Which hand to let go of and where: the hand index, and the way a thrown one is aimed.
    public struct LetGoArgs
    {
        public HeldSpot Spot;
        public Vector2 Toward;

        public void Write(BitWriter w)
        {
            w.U8((byte)Spot);
            w.U8(AimWire.Dir(Toward));
        }

        public static LetGoArgs Read(ref BitReader r)
        {
            var got = new LetGoArgs { Spot = (HeldSpot)r.U8(), Toward = AimWire.Dir(r.U8()) };
            // The enum cast accepts any byte, so a hand index above 7 is refused here.
            if ((byte)got.Spot > 7)
            {
                throw new WireException("Bad hand " + (byte)got.Spot);
            }
            return got;
        }
    }

    // Planting a shield: the aim it goes down at.
    public struct PlantArgs
    {
        public Vector2 Toward;

        public void Write(BitWriter w)
        {
            w.U8(AimWire.Dir(Toward));
        }

        public static PlantArgs Read(ref BitReader r)
        {
            return new PlantArgs { Toward = AimWire.Dir(r.U8()) };
        }
    }

    // A blow to a planted shield: which one, where it landed, how much harm, what kind, and
    // whether it knocks it down.
    public struct BoardArgs
    {
        public uint Board;
        public Vector2 At;
        public float Damage;
        public int Kind;
        public bool Knock;

        public const float MostDamage = 200f;
        private const int KnockBit = 128;
        private const int Kinds = 5;

        public void Write(BitWriter w)
        {
            w.U32(Board);
            CombatCodec.Place(w, At);
            // Damage goes in 1/64 steps, capped at MostDamage, so 200 is sent as 12800. Kind is
            // clamped to 0..4 and shares its byte with the knock flag in bit 128.
            w.U16((ushort)Mathf.Max(0f, Mathf.Min(65535f, Mathf.Round((float.IsNaN(Damage) ? 0f : Mathf.Min(Damage, MostDamage)) * 64f))));
            w.U8((byte)(Mathf.Max(0, Mathf.Min(Kinds - 1, Kind)) | (Knock ? KnockBit : 0)));
        }

        public static BoardArgs Read(ref BitReader r)
        {
            var got = new BoardArgs
            {
                Board = r.U32(),
                At = CombatCodec.Place(ref r),
                Damage = r.U16() / 64f,
            };
            int kind = r.U8();
            got.Kind = kind & ~KnockBit;
            got.Knock = (kind & KnockBit) != 0;
            // Masking off only the knock bit means any byte giving a kind of 5 or more is refused.
            // Damage can decode to nearly 1024, so anything above 200 is refused as well.
            if (got.Board == 0 || got.Kind >= Kinds || got.Damage > MostDamage)
            {
                throw new WireException("Invalid board blow");
            }
            // Infinite coordinates fail the 1e6 bound, and NaN has its own test because it fails
            // every comparison.
            if (float.IsNaN(got.At.x) || float.IsNaN(got.At.y) || Mathf.Abs(got.At.x) > 1e6f || Mathf.Abs(got.At.y) > 1e6f)
            {
                throw new WireException("Invalid board place");
            }
            return got;
        }
    }
}
