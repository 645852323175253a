#nullable enable

using System.Collections.Generic;
using Modes;
using Modes.Brawl;
using Net.Npcs;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// Who is the boss in a round - told to every client, in a toggle you can switch while the round is still running.
    /// </summary>
    public static class BossNet
    {
        /// <summary>How often the host tells the clients who the boss is, in seconds.</summary>
        private const float TellEvery = 2f;

        /// <summary>The accounts that are the boss.</summary>
        private static readonly HashSet<string> Accounts = new HashSet<string>();

        /// <summary>The body ids that are the boss right now; on a client, as the host last sent them.</summary>
        private static readonly HashSet<uint> Bodies = new HashSet<uint>();

        /// <summary>When the host next tells the clients.</summary>
        private static float _next;

        /// <summary>The one runner on this side.</summary>
        private static Runner? _runner;

        /// <summary>Drop what outlives a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Accounts.Clear();
            Bodies.Clear();
            _next   = 0f;
            _runner = null;
        }

        /// <summary>
        /// Listens for event 6, the message the Runner sends with the boss body ids.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() => NetEvents.On(EvCore.Boss, OnBoss, true);

        /// <summary>Is this body the boss right now, by the current set of body ids.</summary>
        public static bool Is(Character? body) => body != null && Bodies.Contains(NpcNet.IdOfAny(body));

        /// <summary>Flip whether an account is the boss.</summary>
        /// <returns>Whether the account is now the boss.</returns>
        public static bool Toggle(PlayerSlot who)
        {
            if (who == null || who.Account == null) return false;
            // Add returns false when the account was already there; that case removes it, so one
            // call flips it.
            bool on = Accounts.Add(who.Account);
            if (!on) Accounts.Remove(who.Account);

            Ensure();
            // Zero is always in the past, so the next Update tells the clients at once.
            _next = 0f;           // and don't wait for the next regular tick before it's heard
            return on;
        }

        /// <summary>Put the runner in place on this side.</summary>
        private static void Ensure()
        {
            if (_runner != null) return;
            GameObject go = new GameObject("Bosses");
            // Kept across scene loads, so the flag is still applied after a new scene loads.
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        /// <summary>What one client does when the authority says who the boss is now.</summary>
        private static void OnBoss(uint tick, ref BitReader r)
        {
            // The authority works out the set itself and ignores the message.
            if (Authority.Decides) return;
            Bodies.Clear();
            // The count is one byte, so a message holds at most 255 ids.
            int n = r.U8();
            for (int i = 0; i < n; i++) Bodies.Add(r.U32());
            // A client that has never toggled still needs a runner, to apply what it was told.
            Ensure();
        }

        /// <summary>Move the boss flag onto the right bodies on THIS client - every tick, because bodies spawn and die under it.</summary>
        private static void Apply()
        {
            IReadOnlyList<PlayerMovement> alive = PlayerBodies.All;
            for (int i = 0; i < alive.Count; i++)
            {
                PlayerMovement? body = alive[i];
                if (body == null || !body.IsAlive) continue;
                bool yes = Is(body) || CaptureChest.IsCommander(body);
                // A component is only added to a boss; a body that already has one is switched off
                // instead, so a former boss loses the flag.
                if (yes || body.TryGetComponent<CommanderBody>(out _))
                    (body.GetComponent<CommanderBody>() ?? body.gameObject.AddComponent<CommanderBody>()).Set(yes);
            }
        }

        /// <summary>On the host, works out and tells the clients which bodies are the boss; on every side, applies the flag.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Unscaled time, so a paused or slowed time scale does not stop the updates.
                if (Authority.Decides && UnityEngine.Time.unscaledTime >= _next)
                {
                    _next = UnityEngine.Time.unscaledTime + TellEvery;

                    // Rebuilt from scratch each time, so a body that died or left drops out.
                    Bodies.Clear();
                    foreach (PlayerSlot who in Roster.All)
                        if (who != null && who.Account != null && Accounts.Contains(who.Account) && who.Body != null)
                            Bodies.Add(NpcNet.IdOfAny(who.Body));

                    // Every CLIENT is told even when the list is empty - a client cannot tell "nobody chosen" from "the packet got lost" any other way.
                    if (Authority.Online)
                        foreach (PlayerSlot who in Roster.All)
                            if (!who.IsLocal)
                            {
                                BitWriter w = BitWriter.Rent();
                                // The count is capped to fit the one byte OnBoss reads.
                                w.U8((byte)Mathf.Min(Bodies.Count, 255));
                                foreach (uint n in Bodies) w.U32(n);
                                // Sent to each remote slot on its own.
                                NetEvents.ToOwner(who, EvCore.Boss, w);
                                w.Return();
                            }
                }

                // Runs every frame on every side, whether or not a message went out.
                Apply();
            }
        }
    }
}
