namespace WinClip.Actions;

/// <summary>
/// Not a flags enum, so each value is a single operation and values cannot be combined.
/// </summary>
public enum LineSortMode
{
    SortAscending,
    SortDescending,
    RemoveDuplicates,
    Reverse
}
