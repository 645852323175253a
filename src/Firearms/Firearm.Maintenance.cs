using UnityEngine;

namespace Firearms
{
    /// <summary>
    /// Drives the firearm on the same object each frame: hand keeping in Update, maintenance in LateUpdate.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FirearmMaintenance : MonoBehaviour
    {
        private Firearm _gun;

        private void Awake()
        {
            _gun = GetComponent<Firearm>();
        }

        private void Update()
        {
            if (_gun != null) _gun.KeepHands();
        }

        /// <summary>
        /// LateUpdate runs after every Update, so maintenance sees hands already kept this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_gun != null) _gun.Maintain(Time.deltaTime);
        }
    }
}
