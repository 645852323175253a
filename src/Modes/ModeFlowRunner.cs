using UnityEngine;

namespace Modes
{
    /// <summary>
    /// Gives the static flow a per-frame tick and a place to run its routines.
    /// </summary>
    public class ModeFlowRunner : MonoBehaviour
    {
        /// <summary>Hand a routine to the place recurring work belongs, with somewhere to report a
        /// fault - the exception log when nothing else is given.</summary>
        public Coroutine Run(System.Collections.IEnumerator routine, System.Action<System.Exception> failed)
        {
            // A null routine starts nothing, and the caller gets null back instead of a coroutine.
            if (routine == null) return null;
            return StartCoroutine(new FlowSteps(routine, failed ?? Debug.LogException));
        }

        private void Update()
        {
            // The static flow has no frame of its own, so it advances here by each frame's elapsed
            // seconds.
            ModeFlow.Tick(Time.deltaTime);
        }
    }
}
