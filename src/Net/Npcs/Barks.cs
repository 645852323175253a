using System;
using System.Collections.Generic;
using Net.Wire;
using Player;
using UnityEngine;

// A line an NPC says crosses the wire as a reference, not a string:
//
//   set   = H(situation | temper | role | character | condition # occurrence)
//   line  = H(Trim(english line)) + "#" + identical lines before it in the set

namespace Net.Npcs
{
    /// <summary>An exact line out of a situational set, or none.</summary>
    public struct BarkRef : IEquatable<BarkRef>
    {
        public uint Set;
        public uint Line;
        public BarkRef(uint set, uint line) { Set = set; Line = line; }
        /// <summary>
        /// Set and Line hashes are never zero, so zero in either is free to mean none.
        /// </summary>
        public bool IsNone => Set == 0 || Line == 0;

        public void Write(BitWriter w) { w.U32(Set); w.U32(Line); }
        public static BarkRef Read(ref BitReader r) => new BarkRef(r.U32(), r.U32());

        public bool Equals(BarkRef o) => Set == o.Set && Line == o.Line;
        public override bool Equals(object obj) => obj is BarkRef b && Equals(b);
        public override int GetHashCode() => (int)Set * 31 + (int)Line;
    }

    /// <summary>How a set is named, and how a line inside it is.</summary>
    public static class BarkKeys
    {
        /// <summary>
        /// The situation identity before the occurrence is added. Situation, temper, role and
        /// character are trimmed and lower-cased, an empty temper or role counts as "any", and
        /// the condition is only trimmed.
        /// </summary>
        public static string Identity(string situation, string temper, string role, string character, string condition)
            => Norm(situation) + "|" + NormAny(temper) + "|" + NormAny(role) + "|"
             + Norm(character) + "|" + (condition ?? "").Trim();

        // identity + the occurrence index: one situation may yield several sets
        public static uint Set(string identity, int occurrence)
        {
            // Identity "greet|any|any|bob|x" at occurrence 0 hashes "greet|any|any|bob|x#0".
            // Identity(" Greet ", "", null, "Bob", " x ") gives that identity.
            uint h = Fnv.Hash32(identity + "#" + occurrence);
            // Zero is reserved for none.
            return h == 0 ? 1u : h;
        }
        public static uint Set(string situation, string temper, string role, string character, string condition, int occurrence)
            => Set(Identity(situation, temper, role, character, condition), occurrence);

        /// <summary>Hash of the trimmed line, with '#' and the count appended when the count is
        /// above zero. The count is <see cref="Repeat"/> - identical lines before this one.</summary>
        public static uint Line(string english) => Line(english, 0);
        public static uint Line(string english, int repeat)
        {
            string s = (english ?? "").Trim();
            // Repeat 0 hashes the bare text. In lines "Hi", "Hey", " Hi" the third hashes "Hi#1".
            uint h = Fnv.Hash32(repeat <= 0 ? s : s + "#" + repeat);
            return h == 0 ? 1u : h;
        }

        /// <summary>How many lines BEFORE this index carry the same trimmed text.</summary>
        public static int Repeat(string[] lines, int index)
        {
            string s = (lines[index] ?? "").Trim();
            int n = 0;
            for (int j = 0; j < index; j++)
                if (lines[j] != null && string.Equals(lines[j].Trim(), s, StringComparison.Ordinal)) n++;
            return n;
        }

        static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();
        // an empty temper or role counts as "any"
        static string NormAny(string s) { var n = Norm(s); return n.Length == 0 ? "any" : n; }
    }

    /// <summary>
    /// Every set of lines of one language, keyed by set id.
    /// </summary>
    public sealed class BarkIndex
    {
        readonly Dictionary<uint, string[]> _sets = new Dictionary<uint, string[]>();
        /// <summary>
        /// Counts each identity, so a second set with the same identity gets occurrence 1 and a
        /// different id.
        /// </summary>
        readonly Dictionary<string, int> _seen = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Add one set; returns the id it is referenced by.</summary>
        public uint Add(string situation, string temper, string role, string character, string condition, string[] lines)
        {
            // Rejected input returns none and does not count as an occurrence.
            if (string.IsNullOrEmpty(situation) || lines == null) return 0;
            string g = BarkKeys.Identity(situation, temper, role, character, condition);
            _seen.TryGetValue(g, out int occurrence);
            _seen[g] = occurrence + 1;
            uint id = BarkKeys.Set(g, occurrence);
            // When two sets get the same id, the first one added keeps it.
            if (!_sets.ContainsKey(id)) _sets[id] = lines;
            return id;
        }

        public string[] Lines(uint set) => _sets.TryGetValue(set, out var l) ? l : null;
        public int Count => _sets.Count;

        /// <summary>
        /// Clearing the counts means adding the same sets in the same order gives the same ids
        /// again.
        /// </summary>
        public void Clear() { _sets.Clear(); _seen.Clear(); }
    }

    /// <summary>Turns a line of a set into a wire reference, and a wire reference back into
    /// a line in this client's language.</summary>
    public static class BarkResolve
    {
        /// <summary>The reference for a line of a set: looked up in the local index when the
        /// local language is English, else in the English one.</summary>
        public static BarkRef RefOf(uint set, int index, BarkIndex english, BarkIndex local, bool localIsEnglish)
        {
            // The line hash is always taken from the English text, so a client in any language
            // makes the same reference.
            var lines = localIsEnglish ? local?.Lines(set) : english?.Lines(set);
            // The default reference is none.
            if (set == 0 || lines == null || index < 0 || index >= lines.Length || string.IsNullOrWhiteSpace(lines[index])) return default;
            return new BarkRef(set, BarkKeys.Line(lines[index], BarkKeys.Repeat(lines, index)));
        }

        /// <summary>The line a reference names: in the local language where the local set has
        /// it at the same place, else in English.</summary>
        public static string Line(in BarkRef r, BarkIndex english, BarkIndex local, bool localIsEnglish)
        {
            if (r.IsNone) return null;
            var lines = localIsEnglish ? local?.Lines(r.Set) : english?.Lines(r.Set);
            int i = IndexOf(lines, r.Line);
            if (i < 0) return null;
            if (localIsEnglish) return lines[i];
            var tr = local?.Lines(r.Set);
            // A translation is used only when the local set has the same length, so index i lines
            // up; a blank translation falls back to English.
            return tr != null && tr.Length == lines.Length && !string.IsNullOrWhiteSpace(tr[i]) ? tr[i] : lines[i];
        }

        static int IndexOf(string[] lines, uint key)
        {
            if (lines == null) return -1;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i] != null && BarkKeys.Line(lines[i], BarkKeys.Repeat(lines, i)) == key) return i;
            return -1;
        }
    }

    /// <summary>
    /// Server barks go out as references to wherever the speaker is, and every receiving
    /// client hears them as local barks.
    /// </summary>
    public static class BarkNet
    {
        static readonly BitWriter Scratch = new BitWriter(16);
        public static int Heard { get; private set; }
        public static int Sent { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Heard = 0; Sent = 0; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Removing before adding keeps a second Boot from subscribing twice.
            BarkCaller.Said -= OnSaid; BarkCaller.Said += OnSaid;
            // Event 128 is the one OnSaid sends with; the two must stay the same number.
            NetEvents.On(128, OnBark, true);
        }

        // Server only: send the line to the speaker's interest.
        static void OnSaid(NpcBrain who, BarkRef line, bool urgent, Character to)
        {
            // NpcNet.Serving gates this, so only the serving side sends, and only for NPCs with an
            // id.
            if (!NpcNet.Serving || who == null || line.IsNone) return;
            var npc = NpcNet.IdOf(who);
            if (npc.IsNone) return;
            Scratch.Reset();
            new BarkSaid { Npc = npc.Value, Line = line, Urgent = urgent, Addressee = NpcNet.IdOfAny(to) }.Write(Scratch);
            NetEvents.ToInterest(npc, 128, Scratch);
            Sent++;
        }

        static void OnBark(uint tick, ref BitReader r)
        {
            var b = BarkSaid.Read(ref r);
            var who = NpcNet.CharacterOf(b.Npc) as NpcBrain;
            if (who == null) return;
            var text = Barks.Resolve(in b.Line);
            // Heard counts only the lines that Hear accepted.
            if (text != null && BarkCaller.Hear(who, text, b.Urgent)) Heard++;
        }
    }
}
