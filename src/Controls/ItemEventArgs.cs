/*
 * Argument types for item events: a quick edit carries changed property values by name, a drop
 * carries source and target columns, and an internal payload holds the dragged item.
 */
using System;
using System.Collections.Generic;

namespace DalsaLix.Controls;

public class ItemQuickEditEventArgs : EventArgs
{
    public int ItemId { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public Dictionary<string, object> UpdatedProperties { get; set; } = new();
}

public class ItemDroppedEventArgs : EventArgs
{
    public int SourceItemId { get; set; }
    public string SourceColumnName { get; set; } = "";
    public string TargetColumnName { get; set; } = "";
    /// <summary>
    /// Nullable, unlike SourceItemId, so a drop can carry no target item.
    /// </summary>
    public int? TargetItemId { get; set; }
}

internal class DragDropData
{
    public int ItemId { get; set; }
    public string SourceColumnName { get; set; } = "";
}
