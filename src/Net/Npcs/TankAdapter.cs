/*
 * Replicates tanks through the entity system. Spawn either builds a tank at the state's position
 * and heading or adopts a scene tank by key, then switches it to network driving and passes the
 * seat riders to TankNet, which fills them in once their bodies are known. Apply moves only
 * network-driven tanks, and Despawn clears TankNet's records first.
 */
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using UnityEngine;
using World;

namespace Net.Npcs {
	/// <summary>
	/// Replication for tanks, both scene ones and ones built at run time. A built one is placed from its state. The spawn blob carries who sits in each seat.
	/// </summary>
	public sealed class TankAdapter : IEntityAdapter {
		public static readonly TankAdapter Instance = new TankAdapter();
		public EntityKind Kind => EntityKind.Tank;

		public void Capture(GameObject go, ref EntityState s) {
			Tank tank = go != null ? go.GetComponent<Tank>() : null;
			if (tank != null) TankStates.Write(tank, ref s);
		}

		public void WriteSpawn(GameObject go, BitWriter blob) => TankNet.WriteSeats(go != null ? go.GetComponent<Tank>() : null, blob);

		public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s) {
			Tank tank;
			GameObject go;
			if (binding.Kind == BindingKind.Body && binding.Index == TankNet.MadeIndex) {
				var place = s;
				// Heading comes from the low 16 bits of Aux, scaled to degrees: 0x4000 gives 16384
				// / 65535 × 360, about 90.
				tank = Tank.Make(place.Position, (place.Aux & 0xFFFFu) / (float) ushort.MaxValue * 360f, true);
				go = tank.gameObject;
			} else if (binding.Kind == BindingKind.Scene) {
				go = SceneEntities.Adopt(new WorldKey(binding.Key), NetId.None, null);
				tank = go != null ? go.GetComponent<Tank>() : null;
			} else {
				return null;
			}
			if (tank == null) return null;
			tank.NetDrive(true);
			TankNet.Copied(tank, TankNet.ReadSeats(ref blob));
			return go;
		}

		public void ApplyBlob(GameObject go, ref BitReader blob) { }

		/// <summary>
		/// Aim buffer reused by every Apply call instead of allocated per sample.
		/// </summary>
		readonly float[] _aims = new float[8];

		public void Apply(GameObject go, in InterpSample s) {
			Tank tank = go != null ? go.GetComponent<Tank>() : null;
			if (tank == null || !tank.NetDriven) return;
			TankStates.Read(s.Discrete, tank.Guns.Count, tank, out float hull, out float turret, _aims);
			tank.NetPlace(s.Pos, hull, turret, _aims);
		}

		public void Despawn(GameObject go, byte reason) {
			TankNet.Uncopied(go != null ? go.GetComponent<Tank>() : null);
			if (go == null) return;
			// Only the low seven bits of reason are compared; a destroyed scene tank the registry
			// holds again is kept, not destroyed.
			if ((reason & 0x7F) == DespawnReason.Destroyed && SceneEntities.HoldAgain(SceneEntities.KeyOf(go), go)) return;
			Object.Destroy(go);
		}
	}
}
