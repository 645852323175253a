/*
 * Turns a GraphDoc into one SVG string. Node and Graph each build a read-only GraphDoc and hand it
 * to Render: Node builds a one-node graph, and Graph parses a file and may enter one of its
 * functions. Render sizes the viewBox from the node bounds, widened by every wire route point. It
 * then writes layers back to front: background, optional dot pattern, notes, wire outlines, wire
 * colours, nodes. DrawNode picks a dot, pill, symbol or headed-box drawing, and Rows and Marks add
 * labels, inline value boxes and pin marks. Every coordinate passes through F, and every string
 * through Text, which escapes it with DocSite.Html and skips empty strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Modding.Bench.Flow;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Modding.Docs {
	/// <summary>
	///
	/// Draws a graph as an SVG for the documentation: laid out by GraphDoc and coloured
	/// by FlowLook (pins and wires by kind and declared type, notes, value boxes with
	/// object addresses shortened to their tail), optionally on a dotted grid canvas.
	///
	/// </summary>
	public static class DocGraphSvg {
		/// <summary>
		///
		/// One node on its own: its real shape, a fixed id and coordinates 0,0; swaps
		/// replace string defaults of its input pins with other values.
		///
		/// </summary>
		public static string Node(string nodeId, IReadOnlyDictionary<string, string> swaps = null) {
			NodeDef def = NodeCatalog.Find(nodeId, null, "game");
			// An id the catalog doesn't know yields an empty string, not an SVG, so callers must
			// be ready for "".
			if (def == null) {
				return "";
			}

			Graph tiny = new Graph();
			GraphNode gate = new GraphNode() {Id = "n1", Node = nodeId, X = 0, Y = 0};
			// Nodes whose definition has Grows set are given Pins = 2 before layout, so the
			// picture shows that count and not GraphNode's own default.
			if (def.Grows != null) {
				gate.Pins = 2;
			}

			if (swaps != null) {
				foreach (PinDef pin in def.Pins) {
					string alt;
					// Swaps match on the default's string value, not on the pin name. An input pin
					// whose default is "A", with swaps {"A": "B"}, gets Values[pin.Name] = "B".
					// Output pins and non-string defaults are never swapped.
					if (!pin.Out && pin.Default != null && pin.Default.Type == JTokenType.String &&
					    swaps.TryGetValue((string) pin.Default, out alt)) {
						gate.Values[pin.Name] = alt;
					}
				}
			}

			tiny.Nodes.Add(gate);
			// Single nodes get a tighter pad of 28 and no dotted grid.
			return Render(new GraphDoc("docs", tiny) {ReadOnly = true}, 28f, false);
		}

		/// <summary>
		///
		/// A whole graph file, or one function of it with that function's graph entered.
		///
		/// </summary>
		public static string Graph(string text, string function) {
			Graph graph = GraphFile.Read(text);
			if (graph == null) {
				return "";
			}

			GraphDoc view = new GraphDoc("docs", graph) {ReadOnly = true};
			// A function name the graph doesn't have is ignored, and the whole graph is drawn
			// instead.
			if (function != null) {
				GraphFunction def = graph.FunctionNamed(function);
				if (def != null) {
					view.Enter(def);
				}
			}

			return Render(view, 30f, true);
		}

		public static string Render(GraphDoc doc, float pad, bool grid) {
			Dictionary<object, List<Vector2>> routes = doc.Routes();
			Rect? found = doc.Bounds(false);
			// With no bounds there is nothing to frame, so the result is "", as for an unknown
			// node.
			if (found == null) {
				return "";
			}

			Rect box = found.Value;
			// Bounds covers the nodes only, but wires can bend outside them, so each route point
			// widens the box. A box with xMin 0 and a route point at x -40 ends with xMin -40.
			foreach (List<Vector2> route in routes.Values) {
				foreach (Vector2 point in route) {
					box = Rect.MinMaxRect(Math.Min(box.xMin, point.x), Math.Min(box.yMin, point.y),
						Math.Max(box.xMax, point.x), Math.Max(box.yMax, point.y));
				}
			}

			// Horizontally there are 6 more units on each side than pad. A box 0..200 by 0..100
			// with pad 30 gives x -36, y -30, width 272 and height 160.
			float x = box.xMin - pad - 6, y = box.yMin - pad;
			float width = box.width + 2 * pad + 12, height = box.height + 2 * pad;
			StringBuilder svg = new StringBuilder();
			svg.Append("<svg class=\"dg\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"").Append(F(x)).Append(' ')
				.Append(F(y)).Append(' ').Append(F(width)).Append(' ').Append(F(height)).Append("\" width=\"")
				.Append(F(width)).Append("\" height=\"").Append(F(height)).Append("\" role=\"img\"");
			if (grid) {
				// The CSS min-width is two thirds of the width, rounded: a width of 272 gives
				// 179.52, which rounds to 180px.
				svg.Append(" style=\"min-width:").Append(F(Mathf.Round(width * 0.66f))).Append("px\"");
			}

			svg.Append('>');
			// A solid rectangle fills the whole viewBox so that the dot pattern and everything
			// after it sit on a dark field.
			svg.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" width=\"").Append(F(width))
				.Append("\" height=\"").Append(F(height)).Append("\" fill=\"#15171a\"/>");
			if (grid) {
				// The pattern id mixes the graph name, node count and width, so several SVGs on
				// one page are less likely to share an id. A hash collision is still possible.
				string pattern = "dots" + Math.Abs((doc.Graph.Name + doc.Graph.Nodes.Count + width).GetHashCode());
				svg.Append("<defs><pattern id=\"").Append(pattern).Append("\" width=\"20\" height=\"20\" patternUnits=\"userSpaceOnUse\"><rect width=\"1.2\" height=\"1.2\" fill=\"#2a2e34\"/></pattern></defs>");
				svg.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" width=\"")
					.Append(F(width)).Append("\" height=\"").Append(F(height)).Append("\" fill=\"url(#")
					.Append(pattern).Append(")\"/>");
			}

			// Notes are drawn first so they sit behind wires and nodes.
			foreach (GraphNote note in doc.Graph.Notes) {
				Note(svg, note);
			}

			// Wires are collected first so that every outline is drawn before any coloured stroke.
			// In a single pass, a later wire's dark outline would cut through an earlier wire's
			// colour where they cross.
			List<(List<Vector2> Route, string Colour, float Width)> drawn = new List<(List<Vector2> Route, string Colour, float Width)>();
			foreach (Wire wire in doc.Graph.Wires) {
				List<Vector2> route;
				// Wires with no route, or with fewer than two points, are left out.
				if (routes.TryGetValue(wire, out route) && route.Count >= 2) {
					// The colour comes from the pin the wire leaves. If that pin can't be
					// resolved, the wire is coloured as Any with no type. Exec wires are 3 wide,
					// others 2.
					PinDef pin = doc.PinOf(wire.From, wire.Out, true);
					PinKind kind = pin != null ? pin.Kind : PinKind.Any;
					drawn.Add((route, Hex(FlowLook.Wire(kind, pin != null ? pin.Type : null)), kind == PinKind.Exec ? 3f : 2f));
				}
			}

			foreach ((List<Vector2> Route, string Colour, float Width) item in drawn) {
				// The outline uses the background colour and is 2 wider, leaving a 1-unit gap on
				// each side of the coloured stroke.
				Polyline(svg, item.Route, "#15171a", item.Width + 2, 1f);
			}

			foreach ((List<Vector2> Route, string Colour, float Width) item in drawn) {
				Polyline(svg, item.Route, item.Colour, item.Width, 1f);
			}

			// Nodes go last so they cover the wire ends.
			foreach (GraphNode node in doc.Graph.Nodes) {
				DrawNode(svg, doc, node);
			}

			svg.Append("</svg>");
			return svg.ToString();
		}

		private static void Note(StringBuilder sb, GraphNote n) {
			string colour = Hex(FlowLook.NoteColour(n.Colour));
			sb.Append("<g class=\"dg-note\"><rect x=\"").Append(F(n.X)).Append("\" y=\"").Append(F(n.Y))
				.Append("\" width=\"").Append(F(n.W)).Append("\" height=\"").Append(F(n.H)).Append("\" fill=\"")
				.Append(colour).Append("\" fill-opacity=\"0.09\" stroke=\"").Append(colour)
				.Append("\" stroke-opacity=\"0.45\"/>");
			sb.Append("<rect x=\"").Append(F(n.X)).Append("\" y=\"").Append(F(n.Y)).Append("\" width=\"")
				.Append(F(n.W)).Append("\" height=\"24\" fill=\"").Append(colour).Append("\" fill-opacity=\"0.18\"/>");
			// Only the first line of the note text is shown, clipped to the note width less 20 for
			// padding.
			string firstLine = (n.Text ?? "").Split('\n')[0];
			Text(sb, n.X + 10, n.Y + 16, Clip(firstLine, n.W - 20, 11), 11, "#c9ccd2", "start", false);
			sb.Append("</g>");
		}

		private static void Polyline(StringBuilder sb, List<Vector2> route, string colour, float width, float opacity) {
			sb.Append("<polyline fill=\"none\" stroke=\"").Append(colour).Append("\" stroke-width=\"").Append(F(width))
				.Append("\" stroke-linejoin=\"round\" points=\"");
			foreach (Vector2 p in route) {
				sb.Append(F(p.x)).Append(',').Append(F(p.y)).Append(' ');
			}

			sb.Append('"');
			// At full opacity the attribute is left out; every caller here passes 1.
			if (opacity < 1) {
				sb.Append(" opacity=\"").Append(F(opacity)).Append('"');
			}

			sb.Append("/>");
		}

		private static void DrawNode(StringBuilder sb, GraphDoc doc, GraphNode n) {
			NodeDef def = doc.DefOf(n);
			NodeShape shape = doc.ShapeOf(n);
			float x = n.X, y = n.Y;
			// A node that is Off is drawn with its whole group at 45% opacity.
			sb.Append("<g class=\"dg-node\"").Append(n.Off ? " opacity=\"0.45\"" : "").Append('>');
			// A dot shape is a single radius-5 circle centred in the shape. It takes its colour
			// from the first pin (exec pins use the Run colour), or grey when there are no pins.
			// It has no title, rows or marks.
			if (shape.Dot) {
				PinDef dot = shape.Pins.Count > 0 ? shape.Pins[0].Pin : null;
				string colour = dot == null ? "#9aa0a8" : Hex(dot.IsExec ? FlowLook.Run : FlowLook.Kind(dot.Kind, dot.Type));
				sb.Append("<circle cx=\"").Append(F(x + shape.W / 2)).Append("\" cy=\"").Append(F(y + shape.H / 2))
					.Append("\" r=\"5\" fill=\"").Append(colour).Append("\"/></g>");
				return;
			}

			// The shadow is offset 3 units down and drawn before the body. It is rounded like the
			// body when the node is a pill.
			sb.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y + 3)).Append("\" width=\"")
				.Append(F(shape.W)).Append("\" height=\"").Append(F(shape.H))
				.Append("\" fill=\"#000\" opacity=\"0.28\"").Append(shape.Pill ? " rx=\"" + F(shape.H / 2) + "\"" : "").Append("/>");
			if (shape.Pill) {
				// A pill takes the colour of its first output pin, else its first pin, else grey.
				PinDef main = shape.Pins.Find(s => s.Out).Pin ?? (shape.Pins.Count > 0 ? shape.Pins[0].Pin : null);
				string colour = main == null ? "#9aa0a8" : Hex(FlowLook.Kind(main.Kind, main.Type));
				sb.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" width=\"").Append(F(shape.W))
					.Append("\" height=\"").Append(F(shape.H)).Append("\" rx=\"").Append(F(shape.H / 2))
					.Append("\" fill=\"").Append(colour).Append("\" fill-opacity=\"0.22\" stroke=\"").Append(colour)
					.Append("\" stroke-opacity=\"0.8\"/>");
				Text(sb, x + shape.W / 2, y + shape.H / 2 + 4, shape.Title, 12, "#e6e8eb", "middle", true);
				Marks(sb, doc, n, shape);
				sb.Append("</g>");
				return;
			}

			// Symbol nodes centre a large glyph in the area right of SymbolLeft, with no header or
			// rows. With W 120 and SymbolLeft 40, the glyph centres at x + 80.
			bool symbolic = shape.Symbol != null;
			sb.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" width=\"").Append(F(shape.W))
				.Append("\" height=\"").Append(F(shape.H)).Append("\" fill=\"")
				.Append(symbolic ? "#262a31" : "#20242a").Append("\" stroke=\"#3a3f47\"/>");
			if (symbolic) {
				float labelX = shape.W - shape.SymbolLeft;
				Text(sb, x + shape.SymbolLeft + labelX / 2, y + shape.H / 2 + 8, shape.Symbol, 22, "#e6e8eb", "middle", true);
			} else {
				// Ids starting "fn/" get the function header colour, except the "fn/in" and
				// "fn/out" nodes.
				bool function = def != null && def.Id.StartsWith("fn/", StringComparison.Ordinal) &&
				                def.Id != "fn/in" && def.Id != "fn/out";
				string head = Hex(FlowLook.Head(def != null ? def.Role : NodeRole.Flow, function, true));
				// The header band is inset by half a unit so it stays inside the body's 1-unit
				// stroke.
				sb.Append("<rect x=\"").Append(F(x + 0.5f)).Append("\" y=\"").Append(F(y + 0.5f)).Append("\" width=\"")
					.Append(F(shape.W - 1)).Append("\" height=\"").Append(F(29.5f))
					.Append("\" fill=\"").Append(head).Append("\"/>");
				float nameX = x + 10;
				// Action nodes get a small triangle before the name, and the name moves 12 units
				// right to clear it.
				if (def != null && def.Role == NodeRole.Action) {
					sb.Append("<path d=\"M").Append(F(x + 10)).Append(' ').Append(F(y + 10)).Append(" l7 5 l-7 5 z\" fill=\"#e2e5e9\"/>");
					nameX += 12;
				}

				Text(sb, nameX, y + 19.5f, shape.Title, 12, "#eceef1", "start", true);
				if (shape.Field) {
					// Field nodes show the stored "expression" in a box on the first row. If it is
					// missing or not a string, the box is empty.
					float fieldY = y + NodeLayout.RowMiddle(0);
					string expr = n.Values.TryGetValue("expression", out JToken e) && e.Type == JTokenType.String ? (string) e : "";
					sb.Append("<rect x=\"").Append(F(x + 10)).Append("\" y=\"").Append(F(fieldY - 10)).Append("\" width=\"")
						.Append(F(shape.W - 20)).Append("\" height=\"20\" fill=\"#141619\" stroke=\"#373c43\"/>");
					Text(sb, x + 16, fieldY + 4, Clip(expr, shape.W - 32, 11), 11, "#d6d9de", "start", false, true);
				}

				if (NodeLayout.ShowsSide(def)) {
					// The side chip is right-aligned inside the header, 10 units from the edge.
					Text(sb, x + shape.W - 10, y + 19, NodeLayout.ChipText(def.Side), 10, "#8a909a", "end", false, true);
				}

				Rows(sb, doc, n, shape, def);
			}

			Marks(sb, doc, n, shape);
			sb.Append("</g>");
		}

		private static void Rows(StringBuilder sb, GraphDoc doc, GraphNode n, NodeShape shape, NodeDef def) {
			foreach (PinSpot spot in shape.Pins) {
				float cy = n.Y + spot.Handle.y;
				string label = NodeLayout.Label(spot.Pin);
				if (spot.Out) {
					if (shape.Field) {
						// Outputs of field nodes show a type word: Int gives "= whole number",
						// Float "= number", Bool "= yes or no", and any other kind its lowercased
						// enum name.
						label = "= " + (spot.Pin.Kind == PinKind.Int
							? "whole number"
							: spot.Pin.Kind == PinKind.Float
								? "number"
								: spot.Pin.Kind == PinKind.Bool
									? "yes or no"
									: spot.Pin.Kind.ToString().ToLowerInvariant());
					}

					Text(sb, n.X + shape.W - 16, cy + 4, label, 12, "#aab0b8", "end", false);
				} else {
					float labelX = n.X + 16;
					Text(sb, labelX, cy + 4, label, 12, "#aab0b8", "start", false);
					// A value box is drawn only for non-exec inputs that are not wired, and only
					// when ValueWidth is positive. The box starts after the measured label, plus a
					// 6-unit gap when the pin is Named.
					if (!spot.Pin.IsExec && !doc.Wired(n.Id, spot.Pin.Name, false)) {
						float vw = NodeLayout.ValueWidth(spot.Pin, def);
						if (vw > 0) {
							float boxX = labelX + FlowText.Width(label, 12, FlowText.Face.Regular) + (NodeLayout.Named(spot.Pin) ? 6 : 0);
							Box(sb, n, spot.Pin, boxX, cy, vw);
						}
					}
				}
			}
		}

		private static void Box(StringBuilder sb, GraphNode n, PinDef pin, float bx, float y, float vw) {
			// A value stored on the node wins over the pin's default.
			JToken raw = n.Values.TryGetValue(pin.Name, out JToken stored) ? stored : pin.Default;
			if (pin.Kind == PinKind.Bool) {
				// The checkbox is filled only for a JSON boolean true; a string such as "true"
				// draws an empty box.
				bool on = raw != null && raw.Type == JTokenType.Boolean && (bool) raw;
				sb.Append("<rect x=\"").Append(F(bx)).Append("\" y=\"").Append(F(y - 7)).Append("\" width=\"14\" height=\"14\" fill=\"")
					.Append(on ? "#d6d9de" : "#141619").Append("\" stroke=\"#4a5058\"/>");
				return;
			}

			string text = raw == null || raw.Type == JTokenType.Null
				? ""
				: raw.Type == JTokenType.String ? (string) raw : raw.ToString(Newtonsoft.Json.Formatting.None);
			// Object pins, and Any pins whose text Address.Looks accepts, keep only what follows
			// the last '/' or '.': "a/b.c" shows as "c".
			if (pin.Kind == PinKind.Object || (pin.Kind == PinKind.Any && Address.Looks(text))) {
				int bar = Math.Max(text.LastIndexOf('/'), text.LastIndexOf('.'));
				text = bar >= 0 ? text.Substring(bar + 1) : text;
			}

			sb.Append("<rect x=\"").Append(F(bx)).Append("\" y=\"").Append(F(y - 9)).Append("\" width=\"").Append(F(vw))
				.Append("\" height=\"18\" fill=\"#141619\" stroke=\"#373c43\"/>");
			// Int and Float values are right-aligned in their box; all others are left-aligned.
			bool right = pin.Kind == PinKind.Int || pin.Kind == PinKind.Float;
			Text(sb, right ? bx + vw - 5 : bx + 5, y + 4, Clip(text, vw - 10, 11), 11, "#d6d9de", right ? "end" : "start", false, true);
		}

		private static void Marks(StringBuilder sb, GraphDoc doc, GraphNode n, NodeShape shape) {
			float r = NodeLayout.MarkRadius;
			foreach (PinSpot spot in shape.Pins) {
				float cx = n.X + spot.Handle.x, cy = n.Y + spot.Handle.y;
				// A wired pin's mark is filled with the pin colour; an unwired one stays hollow on
				// the body colour.
				bool filled = doc.Wired(n.Id, spot.Pin.Name, spot.Out);
				string colour = Hex(spot.Pin.IsExec ? FlowLook.Run : FlowLook.Kind(spot.Pin.Kind, spot.Pin.Type));
				string fill = filled ? colour : "#20242a";
				PinMark.Shapes form = PinMark.ShapeOf(spot.Pin);
				switch (form) {
					case PinMark.Shapes.Arrow:
						sb.Append("<path d=\"M").Append(F(cx - r * 0.8f)).Append(' ').Append(F(cy - r)).Append(" L").Append(F(cx + r)).Append(' ').Append(F(cy))
							.Append(" L").Append(F(cx - r * 0.8f)).Append(' ').Append(F(cy + r)).Append(" Z\" fill=\"").Append(fill)
							.Append("\" stroke=\"").Append(colour).Append("\" stroke-width=\"2\" stroke-linejoin=\"round\"/>");
						break;
					case PinMark.Shapes.Grid:
						for (int gx = 0; gx < 3; gx++) {
							for (int gy = 0; gy < 3; gy++) {
								// The grid is 3 by 3 squares of size 0.55r, stepped 0.7r apart.
								// Unwired pins skip the centre square, so they show 8 squares
								// instead of 9.
								if (!filled && gx == 1 && gy == 1) {
									continue;
								}

								sb.Append("<rect x=\"").Append(F(cx - r + gx * r * 0.7f)).Append("\" y=\"")
									.Append(F(cy - r + gy * r * 0.7f)).Append("\" width=\"").Append(F(r * 0.55f))
									.Append("\" height=\"").Append(F(r * 0.55f)).Append("\" fill=\"").Append(colour).Append("\"/>");
							}
						}

						break;
					case PinMark.Shapes.Diamond:
						sb.Append("<path d=\"M").Append(F(cx)).Append(' ').Append(F(cy - r)).Append(" L").Append(F(cx + r)).Append(' ').Append(F(cy))
							.Append(" L").Append(F(cx)).Append(' ').Append(F(cy + r)).Append(" L").Append(F(cx - r)).Append(' ').Append(F(cy))
							.Append(" Z\" fill=\"").Append(fill).Append("\" stroke=\"").Append(colour).Append("\" stroke-width=\"2\"/>");
						break;
					default:
						sb.Append("<circle cx=\"").Append(F(cx)).Append("\" cy=\"").Append(F(cy)).Append("\" r=\"").Append(F(r - 1))
							.Append("\" fill=\"").Append(fill).Append("\" stroke=\"").Append(colour).Append("\" stroke-width=\"2\"/>");
						break;
				}
			}
		}

		private static void Text(StringBuilder sb, float x, float y, string words, float size, string colour, string anchor, bool semi, bool mono = false) {
			if (string.IsNullOrEmpty(words)) {
				return;
			}

			sb.Append("<text x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" font-size=\"").Append(F(size))
				.Append("\" fill=\"").Append(colour).Append('"');
			// "start" is SVG's default anchor, so it is not written. Mono wins over semi when
			// picking the CSS class.
			if (anchor != "start") {
				sb.Append(" text-anchor=\"").Append(anchor).Append('"');
			}

			sb.Append(mono ? " class=\"dg-m\"" : semi ? " class=\"dg-s\"" : "").Append('>').Append(DocSite.Html(words)).Append("</text>");
		}

		/// <summary>
		/// Width is always measured with the Regular face. Characters are dropped from the end one
		/// at a time, with "…" added, until the text fits: "abcdef" tries "abcde…", then "abcd…",
		/// and so on. If even one character plus "…" is too wide, the result is "".
		/// </summary>
		private static string Clip(string words, float width, float size) {
			if (string.IsNullOrEmpty(words) || FlowText.Width(words, size, FlowText.Face.Regular) <= width) {
				return words;
			}

			for (int i = words.Length - 1; i > 0; i--) {
				string cut = words.Substring(0, i) + "…";
				if (FlowText.Width(cut, size, FlowText.Face.Regular) <= width) {
					return cut;
				}
			}

			return "";
		}

		public static string Hex(Color c) {
			// Each channel is clamped to 0..1, scaled to 255 and rounded to even at the midpoint,
			// so 0.5 gives 127.5, which becomes 128 ("80"). Alpha is dropped.
			int red = (int) Math.Round(Mathf.Clamp01(c.r) * 255);
			int green = (int) Math.Round(Mathf.Clamp01(c.g) * 255);
			int blue = (int) Math.Round(Mathf.Clamp01(c.b) * 255);
			return "#" + red.ToString("x2") + green.ToString("x2") + blue.ToString("x2");
		}

		/// <summary>
		/// Rounds to one decimal and drops a trailing ".0", so 12.34 gives "12.3" and 5 gives "5".
		/// The invariant culture keeps the decimal point a '.' in any locale.
		/// </summary>
		private static string F(float v) => Math.Round(v, 1).ToString("0.#", Inv);
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	}
}
