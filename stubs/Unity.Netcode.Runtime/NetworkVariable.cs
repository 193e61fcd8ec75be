// Stands in for Unity Netcode for GameObjects (Unity.Netcode): NetworkVariable and NetworkList, values kept in place that raise their change events.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner,
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner,
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T _value;

        /// <summary>
        /// Both permissions are ignored in this stub, so any caller can set Value; Netcode refuses
        /// writes from callers without write permission.
        /// </summary>
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        /// Setting a different value stores it and raises OnValueChanged(previous, current).
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, _value);
            }
        }
    }

    /// <summary>
    /// Here the event carries only the value; Netcode's list event also gives the change type and
    /// the index.
    /// </summary>
    public struct NetworkListEvent<T>
    {
        public T Value;
    }

    public class NetworkList<T> : IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> _list = new List<T>();

        public int Count => _list.Count;

        public T this[int index]
        {
            get => _list[index];
            set
            {
                _list[index] = value;
                Raise(value);
            }
        }

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

        public void Add(T item)
        {
            _list.Add(item);
            Raise(item);
        }

        public void RemoveAt(int index)
        {
            T item = _list[index];
            _list.RemoveAt(index);
            Raise(item);
        }

        private void Raise(T value) => OnListChanged?.Invoke(new NetworkListEvent<T> { Value = value });
    }
}
