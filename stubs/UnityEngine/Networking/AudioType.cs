// Stand-in for UnityEngine.AudioType: the kind of audio file a web request is asked to read.
namespace UnityEngine
{
    public enum AudioType
    {
        IT = 10,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }
}
