// Stand-in for DOTween (the tweening middleware the game ships), with only what BoomOnline calls.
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
