// Stand-in for the Unity engine (UnityEngine): the object model BoomOnline calls (Object,
// GameObject, Component, Behaviour, MonoBehaviour with its coroutines, Transform), holding real
// state. The host program drives it through PlayerLoop.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();

        private int _id;
        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public static implicit operator bool(Object? o) => o is not null && !o.Destroyed;

        // Destroy takes effect at the end of the current frame; DestroyImmediate at once.
        public static void Destroy(Object? obj)
        {
            if (obj is not null && !obj.Destroyed && !PlayerLoop.PendingDestroy.Contains(obj))
                PlayerLoop.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object? obj)
        {
            if (obj is null || obj.Destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform: Debug.LogError("Destroying the transform component is not permitted."); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        internal void MarkDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// Does nothing in this stub, which has no scenes; in Unity the object is moved out of its
        /// scene so that loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live)
                if (o is T t && IsFindable(o)) list.Add(t);
            return list.ToArray();
        }

        // Scene searches skip objects that sit on inactive GameObjects.
        private static bool IsFindable(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => false,
        };

        internal static T[] FindAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live)
                if (o is T t) list.Add(t);
            return list.ToArray();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, false, (position, rotation));

        public static T Instantiate<T>(T original, Transform? parent, bool instantiateInWorldSpace) where T : Object =>
            Clone(original, parent, instantiateInWorldSpace, null);

        // Clones the whole hierarchy under the original (for a component: under its GameObject)
        // and returns the matching copy. Every component is copied field by field; references to
        // objects inside the copied hierarchy point at their copies. The copy is placed before its
        // behaviours wake.
        private static T Clone<T>(T original, Transform? parent, bool instantiateInWorldSpace, (Vector3 Pos, Quaternion Rot)? place) where T : Object
        {
            if (original is null || original.Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject? sourceGo = original switch { GameObject g => g, Component c => c.gameObject, _ => null };
            if (sourceGo == null)
            {
                // A plain Object is copied field by field, shallowly, and keeps its name; Unity
                // copies its serialized data and names the copy with (Clone) appended.
                var copy = (Object)original.MemberwiseClone();
                copy.Destroyed = false;
                copy.Register();
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clones = new List<Object>();
            CloneTree(sourceGo, map, clones);
            foreach (var c in clones) RemapFields(c, map);

            var root = (GameObject)map[sourceGo];
            root.name = sourceGo.name + "(Clone)";
            root.transform.ParentRaw = null;
            if (parent != null) root.transform.SetParent(parent, instantiateInWorldSpace);
            if (place is { } p) { root.transform.position = p.Pos; root.transform.rotation = p.Rot; }
            if (root.activeInHierarchy) root.Activated(true);
            return (T)map[original];
        }

        private static void CloneTree(GameObject go, Dictionary<Object, Object> map, List<Object> clones)
        {
            var copy = (GameObject)go.MemberwiseClone();
            copy.Destroyed = false;
            copy.Register();
            copy.Components = new List<Component>();
            map[go] = copy;
            clones.Add(copy);
            foreach (var c in go.Components)
            {
                // Every field of the component is copied, private and non-serialized ones
                // included; Unity copies only serialized fields, so there a clone's other fields
                // start at their initial values.
                var cc = (Component)c.MemberwiseClone();
                cc.Destroyed = false;
                cc.Register();
                cc.ResetForClone();
                copy.Components.Add(cc);
                map[c] = cc;
                clones.Add(cc);
            }
            foreach (var child in go.transform.Children) CloneTree(child.gameObject, map, clones);
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private static void RemapFields(Object target, Dictionary<Object, Object> map)
        {
            var type = target.GetType();
            if (!FieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && f.FieldType != typeof(string)) list.Add(f);
                FieldCache[type] = fields = list.ToArray();
            }
            // Reference fields other than Objects, Object arrays, Object lists and events stay
            // shared with the original, for example a List<int> or an instance of a plain class;
            // Unity's serialized copy gives the clone its own instances of these.
            foreach (var f in fields)
            {
                var value = f.GetValue(target);
                switch (value)
                {
                    case Object o:
                        if (map.TryGetValue(o, out var mapped)) f.SetValue(target, mapped);
                        break;
                    case Array arr when typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()):
                        var newArr = (Array)arr.Clone();
                        for (int i = 0; i < newArr.Length; i++)
                            if (newArr.GetValue(i) is Object e && map.TryGetValue(e, out var me)) newArr.SetValue(me, i);
                        f.SetValue(target, newArr);
                        break;
                    case IList list when value.GetType().IsGenericType
                                         && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                         && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                        var newList = (IList)Activator.CreateInstance(value.GetType())!;
                        foreach (var e in list) newList.Add(e is Object eo && map.TryGetValue(eo, out var ml) ? ml : e);
                        f.SetValue(target, newList);
                        break;
                    case Events.UnityEventBase ev:
                        f.SetValue(target, ev.Copy());
                        break;
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];

        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when a tag is set that is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Any int is stored in this stub; Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.ParentRaw)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Activated(after);
        }

        // Runs the enable/disable callbacks over this subtree after its activeInHierarchy changed.
        internal void Activated(bool active)
        {
            if (Destroyed) return;
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.ActiveChanged(active);
            foreach (var child in transform.Children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.Activated(active);
        }

        /// <summary>
        /// A tag that is not defined gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (var o in Live)
                if (o is GameObject go && go.tag == tag && go.activeInHierarchy) list.Add(go);
            return list.ToArray();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            if (c is INeedsRectTransform && transform is not RectTransform) UseRectTransform();
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.ActiveChanged(true);
            return c;
        }

        private void Attach(Component c)
        {
            c.Owner = this;
            Components.Add(c);
        }

        // UI components turn the object's Transform into a RectTransform in the same place of the
        // hierarchy, as the engine does.
        private void UseRectTransform()
        {
            var old = transform;
            var rect = new RectTransform
            {
                Owner = this, ParentRaw = old.ParentRaw, Children = old.Children,
                localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale,
            };
            if (old.ParentRaw != null) old.ParentRaw.Children[old.ParentRaw.Children.IndexOf(old)] = rect;
            foreach (var child in rect.Children) child.ParentRaw = rect;
            Components[0] = rect;
            old.MarkDestroyed();
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Destroying();
            Components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.Destroying();
            foreach (var c in Components) c.MarkDestroyed();
            transform.ParentRaw?.Children.Remove(transform);
            MarkDestroyed();
        }

        public T? GetComponent<T>() => (T?)(object?)GetComponent(typeof(T));

        internal Component? GetComponent(Type type)
        {
            foreach (var c in Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T? GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T? GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components)
                if (c is T t) list.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }

        public T? GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.ParentRaw)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    // Marks the UI components that need a RectTransform.
    internal interface INeedsRectTransform { }

    public class Component : Object
    {
        internal GameObject Owner = null!;

        public GameObject gameObject => Owner;

        public Transform transform => Owner.transform;

        public override string name { get => Owner.name; set => Owner.name = value; }

        public bool CompareTag(string tag) => Owner.CompareTag(tag);

        public T? GetComponent<T>() => Owner.GetComponent<T>();

        public T? GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>(false);

        public T? GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);

        public T? GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        internal virtual void ResetForClone() { }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started, EnableSent;
        internal List<Coroutine> Routines = new List<Coroutine>();

        internal override void ResetForClone()
        {
            Awoken = Started = EnableSent = false;
            Routines = new List<Coroutine>();   // a copy starts without the original's coroutines
        }

        internal void ActiveChanged(bool active)
        {
            if (active)
            {
                if (!Awoken)
                {
                    Awoken = true;
                    PlayerLoop.Behaviours.Add(this);
                    PlayerLoop.Call(this, "Awake");
                    if (Destroyed || !gameObject.activeInHierarchy) return;
                }
                if (enabled && !EnableSent) { EnableSent = true; PlayerLoop.Call(this, "OnEnable"); }
            }
            else
            {
                if (EnableSent) { EnableSent = false; PlayerLoop.Call(this, "OnDisable"); }
                StopAllCoroutines();
            }
        }

        internal void EnabledChanged()
        {
            if (!Awoken || !gameObject.activeInHierarchy) return;
            if (enabled && !EnableSent) { EnableSent = true; PlayerLoop.Call(this, "OnEnable"); }
            else if (!enabled && EnableSent) { EnableSent = false; PlayerLoop.Call(this, "OnDisable"); }
        }

        internal void Destroying()
        {
            if (EnableSent) { EnableSent = false; PlayerLoop.Call(this, "OnDisable"); }
            StopAllCoroutines();
            if (Awoken) PlayerLoop.Call(this, "OnDestroy");
            PlayerLoop.Behaviours.Remove(this);
        }

        // Runs the routine up to its first yield now; the host loop resumes it each frame.
        public Coroutine? StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Routines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine? routine)
        {
            if (routine == null) return;
            routine.Done = true;
            Routines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in Routines.ToArray())
                if (co.Root == routine) StopCoroutine(co);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in Routines) co.Done = true;
            Routines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal bool Done;
        private Func<bool>? _waiting;
        private int _steppedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            Root = routine;
            _stack.Push(routine);
        }

        // Called once a frame by the host loop (and once by StartCoroutine).
        internal void Step()
        {
            if (Done || _steppedFrame == Time.frameCount) return;
            if (_waiting != null && _waiting()) return;
            _waiting = null;
            _steppedFrame = Time.frameCount;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (Done) return;
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        float until = Time.time + w.Seconds;
                        _waiting = () => Time.time < until;
                        return;
                    case WaitForSecondsRealtime w:
                        float untilReal = Time.unscaledTime + w.Seconds;
                        _waiting = () => Time.unscaledTime < untilReal;
                        return;
                    case Coroutine other:
                        _waiting = () => !other.Done;
                        return;
                    default:
                        return;   // null and anything else: the next frame
                }
            }
            Finish();
        }

        private void Finish()
        {
            Done = true;
            _owner.Routines.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform? ParentRaw;
        internal List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent => ParentRaw;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform? p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, ParentRaw)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            ParentRaw?.Children.Remove(this);
            ParentRaw = p;
            p?.Children.Add(this);
            // Only world position and rotation are kept; Unity also adjusts localScale so that the
            // world scale stays, which this stub leaves unchanged.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) gameObject.Activated(nowActive);
        }

        public Vector3 position
        {
            get => ParentRaw == null ? localPosition : ParentRaw.TransformPoint(localPosition);
            set => localPosition = ParentRaw == null ? value : ParentRaw.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ParentRaw == null ? localRotation : ParentRaw.rotation * localRotation;
            set => localRotation = ParentRaw == null ? value : Quaternion.Inverse(ParentRaw.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return ParentRaw == null ? local : ParentRaw.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = ParentRaw == null ? p : ParentRaw.InverseTransformPoint(p);
            var unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(unrotated.x, localScale.x), Div(unrotated.y, localScale.y), Div(unrotated.z, localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        // Finds a descendant by a slash-separated path of child names, inactive ones included.
        public Transform? Find(string path)
        {
            Transform? current = this;
            foreach (var part in path.Split('/'))
            {
                Transform? next = null;
                foreach (var c in current.Children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A root transform reports 0 here; Unity gives its index among the root objects of its
        /// scene.
        /// </summary>
        public int GetSiblingIndex() => ParentRaw == null ? 0 : ParentRaw.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform is not moved in this stub, while Unity reorders it among its
            // scene's root objects.
            if (ParentRaw == null) return;
            var list = ParentRaw.Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }
    }
}
