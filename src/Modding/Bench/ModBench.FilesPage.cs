/*
 * The Files page of the bench copies one of the game's own files ("ours") into the mod's folder
 * and shows the mod's copy beside ours. A picture opens in a pixel editor, a sound as a pair of
 * cards with play buttons, and a text as a pair of text panes. The page also edits the mod's words
 * for a language. PickOurs and CopyOurs write the copy and then call OpenOver, which builds the
 * page once through FilesPage and then refills its bar, middle and side for the file's kind. Texts
 * wait in _texts and _textsUnsaved, and words in the _words cache with their Unsaved flag. After
 * each edit the code calls _project.Changed and State. OpenOver and OpenWords each clear the
 * other's open marker, so the page shows a file or a language, never both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

using Modding.Bench.Pick;

namespace Modding.Bench
{
	/// <summary>
	/// The Files page: one of the game's files as the mod has it, beside the game's own,
	/// and the mod's words in other languages.
	/// </summary>
	public sealed partial class ModBench
	{
		/// <summary>
		/// Picks one of ours ("Copy in"): a picture or sound or text of the game, copied into
		/// the mod's own folder and opened on the Files page.
		/// </summary>
		void PickOurs(VisualElement under)
		{
			// An empty index means there is nothing to pick from, so the user is told to place a
			// file by hand and no picker is opened.
			Overlay.OursIndex ours = Ours();
			if (ours.Files.Count == 0) {
				Toast("The game's list of its files isn't here yet (ModResourceIndex): put a file at resources/<path> by hand");
				return;
			}
			// The picker is asked for a picture, a sound or a text, with OursOnly set.
			var want = new PickWant("one of ours to copy in", Modding.Bench.Pick.PickKind.Picture, Modding.Bench.Pick.PickKind.Sound, Modding.Bench.Pick.PickKind.Text) {
				Optional = false, OursOnly = true
			};
			// The callback gets null when nothing was picked. A picked value that the index can't
			// match to a file is ignored too.
			PickerView.Open(_root, under, want, null, (p, _) => {
				if (p == null)
					return;
				Overlay.OursFile f = ours.Of(p.Value);
				if (f != null)
					CopyOurs(f);
			});
		}

		/// <summary>
		/// Saves the chosen ours into the mod: a picture read back at its own size, a sound
		/// written as a WAV from its sample data, a text kept unsaved with the project's texts.
		/// The file's own page opens.
		/// </summary>
		void CopyOurs(Overlay.OursFile f)
		{
			// This is the mod's file name for this ours, used for pictures and texts; the sound
			// case replaces it with its own .wav path.
			string file = Overlay.Over.FileFor(f);
			switch (f.Kind) {
				case Overlay.OverKind.Picture: {
					var src = ModResources.Ours<Texture2D>(f.Path);
					if (src == null) {
						Toast("ours can't be read at " + f.Path);
						return;
					}
					// The loaded texture may not be readable on the CPU, so ReadBack makes an
					// RGBA32 copy at the same width and height.
					Texture2D copy = ReadBack(src);
					copy.name = f.Name;
					_project.Replace(file, copy);
					break;
				}
				case Overlay.OverKind.Sound: {
					// The sample data is read straight off the clip into a WAV file.
					var src = ModResources.Ours<AudioClip>(f.Path);
					// GetData fills the buffer with the samples of all channels interleaved, so a
					// stereo clip of 44100 samples needs 88200 floats. A null clip or a failed
					// read ends here with a toast.
					float[] data = src != null ? new float[src.samples * src.channels] : null;
					if (src == null || !src.GetData(data, 0)) {
						Toast("ours can't be read back: put a .wav, .ogg or .mp3 of yours at resources/" + f.Path);
						return;
					}
					// Whatever format ours had, the copy is always written as
					// resources/<path>.wav. From here on, file names that WAV, so OpenOver below
					// opens it.
					file = "resources/" + f.Path + ".wav";
					string path = Path.Combine(_project.Folder, file);
					// GetDirectoryName can return null, so the project folder is the fallback.
					Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _project.Folder);
					// Unlike pictures and texts, a sound is written to disk at once.
					File.WriteAllBytes(path, Overlay.Wav.Write(data, src.channels, src.frequency));
					break;
				}
				case Overlay.OverKind.Text: {
					var src = ModResources.Ours<TextAsset>(f.Path);
					if (src == null) {
						Toast("ours can't be read at " + f.Path);
						return;
					}
					// The text is only held in memory and marked unsaved; nothing is written to
					// the folder here.
					_texts[file] = src.text;
					_textsUnsaved.Add(file);
					// The asset is unloaded once its text has been copied out.
					ModResources.Unload(src);
					break;
				}
			}
			// The early returns above skip this refresh, so a failed read changes neither the
			// project nor the page.
			_project.Changed();
			State();
			List();
			OpenOver(file);
		}

		/// <summary>
		/// A readable copy of a texture: whatever format and mip count the texture has,
		/// read back off the GPU once through a blit.
		/// </summary>
		static Texture2D ReadBack(Texture tex)
		{
			// The copy is always RGBA32 with no mips, whatever the source format or mip count.
			var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
			copy.filterMode = FilterMode.Point;
			copy.wrapMode = TextureWrapMode.Clamp;
			// The active render texture is saved here. The finally block restores it and releases
			// the temporary, even if the blit or ReadPixels throws.
			var prev = RenderTexture.active;
			var blit = RenderTexture.GetTemporary(tex.width, tex.height, 0,
				RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
			try {
				Graphics.Blit(tex, blit);
				RenderTexture.active = blit;
				// ReadPixels reads from RenderTexture.active, which is why the blit target is made
				// active first.
				copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
				// Apply uploads the read pixels; mipmaps are not generated.
				copy.Apply(updateMipmaps: false);
			} finally {
				RenderTexture.active = prev;
				RenderTexture.ReleaseTemporary(blit);
			}
			return copy;
		}

		// The page: Files > (a picture or a sound or text) of ours
		void FilesPage()
		{
			// The page is built only once. Later calls return at once, so OpenOver and OpenWords
			// can call this every time. It stays hidden until ShowPage shows it.
			if (_filesPage != null)
				return;
			_filesPage = BenchLook.Box("f-page");
			_filesPage.style.display = DisplayStyle.None;
			var center = BenchLook.Box("b-center");
			_filesBar = BenchLook.Box("b-canvasbar");
			center.Add(_filesBar);
			_filesMiddle = BenchLook.Box("o-middle");
			center.Add(_filesMiddle);
			_filesPage.Add(center);
			var side = BenchLook.Box("b-side");
			var sideScroll = new ScrollView(ScrollViewMode.Vertical) {
				horizontalScrollerVisibility = ScrollerVisibility.Hidden
			};
			sideScroll.AddToClassList("b-scroll");
			// _filesSide is the scroll view itself, so whatever the side panels add later scrolls
			// vertically.
			_filesSide = sideScroll;
			side.Add(sideScroll);
			_filesPage.Add(side);
			_main.Add(_filesPage);
		}

		/// <summary>
		/// The Files page over one of the mod's files: the mod's beside ours.
		/// </summary>
		void OpenOver(string file)
		{
			FilesPage();
			// Setting _overOpen and clearing _wordsOpen marks a file as open instead of a
			// language.
			_overOpen = file;
			_wordsOpen = null;
			Overlay.Over over = Overlay.Over.Of(file);
			// Pictures get FilesKeysText; every other kind, text and unknown ones included, gets
			// SoundKeysText.
			ShowPage(_filesPage, over.Kind == Overlay.OverKind.Picture ? FilesKeysText : SoundKeysText);
			// ours is null when the index has nothing at this path; each page and OverSide handle
			// that case.
			Overlay.OursFile ours = Ours().Of(over.Path);
			// The bar, middle and side are cleared before refilling. PicturePage later appends its
			// zoom buttons after the "sp" spacer.
			_filesBar.Clear();
			_filesBar.Add(BenchLook.Text(over.Ext, "f-chip", "mono", "c-kind"));
			_filesBar.Add(BenchLook.Strong(over.Path, "f-bar-title"));
			_filesBar.Add(BenchLook.Text(file, "dim", "mono"));
			_filesBar.Add(BenchLook.Box("sp"));
			_filesMiddle.Clear();
			_filesSide.Clear();
			switch (over.Kind) {
				case Overlay.OverKind.Picture:
					PicturePage(over, ours);
					break;
				case Overlay.OverKind.Sound:
					SoundPage(over, ours);
					break;
				case Overlay.OverKind.Text:
					TextPage(over, ours);
					break;
				// Extensions the game doesn't read fall here; the side panel below is still shown,
				// so the file can be deleted.
				default:
					_filesMiddle.Add(BenchLook.Text(
						"Not read by the game: pictures are .png, sounds .wav, .ogg or .mp3, texts .json, .txt or .bytes",
						"b-problem"));
					break;
			}
			OverSide(over, ours);
			List();
			FilesFoot();
		}

		/// <summary>
		/// A picture of the mod's, painted here with the bench's tools.
		/// </summary>
		void PicturePage(Overlay.Over o, Overlay.OursFile ours)
		{
			// When the PNG can't be read, only the message is shown: no tools, canvas or zoom
			// buttons.
			Texture2D tex = _project.Picture(o.File);
			if (tex == null) {
				_filesMiddle.Add(BenchLook.Text(o.File + " can't be read as a PNG.", "b-problem"));
				return;
			}
			var paint = BenchLook.Box("o-paint");
			// tools
			var tools = BenchLook.Box("b-rail", "o-rail");
			// Each tool's button keeps its tool in userData, so FilesTool can mark the button that
			// matches the current tool.
			void AddTool(PixelCanvas.Tool tool, string icon, string tip)
			{
				var button = BenchLook.Box("b-tool");
				button.Add(new Icon(icon, size: 16));
				button.tooltip = tip;
				button.userData = tool;
				button.RegisterCallback<ClickEvent>(_ => FilesTool(tool));
				tools.Add(button);
			}
			AddTool(PixelCanvas.Tool.Pen, "pen", "Pencil (B)");
			AddTool(PixelCanvas.Tool.Erase, "eraser", "Eraser (E)");
			AddTool(PixelCanvas.Tool.Fill, "fill", "Fill (G)");
			AddTool(PixelCanvas.Tool.Pick, "pick", "Pick a colour (I)");
			AddTool(PixelCanvas.Tool.Line, "line", "Line (L)");
			AddTool(PixelCanvas.Tool.Box, "box", "Box (R)");
			AddTool(PixelCanvas.Tool.Select, "select", "Select (S)");
			AddTool(PixelCanvas.Tool.Shade, "shade", "Shade (H)");
			tools.Add(BenchLook.Box("sp"));
			var undo = BenchLook.Box("b-tool");
			undo.Add(new Icon("undo", size: 16));
			undo.tooltip = "Undo (Ctrl+Z)";
			// Undo and redo have no userData, so FilesTool never marks them. They act on the
			// canvas stored in _filesCanvas.
			undo.RegisterCallback<ClickEvent>(_ => _filesCanvas.Undo());
			tools.Add(undo);
			var redo = BenchLook.Box("b-tool");
			redo.Add(new Icon("redo", size: 16));
			redo.tooltip = "Redo (Ctrl+Y)";
			redo.RegisterCallback<ClickEvent>(_ => _filesCanvas.Redo());
			tools.Add(redo);
			paint.Add(tools);
			// canvas + palette
			var col = BenchLook.Box("grow", "o-column");
			// Each open makes a new canvas and replaces the one held in the field.
			_filesCanvas = new PixelCanvas();
			// Every paint tells the project which file was drawn on. A finished stroke rebuilds
			// the palette. A picked colour becomes the ink.
			_filesCanvas.Painted += () => {
				_project.Drawn(o.File);
				State();
			};
			_filesCanvas.StrokeDone += FilesPalette;
			_filesCanvas.Picked += c => {
				_filesCanvas.Ink = c;
				FilesPalette();
			};
			col.Add(_filesCanvas);
			_filesColours = BenchLook.Box("b-colours");
			col.Add(_filesColours);
			paint.Add(col);
			_filesMiddle.Add(paint);
			// The palette is built after Show. If the canvas still has no picture, FilesPalette
			// does nothing.
			_filesCanvas.Show(tex, null, false, null);
			FilesPalette();
			// bottom bar
			_filesBar.Add(BenchLook.Tip(BenchLook.Btn(null, () => _filesCanvas.ZoomBy(-1), "minus", "sm ghost"), "Zoom out (-)"));
			_filesBar.Add(BenchLook.Tip(BenchLook.Btn(null, () => _filesCanvas.ZoomBy(1), "plus", "sm ghost"), "Zoom in (+)"));
			_filesBar.Add(BenchLook.Tip(BenchLook.Btn("Fit", () => _filesCanvas.Fit(), null, "sm ghost"), "The whole picture in view (F)"));
			_filesBar.Add(BenchLook.Tip(BenchLook.Btn("Edit outside", () => EditOutside(o.File), "open", "sm"),
				"Saves it and opens it in your painting program; saving there brings it back here"));
		}

		void FilesTool(PixelCanvas.Tool tool)
		{
			// This does nothing when no picture page has been shown.
			if (_filesCanvas == null)
				return;
			_filesCanvas.Current = tool;
			// A button is marked "on" only when its userData holds this tool; buttons with no tool
			// give null and never match.
			foreach (var b in _filesMiddle.Query(null, "b-tool").ToList())
				b.EnableInClassList("on", (b.userData as PixelCanvas.Tool?) == tool);
			_filesCanvas.Marks();
		}

		void FilesPalette()
		{
			// The whole strip is rebuilt on each call: big swatch, hex field and palette.
			if (_filesColours == null || _filesCanvas?.Picture == null)
				return;
			_filesColours.Clear();
			var big = BenchLook.Box("b-swatch", "big");
			big.style.backgroundColor = (Color)_filesCanvas.Ink;
			big.tooltip = "The colour you draw with - click to pick another";
			// The colour dialog updates the ink and the big swatch as the colour changes, and it
			// also gets FilesPalette.
			big.RegisterCallback<ClickEvent>(_ => BenchColour.Show(_root, big, _filesCanvas.Ink, c => {
				_filesCanvas.Ink = c;
				big.style.backgroundColor = (Color)c;
			}, FilesPalette));
			_filesColours.Add(big);
			var hex = BenchLook.Field(ColorUtility.ToHtmlStringRGB(_filesCanvas.Ink), t => {
				// A hex code is accepted with or without a leading '#'. Text that doesn't parse
				// leaves the ink unchanged.
				if (ColorUtility.TryParseHtmlString(t.StartsWith("#") ? t : "#" + t, out Color c)) {
					_filesCanvas.Ink = c;
					FilesPalette();
				}
			}, false, true);
			hex.AddToClassList("b-hex");
			_filesColours.Add(hex);
			var palette = BenchLook.Box("b-palette");
			// The canvas is asked for a palette of 32 colours.
			foreach (Color32 c in _filesCanvas.Palette(32)) {
				var swatch = BenchLook.Box("b-swatch");
				swatch.style.backgroundColor = (Color)c;
				Color32 ink = _filesCanvas.Ink;
				// A swatch is marked by RGB alone, so a colour that differs from the ink only in
				// alpha is still marked.
				swatch.EnableInClassList("on", c.r == ink.r && c.g == ink.g && c.b == ink.b);
				var keep = c;
				swatch.RegisterCallback<ClickEvent>(_ => {
					_filesCanvas.Ink = keep;
					// Clicking a swatch also switches to the pen before the palette is rebuilt.
					FilesTool(PixelCanvas.Tool.Pen);
					FilesPalette();
				});
				palette.Add(swatch);
			}
			_filesColours.Add(palette);
		}

		/// <summary>
		/// A sound of ours beside the mod's, each with its length and a button to play it.
		/// </summary>
		void SoundPage(Overlay.Over o, Overlay.OursFile ours)
		{
			var pair = BenchLook.Box("o-pair");
			// When the game has no sound here, ours is null and its card shows only a note.
			var ourSound = ModResources.Ours<AudioClip>(o.Path);
			AudioClip theirs = null;
			// A load error is shown as a problem, and the mod's card then appears without a Play
			// button.
			try {
				theirs = ModSounds.Load(Path.Combine(_project.Folder, o.File));
			} catch (Exception ex) {
				_filesMiddle.Add(BenchLook.Text(o.File + ": " + ex.Message, "b-problem"));
			}
			pair.Add(SoundCard("Ours", ourSound,
				ourSound != null ? null : "the game has none here"));
			pair.Add(SoundCard("The mod's", theirs, o.File));
			_filesMiddle.Add(pair);
		}

		/// <summary>
		/// The length and Play button appear only when there is a clip. The note line appears only
		/// when one is given.
		/// </summary>
		VisualElement SoundCard(string title, AudioClip clip, string said)
		{
			var card = BenchLook.Box("o-card");
			card.Add(BenchLook.Strong(title));
			if (clip != null) {
				// A clip of 1.5 s with two channels at 44100 Hz reads "1.50 s · stereo · 44100
				// Hz". Any channel count other than one is called stereo.
				card.Add(BenchLook.Text(
					clip.length.ToString("0.00") + " s · " + (clip.channels == 1 ? "mono" : "stereo")
					+ " · " + clip.frequency + " Hz", "dim", "mono"));
				card.Add(BenchLook.Btn("Play", () => Hear(clip), "play", "sm"));
			}
			if (said != null)
				card.Add(BenchLook.Text(said, "faint", "mono"));
			return card;
		}

		/// <summary>
		/// A text of ours beside the mod's, which is edited here and kept unsaved until the
		/// project is saved.
		/// </summary>
		void TextPage(Overlay.Over o, Overlay.OursFile ours)
		{
			string mod;
			// _texts keeps each text across opens. The first open reads the file, or uses "" when
			// it is missing; later opens show the edits made since.
			if (!_texts.TryGetValue(o.File, out mod)) {
				string f = Path.Combine(_project.Folder, o.File);
				mod = File.Exists(f) ? File.ReadAllText(f) : "";
				_texts[o.File] = mod;
			}
			// ours
			string theirs = "";
			// Ours is copied out and unloaded. It stays empty when the game has no text at this
			// path.
			var their = ModResources.Ours<TextAsset>(o.Path);
			if (their != null) {
				theirs = their.text;
				ModResources.Unload(their);
			}
			var row = BenchLook.Box("o-pair", "o-texts");
			var left = BenchLook.Box("o-card", "grow");
			left.Add(BenchLook.Strong("Ours"));
			var scroll = new ScrollView(ScrollViewMode.Vertical);
			scroll.AddToClassList("b-scroll");
			// At most 20000 characters are shown: a 25000-character text shows its first 20000
			// followed by an ellipsis.
			scroll.Add(BenchLook.Text(
				theirs.Length > 20000 ? theirs.Substring(0, 20000) + "\n…" : theirs, "mono", "o-text"));
			left.Add(scroll);
			// the mod's own
			var right = BenchLook.Box("o-card", "grow");
			right.Add(BenchLook.Strong("The mod's"));
			// Each change is stored in _texts and marked unsaved; the file itself is not written
			// here.
			var edit = BenchLook.Field(mod, t => {
				_texts[o.File] = t;
				_textsUnsaved.Add(o.File);
				_project.Changed();
				State();
			}, true, true);
			edit.AddToClassList("o-edit");
			right.Add(edit);
			row.Add(left);
			row.Add(right);
			_filesMiddle.Add(row);
		}

		/// <summary>
		/// The side of an opened file: what of ours it stands for, its folder, and deleting
		/// the file.
		/// </summary>
		void OverSide(Overlay.Over o, Overlay.OursFile ours)
		{
			var side = BenchLook.Section("Over ours", null);
			side.Add(BenchLook.Prop("Stands for", BenchLook.Text(o.Path, "mono")));
			// Only pictures load ours as a texture, and only for the preview below.
			Texture2D ourTex = o.Kind == Overlay.OverKind.Picture
				? ModResources.Ours<Texture2D>(o.Path) : null;
			if (o.Kind == Overlay.OverKind.Picture && ourTex != null) {
				var pic = BenchLook.Box("o-ours");
				pic.style.backgroundImage = new StyleBackground(Background.FromTexture2D(ourTex));
				side.Add(pic);
				// The size line adds "N sprites cut from it" when there is more than one sprite,
				// and "one sprite" for exactly one. It adds nothing when there are none or ours is
				// null.
				side.Add(BenchLook.Text(ourTex.width + " × " + ourTex.height
					+ (ours != null && ours.Sprites > 1 ? ", " + ours.Sprites + " sprites cut from it" :
					ours != null && ours.Sprites == 1 ? ", one sprite" : ""), "dim", "mono"));
				side.Add(BenchLook.Text(ours != null && ours.Sprites > 1
					? "Sprites where ours has them, from the top left; the sheet may grow down and right"
					: "Any size; the pivot stays where ours has it", "b-hint"));
			} else if (ours == null && Ours().Files.Count > 0)
				side.Add(BenchLook.Text("Nothing of ours at this path", "b-hint"));
			var actions = BenchLook.Box("row", "f-side-buttons");
			actions.Add(BenchLook.Btn("Folder", () => Reveal(Path.GetDirectoryName(
				Path.Combine(_project.Folder, o.File))), "folder", "sm ghost"));
			// Back to the game's own file: the mod's is gone from its folder.
			actions.Add(BenchLook.Btn("Delete the file", () => Ask("Delete " + o.File + "?",
				"The game uses ours again. The file is gone from the mod's folder.",
				"Delete", () => {
					// The file is deleted if present, and it is dropped from Pictures, _texts and
					// _textsUnsaved, so a later copy or open doesn't show stale content. Then the
					// page is left and the list refreshed.
					string f = Path.Combine(_project.Folder, o.File);
					if (File.Exists(f))
						File.Delete(f);
					_project.Pictures.Remove(o.File);
					_texts.Remove(o.File);
					_textsUnsaved.Remove(o.File);
					LeavePages();
					List();
				}), null, "sm danger"));
			side.Add(actions);
			_filesSide.Add(side);
		}

		/// <summary>
		/// The mod's words in a language, read once from its file and kept.
		/// </summary>
		Overlay.WordsFile Words(string code, string file)
		{
			Overlay.WordsFile words;
			// Words are cached per code. The file is read only on the first call for a code, and
			// later calls ignore the file argument.
			if (_words.TryGetValue(code, out words))
				return words;
			string path = Path.Combine(_project.Folder, file);
			var problems = new List<string>();
			// A missing file is read as null content. Each problem the reader reports becomes a
			// toast, and the result is cached either way.
			words = Overlay.WordsFile.Read(code, File.Exists(path) ? File.ReadAllText(path) : null, problems);
			foreach (string problem in problems)
				Toast(problem);
			_words[code] = words;
			return words;
		}

		void NewWords()
		{
			var m = new BenchModal(_root, "Words in a language", 460f);
			string code = "";
			string name = "";
			// With isDelayed off, each keystroke updates the local code and name that the Make it
			// button reads.
			var codeField = BenchLook.Field("", s => code = s, false, false);
			codeField.isDelayed = false;
			m.Body.Add(BenchLook.Prop("Code", codeField,
				"The language's code: cs, pl, de, hu… (sk and en are the game's own; a mod's words for them win over ours)"));
			var nameField = BenchLook.Field("", s => name = s, false, false);
			nameField.isDelayed = false;
			m.Body.Add(BenchLook.Prop("Its name", nameField,
				"As its speakers write it: Čeština, Polski. A language the game lacks can then be picked in the settings"));
			m.Button("Cancel", m.Close, "ghost");
			m.Button("Make it", () => {
				// The code is trimmed and lowercased before it is checked: " PL " becomes "pl".
				code = code.Trim().ToLowerInvariant();
				if (!TextBook.Code.IsMatch(code)) {
					Toast("A language's code is two or three letters: cs, pl, deu");
					return;
				}
				// An existing file for this code is read. Otherwise Words starts from null
				// content.
				string file = Overlay.WordsFile.FileFor(code);
				Overlay.WordsFile words = Words(code, file);
				// A blank name leaves any name the file already has.
				if (name.Trim().Length > 0)
					words.Name = name.Trim();
				words.Unsaved = true;
				// The code is listed in the manifest, because OpenWords returns without doing
				// anything for an unlisted code.
				Overlay.WordsFile.List(_project.Manifest, code, file);
				_project.Changed();
				State();
				m.Close();
				OpenWords(code);
			}, "primary");
			codeField.schedule.Execute(() => codeField.Focus());
		}

		/// <summary>
		/// The Files page over the mod's words in a language listed in its manifest.
		/// </summary>
		void OpenWords(string code)
		{
			string file = null;
			// This finds the manifest's file for the code; if the code appears twice, the last
			// entry wins. An unlisted code opens nothing.
			foreach (var (listed, listedFile) in Overlay.WordsFile.Listed(_project.Manifest)) {
				if (listed == code)
					file = listedFile;
			}
			if (file == null)
				return;
			FilesPage();
			_wordsOpen = code;
			_overOpen = null;
			ShowPage(_filesPage, WordsKeysText);
			Overlay.WordsFile w = Words(code, file);
			_filesBar.Clear();
			_filesBar.Add(BenchLook.Text(code, "f-chip", "mono", "c-kind"));
			_filesBar.Add(BenchLook.Strong(string.IsNullOrEmpty(w.Name) ? "Words" : w.Name, "f-bar-title"));
			_filesBar.Add(BenchLook.Text(file, "dim", "mono"));
			_filesBar.Add(BenchLook.Box("sp"));
			// line is declared before it is assigned so the click handler can hand the button to
			// the picker.
			Button line = null;
			line = BenchLook.Btn("A line", () => {
				var want = new PickWant("a line of the game's English", Modding.Bench.Pick.PickKind.Line) {
					Optional = false, Free = true
				};
				PickerView.Open(_root, line, want, null, (p, typed) => {
					// Free lets the user type a line instead of picking one. The picked value is
					// preferred, and empty input is ignored.
					string english = p != null ? p.Value : typed;
					if (string.IsNullOrEmpty(english))
						return;
					// A line is added only if absent, so an existing translation is kept. The
					// table is then rebuilt with that line as the search.
					if (w.IndexOf(english) < 0)
						w.Set(english, "", null);
					_project.Changed();
					State();
					WordsTable(w, english);
				});
			}, "plus", "sm");
			_filesBar.Add(BenchLook.Tip(line, "A line of the game's English and what it is in " + (w.Name ?? code)));
			_filesMiddle.Clear();
			_filesSide.Clear();
			WordsTable(w, "");
			var side = BenchLook.Section("The language", null);
			side.Add(BenchLook.Prop("Code", BenchLook.Text(code, "mono")));
			// Name edits are trimmed, marked unsaved and reflected in the list.
			side.Add(BenchLook.Prop("Its name", BenchLook.Field(w.Name ?? "", t => {
				w.Name = t.Trim();
				w.Unsaved = true;
				_project.Changed();
				State();
				List();
			}, false, false), "As its speakers write it; shown in the settings' language list"));
			_filesSide.Add(side);
			List();
			FilesFoot();
		}

		void WordsTable(Overlay.WordsFile w, string query)
		{
			_filesMiddle.Clear();
			var find = BenchLook.Box("c-find");
			find.Add(new Icon("search", size: 14));
			// The field's own callback does nothing; filtering is hooked up below with
			// RegisterValueChangedCallback, and it runs on each keystroke because isDelayed is
			// off.
			var search = BenchLook.Field(query, _ => { }, false, false);
			search.isDelayed = false;
			search.AddToClassList("grow");
			search.textEdition.placeholder = "Find a line";
			find.Add(search);
			_filesMiddle.Add(find);
			var head = BenchLook.Box("o-words-row", "o-words-head");
			head.Add(BenchLook.Text("English", "grow"));
			head.Add(BenchLook.Text(string.IsNullOrEmpty(w.Name) ? w.Code : w.Name, "grow"));
			_filesMiddle.Add(head);
			var scroll = new ScrollView(ScrollViewMode.Vertical);
			scroll.AddToClassList("b-scroll");
			scroll.AddToClassList("c-fields");
			_filesMiddle.Add(scroll);
			search.RegisterValueChangedCallback(_ => WordsRows(w, search, scroll));
			WordsRows(w, search, scroll);
		}

		/// <summary>
		/// The rows of the words table: each line of English the search finds, in either
		/// language, beside a field for what it is in this one.
		/// </summary>
		void WordsRows(Overlay.WordsFile w, TextField search, ScrollView scroll)
		{
			scroll.Clear();
			// The query is trimmed, and an empty query shows every line.
			string query = (search.value ?? "").Trim();
			foreach (var pair in w.Words) {
				string english = pair.Key;
				// A row is kept when the query appears, ignoring case, in the English or in the
				// translation: "door" finds "Open the door".
				if (query.Length > 0
					&& english.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
					&& (pair.Value ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
					continue;
				var row = BenchLook.Box("o-words-row");
				row.Add(BenchLook.Text(english, "grow"));
				// Each change to a translation goes straight into the words file under its English
				// line.
				var to = BenchLook.Field(pair.Value ?? "", t => {
					w.Set(english, t);
					_project.Changed();
					State();
					List();
				}, false, false);
				to.AddToClassList("grow");
				row.Add(to);
				scroll.Add(row);
			}
		}
	}
}
