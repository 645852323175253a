using System;
using UnityEngine;

namespace Modes.Battle
{
    // Everything of the battle that was written into the Inspector: who is fighting, what
    // they are wearing, where they stand and what a man of their kind is like. Loaded from
    // Resources through the mod loader.
    [CreateAssetMenu(fileName = "Roster", menuName = "Black Autumn/Battle Roster")]
    public sealed class BattleRoster : ScriptableObject
    {
        static BattleRoster _loaded;

        /// <summary>
        /// Cached after the first successful load. A failed load leaves _loaded null, so every
        /// later read tries the load again.
        /// </summary>
        public static BattleRoster Loaded =>
            _loaded != null ? _loaded : _loaded = Modding.ModResources.Load<BattleRoster>("Battle/Roster");

        public Unit[] units = new Unit[0];

        // A man is what the thinking is built out of: how good he is and the mind
        // behind him.
        [Serializable]
        public struct Traits
        {
            [Range(0f, 1f)] public float skill;
            [Range(0f, 1f)] public float courage;
            [Range(0f, 1f)] public float aggression;
            [Range(0f, 1f)] public float discipline;
            [Range(0f, 1f)] public float awareness;
            [Range(0f, 1f)] public float loyalty;
            [Range(0f, 1f)] public float chivalry;
            [Range(0f, 1f)] public float variety;

            /// <summary>
            /// Must equal the number of axes, the indexer cases and the length of Names; a new axis
            /// needs all four.
            /// </summary>
            public const int Count = 8;

            // Indexed by number so the axes can be walked in a loop, and so the order
            // is set once.
            public float this[int i]
            {
                // Any index outside 0-6, negative or past 7, reads variety rather than throwing.
                get => i switch
                {
                    0 => skill,   1 => courage,   2 => aggression, 3 => discipline,
                    4 => awareness, 5 => loyalty, 6 => chivalry,  _ => variety,
                };
                set
                {
                    // Range bounds only the Inspector; values set in code are clamped here too, so
                    // 1.4 is stored as 1 and -0.2 as 0.
                    value = Mathf.Clamp01(value);
                    switch (i)
                    {
                        case 0: skill      = value; break;
                        case 1: courage    = value; break;
                        case 2: aggression = value; break;
                        case 3: discipline = value; break;
                        case 4: awareness  = value; break;
                        case 5: loyalty    = value; break;
                        case 6: chivalry   = value; break;
                        default: variety   = value; break;
                    }
                }
            }

            /// <summary>
            /// Same order as the indexer, so Names[i] labels this[i].
            /// </summary>
            public static readonly string[] Names =
            {
                "Skill", "Courage", "Aggression", "Discipline",
                "Awareness", "Loyalty", "Chivalry", "Variety"
            };
        }

        [Serializable]
        public sealed class Unit
        {
            public string id;
            public string name;

            [Tooltip("What they wear and fight with: a kit in Resources/Kits (NpcKit).")]
            public string kit;

            [Tooltip("Where they stand drawn up: lower is nearer the front. Bowmen at the back.")]
            public int rank;

            [Tooltip("How such a man really fights.")]
            public Traits traits;
        }
    }
}
