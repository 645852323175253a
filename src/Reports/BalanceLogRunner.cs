using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Reports
{
    /// <summary>Drives the balance log each frame and uploads what it has gathered.</summary>
    public class BalanceLogRunner : MonoBehaviour
    {
        // The first upload after a minute, then two minutes between uploads; never two at once.
        private float _nextSend = 60f;
        private bool _sending;

        internal void SendSoon()
        {
            // Only ever brings the next upload earlier: if an upload is already due within five
            // seconds, this leaves it alone.
            _nextSend = Mathf.Min(_nextSend, Time.unscaledTime + 5f);
        }

        void Update()
        {
            try { BalanceLog.Frame(); }
            catch (System.Exception e)
            {
                Debug.LogWarning("[BalanceLog] " + e.Message);
                BalanceLog.Stop(false);  // a log that can't read the world stops
            }

            float now = Time.unscaledTime;
            // While an upload runs the timer isn't reset, so an upload that falls due meanwhile
            // starts on the first frame after it ends, never alongside it.
            if (now >= _nextSend && !_sending)
            {
                _nextSend = now + 120f;  // two minutes between uploads
                StartCoroutine(Send());
            }
        }

        void OnApplicationQuit()
        {
            BalanceLog.Stop(true);
        }

        private IEnumerator Send()
        {
            _sending = true;
            yield return BalanceLog.SendAll();
            _sending = false;
        }
    }
}
