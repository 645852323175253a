using System.Collections.Generic;
using Modes.Profiles;
using Net.Admin;
using Net.Wire;
using UnityEngine;
using Core;

namespace Modes
{
    /// <summary>Before the first scene loads, Boot reads the command line and writes the route down, priming ModeFlow with it; after the first scene has loaded, Go has ModeFlow act on it.</summary>
    public static class ModeBoot
    {
        public const string EditorArgsKey = "SelvaRo.PlayArgs";
        public static BootPlan Plan { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            List<string> argv = new List<string>(System.Environment.GetCommandLineArgs());
            AddEditorArgs(argv);
            // HasFlag is used because nothing is parsed yet. AddTo gets argv before Parse, so
            // anything it adds is parsed with the rest.
            string startup = Headless.Active || ModeArgs.HasFlag(argv, "server") ? ServerConfig.AddTo(argv, Application.persistentDataPath) : null;
            ModeArgs args = ModeArgs.Parse(argv, out string error);
            // Set before the profile and route are decided, so any code they reach already sees
            // these arguments.
            ModeArgs.Current = args;
            // A parse error outranks the startup message, and only one of them is passed on.
            if (error == null) error = startup;
            if (error != null) UnityEngine.Debug.LogWarning("[ModeBoot] " + error);
            BuildProfile profile = ProfileBoot.Load(args.Profile, out string notice);
            BootPlan plan = BootRoute.Decide(args, Headless.Active, GameModes.Find, GameModes.All[0], error, profile);
            // A profile notice is shown only on the menu route with no problem of its own, and never
            // replaces one.
            if (notice != null && plan.Action == BootAction.Campaign && plan.Problem == null) plan.Problem = notice;
            // The name a host plays under, when the command line gave none: the name saved last, or "Host".
            if (plan.Action == BootAction.Host && plan.Start != null && string.IsNullOrEmpty(args.Name))
            {
                string sensible = Accounts.NormalizeName(PlayerPrefs.GetString("net.name", ""));
                args.Name = sensible.Length > 0 ? sensible : "Host";
            }

            // Stored before priming, so Plan and ModeFlow hold the same route.
            Plan = plan;
            ModeFlow.Prime(Plan);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Go()
        {
            // Acts on the route primed in Boot, now that the first scene has loaded.
            ModeFlow.StartPrimed();
        }

        private static void AddEditorArgs(List<string> argv)
        {
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Plan = default(BootPlan); }
    }
}
