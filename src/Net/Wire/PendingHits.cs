/*
 * Holds hits against victims until the victim's defence timeline settles them or they wait too
 * long, then hands them out in arrival order. Release judges a waiting entry only when no earlier
 * entry for the same victim is still waiting, using the timeline supplied for that victim. It
 * releases a hit on a block, on a timeout, or, with ReleaseOnDefended, on a parry, perfect dodge
 * or evade. Entries from Add are judged with Defend using the shared Grace and WaitCap; entries
 * from AddAt use JudgeAt with their own grace as window and their own wait. Times are ticks, with
 * seconds scaled by the tick rate given at construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Wire
{
    /// Hits waiting on the victim's defence before they are released.
    public sealed class PendingHits<T>
    {
        struct Entry
        {
            public T Hit;
            public NetId Victim;
            public Vector2 FromDir;
            public int Lane;
            public double ContactTick;
            public float Window;
            public double Arrived;
            public bool AtContact;
            public float Wait;
        }

        readonly List<Entry> _waiting = new List<Entry>(16);
        readonly float _tickHz;

        /// <summary>
        /// WaitCap and Grace are in seconds; at 25 Hz, a WaitCap of 0.3 means 7.5 ticks of waiting.
        /// </summary>
        public bool ReleaseOnDefended;
        public float WaitCap = 0.3f;
        public float Grace = 0.05f;

        public PendingHits(float tickHz = 25f) { _tickHz = tickHz; }

        public int Count => _waiting.Count;

        public void Add(T hit, NetId victim, Vector2 fromDir, int lane, double contactTick, float windowS, double nowTick)
            => _waiting.Add(new Entry { Hit = hit, Victim = victim, FromDir = fromDir, Lane = lane,
                ContactTick = contactTick, Window = windowS, Arrived = nowTick });

        public void AddAt(T hit, NetId victim, Vector2 fromDir, int lane, double contactTick, float graceS, float waitS, double nowTick)
            => _waiting.Add(new Entry { Hit = hit, Victim = victim, FromDir = fromDir, Lane = lane,
                ContactTick = contactTick, Window = Math.Max(0f, graceS), Arrived = nowTick, AtContact = true,
                Wait = float.IsNaN(waitS) ? 0f : Math.Max(0f, waitS) });

        public int CountWhere(Predicate<T> match)
        {
            int n = 0;
            foreach (var e in _waiting) if (match(e.Hit)) n++;
            return n;
        }

        public struct Released
        {
            public T Hit;
            public NetId Victim;
            public DefenceResult Defence;
            public bool Covered;
            public bool TimedOut;
            public double WaitedTicks;
        }

        /// Releases, in order, the hits whose outcome is known, one per victim at a time.
        public int Release(double nowTick, Func<NetId, DefenceTimeline> timelineOf,
            List<Released> into)
        {
            int n = 0;
            double waitCap = WaitCap * _tickHz;
            for (int i = 0; i < _waiting.Count; i++)
            {
                // Once an earlier hit on the same victim is released and removed, the next one for
                // that victim is judged in the same pass.
                if (EarlierWaiting(i, _waiting[i].Victim)) continue;
                var e = _waiting[i];
                // A null timelineOf, or a null timeline, leaves a default defence, so the hit
                // leaves only by waiting.
                var timeline = timelineOf?.Invoke(e.Victim);
                bool waited = nowTick - e.Arrived >= (e.AtContact ? e.Wait * _tickHz : waitCap);
                DefenceResult defence = default;
                bool blocking = false;
                if (timeline != null)
                    defence = e.AtContact
                        ? timeline.JudgeAt(e.FromDir, e.Lane, e.ContactTick, e.Window, out blocking)
                        : timeline.Defend(e.FromDir, e.Lane, e.ContactTick, e.Window, Grace, out blocking);
                bool evadedLit = ReleaseOnDefended && (defence.Parried || defence.PerfectDodge || defence.Evaded);
                if (blocking || waited || evadedLit)
                {
                    into.Add(new Released { Hit = e.Hit, Victim = e.Victim, Defence = defence,
                        Covered = blocking, TimedOut = !blocking && waited && !evadedLit, WaitedTicks = nowTick - e.Arrived });
                    // The index steps back after removal so the next entry is not skipped.
                    _waiting.RemoveAt(i--);
                    n++;
                }
            }
            return n;
        }

        /// Drops every hit waiting on this victim. Returns the number dropped.
        public int Forget(NetId victim)
        {
            int n = 0;
            // Runs backwards so removals do not shift entries that are still to be checked.
            for (int i = _waiting.Count - 1; i >= 0; i--)
                if (_waiting[i].Victim == victim) { _waiting.RemoveAt(i); n++; }
            return n;
        }

        public void Clear() => _waiting.Clear();

        bool EarlierWaiting(int index, NetId victim)
        {
            for (int i = 0; i < index; i++)
                if (_waiting[i].Victim == victim) return true;
            return false;
        }
    }
}
