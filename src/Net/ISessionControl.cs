using System;
using System.Threading.Tasks;
using Net.Wire;

namespace Net
{
    /// <summary>Hosting, joining and leaving a session, as the mode flow asks for them.</summary>
    public interface ISessionControl
    {
        event Action<WelcomeInfo> Welcomed;
        event Action<string> Ended;
        /// <summary>The relay join code of the session hosted here; null without one.</summary>
        string JoinCode { get; }
        string LastError { get; }
        bool StartDedicated(ushort port);
        Task<bool> Host(bool relay, ushort port, int maxPlayers);
        Task<bool> Join(ConnectRequest request);
        void SendReady();
        void Leave(string why);
    }
}
