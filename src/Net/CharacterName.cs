using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Player;

namespace Net
{
    /// <summary>Players' displayed names, in one place.</summary>
    public static class CharacterName
    {
        /// <summary>
        /// Names is keyed by account, ignoring case. Holders is keyed by Key(name), which is
        /// already lowercase, so Ordinal is enough.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Holders = new Dictionary<string, string>(System.StringComparer.Ordinal);
        private static string _mine;

        public const string Accented = "áäčďéěíĺľňóôöŕřšťúůüýžàèìòùÁÄČĎÉĚÍĹĽŇÓÔÖŔŘŠŤÚŮÜÝŽÀÈÌÒÙ";
        /// <summary>
        /// Must keep the same length and order as Accented: each accented character maps to the
        /// plain one at its index.
        /// </summary>
        private const string Plain =   "aacdeeillnooorrstuuuyzaeiouAACDEEILLNOOORRSTUUUYZAEIOU";

        /// <summary>Bumped whenever the names change, so a displayed name knows to refresh.</summary>
        public static int Version { get; private set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _mine = null;
            Names.Clear();
            Holders.Clear();
            Version = 0;
            // Removed first, so repeated resets leave a single subscription.
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        /// <summary>A finished game's name is no one's but that finished game's.</summary>
        private static void RoleChanged(Role role)
        {
            if (role == Role.Offline) _mine = null;
        }

        /// <summary>A slot's current name: its made one where it has one, else the one it set.</summary>
        public static string Of(PlayerSlot slot) => Made(slot) is { Length: > 0 } made ? made : (slot?.Name ?? "");

        /// <summary>A slot's accepted name, or null where it has none.</summary>
        /// <remarks>Where this process decides, it reads the saved record, else the names it has seen; a client knows only its own player's.</remarks>
        public static string Made(PlayerSlot slot)
        {
            if (slot == null) return null;
            if (!Authority.Decides) return slot.IsLocal ? _mine : null;
            // A saved record decides alone. If its name is not made, the names seen are not
            // consulted.
            if (Persist.CharacterStore.Of(slot) is { } saved) return IsMade(saved) ? saved.Name : null;
            return !string.IsNullOrEmpty(slot.Account) && Names.TryGetValue(slot.Account, out var named) ? named : null;
        }

        /// <summary>The name of whoever is under this body, where that person still holds a slot.</summary>
        public static string OfBody(Character body)
        {
            if (body is null) return null;
            var slot = Roster.ByBody(body);
            // Elsewhere a client knows another player only by his networked body's name. A blank
            // one falls back to the slot's own name, or null when there is no slot.
            if (slot != null && (Authority.Decides || slot.IsLocal) && Of(slot).Length > 0) return Of(slot);
            var named = Bodies.NetBody.Of(body)?.PlayerName;
            return string.IsNullOrWhiteSpace(named) ? slot?.Name : named;
        }

        /// <summary>The name an account goes by: its slot's if it has one, else its saved record's, else the one seen.</summary>
        public static string OfAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            if (Roster.ByAccount(account) is { } slot) return Of(slot);
            if (Persist.CharacterStore.Of(account) is { } saved && IsMade(saved)) return saved.Name;
            return Names.TryGetValue(account, out var named) ? named : null;
        }

        /// <summary>Accepted, rather than the Steam profile name a character is filled with until he makes one.</summary>
        public static bool IsMade(Persist.CharacterRecord r) => r != null && !string.IsNullOrEmpty(r.Name) && r.Appearance is JObject app && app["made"] != null;

        /// <summary>Where the Steam name sits, by whether the character's own name has been accepted: the very first name a character is given is the profile's, and counts as nothing until he makes one.</summary>
        public static void Steam(Persist.CharacterRecord r, string steam)
        {
            if (r == null || string.IsNullOrEmpty(steam)) return;
            // Once the name is made, the Steam name goes into Extra and the chosen name is left
            // alone.
            if (IsMade(r)) r.Extra["steam"] = steam;
            else r.Name = steam;
        }

        /// <summary>Who holds this name among those already known, or null.</summary>
        public static string Holder(string name) => Key(name).Length > 0 && Holders.TryGetValue(Key(name), out var account) ? account : null;

        /// <summary>Recorded as seen, so a name can be refused while its holder is away.</summary>
        public static void Known(string account, string name)
        {
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(name)) return;
            if (Names.TryGetValue(account, out var old))
            {
                // The exact same name changes nothing and does not bump Version. "Ann" to "ann" is
                // a change, though it keeps the same key.
                if (old == name) return;
                // The old key is released only if this account still holds it; another account may
                // have taken it since.
                if (Holders.TryGetValue(Key(old), out var held) && string.Equals(held, account, System.StringComparison.OrdinalIgnoreCase)) Holders.Remove(Key(old));
            }
            Names[account] = name;
            // The last one seen takes the key, so "Jana" and "jána" cannot have different holders.
            Holders[Key(name)] = account;
            Version++;
        }

        /// <summary>This machine's own player's name.</summary>
        public static void Mine(string name)
        {
            // Empty is stored as null, so Made reports no name.
            _mine = string.IsNullOrEmpty(name) ? null : name;
            Version++;
        }

        /// <summary>The names seen so far, for saving. Null when there are none.</summary>
        public static JToken Capture()
        {
            if (Names.Count == 0) return null;
            var table = new JObject();
            foreach (var pair in Names) table[pair.Key] = pair.Value;
            return new JObject { ["names"] = table };
        }

        public static void Restore(JToken data)
        {
            Names.Clear();
            Holders.Clear();
            // Tables are cleared and Version bumped before the data is checked, so bad data leaves
            // no names.
            Version++;
            if (!(data is JObject dict) || !(dict["names"] is JObject table)) return;
            // Values that are not strings are skipped. Each entry goes through Known, which
            // rebuilds Holders.
            foreach (var pair in table.Properties()) if (pair.Value.Type == JTokenType.String) Known(pair.Name, (string)pair.Value);
        }

        /// <summary>A Latin script letter: the alphabet and its accents.</summary>
        public static bool Letter(char c)
            => (uint)((c | 0x20) - 'a') <= 'z' - 'a' || Accented.IndexOf(c) >= 0;

        /// <summary>The form two names are compared by: case and accents stripped, anything else than a letter dropped.</summary>
        public static string Key(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var key = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                int i = Accented.IndexOf(c);
                char plain = i >= 0 ? Plain[i] : c;
                // Letters outside the table, digits and punctuation are dropped, e.g. "Žofia-Ann
                // 2" becomes "zofiaann".
                if ((plain >= 'A' && plain <= 'Z') || (plain >= 'a' && plain <= 'z')) key.Append(char.ToLowerInvariant(plain));
            }
            return key.ToString();
        }
    }
}
