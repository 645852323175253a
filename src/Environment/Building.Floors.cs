/*
 * Handles a building's upper floors: it works out which room and level the local player occupies,
 * builds each floor's standing platform and stair or ladder sprites, shows one level at a time,
 * and dithers two levels together while the player climbs between them. A sprite mask, redrawn as
 * a dithered cut-out, lets the player see into rooms through an exterior window they stand in
 * front of. Floor plans can be computed ahead in two phases, FloorsSetOut and then FloorsAhead,
 * and Upstairs adopts that result when its plans line up. Routines that work on one floor read the
 * shared _plan field, so callers swap a plan in and restore the previous one afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MyBox;
using Core;
using Player;
using Environment;
using WorldLight;

namespace Environment
{
	public partial class Building : MonoBehaviour
	{
		/// <summary>
		/// Builds a point-filtered sprite at 32 pixels per unit from raw pixels, with its pivot
		/// normalised by the sheet size after lowering it by _lift / Pixel. For example, w = 64,
		/// pivot (32, 10) and a lift of 4 pixels give a normalised pivot of (0.5, 0.09375). The
		/// texture, sprite and object go into _made and _pieces. The glass material is loaded once
		/// and shared; without the Glass shader the renderer keeps its default material.
		/// </summary>
		private SpriteRenderer Glazed(Color32[] pixels, int w, int h, Vector2 at, Vector2 pivot)
		{
			pivot.y -= _lift / Pixel;
			var texture = new Texture2D(w, h, TextureFormat.RGBA32, false, true) { name = "Building Glass", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
			texture.SetPixels32(pixels);
			texture.Apply(false, true);
			var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(pivot.x / w, pivot.y / h), 32f, 0u, SpriteMeshType.FullRect);
			sprite.hideFlags = HideFlags.DontSave;
			_made.Add(texture);
			_made.Add(sprite);

			var pane = new GameObject("Building Glass") { hideFlags = HideFlags.DontSave };
			pane.transform.SetParent(transform, false);
			pane.transform.position = new Vector3(at.x, at.y, 0f);
			pane.transform.rotation = Quaternion.identity;
			_pieces.Add(pane);

			if (_glass == null)
			{
				var shader = Resources.Load<Shader>("Glass");
				if (shader != null) _glass = new Material(shader) { name = "Window Glass", hideFlags = HideFlags.DontSave };
			}
			var glazed = pane.AddComponent<SpriteRenderer>();
			glazed.sprite = sprite;
			glazed.sortingLayerName = "Default";
			glazed.spriteSortPoint = SpriteSortPoint.Pivot;
			if (_glass != null) glazed.sharedMaterial = _glass;
			return glazed;
		}

		/// <summary>
		/// Returns the room the player stands in and sets also to a second room when they stand in
		/// a doorway between two rooms, otherwise to -1. Without a local player, or when no test
		/// matches, it returns the last recorded _inRoom and _inAlso. Tests run in order: a room,
		/// then a well, then doorways.
		/// </summary>
		private int PlayerRoom(out int also)
		{
			also = _inAlso;
			var player = PlayerMovement.Local;
			if (player == null) return _inRoom;

			var spot = new Vector2(player.transform.position.x, player.GroundY) / Pixel;
			var room = RoomAtPixel(spot);
			if (room >= 0)
			{
				also = -1;
				return room;
			}

			// A well counts the same as a room.
			var well = WellAt(spot);
			if (well >= 0)
			{
				also = -1;
				return well;
			}

			foreach (var hole in _holes)
			{
				if (!hole.way) continue;
				// An exterior doorway (wall < 0) maps to the room just inside it through DoorOut.
				if (hole.wall < 0)
				{
					var out_ = DoorOut(hole, spot);
					if (out_ >= 0)
					{
						also = -1;
						return out_;
					}
					continue;
				}

				var about = spot - hole.at;
				var across = Vector2.Dot(about, hole.along) + hole.wide * 0.5f;
				// Only inner doorways within 2 pixels past either side of the opening and 8 pixels
				// of its plane count.
				if (across < -2 || across > hole.wide + 2 || Mathf.Abs(Vector2.Dot(about, hole.faces)) > 8) continue;

				var depth = 8;
				// Both sides are sampled 8 pixels from the opening; a doorway with no room on one
				// side is skipped.
				var within = RoomAtPixel(hole.at + hole.faces * depth);
				var without = RoomAtPixel(hole.at - hole.faces * depth);
				if (within < 0 || without < 0) continue;

				// The player stays in the side already recorded as _inRoom. Otherwise, unless
				// _inRoom is already the outer side, the inner side wins when its middle is no
				// higher than the outer side's middle. The other side becomes also.
				var indoors = _inRoom == within || (_inRoom != without && _middles[within].y <= _middles[without].y);
				also = indoors ? without : within;
				return indoors ? within : without;
			}
			return _inRoom;
		}
		/// <summary>
		/// Each frame, eases the window peek in or out. It only looks for a window in play mode,
		/// when peeking is enabled and _within is zero. Candidates are exterior holes with a bottom
		/// above 2 pixels that pass SeenOut, and the player must be on their outward side.
		/// </summary>
		private void PeekIn()
		{
			var want = 0f;
			var best = -1;
			var reach = Vector2.zero;
			var player = PlayerMovement.Local;
			if (peekWindows && _fades != null && _within == 0 && player != null && Application.isPlaying)
			{
				reach = new Vector2(player.transform.position.x, player.GroundY) / Pixel;
				var far = PeekFar;
				for (var i = 0; i < _holes.Count; i++)
				{
					var hole = _holes[i];
					if (hole.wall >= 0 || hole.bottom <= 2 || !SeenOut(hole)) continue;

					var sits = reach - hole.at;
					// Sideways distance is zero while the player is within the window's width, so
					// only the distance ahead counts there.
					var wide = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(sits, hole.along)) - hole.wide * 0.5f);
					var ahead = Vector2.Dot(sits, hole.faces.normalized);

					if (ahead < 0) continue;
					var distance = Mathf.Sqrt(wide * wide + ahead * ahead);
					if (distance < far)
					{
						far = distance;
						best = i;
					}
				}

				if (best >= 0)
				{
					// Closeness maps to a strength of 1 at PeekNear and 0 at PeekFar, smoothed; a
					// player halfway between gets 0.5.
					want = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PeekNear, PeekFar, far));
				}
			}

			// Strength eases at 3 per second, so a full fade takes about a third of a second.
			_peeked = Mathf.MoveTowards(_peeked, want, Time.deltaTime * 3f);
			// The mask hides when fully faded, or when nothing is in range and no hole was held
			// from before.
			if (_peeked <= 0 || (best < 0 && _peekHole < 0))
			{
				if (_peek != null && _peek.enabled)
				{
					_peek.enabled = false;
					Masked(false);
				}
				_peekHole = -1;
				return;
			}

			// The mask is created lazily and ranges from the first sorting layer's lowest order to
			// the last layer's highest, so it covers every sprite drawn in any layer.
			if (_peek == null)
			{
				var pivot = new GameObject("Building Peek") { hideFlags = HideFlags.DontSave };
				pivot.transform.SetParent(transform, false);
				pivot.transform.rotation = Quaternion.identity;
				_pieces.Add(pivot);

				_peek = pivot.AddComponent<SpriteMask>();
				var layers = SortingLayer.layers;
				_peek.isCustomRangeActive = true;
				_peek.backSortingLayerID = layers[0].id;
				_peek.backSortingOrder = short.MinValue;
				_peek.frontSortingLayerID = layers[layers.Length - 1].id;
				_peek.frontSortingOrder = short.MaxValue;
				_peek.alphaCutoff = 0.5f;

				var size = Mathf.RoundToInt(160f);
				_peekPixels = new Color32[size * size];
				_peekTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Building Peek", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
				_made.Add(_peekTexture);
				var sprite = Sprite.Create(_peekTexture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 32f, 0u, SpriteMeshType.FullRect);
				sprite.hideFlags = HideFlags.DontSave;
				_made.Add(sprite);
				_peek.sprite = sprite;
			}

			// Records the previous hole so that a change of window forces a redraw.
			var moved = _peekHole;
			if (best >= 0)
			{
				_peekHole = best;
				_peekAt = Vector2Int.RoundToInt(_holes[best].at);
			}
			// With no candidate the last stance and hole are kept, so the fade-out keeps its last
			// shape.
			var feet = best >= 0 ? Vector2Int.RoundToInt(reach) : _peekFeet;
			// Strength is quantised into 16 steps and the mask is redrawn only when the stance,
			// step or hole changes. For example, 0.3 gives ceil(4.8) = 5, drawn at 5/16.
			var share = Mathf.CeilToInt(_peeked * 16);
			if (feet != _peekFeet || share != _peekShare || _peekHole != moved)
			{
				_peekFeet = feet;
				_peekShare = share;
				var hole = _holes[_peekHole];
				Seen(hole, feet, share / 16f);
				var spot = (Vector2)_peekAt * Pixel + new Vector2(0, _lift + _raise * Pixel);
				_peek.transform.position = new Vector3(spot.x, spot.y, 0f);
			}
			if (!_peek.enabled)
			{
				_peek.enabled = true;
				Masked(true);
			}
		}
		/// <summary>
		/// Rasterises the 160×160 mask centred on _peekAt. Pixels inside a room and behind a plane
		/// 12 pixels inward of the window are opened as far as the sight line fits through both the
		/// outer and inner planes. Openness fades out between 40 pixels and PeekReach deep.
		/// </summary>
		private void Seen(in Hole hole, Vector2Int standing, float strength)
		{
			var size = Mathf.RoundToInt(160f);
			var half = size / 2;
			var faces = hole.faces.normalized;
			var feet = (Vector2)standing + new Vector2(0.5f, 0.5f);
			var at = hole.at;

			var back = hole.at - faces * 12;
			var sill = hole.bottom;
			var top = hole.bottom + hole.tall;
			var raise = _raise;

			for (var dy = 0; dy < size; dy++)
			{
				for (var dx = 0; dx < size; dx++)
				{
					var px = _peekAt.x - half + dx;
					var py = _peekAt.y - half + dy;
					var spot = new Vector2(px + 0.5f, py + 0.5f);

					var transparency = 0f;
					var beyond = -Vector2.Dot(spot - back, faces);
					if (beyond > 0 && RoomAtPixel(spot) >= 0)
					{
						transparency = Mathf.Min(
							Through(hole, feet, spot, at, faces, sill, top, raise),
							Through(hole, feet, spot, back, faces, sill, top, raise));

						transparency *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(40f, PeekReach, beyond));
					}

					// Dithered, since the mask is either on or off for each pixel.
					var threshold = (Bayer[(py & 3) * 4 + (px & 3)] + 0.5f) / 16f;
					_peekPixels[dy * size + dx] = transparency * strength > threshold
						? new Color32(255, 255, 255, 255)
						: new Color32(0, 0, 0, 0);
				}
			}
			_peekTexture.SetPixels32(_peekPixels);
			_peekTexture.Apply(false);
		}
		/// <summary>
		/// Scores how clearly the line from eye to spot passes through the opening at one plane. It
		/// returns 0 unless the eye is in front of the plane and the spot is behind it. The
		/// crossing point's distance to the nearest side edge, and the sight line's height at that
		/// point to the nearest sill or top edge, are divided by a softness that grows with
		/// distance. The +0.5 puts an edge at 0.5. For example, across 30 and over -10 give reach
		/// 0.75.
		/// </summary>
		private static float Through(in Hole hole, Vector2 eye, Vector2 spot, Vector2 face, Vector2 faces, float sill, float top, float floorUp)
		{
			var across = Vector2.Dot(eye - face, faces);
			var over = Vector2.Dot(spot - face, faces);
			if (across <= 0 || over >= 0) return 0f;

			var reach = across / (across - over);
			var crossed = eye + (spot - eye) * reach;
			var along = Vector2.Dot(crossed - hole.at, hole.along) + hole.wide * 0.5f;

			// The sight line's height runs from 40 at the eye to floorUp at the spot, taken at the
			// crossing fraction.
			var eyes = Mathf.Lerp(40f, floorUp, reach);
			var reaches = 1.5f + 0.04f * Vector2.Distance(eye, spot);

			var beside = Mathf.Min(along, hole.wide - along);
			var above = Mathf.Min(eyes - sill, top - eyes);
			return Mathf.Clamp01(Mathf.Min(beside, above) / reaches + 0.5f);
		}

		/// <summary>
		/// While on, the peek mask cuts holes in every renderer listed in _seen; while off, they
		/// ignore it.
		/// </summary>
		private void Masked(bool on)
		{
			foreach (var seen in _seen)
			{
				if (seen != null) seen.maskInteraction = on ? SpriteMaskInteraction.VisibleOutsideMask : SpriteMaskInteraction.None;
			}
		}

		/// <summary>
		/// Counts feet as at an exterior doorway when they are within 2 pixels past either side of
		/// it, from 3 pixels outward to LadderReach plus the inset inward. It returns the room
		/// sampled at that inner depth, or -1.
		/// </summary>
		private int DoorOut(in Hole hole, Vector2 feet)
		{
			var faces = hole.faces.normalized;
			var about = feet - hole.at;
			var along = Vector2.Dot(about, hole.along) + hole.wide * 0.5f;
			var across = Vector2.Dot(about, faces);
			if (along < -2 || along > hole.wide + 2 || across < -(LadderReach + hole.inset) || across > 3) return -1;
			return RoomAtPixel(hole.at - faces * (LadderReach + hole.inset));
		}

		public GameObject WallsHolder => _wallsHolder;

		/// <summary>
		/// Builds at most one unmade floor per frame; _unmade clears once none is left.
		/// </summary>
		private void ChamberedNext()
		{
			if (_chamberedAt == Time.frameCount) return;
			foreach (var plan in _plans)
			{
				if (!plan.unmade) continue;
				_chamberedAt = Time.frameCount;
				Chambered(plan);
				return;
			}
			_unmade = false;
		}
		/// <summary>
		/// Marks the plan made before building it, so a second call does nothing. The plan is built
		/// under _plan, which is restored even if building throws. It is then shown only if its
		/// level is the one on display.
		/// </summary>
		private void Chambered(Plan plan)
		{
			if (plan == null || !plan.unmade) return;
			plan.unmade = false;
			var was = _plan;
			_plan = plan;
			try
			{
				using (BuildTimes.Time("Building.Floor"))
				{
					Chambers(_upTall);
				}
			}
			finally
			{
				_plan = was;
				if (Core.Headless.Active) _cuts.Clear();
			}

			ShownRooms(plan, plan.level == _shownLevel);
		}

		// Whether a spot's at a doorway into an inner room, rather than outside.
		private bool InnerDoorway(Vector2 at)
		{
			// Unlike PlayerRoom, this allows no margin past the opening's sides, but it allows 6
			// pixels either side of its plane.
			foreach (var h in _holes)
			{
				if (!h.way || h.wall < 0) continue;
				var about = at - h.at;
				var between = Vector2.Dot(about, h.along) + h.wide * 0.5f;
				var across = Vector2.Dot(about, h.faces.normalized);

				if (between >= 0 && between < h.wide && Mathf.Abs(across) <= 6) return true;
			}
			return false;
		}
		/// <summary>
		/// For each stair between level from and from + 1, draws treads or rungs onto a sheet that
		/// covers the four corners of the flight's footprint. The footprint is widened by half + 6
		/// sideways, padded by 2 pixels, and made taller by the floor-height difference plus Inner.
		/// Stairs or ladders whose lower or upper plan is missing, or whose geometry Flight
		/// rejects, are skipped.
		/// </summary>
		private void Flights()
		{
			foreach (var stair in stairs)
			{
				var made = new Sheet();
				var low = PlanOf(stair.from);
				var high = PlanOf(stair.from + 1);
				if (low == null || high == null || !Flight(stair, out var foot, out var along, out var run, out var half)) continue;

				var up = high.up - low.up;

				var end = new Vector2(-along.y, along.x) * (half + 6);
				var top = foot + along * run;
				made.x0 = Mathf.FloorToInt(Mathf.Min(Mathf.Min(foot.x - end.x, foot.x + end.x), Mathf.Min(top.x - end.x, top.x + end.x))) - 2;
				made.x1 = Mathf.CeilToInt(Mathf.Max(Mathf.Max(foot.x - end.x, foot.x + end.x), Mathf.Max(top.x - end.x, top.x + end.x))) + 2;
				made.y0 = Mathf.FloorToInt(Mathf.Min(Mathf.Min(foot.y - end.y, foot.y + end.y), Mathf.Min(top.y - end.y, top.y + end.y))) - 2;
				var y1 = Mathf.CeilToInt(Mathf.Max(Mathf.Max(foot.y - end.y, foot.y + end.y), Mathf.Max(top.y - end.y, top.y + end.y))) + 2;
				made.w = made.x1 - made.x0 + 1;
				var h = y1 - made.y0 + up + Inner;
				made.pixels = new Color32[made.w * h];
				made.laid = new bool[made.w * h];
				if (stair.ladder) Rungs(stair, up, 0, made.Lay);
				else Treads(stair, up, 0, made.Lay);

				// A ladder's sprite base sits 3 pixels up its axis from the foot, plus 1. A
				// stair's base sits at the higher end plus the sideways reach, less 6.
				var bottom = stair.ladder ? Mathf.RoundToInt(foot.y + along.y * 3) + 1 : Mathf.CeilToInt(Mathf.Max(foot.y, top.y) + Mathf.Abs(end.y) - 6);
				var win = Drawn(stair.ladder ? "Ladder" : "Stairs", made.pixels, made.w, h, new Vector2(made.x0, bottom) * Pixel, new Vector2(0, bottom - made.y0), _raise + low.up, null, Application.isPlaying);
				win.sortingLayerName = low.level == 0 ? "Default" : "Roof";
				win.spriteSortPoint = SpriteSortPoint.Pivot;

				// Shown and hidden in step with the floors.
				low.shown.Add(win);

				// In play mode, a Steps object links the upper and lower platforms and is recorded
				// so that Blended can find its lower level and stair row.
				if (Application.isPlaying && high.platform != null)
				{
					var at = new GameObject("Building Stairs") { hideFlags = HideFlags.DontSave };
					at.transform.SetParent(transform, false);
					at.transform.position = Vector3.zero;
					_pieces.Add(at);
					var flight = at.AddComponent<Steps>();
					flight.bottom = foot * Pixel;
					flight.top = top * Pixel;
					flight.width = half * 2 * Pixel;
					flight.ladder = stair.ladder;
					flight.baseHeight = _lift + _raise * Pixel;
					flight.Join(high.platform, low.platform);
					_flights[flight] = stair.from;
					_stairOf[flight] = stair;
				}
			}
		}

		/// <summary>
		/// Enables the rooms and sprites of the given level and disables the others. Leaves on
		/// upper floors are toggled too, while ground-floor leaves are left alone.
		/// </summary>
		private void Shown(int level)
		{
			_shownLevel = level;
			foreach (var plan in _plans)
			{
				var on = plan.level == level;
				ShownRooms(plan, on);
				foreach (var sprite in plan.shown)
				{
					if (sprite != null) sprite.enabled = on;
				}
				if (plan.level == 0) continue;
				foreach (var pair in plan.leaves.Values)
				foreach (var leaf in pair)
				{
					if (leaf != null) leaf.gameObject.SetActive(on);
				}
			}
		}
		/// <summary>
		/// A chamber's low sprite is turned off whether the level is shown or hidden.
		/// </summary>
		private static void ShownRooms(Plan plan, bool on)
		{
			if (plan.chambers == null) return;
			foreach (var chamber in plan.chambers)
			{
				if (chamber == null) continue;
				if (chamber.floor != null) chamber.floor.enabled = on;
				if (chamber.walls != null)
					foreach (var window in chamber.walls) window.enabled = on;
				if (chamber.low != null) chamber.low.enabled = false;
			}
		}

		private int PlayerLevel()
		{
			var player = PlayerMovement.Local;
			return player != null ? LevelOf(player) : 0;
		}

		/// <summary>
		/// While the player stands on a registered flight, blend runs from 0 at the flight's Low to
		/// 1 at its High, using the player's standing height. When the flight changes, the old
		/// dithering is undone and the upper and lower floors are re-captured. Leaving the stairs
		/// restores the display to _plan's level.
		/// </summary>
		private void Blended(bool inside)
		{
			var player = PlayerMovement.Local;
			var on = inside && player != null ? Levels.StepsOf(player) : null;
			var level = -1;
			var blend = 0f;
			if (on != null && _flights.TryGetValue(on, out var from))
			{
				level = from + 1;
				blend = Mathf.Clamp01(Mathf.InverseLerp(on.Low, on.High, player.standingHeight));
			}

			if (level != _blending)
			{
				Undithered();
				_blending = level;
				if (level < 0)
				{
					_blendDark = null;
					Shown(_plan.level);
					return;
				}
				Dithered(PlanOf(level), false);
				Dithered(PlanOf(level - 1), true);
				Covered();
				_blendDark = _stairOf.TryGetValue(on, out var row) ? BothDark(row) : null;
			}

			if (level >= 0) Dither(blend);
		}

		/// <summary>
		/// Captures each readable sprite of a plan with its pixels and its bottom-left corner in
		/// world pixels; unreadable sprites are skipped. The plan is built first if it is still
		/// unmade. Leaf renderers are recorded along with their enabled state at the time.
		/// </summary>
		private void Dithered(Plan plan, bool under)
		{
			void Fade(SpriteRenderer drawn)
			{
				if (drawn == null || drawn.sprite == null || !drawn.sprite.texture.isReadable) return;
				drawn.enabled = true;
				var sprite = drawn.sprite;
				var corner = (Vector2)drawn.transform.position - sprite.pivot / sprite.pixelsPerUnit;
				_faded.Add(new Faded
				{
					drawn = drawn,
					whole = sprite.texture.GetPixels32(),
					x0 = Mathf.RoundToInt(corner.x / Pixel),
					y0 = Mathf.RoundToInt(corner.y / Pixel),
					step = -1,
					under = under
				});
			}

			if (plan == null) return;
			Chambered(plan);
			if (plan.chambers != null)
			{
				foreach (var chamber in plan.chambers)
				{
					if (chamber == null) continue;
					Fade(chamber.floor);
					if (chamber.walls != null)
						foreach (var wall in chamber.walls) Fade(wall);
					if (chamber.low != null) chamber.low.enabled = false;
				}
			}
			foreach (var sprite in plan.shown) Fade(sprite);
			foreach (var pair in plan.leaves.Values)
			foreach (var leaf in pair)
			{
				if (leaf == null) continue;
				leaf.gameObject.SetActive(true);
				foreach (var piece in leaf.GetComponentsInChildren<SpriteRenderer>(true))
					_doors.Add((piece, under, piece.enabled));
			}
		}

		/// <summary>
		/// When was is true, staying within the building's bounds keeps the answer true. This stops
		/// the state flickering at the walls. Standing at an exterior doorway also counts.
		/// </summary>
		private bool PlayerWithin(bool was)
		{
			var player = PlayerMovement.Local;
			if (player == null) return was;
			var spot = new Vector2(player.transform.position.x, player.GroundY) / Pixel;
			if (RoomAtPixel(spot) >= 0) return true;
			if (was && Inside(spot.x, spot.y)) return true;

			foreach (var hole in _holes)
				if (hole.way && hole.wall < 0 && DoorOut(hole, spot) >= 0) return true;
			return false;
		}

		/// <summary>
		/// Returns nothing when headless. A single room's darkness is cached on its chamber and is
		/// only made in play mode. A pair is cached under room * 1024 + also, so room 3 with also 5
		/// uses key 3077.
		/// </summary>
		private SpriteRenderer Darkened(int room, int also)
		{
			if (Core.Headless.Active) return null;

			if (also < 0)
			{
				var chamber = _chambers[room];
				if (chamber.dark == null && Application.isPlaying) chamber.dark = Dark(Darkness(room, -1), _rw, _rh + _far + 4, _rx0, _ry0, "Building Dark");
				return chamber.dark;
			}
			var key = room * 1024 + also;
			if (_twos.TryGetValue(key, out var dark) && dark != null) return dark;
			dark = Dark(Darkness(room, also), _rw, _rh + _far + 4, _rx0, _ry0, "Building Dark");
			_twos[key] = dark;
			return dark;
		}

		/// <summary>
		/// Finds an upper floor whose height is within 0.35 of high, and on it the first exterior
		/// doorway within reach of near. It returns that floor's platform and a point 21 pixels
		/// inside the doorway.
		/// </summary>
		public bool FloorDoor(Vector2 near, float high, float reach, out Platform floor, out Vector2 inside)
		{
			floor = null;
			inside = default;
			foreach (var plan in _plans)
			{
				if (plan.level == 0 || plan.platform == null || Mathf.Abs(plan.platform.height - high) > 0.35f) continue;
				foreach (var h in plan.holes)
				{
					if (h.wall >= 0 || !h.way || Vector2.Distance(h.at * Pixel, near) > reach) continue;
					floor = plan.platform;
					inside = (h.at - h.faces.normalized * 21) * Pixel;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reuses precomputed plans when the counts match and every upper plan has the same level
		/// and height; otherwise it recomputes partitions, holes and rooms. In play mode, chambers
		/// are left unmade for ChamberedNext to build one per frame, while outside play they are
		/// built at once. Afterward the ground plan is current again, stairs are drawn and level 0
		/// is shown.
		/// </summary>
		private void Upstairs(int tall, Plan[] worked, Dictionary<Stair, Vector2> offTo)
		{
			var reuse = worked != null && offTo != null && worked.Length == _plans.Count;
			for (var i = 1; reuse && i < _plans.Count; i++) reuse = worked[i] != null && worked[i].level == _plans[i].level && worked[i].up == _plans[i].up;
			if (reuse)
			{
				for (var i = 1; i < _plans.Count; i++) _plans[i] = worked[i];
				foreach (var pair in offTo) _offTo[pair.Key] = pair.Value;
			}
			_upTall = tall;
			_unmade = false;
			for (var i = 1; i < _plans.Count; i++)
			{
				_plan = _plans[i];
				if (!reuse)
				{
					Partitioned();
					Holes();
					Rooms();
				}

				if (Application.isPlaying) _plan.unmade = _unmade = true;
				else Chambers(tall);

				Hung();
				if (Application.isPlaying) Stood();
			}
			_plan = _ground;
			Flights();
			Shown(0);
		}

		/// <summary>
		/// Uses a precomputed standing mask once, if there is one, and otherwise computes it. The
		/// platform sits at _lift + (_raise + up) * Pixel.
		/// </summary>
		private void Stood()
		{
			var ground = _plan.stood ?? StoodOn();
			_plan.stood = null;
			var pivot = new GameObject("Building Floor " + _plan.level) { hideFlags = HideFlags.DontSave };
			pivot.transform.SetParent(transform, false);
			pivot.transform.position = Vector3.zero;
			pivot.transform.rotation = Quaternion.identity;
			_pieces.Add(pivot);
			var platform = pivot.AddComponent<Platform>();
			platform.claimsGround = false;
			platform.width = 0;
			platform.height = _lift + (_raise + _plan.up) * Pixel;
			platform.SetArea(ground, new RectInt(_rx0, _ry0, _rw, _rh));

			if (_wallsHolder != null) platform.blocks.AddRange(_wallsHolder.GetComponents<Collider2D>());

			_plan.platform = platform;
		}
		/// <summary>
		/// Marks which cells a floor can be stood on. Room cells count unless they are on stairs,
		/// and -2 cells count only at inner doorways. Every -1 cell and every -2 cell that is not
		/// at an inner doorway is free. A cell is kept only if its 7×7 neighbourhood has no free
		/// cell, and the 3-cell border is never kept.
		/// </summary>
		private bool[] StoodOn()
		{
			var volume = _roomOf;
			var at = _rx0;
			var y0 = _ry0;
			var wide = _rw;
			var high = _rh;
			var n = wide * high;
			var from = wide + 1;

			var ground = new bool[n];
			var ableTo = new bool[n];
			// A summed-area table with one padding row and column, so that ins at (r, c) counts
			// the free cells in rows below r and columns below c.
			var ins = new int[from * (high + 1)];
			for (var id = 0; id < high; id++)
			{
				for (var i = 0; i < wide; i++)
				{
					var k = id * wide + i;
					var call = volume[k];
					var free = false;
					if (call >= 0)
					{
						ground[k] = !OnStairs(new Vector2(at + i + 0.5f, y0 + id + 0.5f));
					}
					else if (call == -2)
					{
						free = !(ground[k] = InnerDoorway(new Vector2(at + i + 0.5f, y0 + id + 0.5f)));
					}
					else if (call == -1) free = true;
					var at_ = (id + 1) * from + (i + 1);
					ins[at_] = (free ? 1 : 0) + ins[at_ - 1] + ins[at_ - from] - ins[at_ - from - 1];
				}
			}

			for (var row = 3; row < high - 3; row++)
			{
				for (var i = 3; i < wide - 3; i++)
				{
					var k = row * wide + i;
					if (!ground[k]) continue;
					var left = i - 3;
					var bottom = row - 3;
					var right = i + 3 + 1;
					var top = row + 3 + 1;

					// Corner sums give the free count in the box: top-right − bottom-right −
					// top-left + bottom-left, which must be zero.
					ableTo[k] = ins[top * from + right] - ins[bottom * from + right] - ins[top * from + left] + ins[bottom * from + left] == 0;
				}
			}
			return ableTo;
		}

		/// <summary>
		/// First phase of precomputing floors. With fewer than two plans, or outside play when
		/// NearView is false, it does nothing. Otherwise it copies each upper plan's inputs into a
		/// fresh Plan and runs partitions, holes and room regions on the copy, then restores _plan.
		/// Stair end points are recorded in world space.
		/// </summary>
		private Ahead FloorsSetOut()
		{
			if (_plans.Count < 2 || (!Application.isPlaying && !NearView(false))) return null;
			var out_ = new Ahead { plans = new Plan[_plans.Count], into = new List<Poly>[_plans.Count], stood = Application.isPlaying, waits = Application.isPlaying };

			var was = _plan;
			try
			{
				for (var i = 1; i < _plans.Count; i++)
				{
					var plan = _plans[i];
					out_.plans[i] = new Plan
					{
						level = plan.level,
						up = plan.up,
						far = plan.far,
						partitions = plan.partitions,
						inner = plan.inner,
						looks = plan.looks,
						floor = plan.floor
					};
					_plan = out_.plans[i];
					Partitioned();
					Holes();
					out_.into[i] = RoomsInto();
				}
			}
			finally
			{
				_plan = was;
			}

			_stairsAt.Clear();
			foreach (var stair in stairs)
			{
				if (stair != null) _stairsAt[stair] = (World((Vector3)stair.foot), World((Vector3)stair.head));
			}
			return out_;
		}

		/// <summary>
		/// Second phase. The out-of-line fields route the room building into the copied plans and
		/// the offTo map. A failure goes to BuildQueue.Failed and leaves made without floors. The
		/// fields are cleared in every case.
		/// </summary>
		private Pictured FloorsAhead(Pictured made, Ahead ahead)
		{
			if (ahead == null) return made;
			var offTo = new Dictionary<Stair, Vector2>();
			_outFor = this;
			_offOut = offTo;
			_floorsOut = true;
			try
			{
				for (var i = 1; i < ahead.plans.Length; i++)
				{
					_planOut = ahead.plans[i];
					Rooms(ahead.into[i]);
					_plan.roomed = RoomsDrawn(_far);
					if (ahead.waits) Cropped(_plan.roomed);
					if (ahead.stood) _plan.stood = StoodOn();
				}
				made.floors = ahead.plans;
				made.offTo = offTo;
			}
			catch (Exception e)
			{
				BuildQueue.Failed(e);
			}
			finally
			{
				_floorsOut = false;
				_outFor = null;
				_planOut = null;
				_offOut = null;
			}
			return made;
		}
	}
}
