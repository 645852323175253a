/*
 * Draws a row of small dot sprites along the lute's aim, one per note band, with the current band
 * lit. The constructor builds a hidden root object with one SpriteRenderer per mark, sharing a
 * single dot sprite and material kept in static fields. Place, or PlaceRound for a circle, is
 * called each frame while shown to move and tint the marks. Show(false) hides the root and resets
 * the fade-in, and Destroy removes the objects.
 */
using System;
using UnityEngine;

namespace Player
{
	public class LuteMarks
	{
		public LuteMarks(int count)
		{
			// DontSave keeps the marks out of saved scenes.
			this._root = new GameObject("Lute Marks")
			{
				hideFlags = HideFlags.DontSave
			};
			this._marks = new SpriteRenderer[count];
			for (int i = 0; i < count; i++)
			{
				GameObject gameObject = new GameObject(string.Concat(new object[] { "Mark ", i }));
				gameObject.transform.SetParent(this._root.transform, false);
				SpriteRenderer spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = LuteMarks.Dot();
				spriteRenderer.sharedMaterial = LuteMarks.Material();
				spriteRenderer.sortingLayerName = "UI";
				spriteRenderer.sortingOrder = 50;
				this._marks[i] = spriteRenderer;
			}
			// Marks start hidden until the owner calls Show(true).
			this.Show(false);
		}

		public void Show(bool on)
		{
			if (this._root != null && this._root.activeSelf != on)
			{
				this._root.SetActive(on);
			}
			if (!on)
			{
				// Hiding resets the fade so the marks fade in again the next time.
				this._shown = 0f;
			}
		}

		public void Place(Vector2 from, Vector2 way, Func<int, float> at, int current, float sinceNote)
		{
			// The marks fade in over a quarter second, and the alpha dims from full to 0.45
			// between 1.5 and 3.5 s after the last note.
			this._shown = Mathf.MoveTowards(this._shown, 1f, Time.deltaTime * 4f);
			float dim = Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(1.5f, 3.5f, sinceNote));
			for (int i = 0; i < this._marks.Length; i++)
			{
				SpriteRenderer spriteRenderer = this._marks[i];
				// The caller's function gives the distance for mark i along the unit direction.
				spriteRenderer.transform.position = from + way * at(i);
				bool isCurrent = i == current;
				Color color = isCurrent ? LuteMarks.Lit : LuteMarks.Faint;
				color.a *= this._shown * dim;
				spriteRenderer.color = color;
				spriteRenderer.transform.localScale = Vector3.one * (isCurrent ? 1.4f : 1f);
			}
		}

		public void PlaceRound(Vector2 from, float radius, Func<int, Vector2> way, int current, float sinceNote)
		{
			this._shown = Mathf.MoveTowards(this._shown, 1f, Time.deltaTime * 4f);
			float dim = Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(1.5f, 3.5f, sinceNote));
			for (int i = 0; i < this._marks.Length; i++)
			{
				SpriteRenderer spriteRenderer = this._marks[i];
				// Here the caller gives a direction per mark, and all marks sit at the same
				// radius.
				spriteRenderer.transform.position = from + way(i) * radius;
				bool isCurrent = i == current;
				Color color = isCurrent ? LuteMarks.Lit : LuteMarks.Faint;
				color.a *= this._shown * dim;
				spriteRenderer.color = color;
				spriteRenderer.transform.localScale = Vector3.one * (isCurrent ? 1.4f : 1f);
			}
		}

		public void Destroy()
		{
			if (this._root != null)
			{
				UnityEngine.Object.Destroy(this._root);
			}
		}

		private static Sprite Dot()
		{
			if (LuteMarks._dot != null)
			{
				return LuteMarks._dot;
			}
			int width = LuteMarks.Shape[0].Length;
			int height = LuteMarks.Shape.Length;
			Texture2D texture2D = new Texture2D(width, height, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Point,
				wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.HideAndDontSave
			};
			for (int i = 0; i < height; i++)
			{
				// Rows are read bottom-up because texture row 0 is the bottom, so the Shape is
				// drawn as written.
				string row = LuteMarks.Shape[height - 1 - i];
				for (int j = 0; j < width; j++)
				{
					char c = row[j];
					Color color;
					if (c == '#')
					{
						// '#' is a dark outline, 'o' is white fill and any other character is
						// transparent; the white fill takes the renderer's tint.
						color = new Color(0.05f, 0.04f, 0.04f, 1f);
					}
					else if (c != 'o')
					{
						color = Color.clear;
					}
					else
					{
						color = Color.white;
					}
					texture2D.SetPixel(j, i, color);
				}
			}
			texture2D.Apply();
			// At 32 pixels per unit, the 5×5 dot is about 0.16 units wide, centred on its
			// position.
			LuteMarks._dot = Sprite.Create(texture2D, new Rect(0f, 0f, (float)width, (float)height), new Vector2(0.5f, 0.5f), 32f);
			LuteMarks._dot.hideFlags = HideFlags.HideAndDontSave;
			return LuteMarks._dot;
		}

		private static Material Material()
		{
			if (LuteMarks._material != null)
			{
				return LuteMarks._material;
			}
			// It prefers the URP unlit sprite shader and falls back to Sprites/Default.
			LuteMarks._material = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default") ?? Shader.Find("Sprites/Default"))
			{
				name = "Lute Marks",
				hideFlags = HideFlags.HideAndDontSave
			};
			return LuteMarks._material;
		}

		private static readonly string[] Shape = new string[]
		{
			"..#..",
			".#o#.",
			"#ooo#",
			".#o#.",
			"..#.."
		};

		private static Sprite _dot;

		private static Material _material;

		private static readonly Color Lit = new Color(1f, 0.93f, 0.72f, 1f);

		private static readonly Color Faint = new Color(1f, 1f, 1f, 0.32f);

		private readonly GameObject _root;

		private readonly SpriteRenderer[] _marks;

		private float _shown;
	}
}
