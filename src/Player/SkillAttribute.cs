/*
 * Marker attribute with no members, deriving from Unity's PropertyAttribute.
 */
using UnityEngine;

namespace Player
{
    public class SkillAttribute : PropertyAttribute { }
}
