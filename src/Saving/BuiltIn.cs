/*
 * Registers every section the game saves with Saves, plus the SaveWorld adapters for scene
 * objects, each as a pair of a capture delegate that returns a JToken and a restore delegate that
 * reads one back, tied to a SavePhase. Global state (story flags, quests, dialogue memory, purse,
 * clock, weather, blocks, tracked quest) is read from and written to static or singleton owners.
 * The four world stores share the "rpworld" section: it is registered once per phase, and the
 * phase index 0, 1 or 2 is passed on to each store's Restore.
 */
using System.Collections.Generic;
using Animals;
using Dialogue;
using Environment;
using Games;
using Interaction;
using Player;
using Story;
using UI.Pixel;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vector2 = UnityEngine.Vector2;

namespace Saving
{
    /// <summary>
    /// Everything the game's own files store, registered as save sections, and the adapters that give
    /// scene-owned behaviour a place in the save.
    /// </summary>
    internal static class BuiltIn
    {
        /// <summary>
        /// Section key shared by the Early, Late and Final registrations.
        /// </summary>
        private const string RpPieces = "rpworld";

        /// <summary>
        /// Only stores of Stores.World with one of these keys go in the shared section, on both
        /// save and load.
        /// </summary>
        private static readonly string[] RpKeys = { "campfires", "traps", "builds", "stations" };

        /// <summary>
        /// The four world stores, saved together under one section.
        /// </summary>
        private static JToken SaveRpPieces()
        {
            // Keyed by store key, e.g. {"campfires": ..., "traps": ...}; a store whose Capture
            // returns null gets no key.
            JObject all = new JObject();
            foreach (IStoreSection s in Stores.World)
            {
                if (System.Array.IndexOf(RpKeys, s.Key) < 0)
                {
                    continue;
                }
                JToken d = s.Capture();
                if (d != null)
                {
                    all[s.Key] = d;
                }
            }
            // When no listed store captured anything, null is returned rather than an empty
            // object.
            return all.Count > 0 ? all : (JToken)null;
        }

        /// <summary>
        /// The phase given here reaches each store's Restore unchanged, so a store can do different
        /// work at 0, 1 and 2.
        /// </summary>
        private static void LoadRpPieces(JToken data, int phase)
        {
            if (!(data is JObject all))
            {
                return;
            }
            foreach (IStoreSection s in Stores.World)
            {
                // A key missing from the data is skipped, and so is any store outside RpKeys, even
                // if the data carries its key.
                if (all[s.Key] == null || System.Array.IndexOf(RpKeys, s.Key) < 0)
                {
                    continue;
                }
                try
                {
                    s.Restore(all[s.Key], phase);
                }
                // One corrupt store must not skip the rest.
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static void Register()
        {
            Saves.Section("flags", StoryFlags.Capture, StoryFlags.Restore, SavePhase.Early);
            Saves.Section("quests", QuestLog.Capture, QuestLog.Restore, SavePhase.Early);

            // Variables, visits and picked choices, as one section.
            Saves.Section("dialogue", SaveDialogue, LoadDialogue, SavePhase.Early);
            Saves.Section("purse", SavePurse, LoadPurse, SavePhase.Final);

            // With no clock instance, capture yields null and restore does nothing; weather below
            // follows the same rule.
            Saves.Section("clock", () => World.WorldClock.Instance == null ? null : World.WorldClock.Instance.Capture(),
                d => { if (World.WorldClock.Instance != null) { World.WorldClock.Instance.Restore(d); } }, SavePhase.Early);
            Saves.Section("weather", () => World.WeatherSystem.Instance == null ? null : World.WeatherSystem.Instance.Capture(),
                d => { if (World.WeatherSystem.Instance != null) { World.WeatherSystem.Instance.Restore(d); } }, SavePhase.Early);

            Saves.Section("blocks", Saves.SaveBlocks, Saves.LoadBlocks, SavePhase.Early);

            // The world stores are restored over three phases; only the first one captures.
            Saves.Section(RpPieces, SaveRpPieces, d => LoadRpPieces(d, 0), SavePhase.Early);
            // These two registrations capture nothing; they only hand phase 1 (Late) and phase 2
            // (Final) to the stores.
            Saves.Section(RpPieces, () => null, d => LoadRpPieces(d, 1), SavePhase.Late);
            Saves.Section(RpPieces, () => null, d => LoadRpPieces(d, 2), SavePhase.Final);

            // Content.Quest returns null for an empty or unknown id, so a quest that no longer
            // resolves is tracked as null.
            Saves.Section("tracked", () => (JToken)Content.Id(Hud.Tracked),
                d => Hud.Track(Content.Quest((string)d)), SavePhase.Final);

            // SaveWorld adapters: scene-owned behaviour keeps its public fields in the save.
            SaveWorld.Adapt<global::Interaction.Lock>("lock", SavePhase.Early, l => (JToken)l.locked,
                (l, d) => { if (!(bool)d) { l.Unlock(); } else { l.Relock(); } });
            // The gate's barred flag is stored as a single bool.
            SaveWorld.Adapt<FenceGate>("gate", SavePhase.Early, g => (JToken)g.barred,
                (g, d) => g.barred = (bool)d);
            // Stored as [barredOut, barredIn, barred].
            SaveWorld.Adapt<WallGate>("wallgate", SavePhase.Early,
                g => new JArray(g.barredOut, g.barredIn, g.barred),
                (g, d) => { g.barredOut = (bool)d[0]; g.barredIn = (bool)d[1];
                    // A two-element array leaves barred unchanged.
                    if (d is JArray a && a.Count > 2) { g.barred = (bool)a[2]; } });
            // Stored as the position turned into a token by Saves.Vec.
            SaveWorld.Adapt<Horse>("horse", SavePhase.Early, h => Saves.Vec(h.transform.position),
                (h, d) => { Vector2 p = Saves.Vec(d); h.transform.position = p;
                    // The Rigidbody2D position is set as well, when there is one, so the body and
                    // the transform agree on the saved point.
                    if (h.TryGetComponent(out Rigidbody2D rb)) { rb.position = p; } });

            // Late, and null from SaveSchedule when the timetable is running normally.
            SaveWorld.Adapt<NpcSchedule>("schedule", SavePhase.Late, SaveSchedule, LoadSchedule);

            // Late: weapons already on a stand are dropped before the saved ones are taken back onto it.
            SaveWorld.Adapt<WeaponRack>("rack", SavePhase.Late, SaveRack, LoadRack);
        }

        // ---- conversation memory ------------------------------------------------------------------

        // Values carry their own type - Number, Bool, Text are all the conversations have.
        private static JToken SaveDialogue()
        {
            // A value whose Kind is none of the three cases below is left out of the save.
            DialogueMemory memory = DialogueManager.Memory;
            JObject variables = new JObject();
            foreach (var kv in memory.Variables)
            {
                switch (kv.Value.Type)
                {
                    case DialogueValue.Kind.Number: variables[kv.Key] = kv.Value.AsNumber; break;
                    case DialogueValue.Kind.Bool: variables[kv.Key] = kv.Value.AsBool; break;
                    case DialogueValue.Kind.Text: variables[kv.Key] = kv.Value.AsText; break;
                }
            }
            JObject visits = new JObject();
            foreach (var kv in memory.Visits)
            {
                visits[kv.Key] = kv.Value;
            }
            return new JObject
            {
                ["vars"] = variables,
                ["visits"] = visits,
                ["picked"] = new JArray(memory.Picked),
            };
        }

        private static void LoadDialogue(JToken d)
        {
            DialogueMemory memory = DialogueManager.Memory;
            // Cleared first, so variables, visits and picks that are not in the save do not carry
            // over from the current session.
            memory.Clear();
            if (d["vars"] is JObject vars)
            {
                foreach (var kv in vars)
                {
                    // The kind comes from the JSON token: a string becomes Text, a boolean becomes
                    // Bool, and any other token is read as a number.
                    memory.Variables[kv.Key] = kv.Value.Type == JTokenType.String ? DialogueValue.Of((string)kv.Value)
                        : kv.Value.Type == JTokenType.Boolean ? DialogueValue.Of((bool)kv.Value)
                        : DialogueValue.Of((double)kv.Value);
                }
            }
            if (d["visits"] is JObject visits)
            {
                foreach (var kv in visits)
                {
                    memory.Visits[kv.Key] = (int)kv.Value;
                }
            }
            if (d["picked"] is JArray picked)
            {
                foreach (JToken one in picked)
                {
                    memory.Picked.Add((string)one);
                }
            }
        }

        // ---- purse --------------------------------------------------------------------------------

        private static JToken SavePurse()
        {
            // Dice are stored by name and looked up again with Die.Named on load.
            JArray dice = new JArray();
            foreach (Die die in Gambler.Loose)
            {
                dice.Add(die.Name);
            }
            return new JObject
            {
                ["loose"] = Money.Loose,
                ["dice"] = dice,
                ["deck"] = Gambler.Deck == null ? null : (JToken)Gambler.Deck.Name,
            };
        }

        private static void LoadPurse(JToken d)
        {
            // Older saves keep "coins" instead; they are given back four to the coin.
            Money.Loose = ((int?)d["loose"]).GetValueOrDefault();
            // The coins are added on top of Loose, e.g. "coins": 3 gives Money.Give(12, null); a
            // zero or negative count gives nothing.
            int? coins = (int?)d["coins"];
            if (coins.HasValue)
            {
                if (coins.Value > 0)
                {
                    Money.Give(coins.Value * 4, null);
                }
            }
            // Names that Die.Named does not resolve are dropped silently.
            Gambler.Loose.Clear();
            if (d["dice"] is JArray dice)
            {
                foreach (JToken one in dice)
                {
                    Die die = Die.Named((string)one);
                    if (die != null)
                    {
                        Gambler.Loose.Add(die);
                    }
                }
            }
            string deck = (string)d["deck"];
            // Reset first, so a saved deck name that matches no CardDeck leaves no deck; if
            // several decks share the name, the last one wins.
            Gambler.Deck = null;
            foreach (CardDeck candidate in CardDeck.All)
            {
                if (candidate.Name == deck)
                {
                    Gambler.Deck = candidate;
                }
            }
        }

        // ---- an NPC's daily timetable -------------------------------------------------------------

        // Two facts only - whether the timetable was paused, and what it is held for. Nothing at all
        // when the timetable was not interrupted.
        private static JToken SaveSchedule(NpcSchedule schedule)
        {
            // Null when the timetable is neither paused nor held, so an uninterrupted schedule
            // adds nothing to the save.
            if (!schedule.IsPaused && string.IsNullOrEmpty(schedule.Held))
            {
                return null;
            }
            return new JObject
            {
                ["paused"] = schedule.IsPaused,
                ["held"] = schedule.Held,
            };
        }

        private static void LoadSchedule(NpcSchedule schedule, JToken d)
        {
            // Holding implies pausing - a holding loop files both - so the word is what is restored.
            string held = (string)d["held"];
            // A held word restores through Hold alone, and Pause is not called as well.
            if (!string.IsNullOrEmpty(held))
            {
                schedule.Hold(held);
                return;
            }
            // The bool? read treats a missing "paused" as not paused.
            if ((bool?)d["paused"] == true)
            {
                schedule.Pause();
            }
        }

        // ---- what a weapon stand holds ------------------------------------------------------------
        //
        // Several weapons can rest on one stand, so the record is a list and the restore walks the
        // stand out of it. An empty slot writes null.
        private static JToken SaveRack(WeaponRack rack)
        {
            JArray list = new JArray();
            for (int i = 0; i < rack.slots.Length; i++)
            {
                // One entry per slot, in slot order, so index i in the list always refers to
                // slots[i].
                list.Add((JToken)SaveWorld.Ref(rack.WeaponAt(i)) ?? JValue.CreateNull());
            }
            return list;
        }

        private static void LoadRack(WeaponRack rack, JToken d)
        {
            if (!(d is JArray list))
            {
                return;
            }
            // Every weapon on the stand is discarded first, so restoring never stacks saved
            // weapons on top of ones that were already there.
            for (int i = 0; i < rack.slots.Length; i++)
            {
                WeaponPickup body = rack.WeaponAt(i);
                if (body != null)
                {
                    SaveWorld.Discard(body.gameObject);
                }
            }
            // Bounded by both lengths, e.g. three slots and a two-entry list leave the third slot
            // empty.
            for (int i = 0; i < rack.slots.Length && i < list.Count; i++)
            {
                // A slot with no transform, or a null entry, stays empty.
                if (rack.slots[i] == null || list[i].Type == JTokenType.Null)
                {
                    continue;
                }
                // The referenced object is taken to the slot's position; the WeaponPickup is then
                // searched for in its children, inactive ones included.
                GameObject found = SaveWorld.Take(list[i], rack.slots[i].position);
                WeaponPickup pickup = found != null ? found.GetComponentInChildren<WeaponPickup>(true) : null;
                if (pickup != null)
                {
                    pickup.Rack(rack.slots[i]);
                }
            }
        }
    }
}
