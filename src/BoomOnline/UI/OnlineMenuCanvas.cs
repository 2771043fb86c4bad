/*
 * Provides one screen-space overlay canvas that survives scene loads and sits above lower-ordered
 * overlay canvases, for menus added by this code. On first use it copies its scaling from the
 * stock canvas scaler found above a donor transform, or falls back to 1920×1080 with an even
 * width/height match. A second helper makes a RectTransform fill its parent exactly.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.UI {
    internal static class OnlineMenuCanvas {
        /// <summary>
        /// Cached root. It is null until the first Ensure call and is reused afterwards.
        /// </summary>
        private static GameObject _root;

        // One shared overlay Canvas. Created once, never destroyed.
        public static Transform Ensure(Transform scalerDonor) {
            // Unity's null check applies. Once the root exists, later calls return it and ignore
            // their donor argument.
            if (_root != null) {
                return _root.transform;
            }
            _root = new GameObject("BoomOnline.MenuCanvas");
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas over overlay canvases that use a lower order.
            canvas.sortingOrder = 31000;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            // Same resolution the stock UI canvas scales with, so children keep
            // their size relative to the menus.
            CanvasScaler donorScaler = scalerDonor != null ? scalerDonor.GetComponentInParent<CanvasScaler>() : null;
            if (donorScaler != null) {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = donorScaler.referenceResolution;
                scaler.screenMatchMode = donorScaler.screenMatchMode;
                scaler.matchWidthOrHeight = donorScaler.matchWidthOrHeight;
                scaler.referencePixelsPerUnit = donorScaler.referencePixelsPerUnit;
            } else {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;
            }
            return _root.transform;
        }

        /// <summary>
        /// Full anchors with zero offsets make the rect match its parent. A null argument is
        /// ignored.
        /// </summary>
        public static void StretchOverParent(RectTransform rt) {
            if (rt == null) {
                return;
            }
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }
    }
}
