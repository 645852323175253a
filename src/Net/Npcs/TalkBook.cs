using System.Collections.Generic;
using Net.Replication;
using Net.Wire;

namespace Net.Npcs
{
    /// <summary>
    /// Who is in conversation with whom. Held by the authority, which ends a talk when its peer
    /// leaves and lets the NPC go. A peer talks to one NPC at a time; an NPC may have several
    /// talkers.
    /// </summary>
    public sealed class TalkBook
    {
        /// <summary>
        /// _byNpc and _byPeer mirror each other. Every peer in an NPC's list maps back to that NPC.
        /// </summary>
        private readonly Dictionary<uint, List<ulong>> _byNpc = new Dictionary<uint, List<ulong>>();
        private readonly Dictionary<ulong, uint> _byPeer = new Dictionary<ulong, uint>();
        /// <summary>
        /// Emptied talker lists are kept here for reuse. Clear leaves them in place.
        /// </summary>
        private readonly Stack<List<ulong>> _spare = new Stack<List<ulong>>();

        /// <summary>
        /// Record that this peer is talking to this NPC. True when the NPC was free until now - a
        /// peer already talking to another releases that one first, and returns it as <paramref name="left"/>
        /// when nobody else is talking to it.
        /// </summary>
        public bool Begin(uint npc, ulong peer, out uint left)
        {
            left = 0;
            // 0 is no NPC and is never recorded.
            if (npc == 0)
            {
                return false;
            }
            if (_byPeer.TryGetValue(peer, out uint had))
            {
                if (had == npc)
                {
                    // Beginning again with the same NPC changes nothing and reports false.
                    return false;
                }
                // The old NPC is ended before the new one is taken. Left is set only when that
                // freed the old NPC.
                if (End(had, peer))
                {
                    left = had;
                }
            }
            if (!_byNpc.TryGetValue(npc, out List<ulong> talkers))
            {
                talkers = _spare.Count > 0 ? _spare.Pop() : new List<ulong>(2);
                _byNpc[npc] = talkers;
            }
            // Lists taken from the spare stack are always empty, so this is true only when the NPC
            // had no list yet.
            bool was = talkers.Count == 0;
            talkers.Add(peer);
            _byPeer[peer] = npc;
            return was;
        }

        /// <summary>
        /// Record that this peer has stopped. True when nothing is left talking to the NPC. A request
        /// that names an NPC the peer is not talking to is ignored.
        /// </summary>
        public bool End(uint npc, ulong peer)
        {
            if (!_byNpc.TryGetValue(npc, out List<ulong> talkers) || !talkers.Remove(peer))
            {
                return false;
            }
            // The peer's mapping is removed only when it points at this NPC.
            if (_byPeer.TryGetValue(peer, out uint had) && had == npc)
            {
                _byPeer.Remove(peer);
            }
            if (talkers.Count > 0)
            {
                return false;
            }
            _byNpc.Remove(npc);
            // A list goes back to the spare stack only once it is empty, which keeps lists from
            // the stack empty.
            _spare.Push(talkers);
            return true;
        }

        /// <summary>Release whatever this peer was talking to, and say what was left free. Returns 1 if it was left free, else 0.</summary>
        public int EndAll(ulong peer, List<uint> released)
        {
            // A peer who is not talking leaves released untouched. Released may be null.
            if (!_byPeer.TryGetValue(peer, out uint had))
            {
                return 0;
            }
            if (!End(had, peer))
            {
                return 0;
            }
            released?.Add(had);
            return 1;
        }

        /// <summary>Everything ends with the NPC it was about.</summary>
        public void Forget(uint npc)
        {
            if (!_byNpc.TryGetValue(npc, out List<ulong> talkers))
            {
                return;
            }
            // Forget reports nothing it frees. A caller that wants the NPC released must do that
            // itself, as ServerFrame does.
            foreach (ulong peer in talkers)
            {
                _byPeer.Remove(peer);
            }
            talkers.Clear();
            _byNpc.Remove(npc);
            _spare.Push(talkers);
        }

        /// <summary>Whether anybody is talking to this NPC.</summary>
        public bool Talking(uint npc) => _byNpc.ContainsKey(npc);

        /// <summary>How many are talking to this NPC.</summary>
        public int TalkersOf(uint npc)
        {
            return _byNpc.TryGetValue(npc, out List<ulong> talkers) ? talkers.Count : 0;
        }

        /// <summary>The first of the ones talking to this NPC, or 0.</summary>
        public ulong FirstTalker(uint npc)
        {
            return _byNpc.TryGetValue(npc, out List<ulong> talkers) && talkers.Count > 0 ? talkers[0] : 0UL;
        }

        /// <summary>Who this peer is talking to, or 0.</summary>
        public uint TalkingTo(ulong peer)
        {
            return _byPeer.TryGetValue(peer, out uint npc) ? npc : 0;
        }

        /// <summary>Forget every talk.</summary>
        public void Clear()
        {
            _byNpc.Clear();
            _byPeer.Clear();
        }
    }

    /// <summary>
    /// Talking to NPCs over the network: the authority keeps the book and turns NPCs to their
    /// talkers; a client tells the authority which NPC its player is talking to.
    /// </summary>
    public static class TalkNet
    {
        private static readonly TalkBook Book = new TalkBook();
        private static readonly List<uint> Released = new List<uint>();
        /// <summary>
        /// One shared writer, reset before every request.
        /// </summary>
        private static readonly BitWriter Args = new BitWriter(8);

        /// <summary>
        /// How far a player may be from the NPC he talks to.
        /// </summary>
        public const float Reach = 6f;

        private static Player.NpcBrain _talkingTo;
        /// <summary>
        /// The id of <see cref="_talkingTo"/>, kept apart from the reference.
        /// </summary>
        private static uint _talkingId;
        private static Player.NpcBrain _startedWith;
        private static Player.NpcBrain _fanned;
        private static float _fannedAt;
        private static float _nextLook;

        /// <summary>
        /// How long the last occupied NPC found is still held once he is no longer found.
        /// </summary>
        private const float FannedFor = 2f;
        private static Interaction.InteractionManager _interaction;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clear();
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // 131 begins a talk and 132 ends one. Tell sends the same numbers.
            Requests.Handle(131, OnTalk);
            Requests.Handle(132, OnTalkEnd);
            // Each handler is removed before it is added, so a second boot does not subscribe it
            // twice.
            Roster.Left -= OnLeft;
            Roster.Left += OnLeft;
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;
            // Clients hear when a conversation starts and ends.
            Dialogue.DialogueManager.Started -= OnConversationStarted;
            Dialogue.DialogueManager.Started += OnConversationStarted;
            Dialogue.DialogueManager.Finished -= OnConversationFinished;
            Dialogue.DialogueManager.Finished += OnConversationFinished;
        }

        internal static void Clear()
        {
            Book.Clear();
            Released.Clear();
            _talkingTo = null;
            _talkingId = 0;
            _startedWith = null;
            _fanned = null;
            _fannedAt = 0f;
            _nextLook = 0f;
            _interaction = null;
        }

        /// <summary>Whether a man is spoken to by anybody, here.</summary>
        public static bool Talking(NetId npc)
        {
            return !npc.IsNone && Book.Talking(npc.Value);
        }

        /// <summary>Whether this player's body is talking to an NPC.</summary>
        public static bool Talks(Player.Character who)
        {
            if (who is not Player.PlayerMovement)
            {
                return false;
            }
            PlayerSlot slot = Roster.ByBody(who);
            return slot != null && Book.TalkingTo(slot.Peer) != 0;
        }

        /// <summary>A body going is the end of any talk it had.</summary>
        internal static void Forget(NetId npc)
        {
            if (!npc.IsNone)
            {
                Book.Forget(npc.Value);
            }
        }

        private static Deny OnTalk(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint npc = NpcRequests.ReadThing(ref args);
            NpcTrack track = NpcNet.TrackOf(new NetId(npc));
            Player.Character body = who?.Body;
            // The checks go in this order: NPC gone, then talker dead or missing, then too far,
            // then NPC fighting.
            if (track == null || track.Brain == null || !track.Brain.IsAlive)
            {
                return Deny.Gone;
            }
            if (body == null || !body.IsAlive)
            {
                return Deny.NotAllowed;
            }
            // The distance is measured in 2D, and the squared values are compared: a Reach of 6
            // allows up to 36.
            if (((UnityEngine.Vector2)track.Brain.transform.position
                 - (UnityEngine.Vector2)body.transform.position).sqrMagnitude
                > Reach * Reach)
            {
                return Deny.TooFar;
            }
            if (track.Brain.IsFighting)
            {
                return Deny.Busy;
            }
            // Begin may have freed the peer's previous NPC. That one is let go before the new one
            // is taken.
            bool was = Book.Begin(npc, who.Peer, out uint left);
            if (left != 0)
            {
                Let(left);
            }
            // Only the first talker occupies the NPC. Every talker is welcomed and faced.
            if (was)
            {
                track.Brain.Occupy();
            }
            track.Brain.Welcome(body);
            Face(track.Brain, body);
            return Deny.None;
        }

        private static Deny OnTalkEnd(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint npc = NpcRequests.ReadThing(ref args);
            // Returns false when the peer was not talking to this NPC or others still are. Let
            // runs only for the last talker to leave.
            if (who != null && Book.End(npc, who.Peer))
            {
                Let(npc);
            }
            return Deny.None;
        }

        private static void OnLeft(PlayerSlot who)
        {
            // Only the deciding side keeps the book.
            if (who == null || !Authority.Decides)
            {
                return;
            }
            Released.Clear();
            Book.EndAll(who.Peer, Released);
            foreach (uint npc in Released)
            {
                Let(npc);
            }
        }

        /// <summary>Put an NPC back to his trade once nobody is talking to him.</summary>
        private static void Let(uint id)
        {
            NpcTrack track = NpcNet.TrackOf(new NetId(id));
            if (track == null || track.Brain == null)
            {
                return;
            }
            track.Brain.ClearFacingOverride();
            track.Brain.Deoccupy();
        }

        /// <summary>Turn an NPC to his talker, when there is one.</summary>
        private static void Face(Player.NpcBrain brain, Player.Character talker)
        {
            UnityEngine.Vector2 to = (UnityEngine.Vector2)talker.transform.position
                                     - (UnityEngine.Vector2)brain.transform.position;
            // When the two stand on the same spot there is no direction to face, so the current
            // facing is kept.
            if (to.sqrMagnitude > 0.0001f)
            {
                brain.SetFacingOverride(to);
            }
        }

        /// <summary>
        /// Each frame on the authority: let go of NPCs that died mid-talk, and keep the living
        /// turned to their first talker.
        /// </summary>
        internal static void ServerFrame()
        {
            foreach (NpcTrack track in NpcNet.Tracked)
            {
                if (track.Brain == null || track.Id.IsNone || !Book.Talking(track.Id.Value))
                {
                    continue;
                }
                if (!track.Brain.IsAlive)
                {
                    // The talk is forgotten before the NPC is let go, so no peer stays booked to a
                    // dead NPC.
                    Book.Forget(track.Id.Value);
                    Let(track.Id.Value);
                    continue;
                }
                // The first talker is the earliest one still in the list, so the NPC turns back to
                // him each frame.
                PlayerSlot first = Roster.ByPeer(Book.FirstTalker(track.Id.Value));
                Player.Character body = first?.Body;
                if (body != null)
                {
                    Face(track.Brain, body);
                }
            }
        }

        /// <summary>On a client, every tenth of a second: tell the authority which NPC this player is talking to.</summary>
        internal static void ClientFrame()
        {
            // Ten looks a second on unscaled time. A conversation starting or finishing sets
            // _nextLook to 0 to force the next look.
            if (!Authority.IsClient || UnityEngine.Time.unscaledTime < _nextLook)
            {
                return;
            }
            _nextLook = UnityEngine.Time.unscaledTime + 0.1f;
            Player.Character me = Roster.Local?.Body;
            // Aside conversations do not count as talking to anyone.
            bool talk = Dialogue.DialogueManager.InConversation && !Dialogue.DialogueManager.Aside;
            if (!talk)
            {
                _startedWith = null;
            }
            // Keep the one already talked to while he still fits; otherwise look around.
            Player.NpcBrain who = Keeps(_talkingTo, me, talk) ? _talkingTo : Scan(me, talk);
            // In a conversation with nobody found: fall back to the one it started with, then the
            // one recently found occupied, then the current speaker.
            if (who == null && talk)
            {
                if (Fits(_startedWith, me))
                {
                    who = _startedWith;
                }
                else if (Fanned(me))
                {
                    who = _fanned;
                }
                else if (Dialogue.DialogueManager.Current?.Speaking is Player.NpcBrain said && Fits(said, me))
                {
                    who = said;
                }
            }
            // Called even with null, so leaving a conversation sends the end request.
            Tell(who);
        }

        /// <summary>
        /// Keep the man already being talked to while he fits, and while a conversation is on.
        /// </summary>
        private static bool Keeps(Player.NpcBrain brain, Player.Character me, bool talk)
        {
            // Outside a conversation, the NPC is not kept: its occupied flag may be our own booking.
            return Fits(brain, me) && talk;
        }

        /// <summary>Whether this NPC could be the one we are talking to, and is still there to be.</summary>
        private static bool Fits(Player.NpcBrain brain, Player.Character me)
        {
            // With no local body, the distance is not checked.
            return brain != null && brain.IsAlive && Authority.IsPuppet(brain)
                   && (me == null
                       || ((UnityEngine.Vector2)brain.transform.position
                           - (UnityEngine.Vector2)me.transform.position).sqrMagnitude
                       <= Reach * Reach);
        }

        /// <summary>Whether the man last found occupied was found recently, and still fits.</summary>
        private static bool Fanned(Player.Character me)
        {
            // FannedFor is 2, so a man found occupied 1.5 seconds ago still counts and one found 2
            // seconds ago does not.
            return UnityEngine.Time.unscaledTime - _fannedAt < FannedFor && Fits(_fanned, me);
        }

        /// <summary>In a conversation, the first NPC in reach that is occupied, or else the first scripted one.</summary>
        private static Player.NpcBrain Scan(Player.Character me, bool talk)
        {
            Player.NpcBrain scripted = null;
            IReadOnlyList<Player.Character> all = Player.Character.All;
            for (int i = 0; i < all.Count; i++)
            {
                // The first fitting NPC in Character.All order wins.
                if (all[i] is not Player.NpcBrain brain || !Fits(brain, me))
                {
                    continue;
                }
                // An occupied one is taken at once, and remembered for a moment.
                if (talk && brain.Occupied)
                {
                    _fanned = brain;
                    _fannedAt = UnityEngine.Time.unscaledTime;
                    return brain;
                }
                if (talk && scripted == null && brain.IsScripted)
                {
                    scripted = brain;
                }
            }
            return scripted;
        }

        /// <summary>
        /// A conversation started here: note which NPC it was started with, and look again at once.
        /// </summary>
        private static void OnConversationStarted(Dialogue.Conversation conversation)
        {
            if (conversation == null || conversation.IsBark || !Authority.IsClient)
            {
                return;
            }
            Player.Character me = Roster.Local?.Body;
            _startedWith = null;
            // The NPC behind the interactable in focus, when there is one.
            if (_interaction == null)
            {
                // Looked up once and cached until Clear. If none is found, the lookup runs again
                // on the next conversation.
                _interaction = UnityEngine.Object.FindAnyObjectByType<Interaction.InteractionManager>();
            }
            // The explicit != null uses Unity's check, which catches a destroyed component that
            // the is pattern lets through.
            if (_interaction != null && _interaction.Current is UnityEngine.Component focus && focus != null)
            {
                Player.NpcBrain brain = focus.GetComponentInParent<Player.NpcBrain>();
                if (brain != null && Fits(brain, me))
                {
                    _startedWith = brain;
                }
            }
            // Or the man last found occupied, while he still is or was found recently.
            if (_startedWith == null && Fits(_fanned, me) && (_fanned.Occupied || Fanned(me)))
            {
                _startedWith = _fanned;
            }
            _nextLook = 0f;
        }

        /// <summary>
        /// A conversation over: forget who it started with, and look again at once.
        /// </summary>
        private static void OnConversationFinished(Dialogue.Conversation conversation)
        {
            if (conversation == null || conversation.IsBark || !Authority.IsClient)
            {
                return;
            }
            _startedWith = null;
            _nextLook = 0f;
        }

        /// <summary>Say who we are talking to, and let go of whoever we stopped. Cheap to repeat: it only writes when the answer changes.</summary>
        private static void Tell(Player.NpcBrain now)
        {
            // Nothing is sent when the answer is unchanged. The one exception is an NPC that had
            // no network id last time: it is retried, so the begin is sent once the id exists.
            if (now == _talkingTo && (now == null || _talkingId != 0))
            {
                return;
            }
            // The end for the old NPC goes out before the begin for the new one.
            if (_talkingId != 0)
            {
                Args.Reset();
                NpcRequests.WriteThing(Args, _talkingId);
                Requests.Send(132, Args, null, null);
            }
            _talkingTo = now;
            // An NPC with no network id yet gives 0. Nothing is sent for it, and the next call
            // tries again.
            _talkingId = now != null ? NpcNet.IdOf(now).Value : 0u;
            if (_talkingId != 0)
            {
                Args.Reset();
                NpcRequests.WriteThing(Args, _talkingId);
                Requests.Send(131, Args, null, null);
            }
        }
    }
}
