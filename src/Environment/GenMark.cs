using System;
using UnityEngine;

namespace Environment
{
    /// <summary>A named point a plan leaves for what comes after it: a way in, a post, a fire.</summary>
    [Serializable]
    public struct GenMark
    {
        public string kind;
        public string name;
        public Vector2 at;
    }
}
