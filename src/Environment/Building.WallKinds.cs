/*
 * Declares, on the Building component, the choices for what a building's walls are built of and
 * what timber framing is laid over them, and the WallHole record for one opening in a wall.
 */
using System;
using UnityEngine;
using WorldLight;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// RoughStone is listed first, so it is the value zero that a Wall field holds until it is
        /// set.
        /// </summary>
        public enum Wall
        {
            [Tooltip("Rough grey castle stone on a foot of big blocks.")]
            RoughStone,
            [Tooltip("Pale stone laid as it came, as the village houses have.")]
            PaleStone,
            Brick,
            [Tooltip("Upright planks.")]
            Planks,
            [Tooltip("Logs laid one on another.")]
            Logs,
            [Tooltip("The boards of a covered gallery between posts, a little window in each bay - as a castle's wall has along its top.")]
            Gallery,
            [Tooltip("No wall: posts on stone pads and a plate along their tops, open between - a roof on posts, a hay barrack, an open shed.")]
            Posts,
        }

        public enum Timbering
        {
            /// <summary>
            /// None is the value zero, so a Timbering field left unset has no framing.
            /// </summary>
            None,
            [Tooltip("Posts at its corners and along it, a plate along its foot and its top, knee braces up under the top.")]
            Posts,
            [Tooltip("Posts and plates, a rail across the middle and braces leaning down from the posts.")]
            Framed,
            [Tooltip("Posts and plates, a rail across the middle and a cross in every bay under it.")]
            Crossed,
        }

        /// A hole in the walls - a door someone walks through, or a window frame that just opens the air.
        public struct WallHole
        {
            public Vector2 at, along;   // the middle of it, and which way it runs
            public float wide, sill, tall;
            /// <summary>
            /// The two flags are set independently, so a hole can be a door or not, and outside or
            /// not, in any mix.
            /// </summary>
            public bool door, outside;
        }
    }
}
