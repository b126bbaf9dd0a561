/*
 * Wraps the shop preview control in a separate window and re-raises its column-focus, quick-edit
 * and drop events with the window as sender, so owners can subscribe to the window instead of the
 * control. SetTableReferences hands the tables and data path to the control's item lookup, and
 * LoadShopData titles the window with the shop name and passes the row to the control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DalsaLix.Controls;
using DalsaLix.Models;

namespace DalsaLix
{
    public partial class NpcShopPreviewWindow : Window
    {
        private List<ElementTable>? _allTables;
        private string _dataPath = "";

        public bool IsClosed { get; private set; }

        // Forward events from the preview control
        public event EventHandler<string>? ColumnFocusRequested;
        public event EventHandler<ItemQuickEditEventArgs>? ItemQuickEditRequested;
        public event EventHandler<ItemDroppedEventArgs>? ItemDropped;

        public NpcShopPreviewWindow()
        {
            InitializeComponent();
            // IsClosed is set once on close and nothing resets it, so an owner can tell a closed
            // instance must be replaced.
            Closed += (s, e) => IsClosed = true;

            // Wire up forwarding
            ShopPreview.ColumnFocusRequested += (s, columnName) => ColumnFocusRequested?.Invoke(this, columnName);
            ShopPreview.ItemQuickEditRequested += (s, eventArgs) => ItemQuickEditRequested?.Invoke(this, eventArgs);
            ShopPreview.ItemDropped += (s, eventArgs) => ItemDropped?.Invoke(this, eventArgs);
        }

        public void SetTableReferences(List<ElementTable> tables, string dataPath)
        {
            _allTables = tables;
            _dataPath = dataPath;
            ShopPreview.SetItemLookupData(tables, dataPath);
        }

        public void LoadShopData(Dictionary<string, object> rowData, string shopName)
        {
            Title = $"NPC Shop Preview - {shopName}";
            ShopPreview.LoadShopData(rowData);
        }

        public void RefreshCurrentTab()
        {
            ShopPreview.RefreshCurrentTab();
        }
    }
}
