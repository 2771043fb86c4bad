// Stand-in for the game: its UI (UIManager and the stock menus the mod patches, reads or clones), with only
// what BoomOnline calls. Methods the mod patches are NoInlining.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIManager : Singleton<UIManager>
{
    public EventSystem? eventSystem;
    private readonly Stack<UIMenuBase> menuStack = new();
    private readonly List<UIMenuBase> overlayMenus = new();
    private readonly List<UIMenuBase> menus = new();
    private Rewired.Player? masterPlayer;

    protected override void Awake()
    {
        base.Awake();
        BuildStockMenus();
    }

    // The stock menus as the plainest hierarchy of named objects: no art, no scenes. Each starts
    // closed; PushMenu opens it.
    private void BuildStockMenus()
    {
        AddMenu<UIMenuMain>(UIMenuBase.MenuType.Main, "MAIN MENU");

        UIMenuBase options = AddMenu<UIMenuBase>(UIMenuBase.MenuType.Options, "OPTIONS");
        Transform optionsList = Node(options.transform, "Wrapper/OptionsHome/Scroll View/Viewport/Content");
        UISliderButtonNoLocalization pill = Node(optionsList, "SliderPill").gameObject.AddComponent<UISliderButtonNoLocalization>();
        pill.gameObject.AddComponent<UnityEngine.UI.Image>();
        pill.gameObject.AddComponent<UIHelperText>();
        pill.text = Text(pill.transform, "Text", "");
        pill.leftArrow = Node(pill.transform, "ARW_Left").gameObject.AddComponent<UIArrow>();
        pill.rightArrow = Node(pill.transform, "ARW_Right").gameObject.AddComponent<UIArrow>();

        UIMenuLobby lobby = AddMenu<UIMenuLobby>(UIMenuBase.MenuType.Lobby, "LOBBY");
        lobby.headerTitle = lobby.transform.Find("Wrapper/Header/Title")!.GetComponent<TMPro.TextMeshProUGUI>();
        Transform rows = Node(lobby.transform, "Wrapper/Content");
        lobby.uiPlayers = new UILobbyPlayer[4];
        for (int i = 0; i < lobby.uiPlayers.Length; i++)
        {
            UILobbyPlayer row = Node(rows, "UIPlayer" + i).gameObject.AddComponent<UILobbyPlayer>();
            Node(row.transform, "Circle").gameObject.AddComponent<UnityEngine.UI.Image>();
            row.SetupUIPlayer(i);
            Node(row.transform, "Icon").gameObject.AddComponent<UIPlayerIcon>().SetPlayer(i, PlayerType.Human);
            lobby.uiPlayers[i] = row;
        }

        AddMenu<UIMenuMatchSettings>(UIMenuBase.MenuType.MatchSettings, "MATCH SETTINGS");

        UIMenuPause pause = AddMenu<UIMenuPause>(UIMenuBase.MenuType.Pause, "PAUSED");
        Button(pause.transform, "Wrapper/Content/BTN_Resume", "RESUME").onClick.AddListener(() => PopMenu(true));
        Button(pause.transform, "Wrapper/Content/BTN_QuitMatch", "QUIT MATCH").onClick.AddListener(pause.UIResponse_Quit);

        UIMenuAlert alert = AddMenu<UIMenuAlert>(UIMenuBase.MenuType.Alert, "ALERT");
        alert.header = alert.transform.Find("Wrapper/Header/Title")!.GetComponent<TMPro.TextMeshProUGUI>();
        alert.background = alert.transform.Find("Background")!.GetComponent<UnityEngine.UI.Image>();
        Prompt(alert.transform, "Wrapper/Header/ContinuePrompt", "CONTINUE");

        UIMenuRoundEnd roundEnd = AddMenu<UIMenuRoundEnd>(UIMenuBase.MenuType.RoundEnd, "ROUND OVER");
        roundEnd.content = Node(roundEnd.transform, "Wrapper/Content").gameObject.AddComponent<Canvas>();
        roundEnd.warmUpMessage = Text(roundEnd.transform, "Wrapper/Content/WarmUpMessage", "").transform;
        roundEnd.continueButton = Button(roundEnd.transform, "Wrapper/Footer/BTN_Continue", "CONTINUE");
        roundEnd.continueButton.onClick.AddListener(roundEnd.UIResponse_Continue);
        roundEnd.replayButton = Button(roundEnd.transform, "Wrapper/Footer/BTN_Replay", "REPLAY");
        roundEnd.quitButton = Button(roundEnd.transform, "Wrapper/Footer/BTN_Quit", "QUIT").gameObject;
        roundEnd.continueSpinner = Node(roundEnd.transform, "Wrapper/Footer/ContinueSpinner").gameObject;

        UIMenuMatchEnd matchEnd = AddMenu<UIMenuMatchEnd>(UIMenuBase.MenuType.MatchEnd, "MATCH OVER");
        Button(matchEnd.transform, "Wrapper/Footer/BTN_Rematch", "REMATCH").onClick.AddListener(matchEnd.UIResponse_Rematch);
        Button(matchEnd.transform, "Wrapper/Footer/BTN_Quit", "QUIT").onClick.AddListener(matchEnd.UIResponse_Quit);

        UIMenuRoundTitles titles = AddMenu<UIMenuRoundTitles>(UIMenuBase.MenuType.RoundTitles, "");
        titles.titleRoot = titles.transform.Find("Wrapper/Header");
        titles.titleSequence = new DG.Tweening.Sequence();
    }

    private T AddMenu<T>(UIMenuBase.MenuType menuType, string title) where T : UIMenuBase
    {
        var go = new GameObject(menuType + "Menu");
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        T menu = go.AddComponent<T>();
        menu.MenuID = menuType;
        Node(go.transform, "Background").gameObject.AddComponent<UnityEngine.UI.Image>();
        Text(go.transform, "Wrapper/Header/Title", title);
        Prompt(go.transform, "Wrapper/Footer/BackPrompt", "BACK");
        Prompt(go.transform, "Wrapper/Footer/SelectPrompt", "SELECT");
        menus.Add(menu);
        return menu;
    }

    // Finds or makes the child at a slash-separated path.
    private static Transform Node(Transform parent, string path)
    {
        foreach (string name in path.Split('/'))
        {
            Transform? child = parent.Find(name);
            if (child == null)
            {
                child = new GameObject(name).transform;
                child.SetParent(parent, false);
            }
            parent = child;
        }
        return parent;
    }

    private static TMPro.TextMeshProUGUI Text(Transform parent, string path, string text)
    {
        var label = Node(parent, path).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static UnityEngine.UI.Button Button(Transform parent, string path, string label)
    {
        Transform node = Node(parent, path);
        Text(node, "Text", label);
        return node.gameObject.AddComponent<UnityEngine.UI.Button>();
    }

    private static void Prompt(Transform parent, string path, string label)
    {
        Transform node = Node(parent, path);
        node.gameObject.AddComponent<ButtonPrompt>().action = label;
        Text(node, "Label", label);
    }

    public void RegisterMenu(UIMenuBase menu) => menus.Add(menu);

    public UIMenuBase? GetMenu(UIMenuBase.MenuType menuType) => menus.Find(m => m.MenuID == menuType);

    public UIMenuBase? GetCurrentMenu() => menuStack.Count > 0 ? menuStack.Peek() : null;

    public void PushMenu(UIMenuBase menu, bool animate)
    {
        GetCurrentMenu()?.gameObject.SetActive(false);
        menuStack.Push(menu);
        menu.gameObject.SetActive(true);
        menu.Init();
    }

    public void PopMenu(bool animate)
    {
        if (menuStack.Count == 0) return;
        UIMenuBase top = menuStack.Pop();
        top.Cleanup();
        top.gameObject.SetActive(false);
        GetCurrentMenu()?.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddOverlayMenu(UIMenuBase menu)
    {
        overlayMenus.Add(menu);
        menu.gameObject.SetActive(true);
        menu.Init();
    }

    public void RemoveOverlayMenu(UIMenuBase menu)
    {
        if (!overlayMenus.Remove(menu)) return;
        menu.Cleanup();
        menu.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        UIMenuBase? pause = GetMenu(UIMenuBase.MenuType.Pause);
        if (pause != null) PushMenu(pause, true);
    }

    public void QuitMatch()
    {
        while (menuStack.Count > 0) PopMenu(false);
        UIMenuBase? main = GetMenu(UIMenuBase.MenuType.Main);
        if (main != null) PushMenu(main, false);
    }

    // The match starts (or starts over): a Player per ready lobby row, then the first round.
    public IEnumerator WaitForMatchStartThenClose(UIMenuBase? menuAfter, bool fadeOut)
    {
        while (menuStack.Count > 0) PopMenu(false);
        if (menuAfter != null) PushMenu(menuAfter, false);
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm == null || GetMenu(UIMenuBase.MenuType.Lobby) is not UIMenuLobby lobby) yield break;
        foreach (Player old in gm.players) if (old != null) Destroy(old.gameObject);
        gm.players.Clear();
        gm.matchScores.Clear();
        gm.roundNumber = 0;
        foreach (UILobbyPlayer row in lobby.uiPlayers)
            if (row.readyState == UILobbyPlayer.ReadyState.Ready) gm.CreatePlayer(row);
        gm.PrepareRound();
    }

    public Rewired.Player? GetCurrentMasterPlayer() => masterPlayer;

    public void SetSelectedGameObject(GameObject? selected)
    {
        if (eventSystem != null) eventSystem.SetSelectedGameObject(selected);
    }
}

public class UIMenuBase : MonoBehaviour
{
    public enum MenuType
    {
        None = 0, Main = 1, Options = 2, Lobby = 3, MatchSettings = 4, Pause = 5,
        Alert, Stock, RoundEnd, MatchEnd, UnlockedCharacter, RoundTitles, Instructions,
    }

    public MenuType MenuID;
    protected GameObject? initialSelection;
    protected GameObject? lastSelection;
    public ButtonPrompt[] masterButtonPrompts = new ButtonPrompt[0];

    public void Setup() => Singleton<UIManager>.Instance?.RegisterMenu(this);

    public virtual void Init() { }

    public virtual void Cleanup() { }

    public virtual void UpdateMasterButtonPrompts() { }

    public void UIResponse_Close() => Singleton<UIManager>.Instance?.PopMenu(true);
}

public class UIMenuMain : UIMenuBase
{
    public void UIResponse_Start()
    {
        UIManager? ui = Singleton<UIManager>.Instance;
        UIMenuBase? lobby = ui?.GetMenu(MenuType.Lobby);
        if (ui != null && lobby != null) ui.PushMenu(lobby, true);
    }
}

public class UIMenuPause : UIMenuBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Quit() => Singleton<UIManager>.Instance?.QuitMatch();
}

public class UIMenuInstructions : UIMenuBase
{
    public void UIResponse_Continue() => UIResponse_Close();
}

public class UIMenuAlert : UIMenuBase
{
    public TMPro.TextMeshProUGUI? header;
    public UnityEngine.UI.Image? background;
    public Color connectedColor = Color.white;
    public Color disconnectedColor = Color.white;
    public GameObject? connectedGlyph;
    public GameObject? disconnectedGylph;
}

public class UIMenuRoundEnd : UIMenuBase
{
    public Canvas? content;
    public Transform? warmUpMessage;
    public List<UIScoreRow> uiScoreRows = new();
    public UnityEngine.UI.Button? continueButton;
    public GameObject? continueSpinner;
    public UnityEngine.UI.Button? replayButton;
    public GameObject? quitButton;
    private CanvasGroup? canvasGroup;
    private UIReplayScreen? replayScreen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Quit() => Singleton<UIManager>.Instance?.QuitMatch();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Continue() => StartCoroutine(ContinueToNextRound());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ContinueToNextRound()
    {
        Singleton<UIManager>.Instance?.PopMenu(true);
        yield break;
    }
}

public class UIReplayScreen : MonoBehaviour
{
    public Texture? texture { get; set; }
}

public class UIMenuMatchEnd : UIMenuBase
{
    public Texture? backgroundTexture;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init() { }

    public void SetBackgroundTexture(Texture? texture) => backgroundTexture = texture;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Quit() => Singleton<UIManager>.Instance?.QuitMatch();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Rematch() { }
}

public class UIMenuRoundTitles : UIMenuBase
{
    public Transform? titleRoot;
    public DG.Tweening.Sequence? titleSequence;
    private Canvas? titleCanvas;
    private TMPro.TextMeshProUGUI? titleText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowRoundTitles() { }
}

public class UIMenuMatchSettings : UIMenuBase
{
    private UIMatchSettingModule? currentMatchSettingModule;

    public UIMatchSettingModule? GetCurrentMatchSettingModule() => currentMatchSettingModule;

    private void GoToMatchSettingModule(UIMatchSettingModule module) => currentMatchSettingModule = module;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Fight() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToLobby() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToPreviousSetting() { }
}

public class UIMenuLobby : UIMenuBase
{
    public UILobbyPlayer[] uiPlayers = new UILobbyPlayer[0];
    public UICharacterGridCell[] characterGridCells = new UICharacterGridCell[0];
    public TMPro.TextMeshProUGUI? headerTitle;
    private DG.Tweening.Tween? uiPlayersScaleTweener;
    private DG.Tweening.Tween? uiPlayersYPosTweener;

    public void ResetAllPlayers()
    {
        foreach (UILobbyPlayer p in uiPlayers) p.readyState = UILobbyPlayer.ReadyState.NotConnected;
    }

    public void CheckIfAllPlayersAreReady() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangeNumBotsSlider() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangeBotDifficultySlider() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddBot() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetNumBottableUIPlayers() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsGridCellAvailable(UICharacterGridCell characterGridCell) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreAllPlayersReady() => System.Array.TrueForAll(uiPlayers, p => p.readyState != UILobbyPlayer.ReadyState.Unready);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreMoreBotsRequired() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreAllPlayersOnATeam() => true;
}

public class UIMatchSettingModule : MonoBehaviour
{
    public enum MatchSetting { None, Teams }

    public virtual void Enable() { }

    public virtual void Disable() { }
}

public class UIMatchSettingTeamsModule : UIMatchSettingModule
{
    public GameObject? continueButton;
    private IEnumerator? showContinueButtonRoutine;

    public void AssignPlayerToTeam(UILobbyPlayer player, bool playSound) { }

    private void CheckWhoIsOnWhichTeam() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Enable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Disable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleBotTeams() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckIfAllPlayersAreOnATeam() { }
}

public class UIPlayer : MonoBehaviour
{
    public int playerID;
    public Character? character;
    public int team;
    public Rewired.Player? rewiredPlayer;
    protected UnityEngine.UI.Image? circle;

    private void SetCharacterModel(Character? character) => this.character = character;
}

public class UILobbyPlayer : UIPlayer
{
    public enum ReadyState { NotConnected = 0, Joining = 1, Unready = 2, Ready = 3 }
    public enum InputDevice { None, Keyboard, Gamepad }

    public ReadyState readyState;
    public PlayerType playerType;
    public InputDevice inputDevice;
    public UICharacterGridCell? currentGridCell;
    public Sprite? circleSpriteFilled;
    public Sprite? circleSpriteDashed;
    public UIHatNavigation? hatNavigation;

    public void SetupUIPlayer(int index)
    {
        playerID = index;
        circle = transform.Find("Circle")?.GetComponent<UnityEngine.UI.Image>();
    }

    public void SetTeam(int team) => this.team = team;

    public void SelectClosestAvailableGridCell(UICharacterGridCell cell) => currentGridCell = cell;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReadyState(ReadyState newState, bool playSound = true) => readyState = newState;
}

public class UIHatNavigation : MonoBehaviour
{
    public void Hide() => gameObject.SetActive(false);
}

public class UICharacterGridCell : MonoBehaviour
{
    public Character? currentCharacter;
    public Character? altCharacter;
    public UnityEngine.UI.Image? background;
    public UnityEngine.UI.Image? sprite;
    public Color backgroundColorCharacter = Color.white;
}

public class UIPlayerIcon : MonoBehaviour
{
    public int playerID;
    public PlayerType playerType;
    public TMPro.TextMeshProUGUI? text;
    public Color color = Color.white;

    public void SetPlayer(int playerID, PlayerType playerType)
    {
        this.playerID = playerID;
        this.playerType = playerType;
    }

    public void SetColor(Color color) => this.color = color;

    public void SetActive(bool active) => gameObject.SetActive(active);
}

public class UIScoreRow : MonoBehaviour
{
    public UIPlayerIcon? playerIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCharacter(int playerID) { }
}

public class UIArrow : MonoBehaviour { }

public class UIHelperText : MonoBehaviour { }

public class UIHelperApplyChanges : MonoBehaviour { }

public class UILoadingOverlay : MonoBehaviour
{
    public GameObject? spinner;
}

public class UIButton : UnityEngine.UI.Button { }

public class UISliderButton : UnityEngine.UI.Selectable
{
    public class SlideButtonEvent : UnityEngine.Events.UnityEvent<int> { }

    public UIArrow? leftArrow;
    public UIArrow? rightArrow;
    public TMPro.TextMeshProUGUI? text;
    public string[] rawStringMap = new string[0];
    public int minValue;
    public int maxValue;
    public int value;
    public bool allowOnSubmit;
    public bool specialSubmitAction;
    public bool playSliderSFX;
    public SlideButtonEvent? OnValueChanged;
    public SlideButtonEvent? OnSubmitEvent;

    public void SetValue(int newValue, bool notify)
    {
        value = Mathf.Clamp(newValue, minValue, maxValue);
        if (notify) OnValueChanged?.Invoke(value);
    }
}

public class UISliderButtonNoLocalization : UISliderButton { }

public class ButtonPrompt : MonoBehaviour
{
    public UnityEngine.UI.Image? glyph;
    public GameObject? key;
    public TMPro.TextMeshProUGUI? keyText;
    public string action = "";

    public void Init(Rewired.Player? player, string action) => this.action = action;
}

public class ColorManager : Singleton<ColorManager>
{
    public Color GetTeamBackgroundColor(int team) => Color.white;
}

public struct HSBColor
{
    public float h, s, b, a;

    public static HSBColor FromColor(Color color)
    {
        float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        float min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        float d = max - min;
        float h = 0f;
        if (d > 0f)
        {
            if (max == color.r) h = ((color.g - color.b) / d + 6f) % 6f;
            else if (max == color.g) h = (color.b - color.r) / d + 2f;
            else h = (color.r - color.g) / d + 4f;
            h /= 6f;
        }
        return new HSBColor { h = h, s = max > 0f ? d / max : 0f, b = max, a = color.a };
    }

    public static Color ToColor(HSBColor hsb)
    {
        float c = hsb.b * hsb.s;
        float hp = (hsb.h % 1f + 1f) % 1f * 6f;
        float x = c * (1f - System.Math.Abs(hp % 2f - 1f));
        float m = hsb.b - c;
        (float r, float g, float bl) = hp < 1f ? (c, x, 0f) : hp < 2f ? (x, c, 0f) : hp < 3f ? (0f, c, x)
            : hp < 4f ? (0f, x, c) : hp < 5f ? (x, 0f, c) : (c, 0f, x);
        return new Color(r + m, g + m, bl + m, hsb.a);
    }
}
