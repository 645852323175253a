using System;
using Net.Wire;
using RP.Glue;
using RP.Items;

namespace Net.Items
{
    /// This machine's table of item instances.
    public static class Instances
    {
        /// The one instance table this process has.
        public static readonly InstanceTable Table = new InstanceTable();

        /// Tag payload and text presence of an instance.
        public static RP.Items.ItemTag TagOf(InstanceId id) => TagInstances.TagOf(Table, id);
        public static bool HasText(InstanceId id) => TagInstances.HasText(Table, id);

        /// Instance id for an item carrying a tag payload.
        public static InstanceId Of(Player.ItemData item, RP.Items.ItemTag tag)
        {
            if (item == null || tag.IsNone) return InstanceId.None;
            return TagInstances.Of(Table, Saving.Content.Id(item), tag);
        }

        /// Stack identity for a tag page: definition row plus instance.
        public static Player.StackKey Key(Player.ItemData item, RP.Items.ItemTag tag)
            => new Player.StackKey(item, Of(item, tag));

        /// Payload bytes for an id.
        public static bool TryGet(InstanceId id, out InstanceData data) => Table.TryGet(id, out data);

        /// The instance table is cleared between play sessions.
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Table.Clear();
    }

    /// Reads of written texts held by instances.
    public static class InstancesNet
    {
        /// A client asked what an instance says. Served only when the id is in
        /// the asker's own inventory, and limited per player.
        internal static Deny OnRead(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var id = new Net.Wire.InstanceId(args.VarU());
            var inv = who?.Body != null ? Player.CharacterInventory.Of(who.Body) : null;
            // Ownership is checked before the bucket, so refused reads spend no allowance.
            if (inv == null || !Carries(inv, id)) return Deny.NotYours;
            if (!Bucket.Take(who.Peer, UnityEngine.Time.unscaledTimeAsDouble)) return Deny.TooSoon;
            var text = TextOf(id);
            // A read that finds no text still spends its allowance.
            if (text == null) return Deny.Gone;
            TextWire.Write(reply, text);
            return Deny.None;
        }

        internal static void Forget(ulong peer) => Bucket.Forget(peer);

        static bool Carries(Player.CharacterInventory inv, Net.Wire.InstanceId id)
        {
            // A linear scan of the inventory rows; only the instance part of each key is compared.
            foreach (var key in inv.Rows)
                if (key.Inst == id) return true;
            return false;
        }

        /// Host side: the reply for one instance id, built from the live
        /// bytes and document. Null when nothing answers.
        public static WrittenText TextOf(Net.Wire.InstanceId id)
        {
            if (!Instances.TryGet(id, out var data)) return null;
            if (data.Kind == InstanceKind.Tag)
            {
                var tag = TagInstances.Parse(data.Data);
                // Without a document id, a lookup or a matching document, the answer is null and
                // the read is refused as Gone.
                var doc = tag.HasDocument && Document != null ? Document(tag.DocId) : null;
                if (doc == null) return null;
                // Version is clamped into 1..65535: 70000 gives 65535 and 0 gives 1. Seal is empty
                // unless the document is sealed.
                return new WrittenText { Version = (ushort)System.Math.Max(1, System.Math.Min(doc.Version, ushort.MaxValue)),
                    Title = doc.Title, Body = doc.Body, Author = doc.AuthorName, Day = doc.Day, Seal = doc.SealedBy != 0 ? doc.SealName : "" };
            }
            if (data.Kind != InstanceKind.Text) return null;
            try
            {
                // Missing fields become empty strings and day 0; bytes that are not valid JSON
                // give null.
                var o = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(data.Data));
                return new WrittenText
                {
                    Version = data.Version, Title = (string)o["title"] ?? "", Body = (string)o["body"] ?? "",
                    Author = (string)o["author"] ?? "", Seal = (string)o["seal"] ?? "", Day = (int?)o["day"] ?? 0
                };
            }
            catch (Newtonsoft.Json.JsonReaderException) { return null; }
        }

        /// Document lookup by id; the registry lives on the station host.
        public static System.Func<uint, RP.Items.Document> Document =
            id => RP.Glue.StationHost.Active?.World?.Documents?.Get(id);

        /// Per-player limit on reads.
        static readonly ActionBucket Bucket = new ActionBucket(8, 16);

        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Bucket.Clear();
    }
}
