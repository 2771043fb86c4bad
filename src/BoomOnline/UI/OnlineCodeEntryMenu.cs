using System;
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using I2.Loc;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.UI
{
    /// <summary>
    /// "Enter the host's room code" popup: six digit cells the viewer dials
    /// with the stick or the arrow keys. Up raises the digit under the cursor,
    /// down lowers it, left/right move the cursor, digit keys type directly,
    /// submit confirms, cancel or escape backs out.
    ///
    /// Built from the game's own widgets:
    ///  - the frame + title come from a clone of the stock pause overlay
    ///    (UIMenuPause), with its resume/quit buttons discarded and a back
    ///    prompt added;
    ///  - the six cells clone a slider pill from the options menu
    ///    (UISliderButton: a pill image + a TMP "Text" child), with the
    ///    helper components and slider arrows stripped, so they are driven
    ///    by our own cursor logic.
    /// </summary>
    internal sealed class OnlineCodeEntryMenu : UIMenuBase
    {
        public System.Action<string> OnSubmit;   // six digits, e.g. "530217"
        public System.Action OnCancel;

        const int Digits = 6;
        const float CellWidth = 84f, CellHeight = 96f;
        const float DeadZone = 0.5f;

        readonly TextMeshProUGUI[] _cellTexts = new TextMeshProUGUI[Digits];
        readonly Image[] _cellImages = new Image[Digits];
        readonly Transform[] _cells = new Transform[Digits];
        readonly int[] _digits = new int[Digits];
        Color _cellBaseColor = Color.white;
        CanvasGroup _group;
        int _cursor;
        bool _xLatched, _yLatched;
        Coroutine _fade;

        public bool IsOpen => gameObject.activeSelf;

        public static OnlineCodeEntryMenu Create()
        {
            var ui = Singleton<UIManager>.Instance;
            UIMenuBase pause = (ui != null) ? ui.GetMenu(UIMenuBase.MenuType.Pause) : null;
            if (pause == null)
            {
                UiPlugin.Log?.LogWarning("[Online] code popup: no stock pause menu instance to clone");
                return null;
            }
            Transform container = OnlineMenuCanvas.Ensure(pause.transform);
            var menu = UnityEngine.Object.Instantiate(pause.gameObject, container, false);
            menu.name = "BoomOnline.CodeEntryMenu";
            menu.SetActive(false);
            OnlineMenuCanvas.StretchOverParent(menu.transform as RectTransform);

            // The pause overlay's own driver goes; ours takes its place.
            var pauseDriver = menu.GetComponent<UIMenuPause>();
            // DestroyImmediate, not Destroy, so the stock driver is gone before our component is
            // added and the two never run side by side on the same object.
            if (pauseDriver != null) UnityEngine.Object.DestroyImmediate(pauseDriver);
            var self = menu.AddComponent<OnlineCodeEntryMenu>();

            // Raycasters, nested canvases and localizers go, so a language
            // refresh cannot rewrite our captions.
            foreach (var ray in menu.GetComponentsInChildren<GraphicRaycaster>(true))
                UnityEngine.Object.DestroyImmediate(ray);
            // Nested canvases go with the raycasters, so the clone renders inside the shared
            // container canvas instead of sorting on its own.
            foreach (var child in menu.GetComponentsInChildren<Canvas>(true))
                UnityEngine.Object.DestroyImmediate(child);
            foreach (var loc in menu.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.DestroyImmediate(loc);

            self._group = menu.GetComponent<CanvasGroup>();
            Transform wrapper = menu.transform.Find("Wrapper");
            Transform titleObj = (wrapper != null) ? wrapper.Find("Header/Title") : null;
            var title = (titleObj != null) ? titleObj.GetComponent<TextMeshProUGUI>() : null;
            Transform content = (wrapper != null) ? wrapper.Find("Content") : null;
            // Any missing piece of the cloned hierarchy aborts the build and destroys the clone,
            // so callers get either a complete popup or null.
            if (title == null || content == null)
            {
                UiPlugin.Log?.LogWarning("[Online] code popup: stock pause menu structure changed — cannot build");
                UnityEngine.Object.Destroy(menu);
                return null;
            }
            title.text = "ENTER ROOM CODE";

            // Discard the two stock buttons.
            Transform resumeBtn = content.Find("BTN_Resume");
            Transform quitBtn = content.Find("BTN_QuitMatch");
            // Destroy is deferred to the end of the frame, which is fine here: nothing below looks
            // these buttons up again.
            if (resumeBtn != null) UnityEngine.Object.Destroy(resumeBtn.gameObject);
            if (quitBtn != null) UnityEngine.Object.Destroy(quitBtn.gameObject);

            // The background tint is set to a fixed alpha.
            var background = (menu.transform.Find("Background") != null)
                ? menu.transform.Find("Background").GetComponent<Image>() : null;
            if (background != null)
            {
                Color bg = background.color;
                background.color = new Color(bg.r, bg.g, bg.b, 0.88f);
            }

            // If the cells cannot be built, the half-built clone is destroyed so no inactive
            // orphan stays under the container.
            if (!self.BuildCells(ui, content))
            {
                UnityEngine.Object.Destroy(menu);
                return null;
            }
            self.BuildBackChip(ui, wrapper);
            self.Setup();
            UiPlugin.Log?.LogInfo("[Online] code popup built from stock widgets (pause shell + options pills)");
            return self;
        }

        /// <summary>
        /// The six dial pills, cloned from an options menu slider pill,
        /// minus its slider machinery.
        /// </summary>
        bool BuildCells(UIManager ui, Transform content)
        {
            UIMenuBase options = ui.GetMenu(UIMenuBase.MenuType.Options);
            Transform optionsContent = (options != null)
                ? options.transform.Find("Wrapper/OptionsHome/Scroll View/Viewport/Content") : null;
            Transform donor = null;
            if (optionsContent != null)
            {
                // Takes the first active "ROW" that holds a slider pill; inactive rows are skipped
                // so a hidden option never becomes the template.
                for (int i = 0; i < optionsContent.childCount; i++)
                {
                    Transform child = optionsContent.GetChild(i);
                    if (child.name != "ROW" || !child.gameObject.activeSelf) continue;
                    UISliderButton pill = child.GetComponentInChildren<UISliderButton>(true);
                    if (pill != null) { donor = pill.transform; break; }
                }
            }
            if (donor == null)
            {
                UiPlugin.Log?.LogWarning("[Online] code popup: no options slider pill found — cannot build cells");
                return false;
            }

            // The strip's layout group sizes each pill from its LayoutElement; with force-expand
            // off, every cell stays at CellWidth by CellHeight.
            var strip = new GameObject("CodeCells", typeof(RectTransform));
            strip.transform.SetParent(content, false);
            var hlg = strip.AddComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.spacing = 14f;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            var stripLE = strip.AddComponent<LayoutElement>();
            // Strip height leaves 24 units of headroom over the pills, e.g. 96 + 24 = 120, so the
            // 1.08 scale pop on the active cell is not clipped.
            stripLE.preferredHeight = CellHeight + 24f;

            for (int i = 0; i < Digits; i++)
            {
                var cell = UnityEngine.Object.Instantiate(donor.gameObject, strip.transform, false);
                cell.name = "Digit_" + i;

                // Strip localizers, the helper components and the slider affordances.
                foreach (var loc in cell.GetComponentsInChildren<Localize>(true))
                    UnityEngine.Object.DestroyImmediate(loc);
                foreach (var helper in cell.GetComponentsInChildren<UIHelperApplyChanges>(true))
                    UnityEngine.Object.DestroyImmediate(helper);
                foreach (var helper in cell.GetComponentsInChildren<UIHelperText>(true))
                    UnityEngine.Object.DestroyImmediate(helper);

                // The slider component is removed immediately so it cannot react to input or
                // rewrite the text before our own cursor logic drives the cell.
                var sliderBtn = cell.GetComponent<UISliderButton>();
                if (sliderBtn != null) UnityEngine.Object.DestroyImmediate(sliderBtn);
                // Arrows are hidden, not destroyed, since other parts of the cloned pill may still
                // refer to them.
                foreach (var arrow in cell.GetComponentsInChildren<UIArrow>(true))
                    arrow.gameObject.SetActive(false);

                var le = cell.GetComponent<LayoutElement>();
                if (le == null) le = cell.AddComponent<LayoutElement>();
                le.preferredWidth = CellWidth;
                le.minWidth = CellWidth;
                le.preferredHeight = CellHeight;
                le.minHeight = CellHeight;

                Transform txt = cell.transform.Find("Text");
                var text = (txt != null) ? txt.GetComponent<TextMeshProUGUI>() : null;
                // A missing Text child stops the build with cells 0..i-1 already filled in, and
                // the caller then destroys the whole menu.
                if (text == null)
                {
                    UiPlugin.Log?.LogWarning("[Online] code popup: pill clone has no Text child — cannot build cells");
                    return false;
                }
                text.enableAutoSizing = false;
                text.fontSize = 60f;
                text.alignment = TextAlignmentOptions.Center;

                _cells[i] = cell.transform;
                _cellTexts[i] = text;
                _cellImages[i] = cell.GetComponent<Image>();
                // The first pill's color is kept as the active color; inactive cells dim its alpha
                // from this single base, so every cell shares one tint.
                if (i == 0 && _cellImages[0] != null) _cellBaseColor = _cellImages[0].color;
                cell.SetActive(true);
            }
            return true;
        }

        /// <summary>
        /// A bottom-left back prompt cloned from the options menu footer and
        /// registered as this menu's button prompts.
        /// </summary>
        void BuildBackChip(UIManager ui, Transform wrapper)
        {
            UIMenuBase options = ui.GetMenu(UIMenuBase.MenuType.Options);
            Transform donor = (options != null)
                ? options.transform.Find("Wrapper/Footer/BackPrompt") : null;
            // With no back chip, masterButtonPrompts keeps whatever the clone carried, and cancel
            // still works from Update.
            if (donor == null) return; // no back chip; the cancel key still works

            var chipGo = UnityEngine.Object.Instantiate(donor.gameObject, wrapper, false);
            chipGo.name = "BackPrompt";
            foreach (var loc in chipGo.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.DestroyImmediate(loc);
            var chip = (RectTransform)chipGo.transform;
            chip.pivot = new Vector2(0f, 0f);
            chip.anchorMin = chip.anchorMax = new Vector2(0f, 0f);
            chip.anchoredPosition = new Vector2(120f, 56f);
            chipGo.SetActive(true);
            // Registering the chip's prompts lets the base menu treat them as this popup's button
            // prompts.
            masterButtonPrompts = chipGo.GetComponentsInChildren<ButtonPrompt>(true);
        }

        public override void Init()
        {
            // Each opening starts again from "000000" with the cursor on the first cell.
            for (int i = 0; i < Digits; i++) _digits[i] = 0;
            _cursor = 0;
            // The stick may still be held from the press that opened this
            // dialog; readings are ignored until it returns to neutral, so
            // one nudge is one step.
            _xLatched = _yLatched = true;
            if (_group != null)
            {
                // Stops a fade still running from an earlier opening, so two coroutines never
                // write the group's alpha at once.
                if (_fade != null) StopCoroutine(_fade);
                _fade = StartCoroutine(FadeIn(0.15f));
            }
            // No selectable is chosen on open; all input is read in Update rather than through UI
            // navigation.
            initialSelection = null;
            base.Init();
            Paint();
        }

        public override void Cleanup()
        {
            if (_fade != null) { StopCoroutine(_fade); _fade = null; }
            base.Cleanup();
        }

        void Update()
        {
            // Only while this popup is the current menu.
            var ui = Singleton<UIManager>.Instance;
            // Input is only read while this popup is the current menu, so keys pressed under
            // another menu never change the code.
            if (ui == null || ui.GetCurrentMenu() != this) return;

            Rewired.Player master = ui.GetCurrentMasterPlayer();
            var kb = ReInput.controllers.Keyboard;

            // --- cursor: stick x / left-right arrows ---
            float mx = (master != null) ? master.GetAxis("Move Horizontal") : 0f;
            int mv = 0;
            if (!_xLatched)
            {
                // A stick tilt gives one step per crossing of the dead zone: the latch is set
                // while |axis| > 0.5 and clears only back in neutral.
                if (mx < -DeadZone) mv = -1;
                else if (mx > DeadZone) mv = 1;
            }
            _xLatched = Mathf.Abs(mx) > DeadZone;
            // Arrow keys override the stick in the same frame and ignore the latch, since
            // GetKeyDown already fires once per press.
            if (kb.GetKeyDown(KeyCode.LeftArrow)) mv = -1;
            if (kb.GetKeyDown(KeyCode.RightArrow)) mv = 1;
            // Cursor wraps at both ends: at cell 0, moving left gives (0 - 1 + 6) % 6 = 5.
            if (mv != 0) _cursor = (_cursor + mv + Digits) % Digits;

            // --- digit under the cursor: stick y / up-down arrows ---
            float my = (master != null) ? master.GetAxis("Move Vertical") : 0f;
            int dv = 0;
            if (!_yLatched)
            {
                if (my > DeadZone) dv = 1;
                else if (my < -DeadZone) dv = -1;
            }
            _yLatched = Mathf.Abs(my) > DeadZone;
            if (kb.GetKeyDown(KeyCode.UpArrow)) dv = 1;
            if (kb.GetKeyDown(KeyCode.DownArrow)) dv = -1;
            // Digits wrap as well: 9 up gives 0, and 0 down gives (0 - 1 + 10) % 10 = 9.
            if (dv != 0) _digits[_cursor] = (_digits[_cursor] + dv + 10) % 10;

            // --- typing: digit keys set the digit and move the cursor on ---
            for (int d = 0; d <= 9; d++)
            {
                // Only the first digit pressed in a frame counts; the cursor moves on but stops at
                // the last cell, so typing past it keeps overwriting cell 5.
                if (kb.GetKeyDown(KeyCode.Alpha0 + d) || kb.GetKeyDown(KeyCode.Keypad0 + d))
                {
                    _digits[_cursor] = d;
                    _cursor = Mathf.Min(_cursor + 1, Digits - 1);
                    break;
                }
            }
            if (kb.GetKeyDown(KeyCode.Backspace)) // zero the digit and step back
            {
                _digits[_cursor] = 0;
                // Backspace clears the current cell before stepping back, and at cell 0 it only
                // clears.
                _cursor = Mathf.Max(_cursor - 1, 0);
            }

            // Submit is checked before cancel, so pressing both in one frame submits.
            bool submit = (master != null && master.GetButtonDown("UISubmit"))
                          || kb.GetKeyDown(KeyCode.Return) || kb.GetKeyDown(KeyCode.KeypadEnter);
            bool cancel = (master != null && master.GetButtonDown("UICancel"))
                          || kb.GetKeyDown(KeyCode.Escape);
            if (submit)
            {
                var chars = new char[Digits];
                for (int i = 0; i < Digits; i++) chars[i] = (char)('0' + _digits[i]);
                // The code is always exactly six chars, zeros kept, e.g. digits {0,5,3,0,0,1} give
                // "053001". Returning skips Paint, since handlers may close the menu.
                OnSubmit?.Invoke(new string(chars));
                return;
            }
            if (cancel) { OnCancel?.Invoke(); return; }

            Paint();
        }

        void Paint()
        {
            for (int i = 0; i < Digits; i++)
            {
                // The whole strip is repainted every frame from _digits and _cursor, so these
                // arrays alone hold the popup state.
                if (_cellTexts[i] != null) _cellTexts[i].text = _digits[i].ToString();
                bool on = (i == _cursor);
                // Pill color = active/inactive; the scale pop sits on top of it for readability.
                if (_cellImages[i] != null)
                {
                    Color c = _cellBaseColor;
                    // Inactive pills use 45% of the base alpha, e.g. 1.0 becomes 0.45.
                    _cellImages[i].color = on ? c : new Color(c.r, c.g, c.b, c.a * 0.45f);
                }
                if (_cells[i] != null)
                    _cells[i].localScale = on ? new Vector3(1.08f, 1.08f, 1f) : Vector3.one;
            }
        }

        IEnumerator FadeIn(float duration)
        {
            float t = 0f;
            _group.alpha = 0f;
            while (t < duration)
            {
                // Unscaled time lets the fade finish even if the game is paused with timeScale at
                // 0.
                t += Time.unscaledDeltaTime;
                _group.alpha = Mathf.Clamp01(t / duration);
                yield return null;
            }
            // Alpha is set to exactly 1 afterwards, since the last step can stop short of it.
            _group.alpha = 1f;
            _fade = null;
        }
    }
}
