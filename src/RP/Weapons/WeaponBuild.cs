using System;
using System.Collections.Generic;
using System.Text;
using RP.Items;
using RP.Util;

namespace RP.Weapons
{
    /// <summary>A part set worked together at an anvil: a sword (a blade, a guard, a grip and a
    /// pommel - a scabbard an option of its own) or a hafted weapon (a head on a haft). Whether the
    /// parts fit is judged by <see cref="WeaponRules"/>; a sword's picture is composed by
    /// <see cref="WeaponComposer"/>.</summary>
    /// <remarks>
    /// <para><b>Record</b> (<see cref="ToBytes"/>, v1):</para>
    /// <code>
    /// version (1 byte), kind (1 byte: Sword or Hafted)
    /// then for every slot of the kind, in <see cref="SlotsOf"/> order:
    ///   a set part: its id through the id table, then its tag
    ///   an empty option: VarU 0 and an empty Str
    /// </code>
    /// The text form (<see cref="ToText"/>) is <c>slot:part[@tag]</c> pairs joined with <c>|</c>.
    /// </remarks>
    public sealed class WeaponBuild : IEquatable<WeaponBuild>
    {
        /// <summary>
        /// FromBytes refuses every other version byte, so raising this leaves records written under
        /// the old one unreadable.
        /// </summary>
        public const byte Version = 1;

        /// <summary>How the parts go together - and which picture they make.</summary>
        public BuildKind Kind;

        /// <summary>
        /// ToText and ToBytes write only the slots of Kind; the rest are never written.
        /// </summary>
        public PartRef Blade, Guard, Grip, Pommel, Scabbard;
        public PartRef Head, Haft;

        /// <summary>A sword assembled of these parts.</summary>
        public static WeaponBuild Sword(PartRef blade, PartRef guard, PartRef grip, PartRef pommel,
                                        PartRef scabbard = default)
            => new WeaponBuild
            {
                Kind = BuildKind.Sword, Blade = blade, Guard = guard, Grip = grip,
                Pommel = pommel, Scabbard = scabbard
            };

        /// <summary>A hafted weapon set on this haft.</summary>
        public static WeaponBuild Hafted(PartRef head, PartRef haft)
            => new WeaponBuild { Kind = BuildKind.Hafted, Head = head, Haft = haft };

        /// <summary>The part the quality and the value belong to: the blade of a sword, the head of a
        /// hafted weapon.</summary>
        public PartRef Main => Kind == BuildKind.Hafted ? Head : Blade;

        /// <summary>Whether a sword carries its scabbard (its own option; a hafted weapon never does).</summary>
        public bool HasScabbard => Kind == BuildKind.Sword && Scabbard.IsSet;

        /// <summary>The quality of the main part, 0-100; 50 when its tag holds none.</summary>
        public int Quality => Main.Tag.QualityOr(50);

        /// <summary>Whether the main part's tag marks it as iron.</summary>
        public bool Iron => Main.Tag.IsIron;

        /// <summary>Whether the main part's tag marks it as brittle.</summary>
        public bool Brittle => Main.Tag.IsBrittle;

        /// <summary>The maker recorded in the main part's tag.</summary>
        public ulong Maker => Main.Tag.Maker;

        /// <summary>What the pictures are told apart by: the ids of every part, the scabbard's only
        /// when the sword carries one.</summary>
        public string LookKey => Kind == BuildKind.Hafted
            ? Head.Id + "+" + Haft.Id
            : Blade.Id + "." + Guard.Id + "." + Grip.Id + "." + Pommel.Id + (HasScabbard ? "." + Scabbard.Id : "");

        /// <summary>A part by the slot it sits in; an empty part for an unknown slot. Writing one
        /// sets it; writing an unknown slot is ignored.</summary>
        public PartRef this[PartSlot slot]
        {
            get => slot switch
            {
                PartSlot.Blade => Blade,
                PartSlot.Guard => Guard,
                PartSlot.Grip => Grip,
                PartSlot.Pommel => Pommel,
                PartSlot.Scabbard => Scabbard,
                PartSlot.Head => Head,
                PartSlot.Haft => Haft,
                _ => default
            };
            set
            {
                switch (slot)
                {
                    case PartSlot.Blade: Blade = value; break;
                    case PartSlot.Guard: Guard = value; break;
                    case PartSlot.Grip: Grip = value; break;
                    case PartSlot.Pommel: Pommel = value; break;
                    case PartSlot.Scabbard: Scabbard = value; break;
                    case PartSlot.Head: Head = value; break;
                    case PartSlot.Haft: Haft = value; break;
                }
            }
        }

        // -- the build <-> text form -----------------------------------------------------------

        /// <summary>The slots a kind is assembled in, in the order the text form lists them.</summary>
        public static PartSlot[] SlotsOf(BuildKind kind)
            => kind == BuildKind.Hafted
                ? new[] { PartSlot.Head, PartSlot.Haft }
                : new[] { PartSlot.Blade, PartSlot.Guard, PartSlot.Grip, PartSlot.Pommel, PartSlot.Scabbard };

        /// <summary>A slot's name in the text form - its name, lower case.</summary>
        public static string NameOf(PartSlot slot) => slot.ToString().ToLowerInvariant();

        /// <summary>The slot a name names; a trailing <c>?</c> is ignored.</summary>
        public static bool TrySlot(string name, out PartSlot slot)
        {
            // A trailing '?' is dropped first, so "scabbard?" names the scabbard. A null name
            // matches no slot.
            if (name != null && name.EndsWith("?", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 1);
            // Names are matched ordinally against the lower-case names, so "Blade" names no slot.
            foreach (PartSlot s in (PartSlot[])Enum.GetValues(typeof(PartSlot)))
                if (string.Equals(NameOf(s), name, StringComparison.Ordinal)) { slot = s; return true; }
            // This value only satisfies the out parameter; a false return is what says no slot was
            // found.
            slot = PartSlot.Blade;
            return false;
        }

        /// <summary>Read the parts an anvil worked together off, by slot name.</summary>
        /// <remarks>Null when there is neither a blade nor a head, or both. Which kind it makes is
        /// decided by which of the two it has.</remarks>
        public static WeaponBuild FromParts(IReadOnlyDictionary<string, ItemStack> parts)
        {
            if (parts == null) return null;
            var b = new WeaponBuild();
            foreach (var kv in parts)
                if (TrySlot(kv.Key, out PartSlot slot) && !string.IsNullOrEmpty(kv.Value.Id))
                    b[slot] = new PartRef(kv.Value.Id, kv.Value.Tag);
            // Equal means both a blade and a head, or neither.
            if (b.Blade.IsSet == b.Head.IsSet) return null;
            b.Kind = b.Blade.IsSet ? BuildKind.Sword : BuildKind.Hafted;
            return b;
        }

        /// <summary><c>slot:part[@tag]</c> pairs joined with <c>|</c>, the slots in <see cref="SlotsOf"/>
        /// order, empty options left out.</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            foreach (PartSlot slot in SlotsOf(Kind))
            {
                PartRef r = this[slot];
                // An unset part is left out, so an empty scabbard writes nothing.
                if (!r.IsSet) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(NameOf(slot)).Append(':').Append(r.Id);
                // The tag's text goes after '@'. It must read back through ItemTag.Parse for
                // TryParse to return the same build.
                if (!r.Tag.IsNone) sb.Append('@').Append(r.Tag);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The text form is how error messages elsewhere name a build.
        /// </summary>
        public override string ToString() => ToText();

        /// <summary>The build a <see cref="ToText">text form</see> names.</summary>
        /// <exception cref="FormatException">What is wrong with it.</exception>
        public static WeaponBuild Parse(string text)
        {
            if (!TryParse(text, out WeaponBuild b, out string why))
                throw new FormatException("weapon build '" + text + "': " + why);
            return b;
        }

        /// <summary>The no-throw form Parse uses; <paramref name="why"/> tells what is wrong.</summary>
        public static bool TryParse(string text, out WeaponBuild build, out string why)
        {
            build = null; why = null;
            if (string.IsNullOrWhiteSpace(text)) { why = "empty"; return false; }
            var b = new WeaponBuild();
            var seen = new HashSet<PartSlot>();
            // An empty piece, as from "||" or a trailing '|', has no colon and fails as "not a
            // slot".
            foreach (string piece in text.Split('|'))
            {
                int colon = piece.IndexOf(':');
                // A colon at 0 means an empty slot name, and no colon means no slot at all.
                if (colon <= 0 || !TrySlot(piece.Substring(0, colon), out PartSlot slot)) { why = "not a slot: '" + piece + "'"; return false; }
                // Duplicates are found after the '?' is dropped, so "scabbard" and "scabbard?"
                // together count as the scabbard twice.
                if (!seen.Add(slot)) { why = "the " + NameOf(slot) + " twice"; return false; }
                string name = piece.Substring(colon + 1);
                int at = name.IndexOf('@');
                // Only the first '@' splits; everything after it is handed to ItemTag.Parse.
                string id = at < 0 ? name : name.Substring(0, at);
                // The id may hold none of the separators, so the first ':' of a piece always
                // belongs to the slot.
                if (id.Length == 0 || id.IndexOfAny(new[] { ' ', ':', '@', '|' }) >= 0) { why = "bad part id in '" + piece + "'"; return false; }
                ItemTag tag = ItemTag.None;
                if (at >= 0)
                    try { tag = ItemTag.Parse(name.Substring(at + 1)); }
                    catch (Exception e) when (e is FormatException || e is OverflowException) { why = "bad tag in '" + piece + "': " + e.Message; return false; }
                b[slot] = new PartRef(id, tag);
            }
            bool anySword = b.Blade.IsSet, anyHafted = b.Head.IsSet;
            if (anySword == anyHafted) { why = anySword ? "both a blade and a head" : "neither a blade nor a head"; return false; }
            b.Kind = anySword ? BuildKind.Sword : BuildKind.Hafted;
            // No slot outside the kind's own.
            foreach (PartSlot slot in seen)
                if (Array.IndexOf(SlotsOf(b.Kind), slot) < 0) { why = "a " + NameOf(slot) + " on a " + b.Kind.ToString().ToLowerInvariant(); return false; }
            build = b;
            return true;
        }

        // -- the build <-> record --------------------------------------------------------------

        /// <summary>The record of the build (see the remarks above).</summary>
        public byte[] ToBytes(IdTable ids)
        {
            var w = new ByteWriter(24);
            w.Byte(Version);
            w.Byte((byte)Kind);
            // SlotsOf order is the record's layout as well as the text order. Changing it makes
            // existing records load parts into the wrong slots.
            foreach (PartSlot slot in SlotsOf(Kind))
            {
                PartRef r = this[slot];
                if (!r.IsSet)
                {
                    w.VarU(0UL);
                    w.Str("");
                }
                else
                {
                    // The id goes through the table, so a record reads back only with a table that
                    // maps ids the same way.
                    ids.Write(w, r.Id);
                    r.Tag.Write(w);
                }
            }
            return w.ToArray();
        }

        /// <summary>The build a record holds.</summary>
        /// <exception cref="FormatException">What is wrong with it.</exception>
        public static WeaponBuild FromBytes(byte[] data, IdTable ids)
        {
            // Fewer than two bytes cannot hold the version and the kind.
            if (data == null || data.Length < 2)
                throw new FormatException("weapon build: too short");
            var r = new ByteReader(data, 0, -1);
            byte version = r.Byte();
            if (version != Version)
                throw new FormatException("weapon build: unknown version " + version);
            var kind = (BuildKind)r.Byte();
            // Any other kind byte is refused, so a record never yields a build of a third kind.
            if (kind != BuildKind.Sword && kind != BuildKind.Hafted)
                throw new FormatException("weapon build: unknown kind " + (byte)kind);
            var b = new WeaponBuild { Kind = kind };
            foreach (PartSlot slot in SlotsOf(kind))
            {
                string id = ids.Read(r);
                if (!string.IsNullOrEmpty(id))
                    b[slot] = new PartRef(id, ItemTag.Read(r));
            }
            // Leftover bytes are an error, not ignored.
            if (!r.AtEnd)
                throw new FormatException("weapon build: " + (data.Length - r.Position) + " bytes left over");
            // Only the main part is required here. A sword with no guard still loads, and whether
            // it fits is for WeaponRules.Check to judge.
            if (!b.Main.IsSet)
                throw new FormatException("weapon build: no " + (kind == BuildKind.Hafted ? "head" : "blade"));
            return b;
        }

        /// <summary>A copy to change.</summary>
        public WeaponBuild Clone() => (WeaponBuild)MemberwiseClone();

        /// <summary>
        /// All seven slots are compared, including those outside the kind.
        /// </summary>
        public bool Equals(WeaponBuild o)
            => o != null && Kind == o.Kind && Blade.Equals(o.Blade) && Guard.Equals(o.Guard) && Grip.Equals(o.Grip)
               && Pommel.Equals(o.Pommel) && Scabbard.Equals(o.Scabbard) && Head.Equals(o.Head) && Haft.Equals(o.Haft);

        public override bool Equals(object obj) => obj is WeaponBuild o && Equals(o);

        /// <summary>
        /// Equal builds give equal text, so equal hashes. Builds that differ only outside their
        /// kind share a hash while being unequal, which the hash contract allows.
        /// </summary>
        public override int GetHashCode() => ToText().GetHashCode();
    }
}
