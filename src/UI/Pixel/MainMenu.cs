/*
 * Runs the title menu as one component that is created when the menu scene loads, unless a mode
 * takes over, a menu already exists, or a pending profile start skips it. Each frame, Update
 * advances an intro clock, hands off any held start, and reads input once the intro allows it.
 * Paint then passes the state to MainMenuArt, which draws into a pixel buffer and refills _hits
 * with one rectangle per item for the next Read. Opening a group pushes the current level onto a
 * stack, and Up pops it. Leaving is a 0.6 second fade driven by _leave, after which the stored
 * action runs once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Core;
using Modding;
using Modding.Bench;
using Modes;
using Modes.Profiles;
using Audio;

namespace UI.Pixel
{
	using Camera = UnityEngine.Camera;
	public class MainMenu : MonoBehaviour
	{
		public const string SceneName = "MainMenu";
		public const string GameScene = "MainGame";
		static readonly Color Backdrop = new Color(0.06f, 0.045f, 0.04f, 1f);
		static MainMenu _instance;

		PixelCanvas _canvas;
		RawImage _image;
		RawImage _under;
		Texture2D _texture;
		/// <summary>
		/// Scratch buffer handed to PixelPaint.Upload; it is reallocated together with _texture
		/// only when the painted size changes.
		/// </summary>
		Color32[] _flipped;
		/// <summary>
		/// Item rectangles in menu pixels, indexed like _items; Read sees the ones from the
		/// previous Paint, and Show clears them so a new level never hits the old level's boxes.
		/// </summary>
		readonly List<RectInt> _hits = new();

		List<MenuEntry> _entries = new();
		public const string BackLabel = "Back";

		string[] _items;
		bool[] _enabled;
		int _item;
		/// <summary>
		/// Each level above the shown one, with the index that was selected when it was left.
		/// </summary>
		readonly Stack<(List<MenuEntry>, int)> _above = new();

		ProfileStart _start;

		/// <summary>
		/// Intro clock in unscaled seconds.
		/// </summary>
		float _t;
		/// <summary>
		/// Below zero means not leaving; from 0 it climbs to 1 over 0.6 seconds.
		/// </summary>
		float _leave = -1f;
		Action _then;

		Vector3 _mouseWas;

		VideoPlayer _video;
		RenderTexture _videoTexture;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Appear()
		{
			if (Headless.Active)
				return;

			ProfileBoot.FirstScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

			// Removing first keeps the handler from being registered twice if Appear runs again.
			UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
			UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
			// sceneLoaded has already fired for the first scene, so the handler is called by hand
			// for it.
			Loaded(UnityEngine.SceneManagement.SceneManager.GetActiveScene(), UnityEngine.SceneManagement.LoadSceneMode.Single);
		}

		static void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
		{
			if (scene.name != SceneName)
				return;

			// a mode is carrying out its own proceeding. Nothing here should
			// shut it down, ask anything, or start anything off to the side
			if (ModeFlow.TakesOver)
				return;

			if (FindAnyObjectByType<MainMenu>() != null)
				return;

			ProfileStart pend = ProfileBoot.TakeStart();

			if (ProfileBoot.SkipsMenu(pend))
			{
				// A skipping start that runs means no menu at all; if Run fails, the start is
				// dropped and the menu shows normally.
				if (ProfileBoot.Run(pend))
					return;

				pend = null;
			}

			GameObject go = new GameObject("Main Menu");
			MainMenu from = go.AddComponent<MainMenu>();
			// The start is only held here and is run from the first Update.
			from._start = pend;
		}

		public static void LoadArt()
		{
			// the seal and the title art are all worked out here and
			// published as prepared pictures, so the menu is never
			// sat there building them out of the texture always
			if (MainMenuArt.Seal == null)
				MainMenuArt.Seal = Load("PixelUI/Seal");

			if (MainMenuArt.Title == null)
				MainMenuArt.Title = Load("PixelUI/Title");

			if (MainMenuArt.Parts == null)
				MainMenuArt.Parts = Load("PixelUI/TitleParts");
		}

		public static bool IsUp => _instance != null;

		public static void FadeOut(Action then)
		{
			// With no menu up, the action runs at once instead of after a fade.
			if (_instance != null)
				_instance.Go(then);
			else
				then?.Invoke();
		}

		/// <summary>
		/// Clears the static so a destroyed menu is not reported as up when play starts again
		/// without a domain reload.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_instance = null;
		}

		void Awake()
		{
			_instance = this;

			// Entries are built first so _items and _enabled exist before the first Paint.
			Lines();
			LoadArt();

			Behind();

			_canvas = PixelCanvas.Make("Main Menu Canvas", 45, false);
			_canvas.transform.SetParent(transform, false);

			_under = PixelUI.Picture("Main Menu Under", _canvas.Content, Texture2D.whiteTexture, false);
			_under.material = null;
			_under.color = MainMenuArt.Night;
			// Hidden until Paint reports a non-zero offset for the art.
			_under.enabled = false;

			_image = PixelUI.Picture("Main Menu", _canvas.Content, null, false);

			PauseMenu.Suppressed = true;
			// The same owner is passed in OnDestroy to lift the block.
			Controls.Block(this, true);

			Cursor.visible = true;
			Cursor.lockState = CursorLockMode.None;

			TimeScale.Reset(SceneName);
		}

		void Start()
		{
			// A camera is only made when the scene has none; parenting it here destroys it with
			// the menu.
			if (Camera.main != null)
				return;

			GameObject camera = new GameObject("Menu Camera") { tag = "MainCamera" };
			Camera cam = camera.AddComponent<Camera>();
			cam.orthographic = true;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = Backdrop;
			cam.transform.SetParent(transform, false);
		}

		void Lines()
		{
			_above.Clear();
			Show(ProfileBoot.Entries(
				() =>
				{
					PauseMenu.OpenFromMenu(false);
				},
				() => Go(Quit)), 0);
		}

		void Show(List<MenuEntry> entries, int item)
		{
			_entries = entries;
			_items = new string[_entries.Count];
			_enabled = new bool[_items.Length];
			// Clamped into range, and 0 on an empty list; for example, item 5 with three entries
			// becomes 2.
			_item = Mathf.Clamp(item, 0, Mathf.Max(0, _items.Length - 1));
			_hits.Clear();

			for (int i = 0; i < _entries.Count; i++)
				_items[i] = _entries[i].Label;
		}

		// A grouped option gives its contents and a Back option in place of
		// the current level, which is kept to return to
		void Open(MenuEntry group)
		{
			_above.Push((_entries, _item));

			List<MenuEntry> show = new List<MenuEntry>(group.Children);
			// Back is always the last entry of an opened group.
			show.Add(new MenuEntry { Label = BackLabel, Chosen = Up });

			Show(show, 0);

			GameSounds.UI("UI/Paper/Slide", 0.3f, 1f);
		}

		void Up()
		{
			if (_above.Count == 0)
				return;

			var (entries, item) = _above.Pop();

			Show(entries, item);
			GameSounds.UI("UI/Paper/Slide", 0.3f, 1f);
		}

		void OnDestroy()
		{
			if (_instance == this)
				_instance = null;

			PauseMenu.Suppressed = false;
			Controls.Block(this, false);

			// Frees the render texture's GPU memory, which is not released by the component's
			// destruction alone.
			if (_videoTexture != null)
				_videoTexture.Release();
		}

		void Behind()
		{
			VideoClip clip = Resources.Load<VideoClip>("Menu/Background");

			if (clip == null)
				return;

			// Depth 0 means no depth buffer; the texture matches the clip's size.
			_videoTexture = new RenderTexture((int)clip.width, (int)clip.height, 0)
			{
				name = "Menu Video",
			};

			_video = gameObject.AddComponent<VideoPlayer>();
			_video.clip = clip;
			_video.isLooping = true;
			_video.renderMode = VideoRenderMode.RenderTexture;
			_video.targetTexture = _videoTexture;
			_video.audioOutputMode = VideoAudioOutputMode.None;
			_video.Play();

			// a screen space canvas of its own
			GameObject holder = new GameObject("Menu Video Canvas");
			holder.transform.SetParent(transform, false);

			Canvas canvas = holder.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = 0;

			RawImage image = new GameObject("Video").AddComponent<RawImage>();
			image.transform.SetParent(holder.transform, false);

			image.texture = _videoTexture;
			image.raycastTarget = false;

			RectTransform box = image.rectTransform;
			box.anchorMin = Vector2.zero;
			box.anchorMax = Vector2.one;
			box.offsetMin = box.offsetMax = Vector2.zero;

			AspectRatioFitter fit = image.gameObject.AddComponent<AspectRatioFitter>();
			fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
			// EnvelopeParent covers the whole screen and crops the overflow; a 1920x1080 clip
			// gives a ratio of about 1.78, and the Max keeps a zero height from dividing by zero.
			fit.aspectRatio = clip.width / Mathf.Max(1f, clip.height);
		}

		static PixelPaint Load(string path)
		{
			Texture2D tex = ModResources.Load<Texture2D>(path);

			// Returning null leaves the art field empty, so a later LoadArt tries again.
			if (tex == null || !tex.isReadable)
				return null;

			Color32[] px = tex.GetPixels32();
			PixelPaint paint = new PixelPaint(tex.width, tex.height);

			// Texture rows start at the bottom and paint rows at the top, so for a height of 4,
			// paint row 0 is copied from texture row 3.
			for (int y = 0; y < tex.height; y++)
				Array.Copy(px, (tex.height - 1 - y) * tex.width, paint.Px, y * tex.width, tex.width);

			return paint;
		}

		Vector2Int Mouse
		{
			get
			{
				Vector3 p = Pointer.At;

				// Screen y counts up from the bottom, so it is flipped; with a scale of 3 and a
				// height of 720, the point (30, 700) becomes (10, 6).
				return new Vector2Int(
					Mathf.FloorToInt(p.x / PixelUI.Scale),
					Mathf.FloorToInt((Screen.height - p.y) / PixelUI.Scale));
			}
		}

		void Update()
		{
			// The cap keeps one long frame, such as after a load, from jumping the intro forward.
			float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

			// take any hand off to another scene without having been shown
			// first, so the menu neither flashes nor stops anything
			if (_start != null)
			{
				ProfileStart go = _start;

				_start = null;
				ProfileBoot.Run(go);
			}

			// the clock does not start while the loading screen is still up
			if (_t > 0f || !LoadingScreen.IsUp)
				_t += dt;

			// a menu of the mods own is what the player is after, so put this
			// one away rather than have the two on top of one another.
			bool stand = PixelGameHost.IsOpen || ModBench.IsOpen;

			// Writes only on a change.
			if (_image != null && _image.enabled == stand)
				_image.enabled = !stand;

			if (stand)
				return;

			bool skip = MenuInput.Choose || MenuInput.Back || Pointer.Down(0) || Input.anyKeyDown;

			// A press between 0.2 and 3.65 seconds jumps to the end of the intro, and in that
			// frame nothing is read; input is read from 2.85 seconds while nothing else is open.
			if (_t < 3.65f && _t > 0.2f && skip && _leave < 0f)
				_t = 3.65f;
			else if (_leave < 0f && !PauseMenu.IsOpen && !Journal.IsOpen && !NetScreens.Busy && !ModeFlow.Running && _t >= 2.85f)
				Read();

			if (_leave >= 0f)
			{
				_leave += dt / 0.6f;

				if (_leave >= 1f && _then != null)
				{
					// _then is cleared before the call, so the action runs once even if it throws
					// or calls Go again.
					Action then = _then; _then = null; then();
				}
			}

			Paint();
		}

		void Read()
		{
			// Enabled states are asked for again on every read, since the predicates can change.
			for (int i = 0; i < _entries.Count; i++)
				_enabled[i] = Allowed(_entries[i]);

			if (_items.Length == 0)
				return;

			// If the current entry has become disabled, the selection moves forward to the next
			// one that is enabled.
			if (!_enabled[_item])
				_item = Next(_item, 1);

			int was = _item;

			Vector2Int step = MenuInput.Step;

			if (step.y != 0)
				_item = Next(_item, step.y);

			// Hover takes the selection only when the pointer really moves, so a keyboard choice
			// is not overwritten by a still mouse.
			bool moved = (Pointer.At - _mouseWas).sqrMagnitude > 1f;
			_mouseWas = Pointer.At;

			Vector2Int p = Mouse;

			for (int i = 0; i < _hits.Count && i < _items.Length; i++)
			{
				if (MenuInput.Pad || !_enabled[i])
					continue;

				if (_hits[i].Contains(p))
				{
					Cursors.Want(CursorArt.Kind.Hand);

					if (moved)
						_item = i;

					// A click selects and chooses at once; returning skips the keyboard checks for
					// this frame.
					if (Pointer.Down(0))
					{
						_item = i;
						Choose();
						return;
					}
				}
			}

			if (_item != was)
				GameSounds.UI("UI/Paper/Lift", 0.6f, 1f);

			if (MenuInput.Choose)
			{
				Choose();
				return;
			}

			if (MenuInput.Back && _above.Count > 0)
			{
				Up();
				return;
			}
		}

		static bool Allowed(MenuEntry entry)
		{
			try
			{
				// A missing predicate means always enabled; a throwing one is logged and counts as
				// disabled.
				return entry.Enabled == null || entry.Enabled();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return false;
			}
		}

		// The nearest entry from "from" in the given direction that may be
		// chosen, wrapping around the list
		int Next(int from, int way)
		{
			for (int walked = 1; walked <= _items.Length; walked++)
			{
				// The second modulo keeps the index non-negative; with four items, from 0 and way
				// -1 gives (-1 % 4 + 4) % 4 = 3.
				int i = ((from + way * walked) % _items.Length + _items.Length) % _items.Length;

				if (_enabled[i])
					return i;
			}

			// Only reached when no entry is enabled, since the last step of the walk lands back on
			// from.
			return from;
		}

		void Choose()
		{
			if (_item >= _items.Length || !_enabled[_item])
				return;

			// a group opens its options instead of doing anything
			if (_entries[_item].Children != null)
			{
				Open(_entries[_item]);
				return;
			}

			GameSounds.UI("UI/Paper/Slide", 0.45f, 1f);

			try
			{
				// A failing action is logged, so one bad entry does not stop the menu's Update.
				_entries[_item].Chosen?.Invoke();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		void Go(Action then)
		{
			// Calling again restarts the fade and replaces the pending action.
			_leave = 0f;
			_then = then;
		}

		static void Quit() => Application.Quit();

		void Paint()
		{
			Vector2Int view = PixelUI.Size;

			MainMenuArt.Reading read = new()
			{
				W = view.x,
				H = view.y,
				T = _t,

				Items = _items,
				Enabled = _enabled,
				Item = _item,
				Leave = Mathf.Clamp01(_leave),
				Pad = MenuInput.Pad,
				PlayStation = MenuInput.Kind == MenuInput.PadKind.PlayStation,
				Version = $"{ProfileBoot.Active.Tag ?? "Early build"} {Application.version}",
			};

			// Also refills _hits and gives the offset at which the art is placed.
			PixelPaint paint = MainMenuArt.Paint(in read, _hits, out Vector2Int under);

			// The texture is only rebuilt when the painted size changes.
			if (_texture == null || _texture.width != paint.W || _texture.height != paint.H)
			{
				if (_texture != null)
					Destroy(_texture);

				_texture = new Texture2D(paint.W, paint.H, TextureFormat.RGBA32, false)
				{
					filterMode = FilterMode.Point,
					wrapMode = TextureWrapMode.Clamp,
				};

				_flipped = new Color32[paint.Px.Length];
				_image.texture = _texture;
			}

			PixelPaint.Upload(paint, _texture, _flipped);
			PixelUI.Place(_image.rectTransform, under.x, under.y, paint.W, paint.H);

			// When the art is offset, the plain night fill is laid under it at the origin, at the
			// same size.
			bool bar = under != Vector2Int.zero;

			if (_under.enabled != bar)
				_under.enabled = bar;

			if (bar)
				PixelUI.Place(_under.rectTransform, 0, 0, paint.W, paint.H);

			// The cursor is hidden while a gamepad is in use.
			Cursor.visible = !MenuInput.Pad;
		}
	}
}
