using System;
using System.Collections.Generic;

namespace Net.Chat
{
    /// <summary>The lines kept, oldest out when there are too many.</summary>
    public sealed class ChatLog
    {
        /// <summary>How many lines are kept.</summary>
        public const int Keep = 200;

        /// <summary>
        /// This is a fixed ring, and index 0 of the view is always the oldest line kept.
        /// </summary>
        private readonly Entry[] _ring = new Entry[Keep];

        private int _first;

        private int _count;

        /// <summary>Every line held (the ring is full at this number).</summary>
        public int Count
        {
            get { return _count; }
        }

        /// <summary>Bumped for every change, so a view knows when to redraw.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Ids start at 1 so NewestId can use 0 for empty. Clear does not reset them, so ids keep
        /// rising.
        /// </summary>
        private long _next = 1;

        /// <summary>The last somebody who whispered, so "reply" has somewhere to go.</summary>
        public string LastWhisperer { get; private set; }

        /// <summary>That somebody's peer.</summary>
        public ulong LastWhispererPeer { get; private set; }

        /// <summary>One line, by place.</summary>
        public Entry this[int i]
        {
            get
            {
                if (i < 0 || i >= _count)
                {
                    throw new ArgumentOutOfRangeException(nameof(i));
                }
                return _ring[(_first + i) % Keep];
            }
        }

        /// <summary>The id of the newest line, or 0 when nothing is kept.</summary>
        public long NewestId
        {
            get { return _count == 0 ? 0 : this[_count - 1].Id; }
        }

        /// <summary>Put a line at the end; the oldest goes when the ring is full.</summary>
        public void Add(in ChatLine line, double at)
        {
            // The spot is taken before _first moves. When the ring is full it equals _first, so
            // the oldest entry is overwritten. For example, with _first 5 and count 200, spot is 5
            // and _first becomes 6.
            var spot = (_first + _count) % Keep;
            if (_count == Keep)
            {
                _first = (_first + 1) % Keep;
            }
            else
            {
                _count++;
            }
            _ring[spot] = new Entry { Line = line, At = at, Id = _next++ };
            Version++;
            // Only whispers from others that carry a sender name change the reply target.
            if (line.Channel == ChatChannel.Whisper && (line.Flags & LineFlags.Mine) == 0 && !string.IsNullOrEmpty(line.From))
            {
                LastWhisperer = line.From;
                LastWhispererPeer = line.FromPeer;
            }
        }

        /// <summary>Forget everything.</summary>
        public void Clear()
        {
            // Old entries stay in the array but can no longer be reached. The Version bump tells
            // views to redraw.
            _count = _first = 0;
            LastWhisperer = null;
            LastWhispererPeer = 0;
            Version++;
        }

        /// <summary>The newest lines that would still be on screen.</summary>
        public int Recent(double now, double showFor, int max, List<Entry> into)
        {
            into.Clear();
            // This walks from newest to oldest and stops at the first line too old. It relies on
            // stamps never going backwards, and the reverse then gives oldest-first order.
            for (int i = _count - 1; i >= 0 && into.Count < max; i--)
            {
                var e = this[i];
                if (now - e.At >= showFor)
                {
                    break;
                }
                into.Add(e);
            }
            into.Reverse();
            return into.Count;
        }

        /// <summary>One page of <paramref name="rows"/> lines, <paramref name="back"/> lines up from the bottom.</summary>
        public int Page(int back, int rows, List<Entry> into)
        {
            into.Clear();
            back = System.Math.Max(0, System.Math.Min(back, System.Math.Max(0, _count - rows)));
            int end = _count - back;
            for (int i = System.Math.Max(0, end - rows); i < end; i++)
            {
                into.Add(this[i]);
            }
            return back;
        }

        /// <summary>A line and when it came in.</summary>
        public struct Entry
        {
            public ChatLine Line;

            public double At;

            public long Id;
        }
    }
}
