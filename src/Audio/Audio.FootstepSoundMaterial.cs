using static Core.Enums;
using UnityEngine;

namespace Audio
{
	/// <summary>The ground material a surface's footsteps sound of, with its priority.</summary>
	public class FootstepSoundMaterial : MonoBehaviour
	{
		public GroundMaterial material;
		public int priority;

		void Start()
		{
			// Only on an object that carries no other script.
			if (GetComponents<MonoBehaviour>().Length > 1)
				return;

			// Its trigger colliders are kept out of every physics contact.
			foreach (var c in GetComponents<Collider2D>())
				if (c.isTrigger)
					c.excludeLayers = -1;
		}
	}
}
