// Stand-in for the Godot 4 engine's C# API: Godot.Collections Dictionary (insertion order kept),
// Array and Array<T>.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections
{
    public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private readonly OrderedDictionary<Variant, Variant> _items = new();

        public int Count => _items.Count;

        public Variant this[Variant key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public bool ContainsKey(Variant key) => _items.ContainsKey(key);
        public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items;

        public Array()
        {
            _items = new List<Variant>();
        }

        public Array(IEnumerable<Variant> collection)
        {
            _items = new List<Variant>(collection);
        }

        public int Count => _items.Count;

        public Variant this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(Variant item) => _items.Add(item);
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Only Add, Count and enumeration exist here. Godot's Array&lt;T&gt; also has an indexer,
    /// Insert, Remove and the other list methods.
    /// </summary>
    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new();

        public int Count => _items.Count;

        public void Add(T item) => _items.Add(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
