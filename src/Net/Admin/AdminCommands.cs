using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Net.Wire;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>
    /// The commands a running server answers: the one shape every frontend drives, so the
    /// game's console ("/kick Ada") and telnet (<c>kick Ada</c>) are the same commands with
    /// the same results. They are reached three ways and get the same answer each time:
    /// an admin's chat line, the game's own console, and a telnet login to the server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each command states the role it needs (<see cref="PlayerRoles"/>): <c>help</c>,
    /// <c>status</c>, <c>players</c>, <c>netstats</c>, <c>perf</c> and <c>say</c> are for the
    /// helper and the GM; <c>kick</c>, <c>tp</c>, <c>tphere</c>, <c>heal</c>, <c>kill</c>,
    /// <c>freeze</c>, <c>give</c>, <c>take</c>, <c>spawn</c> and <c>despawn</c> are GM work;
    /// <c>save</c>, <c>stop</c> and <c>restart</c> are admin work. This never grants anyone
    /// anything: the ROLE comes from the player's account record and the whitelist file.
    /// </para>
    /// <para>
    /// Every refusal is a sentence (missing player, wrong place, item this world has not got),
    /// every success is one: nothing fails in silence.
    /// </para>
    /// </remarks>
    public static class AdminCommands
    {
        private const PlayerRoles Helper = PlayerRoles.Helper;
        private const PlayerRoles Gm = PlayerRoles.Gm;
        private const PlayerRoles Admin = PlayerRoles.Admin;

        /// <summary>Seconds "stop" and "restart" wait when no other is asked.</summary>
        public const int DefaultStopSeconds = 10;

        /// <summary>The reason a kick gives when the steward gives none.</summary>
        public const string KickedText = "Sent away by the village's steward.";

        /// <summary>
        /// Said when nothing could be delivered: no chat is running, so there is nobody watching.
        /// The result says it honestly and the line goes to the server's own log.
        /// </summary>
        public const string NotDelivered = "Logged only - no chat is running to tell the players.";

        /// <summary>The server's ear, for every command that reads the world.</summary>
        private static IServerWorld _world;

        /// <summary>The world the next "stop"/"restart" arms its timer on.</summary>
        private static ServerLife _life;

        /// <summary>The world these commands read (status, counts, positions).</summary>
        public static IServerWorld World
        {
            get { return _world; }
        }

        /// <summary>
        /// Binds the commands to a world and registers them in <see cref="CommandTable"/>.
        /// A host that registers its own "save" first owns that name.
        /// </summary>
        public static void Register(IServerWorld world, ServerLife life)
        {
            // A null world throws before anything is registered, so the table is never half
            // filled.
            _world = world ?? throw new ArgumentNullException("world");
            // With no life given, one is built on this world, so stop and restart always have
            // somewhere to arm.
            _life = life ?? new ServerLife(world, null);

            Add("help", Helper, "help [command]", HelpCmd);
            Add("status", Helper, "status", Status);
            Add("players", Helper, "players", Players);
            Add("netstats", Helper, "netstats [player]", NetStats);
            Add("perf", Helper, "perf", Perf);
            Add("lod", Helper, "lod", Lod);
            Add("say", Helper, "say <text>", Say);
            Add("msg", Helper, "msg <player> <text>", Msg);

            Add("kick", Gm, "kick <player> [reason]", Kick);
            Add("tp", Gm, "tp <player> <x> <y> | tp <player> <player2>", Tp);
            Add("tphere", Gm, "tphere <player>", TpHere);
            Add("heal", Gm, "heal <player>", Heal);
            Add("kill", Gm, "kill <player>", Kill);
            Add("freeze", Gm, "freeze <player> [on|off]", Freeze);
            Add("give", Gm, "give <player> <item id> [n]", Give);
            Add("take", Gm, "take <player> <item id> [n]", Take);
            Add("spawn", Gm, "spawn npc|thing|item <id> [x y]", Spawn);
            Add("despawn", Gm, "despawn <netId>", Despawn);

            Add("ban", Admin, "ban <player> [hours] [reason]", Ban);
            Add("unban", Admin, "unban <player|account>", Unban);
            Add("grant", Admin, "grant <player> <roles: player helper gm admin>", Grant);
            Add("whitelist", Admin, "whitelist add <name> [steamId] [roles] [discord=<id>] [note=<text>] | key|remove <player> | list | reload | open | close", WhitelistCmd);
            // Only "save" is added this way. Whichever host registers "save" before Register runs
            // keeps its own handler, so this order matters.
            AddIfAbsent("save", Admin, "save", Save);
            Add("stop", Admin, "stop [seconds|now|cancel] [message]", Stop);
            Add("restart", Admin, "restart [seconds|now|cancel] [message]", Restart);
            Add("loglevel", Admin, "loglevel [category|*] [debug|info|warn|error|off]", LogLevelCmd);
            Add("netsim", Admin, "netsim <rtt:jitter:loss[:dup]> | off", NetSimCmd);
        }

        private static void Add(string name, PlayerRoles min, string usage, CommandRun run)
        {
            CommandTable.Register(name, min, usage, run);
        }

        private static void AddIfAbsent(string name, PlayerRoles min, string usage, CommandRun run)
        {
            if (!CommandTable.Has(name)) CommandTable.Register(name, min, usage, run);
        }

        // -------------------------------- the commands ----------------------------------

        /// <summary>Lists the commands this caller may use, or one command's usage line.</summary>
        private static string HelpCmd(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // The console is treated as an admin, so it sees every command.
            PlayerRoles roles = ctx.Console ? PlayerRoles.Admin : ctx.Roles;
            if (args.Count > 0)
            {
                string name, reason;
                if (!CommandTable.TryFind(args[0], out name, out reason)) return reason;
                // A single command's usage is looked up in the full admin list, so a caller can
                // read the usage and required role of a command they cannot run.
                foreach ((string entry, string describe, PlayerRoles min) in CommandTable.Help(PlayerRoles.Admin))
                {
                    if (entry == name) return describe + "  (" + RoleWord(min) + ")";
                }
            }
            StringBuilder text = new StringBuilder("Commands you may use:");
            foreach ((string _, string describe, PlayerRoles min) in CommandTable.Help(roles))
            {
                text.Append("\n  ").Append(describe).Append("  (").Append(RoleWord(min)).Append(')');
            }
            return text.ToString();
        }

        /// <summary>One screen about the village: what it is running, who is here, the numbers.</summary>
        private static string Status(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // Read once, so the whole status screen comes from a single world.
            IServerWorld world = _world;
            StringBuilder text = new StringBuilder();
            text.Append("Black Autumn 1438 ").Append(world.Version)
                .Append(" | ").Append(world.ModeId).Append(" \"").Append(world.World).Append('"')
                .Append(" | ").Append(world.Stage)
                .Append(" | up ").Append(Uptime(world.Now));
            text.Append(world.Dedicated ? string.Format(" | UDP {0}", world.Port) : " | hosted from the game");

            IReadOnlyList<PlayerSlot> players = world.Players;
            text.Append(string.Format("\nplayers {0}/{1}", players.Count, world.MaxPlayers));
            if (players.Count > 0)
            {
                text.Append(": ");
                for (int i = 0; i < players.Count; i++) text.Append(i > 0 ? ", " : "").Append(players[i].Name);
            }
            text.Append('\n').Append(world.Census());
            text.Append('\n').Append(world.Door());
            string perf = world.Perf();
            if (!string.IsNullOrEmpty(perf)) text.Append('\n').Append(perf);
            // The shutdown notice is built from the time left at world.Now, so repeated calls show
            // the countdown falling.
            if (_life.Countdown.Running) text.Append('\n').Append(_life.Countdown.Notice(_life.Countdown.Left(world.Now)));
            // Tells the reader that say, msg and countdown notices are only going to the log.
            if (!Notices.Delivered) text.Append("\n(no chat is running: say, msg and the countdowns are only logged)");
            return text.ToString();
        }

        private static string Players(in CommandContext ctx, IReadOnlyList<string> args)
        {
            IReadOnlyList<PlayerSlot> list = _world.Players;
            if (list.Count == 0) return string.Format("Nobody is here (0/{0}).", _world.MaxPlayers);
            StringBuilder text = new StringBuilder(string.Format("{0} of {1}:", list.Count, _world.MaxPlayers));
            foreach (PlayerSlot slot in list)
            {
                text.Append("\n  ").Append(PlayerRef.Show(slot)).Append(" [").Append(Whitelist.RolesText(slot.Roles)).Append(']');
                // The local player has no link, so no round-trip time is printed for it.
                if (!slot.IsLocal) text.Append(" rtt ").Append(((int)Math.Round(slot.RttMs)).ToString(CultureInfo.InvariantCulture)).Append(" ms");
                if (_world.TryPosition(slot, out Vector2 at)) text.Append(" at ").Append(Pos(at));
                else text.Append(" (no body)");
            }
            return text.ToString();
        }

        /// <summary>
        /// The traffic counters, everyone or one: bytes and messages on each wire, the batches and
        /// records sent, and what was dropped.
        /// </summary>
        private static string NetStats(in CommandContext ctx, IReadOnlyList<string> args)
        {
            List<PlayerSlot> shown = new List<PlayerSlot>();
            if (args.Count > 0)
            {
                string reason;
                PlayerSlot slot = PlayerRef.Find(args[0], _world.Players, out reason);
                if (slot == null) return reason;
                shown.Add(slot);
            }
            else shown.AddRange(_world.Players);

            StringBuilder text = new StringBuilder();
            foreach (PlayerSlot slot in shown)
            {
                if (text.Length > 0) text.Append('\n');
                text.Append(PlayerRef.Show(slot));
                // Local slots skip the stats lookup, and so does a peer with no counters. Both
                // show the same line.
                if (slot.IsLocal || !_world.TryStats(slot.Peer, out PeerStats c))
                {
                    text.Append(": no traffic counted (the host's own player)");
                    continue;
                }
                text.Append(string.Format(": rtt {0} ms | in {1} in {2} messages | out {3} in {4} messages ({5} batches, {6} records) | dropped {7}",
                    (int)Math.Round(slot.RttMs), Bytes(c.BytesIn), c.MessagesIn, Bytes(c.BytesOut), c.MessagesOut, c.Batches, c.Records, c.Dropped));
            }
            // The text stays empty only when there were no players to show; each shown slot adds
            // its name.
            return text.Length > 0 ? text.ToString() : "Nobody is here.";
        }

        /// <summary>The server's tick figures and AI budget.</summary>
        private static string Perf(in CommandContext ctx, IReadOnlyList<string> args)
        {
            string figures = _world.Perf();
            return string.IsNullOrEmpty(figures) ? "No figures yet (the first come ten seconds after the server is up)." : figures;
        }

        /// <summary>The AI tick budget: its rate, its cap, and what the last pass did with each beast.</summary>
        private static string Lod(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return _world.Lod();
        }

        /// <summary>Everyone tells the village something (the server speaks as itself).</summary>
        private static string Say(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count == 0) return "Say what?";
            // A null target means everyone. A false return means nobody could be told, and the
            // reply says so.
            if (!_world.Notice(null, Who(in ctx), string.Join(" ", args), Issuer(in ctx))) return NotDelivered;
            return "Said to everyone.";
        }

        /// <summary>One player is told something privately.</summary>
        private static string Msg(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count < 2) return "Usage: msg <player> <text>";
            string reason;
            PlayerSlot to = PlayerRef.Find(args[0], _world.Players, out reason);
            if (to == null) return reason;
            if (!_world.Notice(to, Who(in ctx), Join(args, 1), Issuer(in ctx))) return NotDelivered;
            return "Told " + to.Name + ".";
        }

        /// <summary>Sends a player off (the host's own player is left alone: they leave from the pause menu).</summary>
        private static string Kick(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count == 0) return "Usage: kick <player> [reason]";
            string reason;
            PlayerSlot victim = PlayerRef.Find(args[0], _world.Players, out reason);
            if (victim == null) return reason;
            // Checked before the kick, so the host's own player is never sent away by this
            // command.
            if (victim.IsLocal) return "That is the host's own player: they leave from their pause menu.";
            // With no reason words, KickedText is the reason given.
            string text = args.Count > 1 ? Join(args, 1) : KickedText;
            if (!_world.Kick(victim, text)) return victim.Name + " could not be kicked (the session is not up).";
            return "Kicked " + victim.Name + ": " + text;
        }

        /// <summary>Puts a player where a place, or another player, is.</summary>
        private static string Tp(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // Two words mean the second is a player to go to; three words mean x and y.
            if (args.Count != 2 && args.Count != 3) return "Usage: tp <player> <x> <y> | tp <player> <player2>";
            string reason;
            PlayerSlot who = PlayerRef.Find(args[0], _world.Players, out reason);
            if (who == null) return reason;
            Vector2 to;
            if (args.Count == 3)
            {
                // The refusal quotes both coordinates even when only one of them failed to parse.
                if (!Real(args[1], out float x) || !Real(args[2], out float y)) return '"' + args[1] + ' ' + args[2] + "\" is not a place: write x y (e.g. -120.5 40).";
                to = new Vector2(x, y);
            }
            else
            {
                PlayerSlot there = PlayerRef.Find(args[1], _world.Players, out reason);
                if (there == null) return reason;
                // The target must have a body; its position at this moment is where the player
                // goes.
                if (!_world.TryPosition(there, out to)) return there.Name + " has no body to go to.";
            }
            return Done(_world.Teleport(who, to), who.Name + " is at " + Pos(to) + ".");
        }

        /// <summary>Brings the player to where the speaker is.</summary>
        private static string TpHere(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count != 1) return "Usage: tphere <player>";
            PlayerSlot host = Issuer(in ctx);
            // The console never has a player, so tphere from the console always ends here.
            if (host == null || !_world.TryPosition(host, out Vector2 to)) return "tphere brings a player to you - you need a body in the world (use tp <player> <x> <y>).";
            string reason;
            PlayerSlot who = PlayerRef.Find(args[0], _world.Players, out reason);
            if (who == null) return reason;
            return Done(_world.Teleport(who, to), who.Name + " is with you.");
        }

        private static string Heal(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return OnPlayer(args, "heal <player>", p => _world.Heal(p), "{0} is whole again.");
        }

        private static string Kill(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return OnPlayer(args, "kill <player>", p => _world.Kill(p), "{0} is dead.");
        }

        /// <summary>Holds a player in place or lets them move again.</summary>
        private static string Freeze(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count != 1 && args.Count != 2) return "Usage: freeze <player> [on|off]";
            bool frozen = true;
            // Anything other than the listed on/off words is refused rather than guessed.
            if (args.Count == 2 && !OnOff(args[1], out frozen)) return '"' + args[1] + "\": say on or off.";
            // Only the name is passed on, so OnPlayer's one-argument check also holds for the
            // two-word form. With no on/off word, frozen stays true and the player is held.
            return OnPlayer(new[] { args[0] }, "freeze <player> [on|off]", p => _world.Freeze(p, frozen),
                frozen ? "{0} cannot move." : "{0} can move again.");
        }

        /// <summary>Puts an item the world knows in the player's hands.</summary>
        private static string Give(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return Items(args, true);
        }

        /// <summary>Takes an item out of the player's hands.</summary>
        private static string Take(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return Items(args, false);
        }

        private static string Items(IReadOnlyList<string> args, bool give)
        {
            string usage = give ? "give <player> <item id> [n]" : "take <player> <item id> [n]";
            if (args.Count != 2 && args.Count != 3) return "Usage: " + usage;
            int n = 1;
            if (args.Count == 3)
            {
                // NumberStyles.None takes plain digits only, so "+5", "-1", " 5" and "1,000" are
                // all refused. The count must be 1 to 999.
                if (!int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1 || n > 999)
                    return '"' + args[2] + "\": how many, 1 to 999.";
            }
            string id = args[1];
            // The doubled braces survive the first Format as a placeholder for the name, so give 3
            // of "apple" becomes "{0} got 3 x apple.", which OnPlayer then fills in as "Ada got 3
            // x apple."
            return OnPlayer(new[] { args[0] }, usage, p => give ? _world.Give(p, id, n) : _world.Take(p, id, n),
                give ? string.Format("{{0}} got {0} x {1}.", n, id) : string.Format("{{0}} gave up {0} x {1}.", n, id));
        }

        /// <summary>Brings a beast, an NPC or an item into the world (where the speaker stands when no place is given).</summary>
        private static string Spawn(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // Three words are refused: a place needs both x and y.
            if (args.Count != 2 && args.Count != 4) return "Usage: spawn npc|thing|item <id> [x y]";
            string kind = args[0].ToLowerInvariant();
            if (kind != "npc" && kind != "thing" && kind != "item") return '"' + args[0] + "\": spawn an npc, a thing or an item.";
            Vector2 at;
            if (args.Count == 4)
            {
                if (!Real(args[2], out float x) || !Real(args[3], out float y)) return '"' + args[2] + ' ' + args[3] + "\" is not a place: write x y.";
                at = new Vector2(x, y);
            }
            else
            {
                PlayerSlot host = Issuer(in ctx);
                // Without coordinates, the speaker's own position is used; the console must give x
                // y.
                if (host == null || !_world.TryPosition(host, out at)) return "Where? Give x y (or be in the world: it comes where you stand).";
            }
            return Done(_world.Spawn(kind, args[1], at), "Made " + kind + " " + args[1] + " at " + Pos(at) + ".");
        }

        /// <summary>Takes a beast, an NPC or an item out of the world, by its net id.</summary>
        private static string Despawn(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // "#42" and "42" are the same id. Signs, spaces and 0 are refused.
            if (args.Count != 1 || !uint.TryParse(args[0].TrimStart('#'), NumberStyles.None, CultureInfo.InvariantCulture, out uint id) || id == 0)
                return "Usage: despawn <netId> (a number)";
            return Done(_world.Despawn(id), string.Format("Took {0} out of the world.", id));
        }

        /// <summary>
        /// Bans an account. <c>ban &lt;player&gt; [hours] [reason]</c> - any player may be named (the
        /// whitelist and the table both know the names); hours 0 or absent is for ever. The
        /// file is written at once.
        /// </summary>
        private static string Ban(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count == 0) return "Usage: ban <player> [hours] [reason]";
            string reason;
            string account = PlayerRef.Account(args[0], _world.Players, _world.Whitelist.Current, out reason);
            if (account == null) return reason;
            int next = 1;
            DateTime? until = null;
            // Hours are optional: if the second word does not read as a number, it starts the
            // reason instead. "ban Ada spamming" bans for ever with the reason "spamming", while
            // "ban Ada 2 spamming" bans for two hours.
            if (args.Count > 1 && Real(args[1], out float hours))
            {
                // 87600 hours is ten years, the longest timed ban; 0 means for ever.
                if (hours < 0f || hours > 87600f) return '"' + args[1] + "\": hours from 0 (for ever) up.";
                // Zero hours leaves until null, which is the for-ever ban; a fraction such as 0.5
                // is half an hour.
                if (hours > 0f) until = _world.UtcNow.AddHours(hours);
                next = 2;
            }
            string text = args.Count > next ? Join(args, next) : "";
            BanList.Ban ban;
            try { ban = _world.Bans.Add(account, until, text, ctx.Issuer, _world.UtcNow); }
            catch (ArgumentException problem) { return problem.Message; }
            // The reply reports the ban as made even when bans.json cannot be written; the write
            // error is added to the end.
            string saved = _world.SaveBans(out string save) ? "" : " (bans.json could not be written: " + save + ")";
            // True when a player holding the account is in the player list at this point.
            bool sent = Find(account) != null;
            return "Banned " + account + ": " + ban.Describe() + (sent ? " - sent away" : "") + saved;
        }

        /// <summary>
        /// Lifts a ban: by account or by a name the whitelist knows. A name on no list needs
        /// its account spelt (<c>local:ada</c>).
        /// </summary>
        private static string Unban(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count != 1) return "Usage: unban <player|account>";
            string reason;
            string account = PlayerRef.Account(args[0], _world.Players, _world.Whitelist.Current, out reason);
            if (account == null)
            {
                // Not known to the world: accept a spelt account as given.
                account = Accounts.Named(args[0]);
                if (account == null) return reason;
            }
            if (!_world.Bans.Remove(account)) return account + " is not banned.";
            string saved = _world.SaveBans(out string save) ? "" : " (bans.json could not be written: " + save + ")";
            return account + " may come again." + saved;
        }

        /// <summary>
        /// Sets an account's roles in the whitelist FILE (written at once; the account is listed
        /// already or <c>whitelist add</c> first - roles ride on a listing, which is what carries
        /// the join key). The word "player" is kept: a word given without it is added.
        /// </summary>
        private static string Grant(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count < 2) return "Usage: grant <player> <roles: player helper gm admin>";
            WhitelistFile file = _world.Whitelist;
            string reason;
            string account = PlayerRef.Account(args[0], _world.Players, file.Current, out reason);
            if (account == null) return reason;
            if (!file.Current.TryGet(account, out Whitelist.Entry entry)) return account + " is not on the whitelist: whitelist add them first.";
            List<string> words = new List<string>();
            // Roles may be split by spaces or commas: "grant Ada gm,helper" reads the same as
            // "grant Ada gm helper".
            for (int i = 1; i < args.Count; i++) words.AddRange(args[i].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (!Whitelist.TryParseRoles(words, out PlayerRoles roles, out string bad)) return bad;
            // Player is always added, so a listing never loses it, whatever was typed.
            roles |= PlayerRoles.Player;
            if (!file.Save(file.Current.With(entry.WithRoles(roles)), out string save)) return "The whitelist could not be written: " + save;
            return entry.Name + " (" + account + ") is now " + Whitelist.RolesText(roles) + ".";
        }

        /// <summary>
        /// Manages the join whitelist. <c>add</c> a new account with its join key (shown once);
        /// <c>key</c> gives an existing account a new key; <c>remove</c> takes them off;
        /// <c>list</c> shows who is listed; <c>reload</c> reads the file again; <c>open</c> /
        /// <c>close</c> switch the list. Every write to the file is at once and says it.
        /// </summary>
        private static string WhitelistCmd(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count == 0) return "Usage: whitelist add <name> [steamId] [roles] [discord=<id>] [note=<text>] | key <player> | remove <player> | list | reload | open | close";
            WhitelistFile file = _world.Whitelist;
            // The subcommand is matched in any case; the refusal below quotes the word as it was
            // typed.
            string sub = args[0].ToLowerInvariant();
            switch (sub)
            {
                case "add": return WhitelistAdd(file, args);
                case "key":
                case "remove":
                    {
                        if (args.Count != 2) return "Usage: whitelist " + sub + " <player|account>";
                        string reason;
                        string added = PlayerRef.Account(args[1], _world.Players, file.Current, out reason);
                        if (added == null) return reason;
                        if (!file.Current.TryGet(added, out Whitelist.Entry entry)) return added + " is not on the whitelist.";
                        if (sub == "remove")
                        {
                            if (!file.Save(file.Current.Without(added), out string save)) return "The whitelist could not be written: " + save;
                            return entry.Name + " (" + added + ") is off the list" + (Find(added) != null ? " and sent away." : ".");
                        }
                        byte[] key = JoinKey.New(null);
                        // Only the key's hash is written. The key itself appears once in this
                        // reply and cannot be shown again.
                        if (!file.Save(file.Current.With(entry.WithKeyHash(JoinKey.Hash(key))), out string wrote)) return "The whitelist could not be written: " + wrote;
                        return "New join key for " + entry.Name + " (" + added + "): " + JoinKey.Format(key) + "\nGive it to them; the old one no longer works and the server keeps only its hash.";
                    }
                case "list":
                    {
                        Whitelist list = file.Current;
                        StringBuilder text = new StringBuilder(string.Format("{0} list, {1} listed ({2}):", list.Open ? "Open" : "Closed", list.Count, file.Path));
                        foreach (Whitelist.Entry row in list.Entries)
                        {
                            text.Append("\n  ").Append(row.Account).Append(" \"").Append(row.Name).Append("\" [").Append(Whitelist.RolesText(row.Roles)).Append(']').Append(row.KeyHash.Length > 0 ? " key" : " NO KEY");
                            if (row.Discord.Length > 0) text.Append(" discord ").Append(row.Discord);
                            if (row.Note.Length > 0) text.Append(" - ").Append(row.Note);
                        }
                        // A non-null LastError means the last read of the file failed. The list
                        // shown is the one still in force.
                        if (file.LastError != null) text.Append("\n(the file on disk does not read: ").Append(file.LastError).Append(" - this is the list still in use)");
                        return text.ToString();
                    }
                case "reload":
                    // A failed reload leaves Current as it was, so a broken file never empties the
                    // list in use.
                    if (!file.Load()) return "Not read: " + file.LastError + " - the list in use stays.";
                    return string.Format("Read {0} listed ({1}).", file.Current.Count, file.Current.Open ? "open" : "closed");
                case "open":
                case "close":
                    {
                        bool open = sub == "open";
                        if (!file.Save(file.Current.WithOpen(open), out string save)) return "The whitelist could not be written: " + save;
                        if (!open) return "The list is closed: only the listed come in.";
                        return "The list is open: anyone may come in as a player (listed people still need their key).";
                    }
                default: return "whitelist " + args[0] + "? add, key, remove, list, reload, open or close.";
            }
        }

        /// <summary>
        /// Adds a listing: <c>whitelist add &lt;name&gt; [steamId] [roles] [discord=&lt;id&gt;]
        /// [note=&lt;text&gt;]</c>. Without a steamId the account is the one the name spells;
        /// the join key is made here and written as given once.
        /// </summary>
        private static string WhitelistAdd(WhitelistFile file, IReadOnlyList<string> args)
        {
            if (args.Count < 2) return "Usage: whitelist add <name> [steamId] [roles] [discord=<id>] [note=<text>]";
            // A name that normalizes to nothing is refused before any account or key is made.
            string name = Accounts.NormalizeName(args[1]);
            if (name.Length == 0) return "Choose a name of 1 to 24 letters.";
            string account = null;
            string discord = null;
            string note = null;
            List<string> words = new List<string>();
            for (int i = 2; i < args.Count; i++)
            {
                string token = args[i];
                // 8 and 5 are the lengths of "discord=" and "note=".
                if (token.StartsWith("discord=", StringComparison.OrdinalIgnoreCase)) discord = token.Substring(8).Trim();
                else if (token.StartsWith("note=", StringComparison.OrdinalIgnoreCase)) note = token.Substring(5).Trim();
                else if (account == null && IsSteam(token, out string steam)) account = steam;
                else words.AddRange(token.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
            // Without a Steam id, the account is derived from the normalized name.
            if (account == null) account = Accounts.Named(name);
            if (!Whitelist.TryParseRoles(words, out PlayerRoles roles, out string bad)) return bad;
            roles |= PlayerRoles.Player;
            // A duplicate is refused before a key is made, so an existing listing's key never
            // changes here.
            if (file.Current.TryGet(account, out Whitelist.Entry existing)) return account + " is listed already as \"" + existing.Name + "\" [" + Whitelist.RolesText(existing.Roles) + "]: 'whitelist key " + account + "' gives them a new key, 'grant " + account + " <roles>' changes their roles.";
            byte[] key = JoinKey.New(null);
            Whitelist.Entry entry;
            try { entry = new Whitelist.Entry(account, name, JoinKey.Hash(key), roles, discord, note); }
            catch (ArgumentException problem) { return problem.Message; }
            if (!file.Save(file.Current.With(entry), out string wrote)) return "The whitelist could not be written: " + wrote;
            return "Added " + account + " \"" + name + "\" [" + Whitelist.RolesText(roles) + "]. Join key: " + JoinKey.Format(key) + "\nGive it to them; the server keeps only its hash.";
        }

        private static bool IsSteam(string word, out string account)
        {
            account = null;
            string id = word.StartsWith("steam:", StringComparison.OrdinalIgnoreCase) ? word.Substring("steam:".Length) : word;
            // An id needs at least 5 digits, with or without the "steam:" prefix in any case.
            // "steam:12345" and "12345" both become "steam:12345" before normalizing, and "1234"
            // is not an id.
            if (id.Length < 5) return false;
            // Only ASCII 0-9 count; other Unicode digits make the word a role word instead.
            foreach (char digit in id) if (digit < '0' || digit > '9') return false;
            return Accounts.TryNormalize("steam:" + id, out account);
        }

        /// <summary>Writes the world.</summary>
        private static string Save(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return _world.Save();
        }

        /// <summary>Orderly stop: the notice, the countdown, then the finish.</summary>
        private static string Stop(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return Countdown(in ctx, args, restart: false);
        }

        /// <summary>The same orderly finish, as a restart.</summary>
        private static string Restart(in CommandContext ctx, IReadOnlyList<string> args)
        {
            return Countdown(in ctx, args, restart: true);
        }

        /// <summary>
        /// Shared by stop and restart: <c>[seconds] [message]</c> arms the countdown,
        /// <c>now</c> finishes this second, <c>cancel</c> calls the shutdown off.
        /// </summary>
        private static string Countdown(in CommandContext ctx, IReadOnlyList<string> args, bool restart)
        {
            string issuer = ctx.Issuer ?? "?";
            // "cancel" is checked before any number is read, so "stop cancel" never starts a
            // countdown.
            if (args.Count > 0 && string.Equals(args[0], "cancel", StringComparison.OrdinalIgnoreCase))
                return _life.Cancel(issuer);

            double seconds = DefaultStopSeconds;
            int next = 0;
            if (args.Count > 0)
            {
                if (string.Equals(args[0], "now", StringComparison.OrdinalIgnoreCase)) { seconds = 0; next = 1; }
                else if (Real(args[0], out float asked))
                {
                    // 86400 seconds is one day, the longest countdown.
                    if (asked < 0f || asked > StopCountdown.MostSeconds) return string.Format("\"{0}\": seconds from 0 to {1}.", args[0], StopCountdown.MostSeconds);
                    seconds = asked;
                    next = 1;
                }
            }
            // With no message words, null goes to Begin rather than an empty string.
            string text = args.Count > next ? Join(args, next) : null;
            return _life.Begin(seconds, restart, text, issuer);
        }

        /// <summary>A category alone shows its level, "*" the default; a level changes it.</summary>
        private static string LogLevelCmd(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // With no arguments, the reply shows the default level, the one "*" holds.
            if (args.Count == 0) return "Categories show from " + LogCore.LevelWord(_world.LevelOf("*")).ToLowerInvariant() + " up unless set (loglevel <category|*> <level>).";
            if (args.Count == 1) return args[0] + ": from " + LogCore.LevelWord(_world.LevelOf(args[0])).ToLowerInvariant() + " up.";
            if (args.Count != 2 || !LogCore.TryParseLevel(args[1], out LogLevel level))
                return "Usage: loglevel <category|*> <debug|info|warn|error|off>";
            _world.SetLogLevel(args[0], level);
            return args[0] + ": from " + LogCore.LevelWord(level).ToLowerInvariant() + " up.";
        }

        /// <summary>Sets the wire's traffic conditioning - the test control for play over a bad link.</summary>
        private static string NetSimCmd(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (args.Count != 1) return "Usage: netsim <rtt:jitter:loss[:dup]> | off   (e.g. netsim 200:30:3)";
            // The default conditions, with nothing simulated, are what "off" applies.
            NetConditions sim = default;
            if (!string.Equals(args[0], "off", StringComparison.OrdinalIgnoreCase) && !NetConditions.TryParse(args[0], out sim))
                return '"' + args[0] + "\": write rtt:jitter:loss[:dup], e.g. 200:30:3, or off.";
            return _world.NetSim(sim);
        }

        // ----------------------------- the helpers: every refusal is a sentence -----------------------------

        /// <summary>The shared shape of the player-only commands.</summary>
        private static string OnPlayer(IReadOnlyList<string> args, string usage, Func<PlayerSlot, string> act, string done)
        {
            if (args.Count != 1) return "Usage: " + usage;
            string reason;
            PlayerSlot player = PlayerRef.Find(args[0], _world.Players, out reason);
            if (player == null) return reason;
            // The name fills {0} with the invariant culture. A null from act means success, and a
            // sentence means the refusal.
            return Done(act(player), string.Format(CultureInfo.InvariantCulture, done, player.Name));
        }

        /// <summary>Nothing happens, or it does: a failure is a sentence, the success is the sentence.</summary>
        private static string Done(string problem, string done)
        {
            // Null means the act succeeded; any text is the refusal and is returned as is.
            return problem ?? done;
        }

        /// <summary>The name a message is said under: the steward, the issuer's player name, or the issuer.</summary>
        private static string Who(in CommandContext ctx)
        {
            if (ctx.Console) return "The steward";
            PlayerSlot slot = Issuer(in ctx);
            // A player name is preferred, then the raw issuer, then "?".
            return slot != null && !string.IsNullOrEmpty(slot.Name) ? slot.Name : ctx.Issuer ?? "?";
        }

        /// <summary>The issuer's own player, if they are here.</summary>
        private static PlayerSlot Issuer(in CommandContext ctx)
        {
            // The console has no player, so commands that need a body refuse it.
            return ctx.Console ? null : Find(AdminNet.AccountOf(ctx.Issuer));
        }

        /// <summary>The player holding an account, if they are here.</summary>
        private static PlayerSlot Find(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            foreach (PlayerSlot slot in _world.Players)
            {
                // Accounts are matched without regard to case, and null slots are skipped.
                if (slot != null && string.Equals(slot.Account, account, StringComparison.OrdinalIgnoreCase)) return slot;
            }
            return null;
        }

        /// <summary>Args[from..] read back as the message they were typed as.</summary>
        private static string Join(IReadOnlyList<string> args, int from)
        {
            StringBuilder text = new StringBuilder();
            // The words are joined with single spaces, so "msg Ada hi   there" arrives as "hi
            // there".
            for (int i = from; i < args.Count; i++) text.Append(i > from ? " " : "").Append(args[i]);
            return text.ToString();
        }

        /// <summary>A number a player typed (invariant, finite); fails rather than guesses.</summary>
        private static bool Real(string word, out float value)
        {
            // Invariant culture, so "1,5" fails and "1.5" or "1e3" pass. NaN and infinities are
            // refused even though they parse.
            return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>on/off words a player types; fails rather than guesses.</summary>
        private static bool OnOff(string word, out bool on)
        {
            // Null is read as empty, which matches no word and fails.
            switch ((word ?? "").ToLowerInvariant())
            {
                case "on": case "yes": case "true": case "1": on = true; return true;
                case "no": case "off": case "false": case "0": on = false; return true;
                default: on = false; return false;
            }
        }

        /// <summary>Where the world is, in its own units, said plainly.</summary>
        private static string Pos(Vector2 at)
        {
            // At most one decimal, with trailing zeros dropped: (12.0, -120.46) shows as "(12,
            // -120.5)".
            return "(" + at.x.ToString("0.#", CultureInfo.InvariantCulture) + ", " + at.y.ToString("0.#", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Bytes, in B, KB or MB.</summary>
        private static string Bytes(long bytes)
        {
            // 1023 shows as "1023 B", 1536 as "1.5 KB" and 3145728 as "3.0 MB".
            return bytes < 1024L * 1024L
                ? (bytes < 1024 ? bytes.ToString(CultureInfo.InvariantCulture) + " B" : (bytes / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB")
                : (bytes / (1024d * 1024d)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>How long the server has been up, in the words a person reads.</summary>
        public static string Uptime(double seconds)
        {
            // Negative time counts as 0. 90061 s shows as "1d 1h", 3725 s as "1h 02m" and 59 s as
            // "0m 59s".
            TimeSpan elapsed = TimeSpan.FromSeconds(Math.Max(0, seconds));
            if (elapsed.TotalDays >= 1) return string.Format("{0}d {1}h", (int)elapsed.TotalDays, elapsed.Hours);
            if (elapsed.TotalHours >= 1) return string.Format("{0}h {1:00}m", (int)elapsed.TotalHours, elapsed.Minutes);
            return string.Format("{0}m {1:00}s", (int)elapsed.TotalMinutes, elapsed.Seconds);
        }

        /// <summary>The highest role a command's flags hold, in a plain word.</summary>
        private static string RoleWord(PlayerRoles min)
        {
            // The highest flag wins: Gm|Admin reads "admin", and no flags at all reads "anyone".
            if ((min & PlayerRoles.Dev) != 0) return "dev";
            if ((min & PlayerRoles.Admin) != 0) return "admin";
            if ((min & PlayerRoles.Gm) != 0) return "gm";
            if ((min & PlayerRoles.Helper) != 0) return "helper";
            return (min & PlayerRoles.Player) != 0 ? "player" : "anyone";
        }

        /// <summary>A new domain never starts as the last one's server: the world behind these is new too.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _world = null;
            _life = null;
        }
    }
}
