using System.Collections.Generic;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// A lute under a player's hands. A note is asked of the judge, checked against
    /// the instrument in use and, above note four, against a per-player spacing,
    /// then sounded there and relayed to whoever can hear the body.
    /// </summary>
    public static class LuteNet
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Requests.Handle(MessageKind.PlayNote, OnAsked);
            NetEvents.On(MessageKind.PlayNote, OnHeard, atRenderTime: true);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            LastBy.Clear();
        }

        /// <summary>
        /// The shortest gap, in seconds, between two of one player's spaced notes.
        /// </summary>
        public const float Spacing = 0.04f;
        static readonly Dictionary<ulong, float> LastBy = new();
        static readonly BitWriter Out = new(8);

        public static void Send(int note)
        {
            // Only notes from 0 to 255 are sent, since the note travels as one byte.
            if (!Authority.Online || note < 0 || note > 255) return;
            Out.Reset();
            Out.U8((byte)note);
            Requests.Send(MessageKind.PlayNote, Out);
        }

        const int Lets = 4;
        /// <summary>
        /// Tells whoever can hear a character that its lute is jangling with the
        /// given seed. Only the deciding side sends it; the note byte is zero.
        /// </summary>
        public static void Jangled(Character body, byte seed)
        {
            if (!Authority.Online || !Authority.Decides || body == null) return;
            uint id = NpcNet.IdOfAny(body);
            if (id == 0) return;
            var w = BitWriter.Rent();
            w.U32(id);
            w.U8(0);
            w.U8(seed);
            NetEvents.ToInterest(new NetId(id), MessageKind.PlayNote, w);
            w.Return();
        }

        static IInstrument Playing(Character body)
        {
            if (body == null) return null;
            foreach (var i in body.GetComponentsInChildren<IInstrument>())
                if (i.Using) return i;
            return null;
        }

        /// <summary>
        /// One player's note, arriving at the judge: attributed by the channel's
        /// sender, checked by the instrument in use, then relayed on the body's
        /// own interest.
        /// </summary>
        static Deny OnAsked(PlayerSlot who, ref BitReader r, BitWriter reply)
        {
            int note = r.U8();
            var instrument = Playing(who?.Body);
            if (instrument == null) return Deny.Busy;
            if (!instrument.Takes(note)) return Deny.Invalid;
            // Notes 0 to 4 are never spaced. Above that, a note from the same peer within 0.04 s
            // of his last accepted one is refused, and a refused note does not move the time.
            if (note > 4)
            {
                if (LastBy.TryGetValue(who.Peer, out float at) && Time.time - at < Spacing)
                    return Deny.TooSoon;
                LastBy[who.Peer] = Time.time;
            }
            // The holder's own phrase was already sounded where it decided to stand
            if (!who.IsLocal) instrument.Sound(note);
            var w = BitWriter.Rent();
            w.U32(who.BodyId.Value);
            w.U8((byte)note);
            NetEvents.ToInterest(who.BodyId, MessageKind.PlayNote, w);
            w.Return();
            return Deny.None;
        }

        /// <summary>
        /// The relayed note off the interest feed. The owner of the body has already
        /// sounded it; anyone else sounds it on the instrument that takes it.
        /// </summary>
        static void OnHeard(uint tick, ref BitReader r)
        {
            // The reads follow the writers' order: id, note, then a seed only when the note is
            // zero.
            uint id = r.U32();
            int note = r.U8();
            // The deciding side has already handled the note, so it ignores the relay.
            if (Authority.Decides) return;
            // A note of zero is a jangle from Jangled, not a played note, and it carries the seed
            // byte.
            if (note == 0)
            {
                byte seed = r.U8();
                var npc = NpcNet.CharacterOf(id);
                var lute = npc != null ? npc.GetComponentInChildren<Lute>() : null;
                if (lute != null) lute.Jangle(seed);
                return;
            }
            var go = NetEntities.Find(new NetId(id));
            var body = go != null ? go.GetComponent<Character>() ?? go.GetComponentInParent<Character>() : null;
            // The owner has already sounded his own note.
            if (body == null || Authority.IsOwner(body)) return;
            var instrument = Playing(body);
            if (instrument == null || !instrument.Takes(note))
                // More than one can be up at once; the one that takes the note is the player's
                foreach (var i in body.GetComponentsInChildren<IInstrument>())
                    if (i.Takes(note)) { instrument = i; break; }
            if (instrument != null && instrument.Takes(note)) instrument.Sound(note);
        }
    }
}
