// Stand-in engine loop (no Unity counterpart): the host steps frames; messages, coroutines, invokes and destroys run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static float FrameSeconds = 1f / 30f;

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, double due)> s_PendingDestroy = new List<(Object, double)>();
        private static double s_FixedAccumulator;
        private static bool s_InEndOfFrame;

        public static event Action BeforeUpdate;

        private sealed class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public double Next;
            public float Repeat;
        }

        public static IEnumerable<GameObject> RootObjects
        {
            get
            {
                List<GameObject> roots = new List<GameObject>();
                foreach (GameObject go in s_GameObjects)
                {
                    if (!go.m_Destroyed && (object)go.m_Transform.m_Parent == null)
                    {
                        roots.Add(go);
                    }
                }
                return roots;
            }
        }

        internal static List<GameObject> AllGameObjects()
        {
            List<GameObject> all = new List<GameObject>();
            foreach (GameObject go in RootObjects)
            {
                AddTree(go.m_Transform, all);
            }
            return all;
        }

        private static void AddTree(Transform t, List<GameObject> list)
        {
            list.Add(t.m_GameObject);
            foreach (Transform c in t.m_Children)
            {
                AddTree(c, list);
            }
        }

        internal static void AddGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        public static void HoldKey(KeyCode key, bool down)
        {
            Input.Hold(key, down);
        }

        public static void Advance(float seconds)
        {
            double elapsed = 0;
            while (elapsed + 1e-6 < seconds)
            {
                Step(FrameSeconds);
                elapsed += FrameSeconds;
            }
        }

        public static void Step(float deltaTime)
        {
            Time.s_FrameCount++;
            Time.s_DeltaTime = deltaTime;
            Time.s_Time += deltaTime;
            Input.Latch();
            if (BeforeUpdate != null)
            {
                try
                {
                    BeforeUpdate();
                }
                catch (Exception e)
                {
                    Messages.Report(null, "BeforeUpdate", e);
                }
            }
            int frame = Time.s_FrameCount;
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in AllGameObjects())
            {
                foreach (Component c in go.m_Components)
                {
                    if (c is MonoBehaviour mb && mb.m_AddedFrame < frame)
                    {
                        behaviours.Add(mb);
                    }
                }
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                if (!mb.m_Started && mb.isActiveAndEnabled)
                {
                    mb.m_Started = true;
                    if (Messages.Send(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
            s_FixedAccumulator += deltaTime;
            float fixedDt = Time.s_FixedDeltaTime;
            // Every accumulated fixed step runs in this loop with no cap. Unity instead limits how
            // many fixed steps a slow frame can catch up on, through Time.maximumDeltaTime.
            while (s_FixedAccumulator >= fixedDt - 1e-7)
            {
                s_FixedAccumulator -= fixedDt;
                Time.s_InFixedStep = true;
                try
                {
                    Physics.Integrate(fixedDt);
                    SendAll(behaviours, "FixedUpdate");
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }
            // Trigger checks run once per frame, after all the fixed steps. Unity sends trigger
            // messages within each fixed step instead.
            Physics.DetectTriggers();
            SendAll(behaviours, "Update");
            RunCoroutines(false);
            RunInvokes();
            SendAll(behaviours, "LateUpdate");
            // OnGUI is sent once per frame here. Unity calls it once per GUI event, so at least
            // twice a frame (layout and repaint).
            SendAll(behaviours, "OnGUI");
            s_InEndOfFrame = true;
            try
            {
                RunCoroutines(true);
            }
            finally
            {
                s_InEndOfFrame = false;
            }
            RunDestroys();
        }

        private static void SendAll(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.m_Started && mb.isActiveAndEnabled)
                {
                    Messages.Send(mb, message);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            Resume(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if ((object)c.m_Owner == owner)
                {
                    c.Stop();
                }
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            int frame = Time.s_FrameCount;
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done)
                {
                    continue;
                }
                if (c.m_Owner.m_Destroyed)
                {
                    c.Stop();
                    continue;
                }
                if (c.m_EndOfFrame != endOfFrame || frame < c.m_ResumeFrame)
                {
                    continue;
                }
                if ((object)c.m_WaitOn != null)
                {
                    if (c.m_WaitOn.KeepWaiting)
                    {
                        continue;
                    }
                    c.m_WaitOn = null;
                }
                if (Time.s_Time + 1e-6 < c.m_ResumeTime)
                {
                    continue;
                }
                Resume(c);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void Resume(Coroutine c)
        {
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Messages.Report(c.m_Owner, "coroutine", e);
                    c.Stop();
                    return;
                }
                if (c.m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0)
                    {
                        c.m_Done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                int frame = Time.s_FrameCount;
                c.m_EndOfFrame = false;
                c.m_WaitOn = null;
                c.m_ResumeTime = 0;
                c.m_ResumeFrame = frame + 1;
                if (y is WaitForSeconds wait)
                {
                    c.m_ResumeTime = Time.s_Time + wait.m_Seconds;
                }
                else if (y is WaitForEndOfFrame)
                {
                    c.m_EndOfFrame = true;
                    c.m_ResumeFrame = s_InEndOfFrame ? frame + 1 : frame;
                }
                else if (y is YieldInstruction instruction)
                {
                    c.m_WaitOn = instruction;
                }
                return;
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_Invokes.Add(new InvokeEntry { Target = target, Method = method, Next = Time.s_Time + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            s_Invokes.RemoveAll(e => (object)e.Target == target && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.Target.m_Destroyed)
                {
                    s_Invokes.Remove(e);
                    continue;
                }
                if (Time.s_Time + 1e-6 < e.Next || !s_Invokes.Contains(e))
                {
                    continue;
                }
                if (e.Repeat > 0f)
                {
                    e.Next += e.Repeat;
                }
                else
                {
                    s_Invokes.Remove(e);
                }
                MethodInfo m = FindInvokeMethod(e.Target.GetType(), e.Method);
                if (m == null)
                {
                    Console.Error.WriteLine("[Engine] Trying to Invoke method: " + e.Target.GetType().Name + "." + e.Method + " couldn't be called.");
                    s_Invokes.Remove(e);
                    continue;
                }
                Messages.Call(e.Target, m, null);
            }
        }

        private static MethodInfo FindInvokeMethod(Type type, string name)
        {
            return Messages.Find(type, name, null);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_PendingDestroy.Add((obj, Time.s_Time + Math.Max(0f, delay)));
        }

        private static void RunDestroys()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                List<Object> due = new List<Object>();
                for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                {
                    if (s_PendingDestroy[i].due <= Time.s_Time + 1e-6)
                    {
                        due.Add(s_PendingDestroy[i].obj);
                        s_PendingDestroy.RemoveAt(i);
                    }
                }
                if (due.Count == 0)
                {
                    return;
                }
                due.Reverse();
                foreach (Object o in due)
                {
                    DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                List<GameObject> tree = new List<GameObject>();
                AddTree(go.m_Transform, tree);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_Components.ToArray())
                    {
                        if (c is MonoBehaviour mb)
                        {
                            mb.RunDisable();
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_Components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                        {
                            Messages.Send(mb, "OnDestroy");
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_Components.ToArray())
                    {
                        MarkDestroyed(c);
                    }
                    g.m_Destroyed = true;
                    g.OnEngineDestroy();
                    s_GameObjects.Remove(g);
                }
                Transform t = go.m_Transform;
                if ((object)t.m_Parent != null)
                {
                    t.m_Parent.m_Children.Remove(t);
                    t.m_Parent = null;
                }
                return;
            }
            if (obj is Component comp)
            {
                if (comp is Transform)
                {
                    Console.Error.WriteLine("[Engine] Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                if (comp is MonoBehaviour mb)
                {
                    mb.RunDisable();
                    if (mb.m_Awoken && !mb.m_Destroyed)
                    {
                        Messages.Send(mb, "OnDestroy");
                    }
                }
                MarkDestroyed(comp);
                if ((object)comp.m_GameObject != null)
                {
                    comp.m_GameObject.RemoveComponent(comp);
                }
                return;
            }
            obj.m_Destroyed = true;
            if (obj is ScriptableObject)
            {
                Messages.Send(obj, "OnDestroy");
            }
            obj.OnEngineDestroy();
        }

        private static void MarkDestroyed(Component c)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                foreach (Coroutine co in s_Coroutines)
                {
                    if ((object)co.m_Owner == mb)
                    {
                        co.Stop();
                    }
                }
                s_Invokes.RemoveAll(e => (object)e.Target == mb);
            }
            c.OnRemovedInternal();
            c.OnEngineDestroy();
        }
    }
}
