using UnityEngine;

namespace Firearms
{
    // The stages of a reload, how long each takes, in what order they come
    // and what the gun holds when a reload ends or is cancelled part way.
    public static class ReloadMath
    {
        /// <summary>
        /// Stage codes. None ends a sequence.
        /// </summary>
        public const byte None = 0;
        public const byte Reach = 1;
        public const byte Unhook = 2;
        public const byte Pull = 3;
        public const byte Fetch = 4;
        public const byte Bring = 5;
        public const byte Seat = 6;
        public const byte ToHandle = 7;
        public const byte Rack = 8;
        public const byte Back = 9;
        public const byte Selector = 10;
        // A muzzle loader's stages.
        public const byte Powder = 11;
        public const byte Ball = 12;
        public const byte Ram = 13;
        public const byte Prime = 14;
        public const byte Match = 15;
        public const byte Bolt = 16;
        public const byte Last = Bolt;
        public const byte CheckReach = 17;
        public const byte Peek = 18;
        public const byte Unpeek = 19;

        // What one stage costs in seconds before reload speed; a bolt
        // action racks slower.
        public static float Duration(byte step, bool boltAction = false)
        {
            switch (step)
            {
                case Reach: return .16f;
                case Unhook: return .14f;
                case Pull: return .12f;
                case Fetch: return .32f;
                case Bring: return .36f;
                case Seat: return .13f;
                case ToHandle: return .2f;
                case Rack: return boltAction ? .5f : .18f;
                case Bolt: return .85f;
                case Back: return .18f;
                case Selector: return .28f;
                case CheckReach: return .18f;
                case Peek: return .9f;
                case Unpeek: return .16f;
                case Powder: return 6f;
                case Ball: return 3.5f;
                case Ram: return 7f;
                case Prime: return 4f;
                case Match: return 2.5f;
                // Any other code, None included, costs 0.1 s.
                default: return .1f;
            }
        }

        public struct Ammo
        {
            public int Rounds;
            public bool Chambered, MagazineIn, Muzzle, BoltAction;
        }

        // The stage that follows this one, None when the reload is done.
        public static byte Next(byte step, bool chambered)
        {
            switch (step)
            {
                case Reach: return Unhook;
                case Unhook: return Pull;
                case Pull: return Fetch;
                case Fetch: return Bring;
                case Bring: return Seat;
                // Seat skips working the action when a round is already chambered.
                case Seat: return chambered ? Back : ToHandle;
                case ToHandle: return Rack;
                case Rack: return Back;
                case Powder: return Ball;
                case Ball: return Ram;
                case Ram: return Prime;
                case Prime: return Match;
                case Match: return Back;
                // Bolt, Back, Selector, CheckReach, Peek and Unpeek all end a sequence.
                default: return ReloadMath.None;
            }
        }

        private static float Speed(float reloadSpeed)
        {
            // Zero or a negative speed counts as 0.1, so a reload is at most ten times as slow.
            return Mathf.Max(.1f, reloadSpeed);
        }

        // Everything a reload from this state does, from beginning to end.
        public static float Total(Ammo from, float reloadSpeed)
        {
            // Magazine in, not chambered, speed 1: Reach through Back totals 1.79 s. Chambered
            // skips ToHandle and Rack, which gives 1.41 s. A muzzle loader from empty takes 23.18
            // s.
            float seconds = 0f;
            for (byte s = First(from); s != ReloadMath.None; s = Next(s, from.Chambered))
                seconds += Duration(s, from.BoltAction) / Speed(reloadSpeed);
            return seconds;
        }

        // The stage you are in that many seconds in.
        public static byte StepAt(Ammo from, float reloadSpeed, float elapsed)
        {
            float at = 0f;
            for (byte s = First(from); s != ReloadMath.None; s = Next(s, from.Chambered))
            {
                at += Duration(s, from.BoltAction) / Speed(reloadSpeed);
                // A time on a boundary is already in the next stage. Negative time is the first
                // stage, and past the end is None.
                if (elapsed < at) return s;
            }
            return ReloadMath.None;
        }

        // How far in a step is: 0 its first, the number of stages for a
        // finished reload, -1 a step the reload could not reach from there.
        public static int Index(Ammo from, byte step)
        {
            int i = 0;
            for (byte s = First(from); s != ReloadMath.None; s = Next(s, from.Chambered))
            {
                if (s == step) return i;
                i++;
            }
            // None gives the stage count, which is 9 for a magazine reload with nothing chambered.
            return step == ReloadMath.None ? i : -1;
        }

        // The said stage when the reload reaches it before the allowed one,
        // else the allowed one.
        public static byte Earlier(Ammo from, byte said, byte allowed)
        {
            int s = ReloadMath.Index(from, said), a = ReloadMath.Index(from, allowed);
            // A said stage the reload cannot reach gives allowed.
            return s >= 0 && s < a ? said : allowed;
        }

        // What the gun holds when a reload from this state runs all the way.
        public static Ammo Finished(Ammo from, int magazineSize)
        {
            return Run(from, ReloadMath.None, magazineSize);
        }

        // What the gun holds when a reload from this state is cancelled at
        // a step. Cancelled between pulling the old magazine and seating the
        // new one, no magazine is in. A stage the reload could not reach
        // changes nothing.
        public static Ammo CancelledAt(Ammo from, byte step, int magazineSize)
        {
            if (ReloadMath.Index(from, step) < 0) return from;
            // Run stops before the step, so the step's own effect does not happen.
            Ammo a = Run(from, step, magazineSize);
            // Cancelled at Pull, the magazine counts as out even though Pull itself did not run.
            if (step == Pull || step == Fetch || step == Bring || step == Seat)
                a.MagazineIn = false;
            return a;
        }

        private static Ammo Run(Ammo a, byte until, int magazineSize)
        {
            for (byte s = First(a); s != ReloadMath.None && s != until; s = Next(s, a.Chambered))
            {
                switch (s)
                {
                    case Pull: a.MagazineIn = false; break;
                    // Seating fills to magazineSize, whatever the old magazine held.
                    case Seat: a.MagazineIn = true; a.Rounds = magazineSize; break;
                    // Chambers from the magazine, so 30 becomes 29 plus one chambered. An empty
                    // magazine leaves the chamber empty.
                    case Rack: a.Chambered = a.Rounds > 0; if (a.Chambered) a.Rounds--; break;
                    // For a muzzle loader MagazineIn marks the charge as loaded. Rounds are never
                    // changed on that path.
                    case Ram: a.MagazineIn = true; break;
                    case Prime: a.Chambered = true; break;
                }
            }
            return a;
        }

        public static byte First(bool magazineIn) { return magazineIn ? Reach : Fetch; }
        public static byte First(Ammo from)
        {
            if (!from.Muzzle) return First(from.MagazineIn);
            // A muzzle loader already charged only primes and lights. Otherwise it starts from
            // powder.
            return from.MagazineIn ? Prime : Powder;
        }
    }
}
