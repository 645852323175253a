using System;
using System.Collections.Generic;
using Law;
using Net.Replication;
using Net.Wire;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Net.Npcs
{
    /// <summary>Being arrested, and the law taking its ground.
    ///
    /// The law runs on the host. What this carries is the law's steps and
    /// sentences to the remote player they concern, a remote player's giving
    /// up to the host, and the alert level the NPCs near each remote player
    /// show, worked out on the host and sent to that player.
    ///
    /// Only a body a <see cref="PlayerMovement"/> drives can be someone else.
    /// </summary>
    public static class LawNet
    {
        /// <summary>
        /// Alerts are judged at most five times a second.
        /// </summary>
        public const float AlertEvery = 0.2f;

        static readonly AlertTrack Alerts = new AlertTrack();
        /// <summary>
        /// Shared writer. Every send resets it first, so nothing from an earlier message goes out.
        /// </summary>
        static readonly BitWriter Scratch = new BitWriter(16);
        static readonly List<NpcBrain> People = new List<NpcBrain>();
        static float _nextAlerts;

        /// <summary>A law step meant for the screen that is there, off the host.</summary>
        public static event Action<uint, Offence, Rung> Stepped;

        /// <summary>A sentence handed down, off the host, with what was paid.</summary>
        public static event Action<uint, Sentence, int> Sentenced;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Handlers left from an earlier session are dropped when statics reset.
            Stepped = null;
            Sentenced = null;
            Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            Justice.Stepped -= OnStepped;
            Justice.Stepped += OnStepped;
            Justice.Sentenced -= OnSentenced;
            Justice.Sentenced += OnSentenced;
            Justice.Yielded -= OnYielded;
            Justice.Yielded += OnYielded;

            NetEvents.On(132, OnLaw, true);
            NetEvents.On(133, OnSentence, true);
            NetEvents.On(134, OnAlert, false);

            Requests.Handle(133, OnYield);
            Roster.Left -= OnLeft;
            Roster.Left += OnLeft;
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;
        }

        static void Clear()
        {
            Alerts.Clear();
            People.Clear();
            _nextAlerts = 0f;
            // A stop resets the yield guard along with the alert state.
            _yielding = false;
            NpcAlerts.Clear();
        }

        /// <summary>
        /// Returns a slot only on a serving host, for a player-moved body owned by a remote player.
        /// The host's own player and NPCs get nothing sent.
        /// </summary>
        static PlayerSlot RemoteOf(Character who)
        {
            if (!NpcNet.Serving || who is not PlayerMovement)
            {
                return null;
            }
            PlayerSlot slot = Roster.ByBody(who);
            return slot == null || slot.IsLocal ? null : slot;
        }

        // --- Out to the person, off the law -------------------------------

        static void OnStepped(NpcBrain officer, Character offender, Offence charge, Rung rung)
        {
            PlayerSlot slot = RemoteOf(offender);
            if (slot == null)
            {
                return;
            }
            Scratch.Reset();
            new LawStep { Officer = NpcNet.IdOfAny(officer), Offence = (byte)charge, Rung = (byte)rung }.Write(Scratch);
            NetEvents.ToOwner(slot, 132, Scratch);
        }

        static void OnSentenced(Character offender, NpcBrain officer, Sentence sentence, int paid)
        {
            PlayerSlot slot = RemoteOf(offender);
            if (slot == null)
            {
                return;
            }
            Scratch.Reset();
            new LawSentence { Officer = NpcNet.IdOfAny(officer), Sentence = (byte)sentence, Paid = paid }.Write(Scratch);
            NetEvents.ToOwner(slot, 133, Scratch);
        }

        // --- The give-up, in ------------------------------------------------

        /// <summary>Set while the host yields a remote body, so that yield is
        /// not sent on again.</summary>
        static bool _yielding;

        /// <summary>
        /// A missing or dead body is refused.
        /// </summary>
        static Deny OnYield(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            Character body = who?.Body;
            if (body == null || !body.IsAlive)
            {
                return Deny.NotAllowed;
            }
            // Justice.Yield raises Yielded. The flag tells OnYielded not to send the request back,
            // and finally clears it even if Yield throws.
            _yielding = true;
            try
            {
                Justice.Yield(body);
            }
            finally
            {
                _yielding = false;
            }
            return Deny.None;
        }

        /// <summary>
        /// A player who leaves has their peer's alert record forgotten.
        /// </summary>
        static void OnLeft(PlayerSlot who)
        {
            if (who != null)
            {
                Alerts.Forget(who.Peer);
            }
        }

        // --- The host's alert glyphs --------------------------------------

        /// <summary>Every <see cref="AlertEvery"/> seconds, works out the alert
        /// each remote player is under and sends it when due.</summary>
        internal static void ServerFrame(float now)
        {
            if (now < _nextAlerts)
            {
                return;
            }
            _nextAlerts = now + AlertEvery;

            IReadOnlyList<PlayerSlot> all = Roster.All;
            // NPC brains are fetched only when some remote player needs them, and at most once per
            // pass.
            List<NpcBrain> brains = null;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerSlot who = all[i];
                if (who == null || who.IsLocal || who.Body == null)
                {
                    continue;
                }
                brains ??= NpcNet.AllBrains;
                Near(who.Body, brains);
                AlertEmblem.Alert drawn = NpcAlerts.Judge(who.Body, People, out float noticed);
                // Alerts decides whether this reading is to be sent; only then is the message
                // written.
                if (Alerts.Due(who.Peer, (byte)drawn, noticed, Time.unscaledTimeAsDouble))
                {
                    Scratch.Reset();
                    new AlertSeen { Level = (byte)drawn, Noticed = noticed }.Write(Scratch);
                    NetEvents.ToOwner(who, 134, Scratch);
                }
            }
        }

        /// <summary>Gathers the NPCs within 30 units of the body.</summary>
        static void Near(Character body, List<NpcBrain> brains)
        {
            // People is reused and cleared, so it holds only this body's neighbours. 900 is 30
            // squared.
            People.Clear();
            Vector2 at = body.transform.position;
            foreach (NpcBrain brain in brains)
            {
                if (brain != null && ((Vector2)brain.transform.position - at).sqrMagnitude < 900f)
                {
                    People.Add(brain);
                }
            }
        }

        static void OnYielded(Character who)
        {
            // Only this computer's own body, and only on a client
            if (_yielding || !Authority.IsClient || who == null || who != Roster.Local?.Body)
            {
                return;
            }
            Scratch.Reset();
            Requests.Send(133, Scratch);
        }

        // --- The arrest, and the sentence ---------------------------------

        static void OnLaw(uint tick, ref BitReader r)
        {
            LawStep step = LawStep.Read(ref r);
            Stepped?.Invoke(step.Officer, (Offence)step.Offence, (Rung)step.Rung);
        }

        static void OnSentence(uint tick, ref BitReader r)
        {
            LawSentence sentence = LawSentence.Read(ref r);
            Sentenced?.Invoke(sentence.Officer, (Sentence)sentence.Sentence, sentence.Paid);
        }

        static void OnAlert(uint tick, ref BitReader r)
        {
            AlertSeen seen = AlertSeen.Read(ref r);
            NpcAlerts.Take(seen);
        }
    }
}
