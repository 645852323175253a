using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>
    /// One character: a header (who, where, when) and one JSON part per section, in the
    /// order they were set.
    /// </summary>
    public sealed class CharacterRecord
    {
        public string   Account;
        public string   Name;
        public DateTime Created;
        public DateTime LastSeen;
        public double   PlayMinutes;
        public string   Role;
        public string   House;
        public string   Bed;
        public string   Floor;
        public JToken   Appearance;
        public Vector2? Pos;
        public bool     Dead;
        public DateTime? JailedUntil;

        /// <summary>
        /// Sections and SectionOrder hold the same keys. SetSection keeps them in step, and writing
        /// to Sections directly would leave a key out of the order.
        /// </summary>
        public readonly Dictionary<string, JToken> Sections = new Dictionary<string, JToken>(StringComparer.Ordinal);
        public readonly List<string> SectionOrder = new List<string>();
        public JObject Instances = new JObject();
        public JObject Extra = new JObject();

        // what a body carries only for the moment it died in
        static readonly string[] DeathOnly = { "p", "dir", "crouch", "dead", "stamina", "on" };

        public static CharacterRecord New(string account, string name, DateTime utcNow)
            => new CharacterRecord { Account = account, Name = name ?? "", Created = utcNow, LastSeen = utcNow };

        public JToken Section(string key)
        {
            // A null key gives null rather than the exception Dictionary would throw.
            if (key == null || !Sections.TryGetValue(key, out var data)) return null;
            return data;
        }

        /// <summary>
        /// Sets a section; a null or JSON null removes it. New sections go to the end of the order.
        /// </summary>
        public void SetSection(string key, JToken data)
        {
            if (key == null) return;
            if (data == null || data.Type == JTokenType.Null)
            {
                // Removing a key that is not there changes nothing.
                if (Sections.Remove(key)) SectionOrder.Remove(key);
                return;
            }
            // Replacing an existing section keeps its place in the order.
            if (!Sections.ContainsKey(key)) SectionOrder.Add(key);
            Sections[key] = data;
        }

        /// <summary>
        /// The same character alive again: no place, no floor, no hunger, and a body without
        /// its stats, its damage and what it held at the moment of death.
        /// </summary>
        public CharacterRecord NewLife()
        {
            // Everything mutable is deep-cloned, so the new life shares no JSON with the dead
            // record.
            var life = new CharacterRecord
            {
                Account     = Account,
                Name        = Name,
                Created     = Created,
                LastSeen    = LastSeen,
                PlayMinutes = PlayMinutes,
                Role        = Role,
                House       = House,
                Bed         = Bed,
                Floor       = null,
                Appearance  = Appearance?.DeepClone(),
                Pos         = null,
                Dead        = false,
                JailedUntil = JailedUntil,
                Instances   = (JObject)Instances.DeepClone(),
                Extra       = (JObject)Extra.DeepClone(),
            };
            foreach (var key in SectionOrder)
            {
                var data = Section(key);
                // Hunger is dropped entirely rather than reset.
                if (data == null || key == "hunger") continue;
                data = data.DeepClone();
                // Only parts that are objects are cleaned. Other values in the body are kept as
                // they are.
                if (key == "body" && data is JObject body)
                {
                    body.Remove("CharacterStats");
                    body.Remove("Damagable");
                    foreach (var part in body)
                        if (part.Value is JObject fields)
                            foreach (var name in DeathOnly) fields.Remove(name);
                }
                // life starts empty, so SetSection rebuilds the same order.
                life.SetSection(key, data);
            }
            return life;
        }
    }
}
