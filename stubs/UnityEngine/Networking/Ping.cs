// Stand-in for UnityEngine.Ping: a real ICMP echo through System.Net.NetworkInformation, polled by the game.
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class Ping
    {
        private const int WaitMilliseconds = 4000;

        private volatile bool _done;
        private volatile int _time = -1;
        private System.Net.NetworkInformation.Ping _ping;

        /// <summary>Sends one echo to the address (dotted IPv4) at once.</summary>
        public Ping(string address)
        {
            ip = address;
            if (!IPAddress.TryParse(address, out IPAddress parsed))
            {
                _done = true;
                return;
            }
            _ping = new System.Net.NetworkInformation.Ping();
            Task.Run(() => Send(parsed));
        }

        public string ip { get; }

        public bool isDone
        {
            get { return _done; }
        }

        /// <summary>The round trip in milliseconds once done; -1 when no answer came.</summary>
        public int time
        {
            get { return _time; }
        }

        public void DestroyPing()
        {
            System.Net.NetworkInformation.Ping ping = _ping;
            _ping = null;
            try
            {
                ping?.SendAsyncCancel();
            }
            catch (Exception)
            {
            }
            ping?.Dispose();
        }

        private async Task Send(IPAddress address)
        {
            try
            {
                System.Net.NetworkInformation.Ping ping = _ping;
                if (ping == null)
                {
                    return;
                }
                PingReply reply = await ping.SendPingAsync(address, WaitMilliseconds).ConfigureAwait(false);
                if (reply.Status == IPStatus.Success)
                {
                    _time = (int)Math.Min(int.MaxValue, reply.RoundtripTime);
                }
            }
            catch (Exception)
            {
                // No permission, no route, or destroyed meanwhile: no time.
            }
            finally
            {
                _done = true;
            }
        }
    }
}
