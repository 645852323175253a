using UnityEngine;

namespace Player
{
    /// <summary>
    ///     Paints a set of arms onto the shield on this object: its front from Shields/Heater_&lt;arms&gt;_front and,
    ///     while the bare front is still shown, its side from Shields/Heater_&lt;arms&gt;_side. Painting twice does nothing.
    /// </summary>
    [RequireComponent(typeof(Shield))]
    public sealed class ShieldArms : MonoBehaviour
    {
        [Tooltip("Whose arms: Celje, Austria, Hungary, Zvolen, Kremnica, Stiavnica, Hunyadi or Chalice.")]
        public string arms = "Celje";


        private void Awake()
        {
            Paint(GetComponent<Shield>(), arms);
        }

        /// <summary>
        ///     The painting, callable for any shield without a ShieldArms on its object.
        /// </summary>
        public static bool Paint(Shield shield, string arms)
        {
            if (shield == null || string.IsNullOrEmpty(arms)) return false;
            Sprite front = Modding.ModResources.Load<Sprite>("Shields/Heater_" + arms + "_front");
            Sprite side = Modding.ModResources.Load<Sprite>("Shields/Heater_" + arms + "_side");
            // Without a front for these arms nothing changes. A missing side alone still lets the
            // front be painted.
            if (front == null) return false;
            // The same front sprite as the bare front means these arms are already on the shield,
            // which still counts as painted.
            if (shield.BareFront == front) return true; // painted once already
            // Taken before Reface, so it tells whether the shield showed its bare front before
            // this painting.
            bool bareStillShown = shield.BareFront == shield.front;
            SpriteRenderer look = shield.Look;
            if (bareStillShown && side != null)
            {
                // The side follows the arms too, and the shown sprite with it if it is the old side.
                if (look != null && look.sprite == shield.side) look.sprite = side;
                shield.side = side;
            }
            shield.Reface(front);
            return true;
        }
    }
}
