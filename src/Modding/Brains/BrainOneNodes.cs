/*
 * Builds the graph nodes that act on a single NPC's brain and registers them with a node kit.
 * Every node runs on the authority side. Each node reads its brain from input 0. A missing brain
 * makes reads give 0, empty text or an empty map, and makes actions do nothing. The activity and
 * file choice pins are kept when Hand creates them, so Refresh can later give them the current
 * list of activity and file names.
 */
using Player;
using System.Collections.Generic;
using UnityEngine;
using Modding.Graphs;

namespace Modding.Brains
{
    // Graph nodes for one NPC on its own. "Of" takes the brain of an
    // object - nothing when it is nobody's - and the rest work on that
    // brain: what it is for its kind, what it wants to do now and what
    // it thought of what, changed for this one alone, put back to its
    // kind's when not, switched off an activity for it alone, weighed
    // to want one, set off to think again, and started thinking with a
    // file of its own if it can be.
    public static class BrainOneNodes
    {
        public const string Category = "Brain/This one";
        public const string Prefix = "brain/one/";
        public const string SettingType = "Brain.Setting";
        public const string ActivityType = "Brain.Activity";
        public const string FileType = "Brain.File";
        /// <summary>
        /// Appears twice: as the first choice on the file pin, and as the value that Use treats as
        /// a return to the kind's own brain.
        /// </summary>
        public const string KindsOwn = "its kind's";

        /// <summary>
        /// The ways Set brain setting can apply its value. "=", and any text not matched in its
        /// switch, uses the given value as it is.
        /// </summary>
        static readonly string[] Hows = { "=", "+=", "-=", "*=" };
        // The mod files' activities, and NPC brains' own files: choices
        // loaded afterwards have to reach them, so the pins are kept.
        static readonly List<PinDef> ActivityPins = new List<PinDef>();
        static readonly List<PinDef> FilePins = new List<PinDef>();

        /// <summary>
        /// Every brain node puts this pin first, so B can always read the brain from slot 0.
        /// </summary>
        static PinDef BrainIn() => GraphNodes.In("brain", PinKind.Object,
            null, "Player.NpcBrain", "The NPC's brain (Brain of somebody)", "Brain");

        /// <summary>
        /// Callers use ?. or an explicit null check on this, so a missing brain skips the node's
        /// work.
        /// </summary>
        static NpcBrain B(Step s) => s.Obj<NpcBrain>(0);

        /// <summary>
        /// With everything set, "everything" is put at index 0 ahead of the setting names, so it
        /// also becomes the default. For example, six names become seven choices, and Reset
        /// defaults to resetting all of them.
        /// </summary>
        static PinDef SettingIn(bool everything)
        {
            var all = NpcBrain.SettingNames;
            if (everything) {
                var all2 = new string[all.Length + 1];
                all2[0] = "everything";
                System.Array.Copy(all, 0, all2, 1, all.Length);
                all = all2;
            }
            return GraphNodes.Choice("setting", all, all[0], SettingType,
                "Who it is (nerve, aggression, discipline, awareness, loyalty, skill) or a number of its kind's tuning");
        }

        /// <summary>
        /// Each call makes a fresh pin and records it, so every node using it follows later Refresh
        /// calls. It defaults to "Fright".
        /// </summary>
        static PinDef ActivityIn()
        {
            var p = GraphNodes.Choice("activity", Activities(), "Fright", ActivityType,
                "One of ours, or an activity of a mod's own");
            ActivityPins.Add(p);
            return p;
        }

        /// <summary>
        /// Sets the side in place and returns the same definition, so it can wrap a def inside
        /// kit.Add.
        /// </summary>
        static NodeDef Auth(NodeDef d)
        {
            d.Side = NodeSide.Authority;
            return d;
        }

        /// <summary>
        /// The kept pin lists are cleared first, so a repeated Hand does not leave Refresh updating
        /// pins from an earlier registration.
        /// </summary>
        public static void Hand(NodeKit kit)
        {
            ActivityPins.Clear();
            FilePins.Clear();

            // ==== Out of the brain ====

            kit.Add(Auth(GraphNodes.Pure("brain/one/Of", "Brain of", Category, true,
                "The brain of somebody of the world; nothing for a player, an animal or a thing.",
                new PinDef[] {
                    GraphNodes.In("who", PinKind.Object, null, null, "Anybody or anything", "Who"),
                    GraphNodes.Out("brain", PinKind.Object, "Player.NpcBrain", null, "Brain") })),
                s => { var b = s.Obj<NpcBrain>(0); s.Out(0, b != null ? Value.Obj(b) : Value.Nothing); return -1; });

            // An unknown setting comes back as NaN (SetSetting treats it the same way). NaN and a
            // missing brain are both output as 0.
            kit.Add(Auth(GraphNodes.Pure("brain/one/Setting", "Brain setting", Category, true,
                "One of its settings as it has it now: who it is, or a number of its kind's tuning.",
                new PinDef[] {
                    BrainIn(), SettingIn(false),
                    GraphNodes.Out("value", PinKind.Float) })),
                s => { var v = B(s)?.Setting(s.Text(1)) ?? 0f; s.Out(0, Value.Of(float.IsNaN(v) ? 0f : v)); return -1; });

            kit.Add(Auth(GraphNodes.Act("brain/one/SetSetting", "Set brain setting", Category, NodeSide.Authority, true,
                "Changes one of its settings for this NPC alone (who it is stays between 0 and 1). Its kind's tuning is not touched; Reset to its kind puts it back.",
                new PinDef[] {
                    BrainIn(), SettingIn(false), GraphNodes.Choice("how", Hows, "=", "Brain.How", "= sets it; += -= *= change it by the value"),
                    GraphNodes.In("value", PinKind.Float, given: 0f),
                    GraphNodes.Out("now", PinKind.Float, null, "The setting after the change", null) })),
                s => {
                    // A missing brain leaves the "now" output unwritten.
                    var b = B(s); if (b == null) return 0;
                    var setting = s.Text(1);
                    var cur = b.Setting(setting);
                    // The current value is read before any change, both to detect an unknown name
                    // and to act as the base for +=, -= and *=.
                    if (float.IsNaN(cur)) { s.Problem("no brain setting \"" + setting + "\""); return 0; }
                    var v = s.Float(3);
                    // For example, a current value of 0.4 with "-=" and 0.1 asks for 0.3, while
                    // "*=" with 2 asks for 0.8.
                    switch (s.Text(2)) { case "+=": v = cur + v; break; case "-=": v = cur - v; break; case "*=": v = cur * v; break; }
                    b.SetSetting(setting, v);
                    // The output is read back from the brain instead of using v, so it shows
                    // whatever SetSetting actually stored. Asking for 1.3 on a value held between
                    // 0 and 1 reports the stored value, not 1.3.
                    s.Out(0, Value.Of(b.Setting(setting)));
                    return 0;
                });

            // Its setting pin carries the extra "everything" choice, which is passed to
            // ResetSetting as plain text.
            kit.Add(Auth(GraphNodes.Act("brain/one/Reset", "Reset to its kind", Category, NodeSide.Authority, false,
                "A setting changed for this NPC back to its kind's - or everything changed of it.",
                new PinDef[] { BrainIn(), SettingIn(true) })),
                s => { B(s)?.ResetSetting(s.Text(1)); return 0; });

            // ==== Its activities ====

            kit.Add(Auth(GraphNodes.Act("brain/one/Weight", "Activity weight", Category, NodeSide.Authority, true,
                "How much this NPC wants an activity: its want times this, plus that - only where it wants it at all (0 to 1 after). Times 1 plus 0 is as its kind.",
                new PinDef[] {
                    BrainIn(), ActivityIn(),
                    GraphNodes.In("times", PinKind.Float, 1f, null, "Its want times this", "Times"),
                    GraphNodes.In("plus", PinKind.Float, 0f, null, "Then plus this", "Plus") })),
                s => { B(s)?.WeighActivity(s.Text(1), s.Float(2), s.Float(3)); return 0; });

            // On defaults to false, so an unticked node switches the activity off.
            kit.Add(Auth(GraphNodes.Act("brain/one/Switch", "Switch an activity", Category, NodeSide.Authority, true,
                "An activity off for this NPC (it wants it not at all), or on again.",
                new PinDef[] {
                    BrainIn(), ActivityIn(), GraphNodes.In("on", PinKind.Bool, false, null, "On again; off when not ticked", "On") })),
                s => { B(s)?.SwitchActivity(s.Text(1), s.Bool(2)); return 0; });

            // ==== Which brain it thinks with ====

            var useIn = GraphNodes.Choice("file", Files(), KindsOwn, FileType, "A brain file of a mod, thought with instead of its kind's; its kind's again");
            // Only this one file pin exists, and it is registered so Refresh can swap in newly
            // loaded file names.
            FilePins.Add(useIn);
            kit.Add(Auth(GraphNodes.Act("brain/one/Use", "Use brain", Category, NodeSide.Authority, false,
                "This NPC thinks with a mod's brain file instead of its kind's (a file \"for\": \"given\" is for exactly this), or its kind's again.",
                new PinDef[] { BrainIn(), useIn })),
                s => {
                    var b = B(s); if (b == null) return 0;
                    var file = s.Text(1);
                    // An empty choice or the kind's own entry passes null, putting the brain back
                    // on its kind's file.
                    if (string.IsNullOrEmpty(file) || file == KindsOwn) { b.UseBrain(null); return 0; }
                    // The shown name is looked up to an index, and a negative index means not
                    // loaded. The brain receives that file's Key, not the name.
                    var i = BrainMods.Given(file);
                    if (i < 0) { s.Problem("no brain file \"" + file + "\" loaded"); return 0; }
                    b.UseBrain(BrainMods.Files[i].Key);
                    return 0;
                });

            // ==== Out of it ====

            kit.Add(Auth(GraphNodes.Pure("brain/one/Doing", "Current activity", Category, true,
                "The activity it is doing now, by name (Fright, Routine, mod.Name); empty for none.",
                new PinDef[] {
                    BrainIn(),
                    GraphNodes.Out("activity", PinKind.Text, null, null, "Activity") })),
                s => { s.Out(0, Value.Of(B(s)?.DoingName ?? "")); return -1; });

            // Scores are listed by index from 0 to NpcMinds.Count(b) - 1, keyed by each activity's
            // name. A missing brain gives an empty map.
            kit.Add(Auth(GraphNodes.Pure("brain/one/Scores", "Scores", Category, false,
                "What each of its activities was last weighed at, by name, 0 to 1.",
                new PinDef[] {
                    BrainIn(),
                    GraphNodes.Out("scores", PinKind.Map, "Text|Float", null, "Scores") })),
                s => {
                    var b = B(s); var map = new GraphMap();
                    if (b != null)
                        for (int i = 0, n = NpcMinds.Count(b); i < n; i++)
                            map.Set(Value.Of(NpcMinds.Name(b, i)), Value.Of(b.ScoreOf(i)));
                    s.Out(0, Value.Of(map)); return -1;
                });

            kit.Add(Auth(GraphNodes.Act("brain/one/Think", "Think now", Category, NodeSide.Authority, true,
                "Weighs up what to do at once, not at its next turn.",
                new PinDef[] { BrainIn() })),
                s => { B(s)?.ThinkNow(); return 0; });
        }

        /// <summary>
        /// The built-in activities come first, then each mod file's added activities in file order.
        /// A name already present is skipped, so two mods adding the same name give one choice.
        /// </summary>
        static string[] Activities()
        {
            var names = new List<string>(NpcMinds.Ours);
            foreach (var f in BrainMods.Files)
                foreach (var a in f.Add)
                    if (!names.Contains(a.Name)) names.Add(a.Name);
            return names.ToArray();
        }

        static string[] Files()
        {
            // The kind's own entry is always first, followed by each loaded file's name, with
            // duplicates kept once.
            var names = new List<string> { KindsOwn };
            foreach (var f in BrainMods.Files) {
                var n = BrainMods.NameOf(f);
                if (!names.Contains(n)) names.Add(n);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Call after brain files load or change. Both lists are built once and the same arrays are
        /// assigned to every kept pin, so this only reaches pins created by the latest Hand.
        /// </summary>
        public static void Refresh()
        {
            var activities = Activities(); var files = Files();
            foreach (var p in ActivityPins) p.Choices = activities;
            foreach (var p in FilePins) p.Choices = files;
        }
    }
}
