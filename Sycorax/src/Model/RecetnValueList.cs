/*
 * Holds items in most-recent-first order, capped at MaxItemsCount; Push moves an existing item to
 * the front instead of duplicating it.
 */
using System;
using System.Collections.Generic;
namespace Sycorax.Model
{
    /// <summary>
    /// ロードしたデータ保持するリスト
    /// </summary>
    public class RecetnValueList<T>: List<T>
    {
        /// <summary>
        /// リストの最大値
        /// </summary>
        public static int MaxItemsCount = 20;

        public void Push(T item)
        {
            if (base.Contains(item))
            {
                base.Remove(item);
            }
            base.Insert(0, item);

            // With 20 items, pushing a new one gives 21, and removing index 20 drops the oldest
            // entry.
            if (this.Count > MaxItemsCount)
            {
                this.RemoveAt(MaxItemsCount);
            }
        }
    }
}
