using System;
using System.Collections.Generic;
using Net.Admin;
using Net.Session;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Chat
{
    /// <summary>
    /// Connects chat to the network session: creates the server or client
    /// half when a session goes live, drops it when the session ends, and
    /// turns what the player types into lines, commands and replies.
    /// </summary>
    public static class ChatNet
    {
        /// <summary>
        /// What the log says when reply is typed before any whisper has come
        /// in this session.
        /// </summary>
        public const string NobodyWhisperedReason = "Nobody has whispered to you yet.";
        /// <summary>
        /// What the log says when a server whisper is answered with reply.
        /// </summary>
        public const string ServerWhisperedReason =
            "The server's words cannot be answered.";
        /// <summary>
        /// What reply answers when the whisperer is no longer there, with
        /// <c>{0}</c> the name the inbox kept for them.
        /// </summary>
        public const string GoneReason = "{0} is not here any more.";

        /// <summary>The server half while this process IS the server.</summary>
        public static ChatServer Server { get; private set; }

        /// <summary>The connecting half while this process is a client.</summary>
        public static ChatClient Client { get; private set; }

        /// <summary>A session is live -- the host counts.</summary>
        public static bool Live { get { return Server != null || Client != null; } }

        /// <summary>
        /// May <see cref="Say"/> be called here -- a session is live, this
        /// machine's player exists and the game mode allows chat.
        /// </summary>
        public static bool CanChat { get { return Live && Authority.HasLocalPlayer && Modes.GameModes.Allows(Modes.Feature.Chat); } }

        /// <summary>Raised when <see cref="Live"/> changes.</summary>
        public static event Action<bool> LiveChanged;

        /// <summary>The local inbox the chat view reads.</summary>
        public static readonly ChatInbox Inbox = new ChatInbox();

        /// <summary>The GmNet sequences of commands run from chat whose
        /// answers are still owed to the log.</summary>
        private static readonly HashSet<ushort> Asked = new HashSet<ushort>();

        // -- lifecycle --------------------------------------------------
        /// <summary>
        /// Clears the static state a previous play session may have left
        /// behind.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at play start, before any scene loads. Without it a previous run's server,
            // client, listeners or pump object could still count as live.
            Server = null;
            Client = null;
            LiveChanged = null;
            _pump = null;
            ChatNet.Inbox.Clear();
        }

        // -- wiring -----------------------------------------------------
        /// <summary>
        /// Subscribes to the session's events and registers the chat and
        /// dev commands.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Remove before add, so hooking more than once never leaves a handler subscribed
            // twice.
            NetSession.Live -= OnLive;
            NetSession.Live += OnLive;
            NetSession.Ended -= OnEnded;
            NetSession.Ended += OnEnded;
            NetSession.PlayerLeaving -= OnLeaving;
            NetSession.PlayerLeaving += OnLeaving;
            ChatCommands.Register();
            DevCommands.Register();
        }

        private static void OnLive(Role role)
        {
            // A second Live without an Ended first must not leave two halves attached or two pump
            // objects running.
            Drop();
            INetHub hub = NetHub.Impl;
            // With no hub nothing is created, Live stays false and LiveChanged is not raised.
            if (hub == null)
            {
                return;
            }
            Inbox.Clear();
            // Real time since startup is not slowed or stopped by the time scale.
            Inbox.Clock = () => Time.realtimeSinceStartupAsDouble;
            // Only one half ever exists. A host takes the server branch, so its own player talks
            // to the server half directly.
            if (hub.IsServer)
            {
                Server = new ChatServer(hub, new World());
                Server.Attach();
            }
            else
            {
                Client = new ChatClient(hub, Inbox);
                Client.Attach();
            }
            GmNet.Start(hub);
            // The pump survives scene loads, so Tick keeps running while scenes change within a
            // session.
            _pump = new GameObject("Chat");
            UnityEngine.Object.DontDestroyOnLoad(_pump);
            _pump.AddComponent<ChatPump>();
            Raise(true);
        }

        private static void OnEnded(string why)
        {
            // Read before Drop clears the halves, so LiveChanged(false) is raised only when a
            // session had been live.
            bool was = Live;
            Drop();
            if (was)
            {
                Raise(false);
            }
        }

        private static void OnLeaving(PlayerSlot slot, Modes.LeaveReason why)
        {
            Server?.NoteLeaving(slot, why);
        }

        private static void Drop()
        {
            Server?.Detach();
            Client?.Detach();
            Server = null;
            Client = null;
            GmNet.Stop();
            if (_pump != null)
            {
                UnityEngine.Object.Destroy(_pump);
            }
            _pump = null;
        }

        private static void Raise(bool live)
        {
            if ((object)LiveChanged == null) return;
            // Each listener runs in its own try, so one that throws neither stops the rest nor
            // breaks OnLive or OnEnded.
            foreach (Delegate d in LiveChanged.GetInvocationList())
            {
                try { ((Action<bool>)d)(live); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        private static GameObject _pump;

        // -- times ------------------------------------------------------
        /// <summary>
        /// Driven every frame from <see cref="ChatPump"/>'s <c>Update</c>.
        /// </summary>
        internal static void Tick()
        {
            Server?.Tick();
            GmNet.Tick();
        }

        // -- the two verbs (the API a game talks to) ---------------------
        /// <summary>
        /// Tell the rest of the session this machine is typing, or has
        /// stopped.
        /// </summary>
        public static void SetTyping(bool on)
        {
            // The server half takes the local player's state directly; only a client sends it over
            // the network.
            if (Server != null)
            {
                Server.SetTyping(Roster.Local, on);
                return;
            }
            Client?.SendTyping(on);
        }

        /// <summary>
        /// Speak a line, on the server directly or through the client:
        /// <c>false</c> when the line was not sent.
        /// </summary>
        public static bool Say(ChatChannel channel, string text, string to = null)
        {
            if (Server != null)
            {
                return Server.Say(Roster.Local, channel, text, to);
            }
            return Client != null && Client.Send(channel, text, to);
        }

        // -- what the typed name means ----------------------------------
        /// <summary>
        /// Act on a line typed into the chat field: a command, a reply or a
        /// line to send. <c>false</c> only when a line meant to be sent was
        /// not.
        /// </summary>
        public static bool Typed(string typed, ChatChannel current)
        {
            ChatCommand c = ChatRules.Parse(typed, current);
            switch (c.Ask)
            {
                case ChatAsk.Nothing:
                    return true;
                case ChatAsk.Help:
                    Note(ChatRules.HelpText);
                    // Besides chat's own help line, a machine allowed to run commands also asks
                    // the command channel for its help.
                    if (RunsCommands)
                    {
                        RunCommand("help");
                    }
                    return true;
                case ChatAsk.Clear:
                    Inbox.Log.Clear();
                    return true;
                case ChatAsk.Emote:
                    Roster.Local?.Body?.StartEmote(Player.Emotes.Parse(c.Emote));
                    return true;
                case ChatAsk.Error:
                    // Only an unknown /word is forwarded; other errors, such as a missing whisper
                    // name, are only logged. If the command was not sent, the unknown-command
                    // error is logged instead.
                    if (c.Error == ChatRules.NoCommandReason && RunsCommands)
                    {
                        // A /word chat does not know may be a command this
                        // machine is allowed to run.
                        if (RunCommand(typed))
                        {
                            return true;
                        }
                    }
                    Note(c.Error, c.ErrorArg);
                    return true;
                case ChatAsk.Reply:
                    // Peer 0 marks a whisper from the server, the same peer id Note gives system
                    // lines.
                    ulong answers = Inbox.Log.LastWhispererPeer;
                    if (Inbox.Log.LastWhisperer == null)
                    {
                        Note(NobodyWhisperedReason);
                    }
                    else if (answers == 0UL)
                    {
                        Note(ServerWhisperedReason);
                    }
                    else
                    {
                        Person whom;
                        // The answer is addressed by peer id through PeerWord rather than by the
                        // name the inbox kept.
                        if (!Inbox.People.TryGet(answers, out whom))
                        {
                            Note(GoneReason, Inbox.Log.LastWhisperer);
                        }
                        else
                        {
                            return Say(ChatChannel.Whisper, c.Text,
                                Addressee.PeerWord(answers));
                        }
                    }
                    // Logged errors also return true; false means only that a line meant for
                    // sending was not sent.
                    return true;
                default:
                    return Say(c.Channel, c.Text, c.To);
            }
        }

        /// <summary>
        /// Ask who is in the session. A server answers itself; a client asks
        /// the server.
        /// </summary>
        public static void AskPeople()
        {
            if (Server != null)
            {
                Server.AskPeople(Roster.Local);
                return;
            }
            Client?.AskPeople();
        }

        // -- Dev-tier commands ------------------------------------------
        /// <summary>
        /// Whether this machine may run administration commands: it holds
        /// the Dev role, or the command channel is available.
        /// </summary>
        private static bool RunsCommands { get { return (GmNet.LocalRoles & PlayerRoles.Dev) != 0 || GmNet.Available; } }

        /// <returns>True when the text was sent as a command; false when it
        /// was not.</returns>
        private static bool RunCommand(string typed)
        {
            // A sequence of 0 means the command was not sent.
            ushort seq = GmNet.Run(typed.Trim().TrimStart('/'));
            if (seq == 0)
            {
                return false;
            }
            // Remove before add, so the handler stays subscribed once however many commands run.
            GmNet.Answered -= OnCommandAnswered;
            GmNet.Answered += OnCommandAnswered;
            Asked.Add(seq);
            return true;
        }

        private static void OnCommandAnswered(ushort seq, string reply)
        {
            // Answers to commands not asked from here are ignored. Removing the sequence means an
            // answer that arrives twice is logged once.
            if (!Asked.Remove(seq) || string.IsNullOrEmpty(reply))
            {
                return;
            }
            // A multi-line answer becomes one system line per non-blank line, with trailing
            // whitespace such as a carriage return trimmed.
            string[] lines = reply.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                // Passed as the argument, not the template, so the answer's
                // own text is never read as a format.
                Note("{0}", line.TrimEnd());
            }
        }

        // -- replies Chat leaves for itself ------------------------------
        /// <summary>
        /// Log a line for the player here as a system message, without
        /// sending anything.
        /// </summary>
        public static void Note(string template, string a0 = null)
        {
            // The template and its single argument travel separately, with From carrying the
            // argument, or "" when there is none.
            ChatNet.Inbox.Hear(new ChatLine
            {
                Channel = ChatChannel.System,
                FromPeer = 0UL,
                From = a0 ?? "",
                Text = template,
            });
        }

        /// <summary>The chat server's view of the players and their
        /// positions.</summary>
        private sealed class World : IChatWorld
        {
            public IReadOnlyList<PlayerSlot> Players { get { return Roster.All; } }

            public bool TryPosition(PlayerSlot who, out Vector2 at)
            {
                at = default(Vector2);
                PlayerMovement m = who?.Body;
                // A missing or dead body reports no position.
                if (m == null || !m.IsAlive)
                {
                    return false;
                }
                at = m.transform.position;
                return true;
            }

            public double Now { get { return Time.realtimeSinceStartupAsDouble; } }

            public ChatInbox LocalInbox
            {
                // Without a local player the server half gets no inbox to fill.
                get { return Authority.HasLocalPlayer ? Inbox : null; }
            }

            public bool ChatAllowed { get { return Modes.GameModes.Allows(Modes.Feature.Chat); } }

            public void Log(string line)
            {
                UnityEngine.Debug.Log(line);
            }
        }
    }

    /// <summary>
    /// Drives <see cref="ChatNet.Tick"/> every frame while a session is live.
    /// </summary>
    public sealed class ChatPump : MonoBehaviour
    {
        private void Update()
        {
            ChatNet.Tick();
        }
    }
}
