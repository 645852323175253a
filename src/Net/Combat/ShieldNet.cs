/*
 * Lets a client get the nicks and health of a shield it could not read from the host. Ask names
 * the shield by its owner's network id, or by the registry id of the shield or a parent, plus the
 * content id found on it or its parents, and sends request 106. On the host, OnLook is
 * rate-limited per peer, finds the matching shield under that id, and writes its scars into the
 * reply. Answered checks that the reply still matches the shield's content and passes it to
 * shield.Told; on any denial or mismatch it calls AskAgain.
 */
using Net.Bodies;
using Net.Items;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// Teaches a client the nicks a replicated shield wears: the client asks for a shield it could not read, and the answer goes to that asker alone.
    /// </summary>
    public static class ShieldNet
    {
        private static readonly BitWriter Out = new BitWriter(16);
        /// <summary>
        /// Reused for every answer: ScarWire.ReadAll fills it before it is handed to shield.Told.
        /// </summary>
        private static readonly System.Collections.Generic.List<ShieldScar> Heard = new System.Collections.Generic.List<ShieldScar>();
        /// <summary>
        /// A peer whose take is refused is answered TooSoon.
        /// </summary>
        private static readonly ActionBucket Asks = new ActionBucket(20, 60);

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() => Requests.Handle(106, OnLook);

        private static ushort ContentOf(Shield shield)
        {
            // Walks up from the shield to the first object with a content id. It stops before any
            // Character ancestor, so a shield never takes its wielder's content, and returns 0
            // when it finds none.
            for (Transform at = shield.transform; at != null; at = at.parent)
            {
                if (at != shield.transform && at.GetComponent<Character>() != null) break;
                ContentId content = Net.Bodies.BodyContent.Of(at.gameObject);
                if (!content.IsNone) return content.Value;
            }
            return 0;
        }

        /// <summary>Asks the host for a shield's nicks. False when this is not a client or the shield cannot be named.</summary>
        public static bool Ask(Shield shield)
        {
            if (shield == null || !Authority.IsClient) return false;
            // With no owner, the registry id of the shield or its parent names it; with no
            // registry, the id is 0 and the ask is dropped.
            uint body = shield.Owner != null ? NpcNet.IdOfAny(shield.Owner) : ReplicationRuntime.Registry != null ? ReplicationRuntime.Registry.IdOfOrParent(shield.gameObject).Value : 0;
            ushort content = ContentOf(shield);
            if (body == 0 || content == 0) return false;
            Out.Reset();
            Out.U32(body);
            Out.U16(content);
            Requests.Send(106, Out, null, (Deny result, ref BitReader reply) => Answered(shield, content, result, ref reply));
            return true;
        }

        private static void Answered(Shield shield, ushort asked, Deny result, ref BitReader reply)
        {
            if (shield == null) return;
            // On a denial the shield is left to ask again.
            if (result != Deny.None) { shield.AskAgain(); return; }
            ushort content; float base_;
            ScarWire.ReadAll(ref reply, out content, out base_, Heard, Time.time);
            // The wear changed on the road and the nicks are not it.
            if (content != asked || content != ContentOf(shield)) { shield.AskAgain(); return; }
            shield.Told(base_, Heard);
        }

        private static Deny OnLook(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint body = args.U32();
            ushort content = args.U16();
            if (who == null || !Asks.Take(who.Peer, Time.unscaledTimeAsDouble)) return Deny.TooSoon;
            GameObject owner = body != 0 ? NetEntities.Find(new NetId(body)) : null;
            Shield shield = null;
            if (owner != null) foreach (Shield one in owner.GetComponentsInChildren<Shield>(true))
                if (one != null && ContentOf(one) == content && (shield == null || shield.Stowed && !one.Stowed)) shield = one;
            // Gone covers both an id that finds nothing and an owner with no shield of that
            // content.
            if (shield == null) return Deny.Gone;
            ScarWire.WriteAll(reply, content, shield.Health, shield.Scars, Time.time);
            return Deny.None;
        }
    }
}
