// Stand-in for UnityEngine's MonoBehaviour: script messages, coroutines and Invoke by name.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_OnEnableCalled;
        internal bool m_Started;
        internal int m_AddedFrame;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new System.NullReferenceException("routine is null");
            }
            if (m_Destroyed || (object)m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                System.Console.Error.WriteLine("[Engine] Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this)
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            EngineHost.StopCoroutines(this);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            EngineHost.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke(string methodName)
        {
            EngineHost.CancelInvoke(this, methodName);
        }

        internal void RunAwakeAndEnable()
        {
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                return;
            }
            if (!m_Awoken)
            {
                m_Awoken = true;
                Messages.Send(this, "Awake");
            }
            if (!m_Destroyed && m_Enabled && !m_OnEnableCalled && m_GameObject.activeInHierarchy)
            {
                m_OnEnableCalled = true;
                Messages.Send(this, "OnEnable");
            }
        }

        internal void RunDisable()
        {
            if (m_OnEnableCalled)
            {
                m_OnEnableCalled = false;
                Messages.Send(this, "OnDisable");
            }
        }

        internal override void ActivationChanged(bool active)
        {
            if (active)
            {
                RunAwakeAndEnable();
            }
            else
            {
                RunDisable();
                EngineHost.StopCoroutines(this);
            }
        }

        internal override void EnabledChanged()
        {
            if (m_Destroyed || (object)m_GameObject == null || !m_GameObject.activeInHierarchy || !m_Awoken)
            {
                return;
            }
            if (m_Enabled)
            {
                RunAwakeAndEnable();
            }
            else
            {
                RunDisable();
            }
        }
    }
}
