using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The room's action menu during a match. A copy of the stock pause menu
// shell with its Resume / Quit rows swapped for room actions. Each row is
// a clone of a stock options slider pill, either turned into a UIButton or
// kept as a slider that cycles raw text choices. The clone starts hidden.
namespace BoomOnline.UI
{
    internal sealed class OnlineRoomMenu : UIMenuBase
    {
        /// <summary>
        /// One entry passed to Present. Choices decides the row kind: null builds a button row, an
        /// empty array builds no row at all, and anything else builds a chooser row.
        /// </summary>
        public struct Row
        {
            public string Label;
            // Lets SetRowLabelByTag relabel one row in place.
            public string Tag;
            /// <summary>
            /// Button rows only. It is captured when the row is built, so changing it later on a
            /// Row value has no effect on that row.
            /// </summary>
            public System.Action OnClick;
            // Option-style row: Left/Right cycles Choices, the selected value
            // shows between the arrows, Submit confirms via OnConfirmChoice.
            // Null Choices = plain button row.
            public string[] Choices;
            /// <summary>
            /// Receives the zero-based index of the chosen entry in Choices. It fires on Submit and
            /// not on Left/Right.
            /// </summary>
            public System.Action<int> OnConfirmChoice;
            // Text of the corner confirm prompt while this chooser row is
            // selected; "Select" when empty.
            public string ConfirmHint;
            // Shown instead of the current choice while the row is not selected.
            public string IdleLabel;
        }

        /// <summary>
        /// Serves as both the preferred and the minimum height, so the vertical layout cannot
        /// squash a row below 72.
        /// </summary>
        private const float RowHeight = 72f;

        private CanvasGroup _group;
        private TextMeshProUGUI _title;
        private Transform _content;
        private float _rowFontSize = 44f; // stock row text size, set from the donor
        private GameObject _pillTemplate;
        private readonly List<Selectable> _rows = new List<Selectable>();
        /// <summary>
        /// Holds the instantiated pill objects. _rows holds only their Selectable components, and
        /// destroying those would leave the pill shells behind.
        /// </summary>
        private readonly List<GameObject> _rowRoots = new List<GameObject>(); // destroy these, not rows
        /// <summary>
        /// Chooser rows only. Update walks this list every frame.
        /// </summary>
        private readonly List<ChooserRow> _choosers = new List<ChooserRow>();
        /// <summary>
        /// Parallel to _rowTags and indexed by the same position. Chooser rows store null here, so
        /// SetRowLabelByTag never touches them.
        /// </summary>
        private readonly List<TextMeshProUGUI> _rowTexts = new List<TextMeshProUGUI>();
        private readonly List<string> _rowTags = new List<string>();
        private GameObject _cornerPrompt;
        private TextMeshProUGUI _cornerLabel;
        private ButtonPrompt _cornerChip;
        private Coroutine _fade;

        /// <summary>
        /// Open and closed are tracked purely as the active flag of this object, and the clone is
        /// created inactive.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf;

        /// <summary>
        /// Returns null when the stock pause menu, its expected structure, or an options pill is
        /// missing. On the failure paths after instantiation, the partial clone is destroyed.
        /// </summary>
        public static OnlineRoomMenu Create()
        {
            var ui = Singleton<UIManager>.Instance;
            var pause = ui != null ? ui.GetMenu(UIMenuBase.MenuType.Pause) : null;
            if (pause == null)
            {
                UiPlugin.Log?.LogWarning("[Online] room menu: no stock pause menu instance to clone");
                return null;
            }

            var parent = OnlineMenuCanvas.Ensure(pause.transform);
            // Parented under the online canvas rather than beside the stock pause menu. Without
            // worldPositionStays = false, the clone would keep the stock menu's world placement.
            var go = Object.Instantiate(pause.gameObject, parent, false);
            go.name = "BoomOnline.RoomMenu";
            go.SetActive(false);
            OnlineMenuCanvas.StretchOverParent(go.transform as RectTransform);

            var stockPause = go.GetComponent<UIMenuPause>();
            // Removed at once so that the stock pause logic never runs on the clone alongside
            // OnlineRoomMenu.
            if (stockPause != null) Object.DestroyImmediate(stockPause);
            var menu = go.AddComponent<OnlineRoomMenu>();

            // The clone gets no raycasters and no nested canvases of its own.
            foreach (var r in go.GetComponentsInChildren<GraphicRaycaster>(true)) Object.DestroyImmediate(r);
            // Raycasters and canvases are removed immediately so that the clone renders and takes
            // input through the parent canvas from Ensure.
            foreach (var c in go.GetComponentsInChildren<Canvas>(true)) Object.DestroyImmediate(c);

            // May be null. In that case Init skips the fade and the menu simply appears.
            menu._group = go.GetComponent<CanvasGroup>();

            // Page structure: Wrapper/Header/Title + Wrapper/Content.
            var wrapper = go.transform.Find("Wrapper");
            var titleNode = wrapper != null ? wrapper.Find("Header/Title") : null;
            menu._title = titleNode != null ? titleNode.GetComponent<TextMeshProUGUI>() : null;
            menu._content = wrapper != null ? wrapper.Find("Content") : null;
            var resumeRow = menu._content != null ? menu._content.Find("BTN_Resume") : null;
            var quitRow = menu._content != null ? menu._content.Find("BTN_QuitMatch") : null;
            // BTN_QuitMatch is optional, but the font size is read from the resume row, so that
            // row is required.
            if (menu._title == null || menu._content == null || resumeRow == null)
            {
                UiPlugin.Log?.LogWarning("[Online] room menu: stock pause menu structure changed — cannot build");
                Object.Destroy(go);
                return null;
            }
            // No LOC widgets on any clone — I2 would stomp the composed text.
            foreach (var loc in go.GetComponentsInChildren<Localize>(true)) Object.DestroyImmediate(loc);

            // Read the donor row's text size before discarding it, then clear
            // the stock rows; room rows are added by Present.
            var donorRowText = resumeRow.GetComponentInChildren<TextMeshProUGUI>(true);
            if (donorRowText != null && donorRowText.fontSize > 0f)
                menu._rowFontSize = donorRowText.fontSize;
            // Destroy is deferred to the end of the frame, so these rows still sit under _content
            // while the pill template is added below.
            Object.Destroy(resumeRow.gameObject);
            if (quitRow != null) Object.Destroy(quitRow.gameObject);

            var bg = go.transform.Find("Background") != null ? go.transform.Find("Background").GetComponent<Image>() : null;
            if (bg != null) // darker dim over the match
            {
                var c = bg.color;
                // Only alpha changes; the stock tint is kept.
                bg.color = new Color(c.r, c.g, c.b, 0.88f);
            }

            if (!menu.BuildOptionsTemplates(ui))
            {
                Object.Destroy(go);
                return null;
            }
            menu.Setup();
            UiPlugin.Log?.LogInfo("[Online] room menu built from stock widgets (pause shell + options rows)");
            return menu;
        }

        // Rows are built from a pill template: a clone of the first stock
        // options slider pill, stripped of its auto-drivers. The footer
        // prompts of the stock options menu are cloned as well.
        private bool BuildOptionsTemplates(UIManager ui)
        {
            var opts = ui.GetMenu(UIMenuBase.MenuType.Options);
            var optsContent = opts != null
                ? opts.transform.Find("Wrapper/OptionsHome/Scroll View/Viewport/Content")
                : null;
            Transform pillSource = null;
            if (optsContent != null)
            {
                // Only active rows named exactly "ROW" donate.
                for (int i = 0; i < optsContent.childCount; i++)
                {
                    var row = optsContent.GetChild(i);
                    // Takes the first active ROW that holds a slider, so which pill donates
                    // depends on the stock options order.
                    if (row.name != "ROW" || !row.gameObject.activeSelf) continue;
                    var sb = row.GetComponentInChildren<UISliderButton>(true);
                    if (sb != null) { pillSource = sb.transform; break; }
                }
            }
            if (pillSource == null)
            {
                UiPlugin.Log?.LogWarning("[Online] room menu: no options slider pill found — cannot build rows");
                return false;
            }
            // Lives under _content, but inactive, so the layout ignores it. Every row is cloned
            // from it.
            _pillTemplate = Object.Instantiate(pillSource.gameObject, _content, false);
            _pillTemplate.name = "PillTemplate";
            // Clones start inactive as well, so components added to a row are in place before its
            // first OnEnable.
            _pillTemplate.SetActive(false);
            // Strip every auto-driver from the template at build time (I2 metadata,
            // settings refresh, localized text) so row clones only need AddComponent.
            foreach (var loc in _pillTemplate.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(loc);
            foreach (var apply in _pillTemplate.GetComponentsInChildren<UIHelperApplyChanges>(true))
                Object.DestroyImmediate(apply);
            foreach (var helper in _pillTemplate.GetComponentsInChildren<UIHelperText>(true))
                Object.DestroyImmediate(helper);

            // Bottom-left back chip and bottom-right confirm chip cloned from
            // the stock options footer prompts, localizers dropped.
            var page = transform.Find("Wrapper");
            var footer = opts != null ? opts.transform.Find("Wrapper/Footer") : null;
            var backPrompt = footer != null ? footer.Find("BackPrompt") : null;
            if (backPrompt != null)
            {
                var back = Object.Instantiate(backPrompt.gameObject, page, false);
                back.name = "BackPrompt";
                foreach (var loc in back.GetComponentsInChildren<Localize>(true)) Object.DestroyImmediate(loc);
                var r = (RectTransform)back.transform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 0f); // bottom-left of the screen
                r.anchoredPosition = new Vector2(120f, 56f);
                back.SetActive(true); // clone of invisible-by-default original
                // Lets the base menu re-skin the back chip for the master player's controller.
                masterButtonPrompts = back.GetComponentsInChildren<ButtonPrompt>(true);
            }
            var selectPrompt = footer != null ? footer.Find("SelectPrompt") : null;
            if (selectPrompt != null)
            {
                var select = Object.Instantiate(selectPrompt.gameObject, page, false);
                select.name = "ConfirmPrompt";
                foreach (var loc in select.GetComponentsInChildren<Localize>(true)) Object.DestroyImmediate(loc);
                var r = (RectTransform)select.transform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(1f, 0f); // bottom-right of the screen
                r.anchoredPosition = new Vector2(-120f, 56f);
                _cornerPrompt = select;
                // Cleared first so that a missing Label leaves Update with nothing to write to.
                _cornerLabel = null;
                var label = select.transform.Find("Label");
                if (label != null) _cornerLabel = label.GetComponent<TextMeshProUGUI>();
                _cornerChip = select.GetComponentInChildren<ButtonPrompt>(true);
                select.SetActive(false); // shown per chooser row by Update
            }
            return true;
        }

        /// <summary>
        /// Rebuilds every row from scratch. Callers that only need text changes should use
        /// SetRowLabelByTag or TryUpdateChooser instead.
        /// </summary>
        public void Present(string title, IList<Row> rows)
        {
            _title.text = title;
            // A rebuild while open keeps the highlight on the same row index.
            int keep = 0;
            // This is read before the old rows are destroyed; afterwards the current selection
            // could no longer be matched to an index.
            if (IsOpen)
            {
                var ui0 = Singleton<UIManager>.Instance;
                var curSel = ui0 != null && ui0.eventSystem != null
                    ? ui0.eventSystem.currentSelectedGameObject : null;
                if (curSel != null)
                {
                    for (int i = 0; i < _rows.Count; i++)
                        if (_rows[i] != null && _rows[i].gameObject == curSel) { keep = i; break; }
                }
            }
            // Deferred destroy: the old pills stay in the hierarchy until the end of the frame
            // while the new ones are appended.
            foreach (var go in _rowRoots)
                if (go != null) Object.Destroy(go);
            _rowRoots.Clear();
            _rows.Clear();
            _rowTexts.Clear();
            _rowTags.Clear();
            _choosers.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                var row = r.Choices != null ? BuildChooserRow(r, i) : BuildButtonRow(r, i);
                // Rows that fail to build are dropped, so from here on an index counts built rows,
                // not positions in the rows argument.
                if (row != null) _rows.Add(row);
            }
            // Explicit navigation that wraps around both ends.
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = _rows[(i - 1 + _rows.Count) % _rows.Count],
                    selectOnDown = _rows[(i + 1) % _rows.Count],
                };
            // Guards against the list shrinking. With 3 rows and keep at 4, keep becomes 2. With
            // zero rows, keep becomes -1, but the check below stops it from being used.
            if (keep >= _rows.Count) keep = _rows.Count - 1;
            initialSelection = _rows.Count > 0 ? _rows[keep].gameObject : null;
            lastSelection = null; // fresh page — don't inherit the old page's memory
            // The list rebuilt while open: put focus back on the row under
            // the same index instead of leaving the highlight empty.
            if (IsOpen && initialSelection != null)
                Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
            RefreshChips();
        }

        // In-place relabel for timer ticks — never rebuild rows mid-tick.
        public void SetRowLabelByTag(string tag, string label)
        {
            // The first match wins, so duplicate tags only relabel the earliest row. A null tag
            // matches rows that were built with a null Tag.
            for (int i = 0; i < _rowTags.Count; i++)
            {
                if (_rowTags[i] != tag || _rowTexts[i] == null) continue;
                _rowTexts[i].text = label;
                return;
            }
        }

        private Selectable BuildButtonRow(Row row, int index)
        {
            TextMeshProUGUI text;
            UISliderButton donorSlider;
            var pill = ClonePill("Row_" + index, out donorSlider, out text);
            if (pill == null) return null;
            // DestroyImmediate is needed because a deferred destroy would leave two Selectables on
            // the pill when UIButton is added.
            Object.DestroyImmediate(donorSlider); // pill shape, button behavior
            SetArrowsActive(pill, false);

            if (text != null) text.text = row.Label;
            var button = pill.AddComponent<UIButton>();
            button.targetGraphic = pill.GetComponent<Image>();
            button.transition = Selectable.Transition.None;
            // A fresh event, so no stock listeners carry over.
            button.onClick = new Button.ButtonClickedEvent();
            var cb = row.OnClick;
            // Invoking the captured delegate with ?. makes a null OnClick harmless.
            button.onClick.AddListener(() => cb?.Invoke());
            pill.SetActive(true); // template ships deactivated — clones arm here
            _rowRoots.Add(pill);
            _rowTexts.Add(text);
            _rowTags.Add(row.Tag);
            return button;
        }

        // Stock slider behavior without its Localize: Left/Right cycles the
        // label through the choices, Submit delivers the selected index.
        private Selectable BuildChooserRow(Row row, int index)
        {
            // An empty choice list would give maxValue -1, so no row is built.
            if (row.Choices.Length == 0) return null;
            TextMeshProUGUI text;
            UISliderButton donorSlider;
            var pill = ClonePill("Row_" + index + "_chooser", out donorSlider, out text);
            if (pill == null) return null;
            // Removed at once so that only the added raw-text slider acts as the row's Selectable.
            Object.DestroyImmediate(donorSlider); // replaced by the raw-text slider
            var slider = pill.AddComponent<UISliderButtonNoLocalization>();
            slider.leftArrow = Wire<UIArrow>(pill.transform, "ARW_Left");
            slider.rightArrow = Wire<UIArrow>(pill.transform, "ARW_Right");
            slider.text = text;
            slider.targetGraphic = pill.GetComponent<Image>();
            slider.transition = Selectable.Transition.None;
            slider.rawStringMap = new string[row.Choices.Length];
            // This is a copy, so later changes to the caller's array do not reach the row.
            // TryUpdateChooser writes into the copy instead.
            row.Choices.CopyTo(slider.rawStringMap, 0);
            slider.minValue = 0;
            slider.maxValue = row.Choices.Length - 1;
            // With these two flags, Submit goes through OnSubmitEvent with the current value
            // instead of the stock submit path.
            slider.allowOnSubmit = false;
            slider.specialSubmitAction = true;
            slider.playSliderSFX = true;
            // Make sure both events exist on the added component.
            slider.OnValueChanged ??= new UISliderButton.SlideButtonEvent();
            slider.OnSubmitEvent ??= new UISliderButton.SlideButtonEvent();
            var confirm = row.OnConfirmChoice;
            slider.OnSubmitEvent.AddListener((int v) => confirm?.Invoke(v));
            // The second argument presumably suppresses notification; OnValueChanged has no
            // listener here either way.
            slider.SetValue(0, false); // start on the first choice
            // Idle label at rest; the current choice shows with selection.
            if (text != null && !string.IsNullOrEmpty(row.IdleLabel)) text.text = row.IdleLabel;
            _choosers.Add(new ChooserRow { Go = pill, Slider = slider, Text = text, Hint = string.IsNullOrEmpty(row.ConfirmHint) ? "Select" : row.ConfirmHint, Idle = row.IdleLabel });
            pill.SetActive(true);
            _rowRoots.Add(pill);
            // Kept as null so that _rowTexts stays index-aligned with _rowTags. Update owns the
            // chooser text.
            _rowTexts.Add(null);
            _rowTags.Add(row.Tag);
            return slider;
        }

        // The one composition all pill rows share: clone the template, hand
        // back its slider donor + text, and normalize row and arrow sizes.
        private GameObject ClonePill(string name, out UISliderButton donorSlider, out TextMeshProUGUI text)
        {
            donorSlider = null;
            text = null;
            if (_pillTemplate == null) return null;
            var pill = Object.Instantiate(_pillTemplate, _content, false);
            pill.name = name;
            donorSlider = pill.GetComponent<UISliderButton>();
            var textNode = pill.transform.Find("Text");
            text = textNode != null ? textNode.GetComponent<TextMeshProUGUI>() : null;
            // Rows without both parts are discarded. Destroying the clone keeps it from joining
            // the layout.
            if (donorSlider == null || text == null) { Object.Destroy(pill); return null; }
            // Fixed row height in the vertical layout.
            var pillSize = pill.GetComponent<LayoutElement>();
            if (pillSize == null) pillSize = pill.AddComponent<LayoutElement>();
            pillSize.preferredHeight = RowHeight;
            pillSize.minHeight = RowHeight;
            // Every row uses the stock row text size captured at build time.
            text.enableAutoSizing = false;
            // Disabling auto-size keeps every row the same size regardless of label length.
            text.fontSize = _rowFontSize;
            // Pin every arrow to a fixed footprint.
            foreach (var arrow in pill.GetComponentsInChildren<UIArrow>(true))
            {
                var ale = arrow.GetComponent<LayoutElement>();
                if (ale == null) ale = arrow.gameObject.AddComponent<LayoutElement>();
                // A square footprint for every arrow, whatever the donor used.
                ale.preferredWidth = 43.2f;
                ale.preferredHeight = 43.2f;
            }
            return pill;
        }

        // Button rows show no arrows.
        private static void SetArrowsActive(GameObject pill, bool active)
        {
            foreach (var arrow in pill.GetComponentsInChildren<UIArrow>(true))
                arrow.gameObject.SetActive(active);
        }

        // In-place chooser update: swap the first chooser's strings without
        // rebuilding the row, so selection and callbacks stay intact. False
        // when there is no chooser or the choice count changed — caller
        // falls back to a full Present.
        public bool TryUpdateChooser(string[] choices)
        {
            // Only the first chooser in row order is touched. If its length differs, the method
            // returns false without checking any later chooser.
            foreach (var sel in _rows)
            {
                var s = sel as UISliderButtonNoLocalization;
                if (s == null) continue;
                // Updates the strings in place. The slider's min and max still match, so its
                // current value stays valid.
                if (s.rawStringMap == null || s.rawStringMap.Length != choices.Length) return false;
                for (int i = 0; i < choices.Length; i++) s.rawStringMap[i] = choices[i];
                return true;
            }
            return false;
        }

        private static T Wire<T>(Transform parent, string child) where T : Component
        {
            var t = parent.Find(child);
            if (t == null) return null;
            // The arrows are reactivated because a stripped template might hold them inactive.
            t.gameObject.SetActive(true);
            return t.GetComponent<T>();
        }

        public override void Init()
        {
            if (_group != null)
            {
                if (_fade != null) StopCoroutine(_fade);
                // Restarts the fade on every open instead of running two fades at once.
                _fade = StartCoroutine(FadeIn(0.15f));
            }
            base.Init();
            RefreshChips();
        }

        public override void Cleanup()
        {
            // A fade stopped here would otherwise leave _fade pointing at a dead coroutine, and
            // the next Init would stop it again.
            if (_fade != null) { StopCoroutine(_fade); _fade = null; }
            base.Cleanup();
        }

        // Keep the corner chip pointed at the current master player so it
        // re-skins with the controller.
        public override void UpdateMasterButtonPrompts()
        {
            base.UpdateMasterButtonPrompts();
            RefreshChips();
        }

        private void RefreshChips()
        {
            var player = Singleton<UIManager>.Instance != null ? Singleton<UIManager>.Instance.GetCurrentMasterPlayer() : null;
            if (player == null || _cornerChip == null) return;
            // Only the confirm chip. The back chip is handled by the base through
            // masterButtonPrompts.
            _cornerChip.Init(player, null);
        }

        // Per-frame poll: chooser labels follow selection and value, and the
        // corner hint chip appears only while a chooser row is selected.
        private void Update()
        {
            var ui = Singleton<UIManager>.Instance;
            var sel = ui != null && ui.eventSystem != null ? ui.eventSystem.currentSelectedGameObject : null;
            string hint = null;
            foreach (var c in _choosers)
            {
                if (c.Slider == null || c.Text == null) continue;
                bool isSel = c.Go == sel;
                if (isSel) hint = c.Hint;
                string wanted;
                // The idle text shows only while the row is unselected and IdleLabel is set.
                // Otherwise the raw choice text shows.
                if (!isSel && !string.IsNullOrEmpty(c.Idle)) wanted = c.Idle;
                else
                {
                    var map = c.Slider.rawStringMap;
                    // The value is clamped in case it falls outside the map.
                    int idx = Mathf.Clamp(c.Slider.value, 0, map.Length - 1);
                    wanted = map[idx];
                }
                // The text is written only when it changes, so TMP does not re-mesh every frame.
                if (c.Text.text != wanted) c.Text.text = wanted;
            }
            if (_cornerPrompt == null) return;
            // Hide the prompt outside chooser selection.
            if (hint != null && _cornerLabel != null && _cornerLabel.text != hint) _cornerLabel.text = hint;
            // With several choosers, the prompt shows the hint of whichever one is selected. When
            // none is selected, hint stays null and the prompt is hidden.
            if (_cornerPrompt.activeSelf != (hint != null)) _cornerPrompt.SetActive(hint != null);
        }

        private IEnumerator FadeIn(float duration)
        {
            // Unscaled so the fade runs while game time is paused.
            float t = 0f;
            _group.alpha = 0f;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                // With a duration of 0.15, alpha reaches about 0.5 after 0.075 seconds of real
                // time.
                _group.alpha = Mathf.Clamp01(t / duration);
                yield return null;
            }
            // Forces full opacity because the last step can stop short of t equal to duration.
            _group.alpha = 1f;
            _fade = null;
        }

        private struct ChooserRow
        {
            public GameObject Go;
            public UISliderButtonNoLocalization Slider;
            public TextMeshProUGUI Text;
            public string Hint;
            public string Idle;
        }
    }
}
