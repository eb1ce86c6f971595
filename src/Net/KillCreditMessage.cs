/*
 * Routes kill credit, with elite and boss flags, to the client that owns the body. Every client
 * that receives it looks the body up by network id, but only the copy with effective authority
 * acts, forwarding the flags to a MasteryTracker on the same object.
 */
using SurvivorFramework.Mastery;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace SurvivorFramework.Net
{
    /// <summary>
    /// Kill credit for a body, handled only by that body's authority client, which passes it to its
    /// MasteryTracker.
    /// </summary>
    public class KillCreditMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private bool elite;
        private bool boss;

        public KillCreditMessage() { }

        public KillCreditMessage(NetworkInstanceId bodyId, bool elite, bool boss)
        {
            this.bodyId = bodyId;
            this.elite = elite;
            this.boss = boss;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(elite);
            writer.Write(boss);
        }

        /// <summary>
        /// Reads must follow the write order: id, then elite, then boss.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            elite = reader.ReadBoolean();
            boss = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            var obj = Util.FindNetworkObject(bodyId);
            if (!obj) return;
            var body = obj.GetComponent<CharacterBody>();
            // Copies without authority drop the message, so the credit is counted on one client
            // only.
            if (!body || !body.hasEffectiveAuthority) return;
            // A body without a MasteryTracker ignores the credit.
            obj.GetComponent<MasteryTracker>()?.ReceiveKillCredit(elite, boss);
        }
    }
}
