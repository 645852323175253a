using UnityEngine;

//Marks a generated placement with the id of the placement it was made from, so it can be found again after the next generate.
namespace World
{
    [DisallowMultipleComponent]
    [AddComponentMenu("")]   // internal: added from code, the add-component menus don't offer it
    public class MapId : MonoBehaviour
    {
        public string id;
        //An id of another kind carried beside this one.
        [HideInInspector] public string foreign;
        /// <summary>
        /// Reset runs when the component is added in the editor; it hides the component from the
        /// inspector as well as the menus.
        /// </summary>
        private void Reset() => hideFlags = HideFlags.HideInInspector;
    }
}
