// Stand-in for Unity's networking as the plug-in uses it: whether this process is the server; spawning only accepts
// the object (there are no clients to tell).
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
        public static void Spawn(GameObject obj) { }
    }
}
