// Stand-in for the Unity engine (UnityEngine.Events): events with runtime listeners, as
// BoomOnline calls them.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // A copied object gets its own event with the same listeners.
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        /// <summary>
        /// Unity's RemoveAllListeners removes only runtime listeners and keeps persistent ones set
        /// in the Inspector; this stub has no persistent listeners, so the event ends up empty.
        /// </summary>
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var l in _listeners.ToArray()) l();
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy._listeners = new List<UnityAction>(_listeners);
            return copy;
        }
    }

    public abstract class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var l in _listeners.ToArray()) l(arg0);
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent<T0>)MemberwiseClone();
            copy._listeners = new List<UnityAction<T0>>(_listeners);
            return copy;
        }
    }
}
