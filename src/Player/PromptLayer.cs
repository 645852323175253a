/*
 * Runs once after scene load, unless headless or one already exists, and makes a hidden object
 * that survives scene loads and carries this component. It also sets layer 31 to collide with none
 * of the 32 layers, itself included. Each frame it then visits characters from Character.All in
 * turn, twelve at a time, picking up where the last frame stopped. For each character it moves
 * qualifying interaction triggers onto layer 31 and sets kinematic child bodies to discrete
 * detection.
 */
using System.Collections.Generic;
using Interaction;
using UnityEngine;

namespace Player
{
    /// Puts every character's interaction triggers on one layer that collides with
    /// nothing, a few characters a frame, and keeps the kinematic bodies under a
    /// character on discrete collision detection.
    public sealed class PromptLayer : MonoBehaviour
    {
        public const int Layer = 31;
        private const int PerFrame = 12;
        /// <summary>
        /// Static scratch lists shared by every Settle call, which clears each one after its pass.
        /// </summary>
        private static readonly List<Collider2D> Colliders = new List<Collider2D>(32);
        private static readonly List<Rigidbody2D> Bodies = new List<Rigidbody2D>(8);
        /// <summary>
        /// Where the next frame resumes in Character.All; it wraps to 0 once it reaches the count,
        /// which also covers a list that shrank.
        /// </summary>
        private int _next;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Core.Headless.Active || FindAnyObjectByType<PromptLayer>() != null)
            {
                return;
            }
            for (int i = 0; i < 32; i++)
            {
                Physics2D.IgnoreLayerCollision(Layer, i, true);
            }
            GameObject root = new GameObject("Prompt Layer") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(root);
            root.AddComponent<PromptLayer>();
        }

        private void Update()
        {
            List<Character> all = Character.All;
            // With 30 characters, three frames cover 0–11, 12–23, then 24–29 and 0–5; with fewer
            // than 12, some are settled twice in one frame.
            for (int n = 0; n < PerFrame && all.Count > 0; n++)
            {
                if (_next >= all.Count)
                {
                    _next = 0;
                }
                Character who = all[_next++];
                if (who != null)
                {
                    Settle(who);
                }
            }
        }

        /// One character: its interaction triggers onto the layer, its kinematic
        /// bodies onto discrete collision detection.
        private static void Settle(Character who)
        {
            GameObject gameObject = who.gameObject;
            who.GetComponentsInChildren(false, Colliders);
            foreach (Collider2D collider in Colliders)
            {
                // Skips non-triggers, the character's own root collider, and those already moved,
                // so later passes change nothing.
                if (collider == null || !collider.isTrigger || collider.gameObject == gameObject || collider.gameObject.layer == Layer)
                {
                    continue;
                }
                // Moves only leaf objects that have an IInteractable and no Renderer or Hurtbox.
                if (collider.gameObject.transform.childCount > 0 || collider.GetComponent<Renderer>() != null || collider.GetComponent<Hurtbox>() != null || collider.GetComponent<IInteractable>() == null)
                {
                    continue;
                }
                collider.gameObject.layer = Layer;
            }
            Colliders.Clear();
            who.GetComponentsInChildren(false, Bodies);
            foreach (Rigidbody2D body in Bodies)
            {
                // Leaves the character's root body alone.
                if (body != null && body.gameObject != gameObject && body.bodyType == RigidbodyType2D.Kinematic && body.collisionDetectionMode != CollisionDetectionMode2D.Discrete)
                {
                    body.collisionDetectionMode = CollisionDetectionMode2D.Discrete;
                }
            }
            Bodies.Clear();
        }
    }
}
