using UnityEngine;
using UnityEngine.UI;

namespace PeldaDex.Shared
{
    // An invisible canvas area over a panel's footprint, sorted above everything, so clicks on the
    // panel are caught here instead of reaching what's behind it.
    internal sealed class ClickBlocker
    {
        private readonly GameObject _root;
        private readonly RectTransform _area;

        public ClickBlocker(string name)
        {
            _root = new GameObject(name);
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The highest sorting order a canvas accepts, so this blocker sits above every other
            // overlay canvas.
            canvas.sortingOrder = short.MaxValue;
            // Without a raycaster the Image would never receive a pointer hit.
            _root.AddComponent<GraphicRaycaster>();
            // The click has to fall somewhere to be caught; this is the panel's footprint, not a visible box.
            GameObject area = new GameObject("Area", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            area.transform.SetParent(_root.transform, false);
            // Fully transparent, but the Image still counts as a raycast target.
            area.GetComponent<Image>().color = Color.clear;
            _area = (RectTransform)area.transform;
            // Bottom-left anchor and pivot: Update flips the IMGUI rect into the canvas's bottom-up space.
            _area.anchorMin = Vector2.zero;
            _area.anchorMax = Vector2.zero;
            _area.pivot = Vector2.zero;
            // Starts hidden; Update shows it only while the panel is shown.
            _root.SetActive(false);
        }

        public void Update(bool shown, Rect screenRect)
        {
            // The root may already be destroyed; then this does nothing.
            if (_root == null) return;
            if (shown)
            {
                // Example: on a 1080-high screen, a rect at y 100 with height 200 lands at 1080 -
                // 300 = 780.
                _area.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
                _area.sizeDelta = screenRect.size;
            }
            // Toggled only on change rather than every frame.
            if (_root.activeSelf != shown) _root.SetActive(shown);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        /// True while the mouse is over the given IMGUI rect.
        public static bool MouseIn(Rect screenRect)
        {
            Vector3 m = Input.mousePosition;
            // Input.mousePosition is bottom-up; flipping y puts it in IMGUI's top-down space.
            return screenRect.Contains(new Vector2(m.x, Screen.height - m.y));
        }
    }
}
