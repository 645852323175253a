using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Net.Wire
{
    /// <summary>
    /// banlist.json: who is out for how long, and who put them there.
    ///
    /// Keyed by account token: `steam:<id>`, or `name:<name>` on a free server.
    /// A name ban is only as strong as the name - it also matches any stranger
    /// who later claims that name. Roles stay on the whitelist.
    ///
    /// Pure: no Steam, no Unity - the host reads the file, Admission asks it.
    /// </summary>
    public sealed class BanList
    {
        /// <summary>What this build writes, and the newest it reads. Unknown fields are the newer format's business and ignored.</summary>
        public const int FormatVersion = 1;

        /// <summary>One ban. A write-once data class.</summary>
        public sealed class Ban
        {
            /// <summary>An account token (steam:<id> or name:<name>), normalized on the way in.</summary>
            public string Account { get; }

            /// <summary>UTC; null for a permanent ban.</summary>
            public DateTime? Until { get; }

            public string Reason { get; }

            /// <summary>Who banned.</summary>
            public string By { get; }

            /// <summary>UTC, when the ban was made. Only for a human reading the file; <see cref="Until"/> does the comparing.</summary>
            public DateTime At { get; }

            public Ban(string account, DateTime? until, string reason, string by, DateTime at)
            {
                if (!Accounts.TryNormalize(account, out var canonical))
                    throw new ArgumentException("\"" + account + "\" is not an account (steam:<id> or name:<name>)");
                Account = canonical;
                // Local times are converted; unspecified ones are taken as UTC as they stand.
                Until = until.HasValue ? Utc(until.Value) : (DateTime?)null;
                Reason = reason ?? string.Empty;
                By = by ?? string.Empty;
                At = Utc(at);
            }

            /// <summary>A permanent ban (<see cref="Until"/> null) stays active forever; a timed one expires exactly at <see cref="Until"/>.</summary>
            public bool Active(DateTime nowUtc) => !Until.HasValue || Until.Value > Utc(nowUtc);

            /// <summary>The reason a player sees when refused.</summary>
            public string Describe() => string.Format(CultureInfo.InvariantCulture, Admission.BannedReason,
                Until.HasValue ? Until.Value.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) : "further notice",
                Reason.Length > 0 ? Reason : "no reason given");
        }

        readonly List<Ban> _bans = new List<Ban>();

        public IReadOnlyList<Ban> All => _bans;
        public int Count => _bans.Count;

        /// <summary>Changes whenever a ban is added, lifted or pruned.</summary>
        public int Revision { get; private set; }

        /// <summary>Bans the account, or re-bans it with the new terms. Refuses a token that is not an account.</summary>
        public Ban Add(string account, DateTime? untilUtc, string reason, string by, DateTime nowUtc)
        {
            var ban = new Ban(account, untilUtc, reason, by, nowUtc);
            // A re-ban keeps the row where it was and replaces its terms.
            var i = _bans.FindIndex(b => b.Account == ban.Account);
            if (i >= 0) _bans[i] = ban;
            else _bans.Add(ban);
            // This moves even when the new terms equal the old, so the host rechecks anyway.
            Revision++;
            return ban;
        }

        /// <summary>Lifts a ban. True if the account was banned.</summary>
        public bool Remove(string account)
        {
            if (!Accounts.TryNormalize(account, out var canonical)) return false;
            var i = _bans.FindIndex(b => b.Account == canonical);
            if (i < 0) return false;
            _bans.RemoveAt(i);
            Revision++;
            return true;
        }

        /// <summary>Active bans only: one that ran out no longer keeps anyone out.</summary>
        public bool IsBanned(string account, DateTime nowUtc, out Ban ban)
        {
            ban = null;
            if (!Accounts.TryNormalize(account, out var canonical)) return false;
            foreach (var b in _bans)
                if (b.Account == canonical && b.Active(nowUtc)) { ban = b; return true; }
            return false;
        }

        /// <summary>Drops bans that ran out - Admission already ignores them.</summary>
        public int Prune(DateTime nowUtc)
        {
            // Revision only moves when something was dropped.
            var n = _bans.RemoveAll(b => !b.Active(nowUtc));
            if (n > 0) Revision++;
            return n;
        }

        /// <summary>
        /// Reads banlist.json. Any parse failure comes back as one sentence, so
        /// the server can say why it cannot read the ban list instead of running
        /// without it.
        /// </summary>
        public static bool TryParse(string json, out BanList list, out string error)
        {
            list = null;
            if (!WireJson.TryLoadObject(json, out var root, out error)) return false;
            try
            {
                // A file without "version" is read as the current format.
                var version = WireJson.Int(root, "version", BanList.FormatVersion);
                if (version > BanList.FormatVersion)
                {
                    error = string.Format("written by a newer server (format {0}, this one reads {1})", version, BanList.FormatVersion);
                    return false;
                }
                var result = new BanList();
                // A missing "bans" array is an empty list.
                var bans = WireJson.Array(root, "bans");
                for (var i = 0; bans != null && i < bans.Count; i++)
                {
                    var where = string.Format("bans[{0}]", i);
                    if (!(bans[i] is Newtonsoft.Json.Linq.JObject o))
                    {
                        error = where + " is not an object";
                        return false;
                    }
                    var account = WireJson.Text(o, "account", null);
                    if (!Accounts.TryNormalize(account, out _))
                    {
                        error = where + ": \"" + account + "\" is not an account";
                        return false;
                    }
                    // An absent "until" is a permanent ban.
                    if (!TryTime(WireJson.Text(o, "until", null), out var until))
                    {
                        error = where + ": \"until\" is not a time (like 2026-10-21T20:00:00Z)";
                        return false;
                    }
                    if (!TryTime(WireJson.Text(o, "at", null), out var at))
                    {
                        error = where + ": \"at\" is not a time";
                        return false;
                    }
                    // Once per account.
                    result._bans.RemoveAll(x => Accounts.TryNormalize(account, out var canon) && x.Account == canon);
                    result._bans.Add(new Ban(account, until,
                        WireJson.Text(o, "reason", null), WireJson.Text(o, "by", null), at ?? DateTime.MinValue));
                }
                list = result;
                return true;
            }
            catch (FormatException e)
            {
                error = e.Message;
                return false;
            }
        }

        public string ToJson()
        {
            var bans = new Newtonsoft.Json.Linq.JArray();
            foreach (var b in _bans)
                bans.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["account"] = b.Account,
                    ["until"] = b.Until?.ToString("o", CultureInfo.InvariantCulture),
                    ["reason"] = b.Reason, ["by"] = b.By, ["at"] = b.At.ToString("o", CultureInfo.InvariantCulture)
                });
            return new Newtonsoft.Json.Linq.JObject { ["version"] = FormatVersion, ["bans"] = bans }
                .ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>Missing is an empty ban list, broken is an error: skipping the file could let far more people in.</summary>
        public static bool TryLoad(string path, out BanList list, out string error)
        {
            list = null;
            error = null;
            try
            {
                // A missing file is an empty list and succeeds.
                if (!File.Exists(path)) { list = new BanList(); return true; }
                if (TryParse(File.ReadAllText(path, Encoding.UTF8), out list, out error)) return true;
                error = path + ": " + error;
                return false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                error = path + ": " + e.Message;
                return false;
            }
        }

        public bool Save(string path, out string error)
        {
            return WireFiles.WriteAtomic(path, ToJson(), out error);
        }

        /// <summary>Null for an absent time - a permanent ban.</summary>
        static bool TryTime(string text, out DateTime? time)
        {
            time = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            // Text without an offset is read as UTC, and an offset is converted. For example,
            // 22:00+02:00 becomes 20:00 UTC.
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)) return false;
            time = DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return true;
        }

        static DateTime Utc(DateTime t)
        {
            // An unspecified kind is relabelled as UTC, not shifted.
            return t.Kind == DateTimeKind.Utc ? t
                : t.Kind == DateTimeKind.Local ? t.ToUniversalTime()
                : DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }
    }
}
