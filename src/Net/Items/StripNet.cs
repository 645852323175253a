using Interaction;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// The boss's strip: the trigger asks the host, which takes the piece off only for a living body standing close enough to the sack.
    /// </summary>
    public static class StripNet
    {
        private const float Reach = 2.5f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            Requests.Handle(Msg.BossStrip, OnOff);
        }

        // Local: ask the host to take the strip off this sack.
        public static void Ask(Strip strip)
        {
            var sack = strip != null ? strip.GetComponent<Chest>() : null;
            if (sack == null) return;
            var args = BitWriter.Rent();
            args.U64(sack.NetKey.Value);
            Requests.Send(Msg.BossStrip, args, null);
            args.Return();
        }

        // Host: peel the named sack if the requester's living body stands within reach of it.
        private static Deny OnOff(PlayerSlot who, ref Net.Wire.BitReader args, BitWriter reply)
        {
            var sack = Chest.Find(new WorldKey(args.U64()));
            var body = who?.Body;
            if (sack == null || body == null || !body.IsAlive || !sack.TryGetComponent(out Strip strip))
            {
                Debug.LogWarning($"[strip] {who?.Name}: refused - {(sack == null ? "no such body's sack" : body == null || !body.IsAlive ? "no living body" : "no strip on the sack")}");
                return Deny.Gone;
            }
            // Distance is measured to the sack's pivot, and squared reach is 6.25.
            if (((Vector2)body.transform.position - (Vector2)sack.transform.position).sqrMagnitude > Reach * Reach)
                return Deny.TooFar;
            // A strip with nothing to take off is reported as Gone.
            if (strip.Off()) return Deny.None;
            Debug.LogWarning($"[strip] {who.Name}: nothing came off {sack.name} (outer piece {(strip.Outer != null ? strip.Outer.name : "none")})");
            return Deny.Gone;
        }
    }
}
