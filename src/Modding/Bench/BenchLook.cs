/*
 * Builds the bench's UI Toolkit look: a PanelSettings, a stylesheet and fonts, plus small factory
 * methods that create elements carrying the class names the stylesheet styles. Callers create a
 * panel with Panel, call Dress on its root, then assemble controls from Box, Text, Btn, Seg,
 * Field, Section and Prop. Fonts load from Resources on first use and are cached in static fields;
 * when a font is missing, font definitions are simply left unset. Icon draws named line glyphs
 * with Painter2D in the element's resolved text colour and repaints when its styles resolve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{

/// <summary>
/// One UI toolkit, one set of primitives, one look. The bench has its own PanelSettings,
/// theme and font, so reskinning it is one place, not fifty.
/// </summary>
public static class BenchLook
{
	/// <summary>
	/// Null until first read, and they stay null if the resource is absent, so the load is retried
	/// on every later read.
	/// </summary>
	static Font _inter, _semi, _mono;

	/// <summary>
	/// Unity's overloaded != also treats a destroyed font as null, so a destroyed font is loaded
	/// again.
	/// </summary>
	public static Font Inter => _inter != null ? _inter : (_inter = Resources.Load<Font>("Bench/Fonts/Inter-Regular"));
	public static Font Semi => _semi != null ? _semi : (_semi = Resources.Load<Font>("Bench/Fonts/Inter-SemiBold"));
	public static Font Mono => _mono != null ? _mono : (_mono = Resources.Load<Font>("Bench/Fonts/JetBrainsMono-Regular"));

	/// <summary>A panel with the bench theme, sorted above the game and scaled up on tall screens.</summary>
	public static PanelSettings Panel()
	{
		// Each call creates a new PanelSettings asset, which belongs to the caller.
		var ps = ScriptableObject.CreateInstance<PanelSettings>();
		ps.name = "Mod bench";
		ps.themeStyleSheet = Resources.Load<ThemeStyleSheet>("Bench/BenchTheme");
		ps.scaleMode = PanelScaleMode.ConstantPixelSize;
		// The scale is read once, when the panel is created: a height of 2160 gives 2, 1440 gives
		// 1.5, and 1080 gives 1. Later window resizes do not change it.
		ps.scale = Screen.height >= 2000 ? 2f : Screen.height >= 1400 ? 1.5f : 1f;
		// Panels with a higher sorting order draw on top, so this panel sits above panels that use
		// lower values.
		ps.sortingOrder = 5000f;
		// With clearing off, the panel does not wipe the frame, so whatever is rendered beneath
		// stays visible.
		ps.clearColor = false;
		// dynamicAtlasSettings is a struct, so it is copied, edited and assigned back; an edit
		// made through the property alone would not be stored.
		var atlas = ps.dynamicAtlasSettings;
		// A maximum sub-texture size of 1 keeps almost every texture out of the dynamic atlas.
		atlas.maxSubTextureSize = 1;
		ps.dynamicAtlasSettings = atlas;
		return ps;
	}

	/// <summary>Give a panel the stylesheet and font.</summary>
	public static void Dress(VisualElement root)
	{
		root.styleSheets.Add(Resources.Load<StyleSheet>("Bench/Bench"));
		root.AddToClassList("bench");
		// The font is set inline on the root, so descendants inherit Inter unless they set a font
		// of their own, as Text does for mono and strong labels.
		if (Inter != null) root.style.unityFontDefinition = new StyleFontDefinition(Inter);
	}

	// ── builders every control and panel is made of ──────────────────────

	public static VisualElement Box(params string[] classes)
	{
		var e = new VisualElement();
		// With no classes, the result is a plain unstyled element.
		foreach (var c in classes) e.AddToClassList(c);
		return e;
	}

	public static Label Text(string text, params string[] classes)
	{
		var l = new Label(text);
		foreach (var c in classes) l.AddToClassList(c);
		// The font is chosen from the class list because an inline font overrides the inherited
		// Inter. "mono" wins over "strong": Text("x", "strong", "mono") gets the monospace font.
		if (Array.IndexOf(classes, "mono") >= 0 && Mono != null) l.style.unityFontDefinition = new StyleFontDefinition(Mono);
		else if (Array.IndexOf(classes, "strong") >= 0 && Semi != null) l.style.unityFontDefinition = new StyleFontDefinition(Semi);
		return l;
	}

	public static Label Strong(string text, params string[] classes)
	{
		// Appending "strong" makes Text pick the semi-bold font, unless "mono" is also among the
		// classes.
		var l = new List<string>(classes) { "strong" };
		return Text(text, l.ToArray());
	}

	public static void MonoFont(VisualElement e)
	{
		// Does nothing when the monospace font failed to load.
		if (Mono != null) e.style.unityFontDefinition = new StyleFontDefinition(Mono);
	}

	/// <summary>Button with optional leading icon and kind classes (primary, danger, ghost...). A button
	/// with no text gets the "icon" class.</summary>
	public static Button Btn(string text, Action click, string icon = null, string kinds = "")
	{
		// The button's own text stays empty; visible text is added as a child Label so it can be
		// ordered around the icon.
		var b = new Button(click) { text = "" };
		b.AddToClassList("b-btn");
		// Splitting on single spaces leaves empty pieces for doubled spaces; the length check
		// skips them.
		foreach (var k in kinds.Split(' ')) if (k.Length > 0) b.AddToClassList(k);
		// A dropdown keeps its glyph at the right edge, so text claims the middle (.b-btn.drop .b-label).
		bool drop = kinds.Contains("drop");
		// For ordinary buttons the icon comes before the label. For dropdowns the icon is added
		// last, at the right edge.
		if (icon != null && !drop) b.Add(new Icon(icon, 16));
		if (!string.IsNullOrEmpty(text))
		{
			var l = Text(text);
			if (drop) { l.style.flexGrow = 1; l.style.unityTextAlign = TextAnchor.MiddleLeft; }
			b.Add(l);
		}
		else b.AddToClassList("icon");
		if (icon != null && drop) b.Add(new Icon(icon, 16));
		return b;
	}

	/// <summary>A segmented control by hand, because toolkit RadioButtons draw their own radio circle
	/// and no amount of styling turns that off.</summary>
	public static VisualElement Seg(IReadOnlyList<string> options, int chosen, Action<int> pick)
	{
		var strip = Box("b-seg");
		// Every click handler captures this list. It is filled while the loop runs, so by the time
		// a click happens it holds every option.
		var all = new List<VisualElement>();
		for (int i = 0; i < options.Count; i++)
		{
			// Copies the loop index so each handler keeps its own position rather than the final
			// value of i.
			int at = i;
			var o = Box("b-seg-opt");
			if (i == 0) o.AddToClassList("first");
			o.Add(Text(options[i]));
			// If chosen is out of range (for example -1), no option starts marked.
			o.EnableInClassList("on", i == chosen);
			o.RegisterCallback<ClickEvent>(_ =>
			{
				// On a click, the "on" class moves to the clicked option before pick is called.
				// pick also fires when the option was already chosen.
				foreach (var a in all) a.EnableInClassList("on", a == all[at]);
				pick(at);
			});
			all.Add(o);
			strip.Add(o);
		}
		return strip;
	}

	public static TextField Field(string value, Action<string> done, bool multiline = false, bool mono = false)
	{
		// A null value becomes "". Because the value is set before the callback is registered,
		// done is not called for the initial value. isDelayed means done fires on Enter or loss of
		// focus, not on every keystroke.
		var f = new TextField { value = value ?? "", multiline = multiline, isDelayed = true };
		f.AddToClassList("b-input");
		if (multiline) f.AddToClassList("multiline");
		if (mono) MonoFont(f);
		f.RegisterValueChangedCallback(e => done(e.newValue));
		return f;
	}

	/// <summary>A bar above a region: title left, controls right.</summary>
	public static VisualElement Section(string title, VisualElement right = null)
	{
		// Only the header is built inside the section; callers add the body after it. The "sp" box
		// sits between the title and the right-hand controls.
		var s = Box("b-section");
		var head = Box("b-section-head");
		head.Add(Text(title));
		head.Add(Box("sp"));
		if (right != null) head.Add(right);
		s.Add(head);
		return s;
	}

	// ── tooltips and labelled rows ─────────

	public static T Tip<T>(this T e, string tip) where T : VisualElement { e.tooltip = tip; return e; }

	/// <summary>Marks a field as wrong, or takes the mark off.</summary>
	public static void Mark(VisualElement e, bool error) => e.EnableInClassList("error", error);

	/// <summary>
	/// Builds a row of label then value. The tooltip is set on the label only, not on the value
	/// element.
	/// </summary>
	public static VisualElement Prop(string label, VisualElement value, string tip = null)
	{
		var row = Box("b-prop");
		var l = Text(label);
		if (tip != null) l.tooltip = tip;
		row.Add(l);
		row.Add(value);
		return row;
	}

	// ── colour ────────────────────────────────────────────────────────────────

	public static Color Hex(string hex) =>
		ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;
}
/// <summary>
/// A small line icon picked by name, drawn on a 16-unit grid in the element's text colour
/// and scaled to its size.
/// </summary>
public sealed class Icon : VisualElement
{
	/// <summary>
	/// The name can change later through Name, which triggers a repaint; the size is fixed at
	/// construction.
	/// </summary>
	string _name;
	readonly float _size;
	public Icon(string name, float size = 16)
	{
		_name = name; _size = size;
		AddToClassList("b-icon");
		style.width = size; style.height = size;
		// Ignoring picking lets clicks pass through to the parent, such as the button that holds
		// the icon.
		pickingMode = PickingMode.Ignore;
		generateVisualContent += Draw;
		// Repainting after styles resolve makes the glyph follow colour changes, because Draw
		// reads resolvedStyle.color.
		RegisterCallback<CustomStyleResolvedEvent>(_ => MarkDirtyRepaint());
	}
	public string Name { get => _name; set { _name = value; MarkDirtyRepaint(); } }

	void Draw(MeshGenerationContext mgc)
	{
		var p = mgc.painter2D;
		// Glyphs are designed on a 16-unit grid. At size 24, k is 1.5, so the grid point (8, 8)
		// lands at (12, 12).
		float k = _size / 16f;
		Vector2 P(float x, float y) => new Vector2(x * k, y * k);

		void Path(float[] xy)
		{
			p.BeginPath(); p.MoveTo(P(xy[0], xy[1]));
			// Coordinates are read as x,y pairs starting after the first point; a trailing odd
			// value is ignored.
			for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
			p.Stroke();
		}
		void Closed(float[] xy)
		{
			p.BeginPath(); p.MoveTo(P(xy[0], xy[1]));
			for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
			// ClosePath adds the segment from the last point back to the first before stroking.
			p.ClosePath(); p.Stroke();
		}
		// Ring strokes a full circle outline, while Dot fills one.
		void Ring(float x, float y, float r) { p.BeginPath(); p.Arc(P(x, y), r * k, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke(); }
		void Dot(float x, float y, float r) { p.BeginPath(); p.Arc(P(x, y), r * k, Angle.Degrees(0), Angle.Degrees(360)); p.Fill(); }

		p.strokeColor = resolvedStyle.color;
		p.fillColor = resolvedStyle.color;
		// The line is 1.5 grid units wide, so it scales with the icon: 2.25 pixels at size 24.
		p.lineWidth = 1.5f * k;
		p.lineCap = LineCap.Round;
		p.lineJoin = LineJoin.Round;

		// A name with no matching case draws nothing and leaves the element blank.
		switch (_name)
		{
			// tools
			case "pen": Closed(new[] { 3, 13, 3.6f, 10.2f, 10.6f, 3.2f, 12.8f, 5.4f, 5.8f, 12.4f }); Path(new[] { 9.2f, 4.6f, 11.4f, 6.8f }); break;
			case "eraser": Closed(new[] { 2.5f, 10.5f, 8.5f, 4.5f, 12.5f, 8.5f, 8, 13f, 5, 13f }); Path(new[] { 5.6f, 7.4f, 9.6f, 11.4f }); Path(new[] { 8, 13f, 13.5f, 13f }); break;
			case "fill": Closed(new[] { 3, 8f, 7.5f, 3.5f, 12f, 8f, 7.5f, 12.5f }); Path(new[] { 3, 8f, 12f, 8f }); Dot(13.2f, 11.6f, 1.3f); break;
			case "pick": Path(new[] { 3f, 13f, 9f, 7f }); Closed(new[] { 8f, 6f, 10.5f, 3.5f, 12.5f, 5.5f, 10f, 8f }); Dot(3f, 13f, 0.9f); break;
			case "line": Path(new[] { 3.5f, 12.5f, 12.5f, 3.5f }); Dot(3.5f, 12.5f, 1.4f); Dot(12.5f, 3.5f, 1.4f); break;
			case "box": Closed(new[] { 3f, 3f, 13f, 3f, 13f, 13f, 3f, 13f }); break;
			case "mirror": Path(new[] { 8f, 2f, 8f, 4f }); Path(new[] { 8f, 6f, 8f, 10f }); Path(new[] { 8f, 12f, 8f, 14f }); Closed(new[] { 6f, 4.5f, 2f, 8f, 6f, 11.5f }); Closed(new[] { 10f, 4.5f, 14f, 8f, 10f, 11.5f }); break;
			case "grid": Closed(new[] { 2.5f, 2.5f, 13.5f, 2.5f, 13.5f, 13.5f, 2.5f, 13.5f }); Path(new[] { 6.2f, 2.5f, 6.2f, 13.5f }); Path(new[] { 9.8f, 2.5f, 9.8f, 13.5f }); Path(new[] { 2.5f, 6.2f, 13.5f, 6.2f }); Path(new[] { 2.5f, 9.8f, 13.5f, 9.8f }); break;
			case "guide": Ring(8f, 5f, 2.4f); Path(new[] { 4f, 14f, 4.6f, 9.6f, 8f, 8.6f, 11.4f, 9.6f, 12f, 14f }); break;
			case "grip": Ring(8f, 8f, 4.5f); Dot(8f, 8f, 1.6f); Path(new[] { 8f, 1.5f, 8f, 3.5f }); Path(new[] { 8f, 12.5f, 8f, 14.5f }); Path(new[] { 1.5f, 8f, 3.5f, 8f }); Path(new[] { 12.5f, 8f, 14.5f, 8f }); break;
			case "offgrip": Ring(8f, 8f, 4.5f); Ring(8f, 8f, 1.6f); break;
			case "edge": Path(new[] { 4f, 12f, 12f, 4f }); Closed(new[] { 2.2f, 10.6f, 10.6f, 2.2f, 13.8f, 5.4f, 5.4f, 13.8f }); break;
			case "undo": Path(new[] { 5f, 3.5f, 2.5f, 6f, 5f, 8.5f }); Path(new[] { 2.5f, 6f, 9.5f, 6f, 12.2f, 7.2f, 13.5f, 9.5f, 12.2f, 11.8f, 9.5f, 13f, 6, 13f }); break;
			case "redo": Path(new[] { 11f, 3.5f, 13.5f, 6f, 11f, 8.5f }); Path(new[] { 13.5f, 6f, 6.5f, 6f, 3.8f, 7.2f, 2.5f, 9.5f, 3.8f, 11.8f, 6.5f, 13f, 10, 13f }); break;
			case "plus": Path(new[] { 8f, 3f, 8f, 13f }); Path(new[] { 3f, 8f, 13f, 8f }); break;
			case "minus": Path(new[] { 3f, 8f, 13f, 8f }); break;
			case "x": Path(new[] { 4f, 4f, 12f, 12f }); Path(new[] { 12f, 4f, 4f, 12f }); break;
			case "picture": Closed(new[] { 2f, 3f, 14f, 3f, 14f, 13f, 2f, 13f }); Path(new[] { 2f, 11f, 6f, 7f, 9f, 10f, 11f, 8f, 14f, 11f }); Ring(10.5f, 6f, 1.3f); break;
			case "folder": Closed(new[] { 2f, 4f, 6.5f, 4f, 8f, 5.5f, 14f, 5.5f, 14f, 12.5f, 2f, 12.5f }); break;
			case "play": Closed(new[] { 5f, 3f, 13f, 8f, 5f, 13f }); break;
			case "save": Closed(new[] { 2.5f, 2.5f, 11.5f, 2.5f, 13.5f, 4.5f, 13.5f, 13.5f, 2.5f, 13.5f }); Path(new[] { 5f, 2.5f, 5f, 6f, 10.5f, 6f, 10.5f, 2.5f }); Path(new[] { 5f, 13.5f, 5f, 9.5f, 11f, 9.5f, 11f, 13.5f }); break;
			// The arc runs from 200 to 520 degrees, a 320-degree sweep that leaves a gap where the
			// arrowhead path sits.
			case "turn": p.BeginPath(); p.Arc(P(8, 8), 5 * k, Angle.Degrees(200), Angle.Degrees(520)); p.Stroke(); Path(new[] { 10.5f, 1.5f, 12.6f, 3.4f, 10.4f, 5.4f }); break;
			case "open": Path(new[] { 9f, 3f, 13f, 3f, 13f, 7f }); Path(new[] { 13f, 3f, 7.5f, 8.5f }); Path(new[] { 11f, 9.5f, 11f, 13f, 3f, 13f, 3f, 5f, 6.5f, 5f }); break;
			case "reload": p.BeginPath(); p.Arc(P(8, 8), 5 * k, Angle.Degrees(30), Angle.Degrees(320)); p.Stroke(); Path(new[] { 13.6f, 2.6f, 13f, 6f, 9.8f, 5f }); break;
			case "sword": Path(new[] { 5.5f, 10.5f, 13f, 3f, 13f, 5f, 6.5f, 11.5f }); Path(new[] { 3.5f, 8.5f, 7.5f, 12.5f }); Path(new[] { 2.5f, 13.5f, 5f, 11f }); break;
			case "armour": Closed(new[] { 4f, 3f, 6.5f, 2.5f, 8f, 4f, 9.5f, 2.5f, 12f, 3f, 13f, 7f, 11.5f, 7.5f, 11.5f, 13.5f, 4.5f, 13.5f, 4.5f, 7.5f, 3f, 7f }); break;
			case "anvil": Closed(new[] { 2f, 4.5f, 12.5f, 4.5f, 14f, 6f, 10.5f, 7.5f, 10.5f, 9.5f, 12f, 12.5f, 4f, 12.5f, 5.5f, 9.5f, 5.5f, 7.5f, 3f, 7f }); break;
			case "search": Ring(7f, 7f, 4f); Path(new[] { 10f, 10f, 13.5f, 13.5f }); break;
			case "chev": Path(new[] { 4.5f, 6.5f, 8f, 10f, 11.5f, 6.5f }); break;
			case "upload": Path(new[] { 8f, 10.5f, 8f, 2.5f }); Path(new[] { 5f, 5.5f, 8f, 2.5f, 11f, 5.5f }); Path(new[] { 2.5f, 9.5f, 2.5f, 13.5f, 13.5f, 13.5f, 13.5f, 9.5f }); break;
			case "grow": Path(new[] { 8f, 2.5f, 8f, 13.5f }); Path(new[] { 5.5f, 5.0f, 8f, 2.5f, 10.5f, 5.0f }); Path(new[] { 5.5f, 11.0f, 8f, 13.5f, 10.5f, 11.0f }); break;
			case "copy": Closed(new[] { 5.5f, 5.5f, 13.5f, 5.5f, 13.5f, 13.5f, 5.5f, 13.5f }); Path(new[] { 2.5f, 10.5f, 2.5f, 2.5f, 10.5f, 2.5f }); break;
			case "bolt": Path(new[] { 2.5f, 11f, 9f, 6.5f }); Closed(new[] { 9f, 4f, 13.5f, 6.5f, 9f, 9f }); Path(new[] { 2.5f, 6.5f, 5.5f, 6.5f }); break;
			case "sound": Closed(new[] { 2.5f, 6f, 5f, 6f, 8.5f, 3f, 8.5f, 13f, 5f, 10f, 2.5f, 10f }); p.BeginPath(); p.Arc(P(9, 8), 2.8f * k, Angle.Degrees(-50), Angle.Degrees(50)); p.Stroke(); p.BeginPath(); p.Arc(P(9, 8), 5.2f * k, Angle.Degrees(-50), Angle.Degrees(50)); p.Stroke(); break;
			case "trim": Path(new[] { 3f, 5.5f, 13f, 5.5f }); Path(new[] { 3f, 10.5f, 13f, 10.5f }); Path(new[] { 5.5f, 3f, 5.5f, 13f }); Path(new[] { 10.5f, 3f, 10.5f, 13f }); break;
			case "select": Path(new[] { 2.5f, 2.5f, 5.5f, 2.5f }); Path(new[] { 8f, 2.5f, 10.5f, 2.5f }); Path(new[] { 13.5f, 2.5f, 13.5f, 5.5f }); Path(new[] { 13.5f, 8f, 13.5f, 10.5f }); Path(new[] { 13.5f, 13.5f, 10.5f, 13.5f }); Path(new[] { 8f, 13.5f, 5.5f, 13.5f }); Path(new[] { 2.5f, 13.5f, 2.5f, 10.5f }); Path(new[] { 2.5f, 8f, 2.5f, 5.5f }); break;
			// Strokes a full ring, then fills the half from 90 to 270 degrees; closing the path
			// makes it a solid half-disc.
			case "shade": Ring(8f, 8f, 5.5f); p.BeginPath(); p.Arc(P(8, 8), 5.5f * k, Angle.Degrees(90), Angle.Degrees(270)); p.ClosePath(); p.Fill(); break;
			// Draws a 4 by 4 checkerboard of 8 dots, with centres at 3.5, 6.5, 9.5 and 12.5 on
			// each axis, keeping the cells where x + y is even.
			case "dither": for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) if (((x + y) & 1) == 0) Dot(3.5f + x * 3f, 3.5f + y * 3f, 1.05f); break;
			case "onion": Closed(new[] { 2.5f, 5.5f, 10.5f, 5.5f, 10.5f, 13.5f, 2.5f, 13.5f }); Path(new[] { 5.5f, 5.5f, 5.5f, 2.5f, 13.5f, 2.5f, 13.5f, 10.5f, 10.5f, 10.5f }); break;
			case "outline": Closed(new[] { 5.5f, 5.5f, 10.5f, 5.5f, 10.5f, 10.5f, 5.5f, 10.5f }); Closed(new[] { 2.5f, 2.5f, 13.5f, 2.5f, 13.5f, 13.5f, 2.5f, 13.5f }); break;
			case "eye": Closed(new[] { 1.5f, 8f, 4.5f, 4.8f, 8f, 3.8f, 11.5f, 4.8f, 14.5f, 8f, 11.5f, 11.2f, 8f, 12.2f, 4.5f, 11.2f }); Dot(8f, 8f, 1.8f); break;
			case "eyeoff": Path(new[] { 1.5f, 8f, 4.5f, 10.6f, 8f, 11.6f, 11.5f, 10.6f, 14.5f, 8f }); Path(new[] { 4.5f, 10.6f, 3.4f, 12.6f }); Path(new[] { 8f, 11.6f, 8f, 13.8f }); Path(new[] { 11.5f, 10.6f, 12.6f, 12.6f }); break;
			case "up": Path(new[] { 8f, 13f, 8f, 3f }); Path(new[] { 4.5f, 6.5f, 8f, 3f, 11.5f, 6.5f }); break;
			case "down": Path(new[] { 8f, 3f, 8f, 13f }); Path(new[] { 4.5f, 9.5f, 8f, 13f, 11.5f, 9.5f }); break;
			case "trash": Path(new[] { 2.5f, 4.5f, 13.5f, 4.5f }); Path(new[] { 6f, 4.5f, 6f, 2.5f, 10f, 2.5f, 10f, 4.5f }); Path(new[] { 4f, 4.5f, 4.8f, 13.5f, 11.2f, 13.5f, 12f, 4.5f }); break;
			case "merge": Path(new[] { 2.5f, 13.5f, 13.5f, 13.5f }); Path(new[] { 2.5f, 10.5f, 13.5f, 10.5f }); Path(new[] { 8f, 2f, 8f, 7.5f }); Path(new[] { 5.5f, 5.0f, 8f, 7.5f, 10.5f, 5.0f }); break;
			case "move": Path(new[] { 8f, 2f, 8f, 14f }); Path(new[] { 2f, 8f, 14f, 8f }); Path(new[] { 6f, 4f, 8f, 2f, 10f, 4f }); Path(new[] { 6f, 12f, 8f, 14f, 10f, 12f }); Path(new[] { 4f, 6f, 2f, 8f, 4f, 10f }); Path(new[] { 12f, 6f, 14f, 8f, 12f, 10f }); break;
		}
	}
}

}
