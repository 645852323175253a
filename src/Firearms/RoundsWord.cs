/*
 * Carries a player's firearm actions over the wire and guards what is received. RoundsWord writes
 * a header and then up to 16 actions, each as a kind, a tick and a payload for that kind; Read
 * must take the fields in the same order, and it refills the object it is given. HandLog drops a
 * hand sequence that is not newer than the last one taken in the same epoch. RoundGate limits
 * reported rounds to the fire rate through two refilling allowances.
 */
using System;
using System.Collections.Generic;
using Net.Wire;

namespace Firearms
{
    // A player's recent firearm actions, written to and read from the wire.
    public sealed class RoundsWord
    {
        public const int MostActions = 16;
        public uint Body, Token, Epoch, First;
        public bool Off;
        public readonly List<GunAction> Actions = new List<GunAction>(MostActions);

        public void Write(BitWriter w)
        {
            w.U32(Body);
            w.Bool(Off);
            w.U32(Token);
            w.U32(Epoch);
            w.U32(First);
            // Only the first 16 actions are sent, so the count always fits in one byte.
            int count = Math.Min(Actions.Count, MostActions);
            w.U8((byte)count);
            for (int i = 0; i < count; i++)
            {
                GunAction e = Actions[i];
                w.U8((byte)e.Kind);
                WriteTick(w, e.Tick);
                switch (e.Kind)
                {
                    case GunDid.Round:
                        // Lag is sent in 1/256 steps and clamped to 0..65535. For example, .1
                        // becomes 26 and reads back as about .1016.
                        w.U16((ushort)Math.Max(0, Math.Min(65535, Math.Round(e.Lag * 256f))));
                        e.Flight.Write(w);
                        break;
                    case GunDid.Cancel:
                        w.U8(e.Step);
                        break;
                    case GunDid.Select:
                        w.Bool(e.Single);
                        break;
                }
            }
        }

        public static void Read(ref BitReader r, RoundsWord into)
        {
            into.Actions.Clear();
            into.Body = r.U32();
            into.Off = r.Bool();
            into.Token = r.U32();
            into.Epoch = r.U32();
            into.First = r.U32();
            int count = r.U8();
            // A message must name a nonzero body and carry 1 to 16 actions.
            if (into.Body == 0 || count == 0 || count > MostActions) throw new WireException("Invalid gun rounds");
            for (int i = 0; i < count; i++)
            {
                GunAction e = new GunAction { Kind = (GunDid)r.U8() };
                e.Tick = ReadTick(ref r);
                switch (e.Kind)
                {
                    case GunDid.Round:
                        e.Lag = r.U16() / 256f;
                        e.Flight = GunFlight.Read(ref r);
                        break;
                    case GunDid.Cancel:
                        e.Step = r.U8();
                        if (e.Step > MostActions) throw new WireException("Invalid gun rounds");
                        break;
                    case GunDid.Select:
                        e.Single = r.Bool();
                        break;
                    case GunDid.Reload:
                    case GunDid.Dry:
                    case GunDid.Release:
                        break;
                    // Any kind not known here is rejected, since the reader could not know how
                    // long its payload is.
                    default:
                        throw new WireException("Invalid gun rounds");
                }
                into.Actions.Add(e);
            }
        }

        // A tick as whole seconds and sixteen bits of fraction.
        private static void WriteTick(BitWriter w, double tick)
        {
            // A NaN or negative tick is sent as 0. For example, 12.75 becomes 12 seconds plus
            // floor(.75 × 65536) = 49152, which reads back as exactly 12.75.
            if (double.IsNaN(tick) || tick < 0) tick = 0;
            double seconds = Math.Floor(Math.Min(tick, 4294967295d));
            w.U32((uint)seconds);
            w.U16((ushort)Math.Min(65535d, Math.Floor((tick - seconds) * 65536d)));
        }

        private static double ReadTick(ref BitReader r)
        {
            return r.U32() + r.U16() / 65536.0;
        }
    }

    // A player's last firearm epoch and last hand sequence, so a read that
    // merged two frames does not run the same hand twice.
    public sealed class HandLog
    {
        public uint Epoch, Handled;
        public bool Any;

        public bool Take(uint epoch, uint n)
        {
            // The first call, or a call in a new epoch, accepts the sequence and starts counting
            // from it; otherwise n is taken only when RoundBook.Newer judges it newer than the
            // last one taken.
            if (!Any || epoch != Epoch) { Any = true; Epoch = epoch; Handled = n; return true; }
            if (!RoundBook.Newer(n, Handled)) return false;
            Handled = n;
            return true;
        }
    }

    // A fire-rate check on rounds a player reports, by the time they were
    // received and by the time they were stamped, each with a small burst.
    public sealed class RoundGate
    {
        public const float Slack = 1.05f;
        public const float ReceivedBurstSeconds = .6f;
        public const float StampedBurstSeconds = .15f;

        private double _received, _stamped;
        private float _byReceived, _byStamped;
        private bool _any;

        public bool Allow(double receivedSeconds, double stampedSeconds, float roundsPerMinute)
        {
            // Rounds per second with 5% slack, treating any rate below 1 per minute as 1. For
            // example, 600 per minute gives 10.5 per second, so the received allowance holds 7.3
            // rounds and the stamped one 2.575.
            float per = Math.Max(1f, roundsPerMinute) * Slack / 60f;
            float receivedRoom = 1f + per * ReceivedBurstSeconds;
            float stampedRoom = 1f + per * StampedBurstSeconds;
            // The first round starts both allowances full.
            if (!_any) { _any = true; _byReceived = receivedRoom; _byStamped = stampedRoom; _received = receivedSeconds;
                         _stamped = stampedSeconds; }
            // Each allowance refills with the time since the latest time seen and is capped at its
            // room; a time earlier than the latest adds nothing.
            _byReceived = Math.Min(receivedRoom, _byReceived + (float)Math.Max(0, receivedSeconds - _received) * per);
            _byStamped = Math.Min(stampedRoom, _byStamped + (float)Math.Max(0, stampedSeconds - _stamped) * per);
            _received = Math.Max(_received, receivedSeconds);
            _stamped = Math.Max(_stamped, stampedSeconds);
            // A round needs a whole round's worth in both allowances, and a refused round uses up
            // neither.
            if (_byReceived < 1f || _byStamped < 1f) return false;
            _byReceived -= 1f;
            _byStamped -= 1f;
            return true;
        }
    }
}
