/*
 * Carries the tab and slot indices of a drag source and its drop target together with the field
 * names on each side, plus a small record holding the dragged item's id and its tab and slot
 * position.
 */
using System;
using System.Collections.Generic;

namespace DalsaLix.Controls
{
    public class TradeGroupDroppedEventArgs : EventArgs
    {
        public int SourceTabIndex { get; set; }
        public int SourceSlotIndex { get; set; }
        public int TargetTabIndex { get; set; }
        public int TargetSlotIndex { get; set; }
        
        public List<string> SourceFields { get; set; } = new List<string>();
        public List<string> TargetFields { get; set; } = new List<string>();
    }

    internal class TradeGroupDragData
    {
        public int ItemId { get; set; }
        public int TabIndex { get; set; }
        public int SlotIndex { get; set; }
    }
}
