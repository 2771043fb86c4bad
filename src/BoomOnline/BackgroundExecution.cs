using UnityEngine;

namespace BoomOnline
{
    /// <summary>
    /// Keeps the host process simulating/broadcasting even while its window is not focused, so
    /// clients never stall while the host player tabs out to another window.
    /// </summary>
    public sealed class BackgroundExecution : MonoBehaviour
    {
        private void Awake()
        {
            // Set once on startup so the host keeps simulating and sending while its window is
            // unfocused.
            Application.runInBackground = true;
        }

        private void Update()
        {
            // Re-applied every frame in case anything else clears the flag after Awake.
            if (!Application.runInBackground)
            {
                Application.runInBackground = true;
            }
        }
    }
}
