/*
 * Runs a 320×200 pixel screen for a crafting station, built on `Client.View`. Each frame, `Step`
 * reorders the recipes by how ready they are and reads keyboard and mouse input. That input picks,
 * starts, helps, stops, lays in or takes back items, and tends or collects passive heaps; taking
 * another player's heap needs a second press. `Paint` draws the header, recipe list, detail
 * column, work panel and footer. It builds all text in `Texts` and its helpers, and reuses that
 * text until the view reference, picked recipe, language version, `Caps`, `Title` or job stamp
 * changes. The board ends once through `Close`, which unhooks the minigame event and raises
 * `Closed`. A minigame ticket from the client is passed to `Launch` and then closes the board.
 */
using System;
using System.Collections.Generic;
using Core;
using Games;
using RP.Boards;
using RP.Crafting;
using RP.Items;
using RP.Skills;
using UI.Pixel;
using UnityEngine;
namespace RP.Stations
{
	/// <summary>
	/// Implements IPixelGame: after `Done` turns true, `Step` and `OnMinigame` do nothing, and it
	/// never turns back.
	/// </summary>
	public sealed class StationBoard : IPixelGame
	{
		public readonly StationClient   Client;
		public readonly StationNames    Names;
		/// <summary>
		/// Sounds queued during a `Step` are sent together by `Cues.Flush` at the end of that
		/// `Step`.
		/// </summary>
		public readonly Cues            Cues = new Cues();
		/// <summary>
		/// Turns a recipe's `Passive` minutes into seconds for the detail text; at 1.0, a `Passive`
		/// of 30 reads as 30 seconds.
		/// </summary>
		public          double          SecondsPerGameMinute = 1.0;
		/// <summary>
		/// Supplies key labels for hints and messages; caches compare it by reference, so assigning
		/// a new instance rebuilds the text.
		/// </summary>
		public          Caps            Caps = Caps.Keyboard;
		/// <summary>
		/// When non-empty, replaces the station's own name in the header.
		/// </summary>
		public          string          Title;
		public          event Action<MinigameTicket> Launch;
		public          event Action<StationBoard>   Closed;
		public          int  Width  { get { return 320; } }
		public          int  Height { get { return 200; } }
		public          bool Done   { get; private set; }
		public          bool UsesMouse { get { return true; } }
		/// <summary>
		/// Holds the picked recipe's id rather than a row index, so the pick survives re-sorting
		/// when the view changes.
		/// </summary>
		private string        _picked;
		/// <summary>
		/// Index in `_order` of the first visible list row.
		/// </summary>
		private int           _top;
		private float         _t;
		/// <summary>
		/// Counts seconds of continuous working; it drops to 0 as soon as the hold stops and paces
		/// the work sound.
		/// </summary>
		private float         _holdT;
		private bool          _working;
		private PixelPaint    _paint;
		private Vector2Int    _mouse = new Vector2Int(-1, -1);
		/// <summary>
		/// Notice texts waiting to show in the footer; `Good` picks the gilt colour, and the queue
		/// is trimmed to 6.
		/// </summary>
		private Queue<(string Text, bool Good)> _toasts = new Queue<(string, bool)>();
		private float         _toastT;
		/// <summary>
		/// The view object that `_order` was last built from; `Order` rebuilds only when
		/// `Client.View` hands back a different object.
		/// </summary>
		private StationView   _seen;
		private readonly List<RecipeLine>  _order = new List<RecipeLine>();
		/// <summary>
		/// Token of another player's heap that one more tend press will take; 0 means nothing is
		/// armed, and `_armedT` counts down the window.
		/// </summary>
		private uint          _armed;
		private float         _armedT;
		/// <summary>
		/// Reused buffer that `Client.TakeNotices` fills each frame.
		/// </summary>
		private readonly List<StationNotice> _heard = new List<StationNotice>();
		/// <summary>
		/// Snapshot of the inputs the last `Texts` build used; `_txLang` starts at -1 so the first
		/// call always builds.
		/// </summary>
		private StationView       _txView;
		private string            _txPicked;
		private int               _txLang = -1;
		private string            _txTitle;
		private int               _txJob;
		private Caps              _txCaps;
		private string            _header;
		private string            _dWhat;
		private string            _dSkill;
		private string            _dAlso;
		private string            _dTime;
		private bool              _dSkillOk;
		private string            _jobLabel;
		private string            _rakeLabel;
		private string            _loadedLine;
		private string            _idleLoad;
		/// <summary>
		/// Per-row list texts, indexed like `_order`; these arrays only ever grow.
		/// </summary>
		private string[]          _rowName = Array.Empty<string>();
		private string[]          _rowCount = Array.Empty<string>();
		/// <summary>
		/// `int.MinValue` means "not built yet", so the next call recomputes.
		/// </summary>
		private int               _wordsKey = int.MinValue;
		private string            _dWords;
		private Color32           _dWordsColour;
		private int               _barKey = int.MinValue;
		private string            _barRight;
		private string            _headerRight;
		private string[]          _hints = Array.Empty<string>();
		private readonly List<string>  _hintList = new List<string>(16);
		private int               _hintKey = int.MinValue;
		private readonly List<DetailLine> _dLines = new List<DetailLine>();
		/// <summary>
		/// Spare `DetailLine` objects, reused so that rebuilding the detail text does not allocate
		/// each time.
		/// </summary>
		private readonly List<DetailLine> _dPool  = new List<DetailLine>();
		private readonly List<string>     _about  = new List<string>();
		private sealed class DetailLine { public string Icon; public string Text; public string Count; public bool Ok; public bool Mark; }
		private readonly List<HeapLine> _heaps = new List<HeapLine>();
		private readonly List<HeapLine> _heapPool = new List<HeapLine>();
		private sealed class HeapLine { public string Icon; public string Whose; public string State; public Color32 Colour; }
		/// <summary>
		/// How long a theft stays armed after the first press, in seconds.
		/// </summary>
		public const float ArmedSeconds = 3f;
		/// <summary>
		/// List rows are 11 pixels tall; `Rows` rows are visible at once.
		/// </summary>
		private const int ListX = 10, ListY = 30, ListW = 142, Rows = 9;
		private const int DetailX = 160, DetailW = 148;
		private const int PanelY = 133;
		public StationBoard(StationClient client, StationNames names)
		{
			// A null names object is replaced by a default one, so `Names` is never null
			// afterwards.
			Client = client ?? throw new ArgumentNullException(nameof(client));
			Names  = names  ?? new StationNames(null);
			// `Close` removes this handler again.
			Client.MinigameReady += OnMinigame;
		}
		/// <summary>
		/// Hands the ticket to `Launch` listeners, then ends the board; tickets that arrive after
		/// closing are ignored.
		/// </summary>
		private void OnMinigame(MinigameTicket t)
		{
			if (Done) return;
			Launch?.Invoke(t);
			Close();
		}
		/// <summary>
		/// Safe to call twice: `Closed` fires only on the first call.
		/// </summary>
		private void Close()
		{
			if (Done) return;
			Done = true;
			Client.MinigameReady -= OnMinigame;
			Closed?.Invoke(this);
		}
		/// <summary>
		/// Finds the line for `_picked` in the current order; if that id is gone it falls back to
		/// the top row, and returns null when the list is empty.
		/// </summary>
		public RecipeLine Picked
		{
			get
			{
				Order();
				foreach (var l in _order) if (l.Recipe.Id == _picked) return l;
				return _order.Count > 0 ? _order[0] : null;
			}
		}
		/// <summary>
		/// Sets the pick by id and scrolls it into view; an id not in the list keeps the scroll as
		/// it is.
		/// </summary>
		public void Pick(string recipeId)
		{
			_picked = recipeId;
			Order();
			var at = IndexOf(recipeId);
			if (at >= 0) Scroll(at);
		}
		private int IndexOf(string recipeId)
		{
			for (int i = 0; i < _order.Count; i++) if (_order[i].Recipe.Id == recipeId) return i;
			return -1;
		}
		/// <summary>
		/// Sort rank, lower first: Ready and Join (0) come before blocked states, and SkillTooLow
		/// (4) and NotHere (5) sink to the bottom.
		/// </summary>
		private static int Rank(RecipeState s)
		{
			switch (s)
			{
				case RecipeState.Ready: case RecipeState.Join:       return 0;
				case RecipeState.Busy:  case RecipeState.Full:       case RecipeState.Working: return 1;
				case RecipeState.MissingInput: case RecipeState.NoMoney:    return 2;
				case RecipeState.MissingTool: case RecipeState.TooMany: case RecipeState.NeedsNearby: case RecipeState.MissingPart: return 3;
				case RecipeState.SkillTooLow: return 4;
				case RecipeState.NotHere:     return 5;
				default:                      return 6;
			}
		}
		/// <summary>
		/// Rebuilds `_order` from the client's view; with a null view the list is left empty.
		/// </summary>
		private void Order()
		{
			var v = Client.View;
			if (ReferenceEquals(v, _seen)) return;
			_seen = v;
			_order.Clear();
			if (v == null) return;
			foreach (var l in v.Recipes)
			{
				if (l.Recipe == null) continue;
				// Disabled recipes are hidden unless they are Advanced tier.
				if (l.State == RecipeState.Disabled && l.Recipe.Tier != Tier.Advanced) continue;
				_order.Add(l);
			}
			_order.Sort(ByRank);
			// When nothing has been picked yet, the first sorted row becomes the pick.
			if (_picked == null && _order.Count > 0) _picked = _order[0].Recipe.Id;
		}
		/// <summary>
		/// Equal ranks keep the view's own order through `Index`.
		/// </summary>
		private static readonly Comparison<RecipeLine> ByRank = (a, b) =>
		{
			int ra = Rank(a.State), rb = Rank(b.State);
			return ra != rb ? ra.CompareTo(rb) : a.Index.CompareTo(b.Index);
		};
		/// <summary>
		/// Moves `_top` just enough to show row `i`. With Rows 9, `_top` 0 and i = 12, `_top`
		/// becomes 4. The clamp keeps the window inside the list.
		/// </summary>
		private void Scroll(int i)
		{
			if (i < _top) _top = i;
			if (i >= _top + Rows) _top = i - Rows + 1;
			_top = Mathf.Clamp(_top, 0, Mathf.Max(0, _order.Count - Rows));
		}
		/// <summary>
		/// Per-frame update: timers, notices, work holding, back, mouse and keys, in that order,
		/// with queued sounds flushed at the end.
		/// </summary>
		public void Step(float dt, in GameInput input)
		{
			if (Done) return;
			// Caps `dt` at 0.1 s, so a long stall cannot jump the hold, toast and theft timers
			// forward.
			dt = Mathf.Min(dt, 0.1f);
			_t += dt;
			// The armed theft lapses once its countdown passes zero.
			if (_armedT > 0f && (_armedT -= dt) <= 0f) _armed = 0;
			Order();
			Notices(dt);
			var mine = Client.MyJob;
			// Holding counts from the pad or hold input, the Space key, or the mouse pressed on
			// the work bar.
			bool hold = input.Holding || input.Held(GameKey.Space) || (input.MouseHeld && OnBar(input.Mouse));
			// Only a job of the player's own or an active rake makes holding count as work.
			_working = (mine != null || Client.Raking) && hold;
			_holdT = _working ? _holdT + dt : 0f;
			Client.Step(dt, _working);
			// Fires once per 0.9 s of holding: the wrapped time drops below `dt` on the frame that
			// crosses each 0.9 s mark. Pitch drifts between 0.9 and 1.1.
			if (_working && Mathf.Repeat(_holdT, 0.9f) < dt)
				Cues.Add(mine != null ? WorkSound(mine.Recipe) : "World/Wood/Break", 0.5f, 0.9f + 0.2f * Mathf.Repeat(_t * 1.7f, 1f));
			// Flushes before returning, so the leave sound still goes out although the rest of
			// `Step` is skipped.
			if (input.Back) { Cues.Add("World/Item/Pick", 0.4f, 0.8f); Close(); Cues.Flush(); return; }
			Pointing(in input);
			Keys(in input, mine);
			Cues.Flush();
		}
		/// <summary>
		/// Moves new client notices into the toast queue and times how long the front toast has
		/// shown.
		/// </summary>
		private void Notices(float dt)
		{
			_heard.Clear();
			if (Client.Notices.Count > 0) Client.TakeNotices(_heard);
			foreach (var n in _heard)
			{
				string text = n.Words(ItemWord, SkillWord, StationArt.T);
				// Missed tending, stopped, dropped and taken kinds show in the plain colour; every
				// other kind counts as good.
				bool good = n.Kind != NoticeKind.TendMissed && n.Kind != NoticeKind.TakenByOther
					&& n.Kind != NoticeKind.Stopped && n.Kind != NoticeKind.Dropped && n.Kind != NoticeKind.BeingTaken;
				_toasts.Enqueue((text, good));
				if (n.Kind == NoticeKind.LevelUp || n.Kind == NoticeKind.Ready)
					Cues.Add("World/Coins/Clink", 0.6f, 1.2f);
			}
			while (_toasts.Count > 6) _toasts.Dequeue();
			if (_toasts.Count == 0) { _toastT = 0f; return; }
			_toastT += dt;
			// A lone toast stays 3 s; while others wait, each stays only 1.2 s.
			if (_toastT > (_toasts.Count > 1 ? 1.2f : 3f)) { _toasts.Dequeue(); _toastT = 0f; }
		}
		private string ItemWord(string id)  { return StationArt.T(Names.Item(id)); }
		/// <summary>
		/// A negative skill index yields an empty word.
		/// </summary>
		private static string SkillWord(int s) { return s < 0 ? "" : StationArt.T(StationNames.Skill((SkillId)s)); }
		/// <summary>
		/// Chooses the work sound from the recipe id. Checks run in order, so an id that starts
		/// with "Saw" gets the wood crack even if it also contains "Bloom".
		/// </summary>
		private static string WorkSound(string recipe)
		{
			if (string.IsNullOrEmpty(recipe)) return "World/Work/Nail";
			if (recipe.StartsWith("Saw", StringComparison.Ordinal) || recipe.Contains("Plank") || recipe.Contains("Board")) return "World/Wood/Crack";
			if (recipe.StartsWith("Split", StringComparison.Ordinal) || recipe.StartsWith("Hew", StringComparison.Ordinal) || recipe.StartsWith("Chop", StringComparison.Ordinal)) return "World/Wood/Break";
			if (recipe.StartsWith("Forge", StringComparison.Ordinal) || recipe.StartsWith("Guard", StringComparison.Ordinal)
				|| recipe.StartsWith("Pommel", StringComparison.Ordinal) || recipe.Contains("Bloom") || recipe.Contains("Sheet")) return "World/Work/Anvil";
			return "World/Work/Nail";
		}
		/// <summary>
		/// The work bar strip: x from 10 to 309, y from 133 to 154.
		/// </summary>
		private bool OnBar(Vector2Int m) { return m.x >= ListX && m.x < 310 && m.y >= PanelY && m.y < PanelY + 22; }
		private void Pointing(in GameInput input)
		{
			if (input.MouseMoved) _mouse = input.Mouse;
			// Wheel scrolling happens only when the list is longer than the visible rows; a
			// positive wheel value moves the list up.
			if (input.Wheel != 0 && _order.Count > Rows) _top = Mathf.Clamp(_top - input.Wheel, 0, _order.Count - Rows);
			int at = RowAt(input.Mouse);
			if (at < 0) return;
			// Moving the mouse over a row picks it, with a soft cue.
			if (input.MouseMoved && _order[at].Recipe.Id != _picked)
			{
				_picked = _order[at].Recipe.Id;
				Cues.Add("World/Item/Pick", 0.15f, 1.4f);
			}
			if (input.Click)
			{
				// A click on the row that is already picked starts it. If the mouse also moved
				// this frame, the hover above has just picked it, so a click on a new row while
				// moving starts it at once.
				if (_order[at].Recipe.Id == _picked) Start(_order[at]);
				_picked = _order[at].Recipe.Id;
			}
		}
		private int RowAt(Vector2Int m)
		{
			if (m.x < ListX || m.x >= ListX + ListW || m.y < ListY) return -1;
			// Each row is 11 px. For example, y = 52 gives (52 - 30) / 11 = 2, so row `_top` + 2.
			int at = _top + (m.y - ListY) / 11;
			// Points below the last visible row, or past the end of the list, give -1.
			return at < 0 || at >= _order.Count || at >= _top + Rows ? -1 : at;
		}
		private void Keys(in GameInput input, JobLine mine)
		{
			if (_order.Count > 0 && (input.Up || input.Down))
			{
				// An unknown pick counts as row 0; the step is clamped to the list ends.
				int at = Mathf.Max(0, IndexOf(_picked)); at = Mathf.Clamp(at + (input.Down ? 1 : -1), 0, _order.Count - 1);
				_picked = _order[at].Recipe.Id; Scroll(at);
				Cues.Add("World/Item/Pick", 0.2f, 1.3f);
			}
			var v = Client.View;
			if (v == null) return;
			// Confirm starts only when the player has no job and is not raking.
			if (input.Confirm && mine == null && !Client.Raking) Start(Picked);
			// Alt or right-click stops the current work if there is any. Otherwise, at a loadable
			// station, it lays in items for the picked recipe.
			if ((input.Alt || input.Pressed(GameKey.MouseRight)) && (mine != null || Client.Raking)) { Client.Cancel(); Cues.Add("World/Drop/Wood", 0.5f, 1f); }
			else if ((input.Alt || input.Pressed(GameKey.MouseRight)) && v.Loadable && Picked != null) { Client.LoadFor(Picked); Cues.Add("World/Drop/Wood", 0.6f, 0.9f); }
			if ((input.Pressed(GameKey.R) || input.Pressed(GameKey.Two)) && v.Loaded.Count > 0) Client.Unload();
			if (input.Pressed(GameKey.F) || input.Pressed(GameKey.Tab)) Passive(v);
			if (input.Click && input.Mouse.x >= ListX && input.Mouse.x < 310)
			{
				// Panel click rows begin under the 21 px work bar when a job or rake shows. With a
				// bar, top0 = 155 and (164 - 155) / 11 + 1 = 1 heap row fits; without one, top0 =
				// 134 and 3 rows fit. The row right after the heaps is the loaded line.
				int top0  = PanelY + 1 + (v.Job != null || Client.Raking ? 21 : 0);
				int rows0 = Mathf.Min(v.Passive.Count, Mathf.Max(0, (PanelY + 31 - top0) / 11 + 1));
				int y    = input.Mouse.y;
				if (rows0 > 0 && y >= top0 && y < top0 + rows0 * 11) { Passive(v); return; }
				if (v.Loaded.Count > 0 && y >= top0 + rows0 * 11 && y < top0 + (rows0 + 1) * 11) Client.Unload();
			}
		}
		/// <summary>
		/// Nothing starts while the player has a job. NotHere and Disabled only show their reason;
		/// every other state is left for `Client.Begin` to accept or refuse.
		/// </summary>
		private void Start(RecipeLine l)
		{
			if (l == null || Client.MyJob != null) return;
			if (l.State == RecipeState.NotHere || l.State == RecipeState.Disabled)
			{
				Client.Message = Why(l); Client.MessageAge = 0f;
				Cues.Add("World/Drop/Soft", 0.4f, 0.7f); return;
			}
			// The pick cue sounds only if `Begin` succeeds, and at a lower pitch when the recipe
			// was not Ready or Join.
			if (Client.Begin(l)) Cues.Add("World/Item/Pick", 0.5f, l.State == RecipeState.Ready || l.State == RecipeState.Join ? 1f : 0.8f);
		}
		/// <summary>
		/// Returns the first ready heap, but a ready heap of the player's own wins over others';
		/// null when none is ready.
		/// </summary>
		private static PassiveLine ReadyHeap(StationView v)
		{
			PassiveLine take = null;
			foreach (var s in v.Passive) if (s.Ready && (take == null || (s.Mine && !take.Mine))) take = s;
			return take;
		}
		/// <summary>
		/// An open vent anywhere takes priority and is tended. Otherwise the best ready heap is
		/// collected, unless it is the one already being raked.
		/// </summary>
		private void Passive(StationView v)
		{
			foreach (var s in v.Passive) if (s.VentOpen) { Client.Tend(); Cues.Add("World/Drop/Soft", 0.6f, 0.8f); return; }
			var take = ReadyHeap(v);
			if (take == null) return;
			if (Client.Raking && Client.RakeToken == take.Token) return;
			bool theirs = !take.Mine;
			// Someone else's heap needs two presses on the same token within `ArmedSeconds`; the
			// first press only arms it and warns.
			if (theirs && (!TheftArmed || _armed != take.Token))
			{
				_armed = take.Token; _armedT = ArmedSeconds;
				Client.Message = StationArt.F("{0} again to take {1}'s {2} - that is theft", Caps.Tend, Owner(take), What(take));
				Client.MessageAge = 0f;
				Cues.Add("World/Drop/Soft", 0.5f, 0.6f);
				return;
			}
			// Disarms before collecting, so the next foreign heap needs its own two presses.
			_armed = 0; _armedT = 0f;
			Client.Collect(take.Token);
			Cues.Add("World/Wood/Break", 0.5f, 0.8f);
		}
		/// <summary>
		/// True only while a token is set and its countdown is still running.
		/// </summary>
		public bool TheftArmed { get { return _armed != 0 && _armedT > 0f; } }
		private string Owner(PassiveLine s)
		{
			if (!string.IsNullOrEmpty(s.OwnerName)) return s.OwnerName;
			return StationArt.T("Somebody");
		}
		private string What(PassiveLine s)
		{
			var r = Client.Book?.Get(s.Recipe);
			var name = StationArt.T(Names.Recipe(r));
			// Lower-cased in English so the name reads naturally mid-sentence.
			return Loc.IsEnglish ? name.ToLowerInvariant() : name;
		}
		/// <summary>
		/// Returns untranslated English: `StateWords` passes it through `StationArt.T`, while
		/// `Start` puts it straight into the client message.
		/// </summary>
		private string Why(RecipeLine l)
		{
			switch (l.State)
			{
				case RecipeState.MissingInput: return "You lack the materials";
				case RecipeState.MissingTool:  return "You lack the tools";
				case RecipeState.SkillTooLow:  return "You lack the skill";
				case RecipeState.Busy:         return "Somebody is working here";
				case RecipeState.Full:         return "There is no room for another";
				case RecipeState.TooMany:      return "You already have as many going as one may";
				case RecipeState.Disabled:     return "That cannot be made in this world yet";
				case RecipeState.NotHere:      return l.Recipe.Kind == RecipeKind.Assemble ? "Put it together from its parts at the bench" : l.Recipe.Kind == RecipeKind.Write || l.Recipe.Kind == RecipeKind.Seal ? "Written at the desk's page" : "Done to a thing in hand";
				case RecipeState.NeedsNearby:  return "It needs a forge close by";
				case RecipeState.Working:      return "You are already at work";
				case RecipeState.NoMoney:      return "You cannot pay the fee";
				case RecipeState.MissingPart:  return "The parts do not fit";
				default:                       return "";
			}
		}
		public UI.Pixel.PixelPaint Paint()
		{
			// Reuses the `_paint` buffer; `Order` and `Texts` run before any drawing so cached
			// strings match this frame's view.
			var p = PixelPaint.Fresh(ref _paint, 320, 200);
			var sheet = StationArt.Sheet(p);
			var v = Client.View;
			Order();
			Texts(v);
			Header(p, sheet, v);
			if (v == null)
			{
				// With no view, shows "..." while requests are pending, otherwise the client's
				// message.
				PixelText.Draw(p, Client.Pending > 0 ? "..." : Client.Message, PixelArt.Body, 20, 60, StationArt.InkSoft);
			}
			else if (v.Mismatch)
			{
				// A view flagged as mismatched replaces the list and panel with a warning.
				PixelText.Draw(p, "Your game's recipes differ from the server's", PixelArt.Body, 20, 60, StationArt.Bad, wrap: 280);
			}
			else { List(p); Detail(p, Picked); Panel(p, v); }
			Foot(p, v);
			return p;
		}
		private void Header(PixelPaint p, RectInt sheet, StationView v)
		{
			// The purse and fee text at the right is drawn only when a view exists.
			PixelText.Draw(p, _header, PixelArt.Caps, sheet.x + ListX, sheet.y + 7, StationArt.Rubric);
			if (v != null && _headerRight != null)
			{
				int fw = PixelText.Width(_headerRight, PixelArt.Body);
				PixelText.Draw(p, _headerRight, PixelArt.Body, sheet.xMax - 12 - fw, sheet.y + 9, StationArt.InkSoft);
			}
			p.HLine(sheet.x + 8, sheet.y + 22, sheet.width - 16, StationArt.InkFaint);
		}
		private void List(PixelPaint p)
		{
			int y0 = ListY - 14;
			// An empty order shows a single line in place of the rows.
			if (_order.Count == 0) { PixelText.Draw(p, "Nothing is made here", PixelArt.Body, 16, y0 + 16, StationArt.InkSoft); return; }
			for (int row = 0; row < Rows && _top + row < _order.Count; row++)
			{
				int at = _top + row;
				var l = _order[at];
				int y = ListY + row * 11;
				bool go = l.Recipe.Id == _picked;
				if (go) StationArt.Picked(p, ListX - 2, y, ListW + 2);
				StationArt.StateDot(p, ListX + 7, y + 2, l.State);
				bool ok = l.State == RecipeState.Ready || l.State == RecipeState.Join;
				PixelText.Draw(p, _rowName[at], PixelArt.Body, ListX + 15, y + 1, ok ? StationArt.Ink : StationArt.InkSoft);
				var n = _rowCount[at];
				if (n != null)
					PixelText.Draw(p, n, PixelArt.Body, DetailW - PixelText.Width(n, PixelArt.Body), y + 1, StationArt.InkSoft);
			}
			// Arrows above and below show that rows are scrolled off.
			if (_top > 0)           StationArt.More(p, 81, ListY - 5, up: true);
			if (_top + Rows < _order.Count) StationArt.More(p, 81, ListY + Rows * 11 + 1, up: false);
			p.VLine(ListX + ListW + 2, ListY - 2, Rows * 11 + 2, StationArt.InkFaint);
		}
		private void Detail(PixelPaint p, RecipeLine l)
		{
			if (l == null) return;
			var r = l.Recipe;
			int x = DetailX, y = ListY - 1, right = DetailX + DetailW;
			if (r.Out.Count > 0) StationArt.ItemIcon(p, r.Out[0].Id, x, y, ListX, l.State == RecipeState.Disabled);
			PixelText.Draw(p, _dWhat, PixelArt.Body, x + 13, y + 1, StationArt.Ink);
			y += 12;
			if (_dSkill != null)
			{
				StationArt.Mark(p, x + 1, y + 1, _dSkillOk);
				PixelText.Draw(p, _dSkill, PixelArt.Body, x + 13, y, _dSkillOk ? StationArt.InkSoft : StationArt.Bad);
				y += 11;
			}
			foreach (var line in _dLines)
			{
				// Ingredient and tool lines stop before the two bottom rows that hold the time and
				// the state words.
				if (y >= PanelY - 22) break;
				if (line.Mark)
				{
					StationArt.Mark(p, x + 2, y + 2, line.Ok);
					PixelText.Draw(p, line.Text, PixelArt.Body, x + 13, y + 1, line.Ok ? StationArt.InkSoft : StationArt.Bad);
				}
				else
				{
					StationArt.ItemIcon(p, line.Icon, x, y, ListX, !line.Ok);
					PixelText.Draw(p, line.Text, PixelArt.Body, x + 13, y + 1, StationArt.Ink);
					PixelText.Draw(p, line.Count, PixelArt.Body, right - PixelText.Width(line.Count, PixelArt.Body), y + 1, line.Ok ? StationArt.Good : StationArt.Bad);
				}
				y += 11;
			}
			if (_dAlso != null && y < PanelY - 22)
				PixelText.Draw(p, _dAlso, PixelArt.Body, x, y + 1, StationArt.InkSoft);
			PixelText.Draw(p, _dTime, PixelArt.Body, x, PanelY - 22, StationArt.InkSoft);
			// `Words` refreshes the state line first, because it depends on the client's job,
			// which changes without a new view.
			Words(l);
			PixelText.Draw(p, _dWords, PixelArt.Body, x, PanelY - 11, _dWordsColour);
		}
		private void Panel(PixelPaint p, StationView v)
		{
			// Panel content may use at most about three 11 px rows below the optional 21 px bar.
			int x = ListX + 4, y = PanelY, w = 292;
			p.HLine(ListX, y - 2, 300, StationArt.InkFaint); y++;
			// A rake bar takes the place of the job bar while raking.
			if (Client.Raking && _rakeLabel != null)
			{
				StationArt.WorkBar(p, x, y, w, Client.RakeProgress, _rakeLabel, BarRight(true, Client.RakeLeft), true);
				y += 21;
			}
			else if (v.Job != null)
			{
				bool mine = Client.MyJob != null;
				StationArt.WorkBar(p, x, y, w, Client.Progress, _jobLabel, BarRight(mine, Client.SecondsLeft), mine);
				y += 21;
			}
			foreach (var it in _heaps)
			{
				if (y > PanelY + 30) break;
				StationArt.ItemIcon(p, it.Icon, x, y, ListX, false);
				PixelText.Draw(p, it.Whose, PixelArt.Body, x + 13, y + 1, StationArt.Ink);
				int k = PixelText.Width(it.Whose, PixelArt.Body);
				PixelText.Draw(p, it.State, PixelArt.Body, x + 13 + k, y + 1, it.Colour);
				y += 11;
			}
			// Left-over items are listed if there is room. An empty station shows the loading tip
			// if loadable, else up to three lines describing the picked item.
			if (_loadedLine != null && y <= PanelY + 30)
				PixelText.Draw(p, _loadedLine, PixelArt.Body, x, y + 1, StationArt.InkSoft);
			else if (v.Job == null && v.Passive.Count == 0 && y <= PanelY + 30)
			{
				if (_idleLoad != null)
					PixelText.Draw(p, _idleLoad, PixelArt.Body, x, y + 1, StationArt.InkFaint);
				else for (int i = 0; i < _about.Count; i++)
					PixelText.Draw(p, _about[i], PixelArt.Body, x, y + 1 + i * PixelArt.Body.Line, StationArt.InkSoft);
			}
		}
		private void Foot(PixelPaint p, StationView v)
		{
			var mine = Client.MyJob;
			var l = Picked;
			// A client message shows for 4 s. A queued toast replaces it when there is no message
			// or the message is older than 1.5 s.
			string say = Client.MessageAge < 4f ? Client.Message : "";
			// The warning colour marks the theft prompt while it is still armed.
			var sayColour = TheftArmed && Client.MessageAge < ArmedSeconds ? StationArt.Warn : StationArt.Chalk;
			if (_toasts.Count > 0 && (string.IsNullOrEmpty(say) || Client.MessageAge > 1.5f))
			{
				var toast = _toasts.Peek();
				say = toast.Text;
				sayColour = toast.Good ? StationArt.Gilt : StationArt.Chalk;
			}
			Hints(v, mine, l);
			BoardFoot.Draw(p, 178, 320, say, sayColour, _hints);
		}
		/// <summary>
		/// Builds the footer hints as alternating key label and action words. A bit key over the
		/// inputs lets unchanged frames skip the rebuild.
		/// </summary>
		private void Hints(StationView v, JobLine mine, RecipeLine l)
		{
			bool vent = false, ready = false;
			PassiveLine heap = null;
			if (v != null)
			{
				foreach (var s in v.Passive) { vent |= s.VentOpen; ready |= s.Ready; }
				if (!vent && ready) heap = ReadyHeap(v);
			}
			bool theirs = heap != null && !heap.Mine;
			int key = (v != null ? 1 : 0) | (vent ? 2 : 0) | (ready ? 4 : 0) | (theirs ? 8 : 0)
				| (mine != null ? 16 : 0) | (mine != null && mine.Mine ? 32 : 0) | (Client.Raking ? 64 : 0)
				| (v != null && v.Loadable ? 128 : 0) | (v != null && v.Loaded.Count > 0 ? 256 : 0)
				| (l != null ? 512 : 0) | (l != null && l.State == RecipeState.Join ? 1024 : 0);
			// Mixes in the heap token, language version and `Caps` hash, so a different heap owner
			// or key set rebuilds the hints.
			key = key * 31 + (heap != null ? (int)heap.Token : 0);
			key = key * 31 + Loc.Version;
			key = key * 31 + (Caps != null ? Caps.GetHashCode() : 0);
			if (key == _hintKey) return;
			_hintKey = key;
			var h = _hintList;
			h.Clear();
			h.Add(Caps.Back); h.Add("Leave");
			if (vent) { h.Add(Caps.Tend); h.Add("Cover"); }
			else if (heap != null)
			{
				// The tend hint is left out while the player is already raking that same heap.
				if (!Client.Raking || Client.RakeToken != heap.Token)
				{ h.Add(Caps.Tend); h.Add(heap.Mine ? "Take it" : StationArt.F("Take {0}'s {1} - theft", Owner(heap), What(heap))); }
			}
			if (mine != null || Client.Raking)
			{
				h.Add(Caps.Use); h.Add(mine == null || mine.Mine ? "Hold to work" : "Hold to help");
				h.Add(Caps.Item); h.Add(mine == null || mine.Mine ? "Stop" : "Leave off");
			}
			else if (l != null)
			{
				h.Add(Caps.Use); h.Add(l.State == RecipeState.Join ? "Help" : "Start");
				if (v != null && v.Loadable) { h.Add(Caps.Item); h.Add("Lay in"); }
			}
			if (v != null && v.Loaded.Count > 0) { h.Add(Caps.TakeBack); h.Add("Take back"); }
			// Reallocates the array only when the hint count changes.
			if (_hints.Length != h.Count) _hints = new string[h.Count];
			h.CopyTo(_hints);
		}
		/// <summary>
		/// Rebuilds cached strings when any tracked input changes.
		/// </summary>
		private void Texts(StationView v)
		{
			var l = Picked;
			string pick = l != null ? l.Recipe.Id : null;
			int jobStamp = JobStamp(v);
			if (ReferenceEquals(v, _txView) && ReferenceEquals(pick, _txPicked) && _txLang == Loc.Version
				&& ReferenceEquals(Caps, _txCaps) && jobStamp == _txJob && ReferenceEquals(Title, _txTitle)) return;
			// List rows and heaps are rebuilt only for a new view, language, `Caps` or title; a
			// new pick or job stamp redoes just the detail and panel text.
			bool mapWasChanged = !ReferenceEquals(v, _txView) || _txLang != Loc.Version
				|| !ReferenceEquals(Caps, _txCaps) || !ReferenceEquals(Title, _txTitle);
			_txView  = v; _txPicked = pick; _txLang = Loc.Version; _txCaps = Caps; _txJob = jobStamp; _txTitle = Title;
			// Clearing these keys forces `Words`, `BarRight` and `Hints` to rebuild on their next
			// call.
			_wordsKey = _barKey = _hintKey = int.MinValue;
			string title = !string.IsNullOrEmpty(Title) ? Title : v != null ? Names.Station(v.Type) : "";
			_header = title;
			if (v == null) return;
			if (mapWasChanged)
			{
				RowTexts(v);
				Heaps(v);
			}
			Detail(l);
			Panel(v, l);
		}
		/// <summary>
		/// Builds the purse header and every row's fitted name and count. This needs `_order`
		/// already built for the same view, which `Paint` ensures by calling `Order` first.
		/// </summary>
		private void RowTexts(StationView v)
		{
			var right = (v.Fee > 0 ? StationArt.T("Fee") + " " + StationArt.Coin(v.Fee) + "   " : "") + StationArt.T("Purse") + " " + StationArt.Coin(v.Coin);
			_headerRight = right;
			if (_rowName.Length < _order.Count) { _rowName = new string[_order.Count]; _rowCount = new string[_order.Count]; }
			for (int i = 0; i < _order.Count; i++)
			{
				var l = _order[i];
				_rowName[i] = PauseArt.Fit(Names.Recipe(l.Recipe), PixelArt.Body, ListW - 34);
				int count = l.Recipe.Out.Count > 0 ? l.Recipe.Out[0].Count : 1;
				// A count of 1 leaves null, so no "x1" is drawn.
				_rowCount[i] = count > 1 ? "x" + count : null;
			}
		}
		/// <summary>
		/// Rebuilds heap lines and the loaded and idle texts from the view.
		/// </summary>
		private void Heaps(StationView v)
		{
			// Every old line goes back into the pool, and lines are taken from its end, so no line
			// is shared twice.
			_heapPool.AddRange(_heaps); _heaps.Clear();
			foreach (var s in v.Passive)
			{
				var it = _heapPool.Count > 0 ? _heapPool[_heapPool.Count - 1] : new HeapLine();
				if (_heapPool.Count > 0) _heapPool.RemoveAt(_heapPool.Count - 1);
				var r = Client.Book?.Get(s.Recipe);
				string what = What(s);
				// Uses the recipe's first output as the icon, falling back to the recipe id when
				// the book has no entry.
				it.Icon   = r != null && r.Out.Count > 0 ? r.Out[0].Id : s.Recipe;
				it.Whose  = (s.Mine ? StationArt.F("Your {0}", what) : StationArt.F("{0}'s {1}", Owner(s), what)) + ": ";
				if (s.VentOpen)  { it.State = StationArt.F("a vent is open - cover it! {0}", StationArt.Time(s.VentLeft)); it.Colour = StationArt.Bad; }
				else if (s.Ready){ it.State = s.Mine ? StationArt.T("ready to take") : StationArt.T("ready - taking it is theft"); it.Colour = s.Mine ? StationArt.Good : StationArt.Bad; }
				else             { it.State = StationArt.F("{0} to go", StationArt.Time(s.Left)); it.Colour = StationArt.InkSoft; }
				_heaps.Add(it);
			}
			if (v.Loaded.Count > 0)
			{
				var words = new List<string>();
				foreach (var stack in v.Loaded) { var s = stack; words.Add(StationArt.T(Names.Item(s.Id)) + " x" + s.Count); }
				_loadedLine = PauseArt.Fit(StationArt.T("Left here by you:") + " " + string.Join(", ", words), PixelArt.Body, 292);
			}
			else _loadedLine = null;
			// Idle loading tip, shown only at loadable stations.
			_idleLoad = v.Loadable ? StationArt.F("Bring it in trips: {0} leaves what you carry here", Caps.Item) : null;
		}
		/// <summary>
		/// Takes a pooled line, or a new one, and appends it to `_dLines`; callers must overwrite
		/// every field.
		/// </summary>
		private DetailLine NewLine()
		{
			var it = _dPool.Count > 0 ? _dPool[_dPool.Count - 1] : new DetailLine();
			if (_dPool.Count > 0) _dPool.RemoveAt(_dPool.Count - 1);
			_dLines.Add(it);
			return it;
		}
		/// <summary>
		/// Builds the detail column text for a recipe: name, skill, inputs, tools, by-products and
		/// time.
		/// </summary>
		private void Detail(RecipeLine l)
		{
			_dPool.AddRange(_dLines); _dLines.Clear();
			if (l == null) return;
			var r = l.Recipe;
			string make = Names.Recipe(r);
			int     count = r.Out.Count > 0 ? r.Out[0].Count : 1;
			_dWhat  = PauseArt.Fit((count > 1 ? StationArt.T(make) + " x" + count : make), PixelArt.Body, DetailW - 14);
			// Skill counts as met when the level is at least `MinSkill`; a recipe with no skill
			// has `_dSkill` null and draws no skill row.
			_dSkillOk = l.Level >= r.MinSkill;
			_dSkill = r.Skill != null ? StationArt.T(StationNames.Skill(r.Skill.Value)) + " " + l.Level + (r.MinSkill > 0 ? " / " + r.MinSkill : "") : null;
			for (int i = 0; i < r.In.Count; i++)
			{
				var it   = r.In[i];
				// Inputs with no matching `Have` entry count as 0 held.
				int have = i < l.Have.Length ? l.Have[i] : 0;
				var line = NewLine();
				line.Mark = false;
				line.Icon = it.Options[0];
				line.Ok   = have >= it.Count;
				// Held amounts are capped at 999 for display, so 1500 held of 4 needed reads
				// "999/4".
				line.Count = Mathf.Min(have, 999) + "/" + it.Count;
				// The name width leaves room for the icon and the right-aligned count.
				line.Text = PauseArt.Fit(Options(it.Options), PixelArt.Body, DetailW - 18 - PixelText.Width(line.Count, PixelArt.Body));
			}
			for (int i = 0; i < r.Tools.Count; i++)
			{
				// Without a book, the tool id itself is the only option named.
				var opts = Client.Book?.ToolOptions(r.Tools[i]) ?? new List<string> { r.Tools[i] };
				var line = NewLine();
				line.Mark = true; line.Icon = null; line.Count = null;
				line.Ok   = l.HasTool(i);
				line.Text = PauseArt.Fit(Options(opts), PixelArt.Body, DetailW - 12 - 2);
			}
			var also = new List<string>();
			// A chance under 0.999 is shown as a percentage: 0.25 becomes "(25%)".
			foreach (var b in r.By) also.Add(StationArt.T(Names.Item(b.Id)) + (b.Count > 1 ? " x" + b.Count : "") + (b.Chance < 0.999 ? " (" + Mathf.RoundToInt((float)(b.Chance * 100)) + "%)" : ""));
				_dAlso = also.Count > 0 ? PauseArt.Fit(StationArt.T("Also") + " " + string.Join(", ", also), PixelArt.Body, DetailW) : null;
			// Timed recipes scale their work by the skill time factor, and zero work reads "At
			// once". Untimed ones name their minigame surface by the "dish" prefix.
			string time = r.IsTimed
				? (r.Work > 0 ? StationArt.F("{0} of work", StationArt.Time(r.Work * SkillRules.TimeMul(l.Level))) : StationArt.T("At once"))
				: StationArt.T(r.Minigame.StartsWith("dish", StringComparison.Ordinal) ? "Shaped on the stake" : "Forged on the anvil");
			// Passive time is added after the active part, converted with `SecondsPerGameMinute`.
			if (r.HasPassive) time = StationArt.F("{0}, then {1} alone", time, StationArt.Time(r.Passive * SecondsPerGameMinute));
			_dTime = PauseArt.Fit(time, PixelArt.Body, DetailW);
		}
		/// <summary>
		/// Builds the job bar label, the rake label and the description lines.
		/// </summary>
		private void Panel(StationView v, RecipeLine picked)
		{
			var mine = v.Job;
			if (mine != null)
			{
				var r = Client.Book?.Get(mine.Recipe);
				string who = mine.Mine ? StationArt.T("you") : string.IsNullOrEmpty(mine.ActorName) ? StationArt.T("somebody") : mine.ActorName;
				// Three workers read "you and 2 helpers"; two read "you and a helper".
				if (mine.Workers > 1) who = StationArt.F(mine.Workers == 2 ? "{0} and a helper" : "{0} and {1} helpers", who, mine.Workers - 1);
				_jobLabel = StationArt.T(Names.Recipe(r)) + " - " + who;
			}
			// If no heap matches the rake token, the label stays null and `Panel` draws the job
			// bar instead.
			_rakeLabel = null;
			if (Client.Raking) foreach (var s in v.Passive)
				if (s.Token == Client.RakeToken) _rakeLabel = s.Mine ? StationArt.F("Raking out your {0}", What(s)) : StationArt.F("Raking out {0}'s {1}", Owner(s), What(s));
			_about.Clear();
			string about = picked != null && picked.Recipe.Out.Count > 0 ? Names.Description(picked.Recipe.Out[0].Id) : "";
			// The description is wrapped to 292 px and at most three lines.
			if (!string.IsNullOrEmpty(about)) StationArt.Wrap(about, 292, 3, _about);
		}
		private void Words(RecipeLine l)
		{
			var mine = Client.MyJob;
			bool going = mine != null && mine.Recipe == l.Recipe.Id;
			// Own work and helping share keys 1 and 2; other lines key on their state, so the text
			// rebuilds only when one of these changes.
			int key = going ? (mine.Mine ? 1 : 2) : ListX + (int)l.State;
			if (key == _wordsKey) return;
			_wordsKey    = key;
			_dWordsColour = going || l.State == RecipeState.Ready || l.State == RecipeState.Join ? StationArt.Good : StationArt.Bad;
			_dWords      = PauseArt.Fit(going ? StationArt.F(mine.Mine ? "At work - hold {0}" : "Helping - hold {0}", Caps.Use) : StateWords(l, Client.View), PixelArt.Body, DetailW);
		}
		/// <summary>
		/// Folds the job's token, worker count, ownership, helping flag, actor name and raking into
		/// one number. It is -2 when raking with no job and 0 when neither is happening.
		/// </summary>
		private int JobStamp(StationView v)
		{
			var j = v != null ? v.Job : null;
			return j == null ? (Client.Raking ? -2 : 0)
				: ((int)j.Token * 31 + j.Workers) * 31 + (j.Mine ? 1 : 0) + (j.Helping ? 2 : 0) + (j.ActorName?.GetHashCode() ?? 0) * 7 + (Client.Raking ? 5 : 0);
		}
		private string BarRight(bool mine, float secondsLeft)
		{
			// Stamp -1 means the player's own job is paused, which shows a hold hint. Otherwise
			// whole seconds are used, so the time text is rebuilt once per second.
			int stamp = mine && !_working ? -1 : Mathf.CeilToInt(secondsLeft);
			if (stamp != _barKey)
			{
				_barKey   = stamp;
				_barRight = stamp == -1 ? StationArt.F("hold {0} to work", Caps.Use) : StationArt.Time(secondsLeft);
			}
			return _barRight;
		}
		private string StateWords(RecipeLine l, StationView v)
		{
			switch (l.State)
			{
				case RecipeState.Ready: return l.Recipe.IsTimed ? StationArt.T("You can make it") : StationArt.T("You can forge it");
				case RecipeState.Join:  return StationArt.T("Lend a hand");
				// A busy station names whoever is working when the view knows them.
				case RecipeState.Busy:  return v.Job != null && !string.IsNullOrEmpty(v.Job.ActorName) ? StationArt.F("{0} is working here", v.Job.ActorName) : StationArt.T(Why(l));
				default:                return StationArt.T(Why(l));
			}
		}
		/// <summary>
		/// Joins the translated item names with a translated "or", as in "oak or ash".
		/// </summary>
		private string Options(List<string> options)
		{
			var ws = new List<string>(options.Count);
			foreach (var id in options) ws.Add(StationArt.T(Names.Item(id)));
			return string.Join(" " + StationArt.T("or") + " ", ws);
		}
	}
}
