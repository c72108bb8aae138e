using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace FenroDex.ViewModels;

/// <summary>An ObservableCollection whose whole content can be swapped with one Reset notification
/// instead of one per item (the gift catalog holds hundreds of gifts).</summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Fills the backing Items directly so no per-item events fire, then raises Count, the indexer
    /// and one Reset. An empty sequence just clears the collection.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
