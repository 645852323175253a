using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Modding.Graphs
{
    /// <summary>
    /// Which of the game's types, members and enum values a graph may reach: the allowed and denied
    /// namespaces, the denied members and words, and the enum values that are no longer live.
    /// </summary>
    public static class NodeRules
    {
        /// <summary>
        /// A namespace matches exactly or as a prefix followed by a dot, so "Player" does not admit
        /// "PlayerStats".
        /// </summary>
        public static readonly string[] Allowed =
        {
            "Player", "Animals", "Environment", "Interaction", "Story", "World", "Law", "Life", "Work", "Firearms",
            "Audio", "Dialogue", "RP", "Camera"
        };

        /// <summary>
        /// Matched on the dotted full name. Types in the global namespace, such as Damagable, can
        /// only be let in here.
        /// </summary>
        public static readonly string[] AllowedTypes = { "Damagable", "Modes.ModeFlow", "Modes.GameModes", "Modes.Brawl.ArenaMatch" };

        public static readonly string[] EventsOnly = { "Modes.ModeFlow", "Modes.GameModes", "Modes.Brawl.ArenaMatch" };

        /// <summary>
        /// Entries are "Type.Member" and compared with case.
        /// </summary>
        public static readonly HashSet<string> DeniedMembers = new HashSet<string>(StringComparer.Ordinal)
        {
            "PlayerMovement.SetLocal", "Horse.ToLocal", "InteractionManager.Bind", "InteractionManager.BindBody",
            "Barks.SetLanguage", "WorldClock.SetShownShift", "PlayerMovement.Local", "PlayerBodies.Local",
            "PlayerMovement.Find", "PlayerMovement.Foe", "PlayerBodies.Foe", "CharacterInventory.Instance",
            "StoryTargets.Player"
        };

        /// <summary>
        /// A type in one of these namespaces is denied unless it is one of AllowedTypes.
        /// </summary>
        public static readonly string[] Denied =
        {
            "Net", "Saving", "Modding", "Core", "Testing", "Showcase", "Recording", "Reports", "UI", "Zenrilin", "Alpha",
            "Steamworks", "Unity", "UnityEditor", "System", "Mono", "Newtonsoft"
        };

        /// <summary>
        /// Any dotted part of a namespace counts, compared without case.
        /// </summary>
        public static readonly HashSet<string> DeniedParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Editor", "Editing", "Editors", "EditorTools", "Tests", "Test", "Probe", "Debugging"
        };

        /// <summary>
        /// Compared without case.
        /// </summary>
        public static readonly HashSet<string> DeniedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Save", "Saved", "Saves", "Saving", "Load", "Loads", "Loading", "Reload", "Unload", "File", "Files",
            "Folder", "Directory", "Path", "Write", "Writes", "Net", "Network", "Networked", "Send", "Sends", "Sent",
            "Steam", "Workshop", "Report", "Reports", "Admin", "Quit", "Exit", "Kick", "Ban", "Grant", "Grants",
            "Granted", "Cheat", "Dev", "Url", "Uri", "Web", "Http", "Https", "Socket", "Process", "Mod", "Mods",
            "Modding", "Debug", "Editor", "Gizmo", "Gizmos", "Test", "Tests", "Capture", "Captured", "Screenshot",
            "Serialize", "Deserialize", "Serialized", "Json", "Wire", "Packet", "Persist", "Chat", "Command",
            "Commands", "Console", "Application", "Server", "Client", "Session", "Lobby", "Achievement",
            "Achievements", "Password", "Token", "Role", "Roles", "Whitelist", "Delete", "Prefs", "Settings",
            "Recording", "Recorder", "Upload", "Download", "Publish", "Shutdown", "Crash", "Account", "Accounts",
            "Peer", "Snapshot", "Restore", "Record", "Records", "Replay", "Replays", "Profile", "Profiler", "Host",
            "Hosts", "Hosted", "Connect", "Connected", "Disconnect", "Connection", "Language", "Languages", "Rpc",
            "Driver", "Forget", "Flush", "Register", "Unregister", "Rebind", "Prefetch", "Ensure", "Sync", "Rebuild",
            "Unmake", "Warm", "Cache", "Cached"
        };

        /// <summary>Enum values no longer live in the game, by the enum's dotted name: never offered on a picker.</summary>
        public static readonly Dictionary<string, HashSet<string>> DeadValues = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["Core.Enums.EffectType"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Poison", "Blindness", "Slowness", "Fire", "Wet", "Sick", "Cancer", "ModryJezko"
            }
        };

        /// <summary>The names of an enum's values a graph is offered: all of them but its dead ones.</summary>
        public static string[] Offered(Type e)
        {
            string[] names = Enum.GetNames(e);
            // An enum with no entry here offers all of its names.
            if (!DeadValues.TryGetValue(Dotted(e), out HashSet<string> dead)) return names;

            return names.Where(n => !dead.Contains(n)).ToArray();
        }

        /// <summary>Whether a type is one of the allowed ones or lives in an allowed namespace.</summary>
        public static bool InAllowed(Type t)
        {
            // The global namespace is "", which no allowed name matches.
            string ns = t.Namespace ?? "";
            if (AllowedTypes.Contains(Dotted(t))) return true;
            foreach (string allowed in Allowed)
                if (ns == allowed || ns.StartsWith(allowed + ".", StringComparison.Ordinal))
                    return true;

            return false;
        }

        /// <summary>Whether a type is out of a graph's reach: a denied namespace (bar the allowed types), a denied part of its namespace, or a denied declaring type.</summary>
        public static bool IsDenied(Type t)
        {
            string ns = t.Namespace ?? "";
            // A denied namespace settles the answer at once; the parts and the declaring type are
            // not looked at then.
            foreach (string denied in Denied)
                if (ns == denied || ns.StartsWith(denied + ".", StringComparison.Ordinal))
                    return !AllowedTypes.Contains(Dotted(t));

            foreach (string part in ns.Split('.'))
                if (DeniedParts.Contains(part))
                    return true;

            // A nested type is denied with its declaring type; the recursion ends at a top-level
            // type.
            return t.DeclaringType != null && IsDenied(t.DeclaringType);
        }

        /// <summary>A type's full name with nested types joined by dots.</summary>
        public static string Dotted(Type t) => (t.FullName ?? t.Name).Replace('+', '.');

        /// <summary>The words of a name: its capitalized runs, acronyms and numbers.</summary>
        public static IEnumerable<string> Words(string name) =>
            Regex.Matches(name ?? "", "[A-Z]+(?![a-z])|[A-Z]?[a-z]+|[0-9]+").Cast<Match>().Select(m => m.Value);
    }
}
