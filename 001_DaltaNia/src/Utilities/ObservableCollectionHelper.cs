/*
 * Sorts an ObservableCollection in place by moving each item to its sorted index, e.g. [3,1,2]
 * becomes [1,3,2] after the first move and [1,2,3] after the second.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DaltaNia.Utilities
{
    static class ObservableCollectionHelper
    {
        public static void Sort<TSource, TKey>
            (this ObservableCollection<TSource> collection, Func<TSource, TKey> keySelector)
        {
            var sortedList = collection.OrderBy(keySelector).ToList();
            for (int i = 0; i < sortedList.Count; i++)
            {
                collection.Move(collection.IndexOf(sortedList[i]), i);
            }
        }
    }
}
