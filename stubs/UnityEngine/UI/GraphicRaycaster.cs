// Stand-in for Unity UI's GraphicRaycaster: marks a canvas as taking pointer hits; it holds its settings.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : EventSystems.UIBehaviour
    {
        protected GraphicRaycaster()
        {
        }
    }
}
