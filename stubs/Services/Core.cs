// Stand-in for Unity Services Core, written here from the game's callers; not the maker's code.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    /// <summary>How far Unity Services got with starting up.</summary>
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    /// <summary>Unity's online services. None is linked here (Application.cloudProjectId is empty), so starting them fails.</summary>
    public static class UnityServices
    {
        public static ServicesInitializationState State => ServicesInitializationState.Uninitialized;

        public static Task InitializeAsync(InitializationOptions options = null)
            => Task.FromException(new RequestFailedException(0,
                "Unity Services could not be initialized: no Unity Cloud project is linked (Application.cloudProjectId is empty)."));
    }

    /// <summary>Settings for starting Unity Services.</summary>
    public class InitializationOptions
    {
        string profile;

        /// <summary>Signs this process in as the named local profile.</summary>
        public InitializationOptions SetProfile(string profile)
        {
            this.profile = profile;
            return this;
        }
    }

    /// <summary>A Unity Services request that failed.</summary>
    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message, Exception innerException = null) : base(message, innerException)
            => ErrorCode = errorCode;

        public int ErrorCode { get; }
    }
}
