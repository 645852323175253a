/*
 * Serves the admin commands against the running game. It answers questions about the session,
 * mode, stage, players and scene, and acts on player bodies: kick, teleport, heal, kill, freeze,
 * give and take. It also spawns and despawns world entities, sends notices, and keeps the
 * whitelist, bans and closed-door reason. Most members read the game's static state fresh on every
 * call; the fields it keeps (the file-backed whitelist and bans, the door reason and the static
 * Frozen set) matter mainly while NetSession.Admission is null, because once an admission exists
 * its copies are preferred. Actions return null on success and a sentence for the admin otherwise.
 * A reason given to CloseDoor before any admission exists reaches one only when ApplyDoor is
 * called after it appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Core;
using Environment;
using Net.Bodies;
using Net.Items;
using Net.Replication;
using Net.Session;
using Net.Wire;
using Player;
using Modes;
using Saving;

namespace Net.Admin
{
    /// <summary>
    /// The live game as admin commands see it: the session, the players and
    /// their bodies, items in the world, the door, saving and stopping.
    /// </summary>
    public sealed class ServerWorld : IServerWorld
    {
        /// <summary>
        /// Folder that holds whitelist.json and bans.json whenever the session names no bans path
        /// of its own.
        /// </summary>
        private readonly string _data;
        /// <summary>
        /// Chooses the MaxPlayers fallback and whether Shutdown quits the process or only leaves to
        /// the title.
        /// </summary>
        private readonly bool _dedicated;
        // The whitelist and bans in force without a login server: what is on
        // disk, read at the first question, kept as the one copy every answer
        // reads - and every <c>admin list</c>/<c>ban</c> rewrites.
        private WhitelistFile _list;
        private BanList _bans;

        /// <summary>
        /// Read by Perf and never written in this class; a null here concatenates as an empty
        /// string, so Perf still returns the scene census.
        /// </summary>
        internal string PerfLine;
        internal string HitchLine;

        public ServerWorld(string dataFolder, bool dedicated)
        {
            _data = dataFolder;
            _dedicated = dedicated;
        }

        public string Version => Application.version;

        public string ModeId => GameModes.Current.Info.Id;

        public string World => ModeArgs.Current.World;

        public string Stage => ModeFlow.Stage.ToString();

        public int MaxPlayers
        {
            get
            {
                // A positive MaxPlayers from the admission wins; an admission with 0, or none at
                // all, falls back to BootRoute's figure for the current mode and arguments.
                var sent = NetSession.Admission;
                return sent != null && sent.MaxPlayers > 0
                    ? sent.MaxPlayers
                    : BootRoute.MostPlayers(ModeArgs.Current, GameModes.Current, _dedicated);
            }
        }

        public ushort Port => ModeArgs.Current.Port;

        public bool Dedicated => _dedicated;

        /// <inheritdoc cref="IServerWorld.SessionUp"/>
        public bool SessionUp => NetHub.Online && Authority.Decides;

        public double Now => Time.realtimeSinceStartupAsDouble;

        public DateTime UtcNow => DateTime.UtcNow;

        private static readonly PlayerSlot[] Nobody = new PlayerSlot[0];

        /// <inheritdoc cref="IServerWorld.Players"/>
        public IReadOnlyList<PlayerSlot> Players
        {
            get
            {
                // Offline, the shared empty array is returned, so callers can count and iterate
                // without a null check.
                if (!Authority.Online)
                {
                    return Nobody;
                }

                return Roster.All;
            }
        }

        public bool TryStats(ulong peer, out PeerStats stats)
        {
            stats = default;
            // Either a missing runner or a runner without a server role yields false, with stats
            // left at default.
            var runner = NetSession.Runner?.Server;
            return runner != null && runner.TryGetStats(peer, out stats);
        }

        public bool TryPosition(PlayerSlot player, out Vector2 at)
        {
            at = default;
            var body = player?.Body;
            if (body == null)
            {
                return false;
            }

            // The implicit Vector3-to-Vector2 conversion drops z.
            at = body.transform.position;
            return true;
        }

        public string Census()
        {
            // Items appear in the line only when Count's hook ran without throwing, e.g. "npcs 4
            // (A2 N1 D1) animals 3 | buildings 12".
            var c = Count();
            var text = $"npcs {c.Npcs} (A{c.NpcsActive} N{c.NpcsNear} D{c.NpcsDormant}) animals {c.Animals}"
                + (c.HasItems ? $" items {c.Items}" : string.Empty);
            return $"{text} | buildings {Building.All.Count}";
        }

        /// <summary>
        /// The numbers behind <see cref="Census"/>, also for the perf line.
        /// </summary>
        internal PerfCensus Count()
        {
            var c = new PerfCensus { Players = Players.Count, MaxPlayers = MaxPlayers };
            // Entries with no body are skipped; NpcBrain bodies are tallied by tier, with any tier
            // other than Active or Near counted as dormant, and every other body counts as an
            // animal.
            foreach (var live in SimLod.All)
            {
                if (live == null || live.Body == null)
                {
                    continue;
                }

                if (live.Body is NpcBrain)
                {
                    c.Npcs++;
                    switch (live.Tier)
                    {
                        case SimTier.Active: c.NpcsActive++; break;
                        case SimTier.Near: c.NpcsNear++; break;
                        default: c.NpcsDormant++; break;
                    }
                }
                else
                {
                    c.Animals++;
                }
            }

            // Until a day (or a return to title) has run, nothing has
            // registered - the running ones are answerable all the same.
            if (c.Npcs == 0)
            {
                // This fallback counts NPCs without tiers, so the total can be nonzero while A, N
                // and D all stay 0. The explicit null test uses Unity's overload and skips
                // destroyed objects, which the pattern match alone would let through.
                foreach (var body in Character.All)
                {
                    if (body is NpcBrain npc && npc != null)
                    {
                        c.Npcs++;
                    }
                }
            }

            // A throwing hook is logged and leaves HasItems false, so the census omits items
            // rather than failing.
            if (AdminHooks.ItemCount != null)
            {
                try
                {
                    c.Items = AdminHooks.ItemCount();
                    c.HasItems = true;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            return c;
        }

        /// <inheritdoc cref="IServerWorld.Lod"/>
        public string Lod()
        {
            return LodRunner.Census();
        }

        /// <inheritdoc cref="IServerWorld.Perf"/>
        public string Perf()
        {
            // The hitch line is added only when non-empty; the scene census always follows on its
            // own line.
            var line = PerfLine + (string.IsNullOrEmpty(HitchLine)
                ? string.Empty
                : "\nlast hitch: " + HitchLine);
            return line + "\n" + SceneCensus();
        }

        // What the scene holds, grouped by the root name.
        private static string SceneCensus()
        {
            var seen = new Dictionary<string, int>();
            // Inactive objects are included, and no sort is asked of Unity because the counts are
            // ranked below.
            var all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var t in all)
            {
                // Counting is keyed by root name, so distinct roots sharing a name merge into one
                // entry.
                var name = t.root != null ? t.root.name : t.name;
                seen[name] = seen.TryGetValue(name, out var n) ? n + 1 : 1;
            }

            var ranked = new List<KeyValuePair<string, int>>(seen);
            // Ranks by count, largest first.
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));

            var text = new StringBuilder("objects ").Append(all.Length).Append(" under ").Append(seen.Count).Append(" roots:");
            // At most the top 15 roots are listed, e.g. "objects 120 under 3 roots: Map x80, UI
            // x30, Player x10".
            for (var i = 0; i < Math.Min(15, ranked.Count); i++)
            {
                text.Append(i > 0 ? ", " : " ").Append(ranked[i].Key).Append(" x").Append(ranked[i].Value);
            }

            return text.ToString();
        }

        public bool Kick(PlayerSlot player, string reason)
        {
            var hub = NetHub.Impl;
            // Only a server can kick, and never the local player; a null player is refused too.
            if (hub == null || !hub.IsServer || player == null || player.IsLocal)
            {
                return false;
            }

            hub.Kick(player.Peer, reason);
            return true;
        }

        public string Teleport(PlayerSlot player, Vector2 to)
        {
            var body = player?.Body;
            if (body == null)
            {
                return player?.Name + " has no body here.";
            }

            // A local body is moved directly. Zeroing the rigidbody velocity keeps it from
            // carrying its old momentum, and the transform keeps its own z.
            if (body.NetMode == BodyMode.Local)
            {
                if (body.rb != null)
                {
                    body.rb.position = to;
                    body.rb.linearVelocity = Vector2.zero;
                }

                body.transform.position = new Vector3(to.x, to.y, body.transform.position.z);
                return null;
            }

            // When the hook is set it decides every teleport of a non-local body, and its text
            // becomes the answer.
            if (AdminHooks.Teleport != null)
            {
                return AdminHooks.Teleport(player, to);
            }

            // A host's body answers for itself; a remote one teleports by the
            // interpolation's own rule - a snap, not walked there.
            if (body.Driver is FollowDriver follow)
            {
                follow.Teleport(to, CorrectionReason.Admin);
                return null;
            }

            // Reached for a non-local body whose driver is not a FollowDriver.
            return player.Name + "'s body is not followed from their machine here - it cannot be moved.";
        }

        public string Heal(PlayerSlot player)
        {
            var body = player?.Body;
            if (body == null || body.Health == null)
            {
                return player?.Name + " has no body here.";
            }

            // The alive check comes before the stats check, so a dead body is reported as dead
            // even when it has no stats.
            if (!body.IsAlive)
            {
                return player.Name + " is dead - they wake by the mode's rules.";
            }

            if (body.Health.stats == null)
            {
                return player.Name + "'s body has no health to fill.";
            }

            MendNet.Whole(player);

            // The search includes inactive children, so a disabled Hunger component is still fed.
            var needs = body.GetComponentInChildren<Hunger>(true);
            if (needs != null)
            {
                needs.Feed();
            }

            return null;
        }

        public string Kill(PlayerSlot player)
        {
            var body = player?.Body;
            if (body == null || body.Health == null)
            {
                return player?.Name + " has no body here.";
            }

            if (!body.IsAlive)
            {
                return player.Name + " is dead already.";
            }

            // A dead body is refused above, so Kill runs only on a living one.
            body.Health.Kill();
            return null;
        }

        /// <summary>
        /// Remote bodies some admin has frozen by taking script control of them.
        /// </summary>
        private static readonly HashSet<PlayerMovement> Frozen = new HashSet<PlayerMovement>();

        /// <summary>
        /// Remote bodies are held through script control and tracked in Frozen; local bodies are
        /// held by installing the Held driver. Either way, only a hold made here is released here.
        /// </summary>
        public string Freeze(PlayerSlot player, bool frozen)
        {
            var body = player?.Body;
            if (body == null)
            {
                return player?.Name + " has no body here.";
            }

            if (body.NetMode != BodyMode.Local)
            {
                if (AdminHooks.Freeze != null)
                {
                    return AdminHooks.Freeze(player, frozen);
                }

                if (!(body.Driver is FollowDriver))
                {
                    return player.Name + "'s body is not followed from their machine here - it cannot be held.";
                }

                // Destroyed bodies compare equal to null in Unity and are pruned before any
                // membership check.
                Frozen.RemoveWhere(held => held == null);
                if (frozen)
                {
                    // Freezing a body that is already held is a quiet no-op.
                    if (Frozen.Contains(body))
                    {
                        return null;
                    }

                    // Refused when something else already scripts the body, so a later unfreeze
                    // never releases control this class did not take.
                    if (body.IsScripted)
                    {
                        return "Something else holds " + player.Name + " now.";
                    }

                    body.TakeScriptControl();
                    Frozen.Add(body);
                    return null;
                }

                // Control is released only for bodies this set took; unfreezing one never frozen
                // here changes nothing.
                if (Frozen.Remove(body))
                {
                    body.ReleaseScriptControl(false);
                }

                return null;
            }

            if (frozen)
            {
                // The same shared driver means the body is already held; any other driver is left
                // alone and reported.
                if (body.Driver == Held.Driver)
                {
                    return null;
                }

                if (body.Driver != null)
                {
                    return "Something else drives " + player.Name + " now.";
                }

                body.Driver = Held.Driver;
                return null;
            }

            // Unfreezing clears the driver only when it is the Held driver.
            if (body.Driver == Held.Driver)
            {
                body.Driver = null;
            }

            return null;
        }

        /// <summary>
        /// The driver a held body carries: chooses no intent, changes no state -
        /// so the body is exactly where it stands and nothing presses on it.
        /// </summary>
        private sealed class Held : ICharacterDriver
        {
            /// <summary>
            /// One shared instance; Freeze recognises a held body by reference equality against it.
            /// </summary>
            public static readonly ICharacterDriver Driver = new Held();

            public void Drive(Character body, ref BodyIntent intent)
            {
            }

            public bool Move(Character body, float fixedDt)
            {
                return false;
            }
        }

        public string Give(PlayerSlot player, string itemId, int count)
        {
            if (!Bag(player, out var bag, out var why))
            {
                return why;
            }

            var item = Content.Item(itemId);
            if (item == null)
            {
                return "No item is called \"" + itemId + "\".";
            }

            // AddItem returns success and an optional text; a failure with no text is answered as
            // "It does not fit."
            var (added, text) = bag.AddItem(item, (uint)count);
            return added ? null : (text ?? "It does not fit.");
        }

        public string Take(PlayerSlot player, string itemId, int count)
        {
            if (!Bag(player, out var bag, out var why))
            {
                return why;
            }

            var item = Content.Item(itemId);
            if (item == null)
            {
                return "No item is called \"" + itemId + "\".";
            }

            // Checked first so a shortfall is worded with the requested count and item id rather
            // than the bag's own text.
            if (!bag.HasItem(item, (uint)count))
            {
                return player.Name + " does not carry " + count + " x " + itemId + ".";
            }

            var (removed, text) = bag.RemoveItem(item, (uint)count);
            return removed ? null : (text ?? "It could not be taken.");
        }

        /// <summary>
        /// Shared precondition for Give and Take: the player needs a body with a
        /// CharacterInventory. With a null player the message starts with an empty name.
        /// </summary>
        private static bool Bag(PlayerSlot player, out CharacterInventory bag, out string why)
        {
            bag = null;
            why = null;
            var body = player?.Body;
            if (body == null || !body.TryGetComponent(out bag))
            {
                why = player?.Name + " has no body (or bag) here.";
                return false;
            }

            return true;
        }

        public string Spawn(string kind, string id, Vector2 at)
        {
            // Kind must be exactly "item" or "thing"; any other value gets the refusal text.
            switch (kind)
            {
                case "item":
                {
                    var item = Content.Item(id);
                    if (item == null)
                    {
                        return "No item is called \"" + id + "\".";
                    }

                    // Spawns a single item, whatever count the caller had in mind.
                    return WorldItems.Spawn(item, 1, at, default) == null ? id + " could not be made." : null;
                }

                case "thing":
                {
                    // The id is tried as given first, then with "thing/" prefixed, so both "crate"
                    // and "thing/crate" resolve.
                    var prefab = Content.Prefab(id) ?? Content.Prefab("thing/" + id);
                    if (prefab == null)
                    {
                        return "No thing is called \"" + id + "\".";
                    }

                    return WorldItems.SpawnThing(prefab, at, default) == null
                        ? id + " could not be made."
                        : null;
                }

                default:
                    return "NPCs come from the mode's roster (N1/RP1) - spawning one by hand is not in this build yet.";
            }
        }

        public string Despawn(uint netId)
        {
            var id = new NetId(netId);
            var go = NetEntities.Find(id);
            if (go == null)
            {
                // When no entity matches, the message also notes whether replication is missing
                // altogether.
                return $"Nothing in the world has the net id {netId}"
                    + (NetEntities.Impl == null ? " (no replication in this build yet)." : ".");
            }

            // Player bodies are refused and left to Kick or Kill.
            if (go.GetComponent<PlayerMovement>() != null)
            {
                return "That is a player's body: kick or kill them instead.";
            }

            // Unregistered with the Admin reason before the object is destroyed.
            NetEntities.Remove(id, DespawnReason.Admin);
            UnityEngine.Object.Destroy(go);
            return null;
        }

        public bool Notice(PlayerSlot to, string from, string text, PlayerSlot by = null)
        {
            // A null recipient broadcasts; a direct notice carries the sender's peer id, or 0 when
            // no sender is given.
            var sentTo = to == null
                ? Notices.ToAll(from, text)
                : Notices.ToPeer(to.Peer, from, text, (ulong)(by == null ? 0 : (long)by.Peer));

            // An undelivered notice is written to the log, so its text still reaches the console.
            if (!sentTo)
            {
                Debug.Log(to == null
                    ? $"[chat] (to everyone, not delivered) {from}: {text}"
                    : $"[chat] (to {to.Name}, not delivered) {from}: {text}");
            }

            return sentTo;
        }

        public Net.Wire.WhitelistFile Whitelist
        {
            get
            {
                // The session's whitelist wins; otherwise whitelist.json in the data folder is
                // loaded once and that instance is kept.
                var active = NetSession.Whitelist;
                if (active != null)
                {
                    return active;
                }

                if (_list == null)
                {
                    _list = new WhitelistFile(Path.Combine(_data, "whitelist.json"), 5.0);
                    _list.Load();
                }

                return _list;
            }
        }

        public BanList Bans
        {
            get
            {
                var sent = NetSession.Admission;
                if (sent != null)
                {
                    // With an admission its list is used, created empty if null, and bans.json is
                    // not read.
                    return sent.Bans ??= new BanList();
                }

                // The file is loaded at most once. A failed load logs and keeps an empty list, and
                // because _bans is then non-null no later call retries it.
                if (_bans == null && !BanList.TryLoad(BansPath, out _bans, out var why))
                {
                    // Not silence: a bans file that does not read is exactly the
                    // file the next write replaces. Say so, and keep an empty
                    // list rather than treating every question as a crash.
                    UnityEngine.Debug.LogError($"[admin] {BansPath} does not read ({why}): bans made now replace it when saved");
                    _bans = new BanList();
                }

                return _bans;
            }
        }

        // The session's own bans path when it names one; otherwise the
        // server's own folder - the same rule the whitelist file uses.
        private string BansPath => NetSession.BansPath ?? Path.Combine(_data, "bans.json");

        /// <inheritdoc cref="IServerWorld.SaveBans"/>
        public bool SaveBans(out string error)
        {
            // Saves whichever list Bans returns, so with an admission the admission's bans are
            // what get written to BansPath.
            return Bans.Save(BansPath, out error);
        }

        // Written first, applied by ApplyDoor: ServerWorld's own copy, because
        // without a server session there is no admission to hold the reason
        // yet - whichever admission comes later is given it.
        private string _closed;

        public void CloseDoor(string reason)
        {
            // The reason is stored locally first and pushed to the admission when one exists; a
            // null reason clears both.
            _closed = reason;
            var sent = NetSession.Admission;
            if (sent != null)
            {
                sent.ClosedReason = reason;
            }
        }

        /// <inheritdoc cref="IServerWorld.Closed"/>
        public string Closed
        {
            get
            {
                var sent = NetSession.Admission;
                // Once an admission exists its reason is reported, even if it differs from the
                // local one.
                return sent != null ? sent.ClosedReason : _closed;
            }
        }

        // Until a session is up there is no admission yet; each call re-pushes
        // the note, so a door closed in the world's first frames still lands.
        internal void ApplyDoor()
        {
            // Only a non-null reason is re-pushed; calling this repeatedly just rewrites the same
            // value.
            if (_closed != null)
            {
                var sent = NetSession.Admission;
                if (sent != null)
                {
                    sent.ClosedReason = _closed;
                }
            }
        }

        public string Door()
        {
            var sent = NetSession.Admission;
            // Reading Whitelist and Bans here can load their files on the first call.
            var list = Whitelist.Current;
            var closed = Closed;
            var line = sent != null
                ? $"door: up to {sent.MaxPlayers} players, auth {(sent.Auth == AuthMode.None ? "none" : "key")}"
                : "door: no session yet";
            return line
                + $", whitelist {(list.Open ? "open" : "closed")} with {list.Count}, bans {Bans.Count}"
                + (closed != null ? " | CLOSED: " + closed : string.Empty);
        }

        /// <inheritdoc cref="IServerWorld.Save"/>
        public string Save()
        {
            // Saving needs the flow running and in the Playing stage; any other stage is named in
            // the reply.
            if (!ModeFlow.Running || ModeFlow.Stage != FlowStage.Playing)
            {
                return $"The world is not up yet ({ModeFlow.Stage}): nothing to save.";
            }

            var mode = GameModes.Current;
            try
            {
                // A throwing save is logged and its message returned; success only confirms the
                // request was made.
                mode.Save(SaveReason.Admin);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return mode.Info.Id + "'s save failed: " + e.Message;
            }

            return "Asked " + mode.Info.Id + " to save its world (the store logs what it wrote).";
        }

        public string NetSim(NetConditions conditions)
        {
            if (NetSession.Runner == null)
            {
                return "No session runs.";
            }

            // Without live conditions, nothing is changed and the text explains when they can be
            // set.
            if (Net.Session.NetSim.Live == null)
            {
                return "Network conditions change live only in development builds, or on a server started with -netsim.";
            }

            Net.Session.NetSim.Set(conditions);
            if (!conditions.Active)
            {
                return "Network conditions off.";
            }

            // The invariant culture keeps decimal points fixed regardless of the machine's locale.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Network: {0} ms round trip, {1} ms jitter, {2}% loss, {3}% doubled.",
                conditions.RttMs, conditions.JitterMs, conditions.LossPct, conditions.DupPct);
        }

        /// <summary>
        /// No-op without a sink; with one (bound to <see cref="ServerLog"/>)
        /// the level is effective on the very next line every subsystem asks
        /// about - the whole point of <c>admin log</c>.
        /// </summary>
        public void SetLogLevel(string category, LogLevel level)
        {
            ServerLog.Sink?.SetLevel(category, level);
        }

        /// <inheritdoc cref="IServerWorld.LevelOf"/>
        public LogLevel LevelOf(string category)
        {
            // Without a sink every category reports Info.
            return ServerLog.Sink?.LevelOf(category) ?? LogLevel.Info;
        }

        public void Shutdown(int exitCode, string kickText)
        {
            // A non-dedicated host returns to the title and exitCode goes unused.
            if (!_dedicated)
            {
                // The host leaving ends the run they hosted - down to the title.
                ModeFlow.Leave(kickText);
                return;
            }

            // HoldQuit receives the exit code before ModeFlow.Shutdown is asked to stop the run.
            ServerBoot.HoldQuit(exitCode);
            ModeFlow.Shutdown(exitCode, kickText);
        }

        /// <summary>
        /// Runs at subsystem registration, so an editor play session started without a domain
        /// reload begins with an empty Frozen set.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Frozen.Clear();
        }
    }
}
