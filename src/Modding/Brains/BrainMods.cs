using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Modding.Graphs;
using Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

namespace Modding.Brains
{
	/// <summary>
	/// The graphs mods list under "brains" in their manifest. Each file says
	/// whom it is for, which of the game's mind parts its functions replace
	/// (<c>use</c>), which of the game's activities it turns off (<c>off</c>)
	/// and which activities it adds (<c>add</c>). The files that fit an NPC
	/// are combined into one <see cref="NpcMindPlan"/> per combination, kept
	/// until a file is taken or all of them are forgotten.
	/// </summary>
	public static partial class BrainMods
	{
		/// <summary>The manifest key that lists a mod's brain files.</summary>
		public const string Key = "brains";

		/// <summary>The file name ending of a brain file.</summary>
		public const string Extension = ".brain.json";

		/// <summary>
		/// How many functions of the mods turned out to be the same as the
		/// game's own for their part, and were left to the game.
		/// </summary>
		public static int RunAsOurs;

		/// <summary>Every file taken, in the order the mods load.</summary>
		public static IReadOnlyList<File> Files => Loaded;

		/// <summary>How many combinations of files have a plan built.</summary>
		public static int PlanCount => Plans.Count;

		/// <summary>
		/// A file's index here is its bit in a plan key.
		/// </summary>
		private static readonly List<File> Loaded = new List<File>();

		/// <summary>
		/// The plans built so far, by combination of files (one bit each, in
		/// the order they loaded). Cleared whenever a file is taken, and by
		/// <see cref="Forget"/>.
		/// </summary>
		private static readonly Dictionary<ulong, NpcMindPlan> Plans = new Dictionary<ulong, NpcMindPlan>();

		/// <summary>
		/// Shapes for added activities: Score takes the running flag and gives a float, Running
		/// gives a bool, and Begin takes only the NPC.
		/// </summary>
		private static readonly BrainPart Score   = new BrainPart { Id = "Score",   Of = "Score",   TakesRunning = true, Gives = PinKind.Float };
		private static readonly BrainPart Running = new BrainPart { Id = "Running", Of = "Running", Gives = PinKind.Bool };
		private static readonly BrainPart Begin   = new BrainPart { Id = "Begin",   Of = "Begin" };

		/// <summary>Starts every play with no file taken.</summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Boot() => Forget();

		/// <summary>Drops every file and plan, and hands the NPCs back to the game's own minds.</summary>
		public static void Forget()
		{
			Loaded.Clear();
			Plans.Clear();
			RunAsOurs = 0;

			BrainKind.NeedNames = false;
			BrainStock.Forget();
			// With both hooks null, NPCs fall back to the game's own minds.
			NpcBrain.PlanFor  = null;
			NpcMinds.Deciding = null;
			NpcBrain.PlansMade++;
			BrainCost.Reset();
			BrainOneNodes.Refresh();
		}

		/// <summary>The files a mod names in its <c>manifest.json</c>; what is wrong with one goes to the same mod.</summary>
		public static void Load(Mods.Mod mod, JObject manifest)
		{
			var list = manifest?[Key];
			if (list is null || list.Type == JTokenType.Null) return;
			if (list is not JArray many) { mod.Problems.Add($"\"{Key}\" must be a list of files [ \"{Key}/x.brain.json\" ]"); return; }

			for (var i = 0; i < many.Count; i++)
			{
				if (many[i].Type != JTokenType.String) { mod.Problems.Add($"{Key} #{i+1}: every entry of \"{Key}\" is a file of the mod: \"{Key}/x.brain.json\""); continue; }
				// Backslashes become slashes, so paths written either way name the same file.
				var name = ((string)many[i]).Replace('\\', '/');

				string text;
				try       { text = System.IO.File.ReadAllText(mod.File(name)); }
				catch (Exception e) { mod.Problems.Add($"{name}: {(e is ModProblem ? e.Message : e.GetType().Name + " " + e.Message)}"); continue; }

				Take(mod, name, text, mod.Problems);
			}
		}

		/// <summary>
		/// Reads and compiles one file (path as it would be in a mod's
		/// manifest). Returns the file once taken; what is wrong with it goes
		/// to <paramref name="problems"/>, and a file with any problem is not taken.
		/// </summary>
		public static File Take(Mods.Mod mod, string path, string text, List<string> problems)
		{
			var found = new List<string>();
			var file  = Read(mod, path, text, found);
			if (file != null) Make(file, found);

			foreach (var problem in found) problems?.Add($"{path}: {problem}");

			// Any problem, from reading or compiling, rejects the file. found is never null even
			// when problems is.
			if (file == null || found.Count > 0) return null;

			Loaded.Add(file);
			// Names are only worked out once some taken file matches NPCs by name.
			BrainKind.NeedNames |= file.For.Names.Count > 0;
			// Same steps as Forget, in reverse: no plan built before this file is reused, and the
			// hooks point here.
			Plans.Clear();
			NpcBrain.PlanFor  = PlanFor;
			NpcMinds.Deciding = BrainCost.Begin;
			NpcBrain.PlansMade++;
			BrainOneNodes.Refresh();

			return file;
		}

		/// <summary>Reads one file's text, without compiling its functions.</summary>
		public static File Read(Mods.Mod mod, string path, string text, List<string> problems)
		{
			JObject root;
			try       { root = JObject.Parse(text); }
			catch (JsonReaderException e) { problems.Add($"a mistake on line {e.LineNumber}, near column {e.LinePosition}"); return null; }

			// Only an integer above 1 is refused. A missing or non-integer "brain" is read as this
			// version.
			if (root["brain"] is JValue version && version.Type == JTokenType.Integer && (int)version > 1)
			{ problems.Add("made with newer modding tools than this game has"); return null; }

			var file = new File { Mod = mod, Path = path, Title = ModRead.Text(root, "title") ?? "", Note = ModRead.Text(root, "note") ?? "" };

			// "given" keeps the file out of matching by facts. An absent or null "for" leaves For
			// as constructed.
			if (root["for"] is JObject who) file.For.Read(who, problems);
			else if (root["for"] is JValue one && one.Type == JTokenType.String && (string)one == "given") file.Given = true;
			else if (root["for"] is { } x and not JValue { Type: JTokenType.Null }) problems.Add("\"for\" is { \"kits\": [...], \"sides\": [...], \"roles\": [...], \"tunings\": [...], \"names\": [...] }, or \"given\" for only those a graph gives it to");

			if (root["use"] is JObject use)
				foreach (var put in use.Properties())
				{
					if (BrainParts.Find(put.Name) == null) problems.Add($"use: no part \"{put.Name}\" (Decide, Fright.Score, Care.Withdraw...)");
					else if (put.Value.Type != JTokenType.String || string.IsNullOrEmpty((string)put.Value)) problems.Add($"use: \"{put.Name}\" names a function of the mod's graphs");
					else file.Use[BrainParts.Find(put.Name).Id] = FunctionOf(mod, (string)put.Value);
				}

			if (root["off"] is JArray off)
				foreach (var turned in off)
				{
					var name = turned.Type == JTokenType.String ? (string)turned : null;
					// Only the game's activity names are accepted. Non-strings are reported with
					// their JSON text.
					if (name is null || Array.IndexOf(NpcMinds.Ours, name) < 0) problems.Add($"off: no activity of ours \"{turned}\" ({string.Join(", ", NpcMinds.Ours)})");
					else file.Off.Add(name);
				}

			if (root["add"] is JArray add)
				for (var n = 0; n < add.Count; n++)
				{
					if (add[n] is not JObject o || ModRead.Text(o, "name") is not { Length: > 0 } name) { problems.Add($"add #{n + 1}: every activity needs a \"name\""); continue; }

					// Only "score" is required. "running", "begin" and "end" may be left out.
					if (ModRead.Text(o, "score") is not { } score) { problems.Add($"add \"{name}\": needs a \"score\" function (how much it wants it, 0 to 1)"); continue; }

					file.Add.Add(new Own
					{
						Name    = (mod != null ? mod.Id + "." : "") + name,
						Title   = ModRead.Text(o, "title") ?? ModRead.Spaced(name),
						Score   = FunctionOf(mod, score),
						Running = Fn(mod, o, "running"),
						Begin   = Fn(mod, o, "begin"),
						End     = Fn(mod, o, "end"),
						Before  = ModRead.Text(o, "before") ?? "Routine"
					});
				}

			// Every must be 0.05 to 5 and Stickiness 0 to 1. A missing or rejected value stays
			// null and leaves the plan's value to other files.
			file.Every      = Num(root, "every",      0.05f, 5f, problems);
			file.Stickiness = Num(root, "stickiness", 0f,    1f, problems);
			return file;
		}

		private static string Fn(Mods.Mod mod, JObject a, string key) => ModRead.Text(a, key) is { Length: > 0 } name ? FunctionOf(mod, name) : null;

		/// <summary>
		/// A name starting "fn/" is already a full id and is used as is. Other names are looked up
		/// under this mod's id, "" when there is none.
		/// </summary>
		private static string FunctionOf(Mods.Mod mod, string name) => name.StartsWith("fn/", StringComparison.Ordinal) ? name : NodeCatalog.FunctionId(mod?.Id ?? "", name);

		private static float? Num(JObject o, string key, float least, float most, List<string> problems)
		{
			if (o[key] is not { } v || v.Type == JTokenType.Null) return null;
			if (v.Type is not JTokenType.Float and not JTokenType.Integer) { problems.Add($"\"{key}\" is a number"); return null; }
			var n = (float)v;
			if (n < least || n > most) { problems.Add($"\"{key}\" goes from {least} to {most}"); return null; }
			return n;
		}

		/// <summary>A file written back out as indented JSON, in the shape of <c>*.brain.json</c>.</summary>
		public static string Text(File f) => Write(f).ToString(Formatting.Indented);

		/// <summary>
		/// The file as JSON, the way <see cref="Read"/> takes it: functions and added activities
		/// under the names the mod gives them, what is left at its default left out.
		/// </summary>
		public static JObject Write(File f)
		{
			var mod  = f.Mod?.Id ?? "";
			var root = new JObject { ["brain"] = 1 };
			if (f.Title.Length > 0) root["title"] = f.Title;
			if (f.Note.Length > 0) root["note"] = f.Note;
			if (f.Given) root["for"] = "given";
			else if (!f.For.Everybody) root["for"] = f.For.Write();
			if (f.Use.Count > 0)
			{
				var use = new JObject();
				foreach (var put in f.Use) use[put.Key] = Short(mod, put.Value);
				root["use"] = use;
			}
			if (f.Off.Count > 0) root["off"] = new JArray(f.Off);
			if (f.Add.Count > 0)
			{
				var add = new JArray();
				foreach (var on in f.Add)
				{
					var o = new JObject
					{
						["name"] = on.Name.StartsWith(mod + ".", StringComparison.Ordinal) && f.Mod != null ? on.Name.Substring(mod.Length + 1) : on.Name,
						["title"] = on.Title,
						["score"] = Short(mod, on.Score),
					};
					if (on.Running != null) o["running"] = Short(mod, on.Running);
					if (on.Begin != null) o["begin"] = Short(mod, on.Begin);
					if (on.End != null) o["end"] = Short(mod, on.End);
					if (on.Before != "Routine") o["before"] = on.Before;
					add.Add(o);
				}
				root["add"] = add;
			}
			if (f.Every.HasValue) root["every"] = f.Every.Value;
			if (f.Stickiness.HasValue) root["stickiness"] = f.Stickiness.Value;
			return root;
		}

		/// <summary>
		/// Strips this mod's own prefix: mod "m" and "fn/m.Flee" give "Flee". Null, or another
		/// mod's id, comes back unchanged.
		/// </summary>
		private static string Short(string mod, string fn) => fn != null && fn.StartsWith("fn/" + mod + ".", StringComparison.Ordinal)
				? fn.Substring(("fn/" + mod + ".").Length) : fn;

		/// <summary>
		/// Compiles every function a file names, once each, checking it
		/// against the part it stands for; what is wrong goes to
		/// <paramref name="problems"/>.
		/// </summary>
		private static void Make(File f, List<string> problems)
		{
			foreach (var part in f.Use) Call(f, part.Value, BrainParts.Find(part.Key), problems);
			foreach (var on in f.Add)
			{
				Call(f, on.Score,   Score,   problems);
				Call(f, on.Running, Running, problems);
				Call(f, on.Begin,   Begin,   problems);
				// End is checked with the Begin shape: both take only the NPC and give nothing
				// back.
				Call(f, on.End,     Begin,   problems);
			}
		}

		/// <summary>One function of a graph compiled as the part it stands for (or, for <c>add</c>, as <see cref="Score"/>/<see cref="Running"/>/<see cref="Begin"/>).</summary>
		private static void Call(File f, string function, BrainPart shape, List<string> problems)
		{
			// Optional functions are null and skipped. A function named twice is compiled once,
			// and checked only against the first shape that met it.
			if (function is null || f.Calls.ContainsKey(function)) return;

			var takes = shape.TakesSecond ? 2 : 1;
			var call  = BrainCall.Make(f.Mod, function, takes, problems);
			if (call is null) return;

			var one = call.Program.Function;
			if (one.Inputs[0].Kind != PinKind.Object) problems.Add($"\"{function}\": its first input is who it thinks for (a thing: Player.NpcBrain)");
			if (shape.TakesSecond && one.Inputs[1].Kind != shape.SecondKind) problems.Add($"\"{function}\": its second input is the {(shape.SecondTitle?.ToLowerInvariant() ?? shape.Second)} ({GraphFile.Kind(new PinDef { Kind = shape.SecondKind })})");
			// An Int output is accepted where a Float is wanted. Parts that give nothing (default)
			// are not checked.
			if (shape.Gives != default(PinKind) && (one.Outputs.Count == 0 || (one.Outputs[0].Kind != shape.Gives && (one.Outputs[0].Kind != PinKind.Int || shape.Gives != PinKind.Float)))) problems.Add($"\"{function}\": gives back {GraphFile.Kind(new PinDef { Kind = shape.Gives })} first");

			// The call is kept even when problems were found. Take then rejects the whole file.
			f.Calls[function] = call;
		}

		/// <summary>
		/// The plan for an NPC: the file it was given by name, else the files
		/// that fit it; null when there is none, or when this side does not decide.
		/// </summary>
		public static NpcMindPlan PlanFor(NpcBrain brain)
		{
			// Null means the game's own mind runs: no brain, no files, or this side does not
			// decide.
			if (brain == null || Loaded.Count == 0 || !Authority.Decides) return null;

			// A file given by name wins over the files that fit.
			var next = brain.MindOwn?.Brain;
			// Given returns -1 when nothing matches. The plan is cached under that file's single
			// bit. Compose depends only on the mask, so this equals the plan of an NPC that fits
			// only that file.
			if (next != null && Given(next) is { } given && given >= 0)
			{
				var key = 1UL << given;
				if (!Plans.TryGetValue(key, out var plan)) Plans[key] = plan = Compose(key);
				return plan;
			}

			return PlanFor(BrainKind.Of(brain));
		}

		/// <summary>The index of the last file matching the name (by its key, its path, or "mod.name"), or -1.</summary>
		public static int Given(string name)
		{
			if (string.IsNullOrEmpty(name)) return -1;

			// Searched from the last file, so a later file with the same name wins. Only the first
			// 64 files can be given, because a plan key has one bit per file.
			for (var n = Math.Min(Loaded.Count, 64) - 1; n >= 0; n--)
			{
				var o = Loaded[n];
				if (string.Equals(o.Key, name, StringComparison.OrdinalIgnoreCase)
				    || string.Equals(o.Path, name, StringComparison.OrdinalIgnoreCase)
				    || string.Equals(NameOf(o), name, StringComparison.OrdinalIgnoreCase)) return n;
			}
			return -1;
		}

		public static string NameOf(File f)
		{
			var name = Path.GetFileName((f.Path ?? ""));
			if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - Extension.Length);
			// Mod "m" and path "brains/guard.brain.json" give "m.guard". With no mod the result
			// starts with ".".
			return f.Mod?.Id + "." + name;
		}

		/// <summary>The plan of every file that fits these facts (not those only given by name), or null if none does.</summary>
		public static NpcMindPlan PlanFor(in BrainKind.Facts facts)
		{
			var bits = 0UL;

			// Files past the 64th never get a bit, so they never reach a plan. Files marked
			// "given" are skipped here and reached only by name.
			for (var i = 0; i < Loaded.Count && i < 64; i++)
				if (!Loaded[i].Given && Loaded[i].For.Fits(facts)) bits |= 1UL << i;

			if (bits == 0) return null;

			if (!Plans.TryGetValue(bits, out var made)) Plans[bits] = made = Compose(bits);
			return made;
		}

		/// <summary>
		/// Builds the plan of one combination of files: later files win over
		/// earlier ones, and every part they replace falls back to the game's
		/// own wherever <see cref="BrainCost"/> does not allow the mod's.
		/// </summary>
		private static NpcMindPlan Compose(ulong mask)
		{
			var by  = new NpcMindPlan();
			var off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			var use = new Dictionary<string, BrainCall>(StringComparer.OrdinalIgnoreCase);
			var own = new List<(Own def, File from)>();
			var mod = new List<string>();

			// Files are applied in load order, so later ones override earlier parts, Every and
			// Stickiness.
			for (var n = 0; n < Loaded.Count && n < 64; n++)
			{
				if ((mask & (1UL << n)) == 0) continue;

				var f = Loaded[n];
				mod.Add(f.Mod?.Id + "/" + f.Path);
				// Switching off is a union. Once any file in the combination turns an activity
				// off, a later file cannot turn it back on.
				off.UnionWith(f.Off);

				foreach (var part in f.Use)
				{
					if (!f.Calls.TryGetValue(part.Value, out var call)) continue;

					// A copy of the game's own graph: the part goes back to the game.
					if (Unchanged(part.Key, call)) { use.Remove(part.Key); continue; }

					use[part.Key] = call;
				}

				foreach (var def in f.Add)
				{ own.RemoveAll(x => x.def.Name == def.Name); own.Add((def, f)); }

				by.Every      = f.Every      ?? by.Every;
				by.Stickiness = f.Stickiness ?? by.Stickiness;
			}

			by.Source = string.Join(", ", mod);

			var acts = new List<NpcMindActivity>();

			for (var n = 0; n < NpcMinds.Ours.Length; n++)
			{
				var name = NpcMinds.Ours[n];
				if (off.Contains(name)) continue;

				var title = BrainParts.Activity(name)?.Item1 ?? name;
				// Ours is the index into NpcMinds.Ours that the game's fallbacks use.
				var act   = new NpcMindActivity { Name = name, Title = title, Ours = n };

				if (use.TryGetValue(name + ".Score",   out var score))   act.Score   = Guarded(score, act);
				if (use.TryGetValue(name + ".Running", out var running)) act.Running = bill => BrainCost.Allows(bill) ? running.Yes(bill) : NpcMinds.OursRunning(bill, act.Ours);
				if (use.TryGetValue(name + ".Begin",   out var begin))   act.Begin   = bill => begin.Run(bill);
				if (use.TryGetValue(name + ".End",     out var end))     act.End     = bill => end.Run(bill);

				acts.Add(act);
			}

			foreach (var (def, from) in own)
			{
				if (!from.Calls.TryGetValue(def.Score, out var score)) continue;

				var running = def.Running != null && from.Calls.TryGetValue(def.Running, out var r) ? r : null;
				var begin   = def.Begin   != null && from.Calls.TryGetValue(def.Begin,   out var b) ? b : null;
				var end     = def.End     != null && from.Calls.TryGetValue(def.End,     out var e) ? e : null;

				var act = new NpcMindActivity
				{
					Name       = def.Name,
					Title      = def.Title,
					Ours       = -1,
					Score      = (bill, run) => BrainCost.Allows(bill) ? score.Score(bill, run) : 0,
					Running    = running != null ? (Func<INpcMind, bool>)(bill => running.Yes(bill)) : null,
					Begin      = begin   != null ? (Action<INpcMind>)(bill => begin.Run(bill)) : bill => { },
					End        = end     != null ? (Action<INpcMind>)(bill => end.Run(bill)) : bill => { }
				};

				// The search covers the game's activities and any added ones placed before this
				// one. A missing or switched-off target puts the activity last.
				var at = acts.FindIndex(x => string.Equals(x.Name, def.Before, StringComparison.OrdinalIgnoreCase));
				acts.Insert(at >= 0 ? at : acts.Count, act);

				by.HasOwn = true;
			}

			by.Activities = acts.ToArray();

			if (use.TryGetValue("Decide",       out var decide))   by.Decide    = bill => { if (BrainCost.Allows(bill)) decide.Run(bill);    else NpcMinds.OursDecide(bill); };
			if (use.TryGetValue("Care.Withdraw",out var withdraw)) by.Withdraw  = bill => BrainCost.Allows(bill) ? withdraw.Want(bill) : NpcMinds.OursWithdraw(bill);
			if (use.TryGetValue("Care.Self",    out var self))     by.Self      = bill => BrainCost.Allows(bill) ? self.Want(bill)     : NpcMinds.OursSelf(bill);
			if (use.TryGetValue("Care.Help",    out var help))     by.Help      = bill => BrainCost.Allows(bill) ? help.Want(bill)     : NpcMinds.OursHelp(bill);
			if (use.TryGetValue("Whom",         out var whom))     by.Whom      = bill => { if (BrainCost.Allows(bill)) whom.Run(bill);     else NpcMinds.OursWhom(bill); };
			if (use.TryGetValue("FallBack",     out var fell))     by.FallBack  = bill => BrainCost.Allows(bill) ? fell.Yes(bill)      : NpcMinds.OursFallBack(bill);
			if (use.TryGetValue("Blows",        out var blows))    by.Blows     = bill => BrainCost.Allows(bill) ? blows.Whole(bill)   : NpcMinds.OursBlows(bill);
			if (use.TryGetValue("AfterBlow",    out var after))    by.AfterBlow = bill => { if (BrainCost.Allows(bill)) after.Run(bill);    else NpcMinds.OursAfterBlow(bill); };
			if (use.TryGetValue("Guard",        out var guard))    by.Guard     = bill => { if (BrainCost.Allows(bill)) guard.Run(bill);    else NpcMinds.OursGuard(bill); };
			if (use.TryGetValue("Day",          out var day))      by.Day       = (bill, hour) => day.Block(bill, hour);
			if (use.TryGetValue("Bark",         out var bark))     by.Bark      = (bill, situation) => bark.Words(bill, situation);

			return by;
		}

		/// <summary>
		/// Whether the function a mod puts over one of the game's parts is the
		/// same as the game's stock graph for that part; each such one is
		/// counted in <see cref="RunAsOurs"/>.
		/// </summary>
		private static bool Unchanged(string part, BrainCall call)
		{
			// A part with no stock graph never counts as unchanged.
			var stock = BrainStock.Of(BrainParts.Find(part)).Item2;
			if (stock == null || Canon(stock) != Canon(call.Program.Function)) return false;
			// This counts every time a plan is composed, so one function can count once per
			// combination built.
			RunAsOurs++;
			return true;
		}

		/// <summary>
		/// A function as its behaviour comes out of it: its inputs and outputs,
		/// its variables, its nodes with their literals and the wires between
		/// them, each in a fixed order.
		/// </summary>
		private static string Canon(GraphFunction f)
		{
			var s = new System.Text.StringBuilder();

			s.Append(f.Pure).Append('|');
			foreach (var v in f.Inputs.Concat(f.Outputs)) s.Append(v.Name).Append(':').Append(v.Kind).Append(',');

			foreach (var v in f.Body.Vars) s.Append('$').Append(v.Name).Append(':').Append(v.Kind).Append('=').Append(v.Value?.ToString(Formatting.None));

			// Nodes, literals and wires are sorted ordinally, so their order in the file does not
			// matter. Variables and pins keep their order, and node ids are compared too.
			foreach (var node in f.Body.Nodes.OrderBy(n => n.Id, StringComparer.Ordinal))
			{
				s.Append('#').Append(node.Id).Append(' ').Append(node.Node).Append(' ').Append(node.Off).Append(' ').Append(node.Pins);
				foreach (var literal in node.Values.OrderBy(v => v.Key, StringComparer.Ordinal)) s.Append(' ').Append(literal.Key).Append('=').Append(literal.Value?.ToString(Formatting.None));
			}

			foreach (var wire in f.Body.Wires.OrderBy(w => $"{w.From}.{w.Out}>{w.To}.{w.In}", StringComparer.Ordinal))
				s.Append('~').Append(wire.From).Append('.').Append(wire.Out).Append('>').Append(wire.To).Append('.').Append(wire.In);

			return s.ToString();
		}

		/// <summary>A mod's score for one of the game's activities, falling back to the game's own where <see cref="BrainCost"/> does not allow the mod's.</summary>
		private static Func<INpcMind, bool, float> Guarded(BrainCall call, NpcMindActivity activity)
			=> (bill, running) => BrainCost.Allows(bill) ? call.Score(bill, running) : NpcMinds.OursScore(bill, activity.Ours, running);

		/// <summary>Every compiled function of every file taken.</summary>
		public static IEnumerable<BrainCall> Calls()
		{
			foreach (var f in Loaded) foreach (var c in f.Calls.Values) yield return c;
		}

		/// <summary>One brain file, as read.</summary>
		public sealed class File
		{
			public Mods.Mod Mod;
			public string Path;

			/// <summary>
			/// Mod "m" and path "brains/a.brain.json" give "m/brains/a.brain.json".
			/// </summary>
			public string Key => Mod?.Id + "/" + Path;
			public string Title = "";
			public string Note  = "";

			/// <summary>Whom the file is for.</summary>
			public readonly BrainKind For = new BrainKind();

			/// <summary><c>Given</c>: only for NPCs given this file by name. <c>Every</c> and <c>Stickiness</c>: the plan's, where the file sets them.</summary>
			public bool   Given;
			public float? Every, Stickiness;

			/// <summary>The functions that replace the game's parts, by the id of the part in <see cref="BrainParts"/>.</summary>
			public readonly Dictionary<string, string> Use = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			/// <summary>The game's own activities turned off (<c>off</c>), out of <see cref="NpcMinds.Ours"/>.</summary>
			public readonly HashSet<string> Off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			/// <summary>Activities the file adds (<c>add</c>).</summary>
			public readonly List<Own> Add = new List<Own>();

			/// <summary>The functions <see cref="Make"/> compiled, by function id.</summary>
			internal readonly Dictionary<string, BrainCall> Calls = new Dictionary<string, BrainCall>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>One activity a mod adds, placed before the activity named <see cref="Before"/> (<c>"Routine"</c> by default), or last.</summary>
		public sealed class Own
		{
			public string Name, Title, Score, Running, Begin, End;
			public string Before = "Routine";
		}
	}
}
