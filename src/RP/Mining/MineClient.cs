using System;
using System.Collections.Generic;
using System.IO;

namespace RP.Mining
{
    /// A player's client. It keeps a copy of the mine that is updated by the
    /// server's messages, queues the commands the player has done this frame,
    /// and drops any datagram that will not make sense.
    public sealed class MineClient
    {
        public readonly int Actor;
        public readonly MineConfig Config;

        /// Will be null until a join has been read.
        public MineSim Replica { get; private set; }
        public long ServerTick { get; private set; }
        /// Set when told this player has left the mine.
        public bool Gone { get; private set; }
        public ExitReason LeftBecause { get; private set; }
        // Datagrams that were not for a client, or would not parse.
        public int Broken { get; private set; }

        readonly List<MineCommand> _out = new List<MineCommand>();

        /// Fewest ticks between two position reports. A report is only sent
        /// when the position has changed since the last one.
        public int PoseEveryTicks = 5;
        long _lastPose = long.MinValue;
        /// <summary>
        /// Sentinels that no real position matches, so the first check after a join counts as a
        /// change.
        /// </summary>
        int _poseX = int.MinValue, _poseY = int.MinValue;

        public MineClient(int actor, MineConfig config = null)
        {
            Actor = actor;
            Config = config ?? new MineConfig();
        }

        /// Queue a command for the next `TakeUp`. Unless it is leaving, calling
        /// out or a position report, it is also applied to the copy straight
        /// away while this player is in the mine. Dropped once the queue is full.
        public void Send(MineCommand c)
        {
            // Overwrites any Actor the caller set, so the server always sees this player as the
            // sender.
            c.Actor = Actor;
            // Leave, CallOut and Pose are only queued. Leaving takes effect here only when the
            // server's Left event arrives in Heard.
            if (Replica != null && !Gone
                && c.Kind != MineCommandKind.Leave
                && c.Kind != MineCommandKind.CallOut
                && c.Kind != MineCommandKind.Pose)
            {
                Replica.Apply(in c);
            }
            // The command has already been applied to the copy even when the queue is full and it
            // is dropped here.
            if (_out.Count < 64)
            {
                _out.Add(c);
            }
        }

        /// Everything queued since the last time this was called, as one
        /// datagram, or null if nothing is queued. Also adds this player's
        /// position when it has changed and enough ticks have passed.
        public byte[] TakeUp()
        {
            MineSim.Miner me = Replica?.Get(Actor);
            if (me != null && !Gone && (_lastPose == long.MinValue || Replica.Ticks - _lastPose >= PoseEveryTicks)
                && (me.X != _poseX || me.Y != _poseY) && _out.Count < 64)
            {
                _lastPose = Replica.Ticks;
                _poseX = me.X;
                _poseY = me.Y;
                _out.Add(MineCommand.Pose(Actor, me.X, me.Y));
            }
            if (_out.Count == 0)
            {
                return null;
            }
            var d = MineWire.EncodeCommands(_out);
            // Cleared only after encoding, so an exception in EncodeCommands leaves the queue
            // intact.
            _out.Clear();
            return d;
        }

        /// Apply one datagram from the server. True only if it was applied;
        /// otherwise it is counted as broken.
        public bool Receive(byte[] down)
        {
            try
            {
                var r = new MineWire.Reader(down);
                var kind = r.U8();
                // A join is accepted at any time and replaces the copy. A frame is only read once
                // a join has built one.
                if (kind == 1)
                {
                    ReadJoin(r);
                }
                else if (kind == 2 && Replica != null)
                {
                    ReadFrame(r);
                }
                else
                {
                    throw new InvalidDataException("not for a mine client");
                }
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException)
            {
                Broken++;
                return false;
            }
        }

        void ReadJoin(MineWire.Reader r)
        {
            // Checked before any state changes, so a wrong join leaves the current copy untouched.
            if (r.Var() != Actor)
            {
                throw new InvalidDataException("a join for somebody else");
            }
            ServerTick = r.Var();

            Replica = MineSim.Replica(Actor, r.Bytes(), Config);
            // Resetting this lets a player who left rejoin with a new join.
            Gone = false;

            int x = r.Zig(), y = r.Zig();
            int mining = r.Var();
            var tool = (MineTool)r.U8();
            bool basket = r.Bool();
            var lamp = (MineLamp)r.U8();
            var hand = (HandItem)r.U8();
            var me = Replica.Upsert(Actor, null, x, y, 1, -1, lamp, true, 0, false);
            me.Mining = mining;
            me.Tool = tool;
            me.Basket = basket;
            me.Hand = hand;
            me.FallTop = y;

            // The reader is sequential, so status, load and others must be read in the order the
            // server wrote them.
            MineWire.ReadStatus(r, Replica, Actor);
            MineWire.ReadLoad(r, Replica, Actor);
            ReadOthers(r);
            // Drops any events raised while the copy was being built.
            Replica.Events.Clear();
            _lastPose = long.MinValue;
        }

        void ReadFrame(MineWire.Reader r)
        {
            ServerTick = r.Var();
            int flags = r.U8();

            // Flag bits: 1 resize, 2 others, 4 status, 8 load. The resize comes before the cell
            // changes so their bounds check uses the new size.
            if ((flags & 1) != 0)
            {
                int w = r.Var(), h = r.Var();
                Replica.ResizeReplica(w, h);
            }

            int nc = r.Var();
            for (int i = 0; i < nc; i++)
            {
                int cell = r.Var();
                byte v = r.U8();
                if (cell < 0 || cell >= Replica.CellCount)
                {
                    throw new InvalidDataException($"cell {cell} outside the copy");
                }
                Replica.ApplyView(Actor, cell, v);
            }

            if ((flags & 2) != 0)
            {
                ReadOthers(r);
            }
            if ((flags & 4) != 0)
            {
                MineWire.ReadStatus(r, Replica, Actor);
            }
            if ((flags & 8) != 0)
            {
                MineWire.ReadLoad(r, Replica, Actor);
            }

            int ne = r.Var();
            for (int i = 0; i < ne; i++)
            {
                // The low 7 bits are the kind. The top bit means an item string follows.
                int info = r.U8();
                var e = new MineEvent
                {
                    Kind = (MineEventKind)(byte)(info & 0x7F),
                    Actor = r.Var(),
                    Cell = r.Var() - 1,
                    A = r.Zig(),
                    B = r.Zig(),
                };
                if ((info & 0x80) != 0)
                {
                    e.Item = r.Str();
                }
                Heard(e);
            }
        }

        void ReadOthers(MineWire.Reader r)
        {
            int n = r.Var();
            for (int i = 0; i < n; i++)
            {
                MineWire.ReadOther(r, Replica);
            }
            int gone = r.Var();
            for (int i = 0; i < gone; i++)
            {
                int w = r.Var();
                // This player is removed only by its own Left event, never by the others list.
                if (w != Actor)
                {
                    Replica.Remove(w);
                }
            }
        }

        void Heard(MineEvent e)
        {
            // Events about other actors are always added unchanged.
            if (e.Actor == Actor)
            {
                switch (e.Kind)
                {
                    case MineEventKind.Corrected:
                    {
                        var me = Replica.Get(Actor);
                        if (me != null)
                        {
                            // For Corrected, A and B are the new x and y. All other fields are
                            // kept.
                            Replica.Upsert(Actor, null, e.A, e.B, me.Facing, me.DigCell, me.Lamp, me.LampLit, me.StunTicks, me.Trapped);
                            me.FallTop = e.B;
                        }
                        break;
                    }
                    case MineEventKind.Left:
                        Replica.Remove(Actor);
                        Gone = true;
                        // For Left, B carries the exit reason.
                        LeftBecause = (ExitReason)(byte)e.B;
                        break;
                    case MineEventKind.Joined:
                    case MineEventKind.DigStrike:
                    case MineEventKind.Dug:
                    case MineEventKind.Prop:
                    case MineEventKind.Ladder:
                    case MineEventKind.Landed:
                    case MineEventKind.Winded:
                    case MineEventKind.Rested:
                        // These own events are not added to Events. Kinds not listed fall through
                        // and are added.
                        return;
                    case MineEventKind.Denied:
                    case MineEventKind.CellChanged:
                    case MineEventKind.Ore:
                    case MineEventKind.Heap:
                    case MineEventKind.Expanded:
                    case MineEventKind.HeapTaken:
                    case MineEventKind.Dawn:
                        break;
                }
            }

            Replica.Events.Add(e);
        }
    }
}
