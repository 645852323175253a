/*
 * Manages the bench's full-page views for files and graphs inside the partial ModBench class.
 * FilesKeys and FilesFoot route keys and footer text by what is open on the files page. SaveFiles
 * writes unsaved word files and texts into the project folder and updates the manifest, and
 * FilesOnDisk reacts to outside edits. Graph entries come from the manifest's graph array:
 * GraphsOnly lists them, NewGraph and RemoveGraph edit that array, and OpenGraph reuses or reads a
 * GraphDoc cached in _graphs before showing the lazily built graph page. ShowPage and LeavePages
 * swap one page in for the rail, center and side, keeping _graphOn, _changesOn and _filesOn in
 * step and storing each graph's viewport on hide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Modding.Bench.Flow;
using Modding.Bench.Overlay;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
	public sealed partial class ModBench : MonoBehaviour
	{
		/// <summary>
		/// Every path returns true, so the files page consumes each key it is given. At most one
		/// action runs per call, chosen by the order of the else-if chain. Editing keys work only
		/// when a canvas exists and the open overlay is a pixel one.
		/// </summary>
		private bool FilesKeys(bool ctrl)
		{
			if (BenchKeys.Down("bench.back"))
			{
				// A popup is closed before a veil when both are present, so Back peels off the
				// topmost layer first.
				VisualElement? veil = _root.Q(null, "b-pop") ?? _root.Q(null, "b-veil");
				if (veil != null)
				{
					veil.RemoveFromHierarchy();
				}
				else if (_filesCanvas == null || _overOpen == null || !_filesCanvas.Deselect())
				{
					LeavePages();
				}
				return true;
			}
			// While any veil or popup stays open, every other key, Save included, is swallowed.
			if (_root.Q(null, "b-veil") != null || _root.Q(null, "b-pop") != null)
			{
				return true;
			}
			if (BenchKeys.Down("bench.save"))
			{
				Save();
				return true;
			}
			// Save is handled above this check so it also works for text and word overlays.
			if (_filesCanvas == null || _overOpen == null || Over.Of(_overOpen).Kind != OverKind.Pixel)
			{
				return true;
			}
			if (BenchKeys.Down("bench.undo"))
			{
				_filesCanvas.Undo();
			}
			else if (BenchKeys.Down("bench.redo"))
			{
				_filesCanvas.Redo();
			}
			else if (BenchKeys.Down("bench.copy"))
			{
				_filesCanvas.Copy();
			}
			else if (BenchKeys.Down("bench.paste"))
			{
				// Select becomes the tool only when Paste reports success.
				if (_filesCanvas.Paste())
				{
					FilesTool(PixelCanvas.Tool.Select);
				}
			}
			else if (BenchKeys.Down("pixel.pen"))
			{
				FilesTool(PixelCanvas.Tool.Pen);
			}
			else if (BenchKeys.Down("pixel.erase"))
			{
				FilesTool(PixelCanvas.Tool.Erase);
			}
			else if (BenchKeys.Down("pixel.fill"))
			{
				FilesTool(PixelCanvas.Tool.Fill);
			}
			else if (BenchKeys.Down("pixel.pick"))
			{
				FilesTool(PixelCanvas.Tool.Pick);
			}
			else if (BenchKeys.Down("pixel.line"))
			{
				FilesTool(PixelCanvas.Tool.Line);
			}
			else if (BenchKeys.Down("pixel.box"))
			{
				FilesTool(PixelCanvas.Tool.Box);
			}
			else if (BenchKeys.Down("pixel.select"))
			{
				FilesTool(PixelCanvas.Tool.Select);
			}
			else if (BenchKeys.Down("pixel.shade"))
			{
				FilesTool(PixelCanvas.Tool.Shade);
			}
			else if (BenchKeys.Down("bench.fit"))
			{
				_filesCanvas.Fit();
			}
			else if (BenchKeys.Down("bench.delete"))
			{
				_filesCanvas.RubOut();
			}
			else if (BenchKeys.Down("bench.zoomIn"))
			{
				_filesCanvas.ZoomBy(1);
			}
			else if (BenchKeys.Down("bench.zoomOut"))
			{
				_filesCanvas.ZoomBy(-1);
			}
			return true;
		}

		/// <summary>
		/// Returns false when the files page isn't shown, leaving the footer to other code. Example
		/// for a pixel overlay: hover at (3,7) on a 32 by 16 canvas at zoom 4 shows "3, 7", "32 ×
		/// 16" and "4×".
		/// </summary>
		private bool FilesFoot()
		{
			if (!_filesOn)
			{
				return false;
			}
			// Zoom and problems are blanked on each call, so stale values from another page never
			// linger.
			_footZoom.text = "";
			if (_wordsOpen != null && _words.TryGetValue(_wordsOpen, out var words))
			{
				_footPixel.text = string.Concat(words.Done, " of ", words.Words.Count, " lines said");
				_footSize.text = "";
			}
			else if (_filesCanvas != null && _overOpen != null && Over.Of(_overOpen).Kind == OverKind.Pixel)
			{
				_footPixel.text = ((_filesCanvas.Hover is Vector2Int at) ? string.Concat(at.x, ", ", at.y) : "");
				_footSize.text = string.Concat(_filesCanvas.Width, " × ", _filesCanvas.Height);
				_footZoom.text = string.Concat(_filesCanvas.Zoom, "×");
			}
			else
			{
				_footPixel.text = _overOpen ?? "";
				_footSize.text = "";
			}
			_footProblems.text = "";
			return true;
		}

		/// <summary>
		/// Does nothing without a project. Word files are written only when marked unsaved, texts
		/// only when listed in _textsUnsaved, and the format bump runs last.
		/// </summary>
		private void SaveFiles()
		{
			if (_project == null)
			{
				return;
			}
			foreach (KeyValuePair<string, WordsFile> pair in _words)
			{
				if (!pair.Value.Unsaved)
				{
					continue;
				}
				string? old = null;
				// When a name is listed more than once, the last listed file wins.
				foreach (var (name, file) in WordsFile.Listed(_project.Manifest))
				{
					if (name == pair.Key)
					{
						old = file;
					}
				}
				if (old == null)
				{
					// Without a manifest entry the default path from FileFor is used, and List
					// below records it; a true result means the manifest changed.
					old = WordsFile.FileFor(pair.Key);
				}
				if (WordsFile.List(_project.Manifest, pair.Key, old))
				{
					_project.Changed();
				}
				string path = Path.Combine(_project.Folder, old);
				// GetDirectoryName can return null for a root path, so the project folder stands
				// in.
				Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _project.Folder);
				// UTF8Encoding(false) writes the file without a byte-order mark.
				File.WriteAllText(path, pair.Value.Text(), new UTF8Encoding(false));
				pair.Value.Unsaved = false;
			}
			foreach (string file2 in _textsUnsaved)
			{
				if (_texts.TryGetValue(file2, out var text))
				{
					string path2 = Path.Combine(_project.Folder, file2);
					Directory.CreateDirectory(Path.GetDirectoryName(path2) ?? _project.Folder);
					File.WriteAllText(path2, text, new UTF8Encoding(false));
				}
			}
			// The set is cleared even for names with no cached text, which are skipped unwritten.
			_textsUnsaved.Clear();
			// A missing "format" reads as null and counts as 0, so such a manifest is also raised
			// to 4 once overlays exist.
			if (Overs().Count > 0 && ((int?)_project.Manifest["format"]).GetValueOrDefault() < 4)
			{
				_project.Manifest["format"] = 4;
				_project.Changed();
			}
		}

		/// <summary>
		/// Returns true when the change was handled here: any path under texts/, or a non-pixel
		/// overlay. Pixel overlays and non-overlay files return false.
		/// </summary>
		private bool FilesOnDisk(string file)
		{
			if (file.StartsWith("texts/", StringComparison.OrdinalIgnoreCase))
			{
				// A copy is walked because entries are removed from _words inside the loop. Word
				// files with unsaved edits are left alone.
				foreach (KeyValuePair<string, WordsFile> item in new List<KeyValuePair<string, WordsFile>>(_words))
				{
					if (WordsFile.FileFor(item.Key).Equals(file, StringComparison.OrdinalIgnoreCase) && !item.Value.Unsaved)
					{
						_words.Remove(item.Key);
						Toast(file + " changed on disk: taken in");
						if (_wordsOpen == item.Key)
						{
							OpenWords(item.Key);
						}
					}
				}
				return true;
			}
			if (!Over.IsOver(file))
			{
				return false;
			}
			Over overAt = Over.Of(file);
			if (overAt.Kind == OverKind.Pixel)
			{
				if (_filesOn && _overOpen == overAt.File)
				{
					// The reread is queued on the middle element's scheduler rather than run
					// during this call.
					_filesMiddle!.schedule.Execute(delegate
					{
						_filesCanvas?.Reread();
					});
				}
				return false;
			}
			// Cached text is dropped only when it has no unsaved edits, so local work is never
			// replaced.
			if (overAt.Kind == OverKind.Text && !_textsUnsaved.Contains(overAt.File))
			{
				_texts.Remove(overAt.File);
			}
			if (_filesOn && _overOpen == overAt.File)
			{
				OpenOver(overAt.File);
			}
			List();
			return true;
		}

		/// <summary>
		/// Guards every _graph! use: true only while the graph page is on and a document is set.
		/// </summary>
		private bool GraphShown
		{
			get
			{
				if (_graphOn)
				{
					return _graph != null;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns an empty list without a project or when the key isn't an array. Example:
		/// ["graphs\\a.graph.json", "  ", 3] yields ["graphs/a.graph.json"]; non-strings and blank
		/// strings are skipped and backslashes become forward slashes.
		/// </summary>
		private List<string> GraphFiles()
		{
			List<string> result = new List<string>();
			if (_project?.Manifest[GraphsKey] is JArray files)
			{
				foreach (JToken token in files)
				{
					if (token.Type == JTokenType.String && ((string)token).Trim().Length > 0)
					{
						result.Add(((string)token).Replace('\\', '/'));
					}
				}
			}
			return result;
		}

		private void GraphsGroup(VisualElement scroll)
		{
			GraphsOnly(scroll);
			ChangesGroup(scroll);
			FilesGroup(scroll);
			BrainsGroup(scroll);
		}

		/// <summary>
		/// Names come from an open document's title or name, or else from TitleOnDisk, so unopened
		/// graphs still show a readable label.
		/// </summary>
		private void GraphsOnly(VisualElement scroll)
		{
			VisualElement head = BenchLook.Box("b-group");
			head.Add(BenchLook.Text("Graphs"));
			head.Add(BenchLook.Box("sp"));
			Button plus = BenchLook.Btn(null, NewGraph, "plus", "sm ghost");
			plus.tooltip = "A new node graph: what happens in the game when something happens, made of nodes";
			head.Add(plus);
			scroll.Add(head);
			List<string> files = GraphFiles();
			if (files.Count == 0)
			{
				scroll.Add(BenchLook.Text("None yet", "b-empty"));
			}
			foreach (string at in files)
			{
				_graphs.TryGetValue(at, out GraphDoc? open);
				VisualElement item = BenchLook.Box("b-item", "f-graph-item");
				// GraphShown is tested first, so _graph is never dereferenced when null.
				item.EnableInClassList("on", GraphShown && string.Equals(_graph!.File, at, StringComparison.OrdinalIgnoreCase));
				VisualElement thumb = BenchLook.Box("b-thumb", "f-graph-thumb");
				thumb.Add(new FlowIcon("graph", 16f));
				item.Add(thumb);
				VisualElement rows = BenchLook.Box("grow");
				string name = ((open != null) ? ((open.Top.Title.Length > 0) ? open.Top.Title : open.Top.Name) : TitleOnDisk(at));
				rows.Add(BenchLook.Text(name, "b-item-name"));
				rows.Add(BenchLook.Text(at, "b-item-sub"));
				item.Add(rows);
				// The badge is added only for graphs already open, since problems are known only
				// on a loaded GraphDoc.
				if (open != null && open.Problems.Count > 0)
				{
					VisualElement badge = BenchLook.Box("b-badge");
					badge.tooltip = ((open.Problems.Count == 1) ? "1 problem" : (open.Problems.Count + " problems"));
					item.Add(badge);
				}
				item.RegisterCallback<ClickEvent>(delegate
				{
					OpenGraph(at);
				});
				item.RegisterCallback(delegate(PointerUpEvent e)
				{
					// Button 1 is the secondary pointer button, so the menu appears on
					// right-click.
					if (e.button == 1)
					{
						FlowMenu.Show(_root, e.position, new FlowMenu.Item[]
						{
							new FlowMenu.Item
							{
								Label = "Open",
								Run = delegate
								{
									OpenGraph(at);
								}
							},
							FlowMenu.Item.Gap,
							new FlowMenu.Item
							{
								Label = "Take out of the mod",
								Danger = true,
								Run = delegate
								{
									RemoveGraph(at);
								}
							}
						});
					}
				});
				scroll.Add(item);
			}
		}

		/// <summary>
		/// Falls back from title to name to the bare file name; any read or parse failure,
		/// including JSON that isn't an object, ends in the file name.
		/// </summary>
		private string TitleOnDisk(string file)
		{
			string path = Path.Combine(_project!.Folder, file);
			try
			{
				if (File.Exists(path) && JObject.Parse(File.ReadAllText(path)) is JObject text)
				{
					string? title = ModRead.Text(text, "title");
					return string.IsNullOrEmpty(title) ? (ModRead.Text(text, "name") ?? Path.GetFileName(file)) : title;
				}
			}
			catch (Exception)
			{
			}
			return Path.GetFileName(file);
		}

		/// <summary>
		/// The dialog is wider when templates exist, to fit the template list and preview. The
		/// Empty entry is picked first, so chosen starts null.
		/// </summary>
		private void NewGraph()
		{
			if (_project == null)
			{
				return;
			}
			GraphsReady();
			IReadOnlyList<GraphLibrary.Entry> templates = TemplatesHere();
			BenchModal modal = new BenchModal(_root, "New graph", templates.Count > 0 ? 920f : 460f);
			string title = "";
			GraphLibrary.Entry? chosen = null;
			TextField field = BenchLook.Field("", (string v) => title = v);
			// With isDelayed off, title follows each keystroke, so make sees the current text.
			field.isDelayed = false;
			modal.Body.Add(BenchLook.Prop("Name", field, "What the graph is called on the bench, \"Fire sword\"; its file is named after it"));
			if (templates.Count > 0)
			{
				VisualElement row = BenchLook.Box("row", "f-templates");
				ScrollView list = new ScrollView();
				list.AddToClassList("b-scroll");
				list.AddToClassList("f-template-list");
				VisualElement wrap = BenchLook.Box("f-template-preview");
				GraphCanvas preview = new GraphCanvas
				{
					Root = _root
				};
				preview.AddToClassList("grow");
				wrap.Add(preview);
				Label about = BenchLook.Text("", "b-hint", "f-template-about");
				wrap.Add(about);
				List<VisualElement> rows = new List<VisualElement>();
				VisualElement empty = BenchLook.Box("f-template");
				empty.Add(BenchLook.Strong("Empty graph"));
				empty.RegisterCallback<ClickEvent>(delegate
				{
					pick(null, empty);
				});
				rows.Add(empty);
				list.Add(empty);
				// Highlights only the clicked row, stores the choice for make and refreshes the
				// preview and blurb.
				void pick(GraphLibrary.Entry? t, VisualElement el)
				{
					foreach (VisualElement r in rows)
					{
						r.EnableInClassList("on", r == el);
					}
					chosen = t;
					if (t == null)
					{
						preview.Open(new GraphDoc("Template.graph.json", new Graphs.Graph()));
						about.text = "A graph with nothing in it.";
						return;
					}
					GraphDoc doc = new GraphDoc("Template.graph.json", t.Graph);
					GraphLibrary.Place(doc);
					preview.Open(doc);
					// Templates without a summary fall back to a node count, as in "5 nodes".
					about.text = ((t.Summary.Length > 0) ? t.Summary : (t.Graph.Nodes.Count + " nodes"));
				}
				foreach (GraphLibrary.Entry t2 in templates)
				{
					VisualElement tile = BenchLook.Box("f-template");
					tile.Add(BenchLook.Strong(t2.Title));
					tile.Add(BenchLook.Text(t2.Graph.Nodes.Count + " nodes", "faint"));
					tile.RegisterCallback<ClickEvent>(delegate
					{
						pick(t2, tile);
					});
					rows.Add(tile);
					list.Add(tile);
				}
				row.Add(list);
				row.Add(wrap);
				modal.Body.Add(row);
				pick(null, empty);
			}
			modal.Button("Cancel", modal.Close, "ghost");
			modal.Button("Make it", make, "primary");
			// Focus is queued on the field's scheduler rather than set while the modal is still
			// being built.
			field.schedule.Execute(delegate
			{
				field.Focus();
			});

			void make()
			{
				title = title.Trim();
				if (title.Length == 0)
				{
					modal.Status = "Give it a name";
					BenchLook.Mark(field, error: true);
					field.Focus();
					return;
				}
				// The file is named from the title made a name under graphs/, and Taken checks it
				// before anything is added to the manifest.
				string stem = GraphDoc.NameOf(title);
				string file2 = GraphDoc.FileFor(stem);
				if (Taken(file2))
				{
					modal.Status = "There is already a graph called " + stem + ".";
					BenchLook.Mark(field, error: true);
					field.Focus();
					return;
				}
				// The graph array is created when the manifest lacks one.
				JArray? graphs2 = _project.Manifest[GraphsKey] as JArray;
				if (graphs2 == null)
				{
					graphs2 = (JArray)(_project.Manifest[GraphsKey] = new JArray());
				}
				graphs2.Add(file2);
				// Without a template the blank graph takes its name from the title and keeps the
				// title as typed.
				GraphDoc doc = new GraphDoc(file2, chosen != null ? chosen.Graph : new Graphs.Graph { Name = GraphDoc.NameOf(title), Title = title })
				{
					Unsaved = true
				};
				GraphLibrary.Place(doc);
				// Adopting before OpenGraph makes OpenGraph find the document in _graphs;
				// otherwise it would read the missing file and get a blank graph, losing the
				// template.
				Adopt(doc);
				_project.Changed();
				State();
				modal.Close();
				OpenGraph(file2);
			}
		}

		/// <summary>
		/// A failure reading templates is logged and yields an empty list, so the dialog opens
		/// without the template column.
		/// </summary>
		private static IReadOnlyList<GraphLibrary.Entry> TemplatesHere()
		{
			try
			{
				return GraphLibrary.Templates;
			}
			catch (Exception e)
			{
				Debug.LogWarning("[Bench] the graph templates can't be read: " + e.Message);
				return Array.Empty<GraphLibrary.Entry>();
			}
		}

		/// <summary>
		/// A file counts as taken when it is open, listed in the manifest (case-insensitive), or
		/// already present in the project folder.
		/// </summary>
		private bool Taken(string file)
		{
			if (!_graphs.ContainsKey(file) && !GraphFiles().Exists((string f) => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)))
			{
				return File.Exists(Path.Combine(_project!.Folder, file));
			}
			return true;
		}

		private void RemoveGraph(string file)
		{
			Ask("Take " + file + " out of the mod?", "The game won't load it. Its file stays in the mod's folder.", "Take it out", delegate
			{
				if (_project!.Manifest[GraphsKey] is JArray graphs)
				{
					// Walking backwards keeps indices valid while removing; every matching entry
					// goes, duplicates included, compared in the slash form GraphFiles uses.
					for (int i = graphs.Count - 1; i >= 0; i--)
					{
						if (graphs[i].Type == JTokenType.String && string.Equals(((string)graphs[i]).Replace('\\', '/'), file, StringComparison.OrdinalIgnoreCase))
						{
							graphs.RemoveAt(i);
						}
					}
				}
				if (GraphShown && string.Equals(_graph!.File, file, StringComparison.OrdinalIgnoreCase))
				{
					LeaveGraph();
				}
				_graphs.Remove(file);
				_project.Changed();
				State();
				List();
			});
		}

		/// <summary>
		/// Deep is static and set only when null, so it is installed once; it reports whether
		/// GraphProgram.Make builds a program from the graph.
		/// </summary>
		private static void GraphsReady()
		{
			Graphs.GraphNodes.Ensure();
			if (GraphDoc.Deep == null)
			{
				GraphDoc.Deep = (Graphs.Graph g, List<string> said) => Graphs.GraphProgram.Make(g, said) != null;
			}
		}

		/// <summary>
		/// Routes both Changed and Reset into GraphChanged. Callers adopt only documents not yet in
		/// _graphs, since a second Adopt adds the handlers again.
		/// </summary>
		private void Adopt(GraphDoc doc)
		{
			_graphs[doc.File] = doc;
			doc.Changed += delegate
			{
				GraphChanged(doc);
			};
			doc.Reset += delegate
			{
				GraphChanged(doc);
			};
		}

		/// <summary>
		/// A missing file becomes an unsaved blank graph named from the file, such as "fire-sword"
		/// for graphs/fire-sword.graph.json. A read failure or unparsable graph shows a toast and
		/// returns null.
		/// </summary>
		private GraphDoc? ReadGraph(string file)
		{
			string path = Path.Combine(_project!.Folder, file);
			if (!File.Exists(path))
			{
				return new GraphDoc(file, new Graphs.Graph
				{
					Name = Path.GetFileName(file).Replace(".graph.json", "")
				})
				{
					Unsaved = true
				};
			}
			string text;
			try
			{
				text = File.ReadAllText(path);
			}
			catch (Exception e)
			{
				Toast(file + " can't be read: " + e.Message);
				return null;
			}
			List<string> problems = new List<string>();
			Graphs.Graph? graph = Graphs.GraphFile.Read(text, problems);
			if (graph == null)
			{
				Toast(file + ": " + ((problems.Count > 0) ? problems[0] : "can't be read"));
				return null;
			}
			if (problems.Count > 0)
			{
				// Non-fatal problems show only the first and a count, such as "(and 2 more)" for
				// three.
				Toast(file + ": " + problems[0] + ((problems.Count > 1) ? (" (and " + (problems.Count - 1) + " more)") : ""));
			}
			return new GraphDoc(file, graph)
			{
				SavedText = text
			};
		}

		private void OpenGraph(string file)
		{
			if (!(_project == null))
			{
				GraphsReady();
				if (!_graphs.TryGetValue(file, out GraphDoc? doc))
				{
					doc = ReadGraph(file);
					if (doc == null)
					{
						return;
					}
					Adopt(doc);
				}
				GraphPage();
				// The view of the graph being left is stored before _graph changes, so each file
				// reopens at its own viewport; a file never shown gets the canvas default.
				if (_graph != doc || !_graphOn)
				{
					if (_graph != null && _graphOn)
					{
						_graphViews[_graph.File] = _graphCanvas.View;
					}
					_graph = doc;
					_graphCanvas.Open(doc, _graphViews.TryGetValue(file, out var view) ? new Viewport?(view) : null);
				}
				if (!_graphOn)
				{
					ShowPage(_graphPage!, GraphKeysText);
					_graphOn = true;
				}
				GraphHead();
				GraphSideNow();
				List();
				GraphFoot();
				_graphCanvas.Focus();
			}
		}

		private void LeaveGraph()
		{
			LeavePages();
		}

		/// <summary>
		/// The first page shown hides the rail, center and side; later switches hide the previous
		/// page, which stores a graph viewport through Hide.
		/// </summary>
		private void ShowPage(VisualElement page, string keys)
		{
			if (_pageShown != page)
			{
				if (_pageShown != null)
				{
					Hide(_pageShown);
				}
				else
				{
					_rail.style.display = DisplayStyle.None;
					_center.style.display = DisplayStyle.None;
					_side.style.display = DisplayStyle.None;
				}
				_graphOn = page == _graphPage;
				_changesOn = page == _changesPage;
				_filesOn = page == _filesPage;
				_pageShown = page;
				page.style.display = DisplayStyle.Flex;
			}
			if (_root.Q<Label>(null, "b-keys") is Label label)
			{
				// The original key hint is captured only once, so moving between pages never
				// overwrites what LeavePages restores.
				if (_keysWas == null)
				{
					_keysWas = label.text;
				}
				label.text = keys;
				label.tooltip = keys;
			}
		}

		private void Hide(VisualElement page)
		{
			if (page == _graphPage && _graph != null)
			{
				_graphViews[_graph.File] = _graphCanvas.View;
			}
			page.style.display = DisplayStyle.None;
		}

		/// <summary>
		/// Does nothing when no page is shown; otherwise restores the rail, center, side and key
		/// hint, then refreshes the footer.
		/// </summary>
		private void LeavePages()
		{
			if (_pageShown != null)
			{
				Hide(_pageShown);
				_pageShown = null;
				_graphOn = (_changesOn = (_filesOn = false));
				_rail.style.display = DisplayStyle.Flex;
				_center.style.display = DisplayStyle.Flex;
				_side.style.display = DisplayStyle.Flex;
				if (_keysWas != null && _root.Q<Label>(null, "b-keys") is Label label)
				{
					label.text = _keysWas;
					label.tooltip = _keysWas;
				}
				Foot();
			}
		}

		/// <summary>
		/// Clears all graph state and reopens the pick sources with the current project's id,
		/// title, folder and manifest, all null without a project.
		/// </summary>
		private void ForgetGraphs()
		{
			LeaveGraph();
			ForgetChanges();
			ForgetFiles();
			_graphs.Clear();
			_graphViews.Clear();
			_graph = null;
			Modding.Bench.Pick.PickSources.Hear = Hear;
			Modding.Bench.Pick.PinPicks.AssetTypes ??= AssetType;
			Modding.Bench.Pick.PickSources.Open(_project?.Id, _project?.Title, _project?.Folder, _project?.Manifest);
			DeclareFunctions(true);
			ForgetBrains();
		}

		/// <summary>
		/// The type set is built once from AssetIndex.Types on first call and shared statically; a
		/// null type is never a match.
		/// </summary>
		private static bool AssetType(string type)
		{
			if (_assetTypes == null)
			{
				_assetTypes = new HashSet<string>(StringComparer.Ordinal);
				foreach (string t in Patches.AssetIndex.Types)
				{
					_assetTypes.Add(t);
				}
			}
			if (type != null)
			{
				return _assetTypes.Contains(type);
			}
			return false;
		}

		/// <summary>
		/// The project is marked changed only for unsaved documents. For the shown graph the side
		/// panel is marked stale rather than rebuilt here.
		/// </summary>
		private void GraphChanged(GraphDoc doc)
		{
			if (doc.Unsaved)
			{
				_project?.Changed();
			}
			State();
			if (doc != _graph)
			{
				return;
			}
			GraphHead();
			_graphSideStale = true;
			GraphFoot();
		}

		/// <summary>
		/// Built once and kept hidden until ShowPage. Picking rebuilds the side panel at once,
		/// while edits only mark it stale.
		/// </summary>
		private void GraphPage()
		{
			if (_graphPage != null)
			{
				return;
			}
			_graphPage = BenchLook.Box("f-page");
			_graphPage.style.display = DisplayStyle.None;
			VisualElement center = BenchLook.Box("b-center");
			_graphBar = BenchLook.Box("b-canvasbar");
			center.Add(_graphBar);
			_graphCanvas = new GraphCanvas
			{
				Root = _root
			};
			_graphCanvas.Picked += delegate
			{
				GraphSideNow();
				GraphFoot();
			};
			_graphCanvas.Edited += delegate
			{
				_graphSideStale = true;
			};
			_graphCanvas.Moved += delegate
			{
				GraphFoot();
			};
			_graphCanvas.PaletteAsked += GraphPalette;
			_graphCanvas.MenuAsked += GraphMenu;
			_graphCanvas.NoteMenuAsked += NoteMenu;
			_graphCanvas.TidyAsked += TidyGraph;
			_graphCanvas.NoteAsked += delegate
			{
				NoteGraph(false);
			};
			_graphCanvas.NodeOpened += NodeOpened;
			_graphCanvas.PinMenuAsked += PinMenu;
			_graphCanvas.RerouteAsked += RerouteWire;
			_graphCanvas.ExpandAsked += ExpandExpression;
			_graphCanvas.VariantAsked += VariantMenu;
			_graphCanvas.AddPinAsked += AddPinTo;
			_graphCanvas.ShapeDropped += ShapeFromWire;
			_graphCanvas.RenameAsked += RenameShape;
			center.Add(_graphCanvas);
			_graphPage.Add(center);
			VisualElement side = BenchLook.Box("b-side");
			ScrollView scroll = new ScrollView
			{
				horizontalScrollerVisibility = ScrollerVisibility.Hidden
			};
			scroll.AddToClassList("b-scroll");
			_graphSide = scroll;
			side.Add(scroll);
			_graphPage.Add(side);
			_main.Add(_graphPage);
			GraphBarBuild();
		}
	}
}
