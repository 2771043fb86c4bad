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
        UIMenuMain main = AddMenu<UIMenuMain>(UIMenuBase.MenuType.Main, "MAIN MENU");
        Button(main.transform, "Wrapper/Content/BTN_Play", "PLAY").onClick.AddListener(main.UIResponse_Start);

        UIMenuBase options = AddMenu<UIMenuBase>(UIMenuBase.MenuType.Options, "OPTIONS");
        Transform optionsList = Node(options.transform, "Wrapper/OptionsHome/Scroll View/Viewport/Content");
        UISliderButtonNoLocalization pill = Node(optionsList, "ROW/SliderPill").gameObject.AddComponent<UISliderButtonNoLocalization>();
        pill.gameObject.AddComponent<UnityEngine.UI.Image>();
        pill.gameObject.AddComponent<UIHelperText>();
        pill.text = Text(pill.transform, "Text", "");
        pill.leftArrow = Node(pill.transform, "ARW_Left").gameObject.AddComponent<UIArrow>();
        pill.rightArrow = Node(pill.transform, "ARW_Right").gameObject.AddComponent<UIArrow>();

        UIMenuLobby lobby = AddMenu<UIMenuLobby>(UIMenuBase.MenuType.Lobby, "LOBBY");
        lobby.headerTitle = lobby.transform.Find("Wrapper/Header/Title")!.GetComponent<TMPro.TextMeshProUGUI>();
        // The character grid: one cell per character of the game, each holding the character's model
        // (inactive) that a row showing it copies. Without a character list the game gets eight.
        GameManager? game = Singleton<GameManager>.Instance;
        Character[] characters = game != null && game.characters.Length > 0 ? game.characters : new Character[8];
        if (game != null) game.characters = characters;
        lobby.characterGridCells = new UICharacterGridCell[characters.Length];
        for (int i = 0; i < characters.Length; i++)
        {
            UICharacterGridCell cell = Node(lobby.transform, "Wrapper/Grid/Cell" + i).gameObject.AddComponent<UICharacterGridCell>();
            cell.background = cell.gameObject.AddComponent<UnityEngine.UI.Image>();
            cell.sprite = Node(cell.transform, "Sprite").gameObject.AddComponent<UnityEngine.UI.Image>();
            if (characters[i] == null)
            {
                Transform model = Node(cell.transform, "Character");
                model.gameObject.SetActive(false);
                characters[i] = model.gameObject.AddComponent<Character>();
                characters[i].characterType = (CharacterType)i;
                characters[i].anim = model.gameObject.AddComponent<Animator>();
                characters[i].Color = HSBColor.ToColor(new HSBColor { h = i / 8f, s = 0.6f, b = 0.9f, a = 1f });
                characters[i].lobbySpriteHappy = new Sprite { name = "Happy" + i };
            }
            cell.currentCharacter = characters[i];
            lobby.characterGridCells[i] = cell;
        }
        Transform rows = Node(lobby.transform, "Wrapper/Content");
        var filled = new Sprite { name = "CircleFilled" };
        var dashed = new Sprite { name = "CircleDashed" };
        lobby.uiPlayers = new UILobbyPlayer[4];
        for (int i = 0; i < lobby.uiPlayers.Length; i++)
        {
            UILobbyPlayer row = Node(rows, "UIPlayer" + i).gameObject.AddComponent<UILobbyPlayer>();
            Node(row.transform, "Circle").gameObject.AddComponent<UnityEngine.UI.Image>().sprite = dashed;
            row.circleSpriteFilled = filled;
            row.circleSpriteDashed = dashed;
            row.SetupUIPlayer(i);
            Node(row.transform, "Icon").gameObject.AddComponent<UIPlayerIcon>().SetPlayer(i, PlayerType.Human);
            lobby.uiPlayers[i] = row;
        }

        // The match settings wizard: here only its teams module, whose CONTINUE goes on to the fight.
        UIMenuMatchSettings settings = AddMenu<UIMenuMatchSettings>(UIMenuBase.MenuType.MatchSettings, "MATCH SETTINGS");
        Transform teamsNode = Node(settings.transform, "Wrapper/Content/TeamsModule");
        teamsNode.gameObject.SetActive(false);
        UIMatchSettingTeamsModule teams = teamsNode.gameObject.AddComponent<UIMatchSettingTeamsModule>();
        UnityEngine.UI.Button teamsContinue = Button(teamsNode, "BTN_Continue", "CONTINUE");
        teamsContinue.onClick.AddListener(settings.UIResponse_Fight);
        teams.continueButton = teamsContinue.gameObject;
        teams.continueButton.SetActive(false);
        settings.teamsModule = teams;

        Button(lobby.transform, "Wrapper/Footer/BTN_Start", "START").onClick.AddListener(() =>
        {
            if (lobby.AreAllPlayersReady() && !lobby.AreMoreBotsRequired()) PushMenu(settings, true);
        });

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
        UnityEngine.UI.Button roundEndQuit = Button(roundEnd.transform, "Wrapper/Footer/BTN_Quit", "QUIT");
        roundEndQuit.onClick.AddListener(roundEnd.UIResponse_Quit);
        roundEnd.quitButton = roundEndQuit.gameObject;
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
        var go = new GameObject(menuType + "Menu", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        T menu = go.AddComponent<T>();
        menu.MenuID = menuType;
        go.AddComponent<CanvasGroup>();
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
                child = new GameObject(name, typeof(RectTransform)).transform;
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

    // An overlay menu, while open, is the current menu over the stack.
    public UIMenuBase? GetCurrentMenu() => overlayMenus.Count > 0 ? overlayMenus[^1] : StackTop();

    private UIMenuBase? StackTop() => menuStack.Count > 0 ? menuStack.Peek() : null;

    public void PushMenu(UIMenuBase menu, bool animate)
    {
        StackTop()?.gameObject.SetActive(false);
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
        StackTop()?.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddOverlayMenu(UIMenuBase menu)
    {
        overlayMenus.Remove(menu);
        overlayMenus.Add(menu);
        menu.gameObject.SetActive(true);
        menu.Init();
    }

    internal bool IsOverlay(UIMenuBase menu) => overlayMenus.Contains(menu);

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

    // The match is over: its players go, the main menu shows.
    public void QuitMatch()
    {
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm != null)
        {
            gm.StopAllCoroutines();
            foreach (Player player in gm.players) if (player != null) Destroy(player.gameObject);
            gm.players.Clear();
        }
        while (menuStack.Count > 0) PopMenu(false);
        UIMenuBase? main = GetMenu(UIMenuBase.MenuType.Main);
        if (main != null) PushMenu(main, false);
    }

    // The match starts (or starts over): a Player per ready lobby row, the playlist, then the first round.
    public IEnumerator WaitForMatchStartThenClose(UIMenuBase? menuAfter, bool fadeOut)
    {
        while (menuStack.Count > 0) PopMenu(false);
        if (menuAfter != null) PushMenu(menuAfter, false);
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm == null || GetMenu(UIMenuBase.MenuType.Lobby) is not UIMenuLobby lobby) yield break;
        foreach (Player old in gm.players) if (old != null) Destroy(old.gameObject);
        gm.players.Clear();
        gm.matchScores.Clear();
        gm.matchWinners.Clear();
        gm.roundNumber = 0;
        foreach (UILobbyPlayer row in lobby.uiPlayers)
            if (row.readyState == UILobbyPlayer.ReadyState.Ready) gm.CreatePlayer(row);
        Singleton<LevelManager>.Instance?.BuildMatchPlaylist();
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

    public void UIResponse_Close()
    {
        UIManager? ui = Singleton<UIManager>.Instance;
        if (ui == null) return;
        if (ui.IsOverlay(this)) ui.RemoveOverlayMenu(this);
        else ui.PopMenu(true);
    }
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

    private void Awake() => canvasGroup = GetComponent<CanvasGroup>();

    // The round's results, with the menu's buttons.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init()
    {
        continueButton?.gameObject.SetActive(true);
        replayButton?.gameObject.SetActive(true);
        quitButton?.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Quit() => Singleton<UIManager>.Instance?.QuitMatch();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Continue() => StartCoroutine(ContinueToNextRound());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ContinueToNextRound()
    {
        Singleton<UIManager>.Instance?.PopMenu(true);
        Singleton<GameManager>.Instance?.PrepareRound();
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

    // The match's results: the awards are given as the screen opens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init() => Singleton<GameManager>.Instance?.GiveAwardsToPlayers();

    public void SetBackgroundTexture(Texture? texture) => backgroundTexture = texture;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Quit() => Singleton<UIManager>.Instance?.QuitMatch();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Rematch()
    {
        UIManager? ui = Singleton<UIManager>.Instance;
        ui?.StartCoroutine(ui.WaitForMatchStartThenClose(null, true));
    }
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
    internal UIMatchSettingTeamsModule? teamsModule;
    private UIMatchSettingModule? currentMatchSettingModule;

    public UIMatchSettingModule? GetCurrentMatchSettingModule() => currentMatchSettingModule;

    // The wizard opens on its first module.
    public override void Init() => GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Teams);

    private void GoToMatchSettingModule(UIMatchSettingModule.MatchSetting setting)
    {
        currentMatchSettingModule?.Disable();
        currentMatchSettingModule = setting == UIMatchSettingModule.MatchSetting.Teams ? teamsModule : null;
        currentMatchSettingModule?.Enable();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIResponse_Fight() { }

    // The wizard's input: Escape steps back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Singleton<UIManager>.Instance?.GetCurrentMenu() == this && Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Escape))
            GoToPreviousSetting();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToLobby()
    {
        currentMatchSettingModule?.Disable();
        currentMatchSettingModule = null;
        UIManager? ui = Singleton<UIManager>.Instance;
        if (ui != null && ui.GetCurrentMenu() == this) ui.PopMenu(true);
    }

    // The teams module is the first: a step back from it is back to the lobby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToPreviousSetting() => GoToLobby();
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

    // The lobby's input: Escape leaves it for the main menu, its players dropping out.
    private void Update()
    {
        UIManager? ui = Singleton<UIManager>.Instance;
        if (ui == null || ui.GetCurrentMenu() != this || !Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Escape)) return;
        ResetAllPlayers();
        ui.PopMenu(true);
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
    public bool AreAllPlayersReady() =>
        System.Array.Exists(uiPlayers, p => p.readyState == UILobbyPlayer.ReadyState.Ready)
        && !System.Array.Exists(uiPlayers, p => p.readyState == UILobbyPlayer.ReadyState.Unready);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreMoreBotsRequired() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreAllPlayersOnATeam() =>
        System.Array.TrueForAll(uiPlayers, p => p.readyState == UILobbyPlayer.ReadyState.NotConnected || p.team != 0);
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
    private readonly List<UILobbyPlayer> placed = new();

    // Places a player under its team's column (team 0: unassigned).
    public void AssignPlayerToTeam(UILobbyPlayer player, bool playSound)
    {
        if (!placed.Contains(player)) placed.Add(player);
    }

    private void CheckWhoIsOnWhichTeam()
    {
        placed.Clear();
        UIMenuLobby? lobby = Singleton<UIManager>.Instance?.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
        if (lobby == null) return;
        foreach (UILobbyPlayer p in lobby.uiPlayers)
            if (p.readyState != UILobbyPlayer.ReadyState.NotConnected) AssignPlayerToTeam(p, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Enable()
    {
        gameObject.SetActive(true);
        CheckWhoIsOnWhichTeam();
        CheckIfAllPlayersAreOnATeam();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Disable()
    {
        if (showContinueButtonRoutine != null) StopCoroutine(showContinueButtonRoutine);
        continueButton?.SetActive(false);
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleBotTeams() { }

    // CONTINUE shows (a frame later) once everyone is on a team.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckIfAllPlayersAreOnATeam()
    {
        UIMenuLobby? lobby = Singleton<UIManager>.Instance?.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
        bool all = lobby != null && lobby.AreAllPlayersOnATeam();
        if (!all || !gameObject.activeInHierarchy)
        {
            continueButton?.SetActive(false);
            return;
        }
        showContinueButtonRoutine = ShowContinueButton();
        StartCoroutine(showContinueButtonRoutine);
    }

    private IEnumerator ShowContinueButton()
    {
        yield return null;
        continueButton?.SetActive(true);
    }
}

public class UIPlayer : MonoBehaviour
{
    public int playerID;
    public Character? character;
    public int team;
    public Rewired.Player? rewiredPlayer;
    protected UnityEngine.UI.Image? circle;

    // The row shows its own copy of the character's model.
    protected void SetCharacterModel(Character? character)
    {
        if (this.character != null) Destroy(this.character.gameObject);
        this.character = character != null ? Instantiate(character, transform, false) : null;
        if (this.character != null)
        {
            this.character.name = "Model";
            this.character.gameObject.SetActive(true);
        }
    }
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

    // Moves onto the cell, or the nearest one in the grid that is available.
    public void SelectClosestAvailableGridCell(UICharacterGridCell cell)
    {
        UIMenuLobby? lobby = Singleton<UIManager>.Instance?.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
        UICharacterGridCell[] cells = lobby != null ? lobby.characterGridCells : new UICharacterGridCell[0];
        int start = System.Array.IndexOf(cells, cell);
        if (start < 0) return;
        for (int d = 0; d < cells.Length; d++)
            foreach (int i in new[] { start - d, start + d })
                if (i >= 0 && i < cells.Length && lobby!.IsGridCellAvailable(cells[i]))
                {
                    if (currentGridCell != cells[i]) SetCharacterModel(cells[i].currentCharacter);
                    currentGridCell = cells[i];
                    return;
                }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReadyState(ReadyState newState, bool playSound = true)
    {
        readyState = newState;
        if (circle != null) circle.sprite = newState == ReadyState.Ready ? circleSpriteFilled : circleSpriteDashed;
    }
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
