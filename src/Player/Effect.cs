/*
 * Serializable data for one effect: its type, value, duration and cooldown.
 */
using System;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    [Serializable]
    public class Effect
    {
        public EffectType type;
        public float value;
        public float duration;
        public float cooldown;
    }
}
