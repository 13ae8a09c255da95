/*
 * An observable copy of a DataGrid column collection, ordered by header text. It is rebuilt in
 * full whenever the source collection changes, so a list bound to it stays alphabetical as columns
 * are added, removed or moved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace AQtimeGutter
{
    class SortedColumnsCollection : ObservableCollection<DataGridColumn>
    {
        ObservableCollection<DataGridColumn> _underlyingCollection;

        public SortedColumnsCollection(ObservableCollection<DataGridColumn> underlyingCollection)
        {
            _underlyingCollection = underlyingCollection;
            // Fills once before subscribing, so the collection is complete right after
            // construction.
            OnUnderlyingCollectionChanged();
            _underlyingCollection.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(OnUnderlyingCollectionChanged);
        }
        private void OnUnderlyingCollectionChanged(Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnUnderlyingCollectionChanged();
        }
        private void OnUnderlyingCollectionChanged()
        {
            var items = new DataGridColumn[_underlyingCollection.Count];
            _underlyingCollection.CopyTo(items, 0);
            // Compares header ToString() text case-insensitively, and null headers sort first.
            // Array.Sort is unstable, so columns with equal headers may come out in either order.
            Array.Sort(items, (DataGridColumn item1, DataGridColumn item2) =>
            {
                string s1 = null;
                string s2 = null;
                if (item1.Header != null)
                {
                    s1 = item1.Header.ToString();
                }
                if (item2.Header != null)
                {
                    s2 = item2.Header.ToString();
                }
                return string.Compare(s1, s2, true);
            }
            );
            // Clear raises a reset and each Add raises its own notification, so bound views redraw
            // the whole list on every source change.
            Clear();
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
