using System.Collections.ObjectModel;

namespace DpsMeter.Desktop.Presentation;

public static class CollectionProjection
{
    /// <summary>
    /// Brings the collection to the wanted items in their order while keeping the entries whose key
    /// stays: they are moved, replaced only when their value changed, and never rebuilt. When keys
    /// repeat, each wanted item takes the first unused entry with its key.
    /// </summary>
    public static void Synchronize<T, TKey>(ObservableCollection<T> target, IEnumerable<T> items, Func<T, TKey> key)
    {
        var comparer = EqualityComparer<TKey>.Default;
        var index = 0;
        foreach (var item in items)
        {
            var wanted = key(item);
            var found = index;
            while (found < target.Count && !comparer.Equals(key(target[found]), wanted)) found++;
            if (found == target.Count)
                target.Insert(index, item);
            else
            {
                if (found != index) target.Move(found, index);
                if (!EqualityComparer<T>.Default.Equals(target[index], item)) target[index] = item;
            }
            index++;
        }
        while (target.Count > index) target.RemoveAt(target.Count - 1);
    }
}
