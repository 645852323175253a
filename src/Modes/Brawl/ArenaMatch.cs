using System;
using System.Collections.Generic;
using System.Globalization;
using Net.Wire;
using UnityEngine;
using Random = System.Random;

namespace Modes.Brawl
{
    /// <summary>
    /// The course of an arena match: how long a bout lasts, the board of how everybody did, and the vote for the next map.
    /// The Host counts and decides and sends every peer its view of it; the others follow what they hear.
    /// In a siege the bout ends when the defenders fall, not by the clock.
    /// </summary>
    public static class ArenaMatch
    {
        /// <summary>How long a bout lasts by default, in seconds; <c>matchmins=</c> in the mode's arguments overrides it.</summary>
        public const float MatchFor = 600;

        /// <summary>How long the board and the vote are shown after a bout.</summary>
        public const float EndFor = 25;

        /// <summary>How often the whole of the state is re-sent while nothing changes.</summary>
        public const float SendEvery = 1;

        /// <summary>How long the chosen map is shown before the game travels there.</summary>
        public const float TravelAfter = 1.5f;

        /// <summary>How many maps the vote offers at most, the current one included.</summary>
        public const int MostChoices = 3;

        /// <summary>How many lines the board shows at most.</summary>
        public const int MostBoard = 8;

        /// <summary>One player's result on the board.</summary>
        public struct Line
        {
            /// <summary>Their name.</summary>
            public string Name;
            /// <summary>How many kills are to their credit.</summary>
            public int Kills;
            /// <summary>How often they fell.</summary>
            public int Deaths;
            /// <summary>The experience they are credited with.</summary>
            public int Xp;
            /// <summary>How much damage they did to others.</summary>
            public float Damage;
            /// <summary>How long they were alive in the bout.</summary>
            public float Seconds;
        }

        /// <summary>The maps the vote offers; filled on the Host and sent to the others.</summary>
        public static readonly List<ArenaMap> Choices = new List<ArenaMap>();
        /// <summary>Per choice, how many have voted for it.</summary>
        public static readonly int[] Votes = new int[MostChoices];
        /// <summary>This peer's choice, <c>-1</c> until it has been made.</summary>
        public static int MyVote { get; private set; } = -1;
        /// <summary>How the bout went for everybody, highest first, at most <see cref="MostBoard"/> of them.</summary>
        public static readonly List<Line> Board = new List<Line>();

        /// <summary>
        /// Seconds; set by Configure and kept over the bouts until Clear.
        /// </summary>
        static float _matchFor = MatchFor;

        /// <summary>Where the bout stands, for everybody alike.</summary>
        public static Phase Now { get; private set; }

        /// <summary>When Now stops counting, in this peer's own clock; 0 where it does not count down.</summary>
        public static float EndsAt { get; private set; }

        /// <summary>Whether the clock is held because fewer than two players are in.</summary>
        public static bool Held { get; private set; }

        /// <summary>How long the bout has left, as this peer sees it; 0 where it does not count down.</summary>
        public static float TimeLeft => EndsAt > 0 ? Mathf.Max(0, EndsAt - Time.time) : 0;

        /// <summary>
        /// By player key: seconds alive, map votes and board lines of the current bout.
        /// </summary>
        static readonly Dictionary<string, float> Alive = new Dictionary<string, float>();
        static readonly Dictionary<string, int> Ballots = new Dictionary<string, int>();
        static readonly Dictionary<string, Line> Lines = new Dictionary<string, Line>();
        /// <summary>The players whose results of the bout count towards their progression.</summary>
        static readonly HashSet<string> Believed = new HashSet<string>();

        static float _nextSend;
        static float _travelAt;
        static bool _changed;

        /// <summary>
        /// The siege phase at the last tick, so its fall ends the bout once, not on every tick.
        /// </summary>
        static Siege.Phase _siegeWas;

        /// <summary>Where Now stood at this peer's last report: its change shows or clears the board.</summary>
        static Phase _shown;

        /// <summary>Whether the bout counts down: not with sides, nor in a siege.</summary>
        public static bool Clocked => !ArenaRules.Current.Sides && !ArenaRules.IsSiege;

        /// <summary>Whether matches run at all: in the brawl mode, but not in a ranked duel.</summary>
        public static bool Runs => !ArenaRules.IsRanked && GameModes.Current is BrawlMode;

        /// <summary>Whether nobody may fight: between bouts, except in a siege.</summary>
        public static bool Truce => Runs && Now != Phase.Playing && !ArenaRules.IsSiege;

        /// <summary>How far the bout has come.</summary>
        public enum Phase : byte
        {
            /// <summary>The bout is being fought.</summary>
            Playing,
            /// <summary>It is over: the board is shown and the next map is voted on.</summary>
            Ending,
            /// <summary>The vote is decided, and the game is taken to the chosen map shortly.</summary>
            Travelling
        }

        /// <summary>Raised on this peer when a finished bout gives way to a new one.</summary>
        public static event Action Ended;

        /// <summary><see cref="RuntimeInitializeOnLoadMethodAttribute"/> per domain reload, so nothing of the last one's games survives it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Clear();
            Ended = null;
        }

        /// <summary>Back to a going game, nothing kept; the duration of the next one is read afresh.</summary>
        public static void Clear()
        {
            Now = Phase.Playing; EndsAt = 0; Held = false;
            Choices.Clear();
            Array.Clear(Votes, 0, Votes.Length);
            MyVote = -1;
            Mine = default; Board.Clear();
            Counted = false;
            Next = null;
            Alive.Clear(); Ballots.Clear(); Lines.Clear(); Believed.Clear();
            _matchFor = MatchFor;
            _nextSend = _travelAt = 0; _changed = false;
            _siegeWas = Siege.Phase.Waiting;
            _shown = Phase.Playing;
        }

        /// <summary>The map the vote chose.</summary>
        public static ArenaMap Next { get; private set; }

        /// <summary>This peer's own line of the last bout.</summary>
        public static Line Mine { get; private set; }

        /// <summary>Starts afresh and reads the bout's length, in minutes, from the mode's arguments.</summary>
        public static void Configure(ModeArgs args)
        {
            Clear();
            // Invariant culture, so 7.5 reads the same everywhere. Unparsable or non-positive
            // values keep ten minutes; the rest is held to 1..120 minutes, so 0.5 gives 60 s and
            // 200 gives 7200 s.
            if(float.TryParse(args?.ExtraValue("matchmins"), NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) && minutes > 0)
                _matchFor = Mathf.Clamp(minutes, 1, 120) * 60;
            // 0 means no countdown, as with sides or in a siege.
            EndsAt = Clocked ? Time.time + _matchFor : 0;
        }

        /// <summary>Registers the bout report and the vote request.</summary>
        public static void RegisterNet()
        {
            // 116 and 115 must match the numbers Send and Vote use.
            Net.NetEvents.On(116, OnBout, false);
            Net.Requests.Handle(115, OnVote);
        }

        /// <summary>Whether this peer's result of the last bout counts.</summary>
        public static bool Counted { get; private set; }

        /// <summary>Starts a new bout on the same map; where raised, clears the ground and brings everybody back.</summary>
        static void Afresh(bool raise)
        {
            Now = Phase.Playing; EndsAt = Clocked ? Time.time + _matchFor : 0; Held = false;
            Alive.Clear(); Ballots.Clear(); Lines.Clear(); Believed.Clear();
            Choices.Clear();
            Array.Clear(Votes, 0, Votes.Length);
            // Flushed while the finished bout's scores still stand, and rebased only after they
            // are zeroed.
            ArenaXp.Flush();
            Net.Combat.ArenaRuntime.ResetScores();
            ArenaXp.Rebase();
            if(raise)
            {
                ArenaLoot.ClearGround();
                // Otherwise every slot is respawned, going over a copy of the roster so it may
                // change while they respawn.
                if(Skirmish.Active) Skirmish.Afresh();
                else foreach(var slot in new List<Net.PlayerSlot>(Net.Roster.All))
                    ModeFlow.Respawn(slot, SpawnCause.Respawn);
            }
            _changed = true;
            Debug.Log($"[{nameof(ArenaMatch)}] a new match on {ArenaMap.Current.Id}");
        }

        /// <summary>A player's key: their account, or their peer where they have none.</summary>
        static string Key(Net.PlayerSlot slot)
          => string.IsNullOrWhiteSpace(slot.Account) ? "peer:" + slot.Peer : slot.Account;

        /// <summary>The maps to vote between: up to two others at random and the current one; none where there is no other.</summary>
        static List<ArenaMap> Candidates()
        {
            var pool = new List<ArenaMap>();
            foreach(var map in ArenaMap.For(ArenaRules.Current))
                if(map != ArenaMap.Current && Application.CanStreamedLevelBeLoaded(map.Scene)) pool.Add(map);

            // A relayed Host offers no other map.
            if(ModeFlow.Kind == FlowKind.Host && ModeFlow.HostRelay) pool.Clear();

            // Shuffled, so the others offered change from match to match.
            for(var left = pool.Count - 1; left > 0; left--)
            {
                // Fisher-Yates: each map is swapped with one at or below it.
                var pick = Dice.Next(left + 1);
                (pool[left], pool[pick]) = (pool[pick], pool[left]);
            }
            // Leaves room for the current map: of five others two are kept, and the current makes
            // three.
            if(pool.Count > MostChoices - 1) pool.RemoveRange(MostChoices - 1, pool.Count - (MostChoices - 1));

            pool.Add(ArenaMap.Current);
            // With only the current map there is nothing to vote on, so nobody can vote and Close
            // starts afresh.
            return pool.Count > 1 ? pool : new List<ArenaMap>();
        }

        /// <summary>Shuffles the candidates and breaks ties in the vote.</summary>
        static readonly Random Dice = new Random();

        /// <summary>Runs the match and sends its state; true where a new bout was started on the same map.</summary>
        public static bool Tick(float dt)
        {
            if(!Runs) return false;

            var closed = false;

            switch(Now)
            {
                case Phase.Playing:
                    // Seconds alive add up per key, and only while the body lives.
                    foreach(var peer in Net.Roster.All)
                        if(peer.Body != null && peer.Body.IsAlive) Alive[Key(peer)] = (Alive.TryGetValue(Key(peer), out var t) ? t : 0) + dt;

                    // With fewer than two players the clock is held by pushing the end back by
                    // each tick's dt; a change of Held goes out at once.
                    var solo = Clocked && Net.Roster.All.Count < 2;
                    if(solo != Held) { Held = solo; _changed = true; }
                    if(Clocked && solo) EndsAt += dt;

                    if(Clocked && !solo && Time.time >= EndsAt) Finish();

                    // In a siege the bout ends when the defenders fall.
                    if(ArenaRules.IsSiege && Siege.Now == Siege.Phase.Fallen && _siegeWas != Siege.Phase.Fallen) Finish();
                    break;

                case Phase.Ending:
                    // A siege's ending lasts until the siege leaves Fallen, not until EndsAt.
                    if(ArenaRules.IsSiege ? Siege.Now != Siege.Phase.Fallen : Time.time >= EndsAt) closed = Close();
                    break;

                case Phase.Travelling:
                    // Zeroed first, so the travel starts only once.
                    if(_travelAt > 0 && Time.unscaledTime >= _travelAt) { _travelAt = 0; ArenaTravel.Go(Next); }
                    break;
            }

            // Recorded after the switch, so the siege's fall is noticed on the one tick it
            // happens.
            _siegeWas = Siege.Now;

            // A change goes out at once; otherwise everything is re-sent every SendEvery seconds.
            if(_changed || Time.unscaledTime >= _nextSend) { _changed = false; _nextSend = Time.unscaledTime + SendEvery; Send(); }
            return closed;
        }

        /// <summary>Ends the bout: fills the board and offers the vote; true where the bout is over.</summary>
        public static bool Finish()
        {
            if(!Runs) return false;
            // Called again after the bout ended, it changes nothing and still reports the bout
            // over.
            if(Now != Phase.Playing) return true;
            // A siege shows the board for 15 s instead of EndFor.
            Now = Phase.Ending; EndsAt = Time.time + (ArenaRules.IsSiege ? 15f : EndFor); Held = false;
            ArenaXp.Flush();

            Lines.Clear(); Believed.Clear();
            foreach(var slot in Net.Roster.All)
            {
                var runtime = Net.Combat.ArenaRuntime.ScoreOf(slot);
                // Progression leaves out NpcKills and NpcDamage, while the board line shows all
                // kills and damage.
                var gain = new ArenaGain { Kills = runtime.Kills - runtime.NpcKills, Deaths = runtime.Deaths, Damage = runtime.Damage - runtime.NpcDamage, Seconds = Alive.TryGetValue(Key(slot), out var t) ? t : 0 };
                Lines[Key(slot)] = new Line { Name = slot.Name, Kills = runtime.Kills, Deaths = gain.Deaths, Damage = runtime.Damage, Seconds = gain.Seconds, Xp = gain.Xp };

                // Counted only for a player with a Steam account, and never with mods loaded.
                if(slot.Account != null && ArenaXp.SteamOf(slot.Account, out _) && !Modding.Mods.Any) Believed.Add(Key(slot));
            }

            Choices.Clear();
            Choices.AddRange(Candidates());
            Array.Clear(Votes, 0, Votes.Length);
            Ballots.Clear();
            _changed = true;
            Debug.Log($"[{nameof(ArenaMatch)}] over on {ArenaMap.Current.Id}: {Lines.Count} players, vote {string.Join("/", Choices.ConvertAll(m => m.Id))}");
            return true;
        }

        /// <summary>Ends the vote: starts afresh on the same map, or travels to the one that won.</summary>
        static bool Close()
        {
            var winner = Winner();
            // No votes, or the current map winning, start afresh here; a siege then neither clears
            // the ground nor respawns anybody, and reports false.
            if(winner == null || winner == ArenaMap.Current) { Afresh(!ArenaRules.IsSiege); return !ArenaRules.IsSiege; }

            Now = Phase.Travelling; Next = winner; _travelAt = Time.unscaledTime + TravelAfter; _changed = true;
            Debug.Log($"[{nameof(ArenaMatch)}] the vote went to {winner.Id}: starting over on it");
            return false;
        }

        /// <summary>The choice with the most votes, a tie drawn at random; null where nobody voted.</summary>
        static ArenaMap Winner()
        {
            var most = 0;
            for(var i = 0; i < Choices.Count; i++) most = Mathf.Max(most, Votes[i]);
            // Nobody voted: null, and Close stays on this map.
            if(most == 0) return null;

            var best = new List<ArenaMap>();
            for(var i = 0; i < Choices.Count; i++)
                if(Votes[i] == most) best.Add(Choices[i]);
            return best[Dice.Next(best.Count)];
        }

        /// <summary>This peer's vote for one of the choices, while the bout is ending.</summary>
        public static void Vote(int choice)
        {
            // Out of range, or the same choice again, is dropped.
            if(Now != Phase.Ending || choice < 0 || choice >= Choices.Count || choice == MyVote) return;

            // The Host counts its own vote directly.
            if(Net.Authority.Decides)
            {
                if(Net.Roster.Local != null) Cast(Net.Roster.Local, choice);
                return;
            }

            // Shown at once; the Host's report confirms it.
            MyVote = choice;
            var writer = BitWriter.Rent();
            writer.U8((byte)choice);
            Net.Requests.Send(115, writer, null, null);
            writer.Return();
        }

        /// <summary>A peer's vote, on the Host.</summary>
        static Net.Deny OnVote(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // A byte, so never negative; only the upper bound needs checking.
            int choice = args.U8();
            if(who == null) return Net.Deny.Gone;
            if(Now != Phase.Ending || choice >= Choices.Count) return Net.Deny.Invalid;

            Cast(who, choice);
            return Net.Deny.None;
        }

        /// <summary>Records a player's vote and counts all of them again.</summary>
        static void Cast(Net.PlayerSlot who, int choice)
        {
            Ballots[Key(who)] = choice;
            // Counted anew from every ballot, so changing a vote moves it rather than adding one.
            Array.Clear(Votes, 0, Votes.Length);
            foreach(var ballot in Ballots.Values)
                if(ballot >= 0 && ballot < Choices.Count) Votes[ballot]++;
            _changed = true;
        }

        /// <summary>Tells every peer how the bout stands, each with their own line and vote; the Host hears its own directly.</summary>
        static void Send()
        {
            var board = new List<Line>(Lines.Values);
            // Most kills first, more damage breaking ties; only the first MostBoard go out.
            board.Sort((a, b) => b.Kills != a.Kills ? b.Kills.CompareTo(a.Kills) : b.Damage.CompareTo(a.Damage));
            if(board.Count > MostBoard) board.RemoveRange(MostBoard, board.Count - MostBoard);

            foreach(var peer in Net.Roster.All)
            {
                var key = Key(peer);
                // Somebody who joined after the finish gets an empty line with just their name.
                var line = Lines.TryGetValue(key, out var found) ? found : new Line { Name = peer.Name };
                var vote = Ballots.TryGetValue(key, out var cast) ? cast : -1;

                if(peer.IsLocal)
                {
                    // The Host's own peer takes the report without the network.
                    Heard(Now, TimeLeft, Held, line, Believed.Contains(key), vote, board, Next);
                    continue;
                }

                var writer = BitWriter.Rent();
                writer.U8((byte)Now);
                // Tenths of a second: 123.45 s goes as 1235, and anything above 6553.5 s as 6553.5
                // s.
                writer.U16((ushort)Mathf.Clamp(Mathf.CeilToInt(TimeLeft * 10), 0, ushort.MaxValue));
                writer.Bool(Held);
                // The vote, the lines and the next map go only after the bout; OnBout reads them
                // in this order.
                if(Now != Phase.Playing)
                {
                    writer.U8((byte)Choices.Count);
                    for(var i = 0; i < Choices.Count; i++)
                    {
                        writer.U8(Choices[i].Code);
                        writer.U8((byte)Mathf.Min(Votes[i], 255));
                    }
                    // 255 stands for no vote, as 255 for Next stands for none.
                    writer.U8((byte)(vote < 0 ? 255 : vote));
                    WriteLine(writer, line);
                    writer.Bool(Believed.Contains(key));
                    writer.U8((byte)board.Count);
                    foreach(var other in board) WriteLine(writer, other);
                    writer.U8(Next != null ? Next.Code : (byte)255);
                }
                Net.NetEvents.ToOwner(peer, 116, writer);
                writer.Return();
            }
        }

        static void WriteLine(BitWriter writer, Line line)
        {
            // Counts are written unsigned, so negatives go as 0; the name is limited to 48.
            writer.Str8(line.Name ?? "", 48);
            writer.VarU((uint)Mathf.Max(0, line.Kills));
            writer.VarU((uint)Mathf.Max(0, line.Deaths));
            writer.VarU((uint)Mathf.Max(0, line.Xp));
            writer.F32(line.Damage);
            // Whole seconds, capped at 65535.
            writer.U16((ushort)Mathf.Clamp(Mathf.RoundToInt(line.Seconds), 0, ushort.MaxValue));
        }

        /// <summary>
        /// Reads in the order WriteLine writes.
        /// </summary>
        static Line ReadLine(ref BitReader reader)
          => new Line { Name = reader.Str8(48), Kills = (int)reader.VarU(), Deaths = (int)reader.VarU(), Xp = (int)reader.VarU(), Damage = reader.F32(), Seconds = reader.U16() };

        /// <summary>The Host's report of the bout, on the other peers.</summary>
        static void OnBout(uint tick, ref BitReader reader)
        {
            // The Host took its own report in Send.
            if(Net.Authority.Decides) return;

            var now = (Phase)reader.U8();
            var left = reader.U16() / 10f;
            var held = reader.Bool();
            var mine = default(Line);
            var counted = false;
            var vote = -1;
            ArenaMap next = null;
            var board = new List<Line>();

            if(now != Phase.Playing)
            {
                Choices.Clear();
                // No more than MostChoices, so Votes is never indexed past its end.
                var count = Mathf.Min((int)reader.U8(), MostChoices);
                for(var i = 0; i < count; i++)
                {
                    Choices.Add(ArenaMap.Of(reader.U8()));
                    Votes[i] = reader.U8();
                }
                int myVote = reader.U8();
                // 255, or a choice not offered, means no vote.
                vote = myVote == 255 || myVote >= count ? -1 : myVote;
                mine = ReadLine(ref reader);
                counted = reader.Bool();
                var lines = Mathf.Min((int)reader.U8(), MostBoard);
                for(var i = 0; i < lines; i++) board.Add(ReadLine(ref reader));
                int nextCode = reader.U8();
                next = nextCode == 255 ? null : ArenaMap.Of(nextCode);
            }

            Heard(now, left, held, mine, counted, vote, board, next);
        }

        /// <summary>Takes in how the bout stands: credits the experience once per bout, shows the board and follows the travel.</summary>
        static void Heard(Phase now, float left, bool held, Line mine, bool counted, int vote, List<Line> board, ArenaMap next)
        {
            // The last phase shown, so a change of phase is acted on once.
            var was = _shown;
            _shown = now;
            MatchHud.Ensure();

            // The Host keeps its own clock and phase; the others take them from the report.
            if(!Net.Authority.Decides)
            {
                Now = now;
                // The time left is turned into this peer's own clock; 0 keeps no countdown.
                EndsAt = left > 0 ? Time.time + left : 0;
                Held = held;
            }

            if(now == Phase.Playing)
            {
                if(was != Phase.Playing)
                {
                    // The Host's choices are cleared by Afresh.
                    if(!Net.Authority.Decides) Choices.Clear();
                    Board.Clear();
                    MyVote = -1;
                    Ended?.Invoke();
                }
                return;
            }

            // Experience is credited only on the first report after Playing, so the repeated
            // reports do not credit it again.
            if(was == Phase.Playing && counted && !Modding.Mods.Any) Progression.Gained(mine.Xp);

            Mine = mine;
            Counted = counted;
            Board.Clear();
            Board.AddRange(board);
            // A client's vote not yet counted is not wiped by a report that still says none.
            if(vote >= 0 || Net.Authority.Decides) MyVote = vote;

            // Followed once per map, though the report repeats every second.
            if(now == Phase.Travelling && next != null && Next != next)
            {
                Next = next;
                if(!Net.Authority.Decides) ArenaTravel.Follow(next);
            }
        }
    }
}
