using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// Who may join, with what authority, and whether joining needs a
    /// key at all, written down in a <c>whitelist.json</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>{ "version": 1, "open": false,
    /// "players": [
    ///   { "account": "steam:&lt;id&gt;", "name": "&lt;name&gt;",
    ///     "roles": ["player", "helper", "gm", "admin"],
    ///     "discord": "&lt;contact&gt;", "note": "&lt;note&gt;" },
    ///   { "account": "name:&lt;name&gt;", "name": "&lt;name&gt;",
    ///     "key": "&lt;64 hex digits&gt;" } ] }</c>
    /// </para>
    /// <para>
    /// <c>key</c> is the 64-hex-digit lowercase SHA-256 of a join key;
    /// the key itself is never written down.
    /// </para>
    /// <para>
    /// The parser is strict about <b>shape</b> — an account that is not
    /// one, a key that is not a hash, a role word it does not know —
    /// because a list that silently admits less than it says is the
    /// expensive failure, and lenient about <b>presence</b>: unknown
    /// extra fields are ignored and the version key is optional.
    /// </para>
    /// </remarks>
    public sealed class Whitelist
    {
        /// <summary>The format this reader was written against. A newer
        /// number refuses to load (the file may have meant more than
        /// this reader keeps); an absent key reads as 1.</summary>
        public const int FormatVersion = 1;

        /// <summary>Every role word <see cref="TryParseRoles"/> accepts,
        /// with its flag.</summary>
        private static readonly (string Word, PlayerRoles Role)[] RoleWords =
        {
            ("player", PlayerRoles.Player),
            ("helper", PlayerRoles.Helper),
            ("gm", PlayerRoles.Gm),
            ("admin", PlayerRoles.Admin),
            ("dev", PlayerRoles.Dev)
        };

        /// <summary>One line of the file: an account and what it is
        /// granted. <c>key</c> holds the SHA-256 of the account's join
        /// key.</summary>
        /// <remarks>Note carries what the author wrote beside the
        /// player, Discord who to contact; both are only kept and
        /// written back.</remarks>
        public sealed class Entry
        {
            /// <summary>
            /// Always in normalized form, which is what the dictionary, With and the duplicate
            /// checks compare.
            /// </summary>
            public string Account { get; }
            public string Name { get; }
            /// <summary>The SHA-256 baked into the file, lowercase, or
            /// the empty string for an account that may join unkeyed.</summary>
            public string KeyHash { get; }
            public PlayerRoles Roles { get; }
            public string Discord { get; }
            public string Note { get; }

            public Entry(string account, string? name = null,
                string? keyHash = null, PlayerRoles roles = PlayerRoles.Player,
                string? discord = null, string? note = null)
            {
                if (!Accounts.TryNormalize(account, out var normal))
                    throw new ArgumentException(
                        $"\"{account}\" is not an account (steam:<id> or name:<name>)");
                if (!string.IsNullOrEmpty(keyHash) && !JoinKey.IsHash(keyHash))
                    throw new ArgumentException(
                        "A key is the 64 hex digits of a SHA-256");
                Account = normal;
                // When no name is given, a name: account shows the name taken from its own account
                // text.
                var displayName = Accounts.NormalizeName(name);
                if (displayName.Length == 0 &&
                    normal.StartsWith("name:", StringComparison.Ordinal))
                    displayName = Accounts.NormalizeName(
                        account.Trim()["name:".Length..]);
                Name = displayName;
                // Lowercased once here, so the same hash written in either case is stored
                // identically. An empty hash marks an unkeyed entry.
                KeyHash = string.IsNullOrEmpty(keyHash)
                    ? string.Empty : keyHash.ToLowerInvariant();
                // An entry never has no roles: an absent or empty roles list still admits the
                // account as a player.
                Roles = roles == PlayerRoles.None ? PlayerRoles.Player : roles;
                Discord = discord ?? string.Empty;
                Note = note ?? string.Empty;
            }

            /// <summary>The same entry carrying a new key hash.</summary>
            public Entry WithKeyHash(string? keyHash) =>
                new(Account, Name, keyHash, Roles, Discord, Note);

            /// <summary>The same entry carrying new roles.</summary>
            public Entry WithRoles(PlayerRoles roles) =>
                new(Account, Name, KeyHash, roles, Discord, Note);

            public override string ToString() =>
                $"{Account} \"{Name}\" [{RolesText(Roles)}]";
        }

        /// <summary>Whether a join needs a key at all: closed by
        /// default.</summary>
        public bool Open { get; }

        /// <summary>
        /// _entries keeps file order for ToJson, and _byAccount indexes the same Entry objects by
        /// normalized account.
        /// </summary>
        private readonly List<Entry> _entries;
        private readonly Dictionary<string, Entry> _byAccount;

        public IReadOnlyList<Entry> Entries => _entries;
        public int Count => _entries.Count;

        /// <summary>
        /// A list of the given shape. Duplicate normalized accounts are
        /// refused — two lines granting one account two things would
        /// make the grant depend on file order.
        /// </summary>
        public Whitelist(bool open, IEnumerable<Entry>? entries = null)
        {
            Open = open;
            _entries = new List<Entry>();
            _byAccount = new Dictionary<string, Entry>(StringComparer.Ordinal);
            if (entries == null) return;
            foreach (var e in entries)
            {
                // Null items are skipped rather than refused.
                if (e == null) continue;
                if (_byAccount.ContainsKey(e.Account))
                    throw new ArgumentException($"{e.Account} is listed twice");
                _byAccount.Add(e.Account, e);
                _entries.Add(e);
            }
        }

        /// <summary>No entries, closed — the list of a server with no
        /// file (or an unreadable one).</summary>
        public static Whitelist Empty() => new(open: false);

        /// <summary>The entry for an account, under
        /// <see cref="Accounts.TryNormalize"/>'s rule.</summary>
        public bool TryGet(string account, out Entry? entry)
        {
            entry = null;
            // The account is normalized before lookup, so any spelling the normalizer accepts
            // finds the entry. An account the normalizer refuses finds nothing.
            return Accounts.TryNormalize(account, out var normal)
                && _byAccount.TryGetValue(normal, out entry);
        }

        /// <summary>The same list with an entry replaced in place, or
        /// appended if the account was new. Entries keep their
        /// order.</summary>
        public Whitelist With(Entry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            var copy = new List<Entry>(_entries);
            // Entry accounts are already normalized, so plain equality finds the line to replace,
            // and the result cannot hold a duplicate.
            var at = copy.FindIndex(e => e.Account == entry.Account);
            if (at >= 0) copy[at] = entry;
            else copy.Add(entry);
            return new Whitelist(Open, copy);
        }

        /// <summary>The same list with an account's line removed;
        /// <c>this</c> when there was none.</summary>
        public Whitelist Without(string account)
        {
            if (!TryGet(account, out var entry) || entry == null) return this;
            var copy = new List<Entry>(_entries);
            // This removes that exact Entry object. The list holds each account once, so nothing
            // else goes.
            copy.Remove(entry);
            return new Whitelist(Open, copy);
        }

        /// <summary>The same list with a new <c>open</c>.</summary>
        public Whitelist WithOpen(bool open) =>
            open == Open ? this : new Whitelist(open, _entries);

        /// <summary>
        /// Parses role words, in any order and case.
        /// </summary>
        public static bool TryParseRoles(IEnumerable<string>? words,
            out PlayerRoles roles, out string? error)
        {
            roles = PlayerRoles.None;
            error = null;
            // No roles list means no roles here, and Entry then turns None into Player.
            if (words == null) return true;
            foreach (var raw in words)
            {
                // A null or blank word trims to empty, matches nothing and is refused.
                var word = (raw ?? string.Empty).Trim();
                var found = false;
                foreach (var (name, role) in RoleWords)
                {
                    if (!string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) continue;
                    // Repeating a word is harmless because the flags are or-ed.
                    roles |= role;
                    found = true;
                    break;
                }
                if (!found)
                {
                    error = $"unknown role \"{raw}\" (player, helper, gm, admin)";
                    return false;
                }
            }
            return true;
        }

        /// <summary>What a role set writes as: its words in table
        /// order, <c>none</c> for the empty one.</summary>
        public static string RolesText(PlayerRoles roles)
        {
            var sb = new StringBuilder();
            foreach (var (name, role) in RoleWords)
            {
                if ((roles & role) == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(name);
            }
            // Every Entry carries at least Player, so "none" only appears for a bare PlayerRoles
            // value.
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        /// <summary>Parses a <c>whitelist.json</c>. Fails with the
        /// reason — a list that half-read would silently grant the
        /// wrong set, which is worse than one that says no.</summary>
        public static bool TryParse(string? json, out Whitelist list, out string? error)
        {
            list = null!;
            if (!WireJson.TryLoadObject(json, out var root, out error)) return false;
            try
            {
                // An absent version reads as this format, and older numbers are accepted as they
                // are.
                var version = WireJson.Int(root, "version", FormatVersion);
                if (version > FormatVersion)
                {
                    error = $"written by a newer server (format {version}, " +
                        $"this one reads {FormatVersion})";
                    return false;
                }
                var open = WireJson.Bool(root, "open", false);

                var entries = new List<Entry>();
                // Duplicates are found on the normalized account, so two lines that normalize to
                // the same account collide.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var players = WireJson.Array(root, "players");
                for (var i = 0; players != null && i < players.Count; i++)
                {
                    var where = $"players[{i}]";
                    if (players[i] is not JObject o)
                    {
                        error = $"{where} is not an object";
                        return false;
                    }
                    var account = WireJson.Text(o, "account", null);
                    if (!Accounts.TryNormalize(account, out var normal))
                    {
                        error = $"{where}: \"{account}\" is not an account " +
                            "(steam:<id> or name:<name>)";
                        return false;
                    }
                    if (!seen.Add(normal))
                    {
                        error = $"{where}: {normal} is listed twice";
                        return false;
                    }
                    var key = WireJson.Text(o, "key", null);
                    // The key's shape is checked here, ahead of the constructor, so the message
                    // can say which line is wrong.
                    if (!string.IsNullOrEmpty(key) && !JoinKey.IsHash(key))
                    {
                        error = $"{where}: the key of {normal} is not the 64 " +
                            "hex digits of a SHA-256";
                        return false;
                    }
                    if (!TryParseRoles(WireJson.Texts(o, "roles"), out var parsed, out var rolesError))
                    {
                        error = $"{where}: {rolesError}";
                        return false;
                    }
                    // The raw account is passed rather than normal. The constructor normalizes it
                    // again and may take the display name from it.
                    entries.Add(new Entry(account, WireJson.Text(o, "name", null),
                        key, parsed, WireJson.Text(o, "discord", null),
                        WireJson.Text(o, "note", null)));
                }
                list = new Whitelist(open, entries);
                return true;
            }
            catch (FormatException e)
            {
                // FormatException comes from WireJson when a member has the wrong JSON type.
                error = e.Message;
                return false;
            }
            catch (ArgumentException e)
            {
                // ArgumentException comes from the Entry or Whitelist constructor.
                error = e.Message;
                return false;
            }
        }

        /// <summary>The file as written — a reloaded file means what
        /// the last save said.</summary>
        public string ToJson()
        {
            var players = new JArray();
            foreach (var e in _entries)
            {
                var roles = new JArray();
                // Roles are written in table order, so loading and then saving gives the same
                // text.
                foreach (var (name, role) in RoleWords)
                    if ((e.Roles & role) != 0) roles.Add(name);
                var o = new JObject
                {
                    ["account"] = e.Account,
                    ["name"] = e.Name,
                    ["key"] = e.KeyHash,
                    ["roles"] = roles
                };
                // These members appear only when set. An absent member reads back as empty, so
                // nothing is lost.
                if (e.Discord.Length > 0) o["discord"] = e.Discord;
                if (e.Note.Length > 0) o["note"] = e.Note;
                players.Add(o);
            }
            return new JObject
            {
                ["version"] = FormatVersion,
                ["open"] = Open,
                ["players"] = players
            }.ToString(Formatting.Indented);
        }
    }
}
