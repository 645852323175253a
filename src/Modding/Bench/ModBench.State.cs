/*
 * Holds the bench's shared state fields and static lookup tables, plus small helpers that keep the
 * pixel editor's tool bar, colour bar, status label and footer in step with the canvas and
 * project. Ink and Palette work as a pair: Ink stores the colour and then calls Palette, which
 * clears the colour bar and builds it again from the canvas. Rails shows or hides the grip and
 * edge tools depending on whether a weapon entry is open. Foot lets GraphFoot fill the footer
 * first and writes the canvas details only when it declines. The static tables link JSON group and
 * field names to the labels and hints shown for numbers, sounds and comparisons.
 */
using System.Collections.Generic;
using System;
using static Core.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;
using Modding.Graphs;
using Modding.Bench.Changes;
using Modding.Bench.Flow;
using Modding.Bench.Pick;
using UnityEngine;

namespace Modding.Bench;

public sealed partial class ModBench : MonoBehaviour
{
	/// <summary>
	/// Groups a kit, side, tuning and role flags, the same four values that _brainFacts holds.
	/// </summary>
	private sealed class KindPick
	{
		public string Kit;

		public string Side;

		public string Tuning;

		public Modding.Brains.BrainKind.Role Roles;
	}

	private sealed class Base
	{
		public string Name;

		public string Title;

		public string Group;

		public GameObject Prefab;

		public Sprite Look;
	}

	/// <summary>
	/// Lists each pin kind a variable can take, paired with the label shown for it; Exec, Enum and
	/// Any from SampleKinds are left out.
	/// </summary>
	private static readonly (PinKind Kind, string Label)[] VarKinds = new (PinKind, string)[9]
	{
		(PinKind.Bool, "Yes or no"),
		(PinKind.Int, "Whole number"),
		(PinKind.Float, "Number"),
		(PinKind.Text, "Text"),
		(PinKind.Vector, "Position"),
		(PinKind.Colour, "Colour"),
		(PinKind.Object, "Thing of the game"),
		(PinKind.List, "List"),
		(PinKind.Map, "Map")
	};

	/// <summary>
	/// Static, so it is shared by every bench instance.
	/// </summary>
	private static readonly Dictionary<string, Texture2D> BaseSheets = new Dictionary<string, Texture2D>();

	/// <summary>
	/// Shows Grip, OffGrip and Edge only when an entry is open, _weapon is set and OnShot is false;
	/// otherwise it hides them.
	/// </summary>
	private void Rails()
	{
		// For example, with a weapon entry open but OnShot true, rails is false and all three
		// buttons are hidden.
		bool rails = _entry != null && _weapon && !OnShot;
		foreach (PixelCanvas.Tool tool in new PixelCanvas.Tool[3]
		{
			PixelCanvas.Tool.Grip,
			PixelCanvas.Tool.OffGrip,
			PixelCanvas.Tool.Edge
		})
		{
			_tools[tool].style.display = rails ? DisplayStyle.Flex : DisplayStyle.None;
		}
		// When the buttons are hidden, the active tool must not stay on one of them, so it falls
		// back to Pen.
		if (!rails && _canvas.Current is PixelCanvas.Tool.Grip or PixelCanvas.Tool.OffGrip or PixelCanvas.Tool.Edge)
		{
			SetTool(PixelCanvas.Tool.Pen);
		}
	}

	/// <summary>
	/// Every colour choice comes through here except the live updates from the picker in Palette:
	/// it sets the ink, records the colour with BenchColour and rebuilds the bar.
	/// </summary>
	private void Ink(Color32 c)
	{
		_canvas.Ink = c;
		BenchColour.Remember(c);
		// Erase and Pick do not draw with the ink, so choosing a colour switches to Pen and the
		// next stroke uses that colour.
		if (_canvas.Current is PixelCanvas.Tool.Erase or PixelCanvas.Tool.Pick)
		{
			SetTool(PixelCanvas.Tool.Pen);
		}
		// Rebuilding refreshes the big swatch, the hex field and the "on" mark on the palette
		// swatches.
		Palette();
	}

	/// <summary>
	/// Clears _colours and adds, in order, the big swatch, the hex field, the darker and lighter
	/// buttons, a 14-pixel gap, the swatches from _canvas.Palette(32) and the brush selector; with
	/// no picture the bar stays empty.
	/// </summary>
	private void Palette()
	{
		_colours.Clear();
		if (_canvas.Picture == null)
		{
			return;
		}
		VisualElement big = BenchLook.Box("b-swatch", "big");
		big.style.backgroundColor = (Color)_canvas.Ink;
		big.tooltip = "The colour you draw with - click to pick another";
		_colours.Add(big);
		TextField hex = BenchLook.Field(ColorUtility.ToHtmlStringRGB(_canvas.Ink), delegate(string text)
		{
			// Accepts the hex with or without a leading '#', so "ff8800" becomes "#ff8800"; text
			// that does not parse is ignored and the ink stays as it was.
			if (ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out Color parsed))
			{
				Ink(parsed);
			}
		}, false, true);
		hex.AddToClassList("b-hex");
		_colours.Add(hex);
		big.RegisterCallback<ClickEvent>(_ =>
		{
			// The picker callback changes the ink, the big swatch and the hex text directly
			// without calling Ink, so nothing is recorded and the bar is not rebuilt on each
			// change; Palette is passed as the last argument.
			BenchColour.Show(_root, big, _canvas.Ink, delegate(Color32 c)
			{
				_canvas.Ink = c;
				big.style.backgroundColor = (Color)c;
				// SetValueWithoutNotify keeps the hex field's own handler from firing and calling
				// Ink again.
				hex.SetValueWithoutNotify(ColorUtility.ToHtmlStringRGB(c));
				if (_canvas.Current is PixelCanvas.Tool.Erase or PixelCanvas.Tool.Pick)
				{
					SetTool(PixelCanvas.Tool.Pen);
				}
			}, Palette);
		});
		// Both buttons pass the ink through PixelCanvas.Shade with -1 or +1 and then through Ink,
		// so the result is recorded and the bar is rebuilt.
		Button darker = BenchLook.Btn(null, () => Ink(Shade(_canvas.Ink, -1)), "minus", "sm ghost");
		darker.tooltip = "Darker";
		Button lighter = BenchLook.Btn(null, () => Ink(Shade(_canvas.Ink, 1)), "plus", "sm ghost");
		lighter.tooltip = "Lighter";
		_colours.Add(darker);
		_colours.Add(lighter);
		VisualElement gap = BenchLook.Box();
		gap.style.width = 14f;
		_colours.Add(gap);
		VisualElement swatches = BenchLook.Box("b-palette");
		foreach (Color32 colour in _canvas.Palette(32))
		{
			VisualElement swatch = BenchLook.Box("b-swatch");
			swatch.style.backgroundColor = (Color)colour;
			// Compares RGB only, so a swatch with the same RGB as the ink is marked even if its
			// alpha differs.
			swatch.EnableInClassList("on", colour.r == _canvas.Ink.r && colour.g == _canvas.Ink.g && colour.b == _canvas.Ink.b);
			swatch.tooltip = "#" + ColorUtility.ToHtmlStringRGB(colour);
			// Each click handler captures its own copy of the colour.
			Color32 at = colour;
			swatch.RegisterCallback<ClickEvent>(_ => Ink(at));
			swatches.Add(swatch);
		}
		_colours.Add(swatches);
		// The segment index starts at zero and the brush size at one: with size 2, index 1 is
		// selected, and clicking index 2 calls Brush(3).
		VisualElement brush = BenchLook.Seg(new string[3] { "1", "2", "3" }, _canvas.Size - 1, i => Brush(i + 1));
		brush.tooltip = "Brush: pixels across for the pencil, eraser, shade and dither ([ and ])";
		_colours.Add(brush);
	}

	private static Color32 Shade(Color32 c, int way)
	{
		return PixelCanvas.Shade(c, way);
	}

	/// <summary>
	/// With no project the label is blank; otherwise it reads Saved or Not saved, and the "unsaved"
	/// class follows the same flag.
	/// </summary>
	private void State()
	{
		if (_project == null)
		{
			_state.text = "";
			return;
		}
		_state.text = _project.Unsaved ? "Not saved" : "Saved";
		_state.EnableInClassList("unsaved", _project.Unsaved);
	}

	private void Foot()
	{
		// When GraphFoot returns true, the graph view owns the footer and none of the canvas text
		// below is written.
		if (GraphFoot())
		{
			return;
		}
		Vector2Int? hover = _canvas.Hover;
		if (hover.HasValue)
		{
			Vector2Int at = hover.Value;
			Color32? hoverColour = _canvas.HoverColour;
			// The hex part appears only when the hovered pixel has alpha above zero, so a
			// transparent pixel shows coordinates alone.
			string colour = hoverColour.HasValue && hoverColour.Value.a > 0 ? "   #" + ColorUtility.ToHtmlStringRGB(hoverColour.Value).ToLowerInvariant() : "";
			string cell = _canvas.CellName(at);
			// When cells exist but none lies under the cursor, it says "outside the cells"; with
			// no cells at all it adds nothing.
			string where = cell != null ? "   " + cell : (_canvas.Cells.Count > 0 ? "   outside the cells" : "");
			// For example, hovering at (3, 7) over opaque red inside a cell named "hand" gives "3,
			// 7   #ff0000   hand".
			_footPixel.text = at.x + ", " + at.y + colour + where;
		}
		else
		{
			_footPixel.text = "";
		}
		_footSize.text = _canvas.Picture != null ? _canvas.Width + " × " + _canvas.Height : "";
		_footZoom.text = _canvas.Picture != null ? _canvas.Zoom + "×" : "";
		// No problems leaves the text blank, one gives "1 problem", and three give "3 problems".
		_footProblems.text = _problems.Count == 1 ? "1 problem" : (_problems.Count > 1 ? _problems.Count + " problems" : "");
	}

	private void Toast(string text)
	{
		BenchToast.Say(_root, text);
	}

	/// <summary>
	/// Builds a modal with Cancel, a danger button for the first action and, only when second is
	/// given, a primary button; onSecond is called without a null check, so a second label needs an
	/// onSecond action as well.
	/// </summary>
	private void Ask(string title, string text, string first, Action onFirst, string second = null, Action onSecond = null)
	{
		BenchModal m = new BenchModal(_root, title, 460f);
		Label body = BenchLook.Text(text, "dim");
		body.style.whiteSpace = WhiteSpace.Normal;
		m.Body.Add(body);
		m.Button("Cancel", m.Close, "ghost");
		m.Button(first, delegate
		{
			// Each action button closes the modal before running its action, so the dialog is gone
			// by the time the action runs.
			m.Close();
			onFirst();
		}, "danger");
		if (second != null)
		{
			m.Button(second, delegate
			{
				m.Close();
				onSecond();
			}, "primary");
		}
	}

	/// <summary>
	/// Brain files are keyed case-insensitively; _brainUnsaved uses the same comparer, so a name
	/// looks up alike in both.
	/// </summary>
	private readonly Dictionary<string, Modding.Brains.BrainMods.File> _brainFiles = new Dictionary<string, Modding.Brains.BrainMods.File>(StringComparer.OrdinalIgnoreCase);

	private readonly HashSet<string> _brainUnsaved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Default facts used until others are set: the Bandit side, the highwayman kit, the Default
	/// tuning and no roles.
	/// </summary>
	private Modding.Brains.BrainKind.Facts _brainFacts = new Modding.Brains.BrainKind.Facts
	{
		Side = "Bandit",
		Kit = "highwayman",
		Tuning = "Default",
		Roles = Modding.Brains.BrainKind.Role.None
	};

	/// <summary>
	/// Keyed by a bool, so it holds at most two page numbers.
	/// </summary>
	private readonly Dictionary<bool, int> _listPages = new Dictionary<bool, int>();

	private readonly List<(string label, List<FieldNode> nodes)> _parts = new List<(string, List<FieldNode>)>();

	private readonly HashSet<string> _openFields = new HashSet<string>(StringComparer.Ordinal);

	private readonly Dictionary<JObject, List<string>> _checked = new Dictionary<JObject, List<string>>();

	private readonly Dictionary<string, Dictionary<string, RpWords.Key>> _rpKeys = new Dictionary<string, Dictionary<string, RpWords.Key>>(StringComparer.Ordinal);

	private readonly Dictionary<string, Overlay.WordsFile> _words = new Dictionary<string, Overlay.WordsFile>(StringComparer.Ordinal);

	/// <summary>
	/// Texts and _textsUnsaved both ignore case in their keys, so the two agree on which name is
	/// meant.
	/// </summary>
	private readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	private readonly HashSet<string> _textsUnsaved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	private readonly Dictionary<string, GraphDoc> _graphs = new Dictionary<string, GraphDoc>(StringComparer.OrdinalIgnoreCase);

	private readonly Dictionary<string, Viewport> _graphViews = new Dictionary<string, Viewport>(StringComparer.OrdinalIgnoreCase);

	private List<Arrange.Hit> _hits = new List<Arrange.Hit>();

	/// <summary>
	/// Starts at -1, before any index into _hits.
	/// </summary>
	private int _hitAt = -1;

	private readonly List<string> _ownFns = new List<string>();

	private readonly List<string> _neededFns = new List<string>();

	private readonly List<NodeDef> _ownDefs = new List<NodeDef>();

	private readonly List<NodeDef> _neededDefs = new List<NodeDef>();

	private readonly Dictionary<string, Graph> _fnsOnDisk = new Dictionary<string, Graph>(StringComparer.OrdinalIgnoreCase);

	private readonly Dictionary<string, GraphDoc> _readOnly = new Dictionary<string, GraphDoc>(StringComparer.Ordinal);

	private readonly List<(GraphDoc Doc, string Function)> _tabs = new List<(GraphDoc, string)>();

	private readonly List<RectInt> _bodyRects = new List<RectInt>();

	private float _baseScale = -1f;

	private float _lastAutosave = -1f;

	private readonly Dictionary<string, JObject> _dumps = new Dictionary<string, JObject>();

	private string _settingsSection = "graphs";

	/// <summary>
	/// The same group names appear as the first item of the number tables and as Measure.Group.
	/// </summary>
	private static readonly string[] Groups = new string[4] { "weapon", "hit", "pickup", "piece" };

	private static readonly Dictionary<string, UnityEngine.Texture2D> Thumbs = new Dictionary<string, UnityEngine.Texture2D>();

	/// <summary>
	/// Listed in the same order as ThumbFacings: Down with Front, Right with Right, Left with Left,
	/// Up with Back.
	/// </summary>
	private static readonly Core.Enums.Dir[] Dirs = new Core.Enums.Dir[4]
	{
		Core.Enums.Dir.Down,
		Core.Enums.Dir.Right,
		Core.Enums.Dir.Left,
		Core.Enums.Dir.Up
	};

	private readonly List<Texture2D> _cardThumbs = new List<Texture2D>();

	private readonly Dictionary<Texture2D, Sprite> _thumbs = new Dictionary<Texture2D, Sprite>();

	private readonly Dictionary<PixelCanvas.Tool, VisualElement> _tools = new Dictionary<PixelCanvas.Tool, VisualElement>();

	private string _slot = "picture";

	private readonly List<string> _problems = new List<string>();

	private float _rebuildAt = -1f;

	private float _paintAt = -1f;

	private readonly Dictionary<int, Texture2D> _figures = new Dictionary<int, Texture2D>();

	private int _outfit = 2;

	/// <summary>
	/// Each key names a number in the heat JSON object, which HeatNumber reads; label and hint are
	/// the text shown with it.
	/// </summary>
	private static readonly (string key, string label, float min, float max, float step, double axis, float scale, string hint)[] HeatNumbers = new (string, string, float, float, float, double, float, string)[7]
	{
		("perShot", "Each shot", 0f, 0.5f, 0.06f, 0.01, 1f, "Heat each shot adds; 1 is overheated"),
		("cooling", "Cooling, a second", 0f, 2f, 0.4f, 0.05, 10f, "Heat it loses a second once it is cooling"),
		("coolDelay", "Cools after, s", 0f, 2f, 0.35f, 0.05, 10f, "Seconds after a shot before it starts to cool"),
		("unlockAt", "Fires again at", 0f, 1f, 0.3f, 0.05, 1f, "Overheated, it fires again once it has cooled to this"),
		("ventBoost", "Venting", 0f, 4f, 1.3f, 0.1, 20f, "Locked, it cools this much faster"),
		("reach", "Glow reach", 0.05f, 1f, 0.65f, 0.05, 1f, "How far back from the muzzle the glow spreads at full heat, as a share of the gun's length"),
		("light", "Light, units", 0f, 6f, 1.6f, 0.1, 20f, "Units of light round the muzzle when white hot; 0 for none")
	};

	/// <summary>
	/// Each row pairs a JSON group, the field within it and the label shown for it.
	/// </summary>
	private static readonly (string blank, string field, string label)[] MeleeNumbers = new (string, string, string)[11]
	{
		("hit", "damage", "Damage"),
		("hit", "poiseDamage", "Stagger"),
		("weapon", "armorPierce", "Through armour"),
		("weapon", "windupTime", "Wind-up, s"),
		("weapon", "recovery", "Recovery, s"),
		("weapon", "staminaCost", "Stamina a swing"),
		("weapon", "feintCost", "Stamina a feint"),
		("weapon", "lungeForce", "Lunge"),
		("weapon", "oneHanded", "One-handed"),
		("weapon", "size", "Size"),
		("weapon", "stowAt", "Carried at")
	};

	private static readonly (string blank, string field, string label)[] GunNumbers = new (string, string, string)[9]
	{
		("weapon", "damage", "Damage"),
		("weapon", "poiseDamage", "Stagger"),
		("weapon", "armourPierce", "Through armour"),
		("weapon", "mode", "Fires"),
		("weapon", "roundsPerMinute", "Rounds a minute"),
		("weapon", "magazineSize", "Magazine"),
		("weapon", "muzzleSpeed", "Muzzle speed"),
		("weapon", "reloadSpeed", "Reload speed"),
		("weapon", "muzzlePixel", "Muzzle pixel")
	};

	private static readonly (string blank, string field, string label)[] PieceNumbers = new (string, string, string)[11]
	{
		("piece", "layer", "Worn as"),
		("piece", "material", "Made of"),
		("piece", "weight", "Weight"),
		("piece", "head", "Covers the head"),
		("piece", "torso", "Covers the body"),
		("piece", "arms", "Covers the arms"),
		("piece", "legs", "Covers the legs"),
		("piece", "cut", "Stops cuts"),
		("piece", "stab", "Stops thrusts"),
		("piece", "blunt", "Stops blows"),
		("piece", "arrow", "Stops arrows")
	};

	/// <summary>
	/// Describes one comparison: the group and field to read, and the phrase for the best entry;
	/// Lower marks fields where the smaller value wins, as the Best texts for wind-up, recovery,
	/// stamina and weight show.
	/// </summary>
	private readonly struct Measure
	{
		public readonly string Label;

		public readonly string Group;

		public readonly string Field;

		public readonly string Best;

		public readonly bool Lower;

		public Measure(string label, string group, string field, bool lower, string best)
		{
			Label = label;
			Group = group;
			Field = field;
			Lower = lower;
			Best = best;
		}
	}

	/// <summary>
	/// Ten kinds, including Exec, Enum and Any, which VarKinds does not offer.
	/// </summary>
	private static readonly PinKind[] SampleKinds = new PinKind[10]
	{
		PinKind.Exec,
		PinKind.Bool,
		PinKind.Int,
		PinKind.Float,
		PinKind.Text,
		PinKind.Vector,
		PinKind.Colour,
		PinKind.Object,
		PinKind.Enum,
		PinKind.Any
	};

	/// <summary>
	/// Each row holds the sound key, its label and a hint; the hints for shot and swing say one
	/// clip is picked at random each time.
	/// </summary>
	private static readonly (string key, string label, string hint)[] GunSounds = new(string, string, string)[9]
	{
		("shot", "Shot", "It going off; one of them at random each time"),
		("impact", "Strike", "Its round striking anything"),
		("flyby", "Flyby", "Its round passing close by the listener, in place of a bullet's crack"),
		("dry", "Empty click", "The trigger pulled with nothing in it"),
		("magazineOut", "Magazine out", "Unhooked and pulled out"),
		("magazineIn", "Magazine in", "Seated with a click"),
		("handle", "Handle", "Racked after a fresh magazine"),
		("selector", "Selector", "Turned between single shots and automatic"),
		("vent", "Vent", "The hiss as it overheats and locks; only a gun that heats")
	};

	private static readonly (string key, string label, string hint)[] SwungSounds = new(string, string, string)[2]
	{
		("swing", "Swing", "The air it moves; one of them at random each time"),
		("hit", "Blow lands", "Heard in place of every sound the blow makes, on anything")
	};

	private static readonly Dictionary<string, JObject> OurDumps = new Dictionary<string, JObject>();

	/// <summary>
	/// Uses the default comparer, so these names match only with the exact case.
	/// </summary>
	private static readonly HashSet<string> Shooting = new HashSet<string> { "Longbow", "StrongBow", "CrowBow", "Crossbow", "HuntingCrossbow", "HeavyArbalest", "Javelin" };

	private static readonly Measure[] MeleeMeasures = new Measure[6]
	{
		new Measure("Damage", "hit", "damage", lower: false, "hits hardest"),
		new Measure("Stagger", "hit", "poiseDamage", lower: false, "staggers most"),
		new Measure("Through armour", "weapon", "armorPierce", lower: false, "goes through armour best"),
		new Measure("Wind-up", "weapon", "windupTime", lower: true, "is quickest to land"),
		new Measure("Recovery", "weapon", "recovery", lower: true, "recovers quickest"),
		new Measure("Stamina a swing", "weapon", "staminaCost", lower: true, "tires least")
	};

	private static readonly Measure[] GunMeasures = new Measure[5]
	{
		new Measure("Damage", "weapon", "damage", lower: false, "hits hardest"),
		new Measure("Through armour", "weapon", "armourPierce", lower: false, "goes through armour best"),
		new Measure("Rounds a minute", "weapon", "roundsPerMinute", lower: false, "fires fastest"),
		new Measure("Magazine", "weapon", "magazineSize", lower: false, "holds most"),
		new Measure("Muzzle speed", "weapon", "muzzleSpeed", lower: false, "flies fastest")
	};

	private static readonly Measure[] PieceMeasures = new Measure[5]
	{
		new Measure("Stops cuts", "piece", "cut", lower: false, "stops cuts best"),
		new Measure("Stops thrusts", "piece", "stab", lower: false, "stops thrusts best"),
		new Measure("Stops blows", "piece", "blunt", lower: false, "stops blows best"),
		new Measure("Stops arrows", "piece", "arrow", lower: false, "stops arrows best"),
		new Measure("Weight", "piece", "weight", lower: true, "is lightest")
	};

	private static readonly Dictionary<string, Texture2D> BaseLooks = new Dictionary<string, Texture2D>();

	private static readonly string[] ThumbGrounds = new string[4] { "Dirt", "Grass", "Stone", "Paper" };

	private static readonly string[] ThumbFacings = new string[4] { "Front", "Right", "Left", "Back" };

	private static readonly string[] Visibilities = new string[4] { "Public", "Friends", "Hidden", "Unlisted" };

	/// <summary>
	/// True when a prefab exists under "thing/" plus the name; for example, "Crossbow" looks up
	/// "thing/Crossbow".
	/// </summary>
	internal static bool IsThing(string v)
	{
		return Saving.Content.Prefab("thing/" + v) != null;
	}

	/// <summary>
	/// Like IsThing but looks up an item under "item/", so "Javelin" checks "item/Javelin".
	/// </summary>
	internal static bool IsItem(string v)
	{
		return Saving.Content.Item("item/" + v) != null;
	}

	/// <summary>The heat entry a number is read from.</summary>
	private struct HeatEdit
	{
		public JObject heat;
	}

	/// <summary>
	/// While the number named by _heatMoving is being changed, that key returns _heatMovingTo
	/// rather than the stored value; otherwise an integer or float in the heat object is returned,
	/// and a missing or non-numeric value gives otherwise.
	/// </summary>
	private float HeatNumber(string key, float otherwise, ref HeatEdit edit)
	{
		if (key == _heatMoving)
		{
			return _heatMovingTo;
		}
		if (edit.heat[key] is JValue { Type: JTokenType.Integer or JTokenType.Float } jValue)
		{
			return (float)jValue;
		}
		return otherwise;
	}

	/// <summary>
	/// Uses the title, then NameOf, then "(no name)"; the bool in the pair is not read.
	/// </summary>
	internal static string TitleOf((JObject, bool) x)
	{
		return x.Item1.Value<string>("title") ?? NameOf(x.Item1) ?? "(no name)";
	}
}
