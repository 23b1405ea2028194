// Stand-in for Unity's engine (UnityEngine, UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): the
// frame loop with Unity's messages and coroutines, GameObjects and components, Application, PlayerPrefs, Input,
// Time, Random and the small value types the game uses. Nothing is drawn: renderers, cameras, audio, sprites
// and textures only hold their values. EngineLoop is the part Unity's player does; the example and tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static Action<int> SceneBuilder;
        public static int SceneCount = 1;

        internal static readonly List<GameObject> objects = new List<GameObject>();   // live scene objects
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static List<Action> later = new List<Action>();
        static readonly List<KeyValuePair<Object, double>> destroys = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), keysUp = new HashSet<KeyCode>();
        static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static bool building, bootBuild;
        internal static int pendingLevel = -1, frame;

        public static void Start()
        {
            Build(0, true);
            Application.loadedLevel = 0;
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            frame++;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.now += Time.deltaTime;
            keysUp = keysDown; keysDown = pressed; pressed = new HashSet<KeyCode>();
            var actions = later; later = new List<Action>();
            foreach (var action in actions) Guard(action);
            for (int pass = 0; pass < 10 && StartPending(); pass++) { }
            foreach (var b in Behaviours()) if (b.started && b.enabledState && !b.destroyed) Send(b, "Update");
            RunCoroutines();
            DG.Tweening.DOTween.Step(Time.deltaTime);
            RunDestroys();
            if (pendingLevel >= 0) LoadNow();
        }

        public static void RunLater(Action action) => later.Add(action);

        public static void Reset()
        {
            foreach (var go in objects) MarkDestroyed(go);
            objects.Clear(); coroutines.Clear(); later.Clear(); destroys.Clear();
            keysDown.Clear(); keysUp.Clear(); pressed.Clear();
            building = bootBuild = false; pendingLevel = -1; frame = 0;
            Application.loadedLevel = 0; Application.OpenedURLs.Clear();
            Time.now = 0; Time.deltaTime = 0; Time.timeScale = 1f;
            DG.Tweening.DOTween.Clear();
            Resources.Forget(); PlayerPrefs.Forget();
        }

        public static void PressKey(KeyCode key) => pressed.Add(key);

        public static void ApplicationPause(bool paused)
        {
            foreach (var b in Behaviours()) if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnApplicationPause", paused);
        }

        public static void ApplicationQuit()
        {
            foreach (var b in Behaviours()) if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
        }

        public static void MakePrefab(GameObject go)
        {
            go.isPrefab = true;
            objects.Remove(go);
            foreach (var child in go.transform.children) MakePrefab(child.gameObject);
        }

        public static IEnumerable<GameObject> SceneObjects() => objects.Where(o => !o.destroyed).ToList();

        // ---- internals ----

        static void Build(int level, bool boot)
        {
            building = true; bootBuild = boot;
            try { SceneBuilder?.Invoke(level); }
            finally { building = false; bootBuild = false; }
            foreach (var go in objects.ToArray()) if (go.transform.parentT is null) Refresh(go);
        }

        static void LoadNow()
        {
            int level = pendingLevel;
            pendingLevel = -1;
            foreach (var go in objects.ToArray()) if (!go.destroyed && !go.keep && go.transform.parentT is null) DestroyNow(go);
            objects.RemoveAll(o => o.destroyed);
            Build(level, false);
            Application.loadedLevel = level;
            foreach (var b in Behaviours()) if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnLevelWasLoaded", level);
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in objects) if (!go.destroyed) foreach (var c in go.components) if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        static bool StartPending()
        {
            bool any = false;
            foreach (var b in Behaviours())
                if (!b.started && b.enabledState && !b.destroyed) { b.started = true; any = true; Send(b, "Start"); }
            return any;
        }

        internal static IEnumerable<GameObject> Live() => objects.Where(o => !o.destroyed);

        static void Guard(Action action)
        {
            try { action(); } catch (Exception e) { Debug.LogException(e); }
        }

        // Unity messages are found by name, private ones too; a message that throws is logged and play goes on.
        internal static void Send(MonoBehaviour b, string name, params object[] args)
        {
            var key = (b.GetType(), name);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                messages[key] = method;
            }
            if (method == null) return;
            try
            {
                if (method.Invoke(b, args.Length == 0 ? null : args) is IEnumerator routine) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Brings every behaviour of go and its children to the state its active flags ask for (Awake, OnEnable,
        // OnDisable); waits while a scene is being built.
        internal static void Refresh(GameObject go)
        {
            if (building || go.isPrefab || go.destroyed) return;
            foreach (var c in go.components.ToArray()) RefreshOne(go, c);
            foreach (var child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void RefreshOne(GameObject go, Component c)
        {
            if (building || go.isPrefab || go.destroyed || !(c is MonoBehaviour b) || b.destroyed) return;
            if (go.activeInHierarchy && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (go.activeInHierarchy && b.m_Enabled && !b.enabledState && !b.destroyed) { b.enabledState = true; Send(b, "OnEnable"); }
            else if ((!go.activeInHierarchy || !b.m_Enabled) && b.enabledState) { b.enabledState = false; Send(b, "OnDisable"); }
            if (!go.activeInHierarchy) StopCoroutines(b);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay) =>
            destroys.Add(new KeyValuePair<Object, double>(obj, Time.now + delay));

        static void RunDestroys()
        {
            var due = destroys.Where(d => d.Value <= Time.now).ToList();
            destroys.RemoveAll(d => d.Value <= Time.now);
            foreach (var d in due) DestroyNow(d.Key);
            objects.RemoveAll(o => o.destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                SendDestroy(go);
                MarkDestroyed(go);
                go.transform.parentT?.children.Remove(go.transform);
            }
            else if (obj is Transform) Debug.LogError("Destroying the Transform component is not permitted.");
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b && !c.go.isPrefab)
                {
                    if (b.enabledState) { b.enabledState = false; Send(b, "OnDisable"); }
                    if (b.awoken) Send(b, "OnDestroy");
                    StopCoroutines(b);
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void SendDestroy(GameObject go)
        {
            if (!go.isPrefab)
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour b && !b.destroyed)
                    {
                        if (b.enabledState) { b.enabledState = false; Send(b, "OnDisable"); }
                        if (b.awoken) Send(b, "OnDestroy");
                    }
            foreach (var child in go.transform.children.ToArray()) SendDestroy(child.gameObject);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) { c.destroyed = true; if (c is MonoBehaviour b) StopCoroutines(b); }
            foreach (var child in go.transform.children) MarkDestroyed(child.gameObject);
        }

        // ---- coroutines ----

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("StartCoroutine: '" + owner.name + "' is inactive, the coroutine does not start.");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            Advance(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
            }
            catch (Exception e) { c.done = true; Debug.LogException(e); return; }
            c.wait = c.routine.Current;
            c.frame = frame;
            if (c.wait is WaitForSeconds w) c.until = Time.now + w.seconds;
        }

        static void RunCoroutines()
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                bool ready = c.wait is WaitForSeconds ? Time.now >= c.until
                    : c.wait is WWW www ? www.isDone
                    : c.wait is Coroutine other ? other.done
                    : frame > c.frame;
                if (ready) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void StopCoroutines(MonoBehaviour b)
        {
            foreach (var c in coroutines) if (ReferenceEquals(c.owner, b)) c.done = true;
        }

        // ---- Instantiate: a deep copy of the hierarchy and of its components' serialized fields ----

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("Instantiate: the original object is null.");
            if (original is GameObject go) return CloneTree(go, position, rotation);
            if (original is Component c)
            {
                var root = CloneTree(c.go, position, rotation);
                return root.components[c.go.components.IndexOf(c)];
            }
            return original.CloneAsset();
        }

        static GameObject CloneTree(GameObject source, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyObject(source, null, map);
            root.name = source.name + "(Clone)";
            root.transform.lp = position ?? source.transform.position;
            if (rotation.HasValue) root.transform.lr = rotation.Value;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, pair.Value, sc.GetType(), map, 0);
            Refresh(root);
            return root;
        }

        static GameObject CopyObject(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            go.selfActive = source.selfActive;
            if (source.transform is RectTransform rect) { go.EnsureRectTransform(); ((RectTransform)go.transform).sizeDelta = rect.sizeDelta; }
            var t = go.transform;
            t.lp = source.transform.lp; t.lr = source.transform.lr; t.ls = source.transform.ls;
            if (!(parent is null)) { t.parentT = parent; parent.children.Add(t); }
            map[source] = go; map[source.transform] = t;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go; go.components.Add(copy); map[c] = copy;
            }
            foreach (var child in source.transform.children) CopyObject(child.gameObject, t, map);
            return go;
        }

#pragma warning disable SYSLIB0050   // Unity's own [Serializable] / [NonSerialized] rules, not .NET serialization
        // Unity's rule: public or [SerializeField] fields of serializable types are copied; the rest keep the
        // values the constructor gave them.
        static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType))
                        f.SetValue(target, CopyValue(f.GetValue(source), map, depth + 1));
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System");
        }
#pragma warning restore SYSLIB0050

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is null) return null;
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || depth > 10) return value;
            if (value is Array array)
            {
                var result = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                return result;
            }
            if (value is IList list)
            {
                var result = (IList)Activator.CreateInstance(t);
                foreach (var item in list) result.Add(CopyValue(item, map, depth));
                return result;
            }
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return value;
            object made = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(value, made, t, map, depth);
            return made;
        }
    }

    // ---------------------------------------------------------------- objects and components

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    public class Object
    {
        static int lastId;
        internal bool destroyed;
        internal int instanceId = ++lastId;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => EngineLoop.Clone(original, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, null);

        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++lastId;
            copy.destroyed = false;
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true, isPrefab, keep;

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            keep = EngineLoop.bootBuild;
            transform = new Transform { go = this };
            this.components.Add(transform);
            EngineLoop.objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public bool activeSelf => selfActive;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; !(t is null); t = t.parentT) if (!t.go.selfActive) return false;
                return true;
            }
        }

        [Obsolete("use SetActive")]
        public bool active { get => activeInHierarchy; set => SetActive(value); }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            EngineLoop.Refresh(this);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform)) EnsureRectTransform();
                return transform;
            }
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) EnsureRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            EngineLoop.RefreshOne(this, c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.destroyed && c is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive, false);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            foreach (var c in components)
                if (!c.destroyed && c is T found) { list.Add(found); if (firstOnly) return; }
            foreach (var child in transform.children)
            {
                if (!includeInactive && !child.go.selfActive) continue;
                child.go.Collect(list, includeInactive, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }

        // UI components live on a RectTransform, which takes the plain Transform's place.
        internal void EnsureRectTransform()
        {
            if (transform is RectTransform) return;
            var old = transform;
            var rect = new RectTransform { go = this, lp = old.lp, lr = old.lr, ls = old.ls, parentT = old.parentT };
            if (!(old.parentT is null)) old.parentT.children[old.parentT.children.IndexOf(old)] = rect;
            foreach (var child in old.children) { child.parentT = rect; rect.children.Add(child); }
            components[components.IndexOf(old)] = rect;
            transform = rect;
            old.destroyed = true;
        }

        /// <summary>
        /// A name containing '/' is compared whole against each object's name here. Unity reads
        /// such a name as a path through the hierarchy, so a lookup like "Parent/Child" finds
        /// nothing in this stub but can find the child in Unity.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.Live().FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        /// <summary>
        /// A tag that no object uses gives null here, and FindGameObjectsWithTag below gives an
        /// empty array. Unity throws for a tag that is not defined in the project's tag settings,
        /// and gives these results only for defined tags.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => EngineLoop.Live().FirstOrDefault(o => o.tag == tag && o.activeInHierarchy);

        public static GameObject[] FindGameObjectsWithTag(string tag) => EngineLoop.Live().Where(o => o.tag == tag && o.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        internal bool awoken, enabledState, started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                EngineLoop.RefreshOne(go, this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
    }

    // Rotation is held but not composed: a world position is the parent's position plus the scaled local one.
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp, ls = new Vector3(1f, 1f, 1f);
        internal Quaternion lr = Quaternion.identity;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Quaternion rotation { get => lr; set => lr = value; }
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.position + Vector3.Scale(parentT.lossyScale, lp);
            set => lp = parentT is null ? value : Unscale(value - parentT.position, parentT.lossyScale);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                ls = parent is null ? worldScale : Unscale(worldScale, parent.lossyScale);
            }
            EngineLoop.Refresh(go);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition
        {
            // Reads and writes the x and y of the local position directly, with no anchors or
            // pivot taken into account. In Unity the anchored position is the pivot's offset from
            // the anchor reference point, so the two agree only when the anchors sit at the
            // parent's pivot.
            get => new Vector2(lp.x, lp.y);
            set => lp = new Vector3(value.x, value.y, lp.z);
        }
    }

    public class ScriptableObject : Object
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        public static ScriptableObject CreateInstance(string className)
        {
            if (!types.TryGetValue(className, out var type))
            {
                type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types)
                    .FirstOrDefault(t => (t.Name == className || t.FullName == className) && t.IsSubclassOf(typeof(ScriptableObject)) && !t.IsAbstract);
                types[className] = type;
            }
            if (type == null) { Debug.LogError("CreateInstance: no ScriptableObject class named " + className + "."); return null; }
            return CreateInstance(type);
        }

        /// <summary>
        /// Only constructs the instance. Unity also calls Awake and OnEnable on a new
        /// ScriptableObject, so code in those methods does not run in this stub.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }

    // ---------------------------------------------------------------- coroutines

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal int frame;
        internal double until;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Never touches the network: any address "downloads" on the next frame and gives a blank texture.
    public sealed class WWW
    {
        readonly int readyFrame;
        public WWW(string url) { readyFrame = EngineLoop.frame + 1; }
        public bool isDone => EngineLoop.frame >= readyFrame;
        public Texture2D texture => new Texture2D(1, 1);
    }

    // ---------------------------------------------------------------- rendering, camera, audio, assets

    public class Renderer : Component
    {
        public bool enabled = true;
        public string sortingLayerName = "Default";
        public int sortingOrder;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public Color backgroundColor;
        public bool orthographic;
        public float orthographicSize = 5f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var go in EngineLoop.Live())
                    if (go.tag == "MainCamera" && go.activeInHierarchy)
                    {
                        var camera = go.GetComponent<Camera>();
                        if (camera != null && camera.enabled) return camera;
                    }
                return null;
            }
        }

        public void CopyFrom(Camera other)
        {
            // The orthographic flag and the projection settings other than orthographicSize are
            // not copied here. Unity's CopyFrom copies all of the other camera's settings before
            // matching its transform.
            backgroundColor = other.backgroundColor; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
            cullingMask = other.cullingMask; targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        public void Render() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool mute;
        public void PlayOneShot(AudioClip clip) { }
    }

    public sealed class AudioClip : Object { }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width => w;
        public virtual int height => h;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { w = width; h = height; }
    }

    public sealed class RenderTexture : Texture { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }

        /// <summary>
        /// The rect and pivot arguments are dropped, so the sprite keeps only the texture. Unity's
        /// Sprite.Create cuts the sprite from that rect of the texture and places its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    // Every resource is a blank placeholder sprite (one per path, as Unity hands out one asset).
    public static class Resources
    {
        static readonly Dictionary<string, Sprite> loaded = new Dictionary<string, Sprite>();

        public static Object Load(string path, Type systemTypeInstance)
        {
            // Only types that a Sprite can be assigned to are loaded. For example, Load<Texture2D>
            // or Load<AudioClip> gives null here, where Unity would return the asset stored at
            // that path.
            if (!systemTypeInstance.IsAssignableFrom(typeof(Sprite))) return null;
            if (!loaded.TryGetValue(path, out var sprite))
                loaded[path] = sprite = new Sprite { name = path.Substring(path.LastIndexOf('/') + 1), texture = new Texture2D(1, 1) };
            return sprite;
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        internal static void Forget() => loaded.Clear();
    }

    // ---------------------------------------------------------------- application, time, input, prefs

    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11 }
    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }
    public enum ScreenOrientation { Portrait }

    public static class Application
    {
        public static readonly List<string> OpenedURLs = new List<string>();

        public static int loadedLevel { get; internal set; }
        public static int levelCount => EngineLoop.SceneCount;
        public static void LoadLevel(int index) => EngineLoop.pendingLevel = index;   // happens at the end of the frame
        /// <summary>
        /// A fixed value, so iOS branches never run through it. Unity answers the platform the
        /// player is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.Android;
        public static NetworkReachability internetReachability =>
            StandInSettings.Online ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
        /// <summary>
        /// Only held; nothing reads it. Frame pacing comes from the deltaTime passed to
        /// EngineLoop.Frame, whereas Unity's player tries to run at this rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Opens nothing. It records the address in OpenedURLs and logs it, where Unity hands the
        /// URL to the system browser or app.
        /// </summary>
        public static void OpenURL(string url) { OpenedURLs.Add(url); Debug.Log("OpenURL: " + url); }

        // A valid 1x1 PNG: the screen holds nothing to capture.
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
    }

    // The device's id, as iOS gives it: the same setting as the Android id.
    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => StandInSettings.DeviceId;
    }

    public static class Screen
    {
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
    }

    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public enum KeyCode { Escape = 27, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Menu = 319 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineLoop.keysDown.Contains(key);
        /// <summary>
        /// Frame moves last frame's keysDown into keysUp, so a pressed key always reads as released
        /// exactly one frame after it read as down. Unity reports a key up only when it is actually
        /// released.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => EngineLoop.keysUp.Contains(key);
    }

    // Kept as one JSON object in StandInSettings.PlayerPrefsFile, written on every change.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> data;
        static string path;

        static Dictionary<string, object> Data
        {
            get
            {
                if (data != null && path == StandInSettings.PlayerPrefsFile) return data;
                path = StandInSettings.PlayerPrefsFile;
                data = new Dictionary<string, object>();
                if (File.Exists(path))
                    foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                        data[p.Name] = p.Value.Type == JTokenType.Integer ? (int)p.Value
                            : p.Value.Type == JTokenType.Float ? (float)p.Value : (object)(string)p.Value;
                return data;
            }
        }

        static void Write()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        internal static void Forget() => data = null;

        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetString(string key, string value) { Data[key] = value ?? ""; Write(); }
        public static void DeleteKey(string key) { if (Data.Remove(key)) Write(); }
        public static void DeleteAll() { Data.Clear(); Write(); }
    }

    public static class Debug
    {
        /// <summary>
        /// A fixed false. Unity answers true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static void Log(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + (message?.ToString() ?? "Null"));
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    // The Android device stand-in: Settings.Secure.getString(resolver, "android_id") answers StandInSettings.DeviceId;
    // lookups that give Java objects give a placeholder object, anything else the default value.
    public class AndroidJavaObject
    {
        readonly string className;
        public AndroidJavaObject(string className, params object[] args) { this.className = className; }

        public T Call<T>(string methodName, params object[] args) => Answer<T>(methodName, args);
        public T CallStatic<T>(string methodName, params object[] args) => Answer<T>(methodName, args);
        public T GetStatic<T>(string fieldName) => Answer<T>(fieldName, new object[0]);

        T Answer<T>(string member, object[] args)
        {
            if (typeof(T) == typeof(string) && className == "android.provider.Settings$Secure" && member == "getString"
                && args.Length == 2 && args[1] as string == "android_id")
                return (T)(object)StandInSettings.DeviceId;
            if (typeof(T) == typeof(AndroidJavaObject)) return (T)(object)new AndroidJavaObject(className + "." + member);
            return default;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }

    // ---------------------------------------------------------------- math and values

    public static class Random
    {
        static System.Random generator = new System.Random();
        public static void InitState(int seed) => generator = new System.Random(seed);
        public static int Range(int min, int max) => min >= max ? min : generator.Next(min, max);   // max excluded
    }

    public static class Mathf
    {
        public static int Abs(int value) => Math.Abs(value);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;   // 1 for 0, as Unity
    }

    public struct LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            // A fixed table of four layer names, and any other name gives -1. Unity looks names up
            // in the project's layer settings, so a layer added there resolves in Unity but not
            // here.
            switch (layerName)
            {
                case "Default": return 0;
                case "UI": return 5;
                case "PuzzleGridBackground": return 8;
                case "TempWorkingLayer": return 9;
                default: return -1;
            }
        }
    }

    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", x, y);
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        // Unity compares vectors approximately.
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz < 9.99999944E-11f;
        }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static bool operator ==(Color x, Color y)
        {
            float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
            return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
        }
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    [Serializable]
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new List<Delegate>();
        public void RemoveAllListeners() => calls.Clear();
    }

    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        /// <summary>
        /// A plain field with no range check. Unity clamps fillAmount to 0 to 1 when it is set, so
        /// a value such as 1.5 reads back as 1 in Unity but stays 1.5 here.
        /// </summary>
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class Toggle : EventSystems.UIBehaviour
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        // Setting a new value tells the listeners; setting the same value does not.
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform content;
        /// <summary>
        /// A plain field. Setting it does not move content, and content does not change it, whereas
        /// Unity's ScrollRect scrolls the content to match and reports its actual position.
        /// </summary>
        public float verticalNormalizedPosition;
    }

    public class InputField : EventSystems.UIBehaviour
    {
        [SerializeField] string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
