using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net.Wire;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// Takes away what lies loose in the arena: weapons, shields, armour and pickups that nobody holds.
    /// Whatever lay there at the first look counts as scenery and stays. The rest is taken once it has lain too long
    /// or too much lies about, and everything that is not scenery is taken between the rounds of a match.
    /// </summary>
    public static class ArenaLoot
    {
        static readonly LootClock Clock = new LootClock();

        static readonly List<uint> Loose = new List<uint>(64);
        static readonly List<uint> Expired = new List<uint>(16);

        static float _next;
        const float Every = 1f;
        const uint UnsharedBit = 2147483648u;

        /// <summary>How long a loose thing may lie before it is taken; shorter in a siege.</summary>
        public static float Keep => ArenaRules.IsSiege ? 15f : 30f;

        /// <summary>How many loose things may lie about at most; fewer in a siege.</summary>
        public static int Most => ArenaRules.IsSiege ? 20 : 40;

        /// <summary>Forgets everything looked at so far, the scenery included.</summary>
        public static void Clear()
        {
            Clock.Clear();
            Loose.Clear();
            Expired.Clear();
            _next = 0;
        }

        /// <summary>Once a second, takes what has lain too long or too much.</summary>
        public static void Sweep()
        {
            // Unscaled time, so pausing or slowing the game does not change the pace; nothing is
            // looked at unless WorldThings is live.
            if(!Net.Items.WorldThings.Live || UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + Every;

            Gather();
            Clock.Look(Loose, UnityEngine.Time.unscaledTime, Keep, Most, Expired);
            foreach(var id in Expired) Gone(id, true);
        }

        /// <summary>Takes everything loose that is not scenery, for the next round.</summary>
        public static void ClearGround()
        {
            if(!Net.Items.WorldThings.Live) return;
            Gather();

            var taken = 0;
            // Goes by this gathering alone: age and the cap do not matter here, only scenery.
            foreach(var id in Loose)
                if(!Clock.IsScenery(id)) { Gone(id, false); taken++; }

            if(taken > 0) Debug.Log($"[{nameof(ArenaLoot)}] {taken} things taken off the ground for the next round");
        }

        /// <summary>Takes one loose thing by its key. An unshared thing is destroyed here; a shared one is expired by the server unless somebody has claimed it.</summary>
        static void Gone(uint id, bool baked)
        {
            // Unshared is refilled by Gather, so this holds only right after a gathering in the
            // same call.
            if(Unshared.TryGetValue(id, out var server))
            {
                if(server != null)
                {
                    if(baked) Player.ItemBake.Draw(server);
                    Object.Destroy(server);
                }
                return;
            }

            var thing = Net.Replication.NetEntities.Find(new NetId(id));
            // A claimed thing is left; if it is still gathered at the next look, its time starts
            // over.
            if(thing != null && !Net.Items.InteractNet.Claimed(thing)) Net.Items.ItemsServer.Expire(thing, baked);
        }

        /// <summary><see cref="RuntimeInitializeOnLoadMethodAttribute"/> per domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clear();

        /// <summary>Everything that lies loose in the arena right now; unshared things are keyed by their object.</summary>
        static void Gather()
        {
            Loose.Clear();
            // Rebuilt every time, so the keys name only objects lying now.
            Unshared.Clear();

            foreach(var weapon in Player.WeaponPickup.LooseWeapons)
                if(weapon != null && !weapon.IsEquipped && !weapon.IsFlying && weapon.RackSlot == null && weapon.transform.parent == null)
                    Lying(weapon.gameObject);

            foreach(var shield in Player.Shield.All)
                if(shield != null && shield.Dropped && shield.Owner == null && shield.transform.parent == null)
                    Lying(shield.gameObject);

            foreach(var armorPart in Player.LooseArmor.All)
                if(armorPart != null && armorPart.transform.parent == null)
                    Lying(armorPart.gameObject);

            foreach(var pickup in Player.ItemPickup.All)
                if(pickup != null && !pickup.IsEquipped && pickup.transform.parent == null)
                    Lying(pickup.gameObject);
        }

        /// <summary>Remembers one loose thing unless it is inactive or still flying. A thing without a net id gets a key of its own
        /// with the top bit set, taken from its object so it stays the same while the object lives.</summary>
        static void Lying(GameObject thing)
        {
            // A thing skipped here is not seen, so its time is dropped; a thrown thing is timed
            // from where it comes to rest.
            if(!thing.activeInHierarchy) return;
            if(thing.TryGetComponent(out Player.FlyingPart flying) && flying.Moving) return;

            var id = Net.Replication.NetEntities.IdOf(thing);
            // No net id: the top bit is set over the low 31 bits of the identity hash, e.g. hash
            // 0x1234 gives 0x80001234.
            var key = id.IsNone ? unchecked((uint)(int.MinValue | (RuntimeHelpers.GetHashCode(thing) & int.MaxValue))) : id.Value;
            if(id.IsNone) Unshared[key] = thing;
            // One object can turn up in more than one list, and is kept once.
            if(!Loose.Contains(key)) Loose.Add(key);
        }

        /// <summary>Unshared things by their key, as of the last gathering.</summary>
        static readonly Dictionary<uint, GameObject> Unshared = new Dictionary<uint, GameObject>();
    }
}
