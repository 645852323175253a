using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;

namespace Modding
{
	// The page a player gets when they open a server whose mods don't match theirs. It names what the server
	// runs and what they have, and says whether the difference can be mended here - the mods the server wants
	// can be got from the Workshop while still on the menu. Once they are, joining is one press: the installed
	// mods are switched to the server's and the join goes on. Anything the player has that isn't in the
	// server's list is switched off too, and that is said here.
	public sealed class ModsJoin : MonoBehaviour
	{
		private const int Order = 48;
		private static ModsJoin _instance;

		private readonly ModsJoinSheet _s = new ModsJoinSheet();
		private PixelSurface _surface;
		private System.Action _join;

		private bool _open;
		private Vector3 _mouseWas;

		public static bool IsOpen => _instance != null && _instance._open;

		/// <summary>
		/// Clears the static when play starts, so a run without a domain reload doesn't keep a
		/// destroyed page from the last one.
		/// </summary>
		[UnityEngine.RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics() => _instance = null;

		/// <summary>
		/// On a headless run nothing opens and `join` is never called. Otherwise one page is made
		/// and kept across scenes, then reused.
		/// </summary>
		public static void Open(List<Mods.ServerMod> server, System.Action join)
		{
			if (Core.Headless.Active) return;
			if (_instance == null)
			{
				GameObject go = new GameObject("Server Mods");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<ModsJoin>();
			}
			_instance.Show(server, join);
		}

		private void Awake()
		{
			_instance = this;
			_surface = new PixelSurface("Server Mods", Order, transform);
		}
		private void OnDestroy()
		{
			// Being destroyed while open still has to release the modal hold.
			if (_open) Hide();
			_surface?.Destroy();
			if (_instance == this) _instance = null;
		}

		private void Show(List<Mods.ServerMod> server, System.Action join)
		{
			_s.Server.Clear(); _s.Server.AddRange(server);
			_join = join;
			_s.Auto = false;
			_s.Row = -1; _s.Top = 0; _s.Button = 0;
			_open = true;
			enabled = true;
			// Taken now so the first frame doesn't count the pointer as moved.
			_mouseWas = Core.Pointer.At;
			Modal.Open(this, Order);
			Cursor.lockState = CursorLockMode.None;
			Audio.GameSounds.UI("UI/Paper/Unfold", 0.45f, 1f);
		}

		// `back` says whether this closes for a step back (Back / Esc) rather than because it was joined
		// through or the menu went away.
		private void Hide(bool back = false)
		{
			// A second call does nothing, so Update and OnDestroy can both reach it.
			if (!_open) return;
			_open = false;
			_s.Auto = false;
			Modal.Close(this, back);
			_surface.Hide();
			enabled = false;
		}

		private void Update()
		{
			if (!_open) return;
			// The menu went away or the loading screen came up: close without stepping back.
			if (!MainMenu.IsUp || LoadingScreen.IsUp) { Hide(); return; }
			// Lines are rebuilt every frame, so progress and the states stay current and Read sees
			// this frame's lines.
			_s.Weigh();
			// Waiting for the downloads and they're all in - join now instead of waiting for a button press.
			if (_s.Auto && _s.AllReady) { Join(); return; }

			if (Modal.Reads(this)) Read();
			// Read may have closed the page, and then nothing is drawn.
			if (!_open) return;

			PixelPaint p = _surface.Begin();
			_s.Paint(p, _surface.Size, _surface.Mouse);
			_surface.Show(p);
		}

		private void Read()
		{
			Vector2Int mouse = _surface.Mouse;
			// Hover only takes the selection once the pointer moves, so a resting pointer can't
			// undo a key or pad choice.
			bool stay = (Core.Pointer.At - _mouseWas).sqrMagnitude > 1f;
			_mouseWas = Core.Pointer.At;
			bool press = Input.GetMouseButtonDown(0);
			// Hint hits come back as the sheet's HintChoose (1) or HintBack (2).
			int hit = press ? NetArt.Clicked(_s.Hits, mouse) : -1;

			if (MenuInput.Back || Input.GetMouseButtonDown(1) || hit == 2)
			{
				Hide(true);
				Audio.GameSounds.UI("UI/Paper/Fold", 0.35f, 1f);
				return;
			}

			Vector2Int step = MenuInput.Step;
			if (step.y != 0)
			{
				int count = _s.Lines.Count;
				// Up from the buttons goes to the last row. Stepping past either end of the rows
				// goes back to the buttons (-1). Down from the buttons does nothing.
				if (_s.Row < 0 && step.y < 0 && count > 0) _s.Row = count - 1;
				else if (_s.Row >= 0)
				{
					int r = _s.Row + step.y;
					_s.Row = r >= 0 && r < count ? r : -1;
				}
				Audio.GameSounds.UI("UI/Paper/Slide", 0.25f, 1f);
			}
			else if (step.x != 0)
			{
				_s.Row = -1;
				_s.Button = Mathf.Clamp(_s.Button + step.x, 0, _s.Buttons.Length - 1);
				Audio.GameSounds.UI("UI/Paper/Slide", 0.25f, 1f);
			}

			if (Input.mouseScrollDelta.y != 0f) _s.Top = Mathf.Clamp(_s.Top - (int)Mathf.Sign(Input.mouseScrollDelta.y), 0, Mathf.Max(0, _s.Lines.Count - ModsJoinSheet.Shown));

			if (!MenuInput.Pad)
			{
				// RowRects holds only the rows on screen, so index i is line Top + i.
				for (int i = 0; i < _s.RowRects.Count; i++)
					if (_s.RowRects[i].Contains(mouse) && (stay || press)) _s.Row = _s.Top + i;
				for (int b = 0; b < _s.Buttons.Length; b++)
					if (_s.Buttons[b].Contains(mouse))
					{
						Cursors.Want(CursorArt.Kind.Hand);
						if (stay || press) { _s.Row = -1; _s.Button = b; }
						// Returns so the same click doesn't also reach the Choose check below.
						if (press) { Press(); return; }
					}
			}

			if (MenuInput.Choose || hit == 1) Press();
		}

		// A row opens its mod's own page on the Workshop; otherwise the selected button is used.
		private void Press()
		{
			if (_s.Row >= 0 && _s.Row < _s.Lines.Count)
			{
				if (_s.Lines[_s.Row].Workshop != 0) Workshop.OpenPage(_s.Lines[_s.Row].Workshop);
				return;
			}
			switch (_s.Button)
			{
				case 0: MainPressed(); break;
				// With no page to open, it stays a dead press.
				case 1: if (_s.PageOf() != 0) Workshop.OpenPage(_s.PageOf()); break;
				// Button 2, Back.
				default: Hide(true); Audio.GameSounds.UI("UI/Paper/Fold", 0.35f, 1f); break;
			}
		}

		private void MainPressed()
		{
			if (!_s.Main().Item2) return;
			if (_s.AllReady) { Join(); return; }

			// A second press while waiting stops the wait; otherwise every mod that can be got is asked for,
			// and the join follows by itself once they're down, unless something can't be mended here.
			if (_s.Auto && _s.Coming) { _s.Auto = false; Audio.GameSounds.UI("UI/Paper/Slide", 0.4f, 1f); return; }
			// Lines has one entry per server mod, in the same order, from this frame's Weigh, so i
			// indexes both.
			for (int i = 0; i < _s.Server.Count; i++)
			{
				ModsJoinSheet.Need n = _s.Lines[i].Need;
				if (n != ModsJoinSheet.Need.Get && n != ModsJoinSheet.Need.Update && n != ModsJoinSheet.Need.Failed) continue;
				Workshop.Get(_s.Server[i].Workshop, _s.Lines[i].Name);
			}
			// With a blocked line the downloads still start, but the join waits for a press.
			_s.Auto = !_s.Blocked;
			Audio.GameSounds.UI("UI/Paper/Write", 0.4f, 1f);
		}

		// Everything's here, so the mods in use become exactly the server's; what the player has that the
		// server doesn't is switched off.
		private void Join()
		{
			List<string> want = new List<string>();
			foreach (Mods.ServerMod s in _s.Server) want.Add(s.Id);

			// Only switched when the server's set isn't already what runs.
			List<Mods.Found> used = new List<Mods.Found>();
			foreach (Mods.Found f in Mods.Installed) if (want.Contains(f.Id)) used.Add(f);
			if (!Mods.Running(used)) Mods.Use(want);

			// The page is closed before the join runs.
			System.Action go = _join;
			Hide();
			go?.Invoke();
		}
	}
}
