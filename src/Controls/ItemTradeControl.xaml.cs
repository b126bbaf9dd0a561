/*
 * Shows and edits a two-tab trade table that lives in one flat dictionary of string keys. For
 * one-based tab P, slot S and requirement R from 1 to 3, the keys are Item_ID_P_S,
 * Item_Quantity_P_S, Required_Item_P_S_R and Required_Item_Quantity_P_S_R. LoadTradeData builds
 * the tab buttons and one hidden 6 by 5 grid per tab. Selecting a tab rebuilds that grid's slots
 * from the dictionary, and icons are then filled in from the item cache. Rename, add, move,
 * delete, quick edit and slot paste all write into the same dictionary the caller passed in; each
 * of them except paste also reports the changed keys through ItemQuickEditRequested. Slot
 * drag-and-drop only raises ItemTradeGroupDropped with both slots' key lists and then reloads the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.Controls
{
    public partial class ItemTradeControl : UserControl
    {
        /// <summary>
        /// COLUMNS times ROWS gives 6 × 5 = 30, which matches ITEMS_PER_TAB, so every slot of a tab
        /// fits the UniformGrid with no extra row. TABS_COUNT bounds every tab index loop. Together
        /// with GetTitleField it ties index 0 to the "Title" key and index 1 to "Title2".
        /// </summary>
        private const int TABS_COUNT = 2;
        private const int ITEMS_PER_TAB = 30;
        private const int COLUMNS = 6;
        private const int ROWS = 5;

        /// <summary>
        /// This is the caller's own dictionary, not a copy, so every write made here is visible to
        /// whoever passed it to LoadTradeData. It stays null until the first LoadTradeData, and
        /// most handlers return early while it is null.
        /// </summary>
        private Dictionary<string, object>? _currentTradeData;
        /// <summary>
        /// Zero-based index of the shown tab. LoadTradeData reads it to reselect the same tab after
        /// a rebuild. Move, add and delete set it just before reloading, so the selection lands on
        /// the tab they changed.
        /// </summary>
        private int _currentTabIndex = 0;
        /// <summary>
        /// Maps each visible tab button to its zero-based tab index. The index can't live in the
        /// button's Tag, because SelectTab overwrites that Tag with "Selected". An index appearing
        /// here is also how the move handlers tell that a tab is visible, since untitled tabs get
        /// no button.
        /// </summary>
        private Dictionary<Button, int> _buttonToTabIndex = new Dictionary<Button, int>();

        // Drag and drop state
        private Border? _dragSourceSlot;
        /// <summary>
        /// Pointer position, relative to the window root, recorded on Shift+right-click.
        /// PreviewMouseMove measures the pointer's distance from it to decide when a drag begins.
        /// </summary>
        private Point _dragStartPoint;

        // Data readers for icon loading and item lookup
        private List<ElementTable>? _allTables;
        private string? _dataPath;
        private ElementDataReaderV2? _dataReader;
        /// <summary>
        /// Supplies item names, icon path IDs and name search. Most uses are null-conditional and
        /// fall back to placeholder text, but ShowQuickEditDialog does not open at all while this
        /// is null.
        /// </summary>
        private ItemCacheManager? _itemCacheManager;

        /// <summary>
        /// Raised with an Item_ID key such as "Item_ID_2_5" when a non-empty slot is left-clicked.
        /// </summary>
        public event EventHandler<string>? ColumnFocusRequested;
        /// <summary>
        /// Carries the changed keys and their values. ItemId is 0 for tab-level changes (titles,
        /// swaps, clears). For a quick-edit save it is the slot's item ID as it was when the dialog
        /// opened.
        /// </summary>
        public event EventHandler<ItemQuickEditEventArgs>? ItemQuickEditRequested;
        /// <summary>
        /// Raised when a dragged slot is dropped on another slot. It carries both positions and key
        /// lists; this control never swaps the values itself.
        /// </summary>
        public event EventHandler<ItemTradeGroupDroppedEventArgs>? ItemTradeGroupDropped;

        /// <summary>Fires after a slot is pasted; use to refresh Edit panel if same row is selected.</summary>
        public event EventHandler? TradeSlotPasted;

        public ItemTradeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Provide the list of ElementTables and data path so the trade UI can
        /// lazily load tables (including ItemTable) to display item icons.
        /// </summary>
        public void SetItemLookupData(List<ElementTable> tables, string? dataPath)
        {
            _allTables = tables;
            _dataPath = dataPath;
            // Each call replaces any earlier reader with a new one, along with the table list and
            // path.
            _dataReader = new ElementDataReaderV2();
        }

        public void SetItemCacheManager(ItemCacheManager cacheManager)
        {
            _itemCacheManager = cacheManager;
            System.Diagnostics.Debug.WriteLine("✓ ItemTradeControl: ItemCacheManager set");
        }

        public void LoadTradeData(Dictionary<string, object> rowData)
        {
            // A null row leaves the current view and _currentTradeData as they were.
            if (rowData == null)
                return;

            _currentTradeData = rowData;

            // Save current tab index before clearing
            int previousSelectedTab = _currentTabIndex;

            // Clear existing tabs and content
            TabPanel.Children.Clear();
            ContentArea.Children.Clear();
            // The map is cleared together with the panels, so buttons from the previous build
            // can't count as visible tabs when the reselection below checks
            // _buttonToTabIndex.Values.
            _buttonToTabIndex.Clear();

            // Create HIDDEN content grids for all 2 tabs (items layer)
            for (int i = 0; i < TABS_COUNT; i++)
            {
                // Both tab grids are built even when a tab has no title. This keeps one
                // ScrollViewer per tab index in ContentArea, so lookups by Tag always find one.
                // The grids start with placeholder slots, which LoadTabData replaces when the tab
                // is shown.
                var itemGrid = CreateItemGrid();
                
                var scrollViewer = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(5),
                    Visibility = Visibility.Collapsed,
                    Tag = i  // Tag for easy identification
                };
                scrollViewer.Content = itemGrid;
                
                ContentArea.Children.Add(scrollViewer);
            }

            // Create tabs based on Title1 and Title2 data
            int firstVisibleTabIndex = -1;
            // A tab is visible only if it has a title: index 0 reads "Title" and index 1 reads
            // "Title2". A missing, null or whitespace title creates no button. Example: Title
            // "Gear" with Title2 "" gives a single button "Gear" mapped to index 0.
            for (int i = 0; i < TABS_COUNT; i++)
            {
                // Check Title fields
                string titleField = i == 0 ? "Title" : "Title2";
                string tabTitle = "";

                if (_currentTradeData.TryGetValue(titleField, out var value) &&
                    !string.IsNullOrWhiteSpace(value?.ToString()))
                {
                    // The button shows the trimmed title, while the dictionary keeps the untrimmed
                    // value.
                    tabTitle = value.ToString()?.Trim() ?? "";
                }

                // Skip if no title (hide tab)
                if (string.IsNullOrWhiteSpace(tabTitle))
                {
                    System.Diagnostics.Debug.WriteLine($"[ItemTrade] No title for tab {i + 1}, hiding tab");
                    continue;
                }

                // Track first visible tab
                if (firstVisibleTabIndex == -1)
                    firstVisibleTabIndex = i;

                // Create tab button
                var tabButton = new Button
                {
                    Content = tabTitle,
                    Style = (Style)FindResource("ShopTabStyle"),
                    Tag = i
                };

                // Add context menu for delete, move left, and move right
                var contextMenu = new ContextMenu();
                
                // The three menu handlers capture the button rather than the index, and each looks
                // the index up in _buttonToTabIndex when clicked. When they do change data, they
                // end by rebuilding all tabs through LoadTradeData, which also recreates these
                // menus.
                var moveLeftMenuItem = new MenuItem
                {
                    Header = "◀ Move Left"
                };
                moveLeftMenuItem.Click += (s, e) => MoveTabLeft(tabButton);
                
                var moveRightMenuItem = new MenuItem
                {
                    Header = "▶ Move Right"
                };
                moveRightMenuItem.Click += (s, e) => MoveTabRight(tabButton);
                
                var deleteMenuItem = new MenuItem
                {
                    Header = "🗑 Delete & Consolidate"
                };
                deleteMenuItem.Click += (s, e) => DeleteTab(tabButton);
                
                contextMenu.Items.Add(moveLeftMenuItem);
                contextMenu.Items.Add(moveRightMenuItem);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(deleteMenuItem);
                tabButton.ContextMenu = contextMenu;

                // Click selects the tab and a double-click opens the rename dialog. Both look up
                // the index from the map, not from Tag.
                tabButton.Click += TabButton_Click;
                tabButton.MouseDoubleClick += TabButton_MouseDoubleClick;
                _buttonToTabIndex[tabButton] = i;

                TabPanel.Children.Add(tabButton);
            }
            
            // Add "+" button to add new tab (styled like tabs, at the end)
            int visibleTabCount = TabPanel.Children.Count;
            if (visibleTabCount < TABS_COUNT)
            {
                var addButton = new Button
                {
                    Content = "＋",
                    Width = 30,
                    Height = 26,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),  // Green
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = "Add new tab",
                    Margin = new Thickness(2, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                addButton.Click += AddTabButton_Click;
                TabPanel.Children.Add(addButton);
            }

            // Load first tab data BEFORE showing it
            // Always find a valid tab to display first
            int tabToSelect = -1;

            // Prefer previously selected tab if it still exists
            if (previousSelectedTab >= 0 && _buttonToTabIndex.Values.Contains(previousSelectedTab))
            {
                tabToSelect = previousSelectedTab;
            }
            // Otherwise use the first visible tab
            else if (firstVisibleTabIndex >= 0)
            {
                tabToSelect = firstVisibleTabIndex;
            }
            
            // Only select tab if we found one
            if (tabToSelect >= 0)
            {
                // SelectTab fills the slots and already runs one icon pass. The
                // Background-priority pass queued next runs only after the dispatcher has finished
                // layout and rendering work, and it skips slots that already hold an Image.
                SelectTab(tabToSelect);
                
                // Defer image loading until after grid is rendered
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadImagesForTab(tabToSelect);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTradeData == null)
                return;

            if (sender is not Button clickedButton)
                return;

            // Get tab index from dictionary
            if (_buttonToTabIndex.TryGetValue(clickedButton, out int pageIndex))
            {
                // Same sequence as at the end of LoadTradeData: SelectTab runs at once, then an
                // icon pass for the same index is queued.
                SelectTab(pageIndex);

                // Defer image loading until after grid is rendered
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadImagesForTab(pageIndex);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void TabButton_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_currentTradeData == null)
                return;

            if (sender is not Button clickedButton)
                return;

            if (_buttonToTabIndex.TryGetValue(clickedButton, out int pageIndex))
            {
                string currentTitle = clickedButton.Content?.ToString() ?? "";
                // Dialog numbers are one-based, so index 0 shows "Rename Tab 1". A null result
                // (Cancel, Escape or closing the window) or an unchanged title changes nothing.
                string? newTitle = ShowRenameTabDialog(pageIndex + 1, currentTitle);

                if (!string.IsNullOrWhiteSpace(newTitle) && newTitle != currentTitle)
                {
                    // Updates the dictionary, the button text and listeners directly, without
                    // rebuilding the tabs. ItemId 0 in the event marks this as a title change, not
                    // an item edit.
                    string titleField = pageIndex == 0 ? "Title" : "Title2";
                    _currentTradeData[titleField] = newTitle;

                    // Update button text
                    clickedButton.Content = newTitle;

                    // Report the new title
                    ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                    {
                        ItemId = 0, // Not an item edit
                        UpdatedProperties = new Dictionary<string, object>
                        {
                            { titleField, newTitle }
                        }
                    });
                }
            }
        }

        private string? ShowRenameTabDialog(int tabNumber, string currentTitle)
        {
            // The owner makes the dialog modal to that window, and CenterOwner places the dialog
            // over it.
            var parentWindow = Window.GetWindow(this);

            // Only the Rename handler sets this. Every other way of closing leaves it null, which
            // the caller reads as "no rename".
            string? result = null;

            // WPF requires WindowStyle None when AllowsTransparency is set. The transparent window
            // lets the rounded, shadowed Border below act as the frame, and its 10 px margin
            // leaves room for the shadow.
            var dialog = new Window
            {
                Title = "Rename Tab",
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent
            };

            var mainBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x42)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10)
            };
            mainBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 15,
                Opacity = 0.5,
                ShadowDepth = 3
            };

            var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            // Title bar
            var titleBar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            titleBar.Children.Add(new TextBlock
            {
                Text = "✏️",
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleBar.Children.Add(new TextBlock
            {
                Text = $"Rename Tab {tabNumber}",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(titleBar);

            panel.Children.Add(new TextBlock
            {
                Text = "Tab Title:",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Tab title no longer has fixed column boundaries; allow up to 8 characters.
            var inputBox = new TextBox
            {
                Text = currentTitle,
                Height = 32,
                FontSize = 13,
                MaxLength = 8,
                Padding = new Thickness(10, 5, 10, 5),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x42)),
                BorderThickness = new Thickness(1),
                CaretBrush = Brushes.White,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(inputBox);

            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 75,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x37, 0x37, 0x37)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x46, 0x46, 0x46)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            var renameBtn = new Button
            {
                Content = "Rename",
                Width = 75,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x63, 0x9C)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            // The trimmed text must be non-empty for the dialog to close. An empty or blank entry
            // turns the box border red and returns focus, so the dialog stays open.
            renameBtn.Click += (s, ev) =>
            {
                string input = inputBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(input))
                {
                    result = input;
                    dialog.Close();
                }
                else
                {
                    inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                    inputBox.Focus();
                }
            };

            cancelBtn.Click += (s, ev) => dialog.Close();
            // Enter raises Rename's Click, so it goes through the same check as a mouse click.
            // Handling this in the window's PreviewKeyDown catches the key before the TextBox sees
            // it. Escape closes with result still null.
            dialog.PreviewKeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Enter) { renameBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); ev.Handled = true; }
                else if (ev.Key == Key.Escape) { dialog.Close(); ev.Handled = true; }
            };

            buttonPanel.Children.Add(cancelBtn);
            buttonPanel.Children.Add(renameBtn);
            panel.Children.Add(buttonPanel);

            mainBorder.Child = panel;

            mainBorder.MouseLeftButtonDown += (s, ev) =>
            {
                // Lets the borderless window be dragged by its body. DragMove throws when the left
                // button is no longer pressed, and that exception is discarded.
                try { dialog.DragMove(); } catch { }
            };

            dialog.Content = mainBorder;
            dialog.Loaded += (s, ev) =>
            {
                // The existing title starts selected, so typing replaces it.
                inputBox.SelectAll();
                inputBox.Focus();
            };
            // ShowDialog blocks until the window closes, so result is read only after the user has
            // finished.
            dialog.ShowDialog();

            return result;
        }

        private void DeleteTab(Button clickedButton)
        {
            if (_currentTradeData == null)
                return;

            // A button that is not in the map, such as one left from an earlier build, is ignored.
            if (!_buttonToTabIndex.TryGetValue(clickedButton, out int pageIndex))
                return;

            // Confirm deletion
            var result = MessageBox.Show(
                $"Delete tab '{clickedButton.Content}' and consolidate remaining tabs?",
                "Delete Tab",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // SHIFT: Move tabs after deleted tab into previous position.
                ShiftTabsLeft(pageIndex);

                // Reload starting from the first tab
                _currentTabIndex = 0;
                // The rebuild selects index 0 if it still has a title, otherwise the first visible
                // tab.
                LoadTradeData(_currentTradeData);
            }
        }

        // Helper: Get Title field path
        private string GetTitleField(int pageIndex)
        {
            // Every index other than 0 maps to "Title2", which is enough for the two tabs used
            // here.
            return pageIndex == 0 ? "Title" : "Title2";
        }

        // Helper: Swap data between two tabs (Title and every slot with its requirements)
        private void SwapTabData(int indexA, int indexB)
        {
            // Equal indices or no data leave everything as is and raise no event.
            if (_currentTradeData == null || indexA == indexB) return;

            var updatedProps = new Dictionary<string, object>();

            // Swap Title fields
            string titleFieldA = GetTitleField(indexA);
            string titleFieldB = GetTitleField(indexB);

            // Titles are swapped unconditionally, unlike the slot keys in SwapField. A title key
            // missing on one side puts null into the other, and both title keys are present in the
            // dictionary afterwards.
            object? valA = _currentTradeData.ContainsKey(titleFieldA) ? _currentTradeData[titleFieldA] : null;
            object? valB = _currentTradeData.ContainsKey(titleFieldB) ? _currentTradeData[titleFieldB] : null;

            _currentTradeData[titleFieldA] = valB!;
            _currentTradeData[titleFieldB] = valA!;

            // Record updates
            updatedProps[titleFieldA] = valB!;
            updatedProps[titleFieldB] = valA!;

            // Loop over the slots
            int tabNumA = indexA + 1;
            int tabNumB = indexB + 1;

            for (int slot = 1; slot <= ITEMS_PER_TAB; slot++)
            {
                // Item ID & Quantity
                SwapField($"Item_ID_{tabNumA}_{slot}", $"Item_ID_{tabNumB}_{slot}", updatedProps);
                SwapField($"Item_Quantity_{tabNumA}_{slot}", $"Item_Quantity_{tabNumB}_{slot}", updatedProps);

                // Requirements 1-3
                for (int req = 1; req <= 3; req++)
                {
                    SwapField($"Required_Item_{tabNumA}_{slot}_{req}", $"Required_Item_{tabNumB}_{slot}_{req}", updatedProps);
                    SwapField($"Required_Item_Quantity_{tabNumA}_{slot}_{req}", $"Required_Item_Quantity_{tabNumB}_{slot}_{req}", updatedProps);
                }
            }

            // Notify all changes
            if (updatedProps.Count > 0)
            {
                ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                {
                    ItemId = 0,
                    UpdatedProperties = updatedProps
                });
            }
        }

        // Helper: Swap single field
        private void SwapField(string keyA, string keyB, Dictionary<string, object> updatedProps)
        {
            if (_currentTradeData == null) return;
            
            // Each side is written only if its key already exists, so a swap never adds keys. If
            // only keyA exists, it receives null, because keyB had no value; the same holds the
            // other way round.
            object? valA = _currentTradeData.ContainsKey(keyA) ? _currentTradeData[keyA] : null;
            object? valB = _currentTradeData.ContainsKey(keyB) ? _currentTradeData[keyB] : null;

            // Allow swapping even if null/0 (consolidation)
            if (_currentTradeData.ContainsKey(keyA))
            {
                _currentTradeData[keyA] = valB!;
                updatedProps[keyA] = valB!;
            }
            if (_currentTradeData.ContainsKey(keyB))
            {
                _currentTradeData[keyB] = valA!;
                updatedProps[keyB] = valA!;
            }
        }

        // Helper: Clear tab data (used for the last tab after shifting)
        private void ClearTabData(int pageIndex)
        {
            if (_currentTradeData == null) return;

            var updatedProps = new Dictionary<string, object>();

            // Clear Title
            string titleField = GetTitleField(pageIndex);
            // The title becomes an empty string, which hides the tab on the next LoadTradeData.
            // Slot values, by contrast, become the integer 0.
            if (_currentTradeData.ContainsKey(titleField))
            {
                _currentTradeData[titleField] = "";
                updatedProps[titleField] = "";
            }

            // Clear slots
            int tabNum = pageIndex + 1;
            // Covers the same 8 keys per slot that SwapTabData moves, so a shift followed by this
            // clear leaves no stale slot data at the last index.
            for (int slot = 1; slot <= ITEMS_PER_TAB; slot++)
            {
                ClearField($"Item_ID_{tabNum}_{slot}", updatedProps);
                ClearField($"Item_Quantity_{tabNum}_{slot}", updatedProps);

                for (int req = 1; req <= 3; req++)
                {
                    ClearField($"Required_Item_{tabNum}_{slot}_{req}", updatedProps);
                    ClearField($"Required_Item_Quantity_{tabNum}_{slot}_{req}", updatedProps);
                }
            }

            // The clear is reported as its own event, separate from the swap events raised before
            // it.
            if (updatedProps.Count > 0)
            {
                ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                {
                    ItemId = 0,
                    UpdatedProperties = updatedProps
                });
            }
        }

        // Helper: Clear single field (set to 0)
        private void ClearField(string key, Dictionary<string, object> updatedProps)
        {
            if (_currentTradeData == null) return;
            // Only keys that already exist are zeroed and reported; absent keys stay absent.
            if (_currentTradeData.ContainsKey(key))
            {
                _currentTradeData[key] = 0;
                updatedProps[key] = 0;
            }
        }

        // Helper: Shift tabs left, clear the last tab
        private void ShiftTabsLeft(int deletedIndex)
        {
            if (_currentTradeData == null) return;

            // Walks from the deleted index to the end, swapping each tab with its right neighbour.
            // This carries the deleted tab's data to the last index, where ClearTabData wipes it.
            // Each swap and the final clear raise their own ItemQuickEditRequested event.
            for (int i = deletedIndex; i < TABS_COUNT - 1; i++)
            {
                SwapTabData(i, i + 1);
            }

            // Clear the last tab (now empty)
            ClearTabData(TABS_COUNT - 1);
        }

        // MOVE LEFT (previous visible tab)
        private void MoveTabLeft(Button clickedButton)
        {
            if (_currentTradeData == null) return;

            if (!_buttonToTabIndex.TryGetValue(clickedButton, out int pageIndex)) return;
            if (pageIndex <= 0) return; // Can't move left if already first

            // Find previous visible tab (skip empty/hidden tabs)
            int targetIndex = -1;
            // Only indices that have a button are candidates, so untitled tabs are skipped. With
            // two tabs this finds index 0 only when index 0 is visible.
            for (int i = pageIndex - 1; i >= 0; i--)
            {
                if (_buttonToTabIndex.ContainsValue(i))
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex < 0) return; // No previous visible tab

            // After the swap, the moved content sits at targetIndex. Setting _currentTabIndex
            // there makes the rebuild keep that content selected.
            SwapTabData(pageIndex, targetIndex);
            _currentTabIndex = targetIndex;
            LoadTradeData(_currentTradeData);
        }

        // MOVE RIGHT (next visible tab)
        private void MoveTabRight(Button clickedButton)
        {
            if (_currentTradeData == null) return;

            if (!_buttonToTabIndex.TryGetValue(clickedButton, out int pageIndex)) return;

            // Find next visible tab (skip empty/hidden tabs)
            int targetIndex = -1;
            // Mirror of MoveTabLeft's search, looking upward for the nearest index that has a
            // button. The last visible tab finds none and returns.
            for (int i = pageIndex + 1; i < TABS_COUNT; i++)
            {
                if (_buttonToTabIndex.ContainsValue(i))
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex < 0) return; // No next visible tab

            SwapTabData(pageIndex, targetIndex);
            _currentTabIndex = targetIndex;
            LoadTradeData(_currentTradeData);
        }

        private void AddTabButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTradeData == null)
                return;

            // Find first empty title slot
            int emptySlot = -1;
            string emptyField = "";
            // The first index, in order, whose title is missing or blank is used. Example: Title
            // empty and Title2 "Shop" puts the new tab at index 0, before the existing tab. Only
            // the title is written, so any slot values already stored under that tab number show
            // up once the tab becomes visible.
            for (int i = 0; i < TABS_COUNT; i++)
            {
                string titleField = i == 0 ? "Title" : "Title2";
                if (!_currentTradeData.TryGetValue(titleField, out var val) || string.IsNullOrWhiteSpace(val?.ToString()))
                {
                    emptySlot = i;
                    emptyField = titleField;
                    break;
                }
            }

            if (emptySlot < 0) return; // All 2 tabs used

            // Prompt for new tab title
            string? newTitle = ShowAddTabDialog(emptySlot + 1);
            if (string.IsNullOrWhiteSpace(newTitle)) return;

            // Set the title in trade data
            _currentTradeData[emptyField] = newTitle;
            System.Diagnostics.Debug.WriteLine($"[ItemTrade] Added tab: {emptyField} = '{newTitle}'");

            // Report the new title at once
            var args = new ItemQuickEditEventArgs
            {
                ItemId = 0,
                UpdatedProperties = new Dictionary<string, object>
                {
                    { emptyField, newTitle }
                }
            };
            ItemQuickEditRequested?.Invoke(this, args);

            // Select the new tab
            _currentTabIndex = emptySlot;

            // Reload all tabs to show the new one
            LoadTradeData(_currentTradeData);
        }

        /// <summary>
        /// Same borderless modal layout, Enter/Escape handling and drag behaviour as
        /// ShowRenameTabDialog. Here the box starts empty and takes focus with no selection.
        /// Returns the trimmed title, or null if the dialog closed any other way.
        /// </summary>
        private string? ShowAddTabDialog(int tabNumber)
        {
            var parentWindow = Window.GetWindow(this);

            string? result = null;

            var dialog = new Window
            {
                Title = "Add Tab",
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent
            };

            var mainBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x42)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10)
            };
            mainBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 15,
                Opacity = 0.5,
                ShadowDepth = 3
            };

            var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            // Title bar
            var titleBar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            titleBar.Children.Add(new TextBlock
            {
                Text = "📑",
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleBar.Children.Add(new TextBlock
            {
                Text = $"Add Tab {tabNumber}",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(titleBar);

            panel.Children.Add(new TextBlock
            {
                Text = "Tab Title:",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Tab title no longer has fixed column boundaries; allow up to 8 characters.
            var inputBox = new TextBox
            {
                Height = 32,
                FontSize = 13,
                MaxLength = 8,
                Padding = new Thickness(10, 5, 10, 5),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x42)),
                BorderThickness = new Thickness(1),
                CaretBrush = Brushes.White,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(inputBox);

            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 75,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x37, 0x37, 0x37)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x46, 0x46, 0x46)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            var addBtn = new Button
            {
                Content = "Add",
                Width = 75,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x63, 0x9C)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            // A blank entry keeps the dialog open, turns the border red and refocuses the box;
            // only a non-empty title is returned.
            addBtn.Click += (s, ev) =>
            {
                string input = inputBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(input))
                {
                    result = input;
                    dialog.Close();
                }
                else
                {
                    inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                    inputBox.Focus();
                }
            };

            cancelBtn.Click += (s, ev) => dialog.Close();
            dialog.PreviewKeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Enter) { addBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); ev.Handled = true; }
                else if (ev.Key == Key.Escape) { dialog.Close(); ev.Handled = true; }
            };

            buttonPanel.Children.Add(cancelBtn);
            buttonPanel.Children.Add(addBtn);
            panel.Children.Add(buttonPanel);

            mainBorder.Child = panel;

            mainBorder.MouseLeftButtonDown += (s, ev) =>
            {
                try { dialog.DragMove(); } catch { }
            };

            dialog.Content = mainBorder;
            dialog.Loaded += (s, ev) => inputBox.Focus();
            dialog.ShowDialog();

            return result;
        }

        private void SelectTab(int pageIndex)
        {
            // Set first, so any later rebuild or refresh targets this tab.
            _currentTabIndex = pageIndex;

            // Update button selection states
            foreach (var child in TabPanel.Children)
            {
                // Only buttons in the map are touched, so the "+" button is left alone. The chosen
                // button gets Tag "Selected", and a button that previously carried "Selected" gets
                // its int index back.
                if (child is Button btn && _buttonToTabIndex.ContainsKey(btn))
                {
                    int btnTabIndex = _buttonToTabIndex[btn];
                    if (btnTabIndex == pageIndex)
                    {
                        btn.Tag = "Selected";
                    }
                    else if (btn.Tag as string == "Selected")
                    {
                        btn.Tag = btnTabIndex;
                    }
                }
            }

            // Load the data for the newly selected tab
            LoadTabData(pageIndex);

            // Load images for this tab if icons are available
            LoadImagesForTab(pageIndex);
        }

        private UniformGrid CreateItemGrid()
        {
            var grid = new UniformGrid
            {
                Columns = COLUMNS,
                Rows = ROWS,
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E))
            };

            for (int i = 0; i < ITEMS_PER_TAB; i++)
            {
                // Placeholder slots are empty and tagged as tab 0. LoadTabData clears them and
                // recreates them with the real tab index before the grid is shown.
                var slotBorder = CreateItemSlot(null, i, 0);
                grid.Children.Add(slotBorder);
            }

            return grid;
        }



        private void LoadTabData(int tabIndex)
        {
            // An out-of-range index or missing data leaves the view, visibility included,
            // unchanged.
            if (_currentTradeData == null || tabIndex < 0 || tabIndex >= TABS_COUNT) return;

            try
            {
                // Every tab's ScrollViewer is collapsed first, so afterwards only the one whose
                // Tag matches tabIndex is visible. If none matches, all of them stay hidden.
                foreach (UIElement child in ContentArea.Children)
                {
                    child.Visibility = Visibility.Collapsed;
                }

                var scrollViewer = ContentArea.Children.Cast<UIElement>()
                    .FirstOrDefault(x => x is ScrollViewer sv && sv.Tag is int tag && tag == tabIndex) as ScrollViewer;

                if (scrollViewer?.Content is UniformGrid currentGrid)
                {
                    scrollViewer.Visibility = Visibility.Visible;
                    // Slots are rebuilt rather than updated, so Tag IDs, tooltips and handlers
                    // always match the current dictionary. Any icons are dropped and must be
                    // loaded again.
                    currentGrid.Children.Clear();

for (int i = 0; i < ITEMS_PER_TAB; i++)
{
    // Example: tabIndex 1 and i 4 read Item_ID_2_5. A missing key, a value that doesn't parse as
    // an int, or a value of 0 or less gives an empty slot.
    int page = tabIndex + 1;
    int item = i + 1;
    string idFieldName = $"Item_ID_{page}_{item}";
    int? itemId = null;
    if (_currentTradeData.TryGetValue(idFieldName, out var idValue) &&
        int.TryParse(idValue?.ToString(), out int id) && id > 0)
    {
        itemId = id;
    }

    // Pass slot index and tab index so tooltip can show requirements
    var slotBorder = CreateItemSlot(itemId, i, tabIndex);
    currentGrid.Children.Add(slotBorder);
}
                }
            }
            catch (Exception ex)
            {
                // Errors only go to the debug output, and the grid may be left partly filled.
                System.Diagnostics.Debug.WriteLine($"Error loading tab data: {ex.Message}");
            }
        }

        /// <summary>
        /// Load item icons for items in the given tab.
        /// </summary>
        private void LoadImagesForTab(int tabIndex)
        {
            // Finds the grid the same way LoadTabData does, through the ScrollViewer's int Tag.
            var scrollViewer = ContentArea.Children.Cast<UIElement>()
                .FirstOrDefault(x => x is ScrollViewer sv && sv.Tag is int tag && tag == tabIndex) as ScrollViewer;
            if (scrollViewer?.Content is UniformGrid grid)
            {
                foreach (var child in grid.Children)
                {
                    // Relies on the nesting from CreateItemSlot: outer Border, then container
                    // Grid, then the slot Border as its first child, whose Tag holds the item ID.
                    // Empty slots have a null Tag and are skipped.
                    if (child is Border border && border.Child is Grid slotGrid)
                    {
                        if (slotGrid.Children.Count > 0 && slotGrid.Children[0] is Border itemBorder && 
                            itemBorder.Tag is int itemId)
                        {
                            // A slot that already shows an icon is left alone, so repeated passes
                            // over the same grid don't reload it.
                            if (itemBorder.Child is Image)
                            {
                                continue;
                            }

                            // Without an icon, the gray placeholder number from CreateItemSlot is
                            // replaced by a bold white one. A slot that has been through this pass
                            // therefore looks different from one that has not.
                            var icon = LoadItemIcon(itemId);
                            if (icon != null)
                            {
                                var image = new Image
                                {
                                    Width = 36,
                                    Height = 36,
                                    Stretch = System.Windows.Media.Stretch.Uniform,
                                    Source = icon
                                };
                                itemBorder.Child = image;
                            }
                            else
                            {
                                var textBlock = new TextBlock
                                {
                                    Text = itemId.ToString(),
                                    FontSize = 11,
                                    FontWeight = FontWeights.Bold,
                                    Foreground = new SolidColorBrush(Colors.White),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    TextAlignment = TextAlignment.Center
                                };
                                itemBorder.Child = textBlock;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the cached item's IconPathId and asks IconAtlasService for the image. Returns null
        /// when there is no cache manager, the item isn't cached, it has no positive IconPathId, or
        /// any step throws; callers then show the ID as text.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource? LoadItemIcon(int itemId)
        {
            try
            {
                // Look up item in cache
                var item = _itemCacheManager?.GetItem(itemId);

                // Use IconPathId to load icon if available
                if (item?.IconPathId.HasValue == true && item.IconPathId.Value > 0)
                {
                    return IconAtlasService.Instance.GetIconByIconPathId(item.IconPathId.Value);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one slot: a slot Border tagged with the item ID (null when empty), placed in a
        /// Grid with an Edit button overlay, and wrapped in an outer Border that carries the
        /// copy/paste menu and the hover behaviour. The UniformGrid holds the outer Border, and
        /// FindSlotInfoForBorder and LoadImagesForTab depend on this exact nesting. slotIndex is
        /// zero-based.
        /// </summary>
        private Border CreateItemSlot(int? itemId, int slotIndex = -1, int tabIndex = 0)
        {
            // Create container grid to hold both slot and quick-edit button
            var containerGrid = new Grid
            {
                Background = System.Windows.Media.Brushes.Transparent
            };

            var slotBorder = new Border
            {
                Style = (Style)FindResource("ItemSlotStyle"),
                Tag = itemId,
                Cursor = Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                AllowDrop = true
            };
            // Left-click focuses the slot's column. Shift+right-drag starts a slot drag, and every
            // slot, empty ones included, accepts drops.
            slotBorder.MouseLeftButtonDown += ItemSlot_MouseLeftButtonDown;
            
            // Enable drag and copy-paste
            slotBorder.PreviewMouseRightButtonDown += ItemTradeSlot_PreviewMouseRightButtonDown;
            slotBorder.PreviewMouseMove += ItemTradeSlot_PreviewMouseMove;
            
            // Enable drop handling
            slotBorder.DragEnter += ItemTradeSlot_DragEnter;
            slotBorder.DragLeave += ItemTradeSlot_DragLeave;
            slotBorder.Drop += ItemTradeSlot_Drop;

            // A non-empty slot first shows its ID in small gray text, which LoadImagesForTab later
            // replaces with an icon or a white ID.
            if (itemId.HasValue && itemId.Value > 0)
            {
                // Create text block showing item ID (will be replaced with image when image loads)
                var itemText = new TextBlock
                {
                    Text = itemId.Value.ToString(),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                slotBorder.Child = itemText;

                // Add detailed tooltip showing requirements
                if (slotIndex >= 0)
                {
                    // With a known slot index the tooltip lists required items. The default index
                    // of -1 falls back to a plain text tooltip.
                    slotBorder.ToolTip = CreateTradeTooltip(itemId.Value, slotIndex, tabIndex);
                }
                else
                {
                    slotBorder.ToolTip = $"Item ID: {itemId.Value}\nClick to focus on this column";
                }
            }
            else
            {
                // Empty slots keep every handler, so they can still receive a dropped slot or be
                // filled through Edit.
                slotBorder.ToolTip = $"Empty slot\nClick Edit to add item";
            }

            // Create quick-edit button overlay
            var editButton = new Button
            {
                Content = "Edit",
                FontSize = 9,
                Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2),
                Opacity = 0,  // Initially hidden
                Tag = new { ItemId = itemId ?? 0, TabIndex = tabIndex, SlotIndex = slotIndex },
                IsHitTestVisible = true  // CRITICAL: Enable clicking even when semi-transparent
            };
            // The Tag is an anonymous object holding ItemId (0 for an empty slot), TabIndex and
            // SlotIndex (zero-based). QuickEditButton_Click reads it back by reflection.
            editButton.Click += QuickEditButton_Click;

            // Add border and button to container
            containerGrid.Children.Add(slotBorder);
            containerGrid.Children.Add(editButton);
            // The hover handlers below capture editButton directly; the Tag keeps another
            // reference to it on the container.
            containerGrid.Tag = editButton;  // Store button reference for hover

            // Wrap container in outer border for hover effect
            var outerBorder = new Border
            {
                Child = containerGrid,
                Background = Brushes.Transparent,
            };

            // Create copy/paste context menu on outer border
            var copyMenuItem = new MenuItem { Header = "Copy slot (_Ctrl+C)" };
            var pasteMenuItem = new MenuItem { Header = "Paste slot (_Ctrl+V)" };
            // Both menu items carry the (tabIndex, slotIndex) tuple with a zero-based slot, which
            // the copy and paste handlers pattern-match back out.
            copyMenuItem.Tag = (tabIndex, slotIndex);
            pasteMenuItem.Tag = (tabIndex, slotIndex);
            copyMenuItem.Click += ItemTradeSlot_CopySlot;
            pasteMenuItem.Click += ItemTradeSlot_PasteSlot;
            outerBorder.ContextMenu = new ContextMenu();
            outerBorder.ContextMenu.Items.Add(copyMenuItem);
            outerBorder.ContextMenu.Items.Add(pasteMenuItem);

            // Now add hover effect on outer border
            outerBorder.MouseEnter += (s, e) => editButton.Opacity = 1;
            outerBorder.MouseLeave += (s, e) => editButton.Opacity = 0;

            return outerBorder;
        }

        /// <summary>Right-click on slot: only record start point; open slot window is on left-click (ItemSlot_MouseLeftButtonDown).</summary>
        private void ItemTradeSlot_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // Taken relative to the window root, the same reference PreviewMouseMove uses for
                // its comparison.
                _dragStartPoint = e.GetPosition(null);
                e.Handled = true; // Shift+right-click: start drag only, don't open window
            }
        }

        private void ItemTradeSlot_CopySlot(object sender, RoutedEventArgs e)
        {
            if (_currentTradeData == null) return;
            if (sender is not MenuItem mi || mi.Tag is not (int tabIndex, int slotIndex)) return;

            // Converts to a one-based slot number; for example, tab 0 with slot index 4 reads the
            // keys ending in _1_5.
            int item = slotIndex + 1;
            var keys = GetItemTradeGroupFields(tabIndex, item);
            var fields = new Dictionary<string, object?>();
            // Only keys present in the dictionary are copied, so a slot that lacks some
            // requirement keys gives a smaller payload.
            foreach (var key in keys)
                if (_currentTradeData.TryGetValue(key, out var val))
                    fields[key] = val;

            // The Format221 marker tells paste to rebase each key onto the target slot. A null
            // SourcePrefix is stored as is. If serialization or the clipboard fails, the failure
            // is logged and nothing else happens.
            var payload = new TradeSlotClipboardPayload
            {
                Format = TradeSlotClipboardPayload.Format221,
                SourcePrefix = null,
                Fields = fields
            };
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(payload);
                System.Windows.Clipboard.SetText(json);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Copy slot failed: " + ex.Message);
            }
        }

        private void ItemTradeSlot_PasteSlot(object sender, RoutedEventArgs e)
        {
            if (_currentTradeData == null) return;
            if (sender is not MenuItem mi || mi.Tag is not (int tabIndex, int slotIndex)) return;

            int page = tabIndex + 1;
            int item = slotIndex + 1;

            try
            {
                var text = System.Windows.Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text)) return;
                var payload = System.Text.Json.JsonSerializer.Deserialize<TradeSlotClipboardPayload>(text);
                if (payload == null || payload.Fields == null) return;

                foreach (var kv in payload.Fields)
                {
                    // Format221 keys are rebased to the target tab and slot through
                    // Rebase221KeyToSlot, so a slot copied from 1_5 can be pasted into 2_8; any
                    // other format writes keys unchanged. Values go straight into the dictionary,
                    // adding keys if absent. No ItemQuickEditRequested is raised, so
                    // TradeSlotPasted is the only notification.
                    string targetKey = payload.Format == TradeSlotClipboardPayload.Format221
                        ? TradeSlotClipboardPayload.Rebase221KeyToSlot(kv.Key, page, item)
                        : kv.Key;
                    _currentTradeData[targetKey] = kv.Value;
                }

                // Rebuilds the tab that the pasted slot belongs to and reloads its icons.
                LoadTabData(tabIndex);
                LoadImagesForTab(tabIndex);
                TradeSlotPasted?.Invoke(this, System.EventArgs.Empty);
            }
            catch (System.Exception ex)
            {
                // Empty or non-JSON clipboard text and clipboard errors end here. Fields written
                // before an exception stay written.
                System.Diagnostics.Debug.WriteLine("Paste slot failed: " + ex.Message);
            }
        }

        private void ItemTradeSlot_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The drag starts only after the pointer moves past the system drag threshold from the
            // point recorded on Shift+right-click, so Shift must be held as it was there.
            if (e.RightButton == MouseButtonState.Pressed && Keyboard.Modifiers == ModifierKeys.Shift &&
                sender is Border border)
            {
                // The drag starts once the pointer has moved further than the system minimum drag
                // distance on either axis since the Shift+right-click.
                Point pos = e.GetPosition(null);
                Vector diff = _dragStartPoint - pos;
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Only slots holding a positive item ID can be dragged.
                    if (border.Tag is int itemId && itemId > 0)
                    {
                        // Kept for the length of DoDragDrop so DragEnter can skip highlighting the
                        // slot being dragged.
                        _dragSourceSlot = border;
                        
                        // Find tab and slot index for this border
                        var (tabIndex, slotIndex) = FindSlotInfoForBorder(border);
                        // -1 means the border is not inside the nesting built by CreateItemSlot.
                        if (slotIndex == -1)
                            return; // Safety check
                        
                        // Create drag data
                        var dragData = new ItemTradeGroupDragData
                        {
                            ItemId = itemId,
                            TabIndex = tabIndex,
                            SlotIndex = slotIndex  // 1-indexed
                        };

                        // Visual feedback
                        border.Opacity = 0.5;

                        // The format name "ItemTradeGroupDrag" must match the checks in DragEnter
                        // and Drop. DoDragDrop blocks until the drop completes or is cancelled,
                        // after which the opacity and the source slot are reset.
                        var dragDataObj = new DataObject("ItemTradeGroupDrag", dragData);
                        DragDrop.DoDragDrop(border, dragDataObj, DragDropEffects.Move);

                        border.Opacity = 1.0;
                        _dragSourceSlot = null;
                    }
                }
            }
        }

        private void ItemTradeSlot_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ItemTradeGroupDrag") && 
                sender is Border border)
            {
                // The slot being dragged gets no highlight, even when the pointer passes back over
                // it.
                if (border != _dragSourceSlot)
                {
                    border.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 144, 255)); // Blue highlight
                    border.BorderThickness = new Thickness(2);
                }
                // Setting Effects to Move shows the move cursor; for any other data the cursor
                // shows that nothing can be dropped.
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void ItemTradeSlot_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border border)
            {
                // Resets to a fixed 1 px gray border, whether or not a highlight was applied.
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                border.BorderThickness = new Thickness(1);
            }
        }

        private void ItemTradeSlot_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ItemTradeGroupDrag") && 
                sender is Border targetBorder)
            {
                targetBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                targetBorder.BorderThickness = new Thickness(1);
                
                // Both the drag data's SlotIndex and targetSlotIndex from FindSlotInfoForBorder
                // are one-based. They can therefore be compared directly and passed straight to
                // GetItemTradeGroupFields.
                if (e.Data.GetData("ItemTradeGroupDrag") is ItemTradeGroupDragData dragData)
                {
                    var (targetTabIndex, targetSlotIndex) = FindSlotInfoForBorder(targetBorder);
                    if (targetSlotIndex == -1)
                        return;

                    // Don't swap if dropping on same slot
                    if (dragData.SlotIndex == targetSlotIndex && dragData.TabIndex == targetTabIndex)
                        return;

                    // Get all field names for source and target
                    var sourceFields = GetItemTradeGroupFields(dragData.TabIndex, dragData.SlotIndex);
                    // Each list holds the 8 keys of its slot in the same order, so index i in one
                    // list pairs with index i in the other.
                    var targetFields = GetItemTradeGroupFields(targetTabIndex, targetSlotIndex);

                    // Trigger swap event
                    ItemTradeGroupDropped?.Invoke(this, new ItemTradeGroupDroppedEventArgs
                    {
                        SourceTabIndex = dragData.TabIndex,
                        SourceSlotIndex = dragData.SlotIndex,
                        TargetTabIndex = targetTabIndex,
                        TargetSlotIndex = targetSlotIndex,
                        SourceFields = sourceFields,
                        TargetFields = targetFields
                    });

                    // Reload the current tab to show the changes
                    LoadTabData(_currentTabIndex);
                    LoadImagesForTab(_currentTabIndex);
                }
                
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from the slot Border through the container Grid and the outer Border to the
        /// UniformGrid and its tab ScrollViewer. Example: the eighth outer Border in tab 1's grid
        /// gives (1, 8). If the nesting doesn't match it returns (-1, -1), and a ScrollViewer with
        /// no Tag gives tab -1.
        /// </summary>
        private (int tabIndex, int slotIndex) FindSlotInfoForBorder(Border border)
        {
            // Border -> Grid -> outer Border -> UniformGrid (children are the outer Borders) -> ScrollViewer (Tag=tabIndex)
            if (border.Parent is Grid grid && grid.Parent is Border outerBorder && outerBorder.Parent is UniformGrid uniformGrid && uniformGrid.Parent is ScrollViewer scrollViewer)
            {
                int tabIndex = (int)(scrollViewer.Tag ?? -1);
                int childIndex = uniformGrid.Children.IndexOf(outerBorder);
                // A child index of 7 becomes slot 8; -1 is kept as -1.
                return (tabIndex, childIndex >= 0 ? (childIndex + 1) : -1); // 1-indexed slot
            }
            return (-1, -1);
        }

        /// <summary>
        /// Takes a zero-based tab index and a one-based slot number and returns the slot's 8 keys
        /// in a fixed order. Example: (0, 5) gives Item_ID_1_5, Item_Quantity_1_5, then
        /// Required_Item_1_5_1 and Required_Item_Quantity_1_5_1, and so on up to _3.
        /// </summary>
        private List<string> GetItemTradeGroupFields(int tabIndex, int slotIndex)
        {
            var fields = new List<string>();
            int pageNum = tabIndex + 1;

            fields.Add($"Item_ID_{pageNum}_{slotIndex}");
            fields.Add($"Item_Quantity_{pageNum}_{slotIndex}");

            for (int i = 1; i <= 3; i++)
            {
                fields.Add($"Required_Item_{pageNum}_{slotIndex}_{i}");
                fields.Add($"Required_Item_Quantity_{pageNum}_{slotIndex}_{i}");
            }

            return fields;
        }

        private void ItemSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // IMPORTANT: The actual item fields are:
            // Item_ID_1_1 .. Item_ID_1_30 (tab 0)
            // Item_ID_2_1 .. Item_ID_2_30 (tab 1)

            if (sender is not Border border || border.Tag is not int itemId || itemId <= 0)
                return;

            // The clicked slot's own key, so a repeated item focuses the slot that was clicked
            var (slotTab, slotNumber) = FindSlotInfoForBorder(border);
            // The normal path: the clicked slot's own position gives its exact key, for example
            // tab 1, slot 5 gives "Item_ID_2_5".
            if (slotTab >= 0 && slotNumber > 0)
            {
                ColumnFocusRequested?.Invoke(this, $"Item_ID_{slotTab + 1}_{slotNumber}");
                return;
            }

            // Find which Item_ID_P_S key matches this itemId
            for (int page = 1; page <= TABS_COUNT; page++)
            {
                // Fallback when the position can't be found. It scans tab 1 slots 1–30, then tab
                // 2, and focuses the first key whose value parses to the clicked ID, so with a
                // repeated ID the earliest slot wins. If no key matches, nothing is raised.
                for (int slot = 1; slot <= ITEMS_PER_TAB; slot++)
                {
                    string key = $"Item_ID_{page}_{slot}";

                    if (_currentTradeData?.TryGetValue(key, out var val) == true &&
                        int.TryParse(val?.ToString(), out int id) &&
                        id == itemId)
                    {
                        ColumnFocusRequested?.Invoke(this, key);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the tooltip from the item ID, the cached name (or "Unknown Item"), and the slot's
        /// required items. slotIndex is zero-based and tabIndex picks the key page.
        /// </summary>
        private ToolTip CreateTradeTooltip(int itemId, int slotIndex, int tabIndex = 0)
        {
            var tooltip = new ToolTip
            {
                Background = new SolidColorBrush(Color.FromRgb(40, 40, 45)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 110)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                HasDropShadow = true
            };

            var stackPanel = new StackPanel();

            // Item ID header
            var headerPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var itemIdLabel = new TextBlock
            {
                Text = "Item ID: ",
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 190)),
                FontSize = 11,
                FontWeight = FontWeights.Normal
            };

            var itemIdValue = new TextBlock
            {
                Text = itemId.ToString(),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 180, 255)),
                FontSize = 11,
                FontWeight = FontWeights.Bold
            };

            headerPanel.Children.Add(itemIdLabel);
            headerPanel.Children.Add(itemIdValue);
            stackPanel.Children.Add(headerPanel);

            // Add item name from cache
            string itemName = "Unknown Item";
            var cachedItem = _itemCacheManager?.GetItem(itemId);
            if (cachedItem != null)
            {
                itemName = cachedItem.Name;
            }

            var nameText = new TextBlock
            {
                Text = itemName,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 100)),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            stackPanel.Children.Add(nameText);

            // Get trade data requirements for this specific slot
            if (_currentTradeData == null)
            {
                // Without trade data the tooltip shows only the ID and the name.
                tooltip.Content = stackPanel;
                return tooltip;
            }

            // Show requirement items for this slot (Required_Item_T_S_1..3, qty Required_Item_Quantity_T_S_1..3)
            bool hasRequirements = false;
            {
                // Example: tabIndex 0 and slotIndex 4 read Required_Item_1_5_1 to _3 and their
                // quantity keys. A row appears only when both keys exist and both values parse to
                // positive ints. The "Required Items:" header is added once, before the first such
                // row, and not at all if no row qualifies.
                int reqPage = tabIndex + 1;
                int reqSlot = slotIndex + 1;
                for (int reqIdx = 1; reqIdx <= 3; reqIdx++)
                {
                    string reqItemKey = $"Required_Item_{reqPage}_{reqSlot}_{reqIdx}";
                    string reqQtyKey = $"Required_Item_Quantity_{reqPage}_{reqSlot}_{reqIdx}";

                    if (_currentTradeData.TryGetValue(reqItemKey, out var reqItemVal) &&
                        _currentTradeData.TryGetValue(reqQtyKey, out var reqQtyVal))
                    {
                        if (int.TryParse(reqItemVal?.ToString(), out int reqItemId) && reqItemId > 0 &&
                            int.TryParse(reqQtyVal?.ToString(), out int reqQty) && reqQty > 0)
                        {
                            if (!hasRequirements)
                            {
                                var reqHeader = new TextBlock
                                {
                                    Text = "Required Items:",
                                    Foreground = new SolidColorBrush(Color.FromRgb(150, 220, 150)),
                                    FontSize = 11,
                                    FontWeight = FontWeights.Bold,
                                    Margin = new Thickness(0, 5, 0, 5)
                                };
                                stackPanel.Children.Add(reqHeader);
                                hasRequirements = true;
                            }

                            var reqItemPanel = new StackPanel
                            {
                                Orientation = System.Windows.Controls.Orientation.Horizontal,
                                Margin = new Thickness(5, 2, 0, 2)
                            };

                            var bulletText = new TextBlock
                            {
                                Text = "• ",
                                Foreground = new SolidColorBrush(Color.FromRgb(150, 220, 150)),
                                FontSize = 11
                            };

                            string reqItemName = "Unknown";
                            // An uncached required item is listed as "Unknown" followed by its
                            // quantity.
                            var reqCachedItem = _itemCacheManager?.GetItem(reqItemId);
                            if (reqCachedItem != null)
                            {
                                reqItemName = reqCachedItem.Name;
                            }

                            var reqItemText = new TextBlock
                            {
                                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 230)),
                                FontSize = 11
                            };

                            // Create styled inline runs
                            var itemNameRun = new System.Windows.Documents.Run
                            {
                                Text = reqItemName,
                                Foreground = new SolidColorBrush(Color.FromRgb(180, 220, 255))
                            };
                            var quantityRun = new System.Windows.Documents.Run
                            {
                                Text = $" x{reqQty}",
                                Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 100))
                            };

                            reqItemText.Inlines.Add(itemNameRun);
                            reqItemText.Inlines.Add(quantityRun);

                            reqItemPanel.Children.Add(bulletText);
                            reqItemPanel.Children.Add(reqItemText);
                            stackPanel.Children.Add(reqItemPanel);
                        }
                    }
                }
            }

            tooltip.Content = stackPanel;
            return tooltip;
        }

        private void QuickEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag == null)
                return;

            // Extract properties from anonymous object
            var tagData = button.Tag;
            // The Tag is the anonymous object built in CreateItemSlot. Anonymous types can't be
            // named in a cast, so the values are read through reflection. If any property is
            // missing, nothing opens.
            var itemIdProperty = tagData.GetType().GetProperty("ItemId");
            var tabIndexProperty = tagData.GetType().GetProperty("TabIndex");
            var slotIndexProperty = tagData.GetType().GetProperty("SlotIndex");

            if (itemIdProperty == null || tabIndexProperty == null || slotIndexProperty == null)
                return;

            int itemId = (int)itemIdProperty.GetValue(tagData)!;
            int tabIndex = (int)tabIndexProperty.GetValue(tagData)!;
            int slotIndex = (int)slotIndexProperty.GetValue(tagData)!;

            ShowQuickEditDialog(itemId, tabIndex, slotIndex);
        }

        private void ShowQuickEditDialog(int itemId, int tabIndex, int slotIndex)
        {
            // Without data or a cache manager, no dialog is shown.
            if (_currentTradeData == null || _itemCacheManager == null)
                return;

            // Get item name from cache
            string itemName = "Empty Slot";
            // An ID of 0, or an ID the cache doesn't know, leaves the title as "Empty Slot".
            if (itemId > 0)
            {
                var itemEntry = _itemCacheManager.GetItem(itemId);
                if (itemEntry != null)
                {
                    itemName = itemEntry.Name;
                }
            }

            var dialog = new Window
            {
                Title = $"Quick Edit - {itemName}",
                Width = 320,
                Height = 620,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48))
            };

            var mainGrid = new Grid { Margin = new Thickness(10) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(5)
            };
            Grid.SetRow(scrollViewer, 0);

            var stackPanel = new StackPanel { Margin = new Thickness(5) };

            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(buttonPanel, 1);

            // One-based numbers captured by the local functions below to build keys. For example,
            // tab index 1 and slot index 4 give Item_ID_2_5 and Required_Item_2_5_3.
            var tabNumber = tabIndex + 1;
            var itemNumber = slotIndex + 1;

            // Item ID
            var (itemIDBox, itemNameLabel) = CreateItemIDBox("Item ID:", "Item_ID", 0);

            // Quantity
            TextBox itemQuantityBox = CreateFieldBox("Item Quantity:", "Item_Quantity", 0, false);

            // Required item 1
            var (req1Box, req1NameLabel) = CreateItemIDBox("Required Item 1 ID:", "Required_Item", 1);
            // Each helper appends its own panel to stackPanel, so the call order here is the order
            // of the fields in the dialog: ID, quantity, then three ID/quantity requirement pairs.
            TextBox req1QtyBox = CreateFieldBox("Required Item 1 Quantity:", "Required_Item_Quantity", 1, false);

            // Required item 2
            var (req2Box, req2NameLabel) = CreateItemIDBox("Required Item 2 ID:", "Required_Item", 2);
            TextBox req2QtyBox = CreateFieldBox("Required Item 2 Quantity:", "Required_Item_Quantity", 2, false);

            // Required item 3
            var (req3Box, req3NameLabel) = CreateItemIDBox("Required Item 3 ID:", "Required_Item", 3);
            TextBox req3QtyBox = CreateFieldBox("Required Item 3 Quantity:", "Required_Item_Quantity", 3, false);

            // Track editable boxes for validation
            var editableBoxes = new[] {
                itemIDBox, itemQuantityBox,
                req1Box, req1QtyBox,
                req2Box, req2QtyBox,
                req3Box, req3QtyBox
            };

            // Adds a label and a text box to stackPanel. The box's Tag holds its dictionary key:
            // suffix_tab_item, or suffix_tab_item_req when reqIndex is above 0. The box is
            // prefilled from the dictionary, and a missing key leaves it empty.
            TextBox CreateFieldBox(string labelText, string fieldSuffix, int reqIndex = 0, bool isReadOnly = false)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 5, 0, 5) };

                var label = new TextBlock
                {
                    Text = labelText,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 0, 0, 3)
                };

                var textBox = new TextBox
                {
                    Height = 26,
                    Padding = new Thickness(5, 3, 5, 3),
                    IsReadOnly = isReadOnly,
                    Background = isReadOnly ? new SolidColorBrush(Color.FromRgb(60, 60, 60)) : new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                    Foreground = isReadOnly ? new SolidColorBrush(Color.FromRgb(160, 160, 160)) : new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                    CaretBrush = System.Windows.Media.Brushes.White,
                    Tag = reqIndex > 0 ? $"{fieldSuffix}_{tabNumber}_{itemNumber}_{reqIndex}" : $"{fieldSuffix}_{tabNumber}_{itemNumber}"
                };

                // A read-only box is drawn narrower and in gray, left-aligned.
                if (isReadOnly)
                {
                    textBox.Width = 80;
                    textBox.HorizontalAlignment = HorizontalAlignment.Left;
                }

                // Set initial value
                string fieldKey = textBox.Tag.ToString()!;
                if (_currentTradeData.TryGetValue(fieldKey, out var initialValue))
                {
                    textBox.Text = initialValue?.ToString() ?? "";
                }

                panel.Children.Add(label);
                panel.Children.Add(textBox);
                stackPanel.Children.Add(panel);

                return textBox;
            }

            // Returns a textbox + a name label below it
            (TextBox textBox, TextBlock nameLabel) CreateItemIDBox(string labelText, string fieldSuffix, int reqIndex = 0)
            {
                // Builds an ID box with a green name label beside it and a hidden search list
                // below it. Its key Tag follows the same pattern as CreateFieldBox.
                var panel = new StackPanel { Margin = new Thickness(0, 5, 0, 5) };
                var label = new TextBlock
                {
                    Text = labelText,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 0, 0, 3)
                };

                var inputPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var textBox = new TextBox
                {
                    Height = 26,
                    Width = 80,
                    Padding = new Thickness(5, 3, 5, 3),
                    Margin = new Thickness(0, 0, 5, 0),
                    Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                    Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x42)),
                    CaretBrush = System.Windows.Media.Brushes.White,
                    Tag = reqIndex > 0 ? $"{fieldSuffix}_{tabNumber}_{itemNumber}_{reqIndex}" : $"{fieldSuffix}_{tabNumber}_{itemNumber}"
                };

                string fieldKey = textBox.Tag.ToString()!;
                if (_currentTradeData.TryGetValue(fieldKey, out var initialValue))
                    textBox.Text = initialValue?.ToString() ?? "";

                var nameLabel = new TextBlock
                {
                    Text = "",
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Colors.Green),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 0)
                };

                inputPanel.Children.Add(textBox);
                inputPanel.Children.Add(nameLabel);
                panel.Children.Add(label);
                panel.Children.Add(inputPanel);

                // --- Item search dropdown ---
                var searchResults = new ListBox
                {
                    MaxHeight = 150,
                    Visibility = Visibility.Collapsed,
                    Margin = new Thickness(0, 2, 0, 0),
                    Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    BorderThickness = new Thickness(1),
                    FontSize = 11,
                    ItemContainerStyle = new Style(typeof(ListBoxItem))
                    {
                        Setters =
                        {
                            new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)),
                            new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand),
                            new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent),
                            new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(200, 200, 200)))
                        }
                    }
                };

                panel.Children.Add(searchResults);

                // Set while a list choice writes the box text, so the TextChanged run that this
                // write triggers doesn't start another search.
                bool isSelectingFromList = false;
                textBox.TextChanged += (s, e) =>
                {
                    string val = textBox.Text.Trim();
                    if (int.TryParse(val, out int idVal) && idVal > 0)
                    {
                        // A positive integer shows the cached name, or a blank label if the ID
                        // isn't cached, and hides the list; for example, typing 1234 hides the
                        // list and names item 1234.
                        var entry = _itemCacheManager?.GetItem(idVal);
                        nameLabel.Text = entry?.Name ?? "";
                        searchResults.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        nameLabel.Text = "";
                        // Text search mode
                        if (!isSelectingFromList && _itemCacheManager != null && val.Length >= 2 && !int.TryParse(val, out _))
                        {
                            // Text of at least two characters that isn't an integer is searched by
                            // name, returning at most 10 results. Each row shows [ID] and the
                            // name, with the ID kept in the row's Tag. Zero or a negative number
                            // clears the name and starts no search.
                            var results = _itemCacheManager.SearchByName(val, 10);
                            searchResults.Items.Clear();
                            foreach (var item in results)
                            {
                                var itemPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                                itemPanel.Children.Add(new TextBlock
                                {
                                    Text = $"[{item.ID}]",
                                    FontWeight = FontWeights.Bold,
                                    Foreground = new SolidColorBrush(Color.FromRgb(86, 156, 214)),
                                    Margin = new Thickness(0, 0, 6, 0),
                                    FontSize = 11
                                });
                                itemPanel.Children.Add(new TextBlock
                                {
                                    Text = item.Name,
                                    Foreground = new SolidColorBrush(Color.FromRgb(206, 206, 206)),
                                    FontSize = 11,
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                });
                                searchResults.Items.Add(new ListBoxItem
                                {
                                    Content = itemPanel,
                                    Tag = item.ID
                                });
                            }
                            // An empty result hides the list rather than showing an empty box.
                            searchResults.Visibility = results.Count > 0
                                ? Visibility.Visible : Visibility.Collapsed;
                        }
                        else if (isSelectingFromList || val.Length < 2)
                        {
                            searchResults.Visibility = Visibility.Collapsed;
                        }
                    }
                };

                searchResults.SelectionChanged += (s, e) =>
                {
                    // Picking a row writes its ID into the box, which refills the name label
                    // through TextChanged. The list is hidden and the caret moves to the end,
                    // ready for further typing.
                    if (searchResults.SelectedItem is ListBoxItem { Tag: int id })
                    {
                        isSelectingFromList = true;
                        textBox.Text = id.ToString();
                        searchResults.Visibility = Visibility.Collapsed;
                        textBox.Focus();
                        textBox.CaretIndex = textBox.Text.Length;
                        isSelectingFromList = false;
                    }
                };

                // Keyboard navigation: arrow keys in search results
                textBox.PreviewKeyDown += (s, e) =>
                {
                    // Up and Down only act while the list is visible. Changing SelectedIndex
                    // raises SelectionChanged, so each press writes that row's ID into the box at
                    // once and hides the list. Example: the first Down moves from -1 to 0 and
                    // picks the first result.
                    if (searchResults.Visibility == Visibility.Visible)
                    {
                        if (e.Key == System.Windows.Input.Key.Down)
                        {
                            if (searchResults.SelectedIndex < searchResults.Items.Count - 1)
                                searchResults.SelectedIndex++;
                            e.Handled = true;
                        }
                        else if (e.Key == System.Windows.Input.Key.Up)
                        {
                            if (searchResults.SelectedIndex > 0)
                                searchResults.SelectedIndex--;
                            e.Handled = true;
                        }
                    }
                };

                // The prefill happened before TextChanged was attached, so the name for an
                // existing ID is looked up here once.
                if (int.TryParse(textBox.Text, out int idVal2) && idVal2 > 0)
                {
                    var entry = _itemCacheManager?.GetItem(idVal2);
                    if (entry != null) nameLabel.Text = entry.Name;
                }

                stackPanel.Children.Add(panel);
                return (textBox, nameLabel);
            }

            // OK Button
            var okButton = new Button
            {
                Content = "OK",
                Width = 70,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),  // Blue
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            // All eight boxes are parsed before anything is written. An empty box counts as 0. The
            // first non-integer shows a message and returns, leaving the dictionary unchanged and
            // the dialog open. Example: an empty quantity and "12" in Required Item 1 give
            // Item_Quantity_T_S = 0 and Required_Item_T_S_1 = 12.
            okButton.Click += (s, args) =>
            {
                try
                {
                    var updatedProps = new Dictionary<string, object>();
                    foreach (var box in editableBoxes)
                    {
                        string key = box.Tag.ToString()!;
                        string valueText = box.Text.Trim();
                        if (string.IsNullOrEmpty(valueText))
                        {
                            updatedProps[key] = 0; // Treat empty as 0
                        }
                        else
                        {
                            if (int.TryParse(valueText, out int val))
                            {
                                updatedProps[key] = val;
                            }
                            else
                            {
                                MessageBox.Show($"Invalid number format for {key}: {valueText}", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }

                    // Apply changes to local _currentTradeData
                    if (_currentTradeData != null)
                    {
                        foreach (var prop in updatedProps)
                        {
                            // All eight keys are written, and any that were missing are added.
                            _currentTradeData[prop.Key] = prop.Value;
                        }
                    }

                    // ItemId is the slot's ID from when the dialog opened, even if the Item ID box
                    // now holds a different one.
                    ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                    {
                        ItemId = itemId,
                        UpdatedProperties = updatedProps
                    });

                    // Setting DialogResult on a window shown with ShowDialog closes it. The
                    // refresh after it still runs inside this handler.
                    dialog.DialogResult = true;

                    // Update the tooltip and display for this slot
                    RefreshCurrentTab();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error updating trade item: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // Cancel Button
            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 70,
                Height = 28,
                Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            cancelButton.Click += (s, args) =>
            {
                // Closes with false, without touching the dictionary or raising any event.
                dialog.DialogResult = false;
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            scrollViewer.Content = stackPanel;
            mainGrid.Children.Add(scrollViewer);
            mainGrid.Children.Add(buttonPanel);

            dialog.Content = mainGrid;
            // ShowDialog blocks until OK or Cancel closes the window, or the user closes it
            // directly.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Refresh the current tab display (called after quick-edit).
        /// </summary>
        public void RefreshCurrentTab()
        {
            // Also meant for outside callers after they change the dictionary. It rebuilds the
            // shown tab and reloads its icons, and does nothing while the index is out of range.
            if (_currentTabIndex >= 0 && _currentTabIndex < TABS_COUNT)
            {
                LoadTabData(_currentTabIndex);
                LoadImagesForTab(_currentTabIndex);
            }
        }
    }
}
