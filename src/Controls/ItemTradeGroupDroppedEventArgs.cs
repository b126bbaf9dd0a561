using System;
using System.Collections.Generic;

namespace DalsaLix.Controls
{
    /// <summary>
    /// Event arguments for ItemTradeGroup drag-drop operations.
    /// Carries source and target tab/slot information and field data.
    /// </summary>
    public class ItemTradeGroupDroppedEventArgs : EventArgs
    {
        public int SourceTabIndex { get; set; }
        public int SourceSlotIndex { get; set; }
        public int TargetTabIndex { get; set; }
        public int TargetSlotIndex { get; set; }
        public List<string> SourceFields { get; set; } = new();
        public List<string> TargetFields { get; set; } = new();
    }

    /// <summary>
    /// Drag data payload for ItemTradeGroup drag-drop operations.
    /// Contains ItemId, TabIndex and SlotIndex.
    /// </summary>
    internal class ItemTradeGroupDragData
    {
        public int ItemId { get; set; }
        public int TabIndex { get; set; }
        public int SlotIndex { get; set; }
    }
}
