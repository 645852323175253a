/*
 * Runs one fishing cast from start to finish for a character. Cast either starts a session
 * directly when this side is not a client, or sends an OpBegin request on id 143. Started turns
 * the answer into a FishingBoard built from the host's catch and seed. Ended then reports the
 * board's outcome as OpFinish or OpCancel, and Told voices the result. _casting is set in Cast and
 * cleared in Started on a refusal or in Ended, so only one cast runs at a time. OnFish is the
 * host's side of the same request id.
 */
using Net;
using Net.Wire;
using Player;
using RP.Boards;
using UI.Pixel;
using Work.Glue;
using UnityEngine;

namespace RP.Hunt
{
    /// <summary>
    /// Casting a line to fish. <see cref="Cast"/> is called by the <see cref="FishingSpot"/> when
    /// the player taps it; the host checks the tackle and makes the draw, and the same board
    /// plays that draw to the end.
    /// </summary>
    public static class Angler
    {
        /// <summary>
        /// These op codes are the first byte of every request sent on id 143; OnFish switches on
        /// them and answers any other value with Deny.Invalid.
        /// </summary>
        private const byte OpBegin = 0;
        private const byte OpFinish = 1;
        private const byte OpCancel = 2;

        /// <summary>
        /// Set on entry to Cast and cleared only in Started, when a word refuses the cast, or in
        /// Ended; FishingSpot reads Casting to hide its prompt while a cast runs.
        /// </summary>
        private static bool _casting;

        public static bool Casting => _casting;

        /// <summary>
        /// Clears the flag at subsystem registration, so a flag left set by an earlier play session
        /// cannot block casting.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _casting = false;

        /// <summary>
        /// Registers OnFish for request id 143 before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() => Requests.Handle(143, OnFish);

        /// <summary>Try to cast from <paramref name="at"/> - on the host directly, on a client as a request.</summary>
        public static void Cast(Character me, Vector2 at)
        {
            // Nothing is set when the call is refused here, so a second tap during a cast, or
            // while any pixel board is open, has no effect.
            if (me == null || _casting || PixelGameHost.IsOpen) return;
            _casting = true;

            // A side that is not a client runs Fishing.Begin itself and passes the result straight
            // to Started; a null session gives a default catch and seed 0.
            if (!Authority.IsClient)
            {
                byte word = Fishing.Begin(me, at, out var session);
                Started(me, at, word, session?.Catch ?? default, session?.Seed ?? 0);
                return;
            }

            // The request is OpBegin followed by the cast point as two F32s, the same order OnFish
            // reads it back in.
            var w = BitWriter.Rent();
            w.U8(OpBegin);
            w.F32(at.x); w.F32(at.y);
            Requests.Send(143, w, null, (Deny result, ref BitReader r) =>
            {
                // Any denial is turned into word 12, so Started takes its refusal branch, clears
                // _casting and says whatever FishWords.Words(12) gives.
                if (result != Deny.None) { Started(me, at, 12, default, 0); return; }
                var word = FishWire.ReadBegun(ref r, out var c, out var seed);
                Started(me, at, word, c, seed);
            });
            w.Return();
        }

        /// <summary>The cast was refused or its draw arrived - either way, turn to the line on the bank.</summary>
        private static void Started(Character me, Vector2 at, byte word, Catch c, int seed)
        {
            // A non-None word means no draw was made and no board will open, so the flag has to be
            // cleared here rather than in Ended.
            if (word != FishWords.None)
            {
                _casting = false;
                Say(me, FishWords.Words(word));
                return;
            }

            // Board settings are fixed at cast time: Running is true when the cast point is not
            // still water, and Hour falls back to 9 when there is no WorldClock instance.
            var board = new FishingBoard(new FishFight(c, seed, 1f))
            {
                CapsFrom = LiveCaps.Now,
                Running = !Environment.WaterArea.StillAt(at),
                Hour = global::World.WorldClock.Instance != null ? global::World.WorldClock.Instance.Hours : 9f,
                FishName = c.None ? "" : NameOf(c.Id),
                Cues = { Play = (set, volume, pitch) => Audio.GameSounds.UI(set, volume, pitch) },
            };

            // Being struck, or dying, breaks the line off.
            float since = Time.time;
            // since is captured once, so only hits taken after the cast began break the line; a
            // destroyed character counts as broken too.
            board.BreaksOff = () => me == null || !me.IsAlive
                                    || (me.Health != null && me.Health.LastStruckAt > since);

            board.Finished += b => Ended(me, b);
            PixelGameHost.Show(board);
            // If Show did not open the board, Ended gets null, which counts as broken, so the
            // session is cancelled and the flag cleared.
            if (!PixelGameHost.IsOpen) Ended(me, null);
        }

        /// <summary>Tell the host how the draw ended.</summary>
        private static void Ended(Character me, FishingBoard board)
        {
            _casting = false;
            // A null or aborted board reports Cast.Missed; otherwise the fight's final state is
            // reported.
            var cast = board != null && !board.Aborted ? board.Fight.State : RP.Hunt.Cast.Missed;

            // Closing the board before a bite breaks the cast.
            bool broke = board == null || (board.Aborted && board.Fight.State == RP.Hunt.Cast.Waiting);

            // Not a client: a break cancels the session; otherwise the catch that is told comes
            // from the session fetched just before Finish is called.
            if (!Authority.IsClient)
            {
                if (broke) { Fishing.Cancel(me); return; }
                Fishing.Session s = Fishing.Of(me);
                Told(me, Fishing.Finish(me, cast), s?.Catch ?? default);
                return;
            }

            var w = BitWriter.Rent();
            // The message is the op byte and then the cast byte; the cast byte is written even for
            // OpCancel, and OnFish never reads it in that case.
            w.U8(broke ? OpCancel : OpFinish);
            w.U8((byte)cast);
            // A cancel is sent without a reply callback, and a denied finish makes the player say
            // nothing.
            if (broke) Requests.Send(143, w, null, null);
            else Requests.Send(143, w, null, (Deny result, ref BitReader r) =>
            {
                if (result != Deny.None) return;
                var s = FishWire.ReadEnded(ref r, out var c);
                Told(me, s, c);
            });
            w.Return();
        }

        /// <summary>Says what came up.</summary>
        private static void Told(Character me, byte word, Catch c)
        {
            // Word 6 with a catch names its size and then the fish, for example "{size}: {name}";
            // word 6 without a catch, or any other non-None word, falls back to FishWords.Words.
            if (word == 6 && !c.None)
                Say(me, Core.Loc.F("{0}: {1}", Core.Loc.T(FishWords.SizeOf(c.Id, c.Weight)), NameOf(c.Id)));
            else if (word != FishWords.None) Say(me, FishWords.Words(word));
        }

        private static void Say(Character me, string words)
        {
            // Null or empty text is dropped, so words that have no line stay silent.
            if (!string.IsNullOrEmpty(words)) ChoreTarget.Say(me, Core.Loc.T(words));
        }

        private static string NameOf(string id)
        {
            // When no item matches the id, the raw id is shown instead of a name.
            var item = Fishing.Item(id);
            return item != null ? Core.Loc.T(item.ItemName) : id;
        }

        /// <summary>The host's handling of a fishing request.</summary>
        private static Deny OnFish(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The request acts on the sender's own body; a sender with no body or a dead body gets
            // NotAllowed before any argument is read.
            var me = who?.Body;
            if (me == null || !me.IsAlive) return Deny.NotAllowed;

            byte op = args.U8();
            switch (op)
            {
                case OpBegin:
                {
                    // C# evaluates arguments left to right, so x and then y are read, matching the
                    // order Cast wrote them.
                    var at = new Vector2(args.F32(), args.F32());
                    byte word = Fishing.Begin(me, at, out var session);
                    FishWire.WriteBegun(reply, word, session?.Catch ?? default, session?.Seed ?? 0);
                    return Deny.None;
                }

                case OpFinish:
                {
                    byte cast = args.U8();
                    // The outcome byte is checked with FishWire.Valid before it is cast to the
                    // enum, so anything above 7 is denied.
                    if (!FishWire.Valid(cast)) return Deny.Invalid;
                    Fishing.Session s = Fishing.Of(me);
                    FishWire.WriteEnded(reply, Fishing.Finish(me, (RP.Hunt.Cast)cast), s?.Catch ?? default);
                    return Deny.None;
                }

                case OpCancel:
                    // A cancel needs no further arguments and writes nothing into the reply.
                    Fishing.Cancel(me);
                    return Deny.None;

                default: return Deny.Invalid;
            }
        }
    }
}
