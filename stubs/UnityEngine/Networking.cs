// Stand-in for UnityEngine.Networking (UNET's HLAPI) in one process. NetworkServer.active and
// NetworkClient.active are set by the host (the example or a test) to play a host, a pure client or
// single player. Every networked object gets a netId on first use and is found by it through
// NetworkServer.FindLocalObject (the server's scene) and ClientScene.FindLocalObject (this client's
// scene); ClientScene.SpawnCopy puts a separate client-side copy of an object under the same netId,
// so one process can also play a remote client. NetworkWriter and NetworkReader really serialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool Equals(NetworkInstanceId o) => o.Value == Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => NetworkServer.Spawn(gameObject);
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        void Awake() { if (!singleton) singleton = this; }
    }

    public static class NetworkServer
    {
        static uint next;
        internal static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
        public static bool active { get; set; }

        // Gives the object a netId (once) and puts it in both scenes, as a spawn on a host does.
        public static NetworkInstanceId Spawn(GameObject go)
        {
            if (go.netId == 0)
            {
                go.netId = ++next;
                objects[go.netId] = go;
                ClientScene.objects[go.netId] = go;
            }
            return new NetworkInstanceId(go.netId);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId.Value, out var go) && go ? go : null;
    }

    public static class ClientScene
    {
        internal static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();

        // True while some object has a client-side copy of its own, i.e. a remote client is playing.
        public static bool hasRemoteCopies
        {
            get
            {
                foreach (var kv in objects)
                    if (kv.Value && NetworkServer.objects.TryGetValue(kv.Key, out var s) && s != kv.Value) return true;
                return false;
            }
        }

        // Makes copy the client's object for netId (a remote client's view of the server's object).
        public static void SpawnCopy(GameObject copy, NetworkInstanceId netId)
        {
            copy.netId = netId.Value;
            objects[netId.Value] = copy;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId.Value, out var go) && go ? go : null;
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(NetworkInstanceId value) => w.Write(value.Value);
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
        public void Write(bool value) => w.Write(value);
        public void Write(byte value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(string value) { w.Write(value != null); if (value != null) w.Write(value); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public float ReadSingle() => r.ReadSingle();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
    }
}
