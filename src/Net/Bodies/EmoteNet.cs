/*
 * Carries emotes from a player to the authority and then to nearby peers. Send writes the emote
 * and a facing point as a request. On the authority, OnAsked checks the value range, whether the
 * body can emote, and a per-peer spacing. It plays the emote for remote requesters and broadcasts
 * it with the body's id to that body's interest set. OnHeard plays the broadcast on other
 * machines, but not on the authority and not for the locally owned character.
 */
using System.Collections.Generic;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    public static class EmoteNet
    {
        public const float Spacing = 0.5f;

        /// <summary>
        /// Time.time of each peer's last accepted emote.
        /// </summary>
        static readonly Dictionary<ulong, float> LastBy = new Dictionary<ulong, float>();

        static readonly BitWriter Out = new BitWriter(32);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Requests.Handle(ReqCore.Emote, OnAsked);
            NetEvents.On(EvCore.Emote, OnHeard, atRenderTime: true);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            LastBy.Clear();
        }

        public static void Send(Player.Emote e, Vector2 toward)
        {
            if (!Authority.Online || e == Player.Emote.None) return;
            Out.Reset();
            Out.U8((byte)e);
            Out.F32(toward.x);
            Out.F32(toward.y);
            Requests.Send(ReqCore.Emote, Out);
        }

        static Deny OnAsked(PlayerSlot who, ref BitReader r, BitWriter reply)
        {
            var e = (Player.Emote)r.U8();
            float tx = r.F32();
            float ty = r.F32();

            // Only values 1 through 8 pass.
            if (e == Player.Emote.None || (byte)e > 8) return Deny.Invalid;

            var body = who != null ? who.Body : null;
            if (body == null || !Emotes.Can(body)) return Deny.Busy;

            float now = Time.time;
            // If the last accepted emote was at 10.0 and this request is at 10.3, then 0.3 < 0.5
            // and the request is denied. A denial does not update the stamp.
            if (LastBy.TryGetValue(who.Peer, out float last) && now - last < Spacing)
                return Deny.TooSoon;
            LastBy[who.Peer] = now;

            // A non-finite facing point falls back to the body's own position.
            Vector2 toward = float.IsFinite(tx) && float.IsFinite(ty)
                ? new Vector2(tx, ty)
                : (Vector2)body.transform.position;

            if (!who.IsLocal)
                Emotes.Play(body, e, toward);

            var w = BitWriter.Rent();
            w.U32(who.BodyId.Value);
            w.U8((byte)e);
            w.F32(toward.x);
            w.F32(toward.y);
            NetEvents.ToInterest(who.BodyId, EvCore.Emote, w);
            w.Return();
            return Deny.None;
        }

        static void OnHeard(uint tick, ref BitReader r)
        {
            uint id = r.U32();
            var e = (Player.Emote)r.U8();
            var toward = new Vector2(r.F32(), r.F32());

            // The whole payload is read before this return.
            if (Authority.Decides) return;

            var go = NetEntities.Find(new NetId(id));
            var c = go != null
                ? go.GetComponent<Player.Character>() ?? go.GetComponentInParent<Player.Character>()
                : null;
            if (c == null || Authority.IsOwner(c)) return;

            Emotes.Play(c, e, toward);
        }
    }
}
