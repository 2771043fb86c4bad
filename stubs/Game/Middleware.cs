// Stand-in for the middleware the game ships (Rewired, I2 Localization, DOTween, FMOD), with only what BoomOnline calls.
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

    // Key presses are fed in by the host, one frame at a time.
    public class Keyboard
    {
        public readonly System.Collections.Generic.HashSet<UnityEngine.KeyCode> pressedThisFrame = new();

        public bool GetKeyDown(UnityEngine.KeyCode key) => pressedThisFrame.Contains(key);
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
namespace Rewired.Integration.UnityUI { public class RewiredEventSystem { } }
namespace I2.Loc
{
    public class Localize : UnityEngine.MonoBehaviour
    {
        public void OnLocalize(bool force) { }
    }
}
namespace DG.Tweening
{
    // Tweens land at their end value at once.
    public class Tween
    {
        private bool _active = true;

        public bool IsActive() => _active;

        public void Rewind(bool includeDelay) { }

        public void Kill() => _active = false;
    }

    public class Sequence : Tween
    {
        public bool isPlaying;

        public void Pause() => isPlaying = false;

        public void Play() => isPlaying = true;
    }

    public static class ShortcutExtensions
    {
        public static Tween DOFade(this UnityEngine.CanvasGroup target, float endValue, float duration)
        {
            target.alpha = endValue;
            return new Tween();
        }
    }
}
namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    public struct EventInstance
    {
        private readonly string? _path;
        private bool _released;

        public EventInstance(string path) { _path = path; _released = false; }

        public bool isValid() => _path != null && !_released;

        public void stop(STOP_MODE mode) { }

        public void release() => _released = true;
    }
}
namespace FMODUnity { public static class RuntimeManager { } }
