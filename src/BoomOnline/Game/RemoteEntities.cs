using BoomNet;
using BoomOnline.Slots;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // Marker on remote-player visual proxies.
    public sealed class RemotePlayerMarker : MonoBehaviour { }
    // Marker on remote-disc visual proxies.
    public sealed class RemoteDiscMarker : MonoBehaviour { }
    // Marker on remote-decoy visual proxies.
    public sealed class RemoteDecoyMarker : MonoBehaviour { }
}
