// Stand-in for Unity Gaming Services' core package: initialising the services and the failed-request exception.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    /// <summary>Nothing to reach: initialising only takes a frame, as a real call would come back later.</summary>
    public static class UnityServices
    {
        private static Task _initializing;

        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync()
        {
            if (_initializing == null)
            {
                _initializing = Initialize();
            }
            return _initializing;
        }

        private static async Task Initialize()
        {
            State = ServicesInitializationState.Initializing;
            await Task.Yield();
            State = ServicesInitializationState.Initialized;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _initializing = null;
            State = ServicesInitializationState.Uninitialized;
        }
    }

    /// <summary>A service call that failed, with the service's error code.</summary>
    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public RequestFailedException(int errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
