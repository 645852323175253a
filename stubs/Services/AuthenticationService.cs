// Stand-in for Unity Authentication: anonymous sign-in that always succeeds, with a player id made up for the process.
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public static class AuthenticationService
    {
        private static AuthenticationClient _instance;

        public static AuthenticationClient Instance
        {
            get { return _instance ?? (_instance = new AuthenticationClient()); }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
        }
    }

    /// <summary>What <see cref="AuthenticationService.Instance"/> hands out.</summary>
    public sealed class AuthenticationClient
    {
        private const string IdLetters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        private string _playerId;

        internal AuthenticationClient()
        {
        }

        public bool IsSignedIn { get; private set; }

        /// <summary>Needs the services initialised, as the real one does; signing in again changes nothing.</summary>
        public async Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                throw new InvalidOperationException("Unity Services are not initialized; call UnityServices.InitializeAsync first.");
            }
            await Task.Yield();
            if (_playerId == null)
            {
                var id = new char[28];
                for (int i = 0; i < id.Length; i++)
                {
                    id[i] = IdLetters[RandomNumberGenerator.GetInt32(IdLetters.Length)];
                }
                _playerId = new string(id);
            }
            IsSignedIn = true;
        }
    }
}
