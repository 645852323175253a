/*
 * Packs blast effects and shield raise/drop events into a BlastWord and sends it to peers within
 * 90 units of its place. Only an online authority that decides sends, and only clients act on what
 * they hear. Blast words carry reach, colour, smoke and sound after kind and place; shield words
 * carry only kind and place. On receipt a shield word goes to a generator within 4 units or, for a
 * drop, a nearby body shield.
 */
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    public struct BlastWord
    {
        public BlastKind Kind; public Vector2 At; public float Reach;
        public Color32 Colour; public byte Smoke, Sound;
        public void Write(BitWriter w)
        {
            w.U8((byte)Kind); CombatCodec.Place(w, At);
            // Shield kinds end after the place, and Read returns at the same point, so both sides
            // must keep this field order.
            if (Kind != BlastKind.Blast) return;
            w.F16(Reach); w.U8(Colour.r); w.U8(Colour.g); w.U8(Colour.b); w.U8(Smoke); w.U8(Sound);
        }
        public static BlastWord Read(ref BitReader r)
        {
            var w = new BlastWord { Kind = (BlastKind)r.U8(), At = CombatCodec.Place(ref r) };
            // Any kind byte past ShieldDown throws, so the enum's order matters.
            if (w.Kind > BlastKind.ShieldDown) throw new WireException("Bad blast kind");
            if (float.IsNaN(w.At.x) || float.IsNaN(w.At.y) || float.IsInfinity(w.At.x) || float.IsInfinity(w.At.y)) throw new WireException("Bad blast place");
            if (w.Kind != BlastKind.Blast) return w;
            // NaN reach becomes 0 and the rest is clamped to 0..40, so a sent reach of 55 arrives
            // as 40.
            float reach = r.F16(); w.Reach = float.IsNaN(reach) ? 0f : Mathf.Clamp(reach, 0f, 40f);
            // Alpha is not sent and is always rebuilt as 255.
            w.Colour = new Color32(r.U8(), r.U8(), r.U8(), 255); w.Smoke = r.U8(); w.Sound = r.U8();
            return w;
        }
    }

    /// <summary>Wire surface for long-range blast effects and shield transitions.</summary>
    public static class BlastNet
    {
        const float Heard = 90f;
        /// <summary>
        /// One buffer is reused for every send; Reset in Tell clears the previous contents before
        /// writing.
        /// </summary>
        static readonly BitWriter Out = new BitWriter(32);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() { NetEvents.On(NetEvent.Blast, OnHeard); }

        public static void Blast(Vector2 at, float reach, Color colour, float smoke, byte sound)
        {
            // Smoke 0..1 becomes a byte, e.g. 0.5 gives 127.5, which rounds to 128; the Color is
            // converted to Color32.
            Tell(new BlastWord { Kind = BlastKind.Blast, At = at, Reach = reach,
                Colour = colour, Smoke = (byte)Mathf.RoundToInt(Mathf.Clamp01(smoke) * 255f), Sound = sound });
        }
        public static void Shield(Vector2 at, bool up) { Tell(new BlastWord { Kind = up ? BlastKind.ShieldUp : BlastKind.ShieldDown, At = at }); }

        static void Tell(BlastWord word)
        {
            if (!Authority.Online || !Authority.Decides) return;
            Out.Reset(); word.Write(Out); NetEvents.ToRadius(word.At, Heard, NetEvent.Blast, Out);
        }
        static void OnHeard(uint tick, ref BitReader r)
        {
            // Reading comes before the client check, so a malformed word throws on every receiver.
            BlastWord word = BlastWord.Read(ref r);
            if (!Authority.IsClient) return;
            if (word.Kind == BlastKind.Blast) { Blasts.Show(word.At, word.Reach, word.Colour, word.Smoke / 255f, word.Sound); return; }
            // A generator takes priority; with none nearby, only a drop breaks a body shield and a
            // raise is ignored.
            ShieldGenerator generator = ShieldGenerator.Near(word.At, 4f);
            if (generator == null)
            {
                if (word.Kind == BlastKind.ShieldDown) { BodyShield body = BodyShield.Near(word.At, 4f); if (body != null) body.Broken(); }
                return;
            }
            if (word.Kind == BlastKind.ShieldUp) generator.Raise(); else generator.Drop();
        }
    }
}
