/*
 * Turns a profile's JSON text into a BuildProfile: its menu lines, what starts by itself, and the
 * editor's build settings. Resolve chooses the named preset or the file the build carries, reading
 * through a function the caller passes in, and falls back to Standard() with a message in problem
 * when the file is missing or does not read. TryParse checks that the text is one JSON object,
 * with comments allowed and nothing after it. It then hands the object to Read, which walks the
 * menu, the autostart and the build in that order. The helpers below throw FormatException with a
 * place prefix such as "menu[2] (host): ", and TryParse turns that into its one error string. The
 * tables at the end decide which kind words and which keys each line or start accepts, and which
 * kinds a menu may hold only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Net.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modes.Profiles
{
    // ------------------------------------------------------------------------
    // DATA MODEL
    // ------------------------------------------------------------------------

    /// <summary>What the game does by itself when it starts; None is the menu.</summary>
    public enum StartKind : byte
    {
        /// <summary>
        /// The default value, so a ProfileStart built without a Kind, or a file with no autostart,
        /// starts nothing.
        /// </summary>
        None,
        /// <summary>A new game; Scene/Spawn unset is the mode's own first scene and its one place.</summary>
        NewGame,
        /// <summary>
        /// Takes the same optional "scene" and "spawn" keys as NewGame in ReadStart.
        /// </summary>
        Continue,
        /// <summary>
        /// Needs a server, either from its own "address" or from the first play line in the menu
        /// that names one.
        /// </summary>
        Play,
        /// <summary>
        /// Takes optional "mode", "via", "port" and "players", but "via" may not be "both" here,
        /// unlike a host line.
        /// </summary>
        Host,
        /// <summary>
        /// Takes only an optional "mode".
        /// </summary>
        Dedicated,
        /// <summary>
        /// Must name a mode, or ReadStart throws.
        /// </summary>
        Mode,
    }

    /// <summary>A profile's autostart.</summary>
    public sealed class ProfileStart
    {
        /// <summary>
        /// Left at StartKind.None (0) unless ReadStart sets it from the autostart's "kind".
        /// </summary>
        public StartKind Kind;

        /// <summary>Mode needs one; Play, Host and Dedicated may say one too.</summary>
        public string Mode;

        /// <summary>New and Continue: a scene to load instead of the mode's own first one; Spawn optional too.</summary>
        public string Scene;
        /// <summary>
        /// Null when the file gives no "spawn"; otherwise an [x, y] pair that SpawnSpot has checked
        /// to lie within 100000 units on each axis and narrowed to float.
        /// </summary>
        public Spot? Spawn;

        /// <summary>Play only.</summary>
        public FixedServer Server;

        /// <summary>Host only, all optional: how to open the world.</summary>
        public HostWays Host = HostWays.Relay;
        /// <summary>
        /// 0 means no "port" was given, since PortOf only range-checks a given value against 1 to
        /// 65535.
        /// </summary>
        public ushort Port;
        /// <summary>
        /// 0 when unset; a given value must be 2 to 255.
        /// </summary>
        public int Players;

        /// <summary>
        /// Builds a short trace text from Kind, Mode, Scene, Spawn and Server only; Host, Port and
        /// Players are left out.
        /// </summary>
        public override string ToString()
        {
            // Each part is added only when set, so a play start reads "Play rp " followed by the
            // server's own text, while a bare menu-only profile reads "None".
            return Kind + (Mode != null ? " " + Mode : "") + (Scene != null ? " " + Scene : "") +
                (Spawn is { } s ? " at " + s : "") + (Server != null ? " " + Server : "");
        }
    }

    /// <summary>What the editor builds a profile with: the file's "build" object.</summary>
    public sealed class ProfileBuild
    {
        /// <summary>Scenes to put in the build.</summary>
        public readonly List<string> Scenes = new List<string>();

        /// <summary>"windows", "linux" or "mac", or null to keep the editor's active target.</summary>
        public string Target;

        /// <summary>The folder to build into.</summary>
        public string Out;

        /// <summary>Scripting define symbols to compile in.</summary>
        public readonly List<string> Defines = new List<string>();

        /// <summary>
        /// Bool reads an absent or null "development" as false, as it does for every flag here.
        /// </summary>
        public bool Development;

        /// <summary>
        /// Trimmed but not emptied, so "version": "" stays an empty string rather than null.
        /// </summary>
        public string Version;

        /// <summary>The build's product name; it names a folder.</summary>
        public string Product;

        /// <summary>
        /// False unless "outsideSteam" is true.
        /// </summary>
        public bool OutsideSteam;

        /// <summary>
        /// False unless "server" is true.
        /// </summary>
        public bool Server;
    }

    /// <summary>
    /// A build profile: what the game's menu is, what it does when it starts by itself,
    /// and what the editor builds with - all in one read-only JSON file.
    /// </summary>
    /// <remarks>
    /// The file (<c>version 1</c>; <c>name</c> is the profile's name; <c>note</c> and <c>tag</c>
    /// are free; <c>menu</c> holds the lines, <c>autostart</c> what starts by itself,
    /// <c>build</c> the build's settings. Unknown keys and kinds are errors, told by their place):
    /// <code>
    /// {
    ///   "version": 1,
    ///   "name": "dev",
    ///   "menu": [
    ///     { "kind": "modes" },
    ///     { "kind": "singleplayer", "label": "Start", "scene": "MainGame", "spawn": [0, 0] },
    ///     { "kind": "play", "address": "some-friend.example:27777", "mode": "rp" },
    ///     { "kind": "host", "mode": "rp", "via": "both", "port": 27888, "players": 32 },
    ///     { "kind": "join", "mode": "campaign" },
    ///     { "kind": "dev" },
    ///     { "kind": "settings" },
    ///     { "kind": "quit" },
    ///     { "kind": "group", "label": "Profiles", "menu": [
    ///         { "kind": "profile" },
    ///         { "kind": "loadouts" }
    ///     ] }
    ///   ],
    ///   "autostart": { "kind": "play", "address": "some-friend.example", "mode": "rp" },
    ///   "build": {
    ///     "scenes": ["modding-test-scene"],
    ///     "target": "windows",
    ///     "out": "build",
    ///     "defines": ["DISABLE_STEAM_DEV_SESSION_MENU"],
    ///     "development": false,
    ///     "version": "",
    ///     "server": false,
    ///     "outsideSteam": false
    ///   }
    /// }
    /// </code>
    /// The profile's name is its file's when the file says none. A "singleplayer" line
    /// cannot stand beside "continue", "new" or "load" lines.
    /// </remarks>
    public sealed class BuildProfile
    {
        /// <summary>
        /// Read replaces this default with the file's "name", else the name the caller passed in,
        /// else "profile".
        /// </summary>
        public string Name = "standard";
        /// <summary>
        /// Readonly: Read and Standard add to this list rather than replacing it, in file order,
        /// with groups' children kept inside their group line.
        /// </summary>
        public readonly List<ProfileLine> Menu = new List<ProfileLine>();
        /// <summary>
        /// Stays at None when the file has no autostart or sets it to null.
        /// </summary>
        public ProfileStart Start = new ProfileStart { Kind = StartKind.None };
        /// <summary>
        /// An empty build, with no scenes, no target and all flags false, when the file has no
        /// "build" object.
        /// </summary>
        public ProfileBuild Build = new ProfileBuild();
        /// <summary>
        /// Read rejects any higher "version"; Int also refuses versions below 1 and treats a
        /// missing one as 1.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>The file a build carries with it.</summary>
        public const string BakedPath = "Build/profile";

        /// <summary>The folder the named presets live in.</summary>
        public const string PresetFolder = "Build/Profiles/";

        /// <summary>The mode a server with none named runs.</summary>
        public const string DefaultSharedMode = "rp";
        /// <summary>
        /// Free text, null when absent; never checked beyond being a string.
        /// </summary>
        public string Note;
        /// <summary>
        /// Free text like Note.
        /// </summary>
        public string Tag;

        /// <summary>The fallback: exactly the menu the game shows with no profile.</summary>
        public bool IsStandard { get; private set; }

        /// <summary>The fallback profile: modes, settings and quit, starting nothing by itself.</summary>
        public static BuildProfile Standard()
        {
            // The only place IsStandard is set true; the initializer adds three lines to the
            // readonly Menu list that already exists.
            return new BuildProfile
            {
                Name = "standard",
                IsStandard = true,
                Menu =
                {
                    new ProfileLine { Kind = LineKind.Modes },
                    new ProfileLine { Kind = LineKind.Settings },
                    new ProfileLine { Kind = LineKind.Quit },
                },
            };
        }

        /// <summary>Every line of the menu, a group's lines included, down the list they are in.</summary>
        public IEnumerable<ProfileLine> AllLines
        {
            // Goes only one level down, which is enough because Lines refuses a group inside a
            // group.
            get
            {
                // Top-level lines in file order.
                foreach (ProfileLine line in Menu)
                {
                    // A group is yielded itself, before its children.
                    yield return line;
                    // For a menu of modes, a group holding profile and loadouts, then quit, the
                    // order is modes, group, profile, loadouts, quit.
                    foreach (ProfileLine child in line.Lines) yield return child;
                }
            }
        }

        /// <summary>The first play line that names a server, for an autostart play line with none of its own.</summary>
        public FixedServer FirstServer()
        {
            // Called by ReadStart while the file is still being read, so it sees every menu line
            // only because Read fills Menu before it reads the autostart.
            foreach (ProfileLine line in AllLines) if (line.Kind == LineKind.Play && line.Server != null) return line.Server;
            return null;
        }

        /// <summary>A name for a profile: 1 to 40 of a-z, 0-9, - and _.</summary>
        public static bool IsName(string name)
        {
            // Empty and over-long names fail first; a 41-character name is refused.
            if (string.IsNullOrEmpty(name) || name.Length > 40) return false;
            foreach (char c in name)
            {
                // Only lower-case ASCII letters, digits, '-' and '_' pass, so "dev_2" passes and
                // "Dev" or "my profile" fail.
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_') return false;
            }
            return true;
        }

        /// <summary>The name, the menu's size, and what is first to do.</summary>
        public override string ToString()
        {
            // The standard profile prints as "standard (standard): 3 lines, start None".
            return Name + (IsStandard ? " (standard)" : "") + ": " + Menu.Count + " lines, start " + Start;
        }

        /// <summary>
        /// The named preset when one is asked for, else the profile the build carries; the
        /// standard one when the file is missing or does not read, with <paramref name="problem"/>
        /// saying why.
        /// </summary>
        public static BuildProfile Resolve(string asked, Func<string, string> read, out string problem)
        {
            // Stays null on success, and also when there is no baked file, so a build without one
            // falls back silently.
            problem = null;
            if (!string.IsNullOrEmpty(asked))
            {
                // A null read function is treated the same as a missing file.
                var text = read == null ? null : read(PresetFolder + asked);
                if (text == null)
                {
                    // The read function is given "Build/Profiles/" plus the name with no
                    // extension; the message spells out the Resources path and .json so the person
                    // can find the file.
                    problem = "There is no build profile called \"" + asked + "\" (Resources/Build/Profiles/"
                        + asked + ".json): the whole menu is shown.";
                    return Standard();
                }

                string error;
                // The asked name is the fallback name when the preset's JSON has no "name".
                if (TryParse(text, asked, out BuildProfile profile, out error)) return profile;
                problem = "The build profile " + asked + " does not read (" + error + "): the whole menu is shown.";
                return Standard();
            }

            // With no preset asked for, the baked file is tried; a missing one gives Standard()
            // with no problem at all.
            var baked = read == null ? null : read(BakedPath);
            if (baked == null) return Standard();
            string why;
            // A baked file with no "name" of its own is named "profile".
            if (TryParse(baked, "profile", out BuildProfile made, out why)) return made;
            problem = "The build profile profile does not read (" + why + "): the whole menu is shown.";
            return Standard();
        }

        /// <summary>
        /// Reads the file's text; on a false return the error is one message.
        /// <paramref name="name"/> fills in a profile that named none.
        /// </summary>
        public static bool TryParse(string json, string name, out BuildProfile profile, out string error)
        {
            profile = null;
            error = null;
            // Checked before any JSON reading so that empty or blank text gets its own message.
            if (string.IsNullOrWhiteSpace(json)) { error = "the file is empty"; return false; }

            JObject root;
            try
            {
                // DateParseHandling.None keeps date-looking strings as strings, so Text still sees
                // them as String tokens and does not refuse them.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    // Reads one whole value; comments inside it are dropped instead of becoming
                    // tokens.
                    JToken doc = JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
                    // Drains the reader after the first value: comments may follow, but any other
                    // token fails, so "{} {}" gives "more text after the end".
                    while (reader.Read())
                    {
                        if (reader.TokenType != JsonToken.Comment)
                        {
                            error = "more text after the end (line " + reader.LineNumber + ")";
                            return false;
                        }
                    }
                    // A top-level array or scalar is valid JSON but is refused here.
                    root = doc as JObject;
                    if (root == null) { error = "the file is not a JSON object { ... }"; return false; }
                }
            }
            catch (JsonException bug)
            {
                // Newtonsoft's own message, which already carries the line and position.
                error = "not valid JSON: " + bug.Message;
                return false;
            }

            // Every shape error below is thrown as FormatException; only that type is turned into
            // an error string here.
            try
            {
                // The name is handed on as Read's fallback for a file without "name".
                profile = Read(root, name);
                return true;
            }
            catch (FormatException why)
            {
                error = why.Message;
                profile = null;
                return false;
            }
        }

        // --- the file's shape ------------------------------------------------

        private static BuildProfile Read(JObject root, string fileName)
        {
            // Unknown top-level keys are refused before anything else is read.
            Only(root, "", "version", "name", "note", "tag", "menu", "autostart", "build");
            // A missing version counts as 1; 0, a negative number, a fraction or text is refused.
            int version = Int(root, "version", "", 1, 1, int.MaxValue);
            if (version > FormatVersion)
            {
                throw new FormatException("written for a newer game (format " + version + ", this one reads " + FormatVersion + ")");
            }
            // The file's own name is used as written, without trimming, so " dev" then fails
            // IsName.
            var profile = new BuildProfile { Name = Text(root, "name", "") ?? fileName ?? "profile", Note = Text(root, "note", ""), Tag = Text(root, "tag", "") };
            // The check runs after the fallback as well, so a caller's file name such as "My
            // Profile" also fails here.
            if (!IsName(profile.Name)) throw new FormatException("\"name\": \"" + profile.Name + "\" - 1 to 40 of a-z, 0-9, - and _");

            // Null when "menu" is absent; Lines then adds nothing, and the emptiness check at the
            // end decides.
            var menu = List(root, "menu", "");
            // Shared by the top level and every group, so a once-only kind counts across the whole
            // menu.
            var seen = new HashSet<LineKind>();
            Lines(menu, "menu", profile.Menu, seen, false);
            // Singleplayer already offers continue, new game and load, so listing it beside any of
            // them is refused.
            if (seen.Contains(LineKind.Singleplayer) && (seen.Contains(LineKind.Continue) || seen.Contains(LineKind.NewGame) || seen.Contains(LineKind.Load)))
            {
                throw new FormatException("\"singleplayer\" already has Continue, New game and Load a save - list it, or them one by one");
            }

            // An absent or null "autostart" keeps the default None start.
            if (root["autostart"] != null && root["autostart"].Type != JTokenType.Null) {
                if (!(root["autostart"] is JObject auto)) {
                    throw new FormatException("\"autostart\" should be an object { \"kind\": ... }");
                }
                // The profile is passed so a play start without an address can borrow a server
                // from the menu read above.
                profile.Start = ReadStart(auto, profile);
            }
            if (root["build"] != null && root["build"].Type != JTokenType.Null) {
                if (!(root["build"] is JObject build)) {
                    throw new FormatException("\"build\" should be an object");
                }
                // Replaces the default empty ProfileBuild only when a "build" object is present.
                profile.Build = ReadBuild(build);
            }

            // An empty menu is allowed only when something starts by itself; an explicit "none"
            // autostart also leads here.
            if (profile.Menu.Count == 0 && profile.Start.Kind == StartKind.None)
            {
                throw new FormatException("the menu has no lines and nothing starts by itself - add lines to \"menu\", or an \"autostart\"");
            }
            return profile;
        }

        /// <summary>
        /// The menu's lines, in order, a group's own lines into the group. Kinds a menu keeps
        /// one of are counted across groups too, and a group cannot hold another group.
        /// </summary>
        private static void Lines(JArray menu, string where, List<ProfileLine> into, HashSet<LineKind> seen, bool nested)
        {
            // A null list simply yields no lines.
            for (int i = 0; menu != null && i < menu.Count; i++)
            {
                // The message gives the full path, such as "menu[3].menu[0]" inside a group.
                if (!(menu[i] is JObject o)) throw new FormatException($"{where}[{i}] should be an object {{ \"kind\": ... }}");
                // Line checks the kind, its allowed keys and its values, then returns the finished
                // line.
                var line = Line(o, i, where);
                // HashSet.Add returns false for a kind already seen, so "settings" at the top and
                // again inside a group fails at the second one.
                if (Once.Contains(line.Kind) && !seen.Add(line.Kind)) throw new FormatException($"{where}[{i}]: \"{Word(line.Kind)}\" is in the menu twice");

                // Group is not in Once, so a menu may hold several groups.
                if (line.Kind == LineKind.Group) {
                    // nested is true only inside a group, which keeps the menu at most two levels
                    // deep.
                    if (nested) throw new FormatException($"{where}[{i}]: a group cannot hold another group");
                    // A group's label is required because the group has no fixed text of its own.
                    if (line.Label == null) throw new FormatException($"{where}[{i}] (group) needs a \"label\" - what the line says");
                    // The "menu" key was already allowed for groups by LineKeys, but it is read
                    // here rather than in Line.
                    JArray lines = List(o, "menu", $"{where}[{i}] (group)");
                    if (lines == null || lines.Count == 0) throw new FormatException($"{where}[{i}] (group) needs a \"menu\" of its own lines");
                    // The children go into the group's own Lines list and share the same seen set.
                    Lines(lines, $"{where}[{i}].menu", line.Lines, seen, nested: true);
                }
                // A group is added only after all its children have been read.
                into.Add(line);
            }
        }

        /// <summary>
        /// The where parameter keeps error paths correct for lines inside a group.
        /// </summary>
        private static ProfileLine Line(JObject o, int i, string where = "menu")
        {
            string at = $"{where}[{i}]";
            // A non-string "kind" throws from Text; a missing or null one reaches the next check.
            string word = Text(o, "kind", at);
            if (word == null) throw new FormatException($"{at} needs a \"kind\": " + string.Join(", ", KindWords()));
            // Matching is trimmed and case-insensitive, so "Campaign" reads as Singleplayer.
            if (!Kinds.TryGetValue(word.Trim(), out LineKind kind)) throw new FormatException($"{at}: no kind \"{word}\" - " + string.Join(", ", KindWords()));

            // The prefix uses the canonical word, so a line written as "campaign" is reported as
            // "(singleplayer)".
            at = $"{where}[{i}] ({Word(kind)})";
            // Allowed keys are the kind's own from LineKeys plus "kind" and "label"; a kind
            // missing from LineKeys would throw KeyNotFoundException here.
            var keys = new List<string>(LineKeys[kind]) { "kind", "label" };
            Only(o, at, keys.ToArray());
            // The label is optional for every kind except a group, which Lines checks afterwards.
            var line = new ProfileLine { Kind = kind, Label = Label(o, at) };
            switch (kind)
            {
                case LineKind.Mode:
                    line.Mode = ModeId(o, at, required: true);
                    // "entry" is only trimmed and lower-cased; nothing else about it is checked.
                    line.Entry = Text(o, "entry", at)?.Trim().ToLowerInvariant();
                    break;
                case LineKind.Singleplayer:
                case LineKind.NewGame:
                    // Singleplayer and new-game lines share the optional scene and spawn.
                    line.Scene = SceneName(o, at);
                    line.Spawn = SpawnSpot(o, at);
                    break;
                case LineKind.Play:
                    // The address is required, and the line's Mode comes from the server, which
                    // defaults to DefaultSharedMode.
                    line.Server = Server(o, at, required: true);
                    line.Mode = line.Server.Mode;
                    break;
                case LineKind.Host:
                    line.Mode = ModeId(o, at, required: false);
                    // A host line with no "via" opens both ways.
                    line.Host = Via(o, at, allowBoth: true);
                    line.Port = PortOf(o, at);
                    // players is 0 when unset, else 2 to 255.
                    line.Players = Int(o, "players", at, 0, 2, 255);
                    break;
                case LineKind.Join:
                    line.Mode = ModeId(o, at, required: false);
                    // A join line with no "by" allows both ways.
                    line.Join = By(o, at);
                    break;
            }
            // Kinds with no case, such as modes, continue, load, dev, settings, quit and group,
            // carry only their kind and label.
            return line;
        }

        /// <summary>
        /// Mirrors Line for the single autostart object, with its own kind table and key table.
        /// </summary>
        private static ProfileStart ReadStart(JObject o, BuildProfile profile)
        {
            string word = Text(o, "kind", "autostart");
            if (word == null) throw new FormatException("autostart needs a \"kind\": " + string.Join(", ", StartWords()));
            if (!Starts.TryGetValue(word.Trim(), out StartKind kind)) throw new FormatException($"autostart: no kind \"{word}\" - " + string.Join(", ", StartWords()));

            // Unlike Line, the prefix uses the word as written but lower-cased, so "NewGame" is
            // reported as "autostart (newgame)".
            string at = $"autostart ({word.Trim().ToLowerInvariant()})";
            // Only "kind" is added to the start's keys; an autostart has no "label".
            var keys = new List<string>(StartKeys[kind]) { "kind" };
            Only(o, at, keys.ToArray());
            var start = new ProfileStart { Kind = kind };
            switch (kind)
            {
                case StartKind.NewGame:
                case StartKind.Continue:
                    start.Scene = SceneName(o, at);
                    start.Spawn = SpawnSpot(o, at);
                    break;
                case StartKind.Play:
                    // The key's presence decides: "address": null still goes to Server with
                    // required set and fails there, while a missing key borrows FirstServer.
                    start.Server = o["address"] != null ? Server(o, at, required: true) : profile.FirstServer();
                    // Reached when there is no address and no play line in the menu names a
                    // server.
                    if (start.Server == null) throw new FormatException(at + ": which server? Give an \"address\", or a \"play\" line in the menu");
                    // A "mode" key on a play start is read inside Server, defaulting to "rp".
                    start.Mode = start.Server.Mode;
                    break;
                case StartKind.Host:
                    start.Mode = ModeId(o, at, required: false);
                    // Both is refused for a start, and no "via" means Relay.
                    start.Host = Via(o, at, allowBoth: false);
                    start.Port = PortOf(o, at);
                    // Same range as a host line: 0 when unset, else 2 to 255.
                    start.Players = Int(o, "players", at, 0, 2, 255);
                    break;
                case StartKind.Dedicated:
                    start.Mode = ModeId(o, at, required: false);
                    break;
                // An explicit "none" kind falls through the switch with only Kind set.
                case StartKind.Mode:
                    start.Mode = ModeId(o, at, required: true);
                    break;
            }
            return start;
        }

        /// <summary>
        /// Reads the "build" object; every error is prefixed "build".
        /// </summary>
        private static ProfileBuild ReadBuild(JObject o)
        {
            // Key names are matched exactly, so "outsidesteam" is unknown.
            Only(o, "build", "scenes", "target", "out", "defines", "development", "server", "version", "product", "outsideSteam");
            var build = new ProfileBuild
            {
                Out = Text(o, "out", "build"),
                Development = Bool(o, "development", "build"),
                Server = Bool(o, "server", "build"),
                Version = Text(o, "version", "build")?.Trim(),
                Product = Text(o, "product", "build")?.Trim(),
                OutsideSteam = Bool(o, "outsideSteam", "build"),
            };
            // A null product means unset; a given one must be non-empty after trimming and free of
            // / \ : * ? " < > |, since it names a folder.
            if (build.Product != null && (build.Product.Length == 0 || build.Product.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0))
            {
                throw new FormatException("build.product: \"" + build.Product + "\" - it names a folder, so not empty and none of / \\ : * ? \" < > |");
            }
            // Words checks each item as the loop reaches it, so a number in "scenes" throws
            // partway through; names are trimmed and duplicates are kept.
            foreach (string name in Words(o, "scenes", "build")) {
                if (string.IsNullOrWhiteSpace(name)) throw new FormatException("build.scenes: an empty scene");
                build.Scenes.Add(name.Trim());
            }

            // Lower-cased first, so "Windows" is accepted and stored as "windows".
            string target = Text(o, "target", "build")?.Trim().ToLowerInvariant();
            // Null leaves the editor's active target in place.
            if (target != null && target != "windows" && target != "linux" && target != "mac") {
                throw new FormatException("build.target: \"" + target + "\" - windows, linux or mac");
            }
            build.Target = target;

            // Defines are checked one by one in the same lazy way.
            foreach (string word in Words(o, "defines", "build")) {
                string define = (word ?? "").Trim();
                // The first character must be a letter or '_', and no space, ';' or ',' may appear
                // anywhere, since those would split the define list.
                if (define.Length == 0 || (!char.IsLetter(define[0]) && define[0] != '_') || define.IndexOfAny(new[] { ' ', ';', ',' }) >= 0) {
                    throw new FormatException("build.defines: \"" + word + "\" is not a define (letters, digits and _)");
                }
                build.Defines.Add(define);
            }
            return build;
        }

        // --- reading bits down ----------------------------------------------

        /// <summary>A profile's own keys are few enough to be told whole: a misplaced one says so.</summary>
        private static void Only(JObject o, string at, params string[] keys)
        {
            // Every property is checked, including ones whose value is null.
            foreach (JProperty property in o.Properties())
            {
                // Array.IndexOf uses exact, case-sensitive string equality, so "Kind" is not
                // "kind".
                if (Array.IndexOf(keys, property.Name) < 0)
                {
                    // The message lists every key the object takes, so a misspelling shows beside
                    // the right spelling.
                    throw new FormatException($"{Where(at)}unknown key \"{property.Name}\" (it takes " + string.Join(", ", keys) + ")");
                }
            }
        }

        /// <summary>
        /// The root is read with an empty place, so its messages have no prefix.
        /// </summary>
        private static string Where(string at) => string.IsNullOrEmpty(at) ? "" : at + ": ";

        /// <summary>
        /// Returns the raw string, not trimmed; callers that need it trim it themselves.
        /// </summary>
        private static string Text(JObject o, string key, string at)
        {
            JToken token = o[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            // A number or a boolean in place of text is refused rather than turned into a string.
            if (token.Type != JTokenType.String) throw new FormatException($"{Where(at)}\"{key}\" should be text in quotes");
            return (string)token;
        }

        private static string Label(JObject o, string at)
        {
            string label = Text(o, "label", at);
            if (label == null) return null;
            label = label.Trim();
            // Trimmed first, so "  Start  " becomes "Start"; a blank label or one with a newline
            // fails.
            if (label.Length == 0 || label.Length > 40 || label.IndexOf('\n') >= 0) throw new FormatException($"{Where(at)}\"label\": 1 to 40 letters on one line");
            return label;
        }

        private static bool Bool(JObject o, string key, string at)
        {
            JToken token = o[key];
            // An absent or null flag reads as false.
            if (token == null || token.Type == JTokenType.Null) return false;
            if (token.Type != JTokenType.Boolean) throw new FormatException($"{Where(at)}\"{key}\" should be true or false");
            return (bool)token;
        }

        private static int Int(JObject o, string key, string at, int fallback, int least, int most)
        {
            JToken token = o[key];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            // Only whole-number tokens pass, so 2.0 is refused; the range check is done on long
            // before narrowing to int, e.g. players 1 or 256 fails against 2 to 255.
            if (token.Type != JTokenType.Integer || (long)token < least || (long)token > most) {
                throw new FormatException($"{Where(at)}\"{key}\" should be a whole number from {least} to {most}");
            }
            // The fallback is returned unchecked, which is how 0 can stand for "unset" beside a
            // least of 1 or 2.
            return (int)token;
        }

        private static JArray List(JObject o, string key, string at)
        {
            JToken token = o[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            // A single string where a list belongs is refused, not wrapped.
            if (!(token is JArray list)) throw new FormatException($"{Where(at)}\"{key}\" should be a list [ ... ]");
            return list;
        }

        private static IEnumerable<string> Words(JObject o, string key, string at)
        {
            // Lazy: nothing is read until the caller enumerates, and a missing list yields
            // nothing.
            JArray list = List(o, key, at);
            if (list == null) yield break;
            foreach (JToken token in list)
            {
                if (token.Type != JTokenType.String) throw new FormatException($"{Where(at)}\"{key}\" should be a list of words in quotes");
                yield return (string)token;
            }
        }

        private static string ModeId(JObject o, string at, bool required)
        {
            // Lower-cased before the checks, so "RP" is stored as "rp".
            string id = Text(o, "mode", at)?.Trim().ToLowerInvariant();
            if (id == null) {
                if (required) throw new FormatException(Where(at) + "which mode? Add \"mode\": \"<id>\" (campaign, rp, ...)");
                return null;
            }
            // Ids are 1 to 32 characters.
            if (id.Length == 0 || id.Length > 32) throw new FormatException($"{Where(at)}\"mode\": \"{id}\" is not a mode's id");
            foreach (char c in id) {
                // Only a-z and 0-9, so "role-play" or "rp_2" fail.
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9')) {
                    throw new FormatException($"{Where(at)}\"mode\": \"{id}\" - a mode's id is lower-case letters and digits");
                }
            }
            return id;
        }

        private static string SceneName(JObject o, string at)
        {
            // Trimmed, then checked for being a bare name.
            string scene = Text(o, "scene", at)?.Trim();
            if (scene == null) return null;
            // A path or a .unity file name is refused, e.g. "Scenes/MainGame" or "MainGame.unity";
            // the suffix test ignores case.
            if (scene.Length == 0 || scene.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || scene.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException($"{Where(at)}\"scene\": \"{scene}\" - the scene's name alone, e.g. \"MainGame\" (the build's \"scenes\" put it in)");
            }
            return scene;
        }

        private static Spot? SpawnSpot(JObject o, string at)
        {
            JToken token = o["spawn"];
            if (token == null || token.Type == JTokenType.Null) return null;
            // Must be exactly two numbers, whole or not, so [0, 0] and [1.5, -3] pass.
            if (!(token is JArray pair) || pair.Count != 2 || !IsNumber(pair[0]) || !IsNumber(pair[1])) {
                throw new FormatException($"{Where(at)}\"spawn\" should be [x, y] in world units");
            }
            // The cast to double works for both integer and float tokens.
            double x = (double)pair[0], y = (double)pair[1];
            // The bound is on each axis; an infinite value also fails because its absolute value
            // exceeds 100000.
            if (double.IsNaN(x) || double.IsNaN(y) || Math.Abs(x) > 100000 || Math.Abs(y) > 100000)
            {
                throw new FormatException($"{Where(at)}\"spawn\": a spot within 100000 units");
            }
            // Narrowed to float only after the range check.
            return new Spot((float)x, (float)y);
        }

        private static bool IsNumber(JToken t) => t.Type == JTokenType.Integer || t.Type == JTokenType.Float;

        /// <summary>
        /// 0 when "port" is absent; a given port must be 1 to 65535, so the ushort cast cannot
        /// wrap.
        /// </summary>
        private static ushort PortOf(JObject o, string at) => (ushort)Int(o, "port", at, 0, 1, 65535);

        /// <summary>A play line's or an autostart's server: "address", "port", "server", "mode".</summary>
        private static FixedServer Server(JObject o, string at, bool required)
        {
            // Trimmed; an absent address is an error only when required.
            string address = Text(o, "address", at)?.Trim();
            if (address == null)
            {
                if (required) throw new FormatException(Where(at) + "which server? Add \"address\": \"host\" or \"host:port\"");
                return null;
            }
            // Read before the address is checked so both can be compared below.
            ushort port = PortOf(o, at);
            // SessionSetup.TryAddress is asked to read the address with 0 as its port; its message
            // becomes the error, and carried is the port it reports.
            if (!SessionSetup.TryAddress(address, 0, out _, out ushort carried, out string trouble))
            {
                throw new FormatException($"{Where(at)}\"address\": {trouble}");
            }
            // Only a conflict fails: "host:27777" with "port": 27888 is refused, while the same
            // port given twice is allowed.
            if (port != 0 && FixedServer.NamesPort(address) && carried != port)
            {
                throw new FormatException($"{Where(at)}\"address\" names port {carried} and \"port\" says {port} - say it once");
            }
            var server = new FixedServer { Address = address, Port = port };
            // A server with no "mode" runs "rp".
            server.Mode = ModeId(o, at, required: false) ?? DefaultSharedMode;
            // The server's Where text is limited to 64 characters.
            if (server.Where.Length > 64) throw new FormatException(Where(at) + "\"address\": at most 64 letters with its port");

            // The optional display name is trimmed and must be 1 to 48 characters.
            string title = Text(o, "server", at)?.Trim();
            if (title != null && (title.Length == 0 || title.Length > 48)) {
                throw new FormatException(Where(at) + "\"server\": the server's name, 1 to 48 letters");
            }
            server.Title = title;
            return server;
        }

        /// <summary>"relay", "direct", or - for a host line but not a start kind - "both".</summary>
        private static HostWays Via(JObject o, string at, bool allowBoth)
        {
            // Lower-cased, so "Relay" and "RELAY" both match.
            string word = Text(o, "via", at)?.Trim().ToLowerInvariant();
            switch (word) {
                case null:
                    // The default depends on the caller: Both for a host line, Relay for an
                    // autostart.
                    return allowBoth ? HostWays.Both : HostWays.Relay;
                case "relay": return HostWays.Relay;
                case "direct":
                // "port" is accepted as another word for direct.
                case "port": return HostWays.Direct;
                case "both":
                    if (allowBoth) return HostWays.Both;
                    // "both" without allowBoth drops out of the switch to the error below.
                    break;
            }
            // Any unknown word ends here, and the list of choices matches what the caller allows.
            throw new FormatException($"{Where(at)}\"via\": \"{word}\" - " + (allowBoth ? "relay, direct or both" : "relay or direct"));
        }

        private static JoinWays By(JObject o, string at)
        {
            // Lower-cased like Via.
            string word = Text(o, "by", at)?.Trim().ToLowerInvariant();
            switch (word) {
                case null:
                // No "by" means both ways.
                case "both": return JoinWays.Both;
                case "address": return JoinWays.Address;
                case "code": return JoinWays.Code;
            }
            throw new FormatException($"{Where(at)}\"by\": \"{word}\" - address, code or both");
        }

        /// <summary>A line kind's word in a file; NewGame's is "new".</summary>
        public static string Word(LineKind kind) => kind == LineKind.NewGame ? "new" : kind.ToString().ToLowerInvariant();

        /// <summary>
        /// Lists every LineKind's canonical word in enum order for error messages; aliases such as
        /// "campaign" or "modbench" are not shown.
        /// </summary>
        private static IEnumerable<string> KindWords()
        {
            // NewGame shows as "new" through Word.
            foreach (LineKind kind in Enum.GetValues(typeof(LineKind))) yield return Word(kind);
        }

        /// <summary>
        /// A fixed list for messages, separate from Starts; a start kind added there has to be
        /// added here by hand to show up.
        /// </summary>
        private static IEnumerable<string> StartWords() => new[] { "none", "new", "continue", "play", "host", "dedicated", "mode" };

        // --- tables ----------------------------------------------------------

        /// <summary>The words a line's kind may be written as.</summary>
        private static readonly Dictionary<string, LineKind> Kinds = new Dictionary<string, LineKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["modes"] = LineKind.Modes,
            ["mode"] = LineKind.Mode, ["singleplayer"] = LineKind.Singleplayer, ["campaign"] = LineKind.Singleplayer,
            ["continue"] = LineKind.Continue, ["new"] = LineKind.NewGame, ["newgame"] = LineKind.NewGame, ["load"] = LineKind.Load,
            ["play"] = LineKind.Play, ["host"] = LineKind.Host, ["join"] = LineKind.Join,
            ["dev"] = LineKind.Dev, ["settings"] = LineKind.Settings, ["quit"] = LineKind.Quit, ["group"] = LineKind.Group,
            ["loadouts"] = LineKind.Loadouts, ["profile"] = LineKind.Profile, ["ranked"] = LineKind.Ranked, ["leaderboards"] = LineKind.Leaderboards, ["mods"] = LineKind.Mods, ["modbench"] = LineKind.Mods,
        };

        /// <summary>
        /// Case-insensitive like Kinds; "newgame" is an alias for NewGame.
        /// </summary>
        private static readonly Dictionary<string, StartKind> Starts = new Dictionary<string, StartKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["none"] = StartKind.None, ["new"] = StartKind.NewGame, ["newgame"] = StartKind.NewGame, ["continue"] = StartKind.Continue,
            ["play"] = StartKind.Play, ["host"] = StartKind.Host, ["dedicated"] = StartKind.Dedicated, ["mode"] = StartKind.Mode,
        };

        /// <summary>
        /// Each LineKind that Kinds can produce needs an entry here, or Line's lookup throws
        /// KeyNotFoundException instead of a FormatException.
        /// </summary>
        private static readonly Dictionary<LineKind, string[]> LineKeys = new Dictionary<LineKind, string[]>
        {
            [LineKind.Modes] = new string[0],
            [LineKind.Mode] = new[] { "mode", "entry" }, [LineKind.Singleplayer] = new[] { "scene", "spawn" },
            [LineKind.Continue] = new string[0], [LineKind.NewGame] = new[] { "scene", "spawn" }, [LineKind.Load] = new string[0],
            [LineKind.Play] = new[] { "address", "port", "server", "mode" }, [LineKind.Host] = new[] { "mode", "via", "port", "players" },
            [LineKind.Join] = new[] { "mode", "by" }, [LineKind.Dev] = new string[0], [LineKind.Settings] = new string[0], [LineKind.Quit] = new string[0], [LineKind.Group] = new[] { "menu" },
            [LineKind.Loadouts] = new string[0], [LineKind.Profile] = new string[0], [LineKind.Ranked] = new string[0], [LineKind.Leaderboards] = new string[0], [LineKind.Mods] = new string[0],
        };

        /// <summary>
        /// Likewise each StartKind in Starts needs an entry, or ReadStart's lookup throws.
        /// </summary>
        private static readonly Dictionary<StartKind, string[]> StartKeys = new Dictionary<StartKind, string[]>
        {
            [StartKind.None] = new string[0], [StartKind.NewGame] = new[] { "scene", "spawn" }, [StartKind.Continue] = new[] { "scene", "spawn" },
            [StartKind.Play] = new[] { "address", "port", "server", "mode" }, [StartKind.Host] = new[] { "mode", "via", "port", "players" },
            [StartKind.Dedicated] = new[] { "mode" }, [StartKind.Mode] = new[] { "mode" },
        };

        /// <summary>Lines a menu keeps one of - a second one is a mistake, not a stack.</summary>
        private static readonly HashSet<LineKind> Once = new HashSet<LineKind> { LineKind.Modes, LineKind.Singleplayer, LineKind.Continue, LineKind.NewGame, LineKind.Load, LineKind.Dev, LineKind.Settings, LineKind.Quit, LineKind.Loadouts, LineKind.Profile, LineKind.Ranked, LineKind.Leaderboards, LineKind.Mods };
    }
}
