using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Npcs
{
	/// <summary>
	/// The spoken word across the wire, and the beggars' roles that ride with it.
	///
	/// What rides is a <see cref="BarkRef"/> and not the words: both machines already carry
	/// every line, and the key alone settles it.
	///
	/// The other tell, <c>TellBeggars</c>, declares who is poor and where each one sits. It is
	/// sent only when the set changes, and a newly joined peer is told once.
	///
	/// Client state: what the beggars were last told is held here. Both the sent and the heard
	/// sets are cleared when the role changes.
	/// </summary>
	public static class LifeNet
	{
		/// <summary>
		/// Statics can outlive a play session when domain reload is off, so both sets start empty
		/// on each run.
		/// </summary>
		[RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
		static void ResetStatics()
		{
			Told.Clear();
			Heard.Clear();
		}

		[RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.BeforeSceneLoad )]
		static void Boot()
		{
			// Unhooking first means a second boot never leaves the handler attached twice.
			BarkCaller.SaidNamed -= OnSaidNamed;
			BarkCaller.SaidNamed += OnSaidNamed;

			NetEvents.On( 142, OnNamed, true );
			NetEvents.On( 143, OnRoles, false );
			Requests.Handle( 142, OnAlms );

			Roster.Joined -= Joined;
			Roster.Joined += Joined;
			Authority.Changed -= RoleChanged;
			Authority.Changed += RoleChanged;
		}

		/// <summary>
		/// A role is ended, not renewed: nothing told or heard under the old one is kept.
		/// </summary>
		static void RoleChanged( Role role )
		{
			Told.Clear();
			Heard.Clear();
			// The emptied set is handed on, so the client side holds no beggars until the next
			// tell.
			Life.Alms.ClientSet( Heard );
		}

		// Host's own call ----------------------------------------------- authority: held

		static void OnSaidNamed( NpcBrain who, BarkRef line, bool urgent,
			Character to, string name )
		{
			// Only the serving side speaks for townsfolk, and a line with no key has nothing to
			// resolve on the far side.
			if ( !NpcNet.Serving || who == null || line.IsNone ) return;

			NetId id = NpcNet.IdOf( who );
			if ( id.IsNone ) return;

			Scratch.Reset();
			new BarkSaid
			{
				Npc = id.Value,
				Line = line,
				Urgent = urgent,
				Addressee = NpcNet.IdOfAny( to )
			}.Write( Scratch );

			  (Scratch).Str8( Clip( name ), 255 );

			NetEvents.ToInterest( id, 142, Scratch );
		}

		/// <summary>
		/// Null becomes empty, and names over 40 characters keep their first 40; a 50-character
		/// name sends 40.
		/// </summary>
		static string Clip( string name )
			=> string.IsNullOrEmpty( name ) ? ""
				: name.Length <= 40 ? name : name.Substring( 0, 40 );

		// Anyone's ear ---------------------------------------------------- client: read

		static void OnNamed( uint tick, ref BitReader r )
		{
			BarkSaid said = BarkSaid.Read( ref r );
			// The read order must match the write: the bark record first, then the name.
			string name = r.Str8( 255 );

			NpcBrain who = NpcNet.CharacterOf( said.Npc ) as NpcBrain;
			if ( who == null ) return;

			string key = Barks.Resolve( in said.Line );
			if ( key != null )
				BarkCaller.HearNamed( who, key, name, said.Urgent );
		}

		// The tell -------------------------------------------------------- authority: read

		public static bool IsBeggar( NpcBrain who )
		{
			if ( who == null ) return false;
			// The host answers from its own state, a client only from the last tell.
			if ( !Authority.IsClient ) return Life.Alms.Begs( who );

			NetId id = Net.Replication.NetEntities.IdOf( who.gameObject );
			return !id.IsNone && Life.Alms.ToldOf( id.Value );
		}

		/// <summary>
		/// Told only when the set changes; an unconditional tell would put a packet on the
		/// wire for each ask.
		/// </summary>
		public static void TellBeggars( System.Collections.Generic.IReadOnlyList<(NpcBrain who, Life.Alms.Seat at)> beggars )
		{
			if ( !Authority.Online || !Authority.Decides || !NpcNet.Serving ) return;

			Now.Clear();
			for ( int i = 0; i < beggars.Count; i++ )
			{
				NpcBrain who = beggars[ i ].who;
				NetId id = who != null ? NpcNet.IdOf( who ) : NetId.None;
				// Beggars with no net id are skipped, and entries past 64 are dropped, matching
				// the reader's cap.
				if ( id.IsNone || Now.Count >= 64 ) continue;
				Now.Add( (id.Value, beggars[ i ].at) );
			}

			// Only the npc id and seat Id are compared, in list order. A moved position or facing
			// under the same Id is not resent, but a reordered list is.
			if ( Same( Now, Told ) ) return;

			Told.Clear();
			Told.AddRange( Now );
			BitWriter w = Roles( Told );
			NetEvents.ToAll( 143, w );
			w.Return();
		}

		/// <summary>
		/// A new peer is told who is already declared too, and once.
		/// </summary>
		static void Joined( PlayerSlot who )
		{
			if ( who == null || !Authority.Online || !Authority.Decides || Told.Count == 0 ) return;

			BitWriter w = Roles( Told );
			NetEvents.ToOwner( who, 143, w );
			w.Return();
		}

		static BitWriter Roles( System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)> beggars )
		{
			BitWriter w = BitWriter.Rent();
			w.VarU( (uint)beggars.Count );
			for ( int i = 0; i < beggars.Count; i++ )
			{
				(uint npc, Life.Alms.Seat at) = beggars[ i ];
				w.VarU( npc );
				w.Str8( at.Id ?? "", 64 );
				w.F32( at.At.x );
				w.F32( at.At.y );
				// Facing is wrapped into 0..360 before rounding, so -90 goes out as 270 and 359.6
				// as 360.
				w.U16( (ushort)Mathf.RoundToInt( Mathf.Repeat( at.Facing, 360f ) ) );
			}
			return w;
		}

		// The declaration -------------------------------------------------------- client: read

		static void OnRoles( uint tick, ref BitReader r )
		{
			// Each tell replaces the whole set; a repeated npc id keeps its last seat.
			Heard.Clear();
			uint n = r.VarU();
			// The npc id key is read before the seat, and the seat fields are read left to right,
			// matching the writer's order.
			for ( uint i = 0; i < n && i < 64u; i++ )
				Heard[ r.VarU() ] = new Life.Alms.Seat
				{
					Id = r.Str8( 64 ),
					At = new Vector2( r.F32(), r.F32() ),
					Facing = r.U16()
				};
			Life.Alms.ClientSet( Heard );
		}

		static bool Same( System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)> a,
			System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)> b )
		{
			if ( a.Count != b.Count ) return false;
			for ( int i = 0; i < a.Count; i++ )
				if ( a[ i ].npc != b[ i ].npc || a[ i ].at.Id != b[ i ].at.Id ) return false;
			return true;
		}

		// The refusal ------------------------------------------------------ client to host

		public static void SendAlms( NpcBrain beggar, Character me, int denars )
		{
			if ( beggar == null || me == null ) return;

			if ( !Authority.IsClient )
			{
				Life.Alms.Give( beggar, me, denars );
				return;
			}

			NetId id = Net.Replication.NetEntities.IdOf( beggar.gameObject );
			if ( id.IsNone ) return;

			BitWriter w = BitWriter.Rent();
			w.VarU( id.Value );
			// The amount must fit one byte: 0 or less sends 1, and 300 sends 255.
			w.U8( (byte)Mathf.Clamp( denars, 1, 255 ) );
			Requests.Send( 142, w );
			w.Return();
		}

		/// <summary>
		/// The host's own judgment: the beggar is asked for, the distance is met, the
		/// sender had coins.
		/// </summary>
		static Deny OnAlms( PlayerSlot who, ref BitReader args, BitWriter reply )
		{
			uint npc = args.VarU();
			int denars = args.U8();

			Character mine = who?.Body;
			// The sender needs a living body to give anything.
			if ( mine == null || !mine.IsAlive ) return Deny.NotAllowed;

			GameObject go = Net.Replication.NetEntities.Find( new NetId( npc ) );
			NpcBrain beggar = go != null ? go.GetComponent<NpcBrain>() : null;
			if ( beggar == null || !beggar.IsAlive || !Life.Alms.Begs( beggar ) )
				return Deny.Gone;

			// The limit is 2.8 units, measured on x and y only, so depth plays no part.
			if ( Vector2.Distance( mine.transform.position, beggar.transform.position ) > 1.4f * 2f )
				return Deny.TooFar;

			// Funds are Give's to judge, and its refusal is reported as not allowed.
			if ( !Life.Alms.Give( beggar, mine, denars ) ) return Deny.NotAllowed;

			return Deny.None;
		}

		static readonly BitWriter Scratch = new BitWriter( 64 );
		static readonly System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)> Told =
			new System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)>();
		static readonly System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)> Now =
			new System.Collections.Generic.List<(uint npc, Life.Alms.Seat at)>();
		static readonly System.Collections.Generic.Dictionary<uint, Life.Alms.Seat> Heard =
			new System.Collections.Generic.Dictionary<uint, Life.Alms.Seat>();
	}
}
