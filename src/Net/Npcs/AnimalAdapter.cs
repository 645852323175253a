using Animals;
using Net.Replication;
using Net.Wire;
using UnityEngine;

namespace Net.Npcs
{
	/// <summary>
	/// Penned swine, free grazers and poultry across the wire, as rolled bytes and not as objects.
	///
	/// Each body is a stock prefab made into a puppet, moved by the pose that arrives.
	/// </summary>
	public sealed class AnimalPuppet
	{
		public NetId Id;             // identity
		public bool Has;
		public AnimalPose Pose;
		public bool First = true;
		public AnimalPuppet() { }
	}

	public sealed class AnimalAdapter : Net.Replication.IEntityAdapter
	{
		public static readonly AnimalAdapter Instance = new AnimalAdapter();

		public EntityKind Kind => EntityKind.Animal;

		/// <summary>
		/// One read of the body: a corpse is a pose with a flag.
		/// </summary>
		public void Capture( GameObject go, ref EntityState s )
		{
			if ( go == null ) return;

			AnimalPose p;
			if ( go.TryGetComponent<Swine>( out var swine ) )
				p = new AnimalPose
				{
					Position = go.transform.position, Velocity = swine.NetVelocity,
					Yaw = swine.NetYaw, Doing = swine.NetDoing, Health = swine.NetHealth,
					Flags = Flags( swine.Dead, swine.Lying, swine.NetFleeing, swine.NetInWater )
				};
			else if ( go.TryGetComponent<Grazer>( out var grazer ) )
				p = new AnimalPose
				{
					Position = go.transform.position, Velocity = grazer.NetVelocity,
					Yaw = grazer.NetYaw, Doing = grazer.NetDoing, Health = grazer.NetHealth,
					Flags = Flags( grazer.Dead, grazer.Lying, grazer.NetFleeing, false )
				};
			else if ( go.TryGetComponent<Fowl>( out var fowl ) )
				p = new AnimalPose
				{
					Position = go.transform.position, Velocity = fowl.NetVelocity,
					Yaw = fowl.NetYaw, Doing = fowl.NetDoing,
					// Poultry have no health of their own to replicate.
					Health = 1f,
					Flags = Flags( false, fowl.NetLying, fowl.NetFleeing, fowl.NetInWater )
				};
			else return;

			AnimalStates.Write( in p, ref s );
		}

		/// <summary>
		/// Bits: 1 dead, 2 lying, 4 fleeing, 8 in water. The reading side must use the same layout.
		/// </summary>
		static ushort Flags( bool dead, bool lying, bool fleeing, bool water )
		{
			ushort f = 0;
			if ( dead ) f |= 1;
			if ( lying ) f |= 2;
			if ( fleeing ) f |= 4;
			if ( water ) f |= 8;
			return f;
		}

		/// <summary>
		/// The blob: the recipe the body was made from, not a full snapshot.
		/// </summary>
		public void WriteSpawn( GameObject go, BitWriter blob )
		{
			AnimalTrack track = Net.Npcs.AnimalNet.TrackOf( go );
			if ( track == null ) return;
			track.Recipe.Write( blob );
		}

		public GameObject Spawn( in Binding binding, ref BitReader blob, in EntityState s )
		{
			AnimalRecipe recipe = AnimalRecipe.Read( ref blob );
			AnimalPose pose = AnimalStates.Read( in s );
			// The body spawns at depth 0, and later poses keep whatever depth it then has.
			Vector3 at = new Vector3( pose.Position.x, pose.Position.y, 0f );

			Component herd = Net.Npcs.AnimalNet.HerdFor( recipe.Species, recipe.Herd );
			AnimalPuppet puppet = new AnimalPuppet { Pose = pose, Has = true };

			GameObject made = null;
			try
			{
				switch ( recipe.Species )
				{
					// A kind outside its enum, or a herd of the wrong type, matches no case and
					// spawns nothing.
					case AnimalSpecies.Swine when herd is SwineHerd sh
						&& System.Enum.IsDefined( typeof( SwineKind ), (int)recipe.Kind ):
					{
						Swine pig = Swine.Make( sh, (SwineKind)recipe.Kind, recipe.Look,
							at, recipe.Seed );
						pig.Face( pose.Yaw );
						pig.BecomePuppet( puppet );
						made = pig.gameObject;
						break;
					}
					case AnimalSpecies.Grazer when herd is GrazerFlock gf
						&& System.Enum.IsDefined( typeof( GrazerKind ), (int)recipe.Kind ):
					{
						Grazer grz = Grazer.Make( gf, (GrazerKind)recipe.Kind, recipe.Look, at, recipe.Seed );
						grz.BecomePuppet( puppet );
						made = grz.gameObject;
						break;
					}
					case AnimalSpecies.Fowl when herd is FowlFlock fl
						&& System.Enum.IsDefined( typeof( FowlKind ), (int)recipe.Kind ):
					{
						Fowl fowl = Fowl.Make( fl, (FowlKind)recipe.Kind, recipe.Look, at,
							recipe.Seed );
						fowl.BecomePuppet( puppet );
						made = fowl.gameObject;
						break;
					}
				}
			}
			catch ( System.Exception ex )
			{
				Debug.LogException( ex );
				if ( made != null ) Object.Destroy( made );
				return null;
			}

			// No matching case means no body, and null is returned.
			if ( made == null ) return null;

			// Husbandry's record under any body, swine, grazer or fowl.
			if ( recipe.Record != 0u )
				RP.Husbandry.Glue.AnimalTag.Add( made, recipe.Record,
					string.IsNullOrEmpty( recipe.RecordKind ) ? null : recipe.RecordKind );
			// The puppet is registered only after any record tag is attached.
			Net.Npcs.AnimalNet.Made( made, puppet );
			return made;
		}

		public void ApplyBlob( GameObject go, ref BitReader blob ) { }
		public void Apply( GameObject go, in InterpSample s )
		{
			AnimalPuppet puppet = Net.Npcs.AnimalNet.PuppetOf( go );
			if ( puppet == null ) return;
			AnimalPose pose = AnimalStates.Read( in s.Discrete );
			// Position and velocity come from the interpolated sample, and the rest from the
			// discrete state.
			pose.Position = s.Pos;
			pose.Velocity = s.Vel;
			puppet.Pose = pose;
			puppet.Has = true;

			Vector3 p = go.transform.position; // the puppet keeps its own depth
			go.transform.position = new Vector3( s.Pos.x, s.Pos.y, p.z );
		}
		public void Despawn( GameObject go, byte reason )
		{
			// The track dies with the entity.
			Net.Npcs.AnimalNet.Unmade( go );
			if ( go != null ) Object.Destroy( go );
		}
	}

	internal sealed class AnimalTrack
	{
		public Component Body;
		public NetId Id;
		public AnimalRecipe Recipe;
		public bool DeathTold;
	}
}
