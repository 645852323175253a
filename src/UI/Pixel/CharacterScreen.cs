/*
 * Runs the character-making overlay as a single instance that lasts across scene loads. Offer
 * creates the instance, and Update opens it once the player can make a character, the world is
 * free and any reopen delay has passed. While the screen is open and owns modal input, Read turns
 * mouse, keyboard and pad input into page, row and cell state. Paint then gives that state to
 * CharacterPaint, which fills _drawn with the rectangles that the next frame's clicks and hovers
 * are tested against. Page 0 builds the name and page 1 cycles the look. Submit sends both and
 * shows any refusal, and Named clears the offer and closes the screen.
 */
using System;
using System.Collections.Generic;
using Core;
using UnityEngine;
using Random = System.Random;

namespace UI.Pixel
{
	using Environment = System.Environment;
	public sealed class CharacterScreen : MonoBehaviour
	{
		/// <summary>
		/// Used both as the surface's draw order and in Modal.Open.
		/// </summary>
		const int Order = 39;
		/// <summary>
		/// Seconds of unscaled time that a message from Say stays shown.
		/// </summary>
		const float SaidFor = 6f;
		/// <summary>
		/// Seconds after a deferred close before Update may reopen the screen while the offer still
		/// stands.
		/// </summary>
		const float BackIn = 3f;

		static CharacterScreen _instance;
		/// <summary>
		/// Set by Offer and cleared by Named. While it is set, a closed screen keeps trying to
		/// open.
		/// </summary>
		static bool _offered;
		/// <summary>
		/// Unscaled time before which a closed screen will not reopen. Only Finish(true) sets it.
		/// </summary>
		static float _backAt;

		/// <summary>
		/// CharacterPaint.Paint fills this with what it drew. Read, Clicked and Hovered test the
		/// mouse against the previous frame's rectangles.
		/// </summary>
		readonly CharacterPaint.Drawn _drawn = new CharacterPaint.Drawn();
		readonly TextLine _name = new TextLine(24, TextLine.Kind.Name, 48);

		readonly TextEntry _entry = new TextEntry();

		PixelSurface _surface;
		bool _open;
		/// <summary>
		/// True from the moment Submit sends until the reply arrives. It blocks a second send.
		/// </summary>
		bool _waiting;
		/// <summary>
		/// Makes the account-seeded roll happen only on the first open, so later opens keep the
		/// player's edits.
		/// </summary>
		bool _rolled;
		/// <summary>
		/// _page indexes CharacterPaint.Pages. _row is a part on that page, and _cell is a position
		/// in the given-name or byname list when the row has one.
		/// </summary>
		int _page;
		int _row;
		int _cell;
		/// <summary>
		/// _form picks which given-name list is used and _kind picks which byname list.
		/// </summary>
		int _form;
		int _kind;
		string _said;
		float _saidUntil;
		/// <summary>
		/// Pointer position from the last read, so hover follows only real mouse movement.
		/// </summary>
		Vector3 _mouseWas;
		/// <summary>
		/// The cursor lock from before opening. Finish restores it.
		/// </summary>
		CursorLockMode _lockWas;
		Core.Enums.Dir _facing = Core.Enums.Dir.Down;

		Modes.Rp.CharacterLook _look = Modes.Rp.CharacterLook.Plain;
		PixelPaint _figure;
		string _figureKey;

		public static bool IsOpen => _instance != null && _instance._open;
		public static bool Pending => _offered || IsOpen;

		/// <summary>
		/// Update closes an open screen on the first frame this turns false.
		/// </summary>
		static bool CanOpen =>
			Modes.Rp.CharacterMaking.Active && Net.Authority.HasLocalPlayer &&
			Net.Roster.Local?.Body != null;

		/// <summary>
		/// Statics can outlive a play session when domain reload is off, so they are cleared at the
		/// start of each session.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_instance = null; _offered = false; _backAt = 0f;
		}

		/// <summary>
		/// Creating the instance does not open it. Update opens it once CanOpen holds.
		/// </summary>
		public static void Offer()
		{
			_offered = true;
			Ensure();
		}

		/// <summary>
		/// Closes without setting the reopen delay, and with _offered cleared the screen stays
		/// shut.
		/// </summary>
		public static void Named()
		{
			_offered = false;
			if (_instance != null && _instance._open) _instance.Finish(false);
		}

		static void Ensure()
		{
			// Headless runs get no screen, and at most one instance is made.
			if (_instance != null || Headless.Active) return;
			var go = new GameObject("Character Screen");
			DontDestroyOnLoad(go);
			go.AddComponent<CharacterScreen>();
		}

		void Awake()
		{
			_instance = this;
			_surface = new PixelSurface("Character", Order, transform);
		}

		void OnDestroy()
		{
			// Closing here releases the modal claim and restores the cursor lock.
			if (_open) Finish();
			_surface?.Destroy();
			if (_instance == this) _instance = null;
		}

		void Begin()
		{
			_open = true;
			_waiting = false;
			_said = null;

			// The first look is seeded from the account, so the same account starts from the same
			// look.
			if (!_rolled)
			{
				_rolled = true;
				_look = Modes.Rp.CharacterLook.Rolled(Seed());
			}

			Go(_page);

			Modal.Open(this, Order, true);
			_lockWas = Cursor.lockState;
			Cursor.lockState = CursorLockMode.None;
			_mouseWas = Pointer.At;
			Audio.GameSounds.UI("UI/Paper/Unfold", 0.4f);
		}

		void Finish(bool later = false)
		{
			_open = _waiting = false;
			_entry.Release();
			Modal.Close(this, later);
			Cursor.lockState = _lockWas;
			NetScreens.Closed();
			_surface.Hide();
			// A deferred close leaves _offered set, so Update reopens the screen BackIn seconds
			// later.
			if (later) _backAt = Time.unscaledTime + BackIn;
		}

		static int Seed()
		{
			var name = Net.Roster.Local?.Account ?? "";
			// Each character multiplies the hash by 31 and adds its code, wrapping on overflow,
			// and the mask clears the sign bit. For "ab", 1438*31+97 = 44675, then 44675*31+98 =
			// 1385023.
			int h = 1438;
			foreach (char c in name) h = unchecked(h * 31 + c);
			return h & int.MaxValue;
		}

		void Go(int page)
		{
			// The row is clamped to the new page's length, so a row that was valid on a longer
			// page stays in range.
			_page = Mathf.Clamp(page, 0, CharacterPaint.Pages.Length - 1);
			_row = Mathf.Clamp(_row, 0, CharacterPaint.Pages[_page].Length - 1);
			_cell = 0;
			Audio.GameSounds.UI("UI/Paper/Slide", 0.4f);
		}

		void Say(string text)
		{
			_said = text;
			_saidUntil = Time.unscaledTime + SaidFor;
		}

		void Update()
		{
			if (!_open)
			{
				if (_offered && CanOpen && NetScreens.WorldFree && Time.unscaledTime >= _backAt) Begin();
				return;
			}
			// Checked before input, so nothing is read once the player can no longer make a
			// character.
			if (!CanOpen) { Finish(); return; }
			// Input is read only while this screen owns modal input and no pause, loading or
			// report overlay is up. Painting still goes on.
			if (Modal.Reads(this)
				&& !PauseMenu.IsOpen && !LoadingScreen.IsUp && !ReportWindow.IsOpen)
				Read();
			// Read may have closed the screen.
			if (_open) Paint();
		}

		CharacterPaint.Part Lit => CharacterPaint.Pages[_page][Mathf.Clamp(_row, 0,
			CharacterPaint.Pages[_page].Length - 1)];

		// The chain the cursor steps along on this row, when
		// the row has one.
		string[] Cells(CharacterPaint.Part part)
		{
			switch (part)
			{
				case CharacterPaint.Part.Bynames: return Modes.Rp.CharacterNames.Bynames[_kind];
				case CharacterPaint.Part.Given: return Modes.Rp.CharacterNames.Given[_form];
			}
			return null;
		}

		/// <summary>
		/// Given-name lists are laid out five to a line, bynames four.
		/// </summary>
		static int Columns(CharacterPaint.Part part) => part == CharacterPaint.Part.Given ? 5 : 4;

		void StepRow(int way)
		{
			int n = CharacterPaint.Pages[_page].Length;
			// With five rows, stepping up from row 0 gives (0 - 1 + 5) % 5 = 4.
			_row = (_row + way + n) % n;

			// Moving up a row, the cursor comes in at the
			// start of the last line of that row's list.
			var cells = way < 0 ? Cells(Lit) : null;
			// Lit already reads the new row. With 12 cells in fives, (12 - 1) / 5 * 5 = 10, the
			// first cell of the third line.
			_cell = cells == null ? 0 : Mathf.Max(0, cells.Length - 1) / Columns(Lit) * Columns(Lit);
		}

		void Read()
		{
			var mouse = _surface.Mouse;
			// A move of more than one unit since the last read counts as moved.
			bool moved = (Pointer.At - _mouseWas).sqrMagnitude > 1f;
			_mouseWas = Pointer.At;
			bool clicked = Pointer.Down(0);

			// When the text entry or its keyboard uses this frame's input, nothing else reads it.
			if (_entry.ReadKeyboard(mouse, clicked)) return;
			// Index of the clicked button in _drawn.Hits, or -1. Below, 1 chooses, 2 switches
			// page, 3 rolls and 4 closes.
			int hit = clicked ? NetArt.Clicked(_drawn.Hits, mouse) : -1;

			// On the Box row keys go to the name, so Tab and R switch page or roll only when not
			// typing.
			bool typing = Lit == CharacterPaint.Part.Box;
			_entry.Focus(typing ? _name : null);

			if (hit == 4 || Input.GetKeyDown(KeyCode.Escape)
				|| MenuInput.PadDown(g => g.startButton)) { Finish(true); return; }
			if (hit == 2 || (!typing && (Input.GetKeyDown(KeyCode.Tab)
				|| MenuInput.TabLeft || MenuInput.TabRight)))
			{
				Go(1 - _page);
				return;
			}
			if (hit == 3 || (!typing && (Input.GetKeyDown(KeyCode.R)
				|| MenuInput.PadDown(g => g.buttonNorth))))
			{
				Roll();
				return;
			}

			if (typing) ReadTyping();
			else ReadKeys();

			// Hover is followed only when the mouse moved and no pad is in use, so a resting mouse
			// does not pull back a pad-driven cursor.
			if (clicked) Clicked(mouse);
			else if (moved && !MenuInput.Pad) Hovered(mouse);

			// Runs after Clicked, so it acts on the row and cell the click just set.
			if (hit == 1) Choose();
		}

		void ReadTyping()
		{
			_entry.ReadKeys(true);
			// Enter, Tab and Down leave the box for the next row.
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
				|| Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.DownArrow))
			{ StepRow(1); return; }
			if (Input.GetKeyDown(KeyCode.UpArrow)) { StepRow(-1); return; }
			if (MenuInput.PadDown(g => g.buttonSouth))
			{
				_entry.OpenKeyboard(_drawn.Box, _surface.Scale, true);
				return;
			}
			if (MenuInput.PadDown(g => g.buttonEast)) { Finish(true); return; }
			// Stick steps on a pad move between rows.
			if (Mathf.Abs(MenuInput.Step.y) > 0 && MenuInput.Pad)
			{
				StepRow(MenuInput.Step.y);
			}
		}

		void ReadKeys()
		{
			var step = MenuInput.Step;
			var part = Lit;
			var cells = Cells(part);
			if (cells != null)
			{
				int cols = Columns(part);
				// Sideways steps wrap through every cell across lines. Vertical steps move one
				// line and leave the list at its edge: with 12 cells in fives, down from cell 8
				// would reach 13, so the row changes instead. Rows without a list change their
				// value sideways.
				if (step.x != 0) _cell = (_cell + step.x + cells.Length) % cells.Length;
				else if (step.y > 0 && _cell + cols < cells.Length) _cell += cols;
				else if (step.y < 0 && _cell - cols >= 0) _cell -= cols;
				else if (step.y != 0) StepRow(step.y);
			}
			else if (step.y != 0) StepRow(step.y);
			else if (step.x != 0) Change(part, step.x);

			// Both are checked after the move, so a move and a choice can land in the same frame.
			if (MenuInput.Choose) { Choose(); return; }
			if (MenuInput.Back) { Finish(true); return; }
		}

		void Change(CharacterPaint.Part part, int way)
		{
			switch (part)
			{
				case CharacterPaint.Part.Forms:
					_form = Wrap(_form + way, Modes.Rp.CharacterNames.Given.Length);
					// A new form or kind swaps the list, so the cell resets. These cases return
					// before the sound.
					_cell = 0; return;
				case CharacterPaint.Part.Kinds:
					_kind = Wrap(_kind + way, Modes.Rp.CharacterNames.Bynames.Length);
					_cell = 0; return;
				case CharacterPaint.Part.Hair:
					_look.Hair = Wrap(_look.Hair + way, Player.HairLook.Hairs.Length); break;
				case CharacterPaint.Part.Beard:
					_look.Beard = Wrap(_look.Beard + way, Player.HairLook.Beards.Length); break;
				case CharacterPaint.Part.Colour:
					_look.HairColour = Wrap(_look.HairColour + way, Player.HairLook.Colours.Length); break;
				case CharacterPaint.Part.Eyes:
					_look.Eyes = Wrap(_look.Eyes + way, Player.BodyLook.Eyes.Length); break;
				case CharacterPaint.Part.Skin:
					_look.Skin = Wrap(_look.Skin + way, Player.BodyLook.Skins.Length); break;
				case CharacterPaint.Part.Clothes:
					_look.Clothes = Wrap(_look.Clothes + way,
						Modes.Rp.CharacterLook.Dyes.Length); break;
				// Parts with nothing to cycle make no sound.
				default: return;
			}
			Audio.GameSounds.UI("UI/Paper/Slide", 0.25f);
		}

		/// <summary>
		/// Wrap(-1, 4) = ((-1 % 4) + 4) % 4 = 3. A count of zero or less gives 0.
		/// </summary>
		static int Wrap(int v, int count) => count <= 0 ? 0 : ((v % count) + count) % count;

		void Choose()
		{
			var part = Lit;
			var cells = Cells(part);
			if (cells != null) { Pick(part, cells[Mathf.Clamp(_cell, 0, cells.Length - 1)]); return; }
			// Treats Hair through Clothes as an unbroken run of the enum. Choosing on these, or on
			// Forms and Kinds, steps forward by one.
			if (((byte)part >= (byte)CharacterPaint.Part.Hair && (byte)part <= (byte)CharacterPaint.Part.Clothes)
				|| part == CharacterPaint.Part.Forms || part == CharacterPaint.Part.Kinds)
			{ Change(part, 1); return; }
			if (part == CharacterPaint.Part.Done) { Submit(); return; }
			// Choosing in the box moves on to the next row.
			if (part == CharacterPaint.Part.Box) StepRow(1);
		}

		void Pick(CharacterPaint.Part part, string word)
		{
			var name = _name.Text;
			// The word replaces only the given or the byname part of the current name.
			_name.Set(part == CharacterPaint.Part.Given
				? Modes.Rp.CharacterNames.WithGiven(name, word)
				: Modes.Rp.CharacterNames.WithByname(name, word));
			// A shown message no longer applies once the name changes.
			_said = null;
			Audio.GameSounds.UI("UI/Paper/Slide", 0.3f);
		}

		void Roll()
		{
			// Seeded from the tick count, unlike the first roll, so each press differs.
			var rng = new Random(Environment.TickCount);
			if (_page == 0)
			{
				var givens = Modes.Rp.CharacterNames.Given[_form];
				var bynames = Modes.Rp.CharacterNames.Bynames[_kind];
				// Draws one given name and one byname from the current lists, joined by a space.
				_name.Set(givens[rng.Next(givens.Length)] + " " + bynames[rng.Next(bynames.Length)]);
			}
			else _look = Modes.Rp.CharacterLook.Rolled(rng.Next());
			_said = null;
			Audio.GameSounds.UI("UI/Paper/Slide", 0.4f);
		}

		// Tidied before anyone is asked whether the name
		// will do.
		void Submit()
		{
			if (_waiting) return;
			// The cleaned name is checked and, if it passes, written back to the box before
			// sending.
			var name = Modes.Rp.CharacterNames.Clean(_name.Text);
			var problem = Modes.Rp.CharacterNames.Problem(name);
			// A rejected name shows its localised reason for SaidFor seconds and is not sent.
			if (problem != null) { Say(Loc.T(problem)); return; }
			_name.Set(name);

			_waiting = true;
			Audio.GameSounds.UI("UI/Paper/Unfold", 0.4f);
			// The reply clears _waiting. If the screen has closed meanwhile nothing is shown, a
			// reason is shown as a message, and a null reason does nothing more here.
			Modes.Rp.CharacterMaking.Send(name, _look, why =>
			{
				_waiting = false;
				if (!_open) return;

				if (why != null) { Say(Loc.T(why)); return; }
			});
		}

		void Hovered(Vector2Int mouse)
		{
			// The first row rectangle that contains the mouse wins. On list rows the hovered cell
			// also follows the mouse.
			for (int row = 0; row < _drawn.Rows.Count; row++)
				if (_drawn.Rows[row].Contains(mouse))
				{
					_row = row;
					Cursors.Want(CursorArt.Kind.Hand);

					var cells = Lit == CharacterPaint.Part.Given ? _drawn.Given
						: Lit == CharacterPaint.Part.Bynames ? _drawn.Bynames : null;
					if (cells != null)
						for (int i = 0; i < cells.Count; i++)
							if (cells[i].Contains(mouse)) _cell = i;
					return;
				}
		}

		void Clicked(Vector2Int mouse)
		{
			// Click tests run in this order and stop at the first hit.
			for (int i = 0; i < _drawn.Tabs.Count; i++)
				if (_drawn.Tabs[i].Contains(mouse))
				{ if (i != _page) Go(i); return; }

			if (_drawn.TurnLeft.Contains(mouse) || _drawn.TurnRight.Contains(mouse))
			{
				Turn(_drawn.TurnRight.Contains(mouse) ? 1 : -1);
				return;
			}

			if (_drawn.Done.Contains(mouse))
			{
				// Clicking Done puts the cursor on the last row of the page before submitting.
				_row = CharacterPaint.Pages[_page].Length - 1;
				Submit();
				return;
			}

			if (_drawn.Box.Contains(mouse))
			{
				_row = 0;
				// The on-screen keyboard opens unless a hardware keyboard has been seen, or
				// whenever the box was tapped.
				if (!TextEntry.KeyboardSeen || TextEntry.Tapped)
				{
					_entry.OpenKeyboard(_drawn.Box, _surface.Scale, true);
				}
				return;
			}

			for (int i = 0; i < _drawn.Forms.Count; i++)
				if (_drawn.Forms[i].Contains(mouse)) { _form = i; _cell = 0; return; }
			for (int i = 0; i < _drawn.Kinds.Count; i++)
				if (_drawn.Kinds[i].Contains(mouse)) { _kind = i; _cell = 0; return; }

			for (int i = 0; i < _drawn.Given.Count; i++)
				if (_drawn.Given[i].Contains(mouse))
				{ _cell = i; Pick(CharacterPaint.Part.Given,
					Modes.Rp.CharacterNames.Given[_form][i]); return; }
			for (int i = 0; i < _drawn.Bynames.Count; i++)
				if (_drawn.Bynames[i].Contains(mouse))
				{ _cell = i; Pick(CharacterPaint.Part.Bynames,
					Modes.Rp.CharacterNames.Bynames[_kind][i]); return; }

			// Arrow pairs exist only on page 1. Left[i] and Right[i] step the part at Hair + i, in
			// the same order as Values.
			if (_page != 1) return;
			for (int i = 0; i < _drawn.Left.Length; i++)
			{
				if (_drawn.Left[i].Contains(mouse))
					Change((CharacterPaint.Part)((byte)CharacterPaint.Part.Hair + i), -1);
				else if (_drawn.Right[i].Contains(mouse))
					Change((CharacterPaint.Part)((byte)CharacterPaint.Part.Hair + i), 1);
			}
		}

		void Turn(int way)
		{
			// A step of +1 turns Down, Left, Up, Right and wraps round.
			var order = new[] { Core.Enums.Dir.Down, Core.Enums.Dir.Left,
				Core.Enums.Dir.Up, Core.Enums.Dir.Right };
			int look = Array.IndexOf(order, _facing);
			_facing = order[Wrap(look + way, order.Length)];
		}

		// Rebuilt only when the look or the facing changes.
		PixelPaint Figure()
		{
			// The key joins the look's hash with the facing, so a turn or any look change rebuilds
			// the figure.
			int key = _look.GetHashCode();
			var newKey = key + "|" + _facing;
			if (newKey == _figureKey) return _figure;
			_figureKey = newKey;

			var pieces = new List<GameObject>();
			foreach (var path in _look.Pieces())
			{
				var piece = Player.Outfitter.Thing(path);
				// Each piece is added once, and null results are skipped.
				if (!ReferenceEquals(piece, null) && !pieces.Contains(piece)) pieces.Add(piece);
			}
			var loadout = new Modes.Brawl.Loadout
			{
				Hair = _look.Hair, Beard = _look.Beard,
				HairColour = _look.HairColour, Eyes = _look.Eyes, Skin = _look.Skin,
			};
			_figure = Modes.Brawl.Mannequin.Figure(pieces, null, _facing, loadout);
			return _figure;
		}

		/// <summary>
		/// One string per look row, Hair through Clothes, in the order the arrow pairs index.
		/// </summary>
		string[] Values() => new[]
		{
			Loc.T(Loc.In("hair", Player.HairLook.Hairs[_look.Hair].Name)),
			Loc.T(Loc.In("beard", Player.HairLook.Beards[_look.Beard].Name)),
			Loc.T(Loc.In("hair colour", Player.HairLook.Colours[_look.HairColour].Name)),
			Loc.T(Player.BodyLook.EyeName(_look.Skin, _look.Eyes)),
			Loc.T(Player.BodyLook.SkinName(_look.Skin)),
			Loc.T(Loc.In("clothes", Modes.Rp.CharacterLook.Dyes[_look.Clothes].word)),
		};

		/// <summary>
		/// Matches Values row for row. The hair and beard rows have no swatch.
		/// </summary>
		Color32?[] Swatches() => new Color32?[]
		{
			null, null,
			Player.HairLook.Colours[_look.HairColour].Mid,
			Player.BodyLook.EyeSwatch(_look.Skin, _look.Eyes),
			Player.BodyLook.SkinSwatch(_look.Skin),
			Modes.Rp.CharacterLook.Dyes[_look.Clothes].colour,
		};

		void Paint()
		{
			// Worked out every frame, so the problem shows while the player types, before any
			// Submit.
			string problem = Modes.Rp.CharacterNames.Problem(Modes.Rp.CharacterNames.Clean(_name.Text));
			// Said is passed only until SaidFor runs out.
			var view = new CharacterPaint.View
			{
				Page = _page,
				Row = _row,
				Cell = _cell,
				Name = _name,
				Caret = NetArt.CaretOn,
				Form = _form,
				Kind = _kind,
				Values = Values(),
				Swatches = Swatches(),
				Figure = Figure(),
				Problem = problem,
				Said = Time.unscaledTime < _saidUntil ? _said : null,
				Waiting = _waiting,
				Pad = MenuInput.Pad,
			};
			var p = _surface.Begin();
			CharacterPaint.Paint(p, _surface.Size, _surface.Mouse, ref view, _drawn);
			if (_entry.PadKeyboardOpen)
			{
				// Centres the keyboard 4 pixels above the bottom edge. With a surface 320 wide and
				// a keyboard 200 wide, x is 60.
				const int margin = 4;
				_entry.DrawKeyboard(p, (p.W - _entry.KeyboardWidth) / 2, p.H - _entry.KeyboardHeight - margin);
			}
			_surface.Show(p);
		}
	}
}
