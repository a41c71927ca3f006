// Plain stand-in for the Unity engine: events (with the calls set in the editor) and the pointer-handler interfaces that the host calls.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // A call set on the event in the editor, kept in the prefab (a Resources file): the target's method by name,
    // given the event's argument if it takes one of that type, else the argument stored with the call.
    [System.Serializable]
    public sealed class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public int m_IntArgument;
        public float m_FloatArgument;
        public string m_StringArgument;
        public bool m_BoolArgument;
        public Object m_ObjectArgument;

        internal void Invoke(object[] args)
        {
            if (!m_Target) return;
            foreach (var m in m_Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ps = m.GetParameters();
                if (m.Name != m_MethodName || ps.Length > 1) continue;
                var pt = ps.Length == 1 ? ps[0].ParameterType : null;
                object arg = pt == null ? null : args.Length == 1 && pt.IsInstanceOfType(args[0]) ? args[0]
                    : pt == typeof(int) ? m_IntArgument : pt == typeof(float) ? m_FloatArgument : pt == typeof(string) ? m_StringArgument
                    : pt == typeof(bool) ? m_BoolArgument : (object)m_ObjectArgument;
                try { m.Invoke(m_Target, pt == null ? null : new[] { arg }); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
            Debug.LogError($"UnityEvent: no method {m_MethodName} on {m_Target}");
        }
    }

    public abstract class UnityEventBase
    {
        PersistentCall[] m_PersistentCalls = new PersistentCall[0];
        protected void InvokePersistent(params object[] args) { foreach (var c in m_PersistentCalls) c.Invoke(args); }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { InvokePersistent(); foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { InvokePersistent(arg0); foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData { }

    /// <summary>
    /// Has a parameterless constructor and only a position, whereas Unity's PointerEventData is
    /// built with an EventSystem and also carries the button, delta and the pressed and hovered
    /// objects.
    /// </summary>
    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => enabled && gameObject.activeInHierarchy;
    }
}
