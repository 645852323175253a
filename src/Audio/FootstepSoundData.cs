/*
 * Pairs one ground material with an audio resource, both set in the inspector.
 */
namespace Audio
{
    [System.Serializable]
    public struct FootstepSoundData
    {
        public Core.Enums.GroundMaterial groundMaterial;
        public UnityEngine.Audio.AudioResource clip;
    }
}
