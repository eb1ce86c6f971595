/*
 * Sends a body's surface-walking mode and surface normal, then applies them to the receiving
 * copy's SurfaceWalker. The mode travels as one byte cast from SurfaceWalker.Mode and is cast back
 * on receipt. No authority check is made, so every copy that finds the body applies the state.
 */
using SurvivorFramework.Movement;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Net
{
    /// <summary>
    /// The surface-walking mode and surface normal of a body, applied to its SurfaceWalker on receipt.
    /// </summary>
    public class SurfaceStateMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private byte mode;
        private Vector3 normal;

        public SurfaceStateMessage() { }

        public SurfaceStateMessage(NetworkInstanceId bodyId, SurfaceWalker.Mode mode, Vector3 normal)
        {
            this.bodyId = bodyId;
            // Round-trips only for Mode values from 0 to 255.
            this.mode = (byte)mode;
            this.normal = normal;
        }

        public void Serialize(NetworkWriter writer) { writer.Write(bodyId); writer.Write(mode); writer.Write(normal); }
        public void Deserialize(NetworkReader reader) { bodyId = reader.ReadNetworkId(); mode = reader.ReadByte(); normal = reader.ReadVector3(); }

        public void OnReceived()
        {
            var obj = Util.FindNetworkObject(bodyId);
            if (!obj) return;
            var walker = obj.GetComponent<SurfaceWalker>();
            // A body without a SurfaceWalker ignores the message.
            if (walker) walker.ApplyRemoteState((SurfaceWalker.Mode)mode, normal);
        }
    }
}
