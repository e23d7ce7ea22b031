/*
 * ObservableCollection with bulk adding and in-place sorting. AddRange writes directly to the
 * underlying Items list, so no per-item events are raised, then sends one Reset so bound views
 * rebuild once. The Sort methods compute the target order with LINQ and then move each item into
 * place with Move, so listeners receive move notifications rather than a reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;


namespace ZalreLia.Models
{
    /// <summary>
    /// 範囲追加(AddRange)と並び替え(Sort)に対応したObservableCollection
    /// </summary>
    /// <typeparam name="T">任意の型</typeparam>
    public class ObservableCollectionEX<T> : ObservableCollection<T>
    {
        /// <summary>
        /// 範囲指定して項目を追加する
        /// </summary>
        /// <param name="addItems">追加アイテム</param>
        public void AddRange(IEnumerable<T> addItems)
        {
            // A null argument throws before anything is added. An empty sequence still raises
            // Reset.
            if (addItems == null)
            {
                throw new ArgumentNullException("addItems");
            }

            foreach (var item in addItems)
            {
                this.Items.Add(item);
            }

            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// 現在の「項目の比較に既定の比較子を使用して、要素を並び替える」
        /// </summary>
        /// <typeparam name="TKey">並び替えに使用する項目の型</typeparam>
        /// <param name="keySelector">繰り返し処理の対象の要素から比較キーを抽出する関数</param>
        public void Sort<TKey>(Func<T, TKey> keySelector)
        {
            // OrderBy is a stable sort, so items with equal keys keep their current relative
            // order.
            this.InternalSort(this.Items.OrderBy(keySelector));
        }
        public void SortDescending<TKey>(Func<T, TKey> keySelector)
        {
            this.InternalSort(this.Items.OrderByDescending(keySelector));
        }
        /// <summary>
        /// 現在の「項目の比較に既定の比較子を使用して、要素を並び替える」
        /// </summary>
        /// <typeparam name="TKey">並び替えに使用する項目の型</typeparam>
        /// <param name="keySelector">繰り返し処理の対象の要素から比較キーを抽出する関数</param>
        /// <param name="comparer">要素を比較するときに使用する Object</param>
        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            this.InternalSort(this.Items.OrderBy(keySelector, comparer));
        }


        /// <summary>
        /// 指定した並び順にコレクションを並び替える
        /// </summary>
        /// <typeparam name="TKey">並び替えに使用する項目の型</typeparam>
        /// <param name="sortedItems">指定した並び順に並べられたコレクション</param>
        private void InternalSort(IEnumerable<T> sortedItems)
        {
            // Materialized so that each item's target position can be looked up by IndexOf.
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                // Items are placed front to back, so each move only shifts items not yet placed.
                // Example: [c,a,b] becomes [a,c,b] when a moves from 1 to 0, then [a,b,c] when b
                // moves from 2 to 1, and c is already at 2.
                this.Move(this.IndexOf(item), sortedItemsList.IndexOf(item));

            }
        }
    }
}
