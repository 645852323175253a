/*
 * Lets the bench list, open, edit and save the mod's NPC brain files named in the manifest's
 * brains list. ReadBrains loads each listed file once into _brainFiles, until ForgetBrains resets
 * it. Edits go through PickKind and BrainChanged, which mark the path in _brainUnsaved, and
 * SaveBrains writes only those files and adds their names to the manifest. OpenBrains builds the
 * brain page once and opens either one file or all of them. ShowBrain then turns those files and
 * the current kind facts in _brainFacts into an overview drawn on the map, the bar and the side
 * panel. PartAt, Using and OpenBrainFunction lead a picked node back to the function behind it, in
 * the game's stock brain or in the mod's own graph files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Modding.Brains;
using Modding.Graphs;
using Modding.Bench.Changes;
using Modding.Bench.Flow;
using Modding.Bench.Overlay;
using static Modding.Mods;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.UIElements;
using Action = System.Action;
using File = Modding.Brains.BrainMods.File;
using Facts = Modding.Brains.BrainKind.Facts;

namespace Modding.Bench {
	public sealed partial class ModBench : MonoBehaviour {
		/// <summary>The manifest's list of the mod's files that are NPC brains, that the game reads instead of its own.</summary>
		const string BrainsKey = "brains";
		const string BrainGraph = "graphs/brains.graph.json";

		const string BrainKeysText =
			"Double-click an activity or a choice to open it as the graph it is · pick a kind above · middle or right drags the view · wheel zooms · F fit";
		/// <summary>
		/// Set by ReadBrains so the files are read from disk only once; ForgetBrains clears it so
		/// the next read starts fresh.
		/// </summary>
		bool _brainsRead;
		VisualElement _brainPage;
		VisualElement _brainBar;
		VisualElement _brainSide;
		BrainMapView _brainMap;
		/// <summary>
		/// The overview ShowBrain last built: PartAt resolves map nodes against it, and the bar
		/// shows its Source when no single file is open.
		/// </summary>
		BrainOverview.Brain _brainShown;
		/// <summary>Which of the brains is worked on at a time, by name; null: all of them, on a picture in one piece.</summary>
		string _brainFile;
		public const string KeyDocs = "docs.open";
		BenchModal _docsSheet;
		DocsView _docs;
		/// <summary>The page last opened: the docs open on it.</summary>
		static string _docsPage;
		static bool _docsKeyMade;
		/// <summary>How many names a list (or a swatch strip) shows before it cuts off with "+ n more".</summary>
		const int ListPage = 100;
		/// <summary>The object a list was last built for.</summary>
		JObject _pagedWith;
		const string ChangesKeysText =
			"Ctrl+F search · drag a number's name to change it (Shift finer, Ctrl coarser) · × puts ours back · Ctrl+Z Y · Ctrl+S saves · Esc back";
		PatchBook _book;
		PatchEntry _change;
		bool _changesOn;
		bool _changedOnly;
		VisualElement _changesPage;
		VisualElement _changesBar;
		VisualElement _changesFields;
		VisualElement _changesSide;
		TextField _changesSearch;
		string _partsOf;
		string _partsWhy;
		AudioSource _ears;
		Dictionary<string, HashSet<string>> _rpIds;
		const string FilesKeysText =
			"B pencil · E eraser · G fill · I pick · L line · R box · S select · F fit · Ctrl+Z Y · Ctrl+S saves · Esc back";
		const string WordsKeysText =
			"Tab next box · Ctrl+S saves · Esc back";
		const string SoundKeysText =
			"Ctrl+S saves · Esc back";
		bool _filesOn;
		VisualElement _filesPage;
		VisualElement _filesBar;
		VisualElement _filesMiddle;
		VisualElement _filesSide;
		string _overOpen;
		string _wordsOpen;
		OursIndex _ours;
		PixelCanvas _filesCanvas;
		VisualElement _filesColours;
		const string GraphsKey = "graphs";
		const string GraphKeysText =
			"Right-click or Space: nodes · drag from a pin to wire it, onto the ground for a node · Alt-click a pin: off · drag on the ground: pick · middle, right or Space drags the view · wheel zooms · F fit · C comment · Ctrl+C X V D · Delete · Ctrl+Z Y";
		GraphDoc _graph;
		bool _graphOn;
		bool _graphSideStale;
		bool _spaceDown;
		VisualElement _graphPage;
		VisualElement _graphBar;
		VisualElement _graphSide;
		GraphCanvas _graphCanvas;
		Label _graphTitle;
		Label _graphFile;
		Label _graphProblems;
		Label _graphCrumb;
		VisualElement _graphLock;
		string _keysWas;
		/// <summary>What's been <![CDATA[Ctrl+X]]>'d or <![CDATA[Ctrl+C]]>'d — shared between graphs.</summary>
		static string _graphClip;
		/// <summary>The page in the middle right now.</summary>
		VisualElement _pageShown;
		static HashSet<string> _assetTypes;

		VisualElement _findBar;
		TextField _findField;
		Label _findCount;
		List<NodeDef> _libraryDefs;
		GraphDoc _lastOwn;
		/// <summary>The tabs along the top.</summary>
		VisualElement _tabBar;
		Texture2D _guide;

		HeatGraph _heatGraph;
		Label _heatSum;
		string _heatMoving;
		float _heatMovingTo;

		VisualElement _problemBox;
		TextField _pointsField;
		static List<ModBench.Base> _weapons;
		static List<ModBench.Base> _pieces;
		ScrollView _layers;
		VisualElement _rowBadge;
		Texture2D _shownFigure;
		private static bool _settingsHooked;
		bool _deleteAsked;
		BenchModal _settingsSheet;
		VisualElement _settingsList;
		VisualElement _settingsPane;
		GraphCanvas _samplePreview;
		const string ShotSlot = "shot";
		ShotStrip _strip;
		AudioSource _ear;
		VisualElement _statsBox;
		const int ThumbSide = 128;
		const int ThumbScale = 4;
		const long ThumbMost = 1048576;
		VisualElement _modThumb;
		Texture2D _modThumbPic;
		Action _thumbChanged;
		const string LastMod = "bench.mod";
		const string LastEntry = "bench.entry";
		static ModBench _open;
		UIDocument _doc;
		VisualElement _root;
		VisualElement _main;
		VisualElement _start;
		VisualElement _list;
		VisualElement _center;
		VisualElement _side;
		VisualElement _rail;
		VisualElement _canvasBar;
		VisualElement _colours;
		VisualElement _inspector;
		VisualElement _switch;
		Label _modTitle;
		Label _state;
		Label _footPixel;
		Label _footSize;
		Label _footZoom;
		Label _footProblems;
		Label _switchText;
		bool _gameStale;
		PixelCanvas _canvas;
		BenchPreview _preview;
		VisualElement _mirrorTool;
		VisualElement _gridTool;
		VisualElement _guideTool;
		VisualElement _onionTool;
		BenchProject _project;
		JObject _entry;
		bool _weapon;
		GameObject _built;
		Transform _holder;
		float _turnAt;
		Texture2D _bodyGuide;

		/// <summary>
		/// Brain files read or made here are tied to this; it is null while no project is open.
		/// </summary>
		Mod BrainMod() => _project?.Shell();

		/// <summary>
		/// Skips entries that aren't strings or are blank, and turns backslashes into forward
		/// slashes, so "a\b.json" and "a/b.json" give the same name. Duplicates are kept as
		/// written.
		/// </summary>
		List<string> BrainFileNames() {
			var names = new List<string>();
			if (_project?.Manifest[BrainsKey] is JArray list)
				foreach (var t in list)
					if (t.Type == JTokenType.String && ((string)t).Trim().Length > 0)
						names.Add(((string)t).Replace('\\', '/'));
			return names;
		}

		void ReadBrains() {
			// The guard keeps repeated calls from BrainsGroup, OpenBrains and BrainPartOpened from
			// rereading the files and dropping unsaved edits. A real read clears any earlier
			// state, including names still marked unsaved.
			if (_brainsRead || _project == null) return;
			_brainsRead = true;
			_brainFiles.Clear();
			_brainUnsaved.Clear();
			foreach (var name in BrainFileNames()) {
				var path = Path.Combine(_project.Folder, name);
				var problems = new List<string>();
				// A listed file not yet on disk becomes an empty File with only Mod and Path set,
				// so it can still be shown and later saved. Problems found while reading are
				// toasted one by one, each prefixed with the name.
				var file = System.IO.File.Exists(path)
					? BrainMods.Read(BrainMod(), name, System.IO.File.ReadAllText(path), problems)
					: new File { Mod = BrainMod(), Path = name };
				foreach (var p in problems) Toast(name + ": " + p);
				// A null result is left out of _brainFiles, so BrainsGroup shows no row for it. A
				// name listed twice ends up as one entry.
				if (file != null) _brainFiles[name] = file;
			}
		}

		void ForgetBrains() {
			_brainsRead = false;
			_brainFiles.Clear();
			_brainUnsaved.Clear();
			_brainFile = null;
		}

		void SaveBrains() {
			// Only files marked by BrainChanged are written; with none marked, neither the
			// manifest nor the project is touched.
			if (_project == null || _brainUnsaved.Count == 0) return;
			var list = _project.Manifest[BrainsKey] as JArray;
			if (list == null) _project.Manifest[BrainsKey] = list = new JArray();
			foreach (var name in _brainUnsaved.ToList()) {
				// A name taken out of _brainFiles after it was marked is skipped.
				if (!_brainFiles.TryGetValue(name, out var file)) continue;
				var path = Path.Combine(_project.Folder, name);
				Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _project.Folder);
				// Line endings are first folded to \n and then all widened to \r\n, so text that
				// already had \r\n doesn't end up with \r\r\n.
				System.IO.File.WriteAllText(path, BrainMods.Text(file).Replace("\r\n", "\n").Replace("\n", "\r\n"));
				// The name goes into the manifest only if no entry matches it case-insensitively
				// after slash normalising, so saving twice, or saving an already listed file,
				// never duplicates it.
				if (!list.Any(t => t.Type == JTokenType.String
						&& string.Equals(((string)t).Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase)))
					list.Add(name);
			}
			_brainUnsaved.Clear();
			_project.Changed();
		}

		/// <summary>
		/// Every edit to a brain file passes through here: it marks the file for SaveBrains, flags
		/// the project and redraws. ShowBrain does nothing unless the brain page is the one shown.
		/// </summary>
		void BrainChanged(File f) {
			_brainUnsaved.Add(f.Path);
			_project?.Changed();
			State();
			ShowBrain();
		}

		/// <summary>
		/// Reads the brains if needed, then adds the header, the any-kind row and one row per
		/// manifest name that was read. A file without a title is listed by its file name.
		/// </summary>
		void BrainsGroup(VisualElement scroll) {
			if (_project == null) return;
			ReadBrains();
			var head = BenchLook.Box("b-group");
			head.Add(BenchLook.Text("Brains"));
			head.Add(BenchLook.Box("sp"));
			var add = BenchLook.Btn(null, NewBrain, "plus", "sm ghost");
			add.tooltip = "Look at a kind of NPC's brain, and change it for that kind";
			head.Add(add);
			scroll.Add(head);
			BrainRow(scroll, "Look at a kind", "anybody's brain, as it is", null);
			foreach (var name in BrainFileNames())
				if (_brainFiles.TryGetValue(name, out var f))
					BrainRow(scroll, f.Title.Length > 0 ? f.Title : Path.GetFileName(name), f.For.Describe() + " · " + name, name);
		}

		/// <summary>The brains group's plus: any kind's brain to look at, and to change for that kind from there.</summary>
		void NewBrain() => OpenBrains(null);

		/// <summary>
		/// One row of the brains group: a click opens it, a right click offers to take a file out
		/// of the mod. A null file is the row for looking at any kind's brain.
		/// </summary>
		void BrainRow(VisualElement scroll, string title, string sub, string file) {
			var item = BenchLook.Box("b-item");
			// Highlighted only while the brain page is shown and this row's file is the open one.
			// string.Equals counts two nulls as equal, so the any-kind row lights up when no
			// single file is open.
			item.EnableInClassList("on", _brainPage != null && _pageShown == _brainPage && string.Equals(_brainFile, file, StringComparison.OrdinalIgnoreCase));
			var rows = BenchLook.Box("grow");
			rows.Add(BenchLook.Text(title, "b-item-name"));
			rows.Add(BenchLook.Text(sub, "b-item-sub"));
			item.Add(rows);
			item.RegisterCallback<ClickEvent>(_ => OpenBrains(file));
			if (file != null)
				item.RegisterCallback<PointerUpEvent>(e => {
					// Button 1 is the right button. Only file rows get this menu, since the
					// any-kind row has nothing to take out.
					if (e.button != 1) return;
					FlowMenu.Show(_root, e.position, new[] {
						new FlowMenu.Item { Label = "Open", Run = () => OpenBrains(file) },
						FlowMenu.Item.Gap,
						new FlowMenu.Item { Label = "Take out of the mod", Danger = true, Run = () => RemoveBrain(file) },
					});
				});
			scroll.Add(item);
		}

		void RemoveBrain(string file) {
			Ask("Take " + file + " out of the mod?",
				"The game won't load it, and those NPCs think as the game's own again. Its file stays in the mod's folder.",
				"Take it out", () => {
					// Walks backwards so RemoveAt doesn't shift the next entry past the loop.
					// Every matching entry is removed, not only the first, and the file on disk is
					// left alone.
					if (_project.Manifest[BrainsKey] is JArray list)
						for (int i = list.Count - 1; i >= 0; i--)
							if (list[i].Type == JTokenType.String
								&& string.Equals(((string)list[i]).Replace('\\', '/'), file, StringComparison.OrdinalIgnoreCase))
								list.RemoveAt(i);
					_brainFiles.Remove(file);
					_brainUnsaved.Remove(file);
					// If the removed file was the open one, the page falls back to all files
					// instead of pointing at an entry that is gone.
					if (string.Equals(_brainFile, file, StringComparison.OrdinalIgnoreCase)) _brainFile = null;
					_project.Changed();
					State();
					List();
					ShowBrain();
				});
		}

		void OpenBrains(string file) {
			if (_project == null) return;
			GraphsReady();
			BrainStock.Ensure();
			// The brains are read before _brainFile is set, so the lookup just below can find the
			// file.
			ReadBrains();
			BrainPage();
			_brainFile = file;
			// Opening one file takes the first kit, side and tuning from its For. Opening with
			// null, or with a name that wasn't read, keeps whatever kind was picked before.
			if (file != null && _brainFiles.TryGetValue(file, out var f)) _brainFacts = FactsOf(f.For);
			ShowPage(_brainPage, BrainKeysText);
			ShowBrain();
			List();
			// Fit is deferred 40 ms through the map's scheduler, because the page has only just
			// been shown and its size may not be laid out yet.
			_brainMap.schedule.Execute(() => _brainMap.Fit()).StartingIn(40);
		}

		/// <summary>The brain's own page: the map, the bar above it, and the panel for what's picked.</summary>
		void BrainPage() {
			// Built once and kept. It starts hidden and becomes visible only through ShowPage.
			if (_brainPage != null) return;
			_brainPage = BenchLook.Box("f-page");
			_brainPage.style.display = DisplayStyle.None;
			var center = BenchLook.Box("b-center");
			_brainBar = BenchLook.Box("b-canvasbar");
			center.Add(_brainBar);
			_brainMap = new BrainMapView();
			// Picking a node refreshes the side panel; double-clicking one hands its function id
			// to OpenBrainFunction.
			_brainMap.Picked += _ => BrainSide();
			_brainMap.Opened += fn => OpenBrainFunction(fn);
			center.Add(_brainMap);
			_brainPage.Add(center);
			var side = BenchLook.Box("b-side");
			_brainSide = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
			_brainSide.AddToClassList("b-scroll");
			side.Add(_brainSide);
			_brainPage.Add(side);
			_main.Add(_brainPage);
		}

		void ShowBrain() {
			// Does nothing while another page is in the middle, so edits made elsewhere don't
			// rebuild a hidden map.
			if ((_brainPage == null || _pageShown != _brainPage)) return;
			// Set on every draw, so the static overview can look up the current mod's own
			// functions through MyFunction.
			BrainOverview.Resolve = MyFunction;
			var facts = _brainFacts;
			IEnumerable<File> files;
			// With one file open, that file is handed over alone; otherwise every read file goes
			// in, together with the current facts.
			if (_brainFile != null && _brainFiles.TryGetValue(_brainFile, out var file)) files = new[] { file };
			else files = _brainFiles.Values;
			_brainShown = BrainOverview.Of(files, in facts, KindLabel(facts));
			BrainSettings(_brainShown, facts.Tuning ?? "Default");
			_brainMap.Show(BrainMap.Of(_brainShown), true);
			BrainBar();
			BrainSide();
		}

		static string KindLabel(Facts f) {
			var what = new List<string>();
			if (f.Kit != null) what.Add(f.Kit);
			if (f.Side != null) what.Add(f.Side.ToLowerInvariant());
			for (int i = 0; i < BrainKind.RoleNames.Length; i++)
				if ((f.Roles & (BrainKind.Role)(1 << i)) != 0) what.Add(BrainKind.RoleNames[i]);
			// Example: Kit "K", Side "North" and role bits 0 and 2 give "a K north", then
			// RoleNames[0], then RoleNames[2]. With nothing set it gives "anybody".
			return what.Count > 0 ? "a " + string.Join(" ", what) : "anybody";
		}

		/// <summary>
		/// A kind with several kits, sides, tunings or names is cut down to the first of each; no
		/// tuning becomes "Default".
		/// </summary>
		static Facts FactsOf(BrainKind k) => new Facts {
			Kit = k.Kits.FirstOrDefault(),
			Side = k.Sides.FirstOrDefault(),
			Tuning = k.Tunings.FirstOrDefault() ?? "Default",
			Roles = k.Roles,
			Name = k.Names.FirstOrDefault(),
		};

		/// <summary>The how-this-kind-acts numbers drawn as settings: its own tuning's, the game's where it gives none, with
		/// the mod's own changed number shown where it has one.</summary>
		void BrainSettings(BrainOverview.Brain b, string tuning) {
			// Uses the game's asset for this tuning, or the Default asset if that one doesn't
			// exist. If neither exists, or NpcTuning has no public field by that name, the number
			// shown is 0.
			var asset = ModResources.Ours<NpcTuning>($"NpcTuning/{tuning}")
				?? ModResources.Ours<NpcTuning>("NpcTuning/Default");
			// Looked up without creating, so just drawing the settings never adds an empty patch
			// to the mod.
			var book = TuningPatch(tuning, false);
			foreach (var (_, name) in BrainOverview.Tuned) {
				var field = typeof(NpcTuning).GetField(name);
				var value = asset != null && field != null
					? Convert.ToSingle(field.GetValue(asset), CultureInfo.InvariantCulture) : 0f;
				// A number set by the mod's patch, integer or float, replaces the game's value;
				// any other token type is ignored.
				if (!book.IsNull) {
					var set = PatchBook.Get(book, name);
					if (set != null && (set.Type == JTokenType.Float || set.Type == JTokenType.Integer))
						value = (float)set;
				}
				b.Settings[name] = value;
			}
		}

		/// <summary>
		/// Returns the first patch entry addressed "asset/NpcTuning/{tuning}", for example
		/// "asset/NpcTuning/Default". With make false, a missing entry or a missing book gives
		/// default, which callers check with IsNull.
		/// </summary>
		PatchEntry TuningPatch(string tuning, bool make) {
			var b = Book();
			if (b == null) return default;
			var addr = $"asset/NpcTuning/{tuning}";
			foreach (var e in b.Entries())
				if (PatchBook.KindOf(e.Body) == PatchBook.Kinds.Patch && PatchBook.AddressOf(e.Body) == addr)
					return e;
			return make ? b.Make(PatchBook.Kinds.Patch, addr) : default;
		}

		/// <summary>The bar above the working canvas: which brain's worked on (if one file) and the four things: side, kit,
		/// role, tuning.</summary>
		void BrainBar() {
			_brainBar.Clear();
			var file = _brainFile != null && _brainFiles.TryGetValue(_brainFile, out var f) ? f : null;
			_brainBar.Add(BenchLook.Strong(file != null
				? (file.Title.Length > 0 ? file.Title : file.Path) + ":" : "The brain of", "f-bar-title"));
			// Each drop-down applies its pick through PickKind. That writes the pick into the open
			// file, or with no file open only changes the kind being looked at.
			Fact("Side", _brainFacts.Side, () => BrainKind.SideNames,
				v => PickKind(file, k => k.Side = v));
			Fact("Kit", _brainFacts.Kit, KitNames,
				v => PickKind(file, k => k.Kit = v));
			Fact("Role", RoleText(_brainFacts.Roles), () => BrainKind.RoleNames,
				v => PickKind(file, k => {
					var i = Array.IndexOf(BrainKind.RoleNames, v);
					// Choosing a role sets just that one bit; a name not in RoleNames clears every
					// role.
					k.Roles = i < 0 ? 0 : (BrainKind.Role)(1 << i);
				}));
			Fact("Tuning", _brainFacts.Tuning, TuningNames,
				v => PickKind(file, k => k.Tuning = v));
			_brainBar.Add(BenchLook.Text(file != null ? "  " + file.Path : "  as " + (_brainShown?.Source ?? "the game's own"), "dim", "mono"));
			_brainBar.Add(BenchLook.Box("sp"));
			_brainBar.Add(BenchLook.Tip(BenchLook.Btn("Fit", () => _brainMap.Fit(), null, "sm ghost"), "The whole brain in view (F)"));
		}

		/// <summary>One fact of the kind on the bar: its label, and a drop-down of the names there are.</summary>
		void Fact(string label, string now, Func<IEnumerable<string>> names, Action<string> set) {
			_brainBar.Add(BenchLook.Text(label, "dim"));
			// Declared before it is assigned, so the click handler can pass the button itself to
			// BenchMenu as the anchor.
			Button drop = null;
			drop = BenchLook.Btn(now ?? "any", () => {
				var all = names().ToList();
				// The names are fetched fresh on each click. The current value is preselected, or
				// the first item when the value isn't in the list (IndexOf gives -1).
				BenchMenu.Show(_root, drop, all, Math.Max(0, all.IndexOf(now)), i => set(all[i]));
			}, "chev", "sm drop");
			_brainBar.Add(drop);
		}

		/// <summary>
		/// Only the lowest set role bit is named, so a kind with several roles shows just its
		/// first. No roles gives null, which Fact shows as "any".
		/// </summary>
		static string RoleText(BrainKind.Role roles) {
			for (int i = 0; i < BrainKind.RoleNames.Length; i++)
				if ((roles & (BrainKind.Role)(1 << i)) != 0) return BrainKind.RoleNames[i];
			return null;
		}

		static IEnumerable<string> KitNames() {
			return ModResources.OursAll<NpcKit>("Kits").Select(k => k.name).OrderBy(n => n);
		}

		static IEnumerable<string> TuningNames() {
			return ModResources.OursAll<NpcTuning>("NpcTuning").Select(k => k.name).OrderBy(n => n);
		}

		void PickKind(File file, Action<KindPick> change) {
			// Starts as a copy of the current facts, so a change touches only the one fact picked;
			// Name is carried over unchanged.
			var pick = new KindPick { Kit = _brainFacts.Kit, Side = _brainFacts.Side, Tuning = _brainFacts.Tuning, Roles = _brainFacts.Roles };
			change(pick);
			_brainFacts = new Facts { Kit = pick.Kit, Side = pick.Side, Tuning = pick.Tuning ?? "Default", Roles = pick.Roles, Name = _brainFacts.Name };
			if (file != null) {
				file.For.Kits.Clear(); file.For.Sides.Clear(); file.For.Tunings.Clear();
				if (pick.Kit != null) file.For.Kits.Add(pick.Kit);
				if (pick.Side != null) file.For.Sides.Add(pick.Side);
				// The file's For is rewritten to hold at most one kit, side and tuning. "Default"
				// is stored as no tuning, which FactsOf reads back as "Default".
				if (pick.Tuning != null && pick.Tuning != "Default") file.For.Tunings.Add(pick.Tuning);
				file.For.Roles = pick.Roles;
				// BrainChanged already redraws the brain. List is refreshed too, because the
				// file's row shows For.Describe().
				BrainChanged(file);
				List();
			} else ShowBrain();
		}

		(BrainPart part, BrainOverview.Item item, string function) PartAt(string node) {
			// Turns a map node id back into its brain part, activity item and function id; no
			// match gives three nulls.
			if (_brainShown == null || node == null) return (null, null, null);
			if (node == "decide") return (BrainParts.Find("Decide"), null, _brainShown.Decider);
			foreach (var item in _brainShown.Activities) {
				// Node ids turn the activity name's slashes and spaces into underscores, so "Go
				// home/Sit" becomes "act.Go_home_Sit". The first activity whose key matches wins.
				var key = "act." + item.Name.Replace('/', '_').Replace(' ', '_');
				if (node == key) return (item.Part, item, item.Function);
				// For "act.Go_home_Sit.Begin" the rest is "Begin". If the item's part is an
				// activity, the part is looked up as "Go home/Sit.Begin", else as "Begin". The
				// function is the item's own override for that part, or else the item's function.
				if (node.StartsWith(key + ".", StringComparison.Ordinal)) {
					var rest = node.Substring(key.Length + 1);
					var part = item.Part?.Activity != null ? item.Name + "." + rest : rest;
					return (BrainParts.Find(part) ?? item.Part, item, item.Parts.TryGetValue(part, out var fn) ? fn : item.Function);
				}
				// The does. node stands for the activity's Begin step. The function is the item's
				// qualified Begin override, then its plain "Begin" one, else null.
				if (node == "does." + item.Name.Replace('/', '_').Replace(' ', '_')) {
					var begin = BrainParts.Find(item.Name + ".Begin");
					var function = item.Parts.TryGetValue(item.Name + ".Begin", out var own) ? own
						: item.Parts.TryGetValue("Begin", out var plain) ? plain : null;
					return (begin, item, function);
				}
			}
			if (node.StartsWith("choice.", StringComparison.Ordinal)) {
				var choice = BrainParts.Find(node.Substring("choice.".Length));
				// A choice resolves to the function a shown file puts in its place, or else to the
				// game's stock one. An unknown choice falls through to three nulls.
				if (choice != null) return (choice, null, Using(choice) ?? choice.StockId);
			}
			return (null, null, null);
		}

		string Using(BrainPart p) {
			foreach (var f in FilesShown())
				if (f.Use.TryGetValue(p.Id, out var fn)) return fn;
			return null;
		}

		IEnumerable<File> FilesShown() {
			// With one file open, only that file is yielded, or nothing if its name wasn't read.
			// Otherwise every file whose For fits the current kind is yielded.
			if (_brainFile != null) {
				if (_brainFiles.TryGetValue(_brainFile, out var one)) yield return one;
			} else {
				foreach (var f in _brainFiles.Values)
					if (f.For.Fits(in _brainFacts)) yield return f;
			}
		}

		bool OpenBrainFunction(string id) {
			if (id == null) return false;
			// Ids under fn/brain. belong to the game's stock brain, opened as a read-only doc
			// keyed "brain:" plus the entry name. A missing entry fails with a toast; a missing
			// function fails silently.
			if (id.StartsWith("fn/brain.", StringComparison.Ordinal)) {
				var (entry, function) = BrainStock.Find(id);
				if (entry == null) {
					Toast("The game's brain has no " + id);
					return false;
				}
				var stock = ReadOnlyDoc("brain:" + entry.Name, entry.Name, entry.Text, "the game's brain");
				var found = stock?.Top.FunctionNamed(function.Name);
				if (found == null) return false;
				OpenFunction(stock, found);
				return true;
			}
			// Otherwise every mod graph file is searched, and any not yet open is opened here, so
			// a lookup can leave extra graphs open.
			foreach (var file in GraphFiles()) {
				if (!_graphs.ContainsKey(file)) OpenGraph(file);
				if (_graphs.TryGetValue(file, out var doc))
					foreach (var fn in doc.Top.Functions)
						if (NodeCatalog.FunctionId(ModId, fn.Name) == id) {
							OpenFunction(doc, fn);
							return true;
						}
			}
			Toast(id + " isn't one of the mod's functions");
			return false;
		}

		bool BrainPartOpened(string id) {
			var node = _graph?.Graph.Node(id);
			if (node == null) return false;
			// "brain/part/X" opens what the mod uses for part X, falling back to the stock
			// function. "brain/ours/X" always opens the game's stock function. Any other node
			// isn't handled.
			var name = node.Node.StartsWith("brain/part/", StringComparison.Ordinal) ? node.Node.Substring("brain/part/".Length)
				: node.Node.StartsWith("brain/ours/", StringComparison.Ordinal) ? node.Node.Substring("brain/ours/".Length) : null;
			var part = name != null ? BrainParts.Find(name) : null;
			if (part == null) return false;
			// The brains are read first, so Using sees the mod's files even if the brain page was
			// never opened.
			ReadBrains();
			return OpenBrainFunction(node.Node.StartsWith("brain/part/", StringComparison.Ordinal)
				? Using(part) ?? part.StockId
				: part.StockId);
		}

		GraphFunction MyFunction(string id) {
			// The resolver given to BrainOverview: with ModId "m", the id "fn/m.Walk" gives the
			// function "Walk" from the first graph file that has it. Unlike OpenBrainFunction,
			// graphs that aren't open are only read, not opened.
			if (_project == null || id == null || !id.StartsWith($"fn/{ModId}.", StringComparison.Ordinal)) return null;
			var name = id.Substring($"fn/{ModId}.".Length);
			foreach (var file in GraphFiles()) {
				var held = _graphs.TryGetValue(file, out var doc) ? doc : ReadGraph(file);
				var fn = held?.Top.FunctionNamed(name);
				if (fn != null) return fn;
			}
			return null;
		}
	}
}
