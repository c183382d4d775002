// Stand-in for FishNet, the game's networking (Il2CppFishNet): the network manager whose
// IsServer the world sets, and network objects with their object ids.
namespace Il2CppFishNet.Managing
{
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public bool IsServer { get; set; } = true;
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        private static int _nextObjectId = 100;
        /// <summary>
        /// Ids here come from a counter starting at 100 when the component is created; FishNet
        /// assigns them when the object spawns.
        /// </summary>
        public int ObjectId { get; set; } = _nextObjectId++;
    }
}

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager =>
            UnityEngine.Object.FindObjectOfType<Managing.NetworkManager>();
    }
}
