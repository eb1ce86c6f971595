/*
 * Finds a networked GameObject by instance id, using the server's table when hosting and the
 * client scene otherwise.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Net
{
    internal static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId id)
        {
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
    }
}
