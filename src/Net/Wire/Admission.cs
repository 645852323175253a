using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Net.Wire
{
    /// <summary>
    /// What the host decides about a request to join.
    ///
    /// The requester can claim any name and any id, so the checks are made
    /// here: the checksum proves same content, then the list, the password and
    /// the ban list are read. A wrong key is told as wrong, never as not-listed:
    /// that message is what sends people to Discord for help, so it stays the
    /// true one.
    ///
    /// A ban is checked after the list as well, so a listed player who is banned
    /// cannot slip through. Being listed does not make you a GM - the roles in
    /// the list decide that.
    ///
    /// Pure: no Steam, no Unity.
    /// </summary>
    public sealed class Admission
    {
        /// <summary>What the player is told when the version differs: the server's, then theirs.</summary>
        public const string VersionReason = "This server runs a different version (server {0}, you {1}).";

        public const string CatalogReason = "Your game files or mods differ from the server's. Update the game, or turn your mods off.";
        public const string ModsReason = "Your game files or mods differ from the server's. It runs these mods: {0}.";
        public const string ModsLine = "\n#mods ";
        public const string ModeReason = "This server runs {0}.";
        public const string NameReason = "Choose a name of 1 to 24 letters.";
        public const string BadRequestReason = "The server could not read your join request ({0}).";
        public const string NotListedReason = "Not on this village's list - ask on Discord.";
        public const string WrongKeyReason = "Wrong join key.";
        public const string BannedReason = "Banned until {0}: {1}";
        public const string FullReason = "The village is full ({0}/{1}).";
        public const string JoinedElsewhere = "Joined from elsewhere";
        public const string NameTakenReason = "Someone of that name is already here.";
        public const string RemovedReason = "Removed from the village list.";
        public const string KeyChangedReason = "Your join key was changed.";

        /// <summary>
        /// A request whose magic differs is answered as another version, with its own version shown
        /// as "unknown", because nothing after the magic can be trusted to parse.
        /// </summary>
        const uint JoinMagic = 942883138u;
        const int ProtocolVersion = 21;

        public struct Result
        {
            public bool Ok;
            public string Reason;
            public JoinInfo Info;
            public bool KicksOld;
            public ulong KickOld;

            /// <summary>The hash of the key the peer was admitted with. Empty when it sent none.</summary>
            public string KeyHash;

            /// <summary>
            /// A refusal leaves Info default and KeyHash null; read them only when Ok is true.
            /// </summary>
            public static Result No(string reason) => new Result { Ok = false, Reason = reason };
        }

        public ServerFacts Facts;
        /// <summary>
        /// Replacing the list or the bans bumps _revision, so Revision moves even when the new ban
        /// list's own counter equals the old one's.
        /// </summary>
        public Whitelist List { get => _list; set { _list = value; _revision++; } }
        public BanList Bans { get => _bans; set { _bans = value; _revision++; } }

        /// <summary>
        /// Changes whenever the list or the bans do - the host rechecks the peers
        /// already in, so a ban takes hold at once. The low half is the ban list's,
        /// which also moves when a ban is added, lifted or pruned.
        /// </summary>
        public long Revision => ((long)_revision << 32) + (uint)(_bans?.Revision ?? 0);

        /// <summary>
        /// Players of a free server, remembered by who they claim to be: the name
        /// follows the account (see <see cref="Claim"/>), the key what came with it.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, string> Claims => _claims;

        /// <summary>
        /// Remembers which key owns an account's name. On a free server the name
        /// must travel with the key, or a stranger takes it at the next login.
        /// </summary>
        /// <param name="keyHash">empty: release the name (the player left).</param>
        public void Claim(string account, string keyHash)
        {
            if (!Accounts.TryNormalize(account, out var canonical))
                throw new ArgumentException("\"" + account + "\" is not an account (steam:<id> or name:<name>)");
            if (string.IsNullOrEmpty(keyHash)) { _claims.Remove(canonical); return; }
            if (!JoinKey.IsHash(keyHash))
                throw new ArgumentException("A key is the 64 hex digits of a SHA-256");
            _claims[canonical] = keyHash.ToLowerInvariant();
        }

        /// <summary>
        /// The identity a request carries, reduced to its hash. A key of 16 zero
        /// bytes means it was not set - empty, not a hash; so does any other length.
        /// </summary>
        public static string KeyHashOf(byte[] key)
        {
            if (key == null || key.Length != 16) return string.Empty;
            for (int i = 0; i < key.Length; i++)
                if (key[i] != 0) return JoinKey.Hash(key);
            return string.Empty;
        }

        /// <summary>
        /// Revision puts _revision in the high 32 bits and the ban list's counter in the low 32.
        /// For example, _revision 2 and a ban revision of 5 give (2 &lt;&lt; 32) + 5 = 8589934597.
        /// </summary>
        Whitelist _list;
        BanList _bans;
        /// <summary>
        /// The comparer is ordinal, so a lookup only hits when the token is spelled exactly as
        /// stored. Claim stores the normalized form.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, string> _claims = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        int _revision;

        /// <summary>The most players at once; 0 for no cap. GMs, admins and devs are not counted against it.</summary>
        public int MaxPlayers;

        public AuthMode Auth;

        /// <summary>Who is in already: for a second login of one account, and for the headcount.</summary>
        public IConnectedPlayers Connected;

        /// <summary>
        /// What this server's mode can refuse in a request that is otherwise fine:
        /// an extract without a dungeon card, a seat already taken, a roster full.
        /// </summary>
        public Func<JoinInfo, string> ModeVeto;

        /// <summary>When set, every request that passes the version checks is refused with this reason.</summary>
        public string ClosedReason;

        /// <summary>The password joins must carry. Empty, no password. GMs, admins and devs on the list need none.</summary>
        public string InviteWord;

        /// <summary>
        /// Ban expiry in Decide and Recheck is judged against this clock. Replace it to fix the
        /// time.
        /// </summary>
        public System.Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public Admission()
        {
        }

        /// <summary>
        /// Auth, Connected, ModeVeto, InviteWord and ClosedReason keep their defaults. With
        /// Connected null there is no second-login check, and the headcount starts at 0.
        /// </summary>
        public Admission(in ServerFacts facts, Whitelist list = null, BanList bans = null, int maxPlayers = 0)
        {
            Facts = facts;
            _list = list;
            _bans = bans;
            MaxPlayers = maxPlayers;
        }

        /// <summary>Reads the wire bytes and decides; anything but a well-formed request from this build is refused.</summary>
        public Result Decide(ulong peer, byte[] data, int offset, int length)
        {
            // A request from a different version stops at the magic: everything
            // after it may have moved, and a real parse failure would then say
            // "malformed" instead of telling the player what to do.
            if (!JoinPayload.TryRead(data, offset, length, out var p, out var error))
                return p.Magic == JoinMagic && p.Protocol == ProtocolVersion
                    ? Result.No(string.Format(CultureInfo.InvariantCulture, BadRequestReason, error))
                    : Result.No(string.Format(CultureInfo.InvariantCulture, VersionReason, Facts.VersionText,
                        p.Magic == JoinMagic ? p.VersionText : "unknown"));
            return Decide(peer, p);
        }

        public Result Decide(ulong peer, in JoinPayload p)
        {
            // Version first, and it says both numbers.
            if (p.Magic != JoinMagic || p.Protocol != ProtocolVersion || p.Build != Facts.Build)
                return Result.No(string.Format(CultureInfo.InvariantCulture, VersionReason, Facts.VersionText, p.VersionText));

            // Content: the same place, or the same objects would not be the same.
            if (p.CatalogHash != Facts.CatalogHash)
                return Result.No((string.IsNullOrEmpty(Facts.Mods) ? CatalogReason
                    : string.Format(CultureInfo.InvariantCulture, ModsReason, Facts.Mods)) + ModsLine + Facts.ModNames);

            // A request naming no mode is taken as this server's mode; one naming another mode is
            // refused with the mode this server runs.
            if (!(string.IsNullOrEmpty(p.ModeId) || string.Equals(p.ModeId, Facts.ModeId, StringComparison.OrdinalIgnoreCase)))
                return Result.No(string.Format(CultureInfo.InvariantCulture, ModeReason, Facts.ModeText));
            // A mode protocol mismatch is told as a version mismatch, since updating the game is
            // what cures it.
            if (!string.IsNullOrEmpty(p.ModeId) && p.ModeProtocol != Facts.ModeProtocol)
                return Result.No(string.Format(CultureInfo.InvariantCulture, VersionReason, Facts.VersionText, p.VersionText));
            // After the checks above, so a player on another version is told that first.
            if (!string.IsNullOrEmpty(ClosedReason)) return Result.No(ClosedReason);

            // With no account, a name-kind request or an empty name is asked for a name; otherwise
            // the request lacked its Steam ID.
            if (p.Account == null)
                return Result.No(p.IdKind == JoinIdKind.Name || string.IsNullOrEmpty(p.Name) ? NameReason : string.Format(CultureInfo.InvariantCulture, BadRequestReason, "no Steam ID"));
            var account = p.Account;
            Whitelist.Entry entry = null;
            // With no list, entry stays null.
            _list?.TryGet(account, out entry);

            // The proof of ownership: an entry carries the account's key, and a
            // free name whoever claimed it last. Sent as its hash.
            var keyHash = KeyHashOf(p.Key);
            string claim = null;
            var claimed = false;
            // Only a keyed server reads the list and the claims; bans and the
            // headcount apply to every server.
            if (Auth == AuthMode.Key)
            {
                // An open list lets unlisted accounts through, but they are still held to any
                // claim on their name below.
                if (entry == null && !(_list?.Open ?? false)) return Result.No(NotListedReason);
                if (entry != null)
                {
                    if (!JoinKey.Matches(entry.KeyHash, p.Key)) return Result.No(WrongKeyReason);
                    claimed = true;
                    // The entry's hash, lowercased, replaces the sent one, so Recheck later
                    // compares against what the list holds.
                    keyHash = entry.KeyHash.ToLowerInvariant();
                }
                else if (_claims.TryGetValue(account, out claim))
                {
                    if (!JoinKey.Matches(claim, p.Key)) return Result.No(WrongKeyReason);
                    claimed = true;
                }
            }

            // The password, before the ban list: GMs, admins and devs on the list
            // need none, and a banned account is refused even with the right word.
            if (!string.IsNullOrEmpty(InviteWord) &&
                !string.Equals(p.Invite, InviteWord, StringComparison.Ordinal) &&
                (entry == null || (entry.Roles & (PlayerRoles.Gm | PlayerRoles.Admin | PlayerRoles.Dev)) == 0))
                return Result.No(string.IsNullOrEmpty(p.Invite) ? "This server needs a password." : "Wrong password.");

            if (_bans != null && _bans.IsBanned(account, UtcNow(), out var ban))
                return Result.No(ban.Describe());

            // The roles come from the list, never from the request; so does the
            // name when the list holds one.
            var info = new JoinInfo
            {
                Peer = peer, Account = account,
                Name = entry != null && entry.Name.Length > 0 ? entry.Name : p.Name,
                Locale = p.Locale ?? string.Empty,
                Roles = entry?.Roles ?? PlayerRoles.Player,
                WantsGm = (p.Flags & JoinFlags.WantsGm) != 0,
                Spectator = (p.Flags & JoinFlags.Spectator) != 0
            };
            // Refused here when neither the entry nor the request gives a name.
            if (string.IsNullOrEmpty(info.Name)) return Result.No(NameReason);

            var r = new Result { Ok = true, Info = info, KeyHash = keyHash };

            // One run per account.
            if (Connected != null && Connected.TryFind(account, out var old, out var oldKeyHash) && old != peer)
            {
                // The same account proved itself: this is a resume, and a timed-out
                // attempt is still listed. Refused wrongly, every resume after the
                // first would be - so that one gets its connection replaced instead.
                if (!(claimed || (keyHash.Length > 0 && string.Equals(keyHash, oldKeyHash, StringComparison.OrdinalIgnoreCase))))
                    return Result.No(NameTakenReason);
                // Decide only names the old connection; it closes nothing itself.
                r.KicksOld = true;
                r.KickOld = old;
            }

            if (MaxPlayers > 0 && !Exempt(info.Roles))
            {
                // The connection about to be replaced is not counted, so a resume into a full
                // village still fits. With MaxPlayers 8, Players 8 and KicksOld, 7 < 8 admits.
                var players = (Connected?.Players ?? 0) - (r.KicksOld ? 1 : 0);
                if (players >= MaxPlayers)
                    return Result.No(string.Format(CultureInfo.InvariantCulture, FullReason, players, MaxPlayers));
            }

            // The mode's own refusal, last.
            var veto = ModeVeto?.Invoke(info);
            // The veto runs last, so it sees the final name and roles from the list.
            if (!string.IsNullOrEmpty(veto)) return Result.No(veto);

            // A name is claimed only once every refusal has been passed, and only by the first key
            // seen for an unlisted, unclaimed account. A refused request never takes a name.
            if (Auth == AuthMode.Key && entry == null && claim == null && keyHash.Length > 0)
            {
                _claims[account] = keyHash;
            }
            return r;
        }

        /// <summary>
        /// The list was re-read: does this peer still belong? The proof of
        /// ownership is re-checked too, so a key change ends the session.
        /// </summary>
        public string Recheck(ref JoinInfo info, string admittedKeyHash)
        {
            // Returns null when the peer may stay, otherwise the reason to remove it.
            Whitelist.Entry entry = null;
            _list?.TryGet(info.Account, out entry);
            // Mirrors Decide: only a keyed server reads the list.
            if (Auth == AuthMode.Key)
            {
                if (entry == null && !(_list?.Open ?? false)) return RemovedReason;
                // A null admitted hash is compared as empty. A peer admitted through a claim has
                // no entry, so here it is only checked against the open list and the bans.
                if (entry != null && !string.Equals(entry.KeyHash, admittedKeyHash ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return KeyChangedReason;
            }
            if (_bans != null && _bans.IsBanned(info.Account, UtcNow(), out var ban)) return ban.Describe();
            // Roles always follow the list: without an entry they drop to Player. The name is only
            // replaced when the entry holds one.
            info.Roles = entry?.Roles ?? PlayerRoles.Player;
            if (entry != null && entry.Name.Length > 0) info.Name = entry.Name;
            return null;
        }

        /// <summary>
        /// This is the same set that needs no password.
        /// </summary>
        public static bool Exempt(PlayerRoles roles) => (roles & (PlayerRoles.Gm | PlayerRoles.Admin | PlayerRoles.Dev)) != 0;
    }
}
