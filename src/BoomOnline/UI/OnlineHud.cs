/*
 * Keeps two status panels on an overlay canvas of its own: a toast at the top center and a banner
 * at the bottom center. Awake builds both panels, and each one is shown or hidden only through its
 * CanvasGroup alpha. Toast replaces the text and restarts one coroutine that fades in, holds, and
 * fades out. SetBanner shows its text at full alpha until ClearBanner zeroes that alpha. Every
 * fade and wait uses unscaled time, so a Time.timeScale of zero does not stall them.
 */
using System.Collections;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.UI
{
    /// <summary>
    /// Overlaid status chrome on its own screen-space canvas: a top-center
    /// toast that flashes briefly, and a bottom-center banner that stays
    /// until cleared.
    /// </summary>
    internal sealed class OnlineHud : MonoBehaviour
    {
        Canvas _canvas;
        TMP_FontAsset _font;

        CanvasGroup _toastGroup;
        TextMeshProUGUI _toastText;
        Coroutine _toastRoutine;

        CanvasGroup _bannerGroup;
        TextMeshProUGUI _bannerText;

        void Awake()
        {
            var go = new GameObject("BoomOnline.UI.Hud");
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 32000; // above every menu
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With a match of 0.5 the scale is the log-average of the width and height ratios. On
            // a 3840x1080 screen those ratios are 2 and 1, which gives a scale of about 1.41.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            BuildToast(go.transform);
            BuildBanner(go.transform);
        }

        /// <summary>One-shot message: fades in, holds, then fades out.</summary>
        public void Toast(string message)
        {
            // Toast and SetBanner look the font up on every call until one is found, then reuse
            // it. Both methods need Awake to have run first, since they use the text objects
            // without a null check.
            EnsureFont();
            _toastText.text = message;
            // Without this stop, two routines would drive the same alpha, and an older fade-out
            // could hide a newer message early.
            if (_toastRoutine != null) StopCoroutine(_toastRoutine);
            _toastRoutine = StartCoroutine(ToastRoutine());
        }

        /// <summary>Persistent message, shown until ClearBanner.</summary>
        public void SetBanner(string message)
        {
            EnsureFont();
            if (_bannerText.text != message) _bannerText.text = message;
            _bannerGroup.alpha = 1f;
        }

        public void ClearBanner()
        {
            // Unlike SetBanner, this method tolerates being called before the banner exists.
            if (_bannerGroup != null) _bannerGroup.alpha = 0f;
        }

        void BuildToast(Transform parent)
        {
            var root = NewRect("Toast", parent);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.anchoredPosition = new Vector2(0f, -64f);
            root.sizeDelta = new Vector2(780f, 88f);
            _toastGroup = root.gameObject.AddComponent<CanvasGroup>();
            _toastGroup.alpha = 0f; // hidden until a toast is shown
            var backing = root.gameObject.AddComponent<Image>();
            backing.color = new Color(0.07f, 0.07f, 0.10f, 0.92f);
            // The overlay sits above every menu, so its graphics must not take raycasts or they
            // would block clicks on menus underneath.
            backing.raycastTarget = false;

            var txtRt = NewRect("Text", root);
            Stretch(txtRt);
            _toastText = txtRt.gameObject.AddComponent<TextMeshProUGUI>();
            _toastText.alignment = TextAlignmentOptions.Center;
            _toastText.fontSize = 34f;
            _toastText.color = Color.white;
            _toastText.raycastTarget = false;
            // A long message stays on one line and can run past the 780-wide box instead of
            // wrapping.
            _toastText.enableWordWrapping = false;
        }

        void BuildBanner(Transform parent)
        {
            var root = NewRect("Banner", parent);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
            root.pivot = new Vector2(0.5f, 0f);
            root.anchoredPosition = new Vector2(0f, 128f);
            root.sizeDelta = new Vector2(860f, 76f);
            _bannerGroup = root.gameObject.AddComponent<CanvasGroup>();
            _bannerGroup.alpha = 0f; // hidden until a banner is set
            var backing = root.gameObject.AddComponent<Image>();
            backing.color = new Color(0.07f, 0.07f, 0.10f, 0.92f);
            backing.raycastTarget = false;

            var txtRt = NewRect("Text", root);
            Stretch(txtRt);
            _bannerText = txtRt.gameObject.AddComponent<TextMeshProUGUI>();
            _bannerText.alignment = TextAlignmentOptions.Center;
            _bannerText.fontSize = 32f;
            _bannerText.color = new Color(1f, 0.92f, 0.55f);
            _bannerText.raycastTarget = false;
            _bannerText.enableWordWrapping = false;
        }

        void EnsureFont()
        {
            if (_font != null) return;
            _font = TMP_Settings.defaultFontAsset;
            if (_font == null)
            {
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                // This fallback takes whichever loaded font asset comes first.
                if (all != null && all.Length > 0) _font = all[0];
            }
            // If no font is found, _font stays null and the next show tries again.
            if (_font == null) return;
            if (_toastText != null) _toastText.font = _font;
            if (_bannerText != null) _bannerText.font = _font;
        }

        IEnumerator ToastRoutine()
        {
            // The fade-in starts from the current alpha, so a toast that restarts mid-fade
            // continues smoothly instead of snapping to zero. A full toast is visible for about
            // 0.18 + 1.9 + 0.4 = 2.48 seconds.
            yield return Fade(_toastGroup, _toastGroup.alpha, 1f, 0.18f);
            yield return new WaitForSecondsRealtime(1.9f);
            yield return Fade(_toastGroup, 1f, 0f, 0.4f);
            _toastRoutine = null;
        }

        static IEnumerator Fade(CanvasGroup g, float from, float to, float dur)
        {
            float t = 0f;
            while (t < dur)
            {
                t += Time.unscaledDeltaTime;
                // Lerp clamps t/dur at 1, so the last frame's overshoot past dur never pushes the
                // alpha beyond the target.
                g.alpha = Mathf.Lerp(from, to, t / dur);
                yield return null;
            }
            // The loop's last frame may not land exactly on dur, so the exact target is set here.
            g.alpha = to;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The cast holds because the object was created with a RectTransform.
            return (RectTransform)go.transform;
        }

        static void Stretch(RectTransform rt)
        {
            // Corner anchors with zero offsets make the child exactly fill its parent panel.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
