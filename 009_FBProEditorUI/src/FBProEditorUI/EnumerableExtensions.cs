using System;
using System.Collections.Generic;
using System.Linq;

namespace FBProEditorUI
{
    /// <summary>
    /// MaxBy and MinBy of newer .NET, which .NET Framework lacks: the first element with the largest
    /// (smallest) key, or the default for an empty sequence.
    /// </summary>
    internal static class EnumerableExtensions
    {
        public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return source.OrderByDescending(keySelector).FirstOrDefault();
        }

        public static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return source.OrderBy(keySelector).FirstOrDefault();
        }
    }
}
