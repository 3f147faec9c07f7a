using System.Collections.ObjectModel;

namespace MeldeNix.App.ViewModels;

public static class CollectionUtils
{
    /// <summary>
    /// Move an item within an ObservableCollection by delta positions.
    /// No-op if item is null or the target index is out of range.
    /// </summary>
    public static void Move<T>(ObservableCollection<T> collection, T? item, int delta)
    {
        if (item == null) return;
        var idx    = collection.IndexOf(item);
        // An item not in the collection is ignored rather than moved.
        if (idx < 0) return;
        var target = idx + delta;
        // A move past either end does nothing, so the first item cannot move up and the last
        // cannot move down.
        if (target < 0 || target >= collection.Count) return;
        // Taken out and put back rather than ObservableCollection.Move: the DataGrid ignores a
        // Move change. Callers select the item again, as its removal clears a bound selection.
        collection.RemoveAt(idx);
        collection.Insert(target, item);
    }
}
