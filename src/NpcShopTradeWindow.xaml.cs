/*
 * Wraps the shop trade control in a separate window, re-raising its column-focus, quick-edit,
 * trade-group drop and slot-paste events with the window as sender. SetTableReferences passes the
 * tables and data path on for item lookup, LoadShopData titles the window with the shop name and
 * loads the row into the control, and RefreshCurrentTab simply delegates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DalsaLix.Controls;
using DalsaLix.Models;

namespace DalsaLix
{
    public partial class NpcShopTradeWindow : Window
    {
        private List<ElementTable>? _allTables;
        private string _dataPath = "";

        public bool IsClosed { get; private set; }

        // Forward events from the trade control
        public event EventHandler<string>? ColumnFocusRequested;
        public event EventHandler<ItemQuickEditEventArgs>? ItemQuickEditRequested;
        public event EventHandler<TradeGroupDroppedEventArgs>? TradeGroupDropped;
        public event EventHandler? TradeSlotPasted;

        public NpcShopTradeWindow()
        {
            InitializeComponent();
            // IsClosed becomes true here and nothing resets it, so owners can tell this instance
            // is finished.
            Closed += (s, e) => IsClosed = true;

            // Wire up forwarding
            ShopTrade.ColumnFocusRequested += (s, columnName) => ColumnFocusRequested?.Invoke(this, columnName);
            ShopTrade.ItemQuickEditRequested += (s, eventArgs) => ItemQuickEditRequested?.Invoke(this, eventArgs);
            ShopTrade.TradeGroupDropped += (s, eventArgs) => TradeGroupDropped?.Invoke(this, eventArgs);
            // The control's own event arguments are dropped; listeners receive EventArgs.Empty
            // instead.
            ShopTrade.TradeSlotPasted += (s, _) => TradeSlotPasted?.Invoke(this, EventArgs.Empty);
        }

        public void SetTableReferences(List<ElementTable> tables, string dataPath)
        {
            _allTables = tables;
            _dataPath = dataPath;
            ShopTrade.SetItemLookupData(tables, dataPath);
        }

        public void LoadShopData(Dictionary<string, object> rowData, string shopName)
        {
            Title = $"NPC Shop Trade - {shopName}";
            ShopTrade.LoadShopData(rowData);
        }

        public void RefreshCurrentTab()
        {
            ShopTrade.RefreshCurrentTab();
        }
    }
}
