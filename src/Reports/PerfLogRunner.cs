/*
 * Starts PerfLog.SendAll as a coroutine, one at a time, once the timer runs out or PerfLog.Fresh
 * is set, then waits 120 s; quitting calls PerfLog.End(true).
 */
using System.Collections;
using UnityEngine;

namespace Reports
{
    public class PerfLogRunner : MonoBehaviour
    {
        bool _sending;
        float _nextSend = 60f;

        void Update()
        {
            float now = Time.unscaledTime;
            if (_sending || now < _nextSend && !PerfLog.Fresh) return;
            PerfLog.Fresh = false;
            _nextSend = now + 120f;
            StartCoroutine(Send());
        }

        void OnApplicationQuit() => PerfLog.End(true);

        IEnumerator Send()
        {
            _sending = true;
            yield return PerfLog.SendAll();
            _sending = false;
        }
    }
}
