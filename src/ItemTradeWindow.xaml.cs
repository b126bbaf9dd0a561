/*
 * Hosts the item trade control in its own window and re-raises the control's events with the
 * window as sender. Owners can therefore subscribe to the window alone. Table references and the
 * data path are passed straight through to the control for item lookups. Loading and refreshing
 * trade data are likewise delegated, with the window only setting its title.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DalsaLix.Controls;

namespace DalsaLix
{
    public partial class ItemTradeWindow : Window
    {
        private List<Models.ElementTable> _allTables;
        private string _dataPath;

        public bool IsClosed { get; private set; }

        public event EventHandler<string> ColumnFocusRequested;
        public event EventHandler<ItemQuickEditEventArgs> ItemQuickEditRequested;
        public event EventHandler<ItemTradeGroupDroppedEventArgs> ItemTradeGroupDropped;

        public ItemTradeWindow()
        {
            InitializeComponent();
            // The flag becomes true once the window has closed, which lets an owner tell whether
            // this instance can still be shown.
            this.Closed += (s, e) => this.IsClosed = true;

            // Each forwarding handler swaps the control's sender for this window and passes the
            // original arguments through unchanged.
            TradeControl.ColumnFocusRequested += (s, columnName) =>
            {
                ColumnFocusRequested?.Invoke(this, columnName);
            };

            TradeControl.ItemQuickEditRequested += (s, eventArgs) =>
            {
                ItemQuickEditRequested?.Invoke(this, eventArgs);
            };

            TradeControl.ItemTradeGroupDropped += (s, eventArgs) =>
            {
                ItemTradeGroupDropped?.Invoke(this, eventArgs);
            };
            
            // The paste event's arguments are discarded, so listeners always receive
            // EventArgs.Empty.
            TradeControl.TradeSlotPasted += (s, _) => 
            {
                TradeSlotPasted?.Invoke(this, EventArgs.Empty);
            };
        }

        public event EventHandler TradeSlotPasted;

        public void SetTableReferences(List<Models.ElementTable> tables, string dataPath)
        {
            _allTables = tables;
            _dataPath = dataPath;
            TradeControl.SetItemLookupData(tables, dataPath);
        }

        public void LoadTradeData(Dictionary<string, object> rowData, string tradeName)
        {
            // The title shows the trade name, for example "Item Trade - Shop".
            this.Title = "Item Trade - " + tradeName;
            TradeControl.LoadTradeData(rowData);
        }

        public void RefreshCurrentTab()
        {
            TradeControl.RefreshCurrentTab();
        }
    }
}
