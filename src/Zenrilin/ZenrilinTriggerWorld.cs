using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zenrilin
{
    /// <summary>
    /// The triggers the instrument has put in the world: areas that, when a living
    /// player stands in them, spawn a group, announce, set the hour or weather, or
    /// give an order.
    /// </summary>
    public static class ZenrilinTriggerWorld
    {
        /// <summary>
        /// The triggers, in the order they were set. Cleared when the subsystems
        /// are registered, because this is a static list.
        /// </summary>
        public static readonly List<ZenrilinTrigger> All = new List<ZenrilinTrigger>();

        /// <summary>
        /// Ids start at 1, so no trigger is given id 0.
        /// </summary>
        private static uint _next = 1;
        private const float LookEvery = 0.25f;
        private static float _lookAt;

        /// <summary>
        /// Bumped whenever the list changes, so a panel showing it can tell it has
        /// gone stale.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// This runs before the first scene loads on entering play mode. The static list and
        /// counters therefore start empty even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            _next = 1;
            _lookAt = 0f;
            Version = 0;
        }

        /// <summary>
        /// Put a trigger on the list, with its id handed out here and its state
        /// reset. Returns why it was refused, or null.
        /// </summary>
        public static string Add(ZenrilinTrigger t)
        {
            string why = ZenrilinTriggers.Check(t, All.Count, ZenrilinWorld.Bounds);
            if (why != null) return why;

            // A refused trigger returns before this line, so it takes no id.
            t.Id = _next++;
            // The state is reset so a trigger that was used before starts unfired.
            t.Done = t.Occupied = false;
            t.DueAt = -1;
            All.Add(t);
            Version++;

            return null;
        }

        public static string Remove(uint id)
        {
            int i = All.FindIndex(t => t.Id == id);
            if (i < 0) return "No such trigger.";

            All.RemoveAt(i);
            Version++;

            return null;
        }

        /// <summary>
        /// Look at the world and fire what the list earns, once every
        /// <see cref="LookEvery"/> seconds rather than every frame. Triggers that are
        /// done are taken off the list.
        /// </summary>
        public static void Tick()
        {
            // Unscaled time paces the look at four per second whatever the time scale. The delays
            // below use game time through now.
            if (All.Count == 0 || Time.unscaledTime < _lookAt) return;
            _lookAt = Time.unscaledTime + LookEvery;

            double now = Time.timeAsDouble;
            IReadOnlyList<Player.PlayerMovement> bodies = Player.PlayerBodies.All;

            // Walking backward means removing index i leaves the triggers still to visit where
            // they were.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                ZenrilinTrigger t = All[i];

                bool inside = false;
                for (int b = 0; b < ((IReadOnlyCollection<Player.PlayerMovement>) bodies).Count && !inside; b++)
                {
                    Player.PlayerMovement body = bodies[b];
                    if (body == null || !body.IsAlive || !ZenrilinTriggers.Inside(t, body.transform.position)) continue;

                    // The faction is looked up only when the trigger names one and the faction
                    // world is active; otherwise "" is passed. The loop stops at the first body
                    // that counts.
                    inside = ZenrilinTriggers.Counts(t,
                        string.IsNullOrEmpty(t.Faction) || !Modes.Rp.FactionWorld.Active
                            ? ""
                            : Modes.Rp.FactionWorld.FactionOf(body));
                }

                if (ZenrilinTriggers.Step(t, inside, now)) Fire(t);
                // The trigger is removed only if index i still holds t, so a list that changed
                // during Fire is not cut in the wrong place.
                if (t.Done && i < All.Count && All[i] == t)
                {
                    All.RemoveAt(i);
                    Version++;
                }
            }
        }

        private static void Fire(ZenrilinTrigger t)
        {
            string word = null;
            switch (t.Do)
            {
                case ZenrilinDo.Group:
                    // Every ask is spawned, but only the first message Spawn returns is kept for
                    // the log.
                    foreach (var ask in ZenrilinCompose.Place(t.Group, t.At, t.Turn))
                    {
                        string said = ZenrilinWorld.Spawn(in ask, null);
                        if (word == null) word = said;
                    }
                    break;
                case ZenrilinDo.Announce:
                    // With no chat server running, the notice goes to the loading screen instead.
                    if (Net.Chat.ChatServer.Current != null) Net.Chat.ChatServer.Current.Notice("", t.Text);
                    else UI.Pixel.LoadingScreen.Notice(t.Text);
                    break;
                case ZenrilinDo.Hour: word = ZenrilinWorld.Hour(t.Hour); break;
                case ZenrilinDo.Weather: word = ZenrilinWorld.Weather(t.Weather); break;
                case ZenrilinDo.Order: word = ZenrilinWorld.Order(t.Order, t.Units, t.At, 0, Vector2.down); break;
            }

            Debug.Log("[zenrilin] trigger " + t.Id + " went off: " + ZenrilinTriggers.Describe(t) + (word != null ? " (" + word + ")" : ""));
        }

        public static JArray Write()
        {
            return ZenrilinTriggers.WriteAll(All);
        }

        public static void Read(JToken data)
        {
            // _next is rebuilt from the ids read, so a new trigger never reuses a loaded id.
            ZenrilinTriggers.ReadAll(data, All);
            _next = 1;
            foreach (ZenrilinTrigger t in All) _next = Math.Max(_next, t.Id + 1);
            Version++;
        }
    }

    public sealed class ZenrilinTrigger
    {
        public uint Id;
        public Vector2 At;
        /// <summary>Whether the area is a box of <see cref="Size"/>.</summary>
        public bool Box;
        public Vector2 Size = new Vector2(5, 5);
        public string Faction = "";
        public ZenrilinDo Do;
        public ZenrilinComposition Group;
        public float Turn;
        public string Text = "";
        public int Hour = 12;
        public string Weather = "";
        public ZenrilinOrder Order = ZenrilinOrder.Move;
        public readonly List<uint> Units = new List<uint>();
        public bool Repeat;
        public float Delay;
        public bool Done;
        public bool Occupied;
        /// <summary>-1 when unset.</summary>
        public double DueAt = -1;
    }
}
