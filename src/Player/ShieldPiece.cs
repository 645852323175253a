using UnityEngine;

namespace Player
{
    /// <summary>
    ///     A shard broken off a shield's face: drawn like the shield it came from, flung off, laid onto the ground and
    ///     faded out. It owns its picture and destroys it with itself.
    /// </summary>
    public class ShieldPiece : MonoBehaviour
    {
        private Sprite _picture;

        /// <summary>
        ///     Spawns a shard with the given picture at a point, drawn with the renderer it came off.
        /// </summary>
        public static void Make(Sprite picture, Vector2 at, SpriteRenderer from, bool mirrored, float groundY,
            Vector2 fling, float rise)
        {
            GameObject piece = new GameObject("Shield Piece") { transform = { position = at } };
            ShieldPiece shield = piece.AddComponent<ShieldPiece>();
            shield._picture = picture;
            SpriteRenderer look = piece.AddComponent<SpriteRenderer>();
            look.sprite = picture;
            look.flipX = mirrored;
            // The shard shares the source's material and sorting, so it draws among the same
            // things the shield did.
            look.sharedMaterial = from.sharedMaterial;
            look.sortingLayerID = from.sortingLayerID;
            look.sortingOrder = from.sortingOrder;
            ArmorPiece.OntoTheGround(piece.transform);
            // The shard gets a random spin between −500 and 500.
            FlyingPart.Launch(piece.transform, groundY, fling, rise, Random.Range(-500f, 500f), false);
            DespawnFade.Schedule(piece, 40f, 2f);
        }

        private void OnDestroy()
        {
            if (_picture == null) return;
            // The texture is reached through the sprite, so it is destroyed before the sprite.
            // Each shard's picture has its own texture.
            Destroy(_picture.texture);
            Destroy(_picture);
        }
    }
}
