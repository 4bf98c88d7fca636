using System;
using System.Collections.Generic;

namespace Sellerix.EnumerableExtensions
{
    /// <summary>
    /// Extensions for sequences.
    /// </summary>
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Calls the action for each item, in order.
        /// </summary>
        /// <typeparam name="T">item type</typeparam>
        /// <param name="source">items</param>
        /// <param name="action">action to call</param>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
