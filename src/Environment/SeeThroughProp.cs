using UnityEngine;

namespace Environment
{
    // A prop the player can walk behind: its sprites are seen through while they hide the player.
    public class SeeThroughProp : MonoBehaviour
    {
        // What is seen through: empty takes every sprite on this object and under it.
        [Tooltip("What is seen through. Empty: every sprite on this object and under it.")]
        [SerializeField] SpriteRenderer[] sprites;

        // How tall it stands, world units. Zero reads it from each sprite: its drawn upper edge over this
        // object's position.
        [Tooltip("How tall it stands, world units. 0: as tall as its sprites reach up from here.")]
        [SerializeField] float tall;

        /// <summary>
        /// The sprites that were added, so OnDisable removes those same ones.
        /// </summary>
        SpriteRenderer[] _added;

        void OnEnable()
        {
            // GetComponentsInChildren without arguments skips inactive children.
            _added = sprites != null && sprites.Length > 0 ? sprites : GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer drawn in _added)
            {
                if (drawn != null)
                {
                    // Passing this transform makes its position the feet. A sprite top at 5 over
                    // an object at 2 gives 3, with 0.1 at least.
                    SeeThrough.Add(drawn, tall > 0f ? tall : Mathf.Max(0.1f, drawn.bounds.max.y - transform.position.y), transform);
                }
            }
        }

        void OnDisable()
        {
            // OnDisable can come without a matching OnEnable having added anything.
            if (_added == null)
            {
                return;
            }

            foreach (SpriteRenderer drawn in _added)
            {
                SeeThrough.Remove(drawn);
            }
        }
    }
}
