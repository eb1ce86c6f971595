/*
 * Relays a body's charge on/off flag from a client to every peer. NinjaChargeMessage is handled
 * only on the server, which finds the body by its network id, sets the flag there, then re-sends
 * the same id and flag to clients as NinjaChargeBroadcast. Clients that are not the server look
 * the body up in their own scene and apply it. Both receive paths go through Apply, which skips
 * the body's owner so its locally driven state is never overwritten by the echo.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Ninja
{
    // client charge toggle -> server re-broadcasts to everyone
    public class NinjaChargeMessage : INetMessage, ISerializableObject
    {
        NetworkInstanceId bodyId;
        bool on;

        public NinjaChargeMessage() { }
        public NinjaChargeMessage(NetworkInstanceId id, bool on) { bodyId = id; this.on = on; }

        public void Serialize(NetworkWriter w) { w.Write(bodyId); w.Write(on); }
        public void Deserialize(NetworkReader r) { bodyId = r.ReadNetworkId(); on = r.ReadBoolean(); }

        public void OnReceived()
        {
            // Any receiver other than the server drops the message.
            if (!NetworkServer.active) return;
            // The server sets its own copy here because the broadcast handler ignores it whenever
            // NetworkServer.active is true.
            NinjaChargeBroadcast.Apply(NetworkServer.FindLocalObject(bodyId), on);
            new NinjaChargeBroadcast(bodyId, on).Send(NetworkDestination.Clients);
        }
    }

    public class NinjaChargeBroadcast : INetMessage, ISerializableObject
    {
        NetworkInstanceId bodyId;
        bool on;

        public NinjaChargeBroadcast() { }
        public NinjaChargeBroadcast(NetworkInstanceId id, bool on) { bodyId = id; this.on = on; }

        public void Serialize(NetworkWriter w) { w.Write(bodyId); w.Write(on); }
        public void Deserialize(NetworkReader r) { bodyId = r.ReadNetworkId(); on = r.ReadBoolean(); }

        public void OnReceived()
        {
            // The server-active guard keeps a host from applying the flag a second time.
            if (!NetworkServer.active)
                Apply(ClientScene.FindLocalObject(bodyId), on);
        }

        public static void Apply(GameObject o, bool on)
        {
            var a = NinjaChakraAura.Of(o);
            var b = o ? o.GetComponent<RoR2.CharacterBody>() : null;
            // With no CharacterBody, b is null and the flag is still applied.
            if (a && !(b && b.hasEffectiveAuthority))
                a.remoteCharging = on;
        }
    }
}
