/*
 * Plays a named animator state on a body's model and mirrors it on other clients. AnimSync.Play
 * crossfades locally first, then, if a server or client is running, sends the body's network id,
 * layer, state and fade time to clients. On receipt each client finds the body and runs the same
 * crossfade, except the copy with effective authority, which has already played it.
 */
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Net
{
    public class AnimSyncMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private string layer;
        private string state;
        private float fade;

        /// <summary>
        /// Empty constructor for the receiving side, which Deserialize then fills.
        /// </summary>
        public AnimSyncMessage() { }
        public AnimSyncMessage(NetworkInstanceId bodyId, string layer, string state, float fade)
        {
            this.bodyId = bodyId;
            this.layer = layer;
            this.state = state;
            this.fade = fade;
        }

        public void Serialize(NetworkWriter w) { w.Write(bodyId); w.Write(layer); w.Write(state); w.Write(fade); }
        /// <summary>
        /// Reads must follow the order Serialize writes: id, layer, state, fade.
        /// </summary>
        public void Deserialize(NetworkReader r) { bodyId = r.ReadNetworkId(); layer = r.ReadString(); state = r.ReadString(); fade = r.ReadSingle(); }

        public void OnReceived()
        {
            var obj = Util.FindNetworkObject(bodyId);
            if (!obj) return;
            var body = obj.GetComponent<CharacterBody>();
            if (!body || body.hasEffectiveAuthority) return;
            AnimSync.PlayLocal(body, layer, state, fade);
        }
    }

    public static class AnimSync
    {
        /// <summary>
        /// Plays the state here and, when networked, broadcasts it so the same pose shows up on every client.
        /// </summary>
        public static void Play(CharacterBody body, string layer, string state, float fade)
        {
            if (!body) return;
            PlayLocal(body, layer, state, fade);
            if (NetworkServer.active || NetworkClient.active)
                new AnimSyncMessage(body.netId, layer, state, fade).Send(NetworkDestination.Clients);
        }

        public static void PlayLocal(CharacterBody body, string layer, string state, float fade)
        {
            // With no model locator or model transform the animator stays null and nothing plays.
            var animator = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.GetComponent<Animator>()
                : null;
            if (!animator) return;
            // GetLayerIndex gives -1 for an unknown layer name, so a bad name plays nothing.
            int i = animator.GetLayerIndex(layer);
            if (i >= 0) animator.CrossFadeInFixedTime(state, fade, i);
        }
    }
}
