using UnityEngine;

namespace Environment
{
    /// <summary>Holds the picture lying on the ground, so the sprite that looks at it is destroyed with it.</summary>
    public class GatePieceTexture : MonoBehaviour
    {
        public Texture2D picture;

        void OnDestroy()
        {
            var sr = GetComponent<SpriteRenderer>();
            // The sprite is destroyed before the texture it was cut from. Either one may already
            // be missing.
            if (sr != null && sr.sprite != null) Destroy(sr.sprite);
            if (picture != null) Destroy(picture);
        }
    }
}
