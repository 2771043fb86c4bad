// Stand-in for Rewired (the input middleware the game ships), with only what BoomOnline calls.
namespace Rewired
{
    public class Player
    {
        public int id;

        public readonly System.Collections.Generic.HashSet<string> buttonsDownThisFrame = new();
        public readonly System.Collections.Generic.Dictionary<string, float> axes = new();

        public Player(int id) => this.id = id;

        public bool GetButtonDown(string action) => buttonsDownThisFrame.Contains(action);

        public float GetAxis(string action) => axes.TryGetValue(action, out float v) ? v : 0f;
    }

    public class PlayerHelper
    {
        private readonly System.Collections.Generic.List<Player> _players = new();

        public Player GetPlayer(int playerId)
        {
            while (_players.Count <= playerId) _players.Add(new Player(_players.Count));
            return _players[playerId];
        }
    }

    public static class ReInput
    {
        public static bool isReady = true;
        public static PlayerHelper players { get; } = new();
        public static ControllerHelper controllers { get; } = new();
    }

    public class ControllerHelper
    {
        public Keyboard Keyboard { get; } = new();
        public System.Collections.Generic.List<Joystick> Joysticks { get; } = new();
    }

    // Key presses are fed in by the host: a key pressed between frames is down during the next frame.
    public class Keyboard
    {
        private readonly System.Collections.Generic.Dictionary<UnityEngine.KeyCode, int> _downFrame = new();

        public void Press(UnityEngine.KeyCode key) => _downFrame[key] = UnityEngine.Time.frameCount + 1;

        public bool GetKeyDown(UnityEngine.KeyCode key) =>
            _downFrame.TryGetValue(key, out int frame) && frame == UnityEngine.Time.frameCount;
    }

    public class Joystick
    {
        public T? GetTemplate<T>() where T : class => null;
    }

    public interface IGamepadTemplate
    {
        IControllerTemplateButton start { get; }
    }

    public interface IControllerTemplateButton
    {
        bool justPressed { get; }
    }
}

namespace Rewired.Integration.UnityUI
{
    // BoomOnline imports this namespace and calls nothing in it.
    public class RewiredStandaloneInputModule { }
}
