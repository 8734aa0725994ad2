// Stand-in for the maker's ggx.Infrastructure.Shared library (not the real one).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace ggx.Infrastructure.Shared
{
    public class GGXException : Exception
    {
        public GGXException(string message) : base(message) { }
    }

    /// <summary>
    /// Calls onAdded and onRemoved for the items added to and removed from a collection, Clear
    /// included, so that wiring follows the collection. Items already in it are left alone.
    /// </summary>
    public class ObservableCollectionObserver<T>
    {
        private readonly List<T> _items;

        public ObservableCollectionObserver(ObservableCollection<T> collection, Action<T> onAdded, Action<T> onRemoved)
        {
            _items = collection.ToList();
            collection.CollectionChanged += (sender, args) =>
            {
                // Clear reports no old items, so the removed ones are the items last seen.
                var now = collection.ToList();
                foreach (var item in _items.Except(now).ToList())
                    onRemoved(item);
                foreach (var item in now.Except(_items).ToList())
                    onAdded(item);
                _items.Clear();
                _items.AddRange(now);
            };
        }
    }

    public static class ListExtensions
    {
        /// <summary>Adds value until the list holds as many items as its capacity.</summary>
        public static List<T> FillToCapacity<T>(this List<T> list, T value = default(T))
        {
            while (list.Count < list.Capacity)
                list.Add(value);
            return list;
        }
    }
}
