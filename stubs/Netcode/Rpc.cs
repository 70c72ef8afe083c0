// Stand-in for Unity's Netcode for GameObjects (RPC attributes and parameters), written here from the game's callers; not the maker's code.
using System;

namespace Unity.Netcode
{
    /// <summary>Where an RPC goes. In one process every target is here, so a called RPC method just runs.</summary>
    public enum SendTo { Owner, Server, NotMe, ClientsAndHost }

    /// <summary>Who may invoke an RPC.</summary>
    public enum RpcInvokePermission { Everyone, Owner }

    /// <summary>Marks an RPC method; nothing is generated here, the method body runs when called.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target)
        {
        }

        public RpcInvokePermission InvokePermission { get; set; }
    }

    /// <summary>Extra RPC arguments; default means sent by this process's own client, the host.</summary>
    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    /// <summary>What the receiver learns about an RPC.</summary>
    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }
}
