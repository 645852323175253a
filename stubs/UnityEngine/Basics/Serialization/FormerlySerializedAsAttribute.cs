// Stand-in for Unity's FormerlySerializedAs: the name a serialized field was saved under before.
using System;

namespace UnityEngine.Serialization
{
    /// <summary>
    /// The old name of a serialized field, so data saved under it still reads into the field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}
