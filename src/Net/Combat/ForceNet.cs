/*
 * Carries a grab or push from the machine that decides to the clients that see its user. Used runs
 * only online on the deciding machine: it packs a ForceWord into the shared writer and sends it as
 * event 110 to whoever has interest in the user's id. OnHeard, registered for 110 before the first
 * scene loads, unpacks the word and, on a client, passes it to SaberForce.Heard unless this
 * machine owns the user. Told and Heard count those sends and passed-on receipts, and both are
 * zeroed at subsystem registration.
 */
using Net.Npcs;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    public static class ForceNet
    {
        /// <summary>Times this machine told a pull or shove over the wire.</summary>
        public static int Told { get; private set; }
        public static int Heard { get; private set; }

        /// <summary>
        /// Reset at the start of each Used, so it holds only the word being sent.
        /// </summary>
        private static readonly BitWriter Out = new BitWriter(32);

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Told = Heard = 0; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() => NetEvents.On(110, OnHeard, false);

        /// <summary>Called after a grab or push lands, on the machine that decides. Offline it costs nothing.</summary>
        public static void Used(Character body, bool pull, Vector2 aim, Character target)
        {
            if (!Authority.Online || !Authority.Decides) return;
            uint bid = body != null ? NpcNet.IdOfAny(body) : 0u;
            // A user with no network id cannot be named on the wire, and Read throws on a zero
            // body, so nothing is sent.
            if (bid == 0) return;
            Out.Reset();
            new ForceWord { Body = bid, Pull = pull, Aim = aim, Target = target != null ? NpcNet.IdOfAny(target) : 0u }.Write(Out);
            NetEvents.ToInterest(new NetId(bid), 110, Out);
            Told++;
        }

        private static void OnHeard(uint tick, ref BitReader r)
        {
            // The word is read before the client check, so a malformed one throws here on any
            // machine.
            ForceWord f = ForceWord.Read(ref r);
            if (!Authority.IsClient) return;
            Character body = NpcNet.CharacterOf(f.Body);
            if (body == null || Authority.IsOwner(body)) return;
            Heard++;
            // Target 0 stands for no one pulled: a shove, or a pull whose target had no id.
            Character who = f.Target != 0u ? NpcNet.CharacterOf(f.Target) : null;
            SaberForce.Heard(body, f.Pull, f.Aim, who);
        }
    }

    /// <summary>One pull or shove: who used it, which one, the aim, and for a pull the one pulled.</summary>
    public struct ForceWord
    {
        public uint Body, Target;
        public bool Pull;
        public Vector2 Aim;

        public void Write(BitWriter w)
        {
            w.U32(Body);
            w.Bool(Pull);
            CombatCodec.Small(w, Aim);
            // Target is written only for a pull, and Read reads it only then, so both sides must
            // keep the same order and condition.
            if (Pull) w.U32(Target);
        }
        public static ForceWord Read(ref BitReader r)
        {
            ForceWord f = new ForceWord { Body = r.U32(), Pull = r.Bool() };
            f.Aim = CombatCodec.Small(ref r);
            if (f.Pull) f.Target = r.U32();
            if (f.Body == 0) throw new Wire.WireException("Bad force body");
            // A non-finite aim is zeroed rather than rejected; only a zero body throws.
            if (float.IsNaN(f.Aim.x) || float.IsNaN(f.Aim.y) || float.IsInfinity(f.Aim.x) || float.IsInfinity(f.Aim.y)) f.Aim = Vector2.zero;
            return f;
        }
    }
}
