using System;
using System.Collections.Generic;
using System.Linq;
using Modding;
using Modes.Brawl;
using Player;
using UI.Pixel;
using UnityEngine;
using EntryChosen = System.Action;

namespace Modes.Profiles
{
    public static class ProfileBoot
    {
        private static BuildProfile _active;
        private static bool _startTaken;
        /// <summary>
        /// Entries runs each time the menu is built, so each note is logged once per session and
        /// not again on every rebuild.
        /// </summary>
        private static readonly HashSet<string> Told = new(StringComparer.Ordinal);

        /// <summary>
        /// The profile this build runs with, resolved once.
        /// </summary>
        public static BuildProfile Active
        {
            get
            {
                if (_active is not null)
                    return _active;
                // Load also stores the profile in _active, so this only caches what it returns.
                _active = Load(ModeArgs.Current.Profile, out _);
                return _active;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so with domain reload off in the editor a previous
        /// play session's profile, start and notes do not carry over.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _active = null;
            _startTaken = false;
            Told.Clear();
        }

        /// <summary>Resolve a profile and say what the boot said about it - the one place it is both.</summary>
        public static BuildProfile Load(string asked, out string problem)
        {
            // Replaces the active profile, even after Active has already resolved one.
            _active = BuildProfile.Resolve(asked, Read, out problem);
            if (problem is not null)
                Debug.LogWarning($"[Profile] {problem}");
            // The standard profile is not logged.
            if (!_active.IsStandard && _active.Name != "standard")
                Debug.Log($"[Profile] {_active}");
            return _active;
        }

        private static string Read(string path)
        {
            TextAsset asset = Resources.Load<TextAsset>(path);
            // The missing asset compares equal to null under Unity's rules, and its text reads as
            // null.
            return asset == null ? null : asset.text;
        }

        // --- the title menu -------------------------------------------------

        /// <summary>The main menu's entries the active profile gives, in its order.</summary>
        /// <para><paramref name="settings"/> and <paramref name="quit"/> say what the
        /// host's own lines do: they belong to the screens the menu owns, so the
        /// profile says where they go and the host says what they open and close.</para>
        public static List<MenuEntry> Entries(EntryChosen settings, EntryChosen quit)
        {
            List<string> notes = new();
            List<MenuEntry> offer = GameModes.MenuEntries().ToList();
            List<MenuLine> lines = MenuPlan.Lines(Active, offer, GameModes.All, notes);
            foreach (string note in notes)
                if (Told.Add(note)) Debug.LogWarning($"[Profile] {Active.Name}: {note}");

            return lines.Select(line => Entry(line, settings, quit)).ToList();
        }

        private static MenuEntry Entry(MenuLine line, EntryChosen settings, EntryChosen quit)
        {
            MenuEntry source = line.Entry;
            MenuEntry entry = new()
            {
                Label = line.Label,
                Order = source?.Order ?? 0,
                Id = source?.Id,
                Mode = line.Mode,
            };

            switch (line.Action)
            {
                case LineAction.Entry:
                    entry.Enabled = source?.Enabled;
                    entry.Chosen = source?.Chosen;
                    break;

                case LineAction.NewGame:
                    entry.Enabled = source?.Enabled;
                    // The entry's own action is replaced: the game starts at the profile's scene
                    // and spawn.
                    entry.Chosen = () => CampaignFlow.NewGame(line.Scene, line.Spawn);
                    break;

                case LineAction.Play:
                case LineAction.Host:
                case LineAction.Join:
                    // Every line that goes online is greyed out whenever ModeHooks.CanConnect is
                    // false.
                    entry.Enabled = ModeHooks.CanConnect;
                    entry.Chosen = () => ModeFlow.OpenConnect(line.Mode, line.Connect);
                    break;

                case LineAction.Offline:
                    // The menu fades out before the offline mode begins.
                    entry.Chosen = () => MainMenu.FadeOut(() => ModeFlow.BeginOffline(line.Mode));
                    break;

                case LineAction.Settings:
                    entry.Chosen = settings;
                    break;

                case LineAction.Quit:
                    entry.Chosen = quit;
                    break;

                case LineAction.Loadouts:
                    entry.Chosen = LoadoutScreen.Open;
                    break;

                case LineAction.Profile:
                    entry.Chosen = ProfileScreen.Open;
                    break;

                case LineAction.Ranked:
                    entry.Enabled = ModeHooks.CanConnect;
                    entry.Chosen = RankedScreen.Open;
                    break;

                case LineAction.Leaderboards:
                    entry.Chosen = LeaderboardScreen.Open;
                    break;

                case LineAction.Mods:
                    entry.Chosen = ModsScreen.Open;
                    break;

                case LineAction.Group:
                    entry.Children = line.Children.Select(child => Entry(child, settings, quit)).ToList();
                    break;
            }
            return entry;
        }

        // --- the start of a run ---------------------------------------------

        /// <summary>A run that begins in any scene but the title screen has no start left to take.</summary>
        public static void FirstScene(string scene)
        {
            // A run entered in any scene but the title one uses up the start, so coming back to
            // the title later does not trigger it.
            if (scene != "MainMenu")
                _startTaken = true;
        }

        /// <summary>
        /// What the build is to do from the title screen, once: the boot plan's
        /// start. Null after the first call, and null when the plan does not
        /// start anything or has a problem.
        /// </summary>
        public static ProfileStart TakeStart()
        {
            if (_startTaken)
                return null;
            // Set before the plan is read, so a plan with a problem or without a start is also
            // spent after one call.
            _startTaken = true;
            BootPlan plan = ModeBoot.Plan;
            return plan.Action == BootAction.Campaign && plan.Problem is null ? plan.Start : null;
        }

        public static bool SkipsMenu(ProfileStart start)
            => start is not null && start.Kind is StartKind.NewGame or StartKind.Continue;

        /// <summary>Do it: the campaign's way of starting, or the connect screen waiting.</summary>
        /// <returns>Whether anything was started here; on false the screen stays up, which is the autostart's fallback.</returns>
        public static bool Run(ProfileStart start)
        {
            if (start is null)
                return false;
            Debug.Log($"[Profile] autostart: {start}");

            switch (start.Kind)
            {
                case StartKind.NewGame:
                    return CampaignFlow.NewGame(start.Scene, start.Spawn);

                case StartKind.Continue:
                    // With nothing to continue, it begins instead of refusing.
                    if (CampaignFlow.HasSave() && Saving.Saves.Load(Saving.Saves.Latest))
                        return true;
                    return CampaignFlow.NewGame(start.Scene, start.Spawn);

                case StartKind.Play:
                    // A null server still finds "rp" here but is refused just below.
                    GameMode mode = GameModes.Find(start.Server?.Mode ?? "rp");
                    if (mode is null || start.Server is null)
                    {
                        LoadingScreen.Notice("This build cannot play on that server.");
                        return false;
                    }
                    ModeFlow.OpenConnect(mode, new ConnectOptions
                    {
                        Pages = ConnectPages.Join,
                        Start = ConnectPages.Join,
                        Join = JoinWays.Address,
                        Server = start.Server,
                        JoinNow = true,
                    });
                    return true;

                default:
                    return false;
            }
        }
    }
}
