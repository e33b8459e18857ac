// Stand-in for the game engine (the frame loop and the host's controls), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>What the host and the tests use to run the stand-in engine: frames, keys, clicks and the GUI record.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>(), frameKeys = new HashSet<KeyCode>();
        internal static readonly HashSet<string> pendingClicks = new HashSet<string>(), frameClicks = new HashSet<string>();
        internal static List<GuiItem> drawing = new List<GuiItem>();
        static List<GuiItem> drawn = new List<GuiItem>();

        /// <summary>One thing drawn through GUI in a frame: Kind is "Label", "Box" or "Button"; Color is a label's text colour.</summary>
        public readonly record struct GuiItem(string Kind, Rect Rect, string Text, Color Color = default);

        /// <summary>Exceptions thrown by messages (Awake, Update, ...) and coroutines; each is also logged, and the frame goes on.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>
        /// Runs one frame: sets Time.deltaTime, then Update, coroutine steps, LateUpdate and OnGUI
        /// on live, active and enabled behaviours, then the pending Object.Destroy calls.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime; Time.frameCount++;
            frameKeys.Clear(); frameKeys.UnionWith(pendingKeys); pendingKeys.Clear();
            frameClicks.Clear(); frameClicks.UnionWith(pendingClicks); pendingClicks.Clear();
            var behaviours = objects.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours) if (Live(b)) Send(b, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (c.finished) continue;
                if (c.owner.destroyed) c.Stop();
                else if (c.lastFrame < Time.frameCount && c.owner.gameObject.activeInHierarchy && (c.waitFor == null || c.waitFor.finished)) c.Step();
            }
            foreach (var c in coroutines.Where(c => c.finished).ToArray()) { coroutines.Remove(c); c.owner.coroutines.Remove(c); }
            foreach (var b in behaviours) if (Live(b)) Send(b, "LateUpdate");
            drawing = new List<GuiItem>();
            foreach (var b in behaviours) if (Live(b)) Send(b, "OnGUI");
            drawn = drawing;
            FlushDestroyed();
            frameKeys.Clear(); frameClicks.Clear();
        }

        /// <summary>The key reads as down (Input.GetKeyDown) during the next frame only.</summary>
        public static void PressKey(KeyCode key) => pendingKeys.Add(key);
        /// <summary>GUI.Button calls with this text return true during the next frame only.</summary>
        public static void ClickButton(string text) => pendingClicks.Add(text);
        /// <summary>Everything drawn through GUI during the last frame, in drawing order.</summary>
        public static IReadOnlyList<GuiItem> LastGui => drawn;
        /// <summary>The texts of the GUI labels drawn during the last frame, in drawing order.</summary>
        public static IReadOnlyList<string> LastLabels => drawn.Where(i => i.Kind == "Label").Select(i => i.Text).ToList();
        /// <summary>Carries out the pending Object.Destroy calls now (Step does this at the end of each frame).</summary>
        public static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray(); destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is Transform tr) obj = tr.gameObject;
            if (obj is GameObject go)
            {
                var all = go.GetComponentsInChildren<Component>(true);
                foreach (var c in all) if (c is MonoBehaviour) Send(c, "OnDestroy");
                foreach (var c in all) Kill(c);
                var gos = all.OfType<Transform>().Select(t => t.gameObject).ToArray();
                go.transform.SetParent(null, true);
                foreach (var g in gos) { g.destroyed = true; objects.Remove(g); }
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour) Send(comp, "OnDestroy");
                Kill(comp);
                comp.gameObject.components.Remove(comp);
            }
            else obj.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour m) m.StopAllCoroutines();
            c.destroyed = true;
        }

        /// <summary>Calls the parameterless method of that name (of any visibility) found first on the runtime type or its bases.</summary>
        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            MethodInfo m;
            lock (messages)
                if (!messages.TryGetValue((type, message), out m))
                {
                    for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(type, message)] = m;
                }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, target); }
        }

        internal static void Report(Exception e, Object context)
        {
            Exceptions.Add(e);
            Console.WriteLine("Exception in " + context + ": " + e);
        }
    }
}
