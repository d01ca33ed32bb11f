// Stand-in for the Unity player loop: the frame step (Start, Update, coroutines, LateUpdate by name),
// waking components (Awake) and the list of live objects. The host calls Frame and Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class Engine
    {
        public static Action<string> Output = Console.WriteLine;
        public static void Print(string line) => Output(line);

        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<CoroutineState> coroutines = new List<CoroutineState>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal class CoroutineState
        {
            public MonoBehaviour Owner;
            public IEnumerator Routine;
            public object Wait;
            public float Until;
        }

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            var live = Components.OfType<MonoBehaviour>().ToList();
            foreach (var c in live)
                if (c && !c.started && c.isActiveAndEnabled) { c.started = true; Call(c, "Start"); }
            foreach (var c in live)
                if (c && c.started && c.isActiveAndEnabled) Call(c, "Update");
            foreach (var co in coroutines.ToList())
            {
                if (!co.Owner || !co.Owner.gameObject.activeInHierarchy) { coroutines.Remove(co); continue; }
                if (co.Wait is WaitForSeconds && Time.time < co.Until) continue;
                if (co.Wait is AsyncOperation op && !op.isDone) continue;
                Step(co);
            }
            foreach (var c in live)
                if (c && c.started && c.isActiveAndEnabled) Call(c, "LateUpdate");
        }

        // Destroys every object that was not kept with DontDestroyOnLoad, as loading a new scene does.
        public static void Reset()
        {
            foreach (var go in Objects.Where(g => g.transform.parent == null && !g.dontDestroy).ToList()) Object.Destroy(go);
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new CoroutineState { Owner = owner, Routine = routine };
            coroutines.Add(co);
            Step(co);
        }

        static void Step(CoroutineState co)
        {
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Print($"Exception in coroutine of {co.Owner.name}: {e}"); more = false; }
            if (!more) { coroutines.Remove(co); return; }
            // Any other yielded value, a nested IEnumerator included, resumes on the next frame;
            // Unity runs a yielded IEnumerator as a nested coroutine and waits for it to finish.
            co.Wait = co.Routine.Current;
            if (co.Wait is WaitForSeconds w) co.Until = Time.time + w.seconds;
        }

        internal static void Call(Component c, string name)
        {
            var type = c.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Print($"Exception in {type.Name}.{name}: {e.InnerException}"); }
        }

        // Awake for every component of an object that is active in the hierarchy and not awake yet.
        internal static void Wake(GameObject go)
        {
            if (GameObject.asleep > 0 || go == null || !go.activeInHierarchy) return;
            // OnEnable is never called after Awake, unlike Unity, which calls it right after Awake
            // on an enabled behaviour.
            foreach (var c in go.components.ToList())
                if (c && !c.awake) { c.awake = true; Call(c, "Awake"); }
            foreach (Transform child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        internal static void Kill(Object o)
        {
            if (o is GameObject go)
            {
                go.transform.Detach();
                foreach (var child in go.transform.children.ToList()) Kill(child.gameObject);
                foreach (var c in go.components.ToList()) Kill(c);
                Objects.Remove(go);
            }
            else if (o is Component c)
            {
                // OnDisable is not called before OnDestroy, as Unity does for a behaviour that is
                // enabled and active.
                if (c.awake) Call(c, "OnDestroy");
                Components.Remove(c);
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }
}
