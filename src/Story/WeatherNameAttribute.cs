using Core;
using static Core.Enums;
using MyBox;
using UnityEngine;
using World;

namespace Story
{
    /// <summary>
    /// Marks a field as holding a weather system's name, so the inspector can offer
    /// a list instead of a bare text box.
    /// </summary>
    public class WeatherNameAttribute : PropertyAttribute { }
}
