// Stand-in for Unity's Preserve: keeps code from being stripped in a player build; here it marks only.
using System;

namespace UnityEngine.Scripting
{
    /// <summary>Keeps the member it marks from being stripped as unused.</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum
        | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field
        | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    public class PreserveAttribute : Attribute
    {
    }
}
