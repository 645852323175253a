// Stand-in for Unity's ISerializationCallbackReceiver: a script's hooks around being written out and read back.
namespace UnityEngine
{
    /// <summary>
    /// OnBeforeSerialize runs before JsonUtility or a clone reads the fields; OnAfterDeserialize
    /// after JsonUtility, an asset load or a clone has filled them.
    /// </summary>
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }
}
