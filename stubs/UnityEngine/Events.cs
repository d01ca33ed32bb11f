// Stand-in for UnityEngine.Events: events with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T>(T arg);

    public abstract class UnityEventBase { }

    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        /// <summary>
        /// Calls runtime listeners only; Unity also invokes persistent listeners.
        /// </summary>
        public void Invoke(T arg)
        {
            foreach (var l in listeners.ToArray()) l(arg);
        }
    }
}
