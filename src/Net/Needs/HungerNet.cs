using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;

namespace Net.Needs {
	/// <summary>
	/// Hunger across the wire: the server tells each player their level, and the level is kept with the player's saved record.
	/// </summary>
	public static class HungerNet {
		public const string RecordKey = "hunger";

		/// <summary>The level as this client last learned it — null until the server has said something.</summary>
		public static float? Known { get; private set; }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot() {
			// Sent unreliably, so a lost level is not resent.
			NetEvents.On((byte) CoreEvent.BellyKnown, OnTold, atRenderTime: false);
			Stores.Register(new Section());
			// Remove, then add, so booting twice still leaves one handler.
			Authority.Changed -= RoleChanged;
			Authority.Changed += RoleChanged;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() => Known = null;

		/// <summary>
		/// A level learned under the previous role is forgotten.
		/// </summary>
		static void RoleChanged(Role role) => Known = null;


		// one player's belly

		/// <summary>Server: send this player their level.</summary>
		public static void Tell(PlayerSlot to, float satiety) {
			BitWriter w = BitWriter.Rent();
			// Level packed into a byte, e.g. 0.5 becomes 128 and arrives as about 0.502; values
			// outside 0..1 are clamped first.
			w.U8((byte) Mathf.RoundToInt(Mathf.Clamp01(satiety) * 255f));
			NetEvents.ToOwner(to, (byte) CoreEvent.BellyKnown, w);
			w.Return();
		}

		static void OnTold(uint tick, ref BitReader r) {
			float at = r.U8() / 255f;
			// the deciding side keeps its own level
			if (Authority.Decides) return;
			Known = at;
			PlayerMovement body = PlayerMovement.Local;
			if (body != null && body.TryGetComponent(out Hunger hunger)) hunger.Told(at);
		}

		sealed class Section : IRecordSection {
			public string Key => RecordKey;

			public JToken Capture(PlayerMovement body, PlayerSlot who) {
				// A dead body, or one without Hunger, stores nothing.
				return body != null && body.IsAlive && body.TryGetComponent(out Hunger hunger) ? ((ISaved) hunger).Save() : null;
			}

			public void Restore(PlayerMovement body, PlayerSlot who, JToken data, int phase) {
				// Only phase 1 restores the level; other phases are ignored.
				if (phase != 1 || body == null || data == null) return;
				((ISaved) Player.Hunger.On(body)).Load(data);
			}
		}
	}
}
