using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Modding.Docs;
using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace Modding.Bench
{
	/// <summary>
	/// The documentation page: a tree of contents on the left, the page itself on the
	/// right, and every reference to code shown as the thing it means.
	/// </summary>
	///
	/// <remarks>
	/// There is no browser in here. A scroll view, two columns of styled text and a
	/// flat list of pages.
	///
	/// A node or a graph on a page is drawn from its current definition when the page
	/// is shown, so it cannot go stale. `DocBook` holds which pages there are, in what
	/// order, and their text.
	/// </remarks>
	public sealed class DocsView : VisualElement
	{
		private readonly DocBook _book;
		private readonly VisualElement _root;
		private readonly TextField _search;
		private readonly ScrollView _nav;
		private readonly ScrollView _page;
		private readonly Label _crumb;
		private readonly Button _backBtn;
		private readonly Button _fwdBtn;

		/// <summary>The colour of code spans in the text.</summary>
		public const string CodeColour = "#d8c597";
		public const string LinkColour = "#9fb4cf";

		private readonly List<string> _history = new List<string>();
		private readonly Dictionary<string, VisualElement> _anchors =
			new Dictionary<string, VisualElement>(StringComparer.Ordinal);
		private readonly Dictionary<string, Texture2D> _pictures =
			new Dictionary<string, Texture2D>(StringComparer.Ordinal);
		private List<DocSearch.Entry> _index;
		private int _at = -1;
		private string _current;

		public event Action<string> Went;

		public string Current => _current;

		public DocsView(DocBook book, VisualElement root)
		{
			_book = book;
			_root = root;
			AddToClassList("d-view");
			// Guaranteed, independent of the window's own sheet.
			var ss = Resources.Load<StyleSheet>("ModDocs/Docs");
			if (ss != null) styleSheets.Add(ss);

			var left = BenchLook.Box("d-left");
			var find = BenchLook.Box("row", "d-find");
			find.Add(new Icon("search", 16));
			// The field's own callback does nothing; changes are handled by the value-changed
			// callback registered just below.
			_search = BenchLook.Field("", _ => { });
			// Not delayed, so the hit list follows every keystroke rather than waiting for Enter.
			_search.isDelayed = false;
			_search.AddToClassList("grow");
			_search.RegisterValueChangedCallback(_ => Nav());
			_search.RegisterCallback<KeyDownEvent>(e =>
			{
				// Escape empties the box, and goes no further while there was
				// something in it.
				if (e.keyCode == KeyCode.Escape && _search.value.Length > 0)
				{
					_search.value = "";
					e.StopPropagation();
					return;
				}
				// Enter opens the page the search thinks you meant, the way a
				// spotlight does.
				if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
				{
					var best = DocSearch.Find(Index(), _search.value, most: 1);
					if (best.Count > 0) Go(Target(best[0].Entry), true);
				}
			}, TrickleDown.TrickleDown);
			find.Add(_search);
			left.Add(find);

			_nav = new ScrollView(ScrollViewMode.Vertical)
				{ horizontalScrollerVisibility = ScrollerVisibility.Hidden };
			_nav.AddToClassList("b-scroll");
			_nav.AddToClassList("d-nav");
			left.Add(_nav);
			Add(left);

			var right = BenchLook.Box("d-right");
			var bar = BenchLook.Box("row", "d-bar");
			_backBtn = BenchLook.Btn(null, () => Step(-1), "undo", "sm ghost");
			_backBtn.tooltip = "Back";
			_fwdBtn = BenchLook.Btn(null, () => Step(1), "redo", "sm ghost");
			_fwdBtn.tooltip = "Forward";
			bar.Add(_backBtn);
			bar.Add(_fwdBtn);
			_crumb = BenchLook.Text("", "dim", "d-crumb");
			_crumb.enableRichText = true;
			// Created here rather than per-crumb, so rebuilding the trail never
			// stacks a second handler per word.
			_crumb.RegisterCallback<PointerUpLinkTagEvent>(e => Go(e.linkID, true));
			bar.Add(_crumb);
			right.Add(bar);

			_page = new ScrollView(ScrollViewMode.Vertical)
				{ horizontalScrollerVisibility = ScrollerVisibility.Hidden };
			_page.AddToClassList("b-scroll");
			_page.AddToClassList("d-page");
			right.Add(_page);
			Add(right);

			// The textures the pictures were loaded into go when the docs are detached.
			RegisterCallback<DetachFromPanelEvent>(_ => Drop());
			// Attached again, the page being read is built anew so its pictures are loaded again.
			RegisterCallback<AttachToPanelEvent>(_ =>
			{
				var shown = _current == null ? null : _book.Page(_current);
				if (shown != null)
				{
					Show(shown);
				}
			});
		}

		#region Navigating

		/// <summary>
		/// A page, or a page with `#anchor` on the end of it.
		/// </summary>
		public void Go(string target, bool record)
		{
			if (string.IsNullOrEmpty(target))
			{
				return;
			}
			// Go never opens an outside link. Follow sends an http link to Unity before it gets
			// here, so a stray one that reaches Go is simply dropped.
			if (target.StartsWith("http", StringComparison.Ordinal))
			{
				return;
			}
			// A page and its place on it: `gettingStarted#node-graph` is the page,
			// and a line of it to scroll to when it opens.
			string anchor = null;
			// Only the first '#' splits the target. A bare "#anchor" keeps the page being read, so
			// it only scrolls.
			var cut = target.IndexOf('#');
			if (cut >= 0)
			{
				anchor = target.Substring(cut + 1);
				target = target.Substring(0, cut);
				if (target.Length == 0)
				{
					target = _current;
				}
			}
			// An unknown page falls back to the first page of the first group. The book must
			// therefore hold at least one group with at least one page.
			var page = _book.Page(target) ?? _book.Page(_book.Groups[0].Pages[0]);
			if (record)
			{
				// Following a link from the middle of the history throws away the
				// part you had walked back past, the way a browser does.
				if (_at >= 0 && _at < _history.Count - 1)
				{
					_history.RemoveRange(_at + 1, _history.Count - _at - 1);
				}
				// The same target twice in a row is recorded once, so Back never lands on the
				// place you are already at.
				if (_history.Count == 0 || _history[_history.Count - 1] != page.Id + (anchor == null ? "" : "#" + anchor))
				{
					_history.Add(page.Id + (anchor == null ? "" : "#" + anchor));
				}
				_at = _history.Count - 1;
			}
			// Going to the page already shown does not rebuild it. The anchors found when it was
			// built stay valid, and only the scroll moves.
			var same = page.Id == _current;
			_current = page.Id;
			if (!same)
			{
				Show(page);
			}
			Went?.Invoke(page.Id);
			Nav();
			_backBtn.SetEnabled(_at > 0);
			_fwdBtn.SetEnabled(_at < _history.Count - 1);
			// A moment later the page has been laid out and an anchor has a place.
			var to = anchor;
			// The 40 ms wait lets layout give the heading a position. With no anchor on the same
			// page, the scroll is left where it was.
			_page.schedule.Execute(() =>
			{
				if (to != null && _anchors.TryGetValue(to, out var spot))
				{
					// The heading sits 8 px below the top edge: a heading at y=300 gives an offset
					// of 292, and one at y=3 gives 0, never negative.
					_page.scrollOffset = new Vector2(0f, Mathf.Max(0f, spot.layout.y - 8f));
					return;
				}
				if (!same)
				{
					_page.scrollOffset = Vector2.zero;
				}
			}).StartingIn(40);
		}

		/// <summary>
		/// Back and Forward move _at themselves and call Go without recording, so walking the
		/// history never changes it.
		/// </summary>
		private void Step(int by)
		{
			var to = _at + by;
			if (to < 0 || to >= _history.Count)
			{
				return;
			}
			_at = to;
			Go(_history[_at], record: false);
		}

		private List<DocSearch.Entry> Index()
		{
			// The search index is built once, on first use. Pages added to the book afterwards are
			// not found.
			return _index ??= DocSearch.Index(_book);
		}

		private static string Target(DocSearch.Entry e)
		{
			return e.Anchor == null ? e.Page : e.Page + "#" + e.Anchor;
		}

		private void Nav()
		{
			_nav.Clear();
			// Any text in the box replaces the contents tree with up to 60 hits. Emptying it, with
			// Escape or by hand, brings the tree back through the same change callback.
			var q = _search.value?.Trim() ?? "";
			if (q.Length > 0)
			{
				_nav.scrollOffset = Vector2.zero;
				var hits = DocSearch.Find(Index(), q, most: 60);
				if (hits.Count == 0)
				{
					_nav.Add(BenchLook.Text("Nothing found", "b-empty"));
					return;
				}
				foreach (var h in hits)
				{
					var hit = BenchLook.Box("d-hit");
					hit.Add(BenchLook.Strong(h.Entry.Title, "d-hit-title"));
					hit.Add(BenchLook.Text(h.Entry.Where ?? "", "faint", "d-hit-where"));
					if (!string.IsNullOrEmpty(h.Snippet))
					{
						hit.Add(BenchLook.Text(h.Snippet, "dim", "d-hit-text"));
					}
					var to = Target(h.Entry);
					hit.RegisterCallback<ClickEvent>(_ => Go(to, true));
					_nav.Add(hit);
				}
				return;
			}

			var page = _book.Page(_current);
			// Only the page being read and the pages above it are open. Pages under any other page
			// stay folded, and only one level under a group page is listed.
			var open = new HashSet<string>(StringComparer.Ordinal);
			for (var p = page; p != null; p = _book.Page(p.Up))
			{
				open.Add(p.Id);
			}
			VisualElement here = null;
			foreach (var g in _book.Groups)
			{
				_nav.Add(BenchLook.Text(g.Title, "d-group"));
				foreach (var id in g.Pages)
				{
					var p = _book.Page(id);
					if (p == null)
					{
						continue;
					}
					var item = Item(p, 0);
					// The first row that matches the current page wins. A later duplicate is never
					// scrolled to.
					here ??= p.Id == _current ? item : null;
					if (!open.Contains(p.Id))
					{
						continue;
					}
					foreach (var under in _book.Under(p.Id))
					{
						var sub = Item(under, 1);
						here ??= under.Id == _current ? sub : null;
					}
				}
			}
			// The page you are reading is scrolled into view in its column.
			if (here != null)
			{
				var shown = here;
				_nav.schedule.Execute(() =>
				{
					// The column may have been rebuilt in the 20 ms since, and ScrollTo needs a
					// row that is still in it.
					if (_nav.contentContainer.Contains(shown))
					{
						_nav.ScrollTo(shown);
					}
				}).StartingIn(20);
			}
		}

		private VisualElement Item(DocPage p, int depth)
		{
			var row = BenchLook.Box("d-item");
			row.EnableInClassList("d-under", depth > 0);
			row.EnableInClassList("on", p.Id == _current);
			var title = BenchLook.Text(p.Title, "d-item-title");
			row.Add(title);
			if (depth == 0 && _book.Under(p.Id).Count > 0)
			{
				row.Add(BenchLook.Text(_book.Under(p.Id).Count.ToString(), "faint", "d-count"));
			}
			var id = p.Id;
			row.RegisterCallback<ClickEvent>(_ => Go(id, true));
			_nav.Add(row);
			return row;
		}

		#endregion

		#region A page

		private void Show(DocPage page)
		{
			_page.Clear();
			_anchors.Clear();

			// What it is filed under, then the pages above it.
			var trail = new StringBuilder(_book.GroupOf(page)?.Title ?? "");
			for (var up = _book.Page(page.Up); up != null; up = _book.Page(up.Up))
			{
				trail.Append("  ›  ").Append(Link(up.Id, up.Title));
			}
			_crumb.text = trail.ToString();

			var body = BenchLook.Box("d-body-in");
			body.Add(BenchLook.Strong(page.Title, "d-h1"));
			if (page.NodeId != null)
			{
				// So the name in the text is copyable, which it is in a description.
				var id = BenchLook.Text(page.NodeId, "mono", "faint", "d-nodeid");
				id.selection.isSelectable = true;
				body.Add(id);
			}
			foreach (var block in page.Blocks)
			{
				var el = Block(block, 0);
				if (el != null)
				{
					body.Add(el);
				}
			}

			var (prev, next) = _book.Around(page);
			var foot = BenchLook.Box("row", "d-foot");
			if (prev != null)
			{
				foot.Add(FootLink("‹  " + prev.Title, prev.Id));
			}
			foot.Add(BenchLook.Box("sp"));
			if (next != null)
			{
				foot.Add(FootLink(next.Title + "  ›", next.Id));
			}
			body.Add(foot);
			_page.Add(body);
		}

		private VisualElement FootLink(string text, string id)
		{
			var b = BenchLook.Btn(text, () => Go(id, true), null, "ghost");
			b.AddToClassList("d-footlink");
			return b;
		}

		private VisualElement Block(DocBlock b, int depth)
		{
			switch (b.Kind)
			{
				case "h2":
				case "h3":
					var h = Words(b.Spans, "d-" + b.Kind);
					if (b.Anchor != null)
					{
						// A later heading with the same anchor replaces the earlier one. Only the
						// last is scrolled to.
						_anchors[b.Anchor] = h;
					}
					return h;
				case "p":
					return Words(b.Spans, "d-p");
				case "note":
					var note = BenchLook.Box("d-note");
					note.Add(Words(b.Spans, "d-p"));
					return note;
				case "ul":
				case "ol":
					return List(b, depth);
				case "code":
					return Code(b);
				case "table":
					return Table(b);
				case "facts":
					return Facts(b);
				case "pic":
					return Picture(b);
				case "node":
					// A node reference states nothing: it draws what is current.
					return NodePicture(b.Ref);
				case "graph":
					return GraphPicture(b);
				case "pins":
					return Pins(b);
				case "rows":
					return Rows(b);
				default:
					return null;
			}
		}

		/// <summary>
		/// A run of text whose links open inside the docs (`gettingStarted`,
		/// `nodes.foreach#pins`) and whose `code` spans use the code colour. A link
		/// that starts with `http` is opened through Unity instead.
		/// </summary>
		private Label Words(List<DocSpan> spans, string kind)
		{
			var l = new Label(Rich(spans));
			l.AddToClassList(kind);
			l.enableRichText = true;
			// Headings are set in the semi-bold face.
			if (kind == "d-h2" || kind == "d-h3")
			{
				l.style.unityFontDefinition = new StyleFontDefinition(BenchLook.Semi);
			}
			l.RegisterCallback<PointerUpLinkTagEvent>(e => Follow(e.linkID));
			l.RegisterCallback<PointerOverLinkTagEvent>(e =>
				l.tooltip = e.linkID.StartsWith("http", StringComparison.Ordinal) ? e.linkID : "");
			return l;
		}

		private void Follow(string link)
		{
			if (link.StartsWith("http", StringComparison.Ordinal))
			{
				Application.OpenURL(link);
				return;
			}
			Go(link, true);
		}

		/// <summary>The rich text for a run: bold and italic spans, links made into
		/// links, code spans in the code colour.</summary>
		public static string Rich(List<DocSpan> spans)
		{
			var sb = new StringBuilder();
			if (spans == null)
			{
				return "";
			}
			foreach (var s in spans)
			{
				// Escaping comes first, so the tags added below are the only tags read from the
				// span.
				var text = Escape(s.Text);
				// A link goes last, around the rest, and is underlined, so it reads
				// as something you can click.
				if (s.Code)
				{
					text = "<mark=#ffffff10><color=" + CodeColour + ">" + text + "</color></mark>";
				}
				if (s.Bold)
				{
					text = "<b>" + text + "</b>";
				}
				if (s.Italic)
				{
					text = "<i>" + text + "</i>";
				}
				if (s.Link != null)
				{
					// The text is already escaped and tagged here, so Link must not escape it
					// again.
					text = Link(s.Link, text, false);
				}
				sb.Append(text);
			}
			return sb.ToString();
		}

		private static string Link(string to, string words, bool escape = true)
		{
			// Quotes are removed from the target because it sits inside a quoted attribute, and a
			// quote would end it early.
			return "<link=\"" + to.Replace("\"", "") + "\"><color=" + LinkColour + "><u>"
				+ (escape ? Escape(words) : words) + "</u></color></link>";
		}

		/// <summary>Keep rich text from reading a bracket in a pin name as a tag.
		/// `<noparse>` is the escape the rich text parser has.</summary>
		private static string Escape(string s)
		{
			// Text without '<' is left as it is, and null becomes empty.
			return !string.IsNullOrEmpty(s) && s.IndexOf('<') >= 0 ? "<noparse>" + s + "</noparse>" : s ?? "";
		}

		private VisualElement List(DocBlock b, int depth)
		{
			var list = BenchLook.Box("d-list");
			// Numbering restarts for each list. Nested blocks are drawn by Block one depth down
			// and keep their own count.
			var n = 1;
			foreach (var item in b.Items ?? new List<DocBlock>())
			{
				var row = BenchLook.Box("row", "d-li");
				row.Add(BenchLook.Text(b.Kind == "ol" ? (n++) + "." : "•", "dim", "d-mark"));
				var body = BenchLook.Box("grow");
				body.Add(Words(item.Spans, "d-p"));
				if (item.Items != null)
				{
					foreach (var sub in item.Items)
					{
						var el = Block(sub, depth + 1);
						if (el != null)
						{
							body.Add(el);
						}
					}
				}
				row.Add(body);
				list.Add(row);
			}
			return list;
		}

		private VisualElement Code(DocBlock b)
		{
			var box = BenchLook.Box("d-code");
			var head = BenchLook.Box("row", "d-code-head");
			head.Add(BenchLook.Text(b.Lang ?? "", "faint", "mono"));
			head.Add(BenchLook.Box("sp"));
			var text = b.Text ?? "";
			// Declared before it is assigned so the click handler can reach the button it belongs
			// to. The label goes back to "Copy" 1.2 s after a click.
			Button copy = null;
			copy = BenchLook.Btn("Copy", () =>
			{
				GUIUtility.systemCopyBuffer = text;
				copy.Q<Label>().text = "Copied";
				copy.schedule.Execute(() => copy.Q<Label>().text = "Copy").StartingIn(1200);
			}, "copy", "sm ghost");
			head.Add(copy);
			box.Add(head);
			var code = BenchLook.Text(text, "mono", "d-code-text");
			// Off, so code containing '<' shows as written and is copied as written.
			code.enableRichText = false;
			code.selection.isSelectable = true;
			box.Add(code);
			return box;
		}

		private VisualElement Table(DocBlock b)
		{
			var t = BenchLook.Box("d-table");
			for (var i = 0; i < b.Table.Count; i++)
			{
				var row = BenchLook.Box("row", "d-tr");
				// The first row is the header, and it is also set in the semi-bold face.
				row.EnableInClassList("d-th", i == 0);
				foreach (var cell in b.Table[i])
				{
					var c = Words(cell, "d-td");
					if (i == 0)
					{
						c.style.unityFontDefinition = new StyleFontDefinition(BenchLook.Semi);
					}
					row.Add(c);
				}
				t.Add(row);
			}
			return t;
		}

		private VisualElement Facts(DocBlock b)
		{
			var box = BenchLook.Box("d-facts");
			foreach (var row in b.Table)
			{
				var line = BenchLook.Box("row", "d-fact");
				// Each row needs at least one cell; the second cell, the value, is optional.
				line.Add(Words(row[0], "d-fact-name"));
				if (row.Count > 1)
				{
					line.Add(Words(row[1], "d-fact-value"));
				}
				box.Add(line);
			}
			return box;
		}

		/// <summary>
		/// A picture, drawn at no more than its own width, on a card with a frame. A
		/// small picture stretched across a wide column is a smear of it, so it is
		/// held at its natural size; a picture wider than the page is scaled to the page.
		/// </summary>
		private VisualElement Picture(DocBlock b)
		{
			var pic = _book.Picture(b.Ref);
			var box = BenchLook.Box("d-pic");
			var tex = Texture(pic);
			if (tex == null)
			{
				box.Add(BenchLook.Text("Picture missing: " + b.Ref, "faint"));
				return box;
			}
			var image = new Image { image = tex, scaleMode = ScaleMode.ScaleToFit };
			image.AddToClassList("d-pic-image");
			// Its height follows its width, so the card is the picture and no more.
			image.RegisterCallback<GeometryChangedEvent>(_ =>
			{
				// The drawn width is the column's width, capped at the texture's own. An 800×400
				// picture in a 600 px column is 600×300; in a 1000 px column it stays 800×400.
				var width = Mathf.Min(image.resolvedStyle.width, tex.width);
				// Before layout the width is not yet a real size, so the height is left alone
				// until it is.
				if (width > 1f)
				{
					image.style.height = width * tex.height / tex.width;
				}
			});
			image.RegisterCallback<ClickEvent>(_ => Whole(tex, b.Caption ?? pic.Caption));
			image.tooltip = "Click to see it whole";
			box.Add(image);
			var caption = b.Caption ?? pic.Caption;
			if (!string.IsNullOrEmpty(caption))
			{
				box.Add(BenchLook.Text(caption, "faint", "d-caption"));
			}
			return box;
		}

		private Texture2D Texture(DocPicture pic)
		{
			if (pic == null)
			{
				return null;
			}
			// Failures are cached too, as null. A missing or unreadable picture is tried once per
			// view, not on every page it appears on.
			if (_pictures.TryGetValue(pic.Id, out var tex))
			{
				return tex;
			}
			var raw = DocBundle.PictureBytes(pic);
			Texture2D made = null;
			if (raw != null)
			{
				// The 2×2 size is replaced by the loaded image's. The last argument marks it
				// non-readable, so its pixels live only on the GPU after loading.
				made = new Texture2D(2, 2, TextureFormat.RGBA32, false)
					{ filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
				if (!ImageConversion.LoadImage(made, raw, true))
				{
					// A texture that failed to load is destroyed here, because it would otherwise
					// never be released.
					UnityEngine.Object.Destroy(made);
					made = null;
				}
			}
			_pictures[pic.Id] = made;
			return made;
		}

		private void Whole(Texture2D tex, string caption)
		{
			var veil = BenchLook.Box("b-veil", "d-whole");
			var image = new Image { image = tex, scaleMode = ScaleMode.ScaleToFit };
			image.AddToClassList("d-whole-image");
			veil.Add(image);
			if (!string.IsNullOrEmpty(caption))
			{
				veil.Add(BenchLook.Text(caption, "dim", "d-caption"));
			}
			// Any press on the veil closes it, including a press on the picture itself.
			veil.RegisterCallback<PointerDownEvent>(_ => veil.RemoveFromHierarchy());
			(_root ?? this).Add(veil);
		}

		private void Drop()
		{
			// The cache is emptied as well, so docs attached again load their pictures afresh
			// rather than handing out destroyed textures.
			foreach (var tex in _pictures.Values)
			{
				if (tex != null)
				{
					UnityEngine.Object.Destroy(tex);
				}
			}
			_pictures.Clear();
		}

		/// <summary>
		/// A node as it stands: drawn back from its own definition, so its pins are
		/// the node's own. Nothing here describes the node, which is the point - a
		/// page that names a node cannot show a wrong one.
		/// </summary>
		private VisualElement NodePicture(string id)
		{
			GraphNodes.Ensure();
			var def = NodeCatalog.Find(id);
			if (def == null)
			{
				return null;
			}
			// One node at the origin: the node's own size is what `GraphDoc.BoxOf`
			// says, and the card is that plus room around it.
			var graph = new Graph();
			var node = new GraphNode { Id = "n1", Node = id, X = 0, Y = 0 };
			if (def.Grows != null)
			{
				// A node that grows is drawn with two of its growing pins.
				node.Pins = 2;
			}
			foreach (var p in def.Pins)
			{
				// A text default on an input that may not be shown is set to
				// nothing on the node.
				if (!p.Out && p.Default != null && p.Default.Type == JTokenType.String
					&& !ModShown.Content((string)p.Default))
				{
					node.Values[p.Name] = JValue.CreateNull();
				}
			}
			graph.Nodes.Add(node);
			var doc = new Flow.GraphDoc("docs", graph) { ReadOnly = true, Whose = "the docs" };
			var box = doc.BoxOf(node);
			// The card is the node's height plus 56, held between 90 and 420: a 200 px node gets
			// 256, a 20 px one gets 90, and a 500 px one gets 420.
			return Canvas(doc, Mathf.Clamp(box.height + 56f, 90f, 420f), false, null);
		}

		/// <summary>
		/// A graph from the library, opening at its `function`, or at its root.
		/// </summary>
		private VisualElement GraphPicture(DocBlock b)
		{
			// A reference is "graph" or "graph::function". Only the first "::" splits it.
			if (b.Ref == null || !_book.Graphs.TryGetValue(Split(b.Ref, out var function), out var path))
			{
				return null;
			}
			GraphNodes.Ensure();
			GraphLibrary.Ensure();
			var g = GraphFile.Read(path);
			if (g == null)
			{
				return null;
			}
			// Text values that may not be shown are taken off the graph.
			Unshown(g);
			var doc = new Flow.GraphDoc("docs", g) { ReadOnly = true, Whose = "the docs" };
			if (function != null)
			{
				// A function that isn't found leaves the graph at its root.
				var fn = g.FunctionNamed(function);
				if (fn != null)
				{
					doc.Enter(fn);
				}
			}
			return Canvas(doc, 380f, true, b.Caption);
		}

		private static void Unshown(Graph g)
		{
			// Every text value that may not be shown is removed from the nodes, in
			// the graph and in each of its functions.
			foreach (var node in g.Nodes)
			{
				// The keys are copied first, because removing from the values while walking them
				// would throw.
				foreach (var key in node.Values.Keys.ToList())
				{
					if (node.Values[key] is JValue v && v.Type == JTokenType.String
						&& !ModShown.Content((string)v))
					{
						node.Values.Remove(key);
					}
				}
			}
			foreach (var f in g.Functions)
			{
				Unshown(f.Body);
			}
		}

		private static string Split(string reference, out string function)
		{
			var cut = reference.IndexOf("::", StringComparison.Ordinal);
			function = cut >= 0 ? reference.Substring(cut + 2) : null;
			return cut >= 0 ? reference.Substring(0, cut) : reference;
		}

		/// <summary>
		/// A graph on the page, as it is, on a canvas of the given height without
		/// the editor's controls and minimap.
		/// </summary>
		private VisualElement Canvas(Flow.GraphDoc doc, float height, bool opens, string caption)
		{
			var box = BenchLook.Box("d-graph");
			var canvas = new Flow.GraphCanvas { Root = _root };
			canvas.AddToClassList("d-canvas");
			canvas.style.height = height;
			box.Add(canvas);
			// The graph editor's own controls and minimap belong to its window.
			canvas.Q(null, "f-controls")?.RemoveFromHierarchy();
			canvas.Q<Flow.MiniMap>()?.RemoveFromHierarchy();
			var cover = BenchLook.Box("d-cover");
			// Added after the canvas, so it lies over it.
			box.Add(cover);
			if (opens)
			{
				// One click opens the graph bigger.
				cover.tooltip = "Click to open it bigger";
				cover.RegisterCallback<ClickEvent>(_ => Bigger(doc, caption));
			}
			canvas.Open(doc);
			// A fixed height is known before layout, but a moment later it is fitted.
			canvas.schedule.Execute(() => canvas.Fit(false, 0.10f)).StartingIn(40);
			if (!string.IsNullOrEmpty(caption))
			{
				box.Add(BenchLook.Text(caption, "faint", "d-caption"));
			}
			return box;
		}

		/// <summary>
		/// The graph on a page, held up whole in a modal rather than held to a
		/// page's width.
		/// </summary>
		private void Bigger(Flow.GraphDoc doc, string caption)
		{
			var modal = new BenchModal(_root, string.IsNullOrEmpty(caption) ? "Graph" : caption,
				width: 1500);
			modal.Veil.Q(null, "b-modal")?.AddToClassList("d-bigger");
			// The modal's canvas opens the same document as the page's.
			var canvas = new Flow.GraphCanvas { Root = _root };
			canvas.AddToClassList("grow");
			// Held up whole, the canvas takes the room it has, and no less than
			// this height.
			canvas.style.minHeight = 640;
			modal.Body.Add(canvas);
			modal.Body.style.flexGrow = 1;
			canvas.Open(doc);
			canvas.schedule.Execute(() => canvas.Fit(false, 0.08f)).StartingIn(40);
			modal.Button("Close", modal.Close, "ghost");
		}

		private VisualElement Pins(DocBlock b)
		{
			var box = BenchLook.Box("d-pins");
			foreach (var p in b.Pins)
			{
				var row = BenchLook.Box("d-pin");
				// The pin's own head: its side, the dot in the colour it draws on a
				// node, its name, and what can be wired into it.
				var head = BenchLook.Box("row");
				head.Add(BenchLook.Text(p.Out ? "out" : "in", "faint", "mono", "d-pin-side"));
				var mark = new Flow.PinMark(new PinDef
				{
					Name = p.Name, Kind = Kind(p.Kind), Type = p.Type, Group = p.Group, Out = p.Out
				}) { Wired = true };
				mark.AddToClassList("d-pin-mark");
				head.Add(mark);
				// What the description calls the pin when there is a word for it; the
				// name it is called in a graph file is set after, not instead.
				head.Add(BenchLook.Strong(p.Title ?? p.Name, "d-pin-name"));
				if (p.Title != null && p.Title != p.Name)
				{
					head.Add(BenchLook.Text(p.Name, "faint", "mono", "d-pin-id"));
				}
				head.Add(BenchLook.Box("sp"));
				head.Add(BenchLook.Text(p.Words ?? "", "faint", "d-pin-kind"));
				row.Add(head);
				if (!string.IsNullOrEmpty(p.Tip))
				{
					row.Add(BenchLook.Text(p.Tip, "d-pin-tip"));
				}
				if (!string.IsNullOrEmpty(p.Default))
				{
					row.Add(BenchLook.Text("Starts as " + p.Default, "faint", "d-pin-tip"));
				}
				box.Add(row);
			}
			return box;
		}

		private static PinKind Kind(string name)
		{
			// An unknown or missing kind name draws as Any.
			return Enum.TryParse<PinKind>(name, out var k) ? k : PinKind.Any;
		}

		/// <summary>A contents table: a set of named things, a row that names a page
		/// opening it, and a row that names none shown as plain.</summary>
		private VisualElement Rows(DocBlock b)
		{
			var box = BenchLook.Box("d-rows");
			foreach (var r in b.Rows)
			{
				var row = BenchLook.Box("d-row");
				var head = BenchLook.Box("row");
				head.Add(BenchLook.Strong(r.Title, "d-row-title"));
				if (!string.IsNullOrEmpty(r.Tag))
				{
					head.Add(BenchLook.Text(r.Tag, "faint", "mono", "d-row-tag"));
				}
				row.Add(head);
				if (!string.IsNullOrEmpty(r.About))
				{
					row.Add(BenchLook.Text(r.About, "dim", "d-row-about"));
				}
				var id = r.Page;
				if (id != null)
				{
					row.RegisterCallback<ClickEvent>(_ => Go(id, true));
				}
				else
				{
					row.AddToClassList("d-row-plain");
				}
				box.Add(row);
			}
			return box;
		}

		#endregion
	}
}
