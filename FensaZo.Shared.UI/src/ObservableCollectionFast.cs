/*
 * Adds or replaces a batch of items while raising a single change notification instead of one per
 * item. AddRange writes through the protected Items list, which raises no per-item events, and
 * then raises Count, Item[] and one Reset collection change. Both Reset overloads clear Items
 * first and then go through AddRange, so listeners get that same notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace FensaZo.Shared.UI
{
    public class ObservableCollectionFast<T> : ObservableCollection<T>
    {
        public ObservableCollectionFast()
        {
        }

        public ObservableCollectionFast(IEnumerable<T> collection) : base(collection)
        {
        }

        public ObservableCollectionFast(List<T> list) : base(list)
        {
        }

        public void AddRange(IEnumerable<T> range)
        {
            // A null range adds nothing but still raises the notifications; the parameterless
            // Reset relies on this.
            if (range != null)
            {
                foreach (var item in range)
                {
                    Items.Add(item);
                }
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Reset(IEnumerable<T> range)
        {
            Items.Clear();
            AddRange(range);
        }

        public void Reset()
        {
            Items.Clear();
            AddRange(null);
        }
    }
}
