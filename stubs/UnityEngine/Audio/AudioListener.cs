// Stand-in for Unity's AudioListener: the ears of the scene; the master volume and pause it holds are kept, nothing is heard.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        private static float _volume = 1f;
        private static bool _pause;

        static AudioListener()
        {
            EngineHost.Resetting += () =>
            {
                _volume = 1f;
                _pause = false;
            };
        }

        private AudioListener()
        {
        }

        public static float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        /// <summary>Holds every source still, except those that ignore the listener's pause.</summary>
        public static bool pause
        {
            get { return _pause; }
            set
            {
                if (_pause == value)
                {
                    return;
                }
                AudioSource.AdvanceAll();
                _pause = value;
            }
        }
    }
}
