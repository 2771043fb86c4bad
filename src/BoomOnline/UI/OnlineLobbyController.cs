using System;
using System.Collections;
using System.Collections.Generic;
using BoomOnline.Slots;
using DG.Tweening;
using I2.Loc;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.UI
{
    /// <summary>
    /// Owns the online UI layered onto the stock menus: the PLAY ONLINE /
    /// ROOM overlay (O key or gamepad Start), the room-code entry, the lobby
    /// hint with the room code, remote slot clones mirrored from the roster,
    /// the readiness gate, and the client following the host onto the
    /// team-select screen.
    /// </summary>
    internal sealed class OnlineLobbyController : MonoBehaviour
    {
        private const KeyCode ToggleKey = KeyCode.O;
        private const UIMenuBase.MenuType MainMenuType = (UIMenuBase.MenuType)1;
        private const UIMenuBase.MenuType LobbyMenuType = (UIMenuBase.MenuType)3;
        private const UIMenuBase.MenuType MatchSettingsMenuType = (UIMenuBase.MenuType)4;
        private const UILobbyPlayer.ReadyState ReadyStateJoined = (UILobbyPlayer.ReadyState)2;
        private const UILobbyPlayer.ReadyState ReadyStateReady = (UILobbyPlayer.ReadyState)3;
        private const UILobbyPlayer.InputDevice NoInputDevice = (UILobbyPlayer.InputDevice)0;
        private const PlayerType HumanPlayer = (PlayerType)0;
        private const PlayerType BotPlayer = (PlayerType)1;
        private const UIMatchSettingModule.MatchSetting TeamsSetting = (UIMatchSettingModule.MatchSetting)1;
        private OnlineHud _hud;

        /// <summary>True when `characterType` is held by a READY slot owned
        /// by another machine.</summary>
        internal static bool IsCharacterRemoteClaimed(int characterType)
        {
            var session = Net;
            // Offline or no session: the stock rule stands and no character counts as claimed by
            // another machine.
            if (session == null || session.Role == NetRole.Offline) return false;
            var roster = session.Roster;
            if (roster == null) return false;
            var slots = roster.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                var s = slots[i];
                // Only READY slots claim a character, so a remote player still browsing does not
                // block anyone; slots owned by this machine never count against it.
                if (s.Ready && s.Character == characterType && !roster.IsSlotMine(s.GlobalIndex))
                    return true;
            }
            return false;
        }

        /// <summary>In a networked lobby only the host may start, and only
        /// once every roster slot is ready.</summary>
        internal static void GateAllPlayersReady(ref bool result)
        {
            // Harmony-style postfix shape: `result` already holds the stock answer and is only
            // narrowed here, never widened.
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return;
            // A client is never allowed to start, whatever its own players' readiness says.
            if (session.Role != NetRole.Host)
            {
                result = false;
                return;
            }
            // If the stock check already failed (local players not ready) there is no need to scan
            // the roster.
            if (!result) return;
            result = AllRosterReady(session.Roster);
        }

        private static bool AllRosterReady(RosterManager roster)
        {
            // A missing or empty roster is treated as not ready, so start stays held rather than
            // opening on an unknown room.
            if (roster == null) return false;
            var slots = roster.Slots;
            if (slots.Count == 0) return false;
            for (int i = 0; i < slots.Count; i++)
                if (!slots[i].Ready) return false;
            return true;
        }

        /// <summary>Bots are only required while the whole room has at most
        /// one ready slot; clients never ask for bots.</summary>
        internal static void GateMoreBotsRequired(UIMenuLobby lobby, ref bool result)
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return;
            // Clients never ask for bots; bots belong to the host.
            if (session.Role != NetRole.Host)
            {
                result = false;
                return;
            }
            var roster = session.Roster;
            // Without a roster the stock answer is left untouched.
            if (roster == null) return;
            int ready = 0;
            var slots = roster.Slots;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].Ready) ready++;
            // Counts ready slots across the whole room, not just this machine: two ready players
            // anywhere (for example one local, one remote) are enough to play without bots.
            result = ready <= 1;
        }

        /// <summary>Bots belong to the host; a client never drives bot rows.</summary>
        internal static bool AllowBotControls()
        {
            var session = Net;
            // Offline and host both keep stock bot controls; only a client loses them.
            return session == null || session.Role != NetRole.Client;
        }

        /// <summary>The free-seat condition reads the session's slot cap.</summary>
        internal static bool RoomHasFreeSeat()
        {
            var session = Net;
            // Offline there is no session cap, so the stock free-seat logic decides.
            if (session == null || session.Role == NetRole.Offline) return true;
            var roster = session.Roster;
            // A missing roster counts as having room, so the stock condition is not blocked before
            // the roster exists.
            return roster == null || roster.Slots.Count < session.MaxSlots;
        }

        /// <summary>Vacant session seats, or -1 when not in a room.</summary>
        internal static int RoomFreeSeats()
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return -1;
            var roster = session.Roster;
            if (roster == null) return -1;
            // Clamped at 0 so a roster larger than the cap never reports a negative count; -1 is
            // kept only for "not in a room".
            int free = session.MaxSlots - roster.Slots.Count;
            if (free <= 0) return 0;
            return free;
        }

        /// <summary>Every roster slot must be on a team.</summary>
        internal static void GateAllPlayersOnATeam(ref bool result)
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return;
            // Only narrows an already-true result; the stock check keeps its own failures.
            if (!result) return;
            var roster = session.Roster;
            // A missing or empty roster fails the gate so the teams step cannot finish on an
            // unknown room.
            if (roster == null)
            {
                result = false;
                return;
            }
            var slots = roster.Slots;
            if (slots.Count == 0)
            {
                result = false;
                return;
            }
            for (int i = 0; i < slots.Count; i++)
            {
                // Team 0 means unassigned; one unteamed slot anywhere in the room holds the gate.
                if (slots[i].Team == 0)
                {
                    result = false;
                    return;
                }
            }
        }

        /// <summary>No new local players join while the room is in the
        /// match-settings flow.</summary>
        internal static bool AllowLobbyJoin()
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return true;
            // While the room is in the match-settings flow, a local join would add a slot the
            // other machines have already moved past.
            return !session.RoomFlowOpen;
        }

        /// <summary>Clients never drive the match-settings wizard; the host
        /// pauses it while the overlay is open.</summary>
        internal static bool AllowWizardUpdate()
        {
            var session = Net;
            if (session == null) return true;
            // Only the host advances the wizard; a client just mirrors the host's screen.
            if (session.Role == NetRole.Client) return false;
            // The host's wizard is paused while the room overlay has input, so menu navigation
            // does not leak into the wizard.
            return _instance == null || !_instance.IsMenuOpen;
        }

        internal static void OnTeamsModuleEnabled(UIMatchSettingTeamsModule module)
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return;
            // Tells the other machines the host reached team select; a client receiving this runs
            // the same call, which the session is expected to handle by role.
            session.AnnounceTeamsScreen(true);
            if (_instance != null)
            {
                _instance._teamsModule = module;
                // Remembers the live module and asks for a repaint next frame, so remote clones
                // are placed on their teams once the module is up.
                _instance._teamsRepaintPending = true;
            }
        }

        internal static void OnTeamsModuleDisabled(UIMatchSettingTeamsModule module)
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return;
            // Only clears the module it was told about, so a disable from a different module
            // instance does not drop the current one.
            if (_instance != null && ReferenceEquals(_instance._teamsModule, module))
            {
                _instance._teamsModule = null;
                _instance._teamsRepaintPending = false;
            }
        }

        internal static void OnWizardMaybeClosed()
        {
            var session = Net;
            if (session == null || session.Role != NetRole.Host) return;
            var ui = Singleton<UIManager>.Instance;
            // Announce "teams closed" only once the wizard is fully off the stack, not on every
            // module change inside it.
            if (ui == null || IsWizardOnStack(ui)) return;
            session.AnnounceTeamsScreen(false);
        }

        /// <summary>A client never gets the teams module's CONTINUE button.</summary>
        internal static void SuppressClientContinue(UIMatchSettingTeamsModule module)
        {
            var session = Net;
            // Only a client loses CONTINUE; on the host the stock button stays.
            if (session == null || session.Role != NetRole.Client || module == null) return;
            // Lazy reflection lookup of a private field, cached across calls; if the field is not
            // found the coroutine is simply not stopped and only the button is hidden.
            if (_showContinueRoutineField == null)
                _showContinueRoutineField = typeof(UIMatchSettingTeamsModule).GetField("showContinueButtonRoutine",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var routine = _showContinueRoutineField != null
                ? _showContinueRoutineField.GetValue(module) as IEnumerator
                : null;
            // Stops the pending show-routine first, otherwise it could re-activate the button
            // after it is hidden below.
            if (routine != null) module.StopCoroutine(routine);
            if (module.continueButton != null) module.continueButton.SetActive(false);
        }

        /// <summary>
        /// Null whenever the plugin or its session is not up; every caller treats null as offline.
        /// </summary>
        private static Session Net => Plugin.Instance != null ? Plugin.Instance.Session : null;

        // ---- wizard-room tracking ----
        private readonly Dictionary<int, string> _wizardRoomMachines =
            new Dictionary<int, string>();
        /// <summary>
        /// Reused each frame to collect vanished machine ids without allocating.
        /// </summary>
        private readonly List<int> _wizardVanishBuf = new List<int>();
        private static System.Reflection.FieldInfo _showContinueRoutineField;
        private static OnlineLobbyController _instance;
        private static System.Reflection.FieldInfo _menuStackField;
        private bool _lobbyWasOnStack;
        // ---- team-select mirror: client follows the host onto the
        // stock team screen, and teams painted by the host show
        // on the client (stock UIMatchSettingTeamsModule reused) ----
        private UIMatchSettingTeamsModule _teamsModule;
        private bool _teamsRepaintPending;
        private bool _teamsShowPending;
        private bool _teamsHidePending;
        private bool _clientTeamsPushed;
        private TMP_Text _teamsWaitLabel;
        private RosterManager _rosterSubscribed;
        // true while the machines present during the settings flow are tracked.
        private bool _wizardRoomTracking;
        private static System.Reflection.FieldInfo _currentModuleField;
        private static System.Reflection.MethodInfo _goToModuleMethod;
        private static System.Reflection.MethodInfo _checkWhoMethod;
        private static System.Reflection.MethodInfo _checkPlacedMethod;
        private bool _sessionHooked;
        private bool _rejoinWaitNoticed;
        private OnlineNoticeMenu _notice;
        /// <summary>
        /// Time the accepted invite was recorded, or -1 when no invite is waiting to push the main
        /// menu into the lobby.
        /// </summary>
        private float _pendingInvitePlaySince = -1f;

        // ---- room-removal / link-loss notices ----
        private readonly Dictionary<int, bool> _machineLinkSeen =
            new Dictionary<int, bool>();

        // ---- the overlay menu ----
        private OnlineRoomMenu _menu;
        private OnlineCodeEntryMenu _codeMenu;
        private bool _menuCloseNextFrame;
        private GameObject _selectionBeforeMenu;
        private const string OfflineMenuTitle = "PLAY ONLINE";
        private string _presentedTitle;
        private bool _presentedInviteRow;
        private readonly List<OnlineRoomMenu.Row> _rowBuf = new List<OnlineRoomMenu.Row>();
        private readonly List<int> _kickIds = new List<int>();
        private readonly List<string> _kickNames = new List<string>();

        // ---- lobby hint and room code ----
        private GameObject _onlineHintGo;
        private ButtonPrompt _onlineHintPrompt;
        private TMP_Text _lobbyCodeText;
        /// <summary>
        /// Identifies which glyph (keyboard or a specific pad) the hint shows; int.MinValue forces
        /// the next DriveHintGlyph to redraw.
        /// </summary>
        private int _hintGlyphSig = int.MinValue;

        // ---- local lobby → roster mirror ----
        private SlotSnap[] _slotCache;
        private bool _wasNetworkedMatch;
        /// <summary>
        /// Frames to wait before re-creating remote clones after a match, giving the lobby time to
        /// rebuild its own rows.
        /// </summary>
        private int _renderHoldFrames;

        // ---- waiting state: local players ready, host decides when to go ----
        private bool _hostGlobalReady;   // host's belief: are all roster slots ready
        private bool _gateRefreshPending;
        private const string WaitingHeaderText = "WAITING FOR HOST...";
        private bool _headerSwapped;
        private TMP_Text[] _headerTexts;
        private string[] _headerStockTexts;
        // The header is I2-localized — Localize rewrites the text, so the
        // localizers are disabled for the swap (and re-enabled on restore).
        private Localize[] _headerLocalizers;
        private bool _fallbackBannerShown;

        private static System.Reflection.MethodInfo _setCharacterModel;
        private static System.Reflection.FieldInfo _circleField;

        // ---- remote slot clones ----
        // For each remote global slot, a cloned UILobbyPlayer shows the
        // character chosen on that slot. The clone is display only: it has
        // no input device, no rewired player and no grid cell.
        private readonly Dictionary<int, RemoteSlot> _remoteSlots =
            new Dictionary<int, RemoteSlot>();
        private readonly List<int> _remoteSweep = new List<int>();
        private bool _capturedStock;
        /// <summary>
        /// Stock sibling order and badge id of each local row, captured once so the row can be put
        /// back when online display ends.
        /// </summary>
        private readonly Dictionary<UILobbyPlayer, int> _origSibling = new Dictionary<UILobbyPlayer, int>();
        private readonly Dictionary<UILobbyPlayer, int> _origBadge = new Dictionary<UILobbyPlayer, int>();
        private readonly List<KeyValuePair<UILobbyPlayer, int>> _restoreBuf = new List<KeyValuePair<UILobbyPlayer, int>>();
        private readonly Dictionary<int, PresenceSlot> _presenceSlots = new Dictionary<int, PresenceSlot>();
        private readonly List<int> _presenceSweep = new List<int>();
        private readonly Dictionary<UICharacterGridCell, CellVisual> _tinted = new Dictionary<UICharacterGridCell, CellVisual>();
        private readonly List<UICharacterGridCell> _tintSweep = new List<UICharacterGridCell>();
        private TMP_FontAsset _font;

        // ---- "SEARCHING..." spot shown while the room is looking for players ----
        private UILobbyPlayer _searchSlot;

        private sealed class RemoteSlot
        {
            public UILobbyPlayer Clone;
            public int Character = -1;
            /// <summary>
            /// Cached last-applied values per clone so each frame only touches the UI when the
            /// roster actually changed.
            /// </summary>
            public int Hat = -1;          // last rendered HatType (-1 = none)
            public bool ColorsValid;
            public Color BorderColor;
            public Color CircleCharacter;
            public Color CircleNeutral;
            public bool NeutralCaptured;
            /// <summary>
            /// AppliedReady is reset to -1 whenever the character model changes, forcing colors and
            /// animation to be reapplied on the new model.
            /// </summary>
            public int AppliedReady = -1; // -1 unapplied, else ready flag
            public int AppliedTeam = -1;  // -1 unapplied, else last rendered team
        }

        private sealed class PresenceSlot
        {
            public UILobbyPlayer Clone;
        }

        private struct CellVisual
        {
            public Color Bg;
            public Sprite Sprite;
            public Color SpriteColor;
        }

        private struct SlotSnap
        {
            public bool Active;
            public bool Bot;
            public int Character;
            public int Hat;
            public int Team;
            public bool Ready;
            public string Name;
        }

        private void Awake()
        {
            _instance = this;
            // Keeps a static handle so the static gates and hooks can reach per-instance state;
            // the last controller awaked wins.
            _hud = gameObject.AddComponent<OnlineHud>();
        }

        private void OnDestroy()
        {
            // Clones live under the stock lobby row, not under this object, so they must be
            // destroyed explicitly.
            ClearRemoteSlots();
        }

        private void Update()
        {
            // Rewired input is read below; until it is ready nothing here can run.
            if (!ReInput.isReady) return;
            var ui = Singleton<UIManager>.Instance;
            if (ui == null) return;
            // The close is deferred one frame so the same button press that closed the overlay is
            // not also seen by the menu underneath.
            if (_menuCloseNextFrame) CloseMenu(ui);
            InvitePlayTick(ui);
            var lobby = StackTop(ui) as UIMenuLobby;
            bool inLobby = lobby != null;
            var session = Net;
            // Session events are hooked once per controller; the session itself is assumed to last
            // for the controller's life.
            if (session != null && !_sessionHooked)
            {
                session.KickedByHost += OnKickedByHost;
                session.HostLinkLost += OnHostLinkLost;
                session.RoomClosedByHost += OnRoomClosed;
                session.TeamsScreen += OnTeamsScreenCue;
                session.RoleChanged += OnRoleChangedUi;
                session.Room.InviteJoinResolved += OnInviteJoinResolved;
                _sessionHooked = true;
            }
            var roster = session != null ? session.Roster : null;
            // A new roster object gets its own subscription; the old roster's handler is not
            // removed.
            if (roster != null && roster != _rosterSubscribed)
            {
                roster.Changed += OnRosterChangedForTeams;
                _rosterSubscribed = roster;
            }
            bool online = session != null && session.Role != NetRole.Offline;
            // Back in local mode: drop every online overlay, cache and clone so nothing from the
            // old room shows.
            if (!online)
            {
                _slotCache = null;
                _machineLinkSeen.Clear();
                ClearWaitingForHost();
                RejoinLimbo.Dismiss(ui);
                if (IsMenuOpen && _presentedTitle != OfflineMenuTitle) CloseMenu(ui);
                CloseClientTeams(ui);
            }
            else
            {
                NoticeDroppedMachines(session);
            }
            bool lobbyOnStack = IsLobbyOnStack(ui);
            // Leaving the lobby outside a match means leaving the room: a host closes it, a client
            // leaves it.
            if (online && _lobbyWasOnStack && !lobbyOnStack && !IsNetworkedMatch)
            {
                session.LeaveAnnounced();
                _hud.Toast("LOCAL MODE");
                UiPlugin.Log?.LogInfo(session.Role == NetRole.Host
                    ? "[Online] host left the lobby — closing the room"
                    : "[Online] left the lobby — leaving the room");
            }
            _lobbyWasOnStack = online && lobbyOnStack;
            bool preMatch = online && !IsNetworkedMatch;
            // Just came back from a match to the lobby: the cache is wiped so every local slot is
            // re-requested, and clone rendering is held for 5 frames.
            if (_wasNetworkedMatch && preMatch)
            {
                _slotCache = null;
                ClearRemoteSlots();
                _renderHoldFrames = 5;
                RewindUiPlayersRow(ui);
            }
            _wasNetworkedMatch = online && IsNetworkedMatch;
            if (preMatch && inLobby)
            {
                if (_renderHoldFrames > 0) _renderHoldFrames--;
                else RenderRemoteSlots(lobby, session.Roster);
            }
            else if (!(preMatch && lobbyOnStack))
            {
                ClearRemoteSlots();
                ClearWaitingForHost();
            }
            // Room flow means the wizard sits on top of the lobby before a match; it drives both
            // the host's join refusal and the cue to clients.
            bool roomFlow = preMatch && !inLobby && lobbyOnStack && StackTop(ui) is UIMenuMatchSettings;
            if (session != null)
            {
                // While the room is in the settings flow the host refuses new machines, whose
                // slots would not match the teams already chosen.
                if (session.Role == NetRole.Host && session.Roster != null)
                    session.Roster.RefuseNewMachines = roomFlow;
                session.AnnounceRoomFlow(roomFlow);
            }
            WatchRoomDuringWizard(ui, session, roomFlow);
            if (IsMenuOpen)
            {
                HideFallbackBanner();
                // The overlay is only valid over the lobby or the wizard; anywhere else it is
                // closed.
                if (!inLobby && !roomFlow)
                {
                    CloseMenu(ui);
                }
                else
                {
                    WatchRoomTitle(session);
                    UpdateMenuInput(ui);
                }
            }
            // The code entry is only meaningful in the lobby; leaving closes it.
            if (IsCodeMenuOpen && !inLobby) CloseCodeMenu(ui);
            if (preMatch && lobbyOnStack) TeamsFrame(ui, session, inLobby);
            // Toggle is ignored while the code entry is open, so typing O into a code does not
            // open or close the room overlay.
            if (!IsCodeMenuOpen && TogglePressed() && session != null)
            {
                if (IsMenuOpen)
                {
                    RequestCloseMenu();
                }
                else if (session.Role == NetRole.Offline)
                {
                    // Offline the overlay only opens from the lobby; online it also opens over the
                    // wizard.
                    if (inLobby) OpenMenu(ui);
                }
                else if (inLobby || roomFlow)
                {
                    OpenMenu(ui);
                }
            }
            if (inLobby && !IsMenuOpen && !IsCodeMenuOpen) RenderLobbyInfo(session, lobby);
            else HideLobbyInfo();
            // Everything below needs the lobby to be the top menu.
            if (!inLobby) return;
            if (preMatch)
            {
                MirrorLobbyToRoster(lobby, session.Roster);
                ReflectCharacterClaims(lobby, session.Roster);
                UpdateReadinessGateUi(lobby, session);
            }
        }

        private static Stack<UIMenuBase> MenuStack(UIManager ui)
        {
            // Reflection into the private menu stack, cached; a null result makes every stack
            // helper act as if nothing were on it.
            if (_menuStackField == null)
                _menuStackField = typeof(UIManager).GetField("menuStack",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return _menuStackField != null ? _menuStackField.GetValue(ui) as Stack<UIMenuBase> : null;
        }

        private static UIMenuBase StackTop(UIManager ui)
        {
            var stack = MenuStack(ui);
            if (stack == null || stack.Count <= 0) return null;
            return stack.Peek();
        }

        private static bool IsLobbyOnStack(UIManager ui)
        {
            var stack = MenuStack(ui);
            if (stack == null) return false;
            foreach (var menu in stack)
                if (menu is UIMenuLobby) return true;
            return false;
        }

        private static bool IsWizardOnStack(UIManager ui)
        {
            var stack = MenuStack(ui);
            if (stack == null) return false;
            foreach (var menu in stack)
                if (menu is UIMenuMatchSettings) return true;
            return false;
        }

        private static bool IsNetworkedMatch =>
            Plugin.Instance != null && Plugin.Instance.Adapter != null && Plugin.Instance.Adapter.IsNetworkedMatch;

        private void OnTeamsScreenCue(bool open)
        {
            if (open)
            {
                _teamsShowPending = true;
                _teamsHidePending = false;
                return;
            }
            _teamsHidePending = true;
            _teamsShowPending = false;
        }

        private void OnRoleChangedUi(NetRole role)
        {
            _gateRefreshPending = true;
            _hostGlobalReady = false;
        }

        private void OnRosterChangedForTeams()
        {
            _teamsRepaintPending = true;
        }

        private void TeamsFrame(UIManager ui, Session session, bool inLobby)
        {
            // If the wizard was closed by other means, the pushed flag is dropped so the next host
            // cue can push it again.
            if (_clientTeamsPushed && !IsWizardOnStack(ui)) _clientTeamsPushed = false;
            if (_teamsShowPending)
            {
                _teamsShowPending = false;
                // The client follows only from the lobby screen itself, so it never stacks a
                // second wizard or jumps out of another menu.
                if (session.Role == NetRole.Client && !_clientTeamsPushed && StackTop(ui) is UIMenuLobby)
                {
                    var wizard = ui.GetMenu(MatchSettingsMenuType) as UIMenuMatchSettings;
                    if (wizard != null)
                    {
                        // Pushed onto the lobby, not replacing it, so popping the wizard returns
                        // the client to the lobby.
                        ui.PushMenu(wizard, false);
                        GoToTeamsModule(wizard);
                        _clientTeamsPushed = true;
                        UiPlugin.Log?.LogInfo("[Online] following the host onto the team-select screen");
                    }
                }
            }
            if (_teamsHidePending)
            {
                _teamsHidePending = false;
                if (_clientTeamsPushed)
                {
                    _clientTeamsPushed = false;
                    CloseWizardCleanly(ui);
                    UiPlugin.Log?.LogInfo("[Online] host left the team-select screen — back to the lobby");
                }
            }
            if (_teamsModule != null && _teamsRepaintPending)
            {
                _teamsRepaintPending = false;
                TeamsRepaint(session.Roster);
            }
            // While the wizard covers the lobby, the lobby is still mirrored so team and ready
            // changes reach the roster.
            if (!inLobby)
            {
                var lobby = ui.GetMenu(LobbyMenuType) as UIMenuLobby;
                if (lobby != null) MirrorLobbyToRoster(lobby, session.Roster);
            }
            UpdateTeamsWaitLabel(session);
        }

        private void WatchRoomDuringWizard(UIManager ui, Session session, bool flowActive)
        {
            if (!flowActive)
            {
                _wizardRoomTracking = false;
                return;
            }
            var roster = session.Roster;
            if (roster == null) return;
            // First frame of the flow only records who is present; departures are judged against
            // this snapshot.
            if (!_wizardRoomTracking)
            {
                _wizardRoomTracking = true;
                _wizardRoomMachines.Clear();
                foreach (var m in roster.Machines) _wizardRoomMachines[m.MachineId] = m.Name;
                return;
            }
            _wizardVanishBuf.Clear();
            foreach (var kv in _wizardRoomMachines)
            {
                bool present = false;
                foreach (var m in roster.Machines)
                {
                    if (m.MachineId == kv.Key)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present) _wizardVanishBuf.Add(kv.Key);
            }
            if (_wizardVanishBuf.Count == 0) return;
            // Only the first departed machine is named, even if several left in the same frame.
            string name = _wizardRoomMachines.TryGetValue(_wizardVanishBuf[0], out var known) && !string.IsNullOrEmpty(known)
                ? known : "A PLAYER";
            // Departed machines are removed from the snapshot so each is reported once.
            for (int i = 0; i < _wizardVanishBuf.Count; i++) _wizardRoomMachines.Remove(_wizardVanishBuf[i]);
            ShowNotice(name.ToUpper() + " LEFT - BACK TO CHARACTER SELECT");
            UiPlugin.Log?.LogInfo("[Online] machine '" + name + "' left during the settings flow — room back to character select");
            // Only the host backs the room out of the wizard; clients follow via the teams-closed
            // cue sent by OnWizardMaybeClosed.
            if (session.Role == NetRole.Host)
            {
                CloseWizardCleanly(ui);
                OnWizardMaybeClosed();
            }
        }

        private void CloseClientTeams(UIManager ui)
        {
            // Pending cues are dropped so a stale show cannot push the wizard after the session
            // ended.
            _teamsShowPending = _teamsHidePending = false;
            if (!_clientTeamsPushed) return;
            _clientTeamsPushed = false;
            CloseWizardCleanly(ui);
            UiPlugin.Log?.LogInfo("[Online] teams screen closed (session ended)");
        }

        private static void CloseWizardCleanly(UIManager ui)
        {
            var wizard = StackTop(ui) as UIMenuMatchSettings;
            if (wizard == null) return;
            var module = wizard.GetCurrentMatchSettingModule();
            // The current module is disabled and the wizard's private current-module field cleared
            // before popping, so the wizard does not resume that module later.
            if (module != null) module.Disable();
            if (_currentModuleField == null)
                _currentModuleField = typeof(UIMenuMatchSettings).GetField("currentMatchSettingModule",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            _currentModuleField?.SetValue(wizard, null);
            // The wizard may have turned navigation events off; they are turned back on so the
            // lobby underneath responds to input.
            if (ui.eventSystem != null) ui.eventSystem.sendNavigationEvents = true;
            ui.PopMenu(true);
        }

        private static void GoToTeamsModule(UIMenuMatchSettings wizard)
        {
            if (wizard == null) return;
            if (_goToModuleMethod == null)
                _goToModuleMethod = typeof(UIMenuMatchSettings).GetMethod("GoToMatchSettingModule",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Jumps straight to the teams module through the wizard's private navigator, skipping
            // earlier settings steps on the client.
            _goToModuleMethod?.Invoke(wizard, new object[] { TeamsSetting });
        }

        private void TeamsRepaint(RosterManager roster)
        {
            var module = _teamsModule;
            if (module == null || roster == null) return;
            if (_checkWhoMethod == null)
                _checkWhoMethod = typeof(UIMatchSettingTeamsModule).GetMethod("CheckWhoIsOnWhichTeam",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (_checkPlacedMethod == null)
                _checkPlacedMethod = typeof(UIMatchSettingTeamsModule).GetMethod("CheckIfAllPlayersAreOnATeam",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Lets the stock module lay out local players first, then remote clones are assigned
            // on top of that layout.
            _checkWhoMethod?.Invoke(module, null);
            foreach (var slot in roster.Slots)
            {
                if (roster.IsSlotMine(slot.GlobalIndex)) continue;
                if (!_remoteSlots.TryGetValue(slot.GlobalIndex, out var rs) || rs.Clone == null) continue;
                // The clone's team is set before AssignPlayerToTeam, which places the clone by
                // that team.
                rs.Clone.SetTeam(slot.Team);
                module.AssignPlayerToTeam(rs.Clone, false);
                ApplyCloneTeamLook(rs, slot.Team, slot.Ready);
                rs.AppliedTeam = slot.Team;
            }
            // Re-runs the stock all-placed check so it counts the remote clones just added.
            _checkPlacedMethod?.Invoke(module, null);
        }

        private void UpdateTeamsWaitLabel(Session session)
        {
            if (session.Role != NetRole.Client || _teamsModule == null)
            {
                if (_teamsWaitLabel != null && _teamsWaitLabel.gameObject.activeSelf)
                    _teamsWaitLabel.gameObject.SetActive(false);
                return;
            }
            // The waiting label appears only once every slot is teamed and both teams have
            // someone, i.e. exactly when the host could continue.
            bool teamed = RoomFullyTeamed(session.Roster);
            // Built lazily, since the continue button it copies may not exist until the module is
            // shown.
            if (teamed && _teamsWaitLabel == null) _teamsWaitLabel = BuildTeamsWaitLabel(_teamsModule);
            if (_teamsWaitLabel != null && _teamsWaitLabel.gameObject.activeSelf != teamed)
                _teamsWaitLabel.gameObject.SetActive(teamed);
        }

        private static bool RoomFullyTeamed(RosterManager roster)
        {
            if (roster == null) return false;
            var slots = roster.Slots;
            if (slots.Count == 0) return false;
            bool teamOne = false;
            bool teamTwo = false;
            for (int i = 0; i < slots.Count; i++)
            {
                // Any unteamed slot means not fully teamed; team values other than 0, 1 or 2 count
                // toward neither side.
                if (slots[i].Team == 0) return false;
                if (slots[i].Team == 1) teamOne = true;
                else if (slots[i].Team == 2) teamTwo = true;
            }
            return teamOne && teamTwo;
        }

        private static TMP_Text BuildTeamsWaitLabel(UIMatchSettingTeamsModule module)
        {
            if (module == null || module.continueButton == null) return null;
            var source = module.continueButton.GetComponentInChildren<TMP_Text>(true);
            var sourceRT = module.continueButton.transform as RectTransform;
            var go = new GameObject("BoomOnline.TeamsWaiting", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // Placed in the continue button's parent with the same rect so the label sits where
            // the hidden button would be.
            rt.SetParent(module.continueButton.transform.parent, false);
            if (sourceRT != null)
            {
                rt.anchorMin = sourceRT.anchorMin;
                rt.anchorMax = sourceRT.anchorMax;
                rt.pivot = sourceRT.pivot;
                rt.anchoredPosition = sourceRT.anchoredPosition;
                rt.sizeDelta = sourceRT.sizeDelta;
            }
            var text = go.AddComponent<TextMeshProUGUI>();
            text.text = WaitingHeaderText;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            if (source != null)
            {
                text.font = source.font;
                text.fontSize = source.fontSize;
            }
            text.color = LobbyHeaderColor(source);
            go.SetActive(false);
            UiPlugin.Log?.LogInfo("[Online] teams waiting label built");
            return text;
        }

        private static Color LobbyHeaderColor(TMP_Text fallback)
        {
            var ui = Singleton<UIManager>.Instance;
            // Takes the lobby header's color so the label matches the lobby; falls back to the
            // button text color, then black.
            var lobby = ui != null ? ui.GetMenu(LobbyMenuType) as UIMenuLobby : null;
            var header = lobby != null && lobby.headerTitle != null
                ? lobby.headerTitle.GetComponentInChildren<TMP_Text>(true)
                : null;
            if (header != null) return header.color;
            return fallback != null ? fallback.color : Color.black;
        }

        private void CreateRoomFromMenu()
        {
            var session = Net;
            if (session == null || session.Role != NetRole.Offline) return;
            session.HostSteam();
            // Rooms are created with 8 as the argument on both the create and search paths.
            session.Room.CreateRoom(8);
            _hud.Toast("ONLINE MODE");
            UiPlugin.Log?.LogInfo("[Online] entered online mode (hosting) — registering the room code");
            // Re-presents the overlay with the online rows now that the role changed.
            ShowRootMenu();
        }

        private void JoinRoomFromMenu()
        {
            var ui = Singleton<UIManager>.Instance;
            if (ui == null) return;
            if (_codeMenu == null)
            {
                _codeMenu = OnlineCodeEntryMenu.Create();
                if (_codeMenu == null) return;
                _codeMenu.OnSubmit = SubmitRoomCode;
                _codeMenu.OnCancel = CancelRoomCode;
            }
            // The room overlay is removed while typing a code; cancelling reopens it.
            if (_menu != null && _menu.IsOpen) ui.RemoveOverlayMenu(_menu);
            ui.AddOverlayMenu(_codeMenu);
        }

        private void SubmitRoomCode(string code)
        {
            var ui = Singleton<UIManager>.Instance;
            CloseCodeMenu(ui);
            var session = Net;
            // Resolving only runs while still offline, so a second submit after joining is
            // ignored.
            if (session == null || session.Role != NetRole.Offline) return;
            _hud.Toast("LOOKING FOR ROOM " + code + "...");
            UiPlugin.Log?.LogInfo("[Online] resolving room code " + code);
            session.Room.ResolveCode(code, (hostId, err) =>
            {
                if (err != null)
                {
                    ShowNotice(FriendlyResolveError(err));
                    UiPlugin.Log?.LogInfo("[Online] room code lookup failed: " + err);
                    return;
                }
                // Rechecked in the callback because the session may have gone online while the
                // lookup was pending.
                if (Net != null && Net.Role == NetRole.Offline)
                {
                    Net.JoinSteam(hostId);
                    _hud.Toast("JOINING ROOM...");
                }
            });
        }

        private void CancelRoomCode()
        {
            var ui = Singleton<UIManager>.Instance;
            CloseCodeMenu(ui);
            if (ui != null) OpenMenu(ui);
        }

        private static string FriendlyResolveError(string err)
        {
            // Maps known error prefixes to on-screen text; any other error text gets a generic
            // message.
            if (err.StartsWith("no room with code")) return "NO ROOM WITH THAT CODE";
            if (err.StartsWith("room is on a different mod version")) return "ROOM IS ON A DIFFERENT MOD VERSION";
            return "COULD NOT FIND THE ROOM";
        }

        private void OnInviteJoinResolved(ulong hostId, string err)
        {
            if (err != null)
            {
                // A cancelled invite is silent.
                if (err == "cancelled") return;
                ShowNotice(err.StartsWith("this room is invite only")
                    ? "THIS ROOM IS INVITE ONLY"
                    : "COULD NOT JOIN THE INVITED ROOM");
                return;
            }
            var session = Net;
            if (session == null || session.Role != NetRole.Offline)
            {
                UiPlugin.Log?.LogInfo("[Online] invite resolved but this machine is already in a session — ignored");
                return;
            }
            session.JoinSteam(hostId);
            _hud.Toast("JOINING ROOM...");
            UiPlugin.Log?.LogInfo("[Online] joining via accepted invite");
            var ui = Singleton<UIManager>.Instance;
            var main = ui != null ? ui.GetMenu(MainMenuType) as UIMenuMain : null;
            // Only when sitting on the main menu is the lobby entered automatically; elsewhere the
            // join happens without a menu change.
            if (main != null && ReferenceEquals(ui.GetCurrentMenu(), main))
                _pendingInvitePlaySince = Time.unscaledTime;
        }

        private void InvitePlayTick(UIManager ui)
        {
            if (_pendingInvitePlaySince < 0f) return;
            // An invite push that cannot happen within 10 seconds is dropped, so it cannot fire
            // much later on a return to the main menu.
            if (Time.unscaledTime - _pendingInvitePlaySince > 10f)
            {
                _pendingInvitePlaySince = -1f;
                return;
            }
            var main = ui.GetMenu(MainMenuType) as UIMenuMain;
            // Waits until the main menu is the current menu before pressing its start.
            if (main == null || !ReferenceEquals(ui.GetCurrentMenu(), main)) return;
            _pendingInvitePlaySince = -1f;
            main.UIResponse_Start();
            if (ui.eventSystem != null) ui.eventSystem.sendNavigationEvents = true;
            UiPlugin.Log?.LogInfo("[Online] invite accepted at the main menu — entering the lobby");
        }

        private void InviteFriendFromMenu()
        {
            var session = Net;
            if (session == null || session.Role == NetRole.Offline) return;
            session.Room.OpenInviteDialog();
        }

        private static string LookingRowLabel(Session session)
        {
            return "Looking for Players: " + (session.LookingForPlayers ? "On" : "Off");
        }

        private static string InviteOnlyRowLabel(Session session)
        {
            return "Invite Only: " + (session.Room.InviteOnly ? "On" : "Off");
        }

        private void RefreshToggleRows(Session session)
        {
            if (_menu == null) return;
            _menu.SetRowLabelByTag("looking", LookingRowLabel(session));
            _menu.SetRowLabelByTag("inviteonly", InviteOnlyRowLabel(session));
        }

        private void ToggleInviteOnly()
        {
            var session = Net;
            if (session == null || session.Role != NetRole.Host || !session.Room.IsOpen) return;
            // Read before the toggle so the toast can say the search was stopped by turning
            // invite-only on.
            bool wasLooking = session.LookingForPlayers;
            session.SetInviteOnly(!session.Room.InviteOnly);
            _hud.Toast(session.Room.InviteOnly
                ? (wasLooking ? "INVITE ONLY: ON - SEARCH STOPPED" : "INVITE ONLY: ON")
                : "INVITE ONLY: OFF");
            RefreshToggleRows(session);
        }

        private void SearchForPlayersFromMenu()
        {
            var session = Net;
            if (session == null || session.Role != NetRole.Offline) return;
            session.HostSteam();
            session.Room.CreateRoom(8);
            session.SetLookingForPlayers(true);
            _hud.Toast("SEARCHING FOR PLAYERS...");
            UiPlugin.Log?.LogInfo("[Online] search for players — hosting a looking room of one");
            ShowRootMenu();
        }

        private void ToggleLookingFromMenu()
        {
            var session = Net;
            if (session == null || session.Role != NetRole.Host || !session.Room.IsOpen) return;
            // Read before the toggle so the toast can say that starting a search turned
            // invite-only off.
            bool was = session.Room.InviteOnly;
            session.SetLookingForPlayers(!session.LookingForPlayers);
            _hud.Toast(session.LookingForPlayers
                ? (was ? "SEARCHING FOR PLAYERS... - INVITE ONLY: OFF"
                       : "SEARCHING FOR PLAYERS...")
                : "SEARCH STOPPED");
            RefreshToggleRows(session);
        }

        private void OnKickedByHost(byte reason)
        {
            string message;
            // Reason codes 1-4 get specific texts; any other value, including 0, shows a generic
            // removal.
            switch (reason)
            {
                case 1: message = "BANNED FROM THIS ROOM"; break;
                case 2: message = "THIS ROOM IS FULL"; break;
                case 3: message = "A MATCH IS IN PROGRESS IN THIS ROOM"; break;
                case 4: message = "THE ROOM IS STARTING A MATCH - TRY AGAIN SOON"; break;
                default: message = "REMOVED FROM THE ROOM"; break;
            }
            ShowNotice(message);
            UiPlugin.Log?.LogInfo("[Online] removed from the room by the host (reason " + reason + ")");
        }

        private void OnHostLinkLost()
        {
            ShowNotice("CONNECTION TO HOST LOST");
            UiPlugin.Log?.LogInfo("[Online] connection to host lost — returning to local mode");
        }

        private void OnRoomClosed()
        {
            ShowNotice("HOST CLOSED THE ROOM");
            UiPlugin.Log?.LogInfo("[Online] the host closed the room — returning to local mode");
        }

        private void NoticeDroppedMachines(Session session)
        {
            var roster = session.Roster;
            if (roster == null) return;
            bool ownSlotDisconnected = false;
            // The rejoin-wait notice is only checked outside a match; during one a disconnected
            // own slot is not treated as a rejoin wait.
            if (!IsNetworkedMatch)
            {
                var slots = roster.Slots;
                for (int i = 0; i < slots.Count; i++)
                {
                    if (slots[i].Disconnected && roster.IsSlotMine(slots[i].GlobalIndex))
                    {
                        ownSlotDisconnected = true;
                        break;
                    }
                }
            }
            // Shown once per stretch of being disconnected, and dismissed as soon as no own slot
            // is disconnected.
            if (ownSlotDisconnected && !_rejoinWaitNoticed)
            {
                _rejoinWaitNoticed = true;
                RejoinLimbo.Show(Singleton<UIManager>.Instance);
                UiPlugin.Log?.LogInfo("[Online] rejoined a running match - waiting for the next round");
            }
            else if (!ownSlotDisconnected)
            {
                _rejoinWaitNoticed = false;
                RejoinLimbo.Dismiss(Singleton<UIManager>.Instance);
            }
            var machines = roster.Machines;
            for (int i = 0; i < machines.Count; i++)
            {
                var m = machines[i];
                // A machine first seen counts as "was up", so a machine that arrives already
                // disconnected still gets a notice once.
                bool wasDown = _machineLinkSeen.TryGetValue(m.MachineId, out var seen) && seen;
                string label = string.IsNullOrEmpty(m.Name) ? "A PLAYER" : m.Name.ToUpperInvariant();
                if (m.Disconnected && !wasDown)
                {
                    ShowNotice(label + " DISCONNECTED");
                    UiPlugin.Log?.LogInfo("[Online] machine '" + m.Name + "' disconnected mid-match");
                }
                else if (!m.Disconnected && wasDown)
                {
                    ShowNotice(label + " RECONNECTED");
                    UiPlugin.Log?.LogInfo("[Online] machine '" + m.Name + "' reconnected");
                }
                // The last seen link state is stored for every machine; machines that leave the
                // roster stay in this map until going offline clears it.
                _machineLinkSeen[m.MachineId] = m.Disconnected;
            }
        }

        private void ShowNotice(string message)
        {
            if (_notice == null) _notice = OnlineNoticeMenu.Create();
            // Without the notice menu the message degrades to a HUD toast rather than being lost.
            if (_notice == null)
            {
                _hud.Toast(message);
                return;
            }
            _notice.Show(message, true);
        }

        private bool IsCodeMenuOpen => _codeMenu != null && _codeMenu.IsOpen;

        private void CloseCodeMenu(UIManager ui)
        {
            if (_codeMenu == null || !_codeMenu.IsOpen || ui == null) return;
            ui.RemoveOverlayMenu(_codeMenu);
            if (_selectionBeforeMenu != null && _selectionBeforeMenu.activeInHierarchy)
                ui.SetSelectedGameObject(_selectionBeforeMenu);
        }

        private bool IsMenuOpen => _menu != null && _menu.IsOpen;

        private void OpenMenu(UIManager ui)
        {
            if (_menu == null) _menu = OnlineRoomMenu.Create();
            if (_menu == null) return;
            // The selection is captured only the first time so reopening over the code menu keeps
            // the original target to restore.
            if (_selectionBeforeMenu == null)
                _selectionBeforeMenu = ui.eventSystem != null ? ui.eventSystem.currentSelectedGameObject : null;
            ShowRootMenu();
            ui.AddOverlayMenu(_menu);
        }

        private void ShowRootMenu()
        {
            _rowBuf.Clear();
            var session = Net;
            if (session == null || _menu == null) return;
            if (session.Role == NetRole.Offline)
            {
                _rowBuf.Add(new OnlineRoomMenu.Row { Label = "Search for Players", OnClick = SearchForPlayersFromMenu });
                _rowBuf.Add(new OnlineRoomMenu.Row { Label = "Create Room", OnClick = CreateRoomFromMenu });
                _rowBuf.Add(new OnlineRoomMenu.Row { Label = "Join Room", OnClick = JoinRoomFromMenu });
                _presentedTitle = OfflineMenuTitle;
                _presentedInviteRow = false;
                _menu.Present(_presentedTitle, _rowBuf);
                return;
            }
            if (session.Role == NetRole.Host && session.Room.IsOpen)
                _rowBuf.Add(new OnlineRoomMenu.Row { Label = LookingRowLabel(session), Tag = "looking", OnClick = ToggleLookingFromMenu });
            if (session.Role == NetRole.Host && session.Room.IsOpen)
                _rowBuf.Add(new OnlineRoomMenu.Row { Label = InviteOnlyRowLabel(session), Tag = "inviteonly", OnClick = ToggleInviteOnly });
            if (ShowInviteRow(session))
                _rowBuf.Add(new OnlineRoomMenu.Row { Label = "Invite Friend", OnClick = InviteFriendFromMenu });
            // The kick row appears only for a host with at least one other machine;
            // BuildKickChoices also fills the id/name lists the row indexes into.
            if (session.Role == NetRole.Host && BuildKickChoices() > 0)
                _rowBuf.Add(new OnlineRoomMenu.Row
                {
                    Choices = BuildKickLabels(),
                    OnConfirmChoice = KickFromMenu,
                    ConfirmHint = "Kick",
                    IdleLabel = "Kick a player"
                });
            _rowBuf.Add(new OnlineRoomMenu.Row { Label = "Leave Online Mode", OnClick = GoOfflineFromMenu });
            _presentedTitle = RoomTitle(session);
            _presentedInviteRow = ShowInviteRow(session);
            _menu.Present(_presentedTitle, _rowBuf);
        }

        private static string RoomTitle(Session session)
        {
            // A host shows "ROOM ..." while the room is busy registering and has no code yet.
            if (session.Role == NetRole.Host && session.Room.IsOpen && session.Room.Code.Length > 0)
                return "ROOM " + session.Room.Code;
            if (session.Role == NetRole.Host && session.Room.Busy)
                return "ROOM ...";
            if (session.Role == NetRole.Client && session.RoomCodeMirror.Length > 0)
                return "ROOM " + session.RoomCodeMirror;
            return "ONLINE";
        }

        private static bool ShowInviteRow(Session session)
        {
            if (session.Role == NetRole.Host) return session.Room.IsOpen;
            // A client offers invites only when it knows the room code and the room is not
            // invite-only.
            return session.Role == NetRole.Client && session.RoomCodeMirror.Length > 0 && !session.RoomInviteOnlyMirror;
        }

        private void WatchRoomTitle(Session session)
        {
            string title = session.Role == NetRole.Offline ? OfflineMenuTitle : RoomTitle(session);
            bool inviteRow = session.Role != NetRole.Offline && ShowInviteRow(session);
            // Rebuilds the overlay only when the title or invite row actually changes, not every
            // frame.
            if (title != _presentedTitle || inviteRow != _presentedInviteRow) ShowRootMenu();
        }

        private void RenderLobbyInfo(Session session, UIMenuLobby lobby)
        {
            if (_onlineHintGo == null)
            {
                // A freshly built hint must redraw its glyph.
                _hintGlyphSig = int.MinValue;
                EnsureLobbyHint(lobby);
            }
            if (_onlineHintGo == null) return;
            if (!_onlineHintGo.activeSelf) _onlineHintGo.SetActive(true);
            DriveHintGlyph();
            string code = null;
            if (session != null)
            {
                if (session.Role == NetRole.Host && session.Room.IsOpen && session.Room.Code.Length > 0)
                    code = session.Room.Code;
                else if (session.Role == NetRole.Client && session.RoomCodeMirror.Length > 0)
                    code = session.RoomCodeMirror;
            }
            if (_lobbyCodeText != null)
            {
                bool show = !string.IsNullOrEmpty(code);
                if (_lobbyCodeText.gameObject.activeSelf != show) _lobbyCodeText.gameObject.SetActive(show);
                if (show)
                {
                    string text = "ROOM: " + code;
                    if (_lobbyCodeText.text != text) _lobbyCodeText.text = text;
                }
            }
        }

        private void HideLobbyInfo()
        {
            if (_onlineHintGo != null && _onlineHintGo.activeSelf) _onlineHintGo.SetActive(false);
        }

        private void DriveHintGlyph()
        {
            var prompt = _onlineHintPrompt;
            if (prompt == null) return;
            var ui = Singleton<UIManager>.Instance;
            Rewired.Player master = ui != null ? ui.GetCurrentMasterPlayer() : null;
            var gm = Singleton<GameManager>.Instance;
            bool pad = master != null && gm != null && gm.DoesPlayerHaveValidJoystick(master);
            // Signature is 0 for keyboard and 1000 plus the Rewired player id for a pad; for
            // example player 2 on a pad gives 1002.
            int sig = pad ? 1000 + master.id : 0;
            if (sig == _hintGlyphSig) return;
            _hintGlyphSig = sig;
            if (pad)
            {
                // A failing prompt Init is swallowed so a glyph problem does not stop the lobby
                // update.
                try
                {
                    prompt.Init(master, "Start");
                }
                catch
                {
                }
            }
            else
            {
                if (prompt.glyph != null)
                {
                    // The glyph may be its own object or live on the prompt's own object; in the
                    // second case only the component is disabled so the prompt itself stays
                    // active.
                    if (prompt.glyph.gameObject != prompt.gameObject) prompt.glyph.gameObject.SetActive(false);
                    else prompt.glyph.enabled = false;
                }
                if (prompt.key != null) prompt.key.SetActive(true);
                if (prompt.keyText != null) prompt.keyText.text = "O";
            }
        }

        private void EnsureLobbyHint(UIMenuLobby lobby)
        {
            if (lobby == null) return;
            var hintParent = lobby.transform.Find("Wrapper/Footer");
            var backPrompt = hintParent != null ? hintParent.Find("BackPrompt") : null;
            // The hint is cloned from the stock back prompt; if that layout is not found, no hint
            // is shown.
            if (hintParent == null || backPrompt == null) return;
            var backRT = (RectTransform)backPrompt;
            var hint = Instantiate(backPrompt.gameObject, hintParent, false);
            hint.name = "BoomOnline.OnlineHint";
            // Localizers are removed, otherwise they would rewrite the "ONLINE" label back to the
            // back prompt's text.
            StripLocalizers(hint);
            _onlineHintPrompt = hint.GetComponentInChildren<ButtonPrompt>(true);
            var labelT = hint.transform.Find("Label");
            var label = labelT != null ? labelT.GetComponent<TMP_Text>() : null;
            Color textColor = label != null ? label.color : new Color(0.17f, 0.2f, 0.23f, 1f);
            if (label != null)
            {
                label.text = "ONLINE";
                label.enableAutoSizing = false;
            }
            var hintRT = (RectTransform)hint.transform;
            hintRT.anchorMin = backRT.anchorMin;
            hintRT.anchorMax = backRT.anchorMax;
            hintRT.pivot = backRT.pivot;
            // Stacked 52 units above the back prompt, with the room code another 56 units above
            // that (108 total).
            hintRT.anchoredPosition = backRT.anchoredPosition + new Vector2(0f, 52f);
            _hintGlyphSig = int.MinValue;

            var codeGo = new GameObject("BoomOnline.RoomCode", typeof(RectTransform));
            var codeRT = (RectTransform)codeGo.transform;
            codeRT.SetParent(hintParent, false);
            // The code is anchored at the back prompt's max anchor with a left pivot so it grows
            // rightward.
            codeRT.anchorMin = codeRT.anchorMax = backRT.anchorMax;
            codeRT.pivot = new Vector2(0f, 0.5f);
            codeRT.anchoredPosition = backRT.anchoredPosition + new Vector2(6f, 108f);
            codeRT.sizeDelta = new Vector2(520f, 44f);
            var codeText = codeGo.AddComponent<TextMeshProUGUI>();
            if (label != null)
            {
                codeText.font = label.font;
                codeText.fontSharedMaterial = label.fontSharedMaterial;
                codeText.fontSize = label.fontSize;
            }
            else
            {
                codeText.fontSize = 30f;
            }
            codeText.color = textColor;
            codeText.alignment = TextAlignmentOptions.Left;
            codeText.enableWordWrapping = false;
            codeText.raycastTarget = false;
            codeText.gameObject.SetActive(false);
            _lobbyCodeText = codeText;
            _onlineHintGo = hint;
        }

        private static void StripLocalizers(GameObject go)
        {
            foreach (var localizer in go.GetComponentsInChildren<Localize>(true))
                DestroyImmediate(localizer);
        }

        private int BuildKickChoices()
        {
            _kickIds.Clear();
            _kickNames.Clear();
            var roster = Net?.Roster;
            if (roster == null) return 0;
            foreach (var m in roster.Machines)
            {
                // The host's own machine is never offered for kicking.
                if (m.MachineId == Session.LocalMachineId) continue;
                _kickIds.Add(m.MachineId);
                _kickNames.Add(string.IsNullOrEmpty(m.Name) ? "Machine " + m.MachineId : m.Name);
            }
            return _kickIds.Count;
        }

        private string[] BuildKickLabels()
        {
            var roster = Net?.Roster;
            var labels = new string[_kickIds.Count];
            for (int i = 0; i < _kickIds.Count; i++)
            {
                labels[i] = _kickNames[i];
                if (roster != null)
                {
                    foreach (var m in roster.Machines)
                    {
                        if (m.MachineId == _kickIds[i])
                        {
                            // The label adds host tag and ping from the current roster, while the
                            // stored name stays plain for the kick toast.
                            labels[i] = MachineLabel(_kickNames[i], m);
                            break;
                        }
                    }
                }
                labels[i] = "Kick " + labels[i];
            }
            return labels;
        }

        private void UpdateKickRow()
        {
            var session = Net;
            if (session == null || session.Role != NetRole.Host) return;
            var roster = session.Roster;
            int count = 0;
            // With no roster the list counts as changed, forcing a rebuild.
            bool unchanged = roster != null;
            if (roster != null)
            {
                foreach (var m in roster.Machines)
                {
                    if (m.MachineId == Session.LocalMachineId) continue;
                    // Same ids in the same order keeps the chooser as is and only refreshes labels
                    // (pings); any difference rebuilds the whole overlay.
                    if (count >= _kickIds.Count || _kickIds[count] != m.MachineId) unchanged = false;
                    count++;
                }
                if (count != _kickIds.Count) unchanged = false;
            }
            if (!unchanged)
            {
                ShowRootMenu();
                return;
            }
            if (count > 0) _menu.TryUpdateChooser(BuildKickLabels());
        }

        private void KickFromMenu(int index)
        {
            // The index comes from the chooser built from _kickIds; a stale index after a rebuild
            // is ignored.
            if (index < 0 || index >= _kickIds.Count) return;
            string name = _kickNames[index];
            var session = Net;
            // KickMachine returning false means that machine was already gone.
            if (session != null && session.KickMachine(_kickIds[index]))
            {
                _hud.Toast("KICKED " + name.ToUpper());
                UiPlugin.Log?.LogInfo("[Online] kicked machine '" + name + "'");
            }
            else
            {
                _hud.Toast("ALREADY LEFT");
            }
            ShowRootMenu();
        }

        private void GoOfflineFromMenu()
        {
            RequestCloseMenu();
            var session = Net;
            // The session is left before the toast so the next frame sees local mode and closes
            // online UI.
            if (session != null && session.Role != NetRole.Offline) session.LeaveAnnounced();
            _hud.Toast("LOCAL MODE");
            UiPlugin.Log?.LogInfo("[Online] returned to local mode");
        }

        private void RequestCloseMenu()
        {
            _menuCloseNextFrame = true;
        }

        private void CloseMenu(UIManager ui)
        {
            _menuCloseNextFrame = false;
            if (_menu != null && _menu.IsOpen && ui != null)
            {
                ui.RemoveOverlayMenu(_menu);
                // Selection is returned only if the object is still active, otherwise focus would
                // land on a hidden control.
                if (_selectionBeforeMenu != null && _selectionBeforeMenu.activeInHierarchy)
                    ui.SetSelectedGameObject(_selectionBeforeMenu);
            }
            _selectionBeforeMenu = null;
        }

        private void UpdateMenuInput(UIManager ui)
        {
            // Input is only read while the overlay is the current menu, not while something is
            // stacked above it.
            if (!ReferenceEquals(ui.GetCurrentMenu(), _menu)) return;
            UpdateKickRow();
            Rewired.Player master = ui.GetCurrentMasterPlayer();
            bool cancel = master != null && master.GetButtonDown("UICancel");
            if (!cancel) cancel = ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Escape);
            if (cancel) RequestCloseMenu();
        }

        private bool TogglePressed()
        {
            if (ReInput.controllers.Keyboard.GetKeyDown(ToggleKey)) return true;
            return AnyGamepadJustPressed(t => t.start);
        }

        private static bool AnyGamepadJustPressed(Func<IGamepadTemplate, IControllerTemplateButton> pick)
        {
            var joysticks = ReInput.controllers.Joysticks;
            for (int i = 0; i < joysticks.Count; i++)
            {
                var template = joysticks[i].GetTemplate<IGamepadTemplate>();
                var button = template != null ? pick(template) : null;
                if (button != null && button.justPressed) return true;
            }
            return false;
        }

        /// <summary>Snaps the lobby's player row back to full size when a
        /// wizard suspend left its tweens running.</summary>
        private static void RewindUiPlayersRow(UIManager ui)
        {
            var lobby = ui != null ? ui.GetMenu(LobbyMenuType) as UIMenuLobby : null;
            if (lobby == null) return;
            bool rewound = false;
            foreach (var fieldName in new[] { "uiPlayersScaleTweener", "uiPlayersYPosTweener" })
            {
                // The field lookups are not cached; this runs once per return from a match.
                var field = typeof(UIMenuLobby).GetField(fieldName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var tween = field != null ? field.GetValue(lobby) as Tween : null;
                if (tween != null && tween.IsActive())
                {
                    // Rewind(true) jumps the tween back to its start values, which is full size
                    // here.
                    tween.Rewind(true);
                    rewound = true;
                }
            }
            if (rewound) UiPlugin.Log?.LogInfo("[Online] UIPlayers row rewound to full size (wizard Suspend residue)");
        }

        private void MirrorLobbyToRoster(UIMenuLobby lobby, RosterManager roster)
        {
            if (lobby == null || roster == null || roster.Machines.Count == 0) return;
            var players = lobby.uiPlayers;
            // The cache follows the lobby's row count; a change of length discards all snapshots.
            if (_slotCache == null || _slotCache.Length != players.Length)
                _slotCache = new SlotSnap[players.Length];
            bool isHost = Net != null && Net.Role == NetRole.Host;
            int humans = 0;
            int bots = 0;
            // Counted first so names get numbers only when there are several: one human is "Name",
            // two are "Name 1" and "Name 2".
            for (int i = 0; i < players.Length; i++)
            {
                if (IsActiveHuman(players[i])) humans++;
                else if (isHost && IsActiveBot(players[i])) bots++;
            }
            string persona = SteamUtil.LocalPersonaName();
            if (string.IsNullOrEmpty(persona)) persona = "Player";
            int humanNo = 0;
            int botNo = 0;
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                var snap = _slotCache[i];
                bool human = IsActiveHuman(p);
                // Only the host mirrors bots; on a client a local bot row is treated as empty.
                bool bot = !human && isHost && IsActiveBot(p);
                if (!human && !bot)
                {
                    // A row that went empty releases its roster slot once; already-empty rows do
                    // nothing.
                    if (snap.Active)
                    {
                        roster.ReleaseLocalSlot(i);
                        _slotCache[i] = default(SlotSnap);
                    }
                    continue;
                }
                // A row that turned from human to bot or back is released and re-requested with
                // the new slot type.
                if (snap.Active && snap.Bot != bot)
                {
                    roster.ReleaseLocalSlot(i);
                    snap = default(SlotSnap);
                }
                string name;
                if (bot)
                {
                    botNo++;
                    name = bots > 1 ? "Bot " + botNo : "Bot";
                }
                else
                {
                    humanNo++;
                    name = humans > 1 ? persona + " " + humanNo : persona;
                }
                int character = p.character != null ? (int)p.character.characterType : -1;
                int hat = p.character != null ? (int)p.character.equippedHat : -1;
                int team = p.team;
                bool ready = p.readyState == ReadyStateReady;
                if (!snap.Active)
                {
                    // A new slot is requested and immediately filled, so it never sits in the
                    // roster without its character and state.
                    roster.RequestLocalSlot(i, bot ? SlotType.Bot : SlotType.Human, name);
                    roster.UpdateLocalSlot(i, character, hat, team, ready, name);
                }
                else if (snap.Character != character || snap.Hat != hat || snap.Team != team
                         || snap.Ready != ready || snap.Name != name)
                {
                    roster.UpdateLocalSlot(i, character, hat, team, ready, name);
                }
                _slotCache[i] = new SlotSnap
                {
                    Active = true, Bot = bot, Character = character, Hat = hat, Team = team, Ready = ready, Name = name
                };
            }
        }

        private static bool IsActiveHuman(UILobbyPlayer p)
        {
            return p.playerType == HumanPlayer
                   && (p.readyState == ReadyStateJoined || p.readyState == ReadyStateReady);
        }

        private static bool IsActiveBot(UILobbyPlayer p)
        {
            return p.playerType == BotPlayer && p.readyState == ReadyStateReady;
        }

        private void UpdateReadinessGateUi(UIMenuLobby lobby, Session session)
        {
            if (lobby == null)
            {
                ClearWaitingForHost();
                return;
            }
            // After a role change the stock ready check is rerun so the start prompt reflects the
            // new gates.
            if (_gateRefreshPending)
            {
                _gateRefreshPending = false;
                lobby.CheckIfAllPlayersAreReady();
            }
            if (session.Role == NetRole.Host)
            {
                ClearWaitingForHost();
                bool allReady = AllRosterReady(session.Roster);
                // The stock check is rerun only when room-wide readiness flips, which lets
                // GateAllPlayersReady open or close start.
                if (allReady != _hostGlobalReady)
                {
                    _hostGlobalReady = allReady;
                    lobby.CheckIfAllPlayersAreReady();
                    UiPlugin.Log?.LogInfo(allReady
                        ? "[Online] roster all ready — host may start the match"
                        : "[Online] roster not all ready — start held");
                }
            }
            else
            {
                _hostGlobalReady = false;
                if (AllLocalHumansReady(lobby))
                {
                    ShowWaitingForHost(lobby);
                    return;
                }
                ClearWaitingForHost();
            }
        }

        private static bool AllLocalHumansReady(UIMenuLobby lobby)
        {
            var players = lobby.uiPlayers;
            if (players == null) return false;
            int ready = 0;
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (p == null || p.playerType != HumanPlayer) continue;
                // Any joined-but-not-ready local human means not waiting yet; at least one ready
                // human is needed.
                if (p.readyState == ReadyStateJoined) return false;
                if (p.readyState == ReadyStateReady) ready++;
            }
            return ready > 0;
        }

        private void ShowWaitingForHost(UIMenuLobby lobby)
        {
            if (_headerSwapped)
            {
                ReassertWaitingHeader();
                return;
            }
            // Once the HUD banner fallback is shown the header is not tried again until cleared.
            if (_fallbackBannerShown) return;
            var header = lobby.headerTitle;
            if (header != null && !header.gameObject.activeSelf) header.gameObject.SetActive(true);
            var texts = header != null ? header.GetComponentsInChildren<TMP_Text>(true) : null;
            if (texts == null || texts.Length == 0)
            {
                _hud.SetBanner("WAITING FOR HOST TO START...");
                _fallbackBannerShown = true;
                UiPlugin.Log?.LogWarning("[Online] lobby header has no TMP text — waiting state on the HUD banner fallback");
                return;
            }
            // Localizers are disabled before the text swap, otherwise they would overwrite the
            // waiting text.
            _headerLocalizers = header.GetComponentsInChildren<Localize>(true);
            for (int i = 0; i < _headerLocalizers.Length; i++)
                if (_headerLocalizers[i] != null) _headerLocalizers[i].enabled = false;
            _headerTexts = texts;
            _headerStockTexts = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                _headerStockTexts[i] = texts[i].text;
                texts[i].text = WaitingHeaderText;
            }
            _headerSwapped = true;
            UiPlugin.Log?.LogInfo(string.Format(
                "[Online] local players ready — header swapped to waiting ({0} text node(s), {1} localizer(s))",
                texts.Length, _headerLocalizers.Length));
        }

        private void ReassertWaitingHeader()
        {
            // Reapplied every frame in case something else rewrites the header.
            for (int i = 0; i < _headerTexts.Length; i++)
            {
                var t = _headerTexts[i];
                if (t != null && t.text != WaitingHeaderText) t.text = WaitingHeaderText;
            }
        }

        private void ClearWaitingForHost()
        {
            HideFallbackBanner();
            if (!_headerSwapped) return;
            for (int i = 0; i < _headerTexts.Length; i++)
            {
                var t = _headerTexts[i];
                if (t != null) t.text = _headerStockTexts[i];
            }
            if (_headerLocalizers != null)
            {
                for (int i = 0; i < _headerLocalizers.Length; i++)
                {
                    var localizer = _headerLocalizers[i];
                    if (localizer == null) continue;
                    localizer.enabled = true;
                    // Re-enabled localizers are forced to relocalize, in case the language changed
                    // while they were off.
                    localizer.OnLocalize(true);
                }
            }
            _headerTexts = null;
            _headerStockTexts = null;
            _headerLocalizers = null;
            _headerSwapped = false;
            UiPlugin.Log?.LogInfo("[Online] lobby header restored to stock");
        }

        private void HideFallbackBanner()
        {
            if (!_fallbackBannerShown) return;
            _hud.ClearBanner();
            _fallbackBannerShown = false;
        }

        private static Image CircleOf(UILobbyPlayer slot)
        {
            if (_circleField == null)
                _circleField = typeof(UIPlayer).GetField("circle",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return _circleField != null ? _circleField.GetValue(slot) as Image : null;
        }

        private void RenderRemoteSlots(UIMenuLobby lobby, RosterManager roster)
        {
            if (lobby == null || roster == null) return;
            var players = lobby.uiPlayers;
            // Clones are parented to the row holding the first stock player.
            if (players == null || players.Length == 0 || players[0] == null) return;
            var row = players[0].transform.parent;
            if (row == null) return;
            foreach (var slot in roster.Slots)
                if (!roster.IsSlotMine(slot.GlobalIndex) && slot.Character != -1)
                    EnsureRemoteSlot(slot, lobby, row);
            _remoteSweep.Clear();
            foreach (var kv in _remoteSlots)
                if (roster.Get(kv.Key) == null || roster.IsSlotMine(kv.Key)) _remoteSweep.Add(kv.Key);
            for (int i = 0; i < _remoteSweep.Count; i++) DestroyRemoteSlot(_remoteSweep[i]);
            RenderPresenceSlots(lobby, roster);
            RenderSearchSlot(lobby, roster, row);
            UnifySlots(lobby, roster);
            // The searching spot always ends up last, after UnifySlots has ordered everything
            // else.
            if (_searchSlot != null) _searchSlot.transform.SetAsLastSibling();
        }

        private static bool RoomIsSearching(Session session)
        {
            // A client reads the host's searching state through the mirrored flag.
            if (session.Role != NetRole.Host) return session.RoomLookingMirror;
            return session.Room.AdvertLooking;
        }

        private void RenderSearchSlot(UIMenuLobby lobby, RosterManager roster, Transform row)
        {
            if (!RoomIsSearching(Net))
            {
                DestroySearchSlot();
                return;
            }
            // Created once and kept while searching continues.
            if (_searchSlot != null) return;
            var clone = CreateRemoteClone(lobby, row, "BoomOnline.SearchSlot", 0);
            if (clone == null) return;
            var icon = clone.GetComponentInChildren<UIPlayerIcon>(true);
            if (icon != null) icon.SetActive(false);
            AddSearchSpinner(clone);
            SetNameplate(clone, "SEARCHING...");
            _searchSlot = clone;
            UiPlugin.Log?.LogInfo("[Online] search spot shown (spinner)");
        }

        private void AddSearchSpinner(UILobbyPlayer clone)
        {
            var circleT = clone.transform.Find("Circle");
            var parent = circleT != null ? circleT : clone.transform;
            GameObject template = null;
            // Borrows the game's loading-overlay spinner, including inactive instances; if none is
            // found a "..." text stands in.
            var overlays = Resources.FindObjectsOfTypeAll<UILoadingOverlay>();
            for (int i = 0; i < overlays.Length; i++)
            {
                if (overlays[i] != null && overlays[i].spinner != null)
                {
                    template = overlays[i].spinner;
                    break;
                }
            }
            if (template == null)
            {
                UiPlugin.Log?.LogInfo("[Online] loading spinner not found — search spot falls back to text");
                var markGo = new GameObject("BoomOnline.SearchMark", typeof(RectTransform));
                var markRT = (RectTransform)markGo.transform;
                markRT.SetParent(parent, false);
                markRT.anchorMin = markRT.anchorMax = new Vector2(0.5f, 0.5f);
                markRT.pivot = new Vector2(0.5f, 0.5f);
                markRT.anchoredPosition = Vector2.zero;
                markRT.sizeDelta = new Vector2(120f, 120f);
                var mark = markGo.AddComponent<TextMeshProUGUI>();
                mark.text = "...";
                mark.alignment = TextAlignmentOptions.Center;
                mark.fontSize = 64f;
                mark.raycastTarget = false;
                var font = ResolveFont(clone);
                if (font != null) mark.font = font;
                var circle = CircleOf(clone);
                mark.color = circle != null ? circle.color : new Color(0.6f, 0.6f, 0.6f, 1f);
                return;
            }
            var spinner = Instantiate(template, parent, false);
            spinner.name = "BoomOnline.SearchSpinner";
            var rt = spinner.transform as RectTransform;
            if (rt != null)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                float size = Mathf.Max(rt.sizeDelta.x, rt.sizeDelta.y);
                // Scaled down to fit 110 units; for example a 220-unit spinner gets scale 0.5;
                // smaller spinners are left as is.
                if (size > 110f) rt.localScale = Vector3.one * (110f / size);
            }
            var circleImage = CircleOf(clone);
            if (circleImage != null)
                foreach (var image in spinner.GetComponentsInChildren<Image>(true))
                    image.color = circleImage.color;
            spinner.SetActive(true);
        }

        private void DestroySearchSlot()
        {
            if (_searchSlot == null) return;
            Destroy(_searchSlot.gameObject);
            _searchSlot = null;
            UiPlugin.Log?.LogInfo("[Online] search spot removed");
        }

        private void EnsureRemoteSlot(BoomOnline.Slots.Slot slot, UIMenuLobby lobby, Transform row)
        {
            if (!_remoteSlots.TryGetValue(slot.GlobalIndex, out var rs))
            {
                var clone = CreateRemoteClone(lobby, row, "BoomOnline.RemoteSlot." + slot.GlobalIndex, slot.GlobalIndex);
                if (clone == null) return;
                rs = new RemoteSlot { Clone = clone };
                var circle = CircleOf(clone);
                if (circle != null)
                {
                    // The clone's initial circle color is kept as the neutral color used when not
                    // ready and not on a team.
                    rs.CircleNeutral = circle.color;
                    rs.NeutralCaptured = true;
                }
                _remoteSlots[slot.GlobalIndex] = rs;
            }
            if (rs.Clone == null) return;
            // A character not found in the game's lists leaves the clone unchanged and it retries
            // next frame.
            if (rs.Character != slot.Character)
            {
                var template = FindCharacterTemplate(lobby, slot.Character);
                if (template != null)
                {
                    bool first = rs.Character == -1;
                    SetCharacterModel(rs.Clone, template);
                    rs.Character = slot.Character;
                    // A new model carries no hat, so the hat is marked unapplied and reapplied
                    // below.
                    rs.Hat = -1;
                    ComputeCharacterColors(template, out rs.BorderColor, out rs.CircleCharacter);
                    rs.ColorsValid = true;
                    rs.AppliedReady = -1;
                    if (first)
                        UiPlugin.Log?.LogInfo("[Online] remote slot g" + slot.GlobalIndex + " shown (char " + slot.Character + ")");
                }
            }
            if (rs.Clone.character != null && rs.Hat != slot.Hat)
            {
                // A negative hat value is recorded without touching the model.
                if (slot.Hat >= 0)
                {
                    rs.Clone.character.equippedHat = (HatType)slot.Hat;
                    rs.Clone.character.SetHat();
                }
                rs.Hat = slot.Hat;
            }
            if (rs.ColorsValid)
            {
                int ready = slot.Ready ? 1 : 0;
                if (rs.AppliedReady != ready)
                {
                    ApplyCloneLook(rs, slot.Ready);
                    rs.AppliedReady = ready;
                    // A ready change rewrites the circle, so the team look must be applied again
                    // after it.
                    rs.AppliedTeam = -1;
                }
            }
            if (rs.AppliedTeam != slot.Team)
            {
                ApplyCloneTeamLook(rs, slot.Team, slot.Ready);
                rs.AppliedTeam = slot.Team;
            }
        }

        private void ApplyCloneTeamLook(RemoteSlot rs, int team, bool ready)
        {
            if (rs.Clone == null) return;
            var circle = CircleOf(rs.Clone);
            var icon = rs.Clone.GetComponentInChildren<UIPlayerIcon>(true);
            if (team == 1 || team == 2)
            {
                // Team 1 and 2 take the team background and the character's team color; anything
                // else falls back to the ready or neutral look.
                if (circle != null) circle.color = Singleton<ColorManager>.Instance.GetTeamBackgroundColor(team);
                if (icon != null && rs.Clone.character != null)
                    icon.SetColor(team == 1 ? rs.Clone.character.colorTeamOne : rs.Clone.character.colorTeamTwo);
            }
            else if (rs.ColorsValid)
            {
                if (circle != null)
                    circle.color = ready ? rs.CircleCharacter : rs.NeutralCaptured ? rs.CircleNeutral : circle.color;
                if (icon != null) icon.SetColor(rs.BorderColor);
            }
        }

        private UILobbyPlayer CreateRemoteClone(UIMenuLobby lobby, Transform row, string goName, int setupIndex)
        {
            var template = PickCloneTemplate(lobby);
            if (template == null) return null;
            var go = Instantiate(template.gameObject, row, false);
            go.name = goName;
            go.SetActive(true);
            var clone = go.GetComponent<UILobbyPlayer>();
            if (clone == null)
            {
                Destroy(go);
                return null;
            }
            // The clone is set up with the given index and then stripped of device, Rewired player
            // and grid cell so it never reacts to input.
            clone.SetupUIPlayer(setupIndex);
            clone.inputDevice = NoInputDevice;
            clone.rewiredPlayer = null;
            clone.currentGridCell = null;
            if (clone.character != null)
            {
                // The template's character model is destroyed so the clone starts empty;
                // EnsureRemoteSlot sets its own model.
                Destroy(clone.character.gameObject);
                clone.character = null;
            }
            HideClonePrompts(clone);
            var icons = clone.GetComponentsInChildren<UIPlayerIcon>(true);
            // Only the first icon is kept; any further icons from the template are removed.
            for (int i = 1; i < icons.Length; i++)
                if (icons[i] != null) Destroy(icons[i].gameObject);
            return clone;
        }

        private static UILobbyPlayer PickCloneTemplate(UIMenuLobby lobby)
        {
            var players = lobby.uiPlayers;
            // Prefers an active row with no character, then any active row, then the first row
            // even if inactive.
            for (int i = 0; i < players.Length; i++)
                if (players[i] != null && players[i].gameObject.activeInHierarchy && players[i].character == null)
                    return players[i];
            for (int i = 0; i < players.Length; i++)
                if (players[i] != null && players[i].gameObject.activeInHierarchy)
                    return players[i];
            return players.Length == 0 ? null : players[0];
        }

        private static Character FindCharacterTemplate(UIMenuLobby lobby, int characterType)
        {
            // The game's character list is searched first, then the grid cells including alternate
            // characters.
            var gm = Singleton<GameManager>.Instance;
            if (gm != null && gm.characters != null)
                for (int i = 0; i < gm.characters.Length; i++)
                    if (gm.characters[i] != null
                        && (int)gm.characters[i].characterType == characterType)
                        return gm.characters[i];
            var cells = lobby.characterGridCells;
            if (cells != null)
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i] == null) continue;
                    var c = cells[i].currentCharacter;
                    if (c != null && (int)c.characterType == characterType) return c;
                    if (cells[i].altCharacter != null
                        && (int)cells[i].altCharacter.characterType == characterType)
                        return cells[i].altCharacter;
                }
            return null;
        }

        /// <summary>Drives the slot's character model through the stock
        /// (non-public) UIPlayer.SetCharacterModel.</summary>
        private static void SetCharacterModel(UILobbyPlayer slot, Character character)
        {
            if (_setCharacterModel == null)
                _setCharacterModel = typeof(UIPlayer).GetMethod("SetCharacterModel",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            _setCharacterModel?.Invoke(slot, new object[] { character });
        }

        private void ApplyCloneLook(RemoteSlot rs, bool ready)
        {
            var clone = rs.Clone;
            if (clone == null) return;

            // Colors.
            var icon = clone.GetComponentInChildren<UIPlayerIcon>(true);
            if (icon != null) icon.SetColor(rs.BorderColor);
            var circle = CircleOf(clone);
            if (circle != null)
            {
                circle.sprite = ready ? clone.circleSpriteFilled : clone.circleSpriteDashed;
                if (ready)
                    circle.color = rs.CircleCharacter;
                else if (rs.NeutralCaptured)
                    circle.color = rs.CircleNeutral;
            }

            // Avatar — wave when ready, idle otherwise.
            var c = clone.character;
            if (c != null && c.anim != null)
            {
                if (ready)
                {
                    c.anim.ResetTrigger("Idle");
                    c.anim.SetTrigger("Wave");
                    c.SetFacialExpression(c.victoryFace, 0.7f);
                }
                else
                {
                    c.anim.ResetTrigger("Wave");
                    c.anim.SetTrigger("Idle");
                    c.SetFacialExpression(c.idleFace, 0.7f);
                }
            }
        }

        private static void ComputeCharacterColors(Character character, out Color border,
            out Color background)
        {
            var hsb = HSBColor.FromColor(character.Color);
            // Border brightness is capped at 0.88 for saturated colors (s above 0.25) and 0.7 for
            // pale ones; for example h, s=0.5, b=1.0 gives b=0.88.
            hsb.b = hsb.s > 0.25f ? Mathf.Min(hsb.b, 0.88f) : Mathf.Min(hsb.b, 0.7f);
            border = HSBColor.ToColor(hsb);
            // The background is the same hue, nearly white: brightness 0.97 and saturation at most
            // 0.25.
            hsb.b = 0.97f;
            hsb.s = Mathf.Min(hsb.s, 0.25f);
            background = HSBColor.ToColor(hsb);
        }

        /// <summary>Nothing on a remote slot can be acted on, so the join/
        /// ready/locked prompts stay hidden.</summary>
        private static void HideClonePrompts(UILobbyPlayer clone)
        {
            if (clone.hatNavigation != null) clone.hatNavigation.Hide();
            var circle = clone.transform.Find("Circle");
            if (circle == null) return;
            DeactivateChild(circle, "JoinPrompt");
            DeactivateChild(circle, "ReadyPrompt");
            DeactivateChild(circle, "LockedPrompt");
            DeactivateChild(circle, "LockedOverlay");
        }

        private static void DeactivateChild(Transform parent, string name)
        {
            var t = parent.Find(name);
            if (t != null) t.gameObject.SetActive(false);
        }

        private void DestroyRemoteSlot(int globalIndex)
        {
            if (!_remoteSlots.TryGetValue(globalIndex, out var rs)) return;
            if (rs.Clone != null)
            {
                // The model is detached through SetCharacterModel before the clone is destroyed.
                if (rs.Clone.character != null) SetCharacterModel(rs.Clone, null);
                Destroy(rs.Clone.gameObject);
            }
            _remoteSlots.Remove(globalIndex);
            UiPlugin.Log?.LogInfo("[Online] remote slot g" + globalIndex + " removed");
        }

        private void ClearRemoteSlots()
        {
            if (_remoteSlots.Count > 0)
            {
                _remoteSweep.Clear();
                foreach (var kv in _remoteSlots) _remoteSweep.Add(kv.Key);
                for (int i = 0; i < _remoteSweep.Count; i++) DestroyRemoteSlot(_remoteSweep[i]);
            }
            DestroySearchSlot();
            if (_presenceSlots.Count > 0)
            {
                _presenceSweep.Clear();
                foreach (var kv in _presenceSlots) _presenceSweep.Add(kv.Key);
                for (int i = 0; i < _presenceSweep.Count; i++) DestroyPresenceSlot(_presenceSweep[i]);
            }
            RestoreAllTintedCells();
            // Local rows are put back only if their stock state was captured.
            if (_capturedStock) RestoreStockSlots();
        }

        // ---- presence spots: a "?" slot for each remote machine with no
        // rendered slot yet ----
        private void RenderPresenceSlots(UIMenuLobby lobby, RosterManager roster)
        {
            var players = lobby.uiPlayers;
            if (players == null || players.Length == 0 || players[0] == null) return;
            var row = players[0].transform.parent;
            if (row == null) return;
            var machines = roster.Machines;
            for (int i = 0; i < machines.Count; i++)
            {
                var m = machines[i];
                // A remote machine gets a "?" spot until one of its slots has a rendered clone.
                if (m.MachineId != Session.LocalMachineId && !MachineRepresented(roster, m.MachineId))
                    EnsurePresenceSlot(m, lobby, row);
            }
            _presenceSweep.Clear();
            foreach (var kv in _presenceSlots)
            {
                bool keep = false;
                for (int i = 0; i < machines.Count; i++)
                {
                    if (machines[i].MachineId == kv.Key)
                    {
                        // A spot is kept only while its machine is still present, remote and
                        // unrepresented.
                        keep = kv.Key != Session.LocalMachineId && !MachineRepresented(roster, kv.Key);
                        break;
                    }
                }
                if (!keep) _presenceSweep.Add(kv.Key);
            }
            for (int i = 0; i < _presenceSweep.Count; i++) DestroyPresenceSlot(_presenceSweep[i]);
        }

        private void EnsurePresenceSlot(MachineInfo m, UIMenuLobby lobby, Transform row)
        {
            if (!_presenceSlots.TryGetValue(m.MachineId, out var ps))
            {
                var clone = CreateRemoteClone(lobby, row, "BoomOnline.PresenceSlot." + m.MachineId, 0);
                if (clone == null) return;
                AddPresenceMark(clone);
                var icon = clone.GetComponentInChildren<UIPlayerIcon>(true);
                if (icon != null) icon.SetActive(false);
                ps = new PresenceSlot { Clone = clone };
                _presenceSlots[m.MachineId] = ps;
                UiPlugin.Log?.LogInfo("[Online] presence spot shown for machine '" + m.Name + "'");
            }
            if (ps.Clone == null) return;
            SetNameplate(ps.Clone, MachineLabel(string.IsNullOrEmpty(m.Name) ? "..." : m.Name, m));
        }

        private static string DecorateName(string name, bool isHostMachine)
        {
            return isHostMachine ? name + " (HOST)" : name;
        }

        private static string MachineLabel(string name, MachineInfo m)
        {
            string label = DecorateName(name, m.IsHost);
            if (!m.IsHost)
            {
                var session = Net;
                int ping = session != null ? session.PingMsOf(m.MachineId) : -1;
                if (ping >= 0) label = label + "  " + ping + "ms";
            }
            return label;
        }

        private void AddPresenceMark(UILobbyPlayer clone)
        {
            var circleT = clone.transform.Find("Circle");
            var parent = circleT != null ? circleT : clone.transform;
            var go = new GameObject("BoomOnline.PresenceMark", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(120f, 120f);
            var mark = go.AddComponent<TextMeshProUGUI>();
            mark.text = "?";
            mark.alignment = TextAlignmentOptions.Center;
            mark.fontSize = 64f;
            mark.raycastTarget = false;
            var font = ResolveFont(clone);
            if (font != null) mark.font = font;
            var circle = CircleOf(clone);
            mark.color = circle != null ? circle.color : new Color(0.6f, 0.6f, 0.6f, 1f);
        }

        private void DestroyPresenceSlot(int machineId)
        {
            if (!_presenceSlots.TryGetValue(machineId, out var ps)) return;
            if (ps.Clone != null) Destroy(ps.Clone.gameObject);
            _presenceSlots.Remove(machineId);
            UiPlugin.Log?.LogInfo("[Online] presence spot removed (machine " + machineId + ")");
        }

        private bool MachineRepresented(RosterManager roster, int machineId)
        {
            var slots = roster.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                var s = slots[i];
                // Represented means a clone exists, not just a slot, so a slot without a character
                // yet still leaves the "?" spot.
                if (s.OwnerMachineId == machineId
                    && _remoteSlots.TryGetValue(s.GlobalIndex, out var rs) && rs.Clone != null)
                    return true;
            }
            return false;
        }

        /// <summary>Local players standing on a remotely claimed character
        /// are moved off it (and un-readied); claimed grid cells take the
        /// occupied look until the claim goes away.</summary>
        private void ReflectCharacterClaims(UIMenuLobby lobby, RosterManager roster)
        {
            if (lobby == null || roster == null) return;
            foreach (var p in lobby.uiPlayers)
            {
                if (p == null || !IsActiveHuman(p) || p.character == null) continue;
                if (!IsCharacterRemoteClaimed((int)p.character.characterType)) continue;
                // The local player is moved to the closest free cell and loses ready, so two
                // machines never ready the same character.
                if (p.currentGridCell != null) p.SelectClosestAvailableGridCell(p.currentGridCell);
                if (p.readyState == ReadyStateReady) p.SetReadyState(ReadyStateJoined, false);
            }
            var cells = lobby.characterGridCells;
            if (cells == null) return;
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                if (cell == null || cell.currentCharacter == null) continue;
                bool claimed = IsCharacterRemoteClaimed((int)cell.currentCharacter.characterType);
                bool tinted = _tinted.ContainsKey(cell);
                if (claimed)
                {
                    // The cell's own look is saved once, before the first tint, so it can be
                    // restored exactly.
                    if (!tinted)
                        _tinted[cell] = new CellVisual
                        {
                            Bg = cell.background.color, Sprite = cell.sprite.sprite, SpriteColor = cell.sprite.color
                        };
                    ApplyOccupiedLook(cell);
                }
                else if (tinted)
                {
                    RestoreCellVisual(cell);
                }
            }
        }

        private static void ApplyOccupiedLook(UICharacterGridCell cell)
        {
            if (cell.background != null) cell.background.color = cell.backgroundColorCharacter;
            if (cell.sprite != null && cell.currentCharacter != null)
            {
                cell.sprite.sprite = cell.currentCharacter.lobbySpriteHappy;
                cell.sprite.color = new Color(1f, 1f, 1f, 0.75f);
            }
        }

        private void RestoreCellVisual(UICharacterGridCell cell)
        {
            if (!_tinted.TryGetValue(cell, out var visual)) return;
            if (cell.background != null) cell.background.color = visual.Bg;
            if (cell.sprite != null)
            {
                cell.sprite.sprite = visual.Sprite;
                cell.sprite.color = visual.SpriteColor;
            }
            _tinted.Remove(cell);
        }

        private void RestoreAllTintedCells()
        {
            if (_tinted.Count == 0) return;
            _tintSweep.Clear();
            foreach (var kv in _tinted) _tintSweep.Add(kv.Key);
            for (int i = 0; i < _tintSweep.Count; i++) RestoreCellVisual(_tintSweep[i]);
        }

        /// <summary>Orders the lobby row by machine (roster slots, then
        /// unassigned local rows or the presence spot) and stamps badges
        /// and nameplates; the stock order and badges are captured first.</summary>
        private void UnifySlots(UIMenuLobby lobby, RosterManager roster)
        {
            var players = lobby.uiPlayers;
            if (!_capturedStock)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i] == null) continue;
                    _origSibling[players[i]] = players[i].transform.GetSiblingIndex();
                    var icon = players[i].GetComponentInChildren<UIPlayerIcon>(true);
                    if (icon != null) _origBadge[players[i]] = icon.playerID;
                }
                _capturedStock = true;
            }
            // Rows are ordered per machine in roster order: that machine's slots, then (local)
            // unassigned active rows or (remote) its presence spot.
            int sibling = 0;
            var machines = roster.Machines;
            for (int i = 0; i < machines.Count; i++)
            {
                var m = machines[i];
                bool local = m.MachineId == Session.LocalMachineId;
                foreach (var s in roster.Slots)
                {
                    if (s.OwnerMachineId != m.MachineId) continue;
                    var comp = SlotComponentFor(lobby, roster, s.GlobalIndex);
                    if (comp == null) continue;
                    comp.transform.SetSiblingIndex(sibling++);
                    bool bot = s.Type == SlotType.Bot;
                    // Bots show their plain slot name; human slots add host tag and ping.
                    StampSlot(comp, s.GlobalIndex, bot ? s.Name : MachineLabel(s.Name, m), !local, bot);
                }
                if (local)
                {
                    for (int j = 0; j < players.Length; j++)
                    {
                        var p = players[j];
                        // Local rows without a global slot still get placed and named.
                        if (p == null || !p.gameObject.activeInHierarchy || roster.GlobalOf(j) >= 0) continue;
                        p.transform.SetSiblingIndex(sibling++);
                        SetNameplate(p, MachineLabel(LocalMachineName(), m));
                    }
                }
                else if (_presenceSlots.TryGetValue(m.MachineId, out var ps) && ps.Clone != null)
                {
                    ps.Clone.transform.SetSiblingIndex(sibling++);
                }
            }
            // Slots whose owner is no longer in the machine list are placed at the end so they
            // stay visible.
            foreach (var s in roster.Slots)
            {
                if (IndexOfPresence(machines, s.OwnerMachineId) >= 0) continue;
                var comp = SlotComponentFor(lobby, roster, s.GlobalIndex);
                if (comp == null) continue;
                comp.transform.SetSiblingIndex(sibling++);
                StampSlot(comp, s.GlobalIndex, s.Name, !roster.IsSlotMine(s.GlobalIndex), s.Type == SlotType.Bot);
            }
        }

        private static int IndexOfPresence(IReadOnlyList<MachineInfo> machines, int machineId)
        {
            for (int i = 0; i < machines.Count; i++)
                if (machines[i].MachineId == machineId) return i;
            return -1;
        }

        private static string LocalMachineName()
        {
            string persona = SteamUtil.LocalPersonaName();
            return !string.IsNullOrEmpty(persona) ? persona : "Player";
        }

        private UILobbyPlayer SlotComponentFor(UIMenuLobby lobby, RosterManager roster, int globalIndex)
        {
            if (roster.IsSlotMine(globalIndex))
            {
                int local = roster.LocalOf(globalIndex);
                if (local < 0 || local >= lobby.uiPlayers.Length) return null;
                return lobby.uiPlayers[local];
            }
            return _remoteSlots.TryGetValue(globalIndex, out var rs) ? rs.Clone : null;
        }

        private void StampSlot(UILobbyPlayer comp, int globalIndex, string name, bool isClone, bool isBot = false)
        {
            var icon = comp.GetComponentInChildren<UIPlayerIcon>(true);
            if (icon != null)
            {
                var type = isBot ? BotPlayer : HumanPlayer;
                // The badge is reset only when its id or type differs, avoiding a redraw each
                // frame.
                if (icon.playerID != globalIndex || icon.playerType != type) icon.SetPlayer(globalIndex, type);
                // Clone icons are forced on; the stock row's icon state is left to the game.
                if (isClone) icon.SetActive(true);
            }
            // An empty name shows "Player N" with N one-based; global index 0 gives "Player 1".
            SetNameplate(comp, string.IsNullOrEmpty(name) ? "Player " + (globalIndex + 1) : name);
        }

        private void SetNameplate(UILobbyPlayer comp, string name)
        {
            // The nameplate is found by name, so it is created once per row and then only its text
            // is updated.
            var existing = comp.transform.Find("BoomOnline.Nameplate");
            TextMeshProUGUI text;
            if (existing == null)
            {
                var go = new GameObject("BoomOnline.Nameplate", typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(comp.transform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, 18f);
                rt.sizeDelta = new Vector2(240f, 36f);
                text = go.AddComponent<TextMeshProUGUI>();
                text.alignment = TextAlignmentOptions.Center;
                text.fontSize = 24f;
                text.color = Color.black;
                text.raycastTarget = false;
                text.enableWordWrapping = false;
                var font = ResolveFont(comp);
                if (font != null) text.font = font;
            }
            else
            {
                text = existing.GetComponent<TextMeshProUGUI>();
            }
            if (text != null && text.text != name) text.text = name;
        }

        private TMP_FontAsset ResolveFont(UILobbyPlayer near)
        {
            // The font is resolved once and then reused for every label.
            if (_font != null) return _font;
            var icon = near != null ? near.GetComponentInChildren<UIPlayerIcon>(true) : null;
            if (icon != null && icon.text != null) _font = icon.text.font;
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            return _font;
        }

        private void RestoreStockSlots()
        {
            var ui = Singleton<UIManager>.Instance;
            var lobby = ui != null ? ui.GetMenu(LobbyMenuType) as UIMenuLobby : null;
            foreach (var kv in _origBadge)
            {
                if (kv.Key == null) continue;
                var icon = kv.Key.GetComponentInChildren<UIPlayerIcon>(true);
                // Badges are restored as human even if the row was stamped as a bot.
                if (icon != null && icon.playerID != kv.Value) icon.SetPlayer(kv.Value, HumanPlayer);
            }
            if (lobby != null && lobby.uiPlayers != null)
            {
                for (int i = 0; i < lobby.uiPlayers.Length; i++)
                {
                    if (lobby.uiPlayers[i] == null) continue;
                    var plate = lobby.uiPlayers[i].transform.Find("BoomOnline.Nameplate");
                    if (plate != null) Destroy(plate.gameObject);
                }
            }
            _restoreBuf.Clear();
            foreach (var kv in _origSibling)
                if (kv.Key != null) _restoreBuf.Add(kv);
            // Restored in ascending stock index order so each SetSiblingIndex lands at its
            // original place without later moves shifting it.
            _restoreBuf.Sort((a, b) => a.Value.CompareTo(b.Value));
            for (int i = 0; i < _restoreBuf.Count; i++)
                _restoreBuf[i].Key.transform.SetSiblingIndex(_restoreBuf[i].Value);
            _origSibling.Clear();
            _origBadge.Clear();
            _capturedStock = false;
        }
    }
}
