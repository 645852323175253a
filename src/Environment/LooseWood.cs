using UnityEngine;

// A loose piece of wood lying about, to be picked up and carried like anything else underfoot.
namespace Environment
{
    public class LooseWood : Underfoot
    {
        protected override bool Owned => true;

        /// <summary>
        /// Set on every enable, so order is back at 35 whenever it wakes.
        /// </summary>
        void OnEnable() { order = 35; }
    }
}
