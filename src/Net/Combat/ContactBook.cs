using System;
using System.Collections.Generic;

namespace Net.Combat
{
    /// <summary>
    /// The attacker's bookkeeping. It remembers what was claimed and gives the claim back when the
    /// judgment comes.
    /// </summary>
    public sealed class ContactBook
    {
        /// <summary>
        /// How long a claim can wait for its judgment.
        /// </summary>
        public const double KeepSeconds = 2.0;

        /// <summary>
        /// Bounds both the open claims and the predictions. A 33rd entry pushes out the oldest
        /// claim or wipes every prediction.
        /// </summary>
        private const int MostOpen = 32;

        public struct Claim
        {
            public uint Victim;
            public BlowHand Hand;
            public byte Seq;
            public double SentAt;

            public bool Answered;
            public bool Refused;
            public byte Code;
            public float ContactAgeMs;
            public float ViewAgeMs;
            public float WaitedMs;
            public float VerdictMs;
        }

        public int Sent { get; private set; }
        public int Judged { get; private set; }
        public int Refused { get; private set; }
        public Claim Last { get; private set; }
        public ContactRefusal LastRefusal { get; private set; }

        /// <summary>
        /// Remember a claim until its answer comes. The book is bounded and never grows.
        /// </summary>
        public void Claimed(uint victim, BlowHand hand, byte seq, double now)
        {
            // Index 0 is the earliest claim still open. An answer that arrives for it after it is
            // dropped matches nothing and returns false.
            if (_open.Count >= MostOpen) _open.RemoveAt(0);
            _open.Add(
                new Claim { Victim = victim, Hand = hand, Seq = (byte)(seq & 0x0F), SentAt = now }
            );
            Sent++;
        }

        /// <summary>
        /// Match an answer to the claim that asked it. An answer no claim is waiting on matches
        /// nothing and is left alone.
        /// </summary>
        public bool Answer(in VerdictWord w, bool refused, double now)
        {
            for (int i = 0; i < _open.Count; i++)
            {
                Claim c = _open[i];
                // The first match wins, so of two colliding claims the older one takes the answer.
                if (c.Victim != w.Victim || c.Hand != w.Hand || c.Seq != (w.Seq & 0x0F))
                    continue;
                _open.RemoveAt(i);
                c.Answered = true;
                c.Refused = refused;
                c.Code = w.Code;
                c.ContactAgeMs = w.ContactAgeMs;
                c.ViewAgeMs = w.ViewAgeMs;
                c.WaitedMs = w.WaitedMs;
                // Clamped at zero when the clock reads earlier than the send stamp.
                c.VerdictMs = (float)Math.Max(0.0, (now - c.SentAt) * 1000.0);
                Last = c;
                if (refused)
                {
                    Refused++;
                    LastRefusal = w.Refusal;
                }
                else
                    Judged++;
                // Refused and accepted answers feed the same averages.
                AverageVerdictMs = Average(AverageVerdictMs, c.VerdictMs);
                AverageContactAgeMs = Average(AverageContactAgeMs, c.ContactAgeMs);
                AverageViewAgeMs = Average(AverageViewAgeMs, c.ViewAgeMs);
                AverageWaitedMs = Average(AverageWaitedMs, c.WaitedMs);
                return true;
            }
            return false;
        }

        /// <summary>Drop claims too old to ever be compared.</summary>
        public void Forget(double now)
        {
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                // A claim stamped after now is dropped too, so a clock that jumps back cannot keep
                // it alive.
                if (now - _open[i].SentAt > KeepSeconds || now < _open[i].SentAt)
                    _open.RemoveAt(i);
            }
        }

        public int Open => _open.Count;

        /// <summary>
        /// A value of -1 means no sample yet. The first sample is taken as it is.
        /// </summary>
        public float AverageVerdictMs { get; private set; } = -1f;
        public float AverageContactAgeMs { get; private set; } = -1f;
        public float AverageViewAgeMs { get; private set; } = -1f;
        public float AverageWaitedMs { get; private set; } = -1f;
        public float LastMs { get; private set; } = -1f;
        public float AverageMs { get; private set; } = -1f;

        private readonly List<Claim> _open = new List<Claim>();
        private readonly Dictionary<uint, double> _predicted = new Dictionary<uint, double>();

        private static float Average(float was, float sample)
        {
            // This is a moving average weighting each new sample by 0.2. With 100 and then a
            // sample of 150 it becomes 110.
            return was < 0f ? sample : was + (sample - was) * 0.2f;
        }

        /// <summary>
        /// An attack begun here. Whatever was predicted an attack ago is remembered no longer.
        /// </summary>
        public void NewAttack()
        {
            _predicted.Clear();
        }

        /// <summary>
        /// Remember when a hit on this victim was predicted, replacing any earlier prediction.
        /// </summary>
        public void Predict(uint victim, double now)
        {
            // A full table is wiped whole, not trimmed one entry at a time.
            if (_predicted.Count >= MostOpen)
                _predicted.Clear();
            _predicted[victim] = now;
        }

        public bool Confirm(uint victim, double now)
        {
            // The prediction is consumed even when it turns out stale or in the future, and then
            // false is returned. LastMs and AverageMs change only on true.
            if (!_predicted.TryGetValue(victim, out double was))
                return false;
            _predicted.Remove(victim);
            if (now < was || now - was > KeepSeconds)
                return false;
            LastMs = (float)((now - was) * 1000.0);
            AverageMs = AverageMs < 0f ? LastMs : AverageMs + (LastMs - AverageMs) * 0.2f;
            return true;
        }
    }
}
