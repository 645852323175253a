/*
 * Spawns an NPC from an Order and wires it into networking. Before spawning, the order is parked
 * in static fields, so the Woke handler can set the faction and run the Born callback while the
 * body is still being created. The fields are cleared in a finally. Once spawned, the brain gets
 * its name, rank and kit, starting arms unless a stored inventory is pending, and colours. It is
 * then tracked on the net. Any failure removes the body and returns null.
 */
using System;
using static Core.Enums;
using Net.Bodies;
using Net.Npcs;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Player
{
    public static class NpcMaker
    {
        private static bool _bornNow;
        private static Order _born;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _bornNow = false;
            _born = default;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Unsubscribing first keeps a single subscription if Boot runs more than once.
            Character.Woke -= Waking;
            Character.Woke += Waking;
        }

        private static void Waking(Character c)
        {
            // Only the first NpcBrain to wake while the flag is set takes the order; the flag is
            // cleared at once so later bodies are untouched.
            if (!_bornNow || c is not NpcBrain brain) return;
            _bornNow = false;
            brain.faction = _born.Side;
            _born.Born?.Invoke(brain);
        }
        #region Front doors - one per way a man is put into the world

        public static NpcBrain Make(in Order o, Vector2 at, Vector2 facing)
        {
            var kit = NpcKit.Find(o.Kit);
            ushort prefab = PrefabTable.IndexOf("body/NPC");
            // Gives up when the kit is missing, the prefab is not in the table, or this side is
            // not serving NPCs.
            if (kit == null || prefab == ushort.MaxValue || !NpcNet.Serving) return null;
            if (o.Key != null && NpcStore.Book.IsDead(o.Key, NpcStore.Now, true)) return null;

            bool kept = Kept(o.Key);
            // A Look of 0 picks a random seed in [1, int.MaxValue). Pick and Colour each seed
            // their own System.Random with it, so the same Look always yields the same outfit and
            // colours.
            int look = o.Look != 0 ? o.Look : Random.Range(1, int.MaxValue);
            var plan = Outfitter.Pick(kit, new System.Random(look), o.Arms);

            // Must be set before SpawnNpc, because Waking reads it during the spawn.
            _born = o;
            _bornNow = true;
            Character body;
            try
            {
                var spec = new NpcSpec
                {
                    Prefab = "body/NPC",
                    Mode = Net.BodyMode.Local,
                    At = at,
                    Facing = facing,
                    Appearance = Clothes(plan, o.Name)
                };
                body = BodySpawner.SpawnNpc(in spec);
            }
            finally
            {
                _bornNow = false;
                _born = default;
            }

            if (!(body is NpcBrain brain))
            {
                if (body != null) BodySpawner.Remove(body);
                return null;
            }

            brain.name = o.Name;
            brain.station = kit.rank;
            brain.KitName = o.Kit;
            // A pending stored inventory replaces the starting kit, so the body is not given one
            // and StartArmed is skipped.
            if (kept)
            {
                var net = NetBody.Of(brain);
                if (net != null) net.StartingKit = false;
            }

            if (!o.Unarmed && !kept && (plan.Weapon != null || plan.OffHand != null || plan.Carried.Count > 0))
            {
                var armed = brain.gameObject.AddComponent<Testing.StartArmed>();
                armed.weapon = plan.Weapon;
                armed.offHand = plan.OffHand;
                armed.carried = plan.Carried.ToArray();
                armed.inHand = false;
            }

            Outfitter.Colour(brain.gameObject, kit, new System.Random(look), o.Arms, false);

            // If tracking fails, the untracked body is removed rather than left in the world.
            if (NpcNet.Track(brain, Net.Wire.Binding.Body(prefab, o.Id), o.Key).IsNone)
            {
                if (brain != null) BodySpawner.Remove(brain);
                return null;
            }
            return brain;
        }

        public static bool Kept(string key) =>
            key != null && NpcStore.Book.HasPending(key, "CharacterInventory");

        public struct Order
        {
            public string Name;
            public string Kit;
            public string Arms;
            public Faction Side;
            public bool Unarmed;
            public uint Id;
            public string Key;
            public int Look;
            public Action<NpcBrain> Born;
        }

        /// <summary>
        /// Resolves each picked garment to net content and skips the ones that don't resolve.
        /// Returns null when none are worn.
        /// </summary>
        private static byte[] Clothes(Outfitter.Plan plan, string name)
        {
            var data = new AppearanceData { IsNpc = true, Name = name };
            foreach (var g in plan.Clothes)
            {
                var c = Net.Replication.NetContent.Of(Outfitter.IdOf(g));
                if (!c.IsNone) data.Worn.Add(new WornPiece { Content = c });
            }
            return data.Worn.Count > 0 ? AppearanceCodec.ToBytes(data) : null;
        }
        #endregion
    }
}
