// Stand-in for Unity's networking: whether this process is the host of a run, and the identity
// component that network sounds are sent from.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // (host) True on the host of a run.
        public static bool active { get; set; }
    }

    public sealed class NetworkIdentity : Component
    {
    }
}
