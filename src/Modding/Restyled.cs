using UnityEngine;

namespace Modding
{
    /// Marks an object that the overlay has already restyled.
    [DisallowMultipleComponent]
    public sealed class Restyled : MonoBehaviour
    {
    }
}
