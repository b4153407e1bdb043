// Stand-in for the Svelto.DataStructures collections that the vehicle physics engine uses. They
// hand on to .NET's List<T> and Dictionary<TKey, TValue>; the thread-safe ones take a lock.
using System.Collections.Generic;

namespace Svelto.DataStructures
{
    public class FasterList<T> : List<T>
    {
        public FasterList()
        {
        }

        public FasterList(int initialSize) : base(initialSize)
        {
        }

        public bool UnorderredRemove(T item)
        {
            // Keeps the remaining items in order; Svelto's UnorderredRemove instead moves the last
            // item into the freed slot, so item order after a removal can differ there.
            return Remove(item);
        }
    }

    public class FasterListThreadSafe<T>
    {
        private readonly FasterList<T> _list;

        public FasterListThreadSafe(FasterList<T> list)
        {
            _list = list;
        }

        public T this[int index]
        {
            get { lock (_list) return _list[index]; }
        }

        public void Add(T item)
        {
            lock (_list) _list.Add(item);
        }

        public void Clear()
        {
            lock (_list) _list.Clear();
        }
    }

    public class ThreadSafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dictionary;

        public ThreadSafeDictionary(int capacity)
        {
            _dictionary = new Dictionary<TKey, TValue>(capacity);
        }

        public TValue this[TKey key]
        {
            get { lock (_dictionary) return _dictionary[key]; }
            set { lock (_dictionary) _dictionary[key] = value; }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_dictionary) return _dictionary.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            lock (_dictionary) return _dictionary.Remove(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_dictionary) return _dictionary.TryGetValue(key, out value);
        }
    }
}
