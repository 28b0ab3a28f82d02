// Stand-in for the Mirror networking library the game brings: plain state only, no networking.
using UnityEngine;

namespace Mirror
{
    /// <summary>A networked MonoBehaviour; only whether it is the local player's.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
    }
}
