using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Net
{
    /// <summary>The players in the session, this machine's own among them.</summary>
    public static class Roster
    {
        private static readonly List<PlayerSlot> Slots = new List<PlayerSlot>();

        /// <summary>Every slot, in the order they joined.</summary>
        public static IReadOnlyList<PlayerSlot> All => Slots;

        public static int Count => Slots.Count;

        /// <summary>This machine's own player; null on a dedicated server or offline.</summary>
        public static PlayerSlot Local
        {
            get
            {
                for (int i = 0; i < Slots.Count; i++) if (Slots[i].IsLocal) return Slots[i];
                return null;
            }
        }

        /// <summary>A slot was added; raised after it is in All.</summary>
        public static event Action<PlayerSlot> Joined;
        /// <summary>A slot is going; raised after it left All.</summary>
        public static event Action<PlayerSlot> Left;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Slots.Clear();
            Joined = null;
            Left = null;
        }

        public static void Add(PlayerSlot slot)
        {
            if (slot == null || Slots.Contains(slot)) return;
            Slots.Add(slot);
            Joined?.Invoke(slot);
        }

        public static void Remove(PlayerSlot slot)
        {
            if (slot == null || !Slots.Remove(slot)) return;
            Left?.Invoke(slot);
        }

        public static PlayerSlot ByPeer(ulong peer)
        {
            for (int i = 0; i < Slots.Count; i++) if (Slots[i].Peer == peer) return Slots[i];
            return null;
        }

        public static PlayerSlot ByAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            for (int i = 0; i < Slots.Count; i++)
                if (string.Equals(Slots[i].Account, account, StringComparison.OrdinalIgnoreCase)) return Slots[i];
            return null;
        }

        /// <summary>Whoever plays this body, or null.</summary>
        public static PlayerSlot ByBody(Character body)
        {
            if (body == null) return null;
            for (int i = 0; i < Slots.Count; i++)
                if (Slots[i].Body != null && Slots[i].Body == body) return Slots[i];
            return null;
        }
    }
}
