using System.Collections.Generic;
using Environment;
using Player;
using Saving;
using Storage;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Puts a house's key on each of its doors, so one key opens every
    /// door the house has: a house booked by the plan first, else the
    /// household whose box the door is in, else the private area around
    /// it.
    /// </summary>
    public static class DoorKeys
    {
        /// <summary>What a door's own key is called when its village books no house around it.</summary>
        public const string AreaLabel = "a door hereabouts";

        /// <summary>What a key to a house of no known trade is called.</summary>
        public const string HouseLabelAny = "a house hereabouts";

        /// <summary>The key a house's doors carry: the household's name, "" for one without a name.</summary>
        public static string HouseOf(string household) =>
            string.IsNullOrEmpty(household) ? "" : KeyRules.Normalize("house:" + household);

        /// <summary>What a key to a house of that village's trade is called: "a smith's house", <see cref="HouseLabelAny"/> for the rest.</summary>
        public static string HouseLabel(VillageBook.Trade trade)
        {
            switch (trade)
            {
                case VillageBook.Trade.Farmer: return "a farmer's house";
                case VillageBook.Trade.Cottar: return "a cottar's house";
                case VillageBook.Trade.Smith: return "a smith's house";
                case VillageBook.Trade.Innkeeper: return "an innkeeper's house";
                case VillageBook.Trade.Craftsman: return "a craftsman's house";
                default: return HouseLabelAny;
            }
        }

        /// <summary>
        /// The household whose box, grown by half a metre, holds a point,
        /// the one whose centre is nearest where several do. Only
        /// villages whose box, grown by 4 m, holds the point (or that have
        /// no box) are asked. Null: no house there.
        /// </summary>
        public static VillageBook.Household HouseholdAt(Vector2 at)
        {
            VillageBook.Household best = null;
            var bestDist = float.MaxValue;
            foreach (var area in VillageArea.All)
            {
                // A village with no layout is never asked.
                if (area == null || area.layout == null)
                    continue;
                // A village far from the point is skipped without asking
                // any of its houses.
                if (area.layout.box.width <= 0f
                    || Grown(area.layout.box, 4f).Contains(at))
                {
                    var book = VillageBook.Of(area);
                    if (book == null)
                        continue;
                    foreach (var house in book.Households)
                    {
                        if (!house.HasBox)
                            continue;
                        if (Grown(house.Box, 0.5f).Contains(at))
                        {
                            // Nearest by squared distance to the box's centre. On a tie the first
                            // one found stays.
                            var dist = (house.Box.center - at).sqrMagnitude;
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                best = house;
                            }
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>Whether a person still lives in the house at a door: someone is said to be there, and not the inn that lets all of its rooms.</summary>
        public static bool Lived(Vector2 door)
        {
            var house = HouseholdAt(door);
            // An innkeeper's house counts as not lived in.
            return house != null && house.Trade != VillageBook.Trade.Innkeeper;
        }

        /// <summary>
        /// Grows on all sides: (0,0)-(4,3) grown by 0.5 becomes (-0.5,-0.5)-(4.5,3.5).
        /// </summary>
        static Rect Grown(Rect r, float by) => Rect.MinMaxRect(r.xMin - by, r.yMin - by, r.xMax + by, r.yMax + by);

        static readonly List<House> Houses = new List<House>();

        /// <summary>
        /// Bookings are cleared between play sessions, like the chests' statics.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Houses.Clear();

        /// <summary>
        /// Books a house's key for the doors within its radius (at least
        /// half a metre) of a point; the same key booked again at the same
        /// spot replaces the old one. An empty key books nothing.
        /// </summary>
        public static void Register(Vector2 at, float radius, string keyId, string label)
        {
            var id = KeyRules.Normalize(keyId);
            // Tested after Normalize, so a key that normalizes to nothing books nothing.
            if (id.Length == 0)
                return;
            KeyNames.Shared.Register(id, label);
            // Only the same key within 0.1 m (0.01 squared) is replaced. Other keys at that spot
            // stay booked.
            Houses.RemoveAll(h => h.KeyId == id && (h.At - at).sqrMagnitude < 0.01f);
            // Radius is held to at least 0.5, so a booked house always reaches a door within half
            // a metre.
            Houses.Add(new House { At = at, Radius = Mathf.Max(0.5f, radius), KeyId = id, Label = label ?? "" });
        }

        /// <summary>
        /// The key a door carries, and its name: the nearest booked house
        /// whose radius reaches it, else the household it is in (by
        /// <see cref="HouseOf(string)"/>), else the private area it is in.
        /// "" where none of them is.
        /// </summary>
        public static string For(Vector2 door, out string label)
        {
            label = "";
            var bestDist = float.MaxValue;
            var id = "";
            foreach (var house in Houses)
            {
                var dist = (house.At - door).sqrMagnitude;
                // Inclusive of the radius. The nearest booking wins, and on a tie the earlier one
                // stays.
                if (dist <= house.Radius * house.Radius && dist < bestDist)
                {
                    bestDist = dist;
                    id = house.KeyId;
                    label = house.Label;
                }
            }

            if (id.Length > 0)
                return id;
            var named = HouseholdAt(door);
            if (named != null)
            {
                label = HouseLabel(named.Trade);
                // The label is by trade; the key is by household.
                return HouseOf(named.Key);
            }

            var clearing = PrivateArea.At(door);
            if (clearing == null)
                return "";
            label = AreaLabel;
            // An area key is the area's own key behind "area:".
            return KeyRules.Normalize("area:" + clearing.Key);
        }

        /// <summary>
        /// Puts on every standing door lock the key of where it is
        /// (<see cref="For"/>), where the lock has no key yet or a house or
        /// area key; a lock with a key of its own keeps it. Returns how
        /// many it keyed.
        /// </summary>
        public static int Refresh()
        {
            var keyed = 0;
            // Inactive doors are keyed too.
            foreach (var door in Object.FindObjectsByType<LockedDoor>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var doorLock = door != null ? door.GetComponent<Lock>() : null;
                if (doorLock == null)
                    continue;
                var id = For(doorLock.transform.position, out var label);
                // Skipped where no key is found, or where the door already has this one.
                if (id.Length == 0 || id == doorLock.keyId)
                    continue;
                // Only an empty key, or one starting with "area:" or "house:", is replaced. A
                // plan's key without those prefixes stays on its door from then on.
                if (!string.IsNullOrEmpty(doorLock.keyId) && !doorLock.keyId.StartsWith("area:", System.StringComparison.Ordinal)
                    && !doorLock.keyId.StartsWith("house:", System.StringComparison.Ordinal))
                    continue;
                doorLock.keyId = id;
                doorLock.keyLabel = label;
                // Registered so the key shows this name.
                KeyNames.Shared.Register(id, label);
                keyed++;
            }

            return keyed;
        }

        /// <summary>
        /// Gives a door's lock the key of where it is, where it has none
        /// yet (a door placed at runtime); its own label, if any, stays.
        /// </summary>
        public static void Assign(Lock doorLock, Vector2 door)
        {
            // A door that already has a key keeps it.
            if (doorLock == null || !string.IsNullOrEmpty(doorLock.keyId))
                return;
            doorLock.keyId = For(door, out var label);
            // A label already set is kept.
            if (string.IsNullOrEmpty(doorLock.keyLabel))
                doorLock.keyLabel = label;
            // For may give "", which leaves the door keyless and registers nothing.
            if (doorLock.keyId.Length > 0)
                KeyNames.Shared.Register(doorLock.keyId, doorLock.keyLabel);
        }

        struct House
        {
            public Vector2 At;
            public float Radius;
            public string KeyId;
            public string Label;
        }
    }
}
