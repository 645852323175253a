using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Util;

namespace Storage
{
    /// <summary>
    /// What the village STARTS WITH: the houses and every box in them, each one's
    /// owner and key said plainly in the data.
    /// </summary>
    public sealed class StoragePlan
    {
        public string Village = "";
        public readonly List<PlannedHouse> Houses = new List<PlannedHouse>();
        /// <summary>Loose storage not in any house. Every one still has an owner
        /// and a key said plainly.</summary>
        public readonly List<PlannedContainer> Containers = new List<PlannedContainer>();

        /// <summary>
        /// Malformed JSON, or a root that is not an object, throws here before any plan exists.
        /// </summary>
        public static StoragePlan Parse(string json) => Parse(JObject.Parse(json));

        public static StoragePlan Parse(JObject o)
        {
            var p = new StoragePlan { Village = Js.Str(o, "village", "") };
            foreach (var hj in Js.Arr(o, "houses"))
            {
                var h = new PlannedHouse
                {
                    Id = Js.Str(hj, "id", ""), Role = Js.Str(hj, "role", ""), Label = Js.Str(hj, "label", ""),
                    X = (float)Js.Dbl(hj, "x", 0d), Y = (float)Js.Dbl(hj, "y", 0d), Radius = (float)Js.Dbl(hj, "radius", 3.5),
                };
                p.Houses.Add(h);
                // Written as OFFSETS from the house's centre, not as coordinates of
                // the world.
                foreach (var cj in Js.Arr(hj, "chests"))
                {
                    // House boxes enter Containers before any loose box, in file order.
                    var c = Container(cj);
                    c.House = h.Id;
                    c.X = h.X + (float)Js.Dbl(cj, "dx", 0d);
                    // A house at (10, 4) with a box at dx 2, dy -1 puts the box at (12, 3).
                    c.Y = h.Y + (float)Js.Dbl(cj, "dy", 0d);
                    // A box with no owner of its own belongs to the house it stands in.
                    if (c.Owner.IsNobody && !string.IsNullOrEmpty(h.Role)) c.Owner = StoreOwner.Of(OwnerKind.Role, h.Role, h.Role);
                    // A locked box is the house's key unless it names one of its own.
                    if (c.KeyId == "" && Js.Bool(cj, "lock", true)) c.KeyId = h.KeyId;
                    // The house label is borrowed only while the box still shares the house's key;
                    // a box naming its own key keeps its own label or falls to the title rule
                    // below.
                    if (c.KeyLabel == "" && c.KeyId == h.KeyId) c.KeyLabel = h.Label;
                    p.Containers.Add(c);
                }
            }
            // Loose boxes inherit nothing: owner and key come only from their own entry, though
            // they still get the title-based key label.
            foreach (var cj in Js.Arr(o, "containers"))
            {
                var c = Container(cj);
                c.X = (float)Js.Dbl(cj, "x", 0d);
                c.Y = (float)Js.Dbl(cj, "y", 0d);
                p.Containers.Add(c);
            }
            // A keyed box with no key label of its own takes its title, first
            // letter lowered.
            foreach (var k in p.Containers)
                if (k.KeyId != "" && k.KeyLabel == "" && k.Title != "")
                    k.KeyLabel = char.ToLowerInvariant(k.Title[0]) + k.Title.Substring(1);
            return p;
        }

        private static PlannedContainer Container(JToken c)
        {
            var p = new PlannedContainer
            {
                Id = Js.Str(c, "id", ""), Title = Js.Str(c, "title", ""),
                Slots = Js.Int(c, "slots", 0), MaxKg = (float)Js.Dbl(c, "maxKg", -1d),
                Locked = Js.Bool(c, "locked", false), KeyId = KeyRules.Normalize(Js.Str(c, "key", "")),
                KeyLabel = Js.Str(c, "keyLabel", ""),
                // "lockKind": which kind of LOCK this box wears when it is keyed;
                // -1 when not given.
                LockKind = Js.Int(c, "lockKind", -1),
            };
            // A missing or unrecognised kind becomes Wooden rather than failing, and the match is
            // case-sensitive.
            p.Kind = System.Enum.TryParse(Js.Str(c, "kind", "Wooden"), out ContainerKind k) ? k : ContainerKind.Wooden;
            // An owner that is not an object is ignored, leaving the default owner.
            if (c["owner"] is JObject own)
            {
                // role beats account beats area.
                if (!string.IsNullOrEmpty(Js.Str(own, "role", null))) p.Owner = StoreOwner.Of(OwnerKind.Role, Js.Str(own, "role", null), Js.Str(own, "name", Js.Str(own, "role", null)));
                else if (!string.IsNullOrEmpty(Js.Str(own, "account", null))) p.Owner = StoreOwner.Of(OwnerKind.Account, Js.Str(own, "account", null), Js.Str(own, "name", ""));
                else if (!string.IsNullOrEmpty(Js.Str(own, "area", null))) p.Owner = StoreOwner.Of(OwnerKind.Area, Js.Str(own, "area", null), Js.Str(own, "name", ""));
            }
            // Entries that are not arrays of at least two are skipped silently, and anything past
            // the second element is ignored.
            foreach (var item in Js.Arr(c, "contents"))
                if (item is JArray pair && pair.Count >= 2)
                    p.Contents.Add(new ItemStack((string)pair[0], (int)pair[1], default(ItemTag)));
            return p;
        }

        /// <summary>The house whose role matches, ignoring case.</summary>
        public PlannedHouse HouseOf(string role)
        {
            foreach (var h in Houses)
                if (string.Equals(h.Role, role, System.StringComparison.OrdinalIgnoreCase)) return h;
            return null;
        }

        /// <summary>Every mistake a plan can make, checked BEFORE anything is
        /// spawned — a bad plan must fail having built nothing, not having built
        /// half a village. Returns the list, so a test can say what it caught.</summary>
        public System.Collections.Generic.List<string> Validate(System.Func<string, bool> exists = null)
        {
            var errors = new System.Collections.Generic.List<string>();
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // House ids and container ids are kept apart, so a box may share an id with a house.
            var houses = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var h in Houses)
            {
                if (string.IsNullOrEmpty(h.Id) || !houses.Add(h.Id)) errors.Add($"house id missing or twice: '{h.Id}'");
                if (string.IsNullOrEmpty(h.Label)) errors.Add($"house {h.Id} has no label (its key would be nameless)");
            }
            foreach (var c in Containers)
            {
                if (string.IsNullOrEmpty(c.Id) || !ids.Add(c.Id)) errors.Add($"container id missing or twice: '{c.Id}'");
                var kind = StorageKinds.Of(c.Kind);
                if (c.KeyId != "" && !kind.Lockable) errors.Add($"{c.Id}: a {c.Kind} cannot have a lock");
                // Slots of zero or less means the kind's own count.
                int slots = c.Slots > 0 ? c.Slots : kind.Slots;
                int used = 0;
                foreach (var s in c.Contents)
                {
                    // With no lookup given, item names are not checked.
                    if (exists != null && !exists(s.Id)) errors.Add($"{c.Id}: unknown item '{s.Id}'");
                    if (s.Count <= 0) errors.Add($"{c.Id}: {s.Id} x{s.Count}");
                    // Stacks are counted, not items, and a bad stack still takes a slot.
                    used++;
                }
                if (used > slots) errors.Add($"{c.Id}: {used} stacks in {slots} slots");
            }
            return errors;
        }
    }
}
