using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
	/// <summary>
	/// Lays a turning prop - one PropHeadings has a table for - on its map angle
	/// the way the table says: its picture as the heading it stands on is drawn,
	/// and its collider paths, height volumes, hive mouths and smoke vents as
	/// that heading's frame lists them. Heading 0 is the prefab as it stands.
	/// </summary>
	[ExecuteAlways]
	[DisallowMultipleComponent]
	public class PropTurn : MonoBehaviour
	{
		[Tooltip("The prop's name as its prefab is called - which turned pictures it has.")]
		public string prop = "";

		[Tooltip("The way it lies on the map, degrees anticlockwise from facing right: its own across laid that way.")]
		public float angle;

		/// <summary>Every enabled prop while playing.</summary>
		private static readonly List<PropTurn> Live = new List<PropTurn>();

		/// <summary>Looks over every live prop for a sheet that has since arrived.</summary>
		private static readonly System.Action Waiting = () =>
		{
			for ( int i = 0; i < Live.Count; i++ )
			{
				PropTurn t = Live[i];

				// Destroyed props compare equal to null and are passed over.
				if ( t != null ) t.Waited();
			}
		};

		/// <summary>Sets one prop's turning on the given GameObject, adding the component where it does not already carry it. False where the prop does not turn.</summary>
		public static bool Set( GameObject go, string prop, float mapDegrees )
		{
			if ( go == null || !PropHeadings.Turns( prop ) )
				return false;

			PropTurn t = go.GetComponent<PropTurn>();

			if ( t == null )
				t = go.AddComponent<PropTurn>();

			t.prop  = prop;
			t.angle = mapDegrees;

			// An inactive prop is not refreshed here, because OnEnable refreshes it.
			if ( t.isActiveAndEnabled )
				t.Refresh();

			return true;
		}

		public int Heading { get; private set; }

		// What the picture and the shapes were before anything was laid on them,
		// kept the one time they were seen - so the angle turning back to 0 is
		// the same as never having had one.
		private PropHeadings.Prop _p;
		/// <summary>
		/// _wanting means this prop holds one reference on _p's sheet. Every path that clears it
		/// calls Release first.
		/// </summary>
		private bool _wanting, _applied, _kept;
		private SpriteRenderer _renderer;
		private Sprite _sprite0;
		private bool _flip0;
		private Vector3 _scale0;
		private Vector2[][] _paths0;
		private VolumeWas[] _volumes0;
		private Vector3[] _mouths0, _vents0;
		
		private struct VolumeWas
		{
			public WorldLight.HeightVolume.Shape shape;
			public WorldLight.HeightVolume.RoofShape roof;
			public Vector3 at;
			public float radius;
			public List<Vector2> points;
		}

		// -----------------------------------------------------------------------

		/// <summary>Runs in edit mode too.</summary>
		private void OnEnable()
		{
			// Only props in play wait on a sheet. In the editor the sheet loads at once, so
			// Refresh lays the heading on straight away.
			if (Application.isPlaying)
			{
				Live.Add( this );
				LookOver.Add( Waiting );
			}
			
			Refresh();
		}

		private void OnDisable()
		{
			Live.Remove(this);
			
			// The sheet is no longer wanted by a prop that has left.
			if (_wanting)
			{
				PropHeadings.Release(_p);
				
				_wanting = false;
			}
		}

		/// <summary>
		/// Clears the static list at the start of each play session, so props from an earlier run
		/// are not looked over.
		/// </summary>
		[RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
		private static void ResetLive() => Live.Clear();

		private void OnValidate()
		{
			if (isActiveAndEnabled)
				Refresh();
		}

		/// <summary>Works the heading out of the angle again and lays it on the prop.</summary>
		public void Refresh()
		{
			PropHeadings.Prop p = PropHeadings.Of(prop);

			// A different table: the old one's sheet is no longer wanted.
			if ( _wanting && !ReferenceEquals( p, _p ) )
			{
				PropHeadings.Release( _p );
				
				_wanting = false;
			}

			_p = p;
			
			Heading = PropHeadings.Heading(p, angle);
			
			// Heading 0 needs no sheet: the prefab's own picture and shapes are put back and the
			// reference dropped.
			if (Heading == 0)
			{
				Restore();
				
				if (_wanting)
					PropHeadings.Release(_p);
				
				_wanting = false;
				
				return;
			}
			
			if (!_wanting)
			{
				PropHeadings.Want(p);
				
				_wanting = true;
				_applied = false;
			}
			
			// Keep runs before anything is changed, and only once a heading other than 0 is laid.
			// A prop that never turns is never touched, and Restore does nothing for it.
			Keep();
			
			// Hidden while the sheet is still on its way; Waited lays it on once it has come.
			if (!TryApply() && _renderer != null)
				_renderer.enabled = false;
		}

		/// <summary>Lays the heading on once its sheet has arrived.</summary>
		private void Waited()
		{
			if ( _wanting && !_applied && Heading != 0 )
				TryApply();
		}

		/// <summary>Remembers what the prefab had, the once - setting the heading to 0 restores these rather than working it out again.</summary>
		private void Keep()
		{
			if (_kept)
				return;
			
			_kept = true;
			
			_renderer = GetComponent<SpriteRenderer>();
			
			if (_renderer == null)
				_renderer = GetComponentInChildren<SpriteRenderer>(true);
			
			_sprite0 = _renderer != null ? _renderer.sprite : null;
			_flip0   = _renderer != null && _renderer.flipX;
			_scale0  = transform.localScale;

			if (TryGetComponent(out PolygonCollider2D poly))
			{
				_paths0 = new Vector2[poly.pathCount][];
				
				for (int i = 0; i < poly.pathCount; i++)
					_paths0[i] = poly.GetPath(i);
			}
			
			var volumes = Volumes();

			_volumes0 = new VolumeWas[volumes.Length];
			
			for (int i = 0; i < volumes.Length; i++)
				_volumes0[i] = new VolumeWas
				{
					shape  = volumes[i].shape,
					roof   = volumes[i].roof,
					at     = volumes[i].transform.localPosition,
					radius = volumes[i].radius,
					points = volumes[i].points != null ? new List<Vector2>(volumes[i].points) : null,
				};

			if (TryGetComponent(out BeeHive hive))
				_mouths0 = (Vector3[]) hive.mouths.Clone();

			if (TryGetComponent(out PileSmoke smoke))
				_vents0 = (Vector3[]) smoke.vents.Clone();
		}

		/// <summary>The height volumes on the prop's children, in child order.</summary>
		private WorldLight.HeightVolume[] Volumes()
		{
			var list = new List<WorldLight.HeightVolume>();

			foreach ( Transform child in transform )
				if ( child.TryGetComponent( out WorldLight.HeightVolume volume ) )
					list.Add( volume );

			return list.ToArray();
		}

		/// <summary>
		/// Lays the heading's picture and shapes on the prop - false while the
		/// sheet is still on its way, in which case nothing at all is changed yet.
		/// </summary>
		private bool TryApply()
		{
			if ( _p == null || !PropHeadings.Ready( _p ) )
				return false;

			Sprite frame = PropHeadings.SpriteOf( _p, Heading );
			PropHeadings.Frame table = PropHeadings.FrameOf( _p, Heading );

			// Returns true so Refresh does not hide the renderer: with no picture or frame for the
			// heading, the prefab is shown as it stands.
			if ( frame == null || table == null )
			{
				Restore();
				return true;
			}
			
			if ( _renderer != null )
			{
				_renderer.sprite            = frame;
				_renderer.flipX             = false;
				_renderer.enabled           = true;
			}
			
			// A mirrored prefab is flipped with a negative scale; the heading's own
			// picture and shapes are drawn unmirrored.
			Vector3 scale = transform.localScale;
			
			if (scale.x < 0)
				transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
			
			bool bodied = false;
			
			if (table.cols != null && table.cols.Length > 0
				&& TryGetComponent(out PolygonCollider2D poly))
			{
				// The collider takes the frame's path count, so any extra paths the prefab had are
				// dropped.
				poly.pathCount = table.cols.Length;

				for (int i = 0; i < table.cols.Length; i++)
					poly.SetPath(i, Points(table.cols[i].p).ToArray());

				bodied = true;
			}
			
			var volumes = Volumes();

			// Volumes are paired with the frame's shapes by child order. Any left over on either
			// side stay as they were.
			for (int i = 0; i < volumes.Length && table.vols != null && i < table.vols.Length; i++)
			{
				var t = table.vols[i];
				var v = volumes[i];
				
				if (t.shape == 1)
				{
					v.shape  = WorldLight.HeightVolume.Shape.Barrel;
					v.radius = t.r;

					v.transform.localPosition = new Vector3(t.c[0], t.c[1], v.transform.localPosition.z);
				}
				else
				{
					v.shape  = WorldLight.HeightVolume.Shape.Polygon;
					v.points = Points(t.p);

					// Polygon points are relative to the volume's origin, so it goes back to the
					// prop's own place. Only a barrel is moved to its centre.
					v.transform.localPosition = new Vector3(0, 0, v.transform.localPosition.z);
				}
				
				// The int is cast straight into the enum, so the table's numbers must follow the
				// enum's order.
				v.roof = (WorldLight.HeightVolume.RoofShape) t.roof;

				Rewake(v);
			}

			if ( table.mouths != null && table.mouths.Length >= 3 && TryGetComponent( out BeeHive hive ) )
				hive.mouths = Triples( table.mouths );

			if ( table.vents != null && table.vents.Length >= 3 && TryGetComponent( out PileSmoke smoke ) )
				smoke.vents = Triples( table.vents );

			// The collider changed, so the mark over it reads it again.
			if ( bodied && TryGetComponent( out Core.NavMark mark ) )
				Rewake( mark );

			_applied = true;
			
			return true;
		}

		/// <summary>Puts the prefab back the way it stood.</summary>
		private void Restore()
		{
			if (!_kept)
				return;
			
			// Always back on again - it may have been hidden while a sheet was on its way.
			if (_renderer != null)
			{
				_renderer.sprite  = _sprite0;
				_renderer.flipX   = _flip0;
				_renderer.enabled = true;
			}
			
			transform.localScale = _scale0;
			
			if (_paths0 != null && TryGetComponent(out PolygonCollider2D poly))
			{
				poly.pathCount = _paths0.Length;
				
				for (int i = 0; i < _paths0.Length; i++)
					poly.SetPath(i, _paths0[i]);
			}
			
			var volumes = Volumes();

			for (int i = 0; i < volumes.Length && _volumes0 != null && i < _volumes0.Length; i++)
			{
				var back = _volumes0[i];
				var v    = volumes[i];

				v.shape  = back.shape;
				v.roof   = back.roof;
				v.radius = back.radius;
				v.points = back.points != null ? new List<Vector2>(back.points) : v.points;

				v.transform.localPosition = back.at;

				Rewake(v);
			}
			
			if (_mouths0 != null && TryGetComponent(out BeeHive hive))
				hive.mouths = _mouths0;
			
			if (_vents0 != null && TryGetComponent(out PileSmoke smoke))
				smoke.vents = _vents0;
			
			// The mark is always woken again here, since Restore cannot tell whether the collider
			// changed.
			if (TryGetComponent(out Core.NavMark mark))
				Rewake(mark);

			_applied = false;
		}

		/// <summary>A component that computed something of itself already holds it until switched off and on again.</summary>
		private static void Rewake(Behaviour b)
		{
			// Only an active, enabled component is toggled. Toggling runs its OnDisable and
			// OnEnable, so it computes again.
			if (b == null || !b.isActiveAndEnabled)
				return;
			
			b.enabled = false;
			b.enabled = true;
		}

		private static List<Vector2> Points(float[] flat)
		{
			var list = new List<Vector2>();
			
			// An odd last value is ignored: 5 floats give 2 points.
			for (int i = 0; flat != null && i + 1 < flat.Length; i += 2)
				list.Add(new Vector2(flat[i], flat[i + 1]));
			
			return list;
		}

		private static Vector3[] Triples(float[] flat)
		{
			var list = new Vector3[flat.Length / 3];
			
			for (int i = 0; i < list.Length; i++)
				list[i] = new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2]);
			
			return list;
		}
	}
}
