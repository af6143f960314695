using UnityEngine;

namespace PeldaDex.Shared
{
    // Hosts the icon bar's IMGUI drawing and tells it when this component is destroyed.
    internal sealed class IconBarHost : MonoBehaviour
    {
        /// <summary>
        /// Unity calls OnGUI once per GUI event, often several times a frame.
        /// </summary>
        private void OnGUI()
        {
            IconBar.HostGUI(gameObject);
        }

        private void OnDestroy()
        {
            IconBar.HostDestroyed();
        }
    }
}
