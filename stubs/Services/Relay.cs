// Stand-in for Unity Relay (service, models and exceptions), written here from the game's callers; not the maker's code.
using System;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    /// <summary>Why a Relay request failed.</summary>
    public enum RelayExceptionReason { Unknown, AllocationNotFound, JoinCodeNotFound, AllocationFull }

    /// <summary>A failed Relay request.</summary>
    public class RelayServiceException : RequestFailedException
    {
        public RelayServiceException(RelayExceptionReason reason, string message, Exception innerException = null)
            : base((int)reason, message, innerException) => Reason = reason;

        public RelayExceptionReason Reason { get; }
    }

    /// <summary>Relay allocations and join codes; the service cannot be reached here, so every request fails.</summary>
    public class RelayService
    {
        public static RelayService Instance { get; } = new RelayService();

        public Task<Allocation> CreateAllocationAsync(int maxConnections) => Task.FromException<Allocation>(Unreachable());
        public Task<string> GetJoinCodeAsync(Guid allocationId) => Task.FromException<string>(Unreachable());
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Task.FromException<JoinAllocation>(Unreachable());

        static Exception Unreachable() => new RelayServiceException(RelayExceptionReason.Unknown,
            "Relay is unavailable: Unity Services are not initialized (no Unity Cloud project is linked).");
    }
}

namespace Unity.Services.Relay.Models
{
    /// <summary>A host's relay allocation.</summary>
    public class Allocation
    {
        internal Allocation() { }
        public Guid AllocationId { get; internal set; }
    }

    /// <summary>A joiner's relay allocation.</summary>
    public class JoinAllocation
    {
        internal JoinAllocation() { }
        public Guid AllocationId { get; internal set; }
    }

    /// <summary>Turns allocations into what the transport takes.</summary>
    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType)
            => new RelayServerData(allocation.AllocationId, connectionType);

        public static RelayServerData ToRelayServerData(JoinAllocation allocation, string connectionType)
            => new RelayServerData(allocation.AllocationId, connectionType);
    }
}
