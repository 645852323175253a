using UnityEngine;


namespace World {
	public static partial class BakedSheets {
		/// <summary>
		/// The sprite for one row of a ready chunk at a heading, made the first time it is asked for
		/// and kept with the chunk. A chunk's texture holds its clip's frames top to bottom and the
		/// headings of its group left to right, a cell each.
		/// </summary>
		static Sprite Cut(Chunk chunk, int row, int heading) {
			if(chunk == null || chunk.colour == null || chunk.sprites == null) {
				return null;
			}
			var set   = chunk.layer.set;
			var clip  = chunk.layer.clips[chunk.clip];
			int frame = Mathf.Clamp(row - clip.start, 0, clip.count - 1);
			int across = chunk.layer.Wrap(heading) % set.perGroup;
			int slot  = frame * set.perGroup + across;
			if(chunk.sprites[slot] != null) {
				return chunk.sprites[slot];
			}
			// Rows count down from the top of the texture; a texture's y runs up from its bottom.
			var rect = new Rect(across * set.cell.x, chunk.colour.height - (frame + 1) * set.cell.y, set.cell.x, set.cell.y);
			var pivot = new Vector2(set.cell.x > 0 ? (float) set.pivot.x / set.cell.x : 0.5f,
			                        set.cell.y > 0 ? (float) set.pivot.y / set.cell.y : 0f);
			var made = Sprite.Create(chunk.colour, rect, pivot, set.ppu, 0u, SpriteMeshType.FullRect, Vector4.zero, false, chunk.extra);
			made.name = chunk.layer.name + " " + row + " " + heading;
			made.hideFlags = HideFlags.DontSave;
			chunk.sprites[slot] = made;
			return made;
		}
	}
}
