// Stand-in for R2API.Networking (the networking submodule of R2API) and R2API.Utils' compatibility
// attribute. Messages are really serialized: Send writes the message with NetworkWriter, reads it into a
// new instance and calls its OnReceived once for every peer it is addressed to. One process plays every
// peer: the server (run with NetworkServer.active), the host's own client, and a remote client (run with
// NetworkServer.active off, so lookups go to ClientScene) when this process is a pure client or some
// object has a separate client-side copy (ClientScene.SpawnCopy). Without any networking nothing is sent.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        static readonly List<Type> registered = new List<Type>();
        // Every registration in order, repeats included.
        public static IReadOnlyList<Type> registeredMessages => registered;

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => registered.Add(typeof(TMessage));

        internal static void Send(INetMessage message, NetworkDestination destination)
        {
            var type = message.GetType();
            if (!registered.Contains(type))
            {
                Debug.LogError($"[R2API] {type.Name} is not a registered message type");
                return;
            }
            if (!NetworkServer.active && !NetworkClient.active) return;
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var bytes = writer.ToArray();
            if ((destination & NetworkDestination.Server) != 0) Receive(type, bytes, true);
            if ((destination & NetworkDestination.Clients) != 0)
            {
                bool pureClient = !NetworkServer.active;
                Receive(type, bytes, true);
                if (pureClient || ClientScene.hasRemoteCopies) Receive(type, bytes, false);
            }
        }

        static void Receive(Type type, byte[] bytes, bool asServer)
        {
            var copy = (INetMessage)Activator.CreateInstance(type);
            copy.Deserialize(new NetworkReader(bytes));
            bool server = NetworkServer.active, client = NetworkClient.active;
            NetworkServer.active = asServer;
            NetworkClient.active = asServer ? client : true;
            try { copy.OnReceived(); }
            finally { NetworkServer.active = server; NetworkClient.active = client; }
        }
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Send(message, destination);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync = 0, EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { DifferentModVersionsAreOk = 0, EveryoneNeedSameModVersion = 1 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }
    }
}
