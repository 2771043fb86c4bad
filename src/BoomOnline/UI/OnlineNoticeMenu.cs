/*
 * Builds a timed notice popup by cloning the game's loaded stock alert menu into the shared
 * overlay canvas. The clone keeps the alert's layout and visuals, but its alert script, canvases,
 * raycasters and localization components are removed. Create must succeed before Show can be used.
 * Show writes the message and colour, restarts the timer and registers the popup with UIManager as
 * an overlay. Each frame, Update closes the popup when the player dismisses it or when hold plus
 * fade time runs out, lowering its CanvasGroup alpha during the fade. Cleanup restores full
 * opacity for the next showing.
 */
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.UI {
    internal sealed class OnlineNoticeMenu : UIMenuBase {
        private CanvasGroup _group;
        private TextMeshProUGUI _header;
        private Image _background;
        private GameObject _prompt;

        /// <summary>
        /// These colours are copied from the stock alert. They stay at the default colour if the
        /// clone has no alert component.
        /// </summary>
        private Color _badColor;
        private Color _goodColor;

        private const float HoldSeconds = 4f;
        private const float FadeSeconds = 0.4f;

        /// <summary>
        /// Unscaled time keeps the hold and fade running at real speed when the game's time scale
        /// changes.
        /// </summary>
        private float _shownAt;
        private bool _fading;

        /// <summary>
        /// The clone is created inactive, so Update does nothing until the menu is activated.
        /// </summary>
        public bool IsOpen {
            get { return gameObject.activeSelf; }
        }

        // Clone the loaded stock alert: its layout, fonts and materials are
        // reused as-is; the alert script, canvases, raycasters and
        // localization components are removed.
        public static OnlineNoticeMenu Create() {
            UIManager ui = Singleton<UIManager>.Instance;
            UIMenuBase stock = ui != null ? ui.GetMenu(UIMenuBase.MenuType.Alert) : null;
            if (stock == null) {
                UiPlugin.Log?.LogWarning("[Online] notice popup: no stock alert menu instance to clone");
                return null;
            }

            // The clone is placed under the shared canvas without keeping world position. The
            // canvas gets its scaling from the stock alert's own canvas scaler.
            GameObject clone = Object.Instantiate(stock.gameObject, OnlineMenuCanvas.Ensure(stock.transform), false);
            clone.name = "BoomOnline.Notice";
            clone.SetActive(false);
            RectTransform crt = (RectTransform)clone.transform;
            RectTransform srt = (RectTransform)stock.transform;
            // Copying the stock rect lays the clone out under its new parent the same way the
            // stock alert is laid out.
            crt.anchorMin = srt.anchorMin;
            crt.anchorMax = srt.anchorMax;
            crt.offsetMin = srt.offsetMin;
            crt.offsetMax = srt.offsetMax;
            crt.localScale = Vector3.one;

            OnlineNoticeMenu notice = clone.AddComponent<OnlineNoticeMenu>();
            // This finds the alert component on the clone, not on the stock menu. Its fields are
            // read before it is destroyed.
            UIMenuAlert srcAlert = clone.GetComponent<UIMenuAlert>();
            if (srcAlert != null) {
                notice._badColor = srcAlert.disconnectedColor;
                notice._goodColor = srcAlert.connectedColor;
                notice._header = srcAlert.header;
                notice._background = srcAlert.background;
                if (srcAlert.connectedGlyph != null) {
                    srcAlert.connectedGlyph.SetActive(false);
                }
                if (srcAlert.disconnectedGylph != null) {
                    srcAlert.disconnectedGylph.SetActive(false);
                }
                Object.DestroyImmediate(srcAlert);
            }

            // No duplicate Canvas/raycasters, and no stock localization
            // overwriting the notice text.
            foreach (GraphicRaycaster gr in clone.GetComponentsInChildren<GraphicRaycaster>(true)) {
                Object.DestroyImmediate(gr);
            }
            foreach (Canvas c in clone.GetComponentsInChildren<Canvas>(true)) {
                Object.DestroyImmediate(c);
            }
            foreach (I2.Loc.Localize loc in clone.GetComponentsInChildren<I2.Loc.Localize>(true)) {
                Object.DestroyImmediate(loc);
            }

            // The header and the CanvasGroup are required, while the background and the prompt are
            // optional. Without a header or CanvasGroup, the half-built clone is destroyed and
            // Create returns null.
            notice._group = clone.GetComponent<CanvasGroup>();
            if (notice._header == null || notice._group == null) {
                UiPlugin.Log?.LogWarning("[Online] notice popup: stock alert structure changed — cannot build");
                Object.Destroy(clone);
                return null;
            }
            // If this child path is missing, the notice simply shows no continue prompt and no
            // button glyphs.
            Transform prompt = clone.transform.Find("Wrapper/Header/ContinuePrompt");
            if (prompt != null) {
                notice._prompt = prompt.gameObject;
                notice.masterButtonPrompts = prompt.GetComponentsInChildren<ButtonPrompt>(true);
            }

            notice.Setup();
            UiPlugin.Log?.LogInfo("[Online] notice popup built from the stock alert");
            return notice;
        }

        /// <summary>
        /// The header is not null-checked because Create refuses to return a notice without one.
        /// When bad is false, the connected colour is used instead of the disconnected one.
        /// </summary>
        public void Show(string message, bool bad = true) {
            _header.text = message;
            if (_background != null) {
                _background.color = bad ? _badColor : _goodColor;
            }
            // Moving the notice to the last sibling draws it over any other menus on the shared
            // canvas.
            transform.SetAsLastSibling();
            _shownAt = Time.unscaledTime;
            _fading = false;
            if (_group != null) {
                _group.alpha = 1f;
            }
            if (_prompt != null) {
                _prompt.SetActive(true);
            }

            Singleton<UIManager>.Instance.AddOverlayMenu(this);
            UpdateMasterButtonPrompts();
            UiPlugin.Log?.LogInfo("[Online] notice shown: " + message);
        }

        /// <summary>
        /// Cleanup resets the fade so a notice closed mid-fade is fully opaque the next time it is
        /// shown.
        /// </summary>
        public override void Cleanup() {
            if (_group != null) {
                _group.alpha = 1f;
            }
            _fading = false;
            base.Cleanup();
        }

        // Dismissed by submit, cancel or Esc; otherwise held, then faded out.
        private void Update() {
            if (!IsOpen) {
                return;
            }
            UIManager ui = Singleton<UIManager>.Instance;
            Rewired.Player p = ui != null ? ui.GetCurrentMasterPlayer() : null;
            bool dismiss = p != null && (p.GetButtonDown("UISubmit") || p.GetButtonDown("UICancel"));
            if (!dismiss) {
                dismiss = ReInput.isReady && ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Escape);
            }
            if (dismiss) {
                UiPlugin.Log?.LogInfo("[Online] notice dismissed by player (after " +
                                      (Time.unscaledTime - _shownAt).ToString("0.0") + "s)");
                UIResponse_Close();
                return;
            }

            // Example: at age 4.2 s the alpha is 1 − (0.2 / 0.4) = 0.5. From 4.4 s onward the
            // notice closes.
            float age = Time.unscaledTime - _shownAt;
            if (age >= HoldSeconds + FadeSeconds) {
                UiPlugin.Log?.LogInfo("[Online] notice expired");
                UIResponse_Close();
                return;
            }
            if (age >= HoldSeconds) {
                _fading = true;
                if (_group != null) {
                    _group.alpha = Mathf.Clamp01(1f - (age - HoldSeconds) / FadeSeconds);
                }
            } else if (_fading) {
                _fading = false;
                if (_group != null) {
                    _group.alpha = 1f;
                }
            }
        }
    }
}
