using System.Collections.Generic;
using UnityEngine;

namespace Saving
{
    /// <summary>
    /// The saved parts the save code goes through: sections that belong to the level and
    /// sections that belong to the player's record. Registering a section under a key that is
    /// already there replaces the earlier one.
    /// </summary>
    public static class Stores
    {
        /// <summary>
        /// A part of the level's save, kept under its key.
        /// </summary>
        public static void Register(IStoreSection section)
        {
            // A null section is ignored rather than stored.
            if (section == null) return;
            // Keys are compared with ==, and a replaced section keeps the slot of the one it
            // replaces, so the list stays in first-registration order.
            int i = WorldSections.FindIndex(s => s.Key == section.Key);
            if (i >= 0) WorldSections[i] = section;
            else WorldSections.Add(section);
        }

        /// <summary>A part of the player's record, kept under its key.</summary>
        public static void Register(IRecordSection section)
        {
            if (section == null) return;
            int i = RecordSections.FindIndex(s => s.Key == section.Key);
            if (i >= 0) RecordSections[i] = section;
            else RecordSections.Add(section);
        }

        public static IReadOnlyList<IStoreSection> World => WorldSections;
        public static IReadOnlyList<IRecordSection> Records => RecordSections;

        static readonly List<IStoreSection> WorldSections = new List<IStoreSection>();
        static readonly List<IRecordSection> RecordSections = new List<IRecordSection>();

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads on each play start, so sections
        /// from an earlier run are dropped even when statics survive between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            WorldSections.Clear();
            RecordSections.Clear();
        }
    }
}
