using System.Collections.Generic;
using Modding;
using UnityEngine;

namespace Environment
{
	/// <summary>
	/// The pictures some props are drawn with - one for each heading they face.
	///
	/// Each such prop has a table in the shared index saying how many ways it is
	/// drawn and which heading wants which picture. Every picture of a prop is cut
	/// out of ONE sheet carrying them all, with a normal map beside it where there
	/// is one.
	///
	/// Most props carry no table at all, whereupon nothing below is called and
	/// every one of them looks and collides exactly as it did before.
	/// </summary>
	public static class PropHeadings
	{
		/// <summary>One prop's table: every heading it has, each with its own picture.</summary>
		[System.Serializable]
		public class Prop
		{
			public string name;

			/// <summary>How many ways the prop is drawn; below 2 it never turns.</summary>
			public int headings;

			/// <summary>The north-south squash of the prop's pictures. 0 keeps the index's.</summary>
			public float squash;

			/// <summary>Cut out of the prop's own sheet, one for each heading it has.</summary>
			public Frame[] frames;
		}

		/// <summary>One collider path: x,y pairs.</summary>
		[System.Serializable]
		public class Path
		{
			public float[] p;
		}

		/// <summary>
		/// One height volume's shape: 1 is a barrel standing at c with radius r,
		/// anything else a polygon of x,y pairs p.
		/// </summary>
		[System.Serializable]
		public class Vol
		{
			public int shape;
			public int roof;
			public float[] c;
			public float[] p;
			public float r;
		}

		/// <summary>
		/// One picture: the part of the shared sheet it is cut from and where on it
		/// the prop's own place in the map comes to rest.
		/// </summary>
		[System.Serializable]
		public class Frame
		{
			/// <summary>The heading the picture is drawn for.</summary>
			public int h;

			/// <summary>x, y, w, h in the sheet's pixels.</summary>
			public float[] rect;

			/// <summary>Where the prop's own place in the map lands in the picture - pixels from its bottom-left corner.</summary>
			public float[] pivot;

			/// <summary>The hive's mouths, x,y,z triples.</summary>
			public float[] mouths;

			/// <summary>The smoke's vents, x,y,z triples.</summary>
			public float[] vents;

			/// <summary>One path per path of the prop's polygon collider.</summary>
			public Path[] cols;

			/// <summary>One shape per height volume among the prop's children, in their order.</summary>
			public Vol[] vols;
		}

		/// <summary>Every prop the index names, in whatever order its file lists them.</summary>
		private static Dictionary<string, Prop> _props;

		/// <summary>Pixels per unit of every picture, as the index says - 32 where there is none.</summary>
		private static float _ppu = 32f;

		/// <summary>The squash of any prop whose table says nothing.</summary>
		private static float _squash = 0.4f;

		/// <summary>Each prop's sheet and the pictures cut from it, by prop name.</summary>
		private static readonly Dictionary<string, Sheet> Sheets = new Dictionary<string, Sheet>();

		/// <summary>
		/// One prop's sheet, wherever in the waiting it is, and the pictures cut from
		/// it a heading at a time as the prop asks for them.
		/// </summary>
		private sealed class Sheet
		{
			public Prop prop;

			public Texture2D colour, normal;

			/// <summary>The ask still waiting on the sheet, if it has not come yet.</summary>
			public ResourceRequest colourAsk, normalAsk;

			/// <summary>One per heading above 0, cut the first time it was asked for.</summary>
			public Sprite[] sprites;

			public int refs;
			public float idle;

			/// <summary>No sheet came.</summary>
			public bool missing;
		}

		/// <summary>Seconds a sheet nothing wants is kept before it is let go.</summary>
		private const float Keep = 20f;

		/// <summary>When the sheets were last looked through for ones nothing wants.</summary>
		private static float _swept;

		/// <summary>The sheets' textures held right now, in bytes.</summary>
		public static long Resident
		{
			get
			{
				long total = 0L;

				foreach (Sheet s in Sheets.Values)
				{
					if (s.colour != null)
						total += (long) s.colour.width * s.colour.height * 4;

					if (s.normal != null)
						total += (long) s.normal.width * s.normal.height * 4;
				}

				return total;
			}
		}

		private static void Read()
		{
			// _props is set before the file is read, so a missing or empty index is read only once
			// and leaves every prop without a table.
			if (_props != null)
				return;
			
			_props = new Dictionary<string, Prop>();
			
			using var _ = BuildTimes.Step("PropHeadings index read");
			
			TextAsset raw = ModResources.Load<TextAsset>("PropHeadings/index");
			
			if (raw == null)
				return;
			
			Index index = JsonUtility.FromJson<Index>(raw.text);
			
			// At least 1, so Sprite.Create never gets zero pixels per unit.
			_ppu    = Mathf.Max(1, index.ppu);
			_squash = index.squash > 0 ? index.squash : 0.4f;
			
			// Null and nameless entries are skipped. Where two entries share a name, the later one
			// wins.
			foreach (var p in index.props ?? System.Array.Empty<Prop>())
				if (p != null && !string.IsNullOrEmpty(p.name))
					_props[p.name] = p;
		}

		[System.Serializable]
		private class Index
		{
			public Prop[] props;
			public int ppu = 32;
			public float squash = 0.4f;
		}

		/// <summary>The prop's table, or null where it has none - in which case everything below does nothing.</summary>
		public static Prop Of(string name)
		{
			Read();
			
			// A null name is caught here because a Dictionary lookup throws on a null key.
			return name != null && _props.TryGetValue(name, out Prop p) ? p : null;
		}

		/// <summary>True where the prop is drawn with one picture for each of its ways.</summary>
		public static bool Turns(string name) => Of(name) != null;

		// -----------------------------------------------------------------------
		// Picking - which heading a prop turned the given way is drawn for
		// -----------------------------------------------------------------------

		/// <summary>
		/// The heading a prop is drawn for when it stands at the given map angle -
		/// 0 where it has fewer than two headings.
		/// </summary>
		public static int Heading(Prop p, float mapDegrees)
		{
			if (p == null || p.headings < 2)
				return 0;
			
			// North-south foreshortened on the way to the screen: the picture is drawn
			// that squashed, so its ways sit apart by that much less of the map.
			float a = mapDegrees * Mathf.Deg2Rad;
			// Dividing the north component by the squash undoes the foreshortening. SquashOf never
			// returns 0, because Read keeps only a positive index value.
			float m = Mathf.Atan2( Mathf.Sin( a ) / SquashOf( p ), Mathf.Cos( a ) );
			
			// Rounds to the nearest heading, and the double modulo keeps negative angles in
			// 0..headings-1. With 4 headings and squash 0.4, 45° gives m ≈ 68.2°, which is 0.76 of
			// a 90° step and so heading 1. With the same table, -90° gives -1, which wraps to 3.
			return (Mathf.RoundToInt( m / (Mathf.PI * 2 / p.headings) ) % p.headings + p.headings) % p.headings;
		}

		/// <summary>The map angle a heading stands a prop at - exactly where Heading lands back on it.</summary>
		public static float MapAngle(Prop p, int heading)
		{
			// Max keeps a table with 0 headings from dividing by zero.
			float a = heading * Mathf.PI * 2 / Mathf.Max(1, p.headings);
			
			// This is the inverse of Heading: multiply by the squash where Heading divides. With 8
			// headings and squash 0.4, heading 1 is at atan(0.4) ≈ 21.8°, and Heading(21.8°) gives
			// 1 again.
			return Mathf.Atan2(Mathf.Sin(a) * SquashOf(p), Mathf.Cos(a)) * Mathf.Rad2Deg;
		}

		private static float SquashOf(Prop p) => p != null && p.squash > 0 ? p.squash : _squash;

		/// <summary>The frame a heading's picture is cut from, null where the prop does not carry one of it.</summary>
		public static Frame FrameOf(Prop p, int heading)
		{
			if (p?.frames == null)
				return null;
			
			foreach (var f in p.frames)
				if (f.h == heading)
					return f;
			
			return null;
		}

		// -----------------------------------------------------------------------
		// Holding the pictures - from the sheet itself, cut a heading at a time
		// -----------------------------------------------------------------------

		/// <summary>
		/// Puts one reference on a prop's sheet - the sheet is then loaded or on its way,
		/// and nothing here ever waits for it.
		/// </summary>
		public static void Want(Prop p)
		{
			if (p == null)
				return;
			
			if (!Sheets.TryGetValue(p.name, out Sheet s))
			{
				// The entry is made, and its loads started, only on the first Want for that name.
				// Later Wants just add a reference.
				Sheets[p.name] = s = new Sheet { prop = p };

				string dir = $"PropHeadings/{p.name}";

				// Asked for in the background while playing; in the editor it is
				// loaded at once.
				if (Application.isPlaying)
				{
					s.colourAsk = ModResources.LoadAsync<Texture2D>( dir );
					s.normalAsk = ModResources.LoadAsync<Texture2D>( $"{dir}_n" );
				}
				else
				{
					s.colour  = ModResources.Load<Texture2D>( dir );
					s.normal  = ModResources.Load<Texture2D>( $"{dir}_n" );
					// In the editor a missing sheet is known at once. While playing, Ready finds
					// it out.
					s.missing = s.colour == null;
				}
			}
			
			s.refs++;
			
			Sweep();
		}

		/// <summary>Takes one reference off a prop's sheet; once none is left its keep starts.</summary>
		public static void Release(Prop p)
		{
			if (p == null || !Sheets.TryGetValue(p.name, out Sheet s))
				return;
			
			// Never drops below 0, so a Release with no matching Want does no harm.
			s.refs = Mathf.Max(0, s.refs - 1);
			
			if (s.refs == 0)
				s.idle = Time.realtimeSinceStartup;
			
			Sweep();
		}

		// -----------------------------------------------------------------------
		// Reading the pictures - cutting a heading's own out of its sheet
		// -----------------------------------------------------------------------

		/// <summary>
		/// Whether the prop's sheet has arrived, or is known never to come. Takes in a
		/// finished load; asks for nothing, where Want does.
		/// </summary>
		public static bool Ready(Prop p)
		{
			if (p == null || !Sheets.TryGetValue(p.name, out Sheet s))
				return false;
			
			// The sheet is taken in only once both asks are done, so the normal map is there
			// before any sprite is cut.
			if (s.colour == null && s.colourAsk is { isDone: true }
			    && (s.normalAsk == null || s.normalAsk.isDone))
			{
				s.colour = ModResources.AssetOf( s.colourAsk ) as Texture2D;
				s.normal = s.normalAsk != null ? ModResources.AssetOf( s.normalAsk ) as Texture2D : null;

				s.missing   = s.colour == null;
				// The asks are cleared, and Sweep lets go only of sheets whose colourAsk is null.
				s.colourAsk = s.normalAsk = null;
			}
			
			// A missing sheet still counts as ready, so props stop waiting on it.
			return s.colour != null || s.missing;
		}

		/// <summary>
		/// The prop's picture as a heading draws it - cut the first time that heading
		/// is looked at and held with the sheet after that. Null for heading 0 and
		/// where the sheet has not come.
		/// </summary>
		public static Sprite SpriteOf(Prop p, int heading)
		{
			if (!Ready(p) || !Sheets.TryGetValue(p.name, out Sheet s) || s.colour == null)
				return null;
			
			// Indexed by heading. Slot 0 stays empty because heading 0 is the prefab's own
			// picture.
			s.sprites ??= new Sprite[p.headings];
			
			if (heading <= 0 || heading >= s.sprites.Length)
				return null;
			
			if (s.sprites[heading] != null)
				return s.sprites[heading];
			
			Frame f = FrameOf(p, heading);
			
			if (f?.rect == null || f.rect.Length < 4)
				return null;
			
			Rect  r = new Rect(f.rect[0], f.rect[1], f.rect[2], f.rect[3]);
			// The pivot is turned from pixels into the 0..1 range Sprite.Create takes: 32,8 in a
			// 64×64 rect gives (0.5, 0.125). Max keeps a zero-sized rect from dividing by zero.
			Vector2 pivot = new Vector2(f.pivot[0] / Mathf.Max(1f, r.width), f.pivot[1] / Mathf.Max(1f, r.height));
			
			SecondarySpriteTexture[] extra = s.normal != null
				? new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = s.normal } }
				: System.Array.Empty<SecondarySpriteTexture>();
			
			// The normal map goes in as a secondary texture named _NormalMap, the name URP 2D
			// lighting reads it under.
			Sprite sprite = Sprite.Create(s.colour, r, pivot, _ppu, 0,
				SpriteMeshType.FullRect, Vector4.zero, false, extra);
			
			sprite.name       = $"{p.name}@{heading}";
			// DontSave keeps sprites cut in the editor out of saved scenes.
			sprite.hideFlags  = HideFlags.DontSave;
			
			return s.sprites[heading] = sprite;
		}

		/// <summary>
		/// Every couple of seconds, lets go of each sheet nothing wants that has sat out
		/// its keep: the sprites cut from it and its textures. A sheet still waiting on
		/// its load keeps itself out of this.
		/// </summary>
		private static void Sweep()
		{
			float now = Time.realtimeSinceStartup;

			// Sweep runs only from Want and Release, and at most every 2 seconds. An idle sheet is
			// let go only when some later Want or Release comes after its keep.
			if (now - _swept < 2f)
				return;

			_swept = now;
			
			List<string> gone = null;
			
			foreach (var kv in Sheets)
			{
				Sheet s = kv.Value;

				if (s.refs > 0 || now - s.idle < Keep || s.colourAsk != null)
					continue;

				if ( s.sprites != null )
					foreach ( Sprite sp in s.sprites )
						if ( sp != null )
						{
							// Destroy cannot be used outside play mode, so the editor destroys at
							// once.
							if ( Application.isPlaying )
								Object.Destroy( sp );
							else
								Object.DestroyImmediate( sp );
						}
				
				if ( s.colour != null ) ModResources.Unload( s.colour );
				if ( s.normal != null ) ModResources.Unload( s.normal );

				(gone ??= new List<string>()).Add( kv.Key );
			}
			
			if (gone != null)
				foreach (var k in gone) Sheets.Remove(k);
		}
	}
}
