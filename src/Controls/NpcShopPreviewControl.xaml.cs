/*
 * Renders one shop row, held as a dictionary of column name to value, as up to eight tabbed pages
 * of 6 by 8 item slots, and turns user edits back into column changes. LoadShopData builds eight
 * collapsed page grids and a tab button for each page whose title column is non-blank. SelectTab
 * then shows one page, fills its slots through LoadTabData and draws icons through
 * LoadImagesForTab. Tab adds, renames, moves and deletes, and slot quick edits, all write into the
 * shared _currentShopData dictionary and raise ItemQuickEditRequested with the changed columns so
 * the host can mirror them. Column names are resolved by trying several naming variants in turn,
 * and names, icons and name search appear only after SetItemCacheManager has supplied a cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalsaLix.Services;
using DalsaLix.Models;

namespace DalsaLix.Controls;

/// <summary>
/// Grid preview for NPC shop (pagination) with tabs and icon grid
/// </summary>
public partial class NpcShopPreviewControl : UserControl
{
    /// <summary>
    /// Raised with the resolved column name when a slot is left-clicked. The name comes from
    /// FindColumnNameForSlot, so it is always one of the Pages_/Page_ goods forms for the selected
    /// tab.
    /// </summary>
    public event EventHandler<string>? ColumnFocusRequested;
    /// <summary>
    /// Carries the changed column values. ItemId is 0 for tab-level changes (title, swap, clear)
    /// and is the chosen item ID for a slot quick edit.
    /// </summary>
    public event EventHandler<ItemQuickEditEventArgs>? ItemQuickEditRequested;
    /// <summary>
    /// Raised on a drop between two different slot columns. The control changes no data itself; any
    /// move or swap is left to the handler.
    /// </summary>
    public event EventHandler<ItemDroppedEventArgs>? ItemDropped;

    // Configuration
    private const int TABS_COUNT = 8; // Fixed number of shop pages
    /// <summary>
    /// ITEMS_PER_TAB must equal COLUMNS × ROWS. The page is a UniformGrid of those dimensions, and
    /// slot index i maps to column suffix i + 1, so a mismatch would leave slots without a column
    /// or columns without a slot.
    /// </summary>
    private const int ITEMS_PER_TAB = 48; // 6 columns x 8 rows
    private const int COLUMNS = 6;
    private const int ROWS = 8;

    // State
    private Dictionary<string, object>? _currentShopData;
    /// <summary>
    /// Non-null only during the blocking DoDragDrop call, so DragEnter can leave the slot the drag
    /// started from unhighlighted.
    /// </summary>
    private Border? _dragSourceSlot; // Track locally which slot initiated the drag
    /// <summary>
    /// Window-relative point of the right-button press. Later mouse moves are compared against it
    /// to apply the system drag threshold.
    /// </summary>
    private Point _dragStartPoint;

    // Track active tab button by index
    private int _currentTabIndex = 0;
    /// <summary>
    /// Maps each visible tab button to its zero-based page index. Untitled pages have no entry, so
    /// ContainsValue(i) doubles as the test "page i is visible" in the move handlers and in
    /// LoadShopData. The map is rebuilt on every LoadShopData.
    /// </summary>
    private Dictionary<Button, int> _buttonToPageIndex = new();

    // Data for Item Loading
    private List<ElementTable>? _allTables;
    /// <summary>
    /// Used by LoadItemIcon. While it is null or empty no icons are resolved and slots keep showing
    /// their ID text.
    /// </summary>
    private string? _dataPath;
    private ElementDataReaderV2? _dataReader;
    /// <summary>
    /// Shared cache that supplies names, table labels, icon path IDs and name search. Every
    /// consumer here checks it for null and falls back to bare IDs.
    /// </summary>
    private ItemCacheManager? _itemCacheManager;

    public NpcShopPreviewControl()
    {
        // Creates the XAML elements TabPanel, TabScrollViewer and ContentArea that every method
        // below fills or clears.
        InitializeComponent();
    }

    /// <summary>
    /// Set item lookup data
    /// </summary>
    public void SetItemLookupData(List<ElementTable> tables, string dataPath)
    {
        _allTables = tables;
        // Only stores references, so this is cheap to call on the UI thread. _dataPath is later
        // passed to GetItemFromTable when icons are resolved.
        _dataPath = dataPath;
        _dataReader = new ElementDataReaderV2();
        // No item table is read here, to avoid blocking the UI.
        // Call SetItemCacheManager() instead after building the cache in background.
    }

    /// <summary>
    /// Set the shared item cache manager for icon loading
    /// </summary>
    public void SetItemCacheManager(ItemCacheManager cacheManager)
    {
        // Takes effect on the next tab load or refresh; slots already drawn keep their current
        // text or icon until then.
        _itemCacheManager = cacheManager;
        System.Diagnostics.Debug.WriteLine("✓ NpcShopPreviewControl: ItemCacheManager set");
    }

    /// <summary>
    /// Get item price from cache
    /// </summary>
    private string GetItemPrice(int itemId)
    {
        if (_itemCacheManager != null)
        {
            var cacheEntry = _itemCacheManager.GetItem(itemId);
            if (cacheEntry != null)
            {
                return $"Name: {cacheEntry.Name}\n{(!string.IsNullOrEmpty(cacheEntry.TableName) ? cacheEntry.TableName : $"Table {cacheEntry.TableId}")}";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Create enhanced tooltip for item
    /// </summary>
    private ToolTip CreateItemTooltip(int itemId)
    {
        // Builds a fresh tooltip for each slot: the ID line always, name and table lines only when
        // the cache knows the item, then a separator and the click hint.
        var tooltip = new ToolTip
        {
            Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10)
        };

        var panel = new StackPanel();

        // Item ID - clean format
        var idText = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.LightGray,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Two runs let the label and the value have different colours and weights within one line.
        idText.Inlines.Add(new System.Windows.Documents.Run("Item ID: ")
        {
            Foreground = System.Windows.Media.Brushes.Gray
        });
        idText.Inlines.Add(new System.Windows.Documents.Run(itemId.ToString())
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(idText);

        // From the item cache - ONLY show if item was found in cache
        var cacheEntry = _itemCacheManager?.GetItem(itemId);
        if (cacheEntry != null)
        {
            // Item Name
            var nameText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.LightGreen,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8),
                Text = $"{cacheEntry.Name}"
            };
            panel.Children.Add(nameText);

            // Table source
            var tableText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.DarkGray,
                FontSize = 10,
                FontStyle = FontStyles.Italic,
                Text = $"{(!string.IsNullOrEmpty(cacheEntry.TableName) ? cacheEntry.TableName : $"Table {cacheEntry.TableId}")}"
            };
            // The table line falls back to "Table {TableId}" when the entry has no table name; for
            // example, an entry with an empty TableName and TableId 3 shows "Table 3".
            panel.Children.Add(tableText);
        }

        // Add separator line if there's content
        var separator = new Separator
        {
            Margin = new Thickness(0, 8, 0, 8),
            Background = System.Windows.Media.Brushes.Gray
        };
        // The separator is added unconditionally, so it also sits between the ID line and the hint
        // when the item is not cached.
        panel.Children.Add(separator);

        // Click hint - clean and minimal
        var hintText = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.DarkGray,
            FontSize = 10,
            FontStyle = FontStyles.Italic,
            Text = "Click to focus on this column"
        };
        // The hint describes ItemSlot_MouseLeftButtonDown, which raises ColumnFocusRequested for
        // this slot's column.
        panel.Children.Add(hintText);

        tooltip.Content = panel;
        return tooltip;
    }

    /// <summary>
    /// Tab button click event
    /// </summary>
    private void TabButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks before any row is loaded, or from a non-Button sender, are ignored.
        if (_currentShopData == null || !(sender is Button clickedButton)) return;

        // Get the page index from the dictionary (more reliable than Tag which gets a placeholder "Selected" string)
        if (_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex))
        {
            // SelectTab already loads icons synchronously. The queued call at Loaded priority runs
            // again once layout has processed the newly visible grid. LoadImagesForTab skips slots
            // that already hold an Image, so only slots still showing text are retried.
            SelectTab(pageIndex);
            
            // Force load images explicitly for this tab to rule out framework timing issues
            Dispatcher.BeginInvoke(new Action(() => LoadImagesForTab(pageIndex)), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Scroll left button click
    /// </summary>
    private void ScrollLeftButton_Click(object sender, RoutedEventArgs e)
    {
        // Moves the tab strip 100 device-independent units per click; ScrollRightButton_Click
        // mirrors this in the other direction.
        TabScrollViewer.ScrollToHorizontalOffset(TabScrollViewer.HorizontalOffset - 100);
    }

    /// <summary>
    /// Scroll right button click
    /// </summary>
    private void ScrollRightButton_Click(object sender, RoutedEventArgs e)
    {
        TabScrollViewer.ScrollToHorizontalOffset(TabScrollViewer.HorizontalOffset + 100);
    }

    /// <summary>
    /// Add tab button click - shows add dialog
    /// </summary>
    private void AddTabButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a loaded row there is no dictionary to hold the new title.
        if (_currentShopData == null) return;

        // Find the first tab slot that has no Title in the database
        int insertIndex = -1;
        string newTitleKey = "";
        // Pages are scanned from the first, so the lowest-numbered untitled page is reused first.
        // For example, with titles on pages 1, 2 and 4, the new tab becomes page 3.
        for (int checkIdx = 0; checkIdx < TABS_COUNT; checkIdx++)
        {
            string[] prefixes = {
                $"Pages_{checkIdx + 1}_Page_Title",
                $"Page_{checkIdx + 1}_Title",
                $"Pages{checkIdx + 1}_Title",
                $"Page{checkIdx + 1}_Title"
            };
            bool hasTitle = false;
            foreach (var pk in prefixes)
            {
                // A key that exists but holds null or whitespace counts as untitled, which matches
                // how LoadShopData hides such pages.
                if (_currentShopData.ContainsKey(pk) && !string.IsNullOrWhiteSpace(_currentShopData[pk]?.ToString()))
                { hasTitle = true; break; }
            }
            if (!hasTitle)
            {
                insertIndex = checkIdx;
                // Use the existing keys if any exist for this page, else default to 'Pages_X_Page_Title'
                newTitleKey = prefixes.FirstOrDefault(p => _currentShopData.ContainsKey(p)) ?? prefixes[0];
                break;
            }
        }
        if (insertIndex < 0) return; // All 8 tabs already have titles

        int newPageNumber = insertIndex + 1;
        // A null or blank result means the dialog was cancelled or closed without a valid entry,
        // so nothing is written.
        string? title = ShowAddTabDialog(newPageNumber);

        if (string.IsNullOrWhiteSpace(title)) return;

        // Set the title in dictionary
        _currentShopData[newTitleKey] = title;
        // The new title is written into the shared dictionary before the event, so the host and
        // the following reload see the same value.
        System.Diagnostics.Debug.WriteLine($"[NpcShopPreview] Added tab: {newTitleKey} = '{title}'");

        // Fire event so MainWindow can update the grid DataRow
        ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
        {
            ItemId = 0,
            UpdatedProperties = new Dictionary<string, object> { { newTitleKey, title } }
        });

        // Select this tab and reload
        _currentTabIndex = insertIndex;
        // Setting _currentTabIndex before reloading works because LoadShopData receives the same
        // dictionary instance and keeps the index when that page has a button. It does have one,
        // since its title was just written.
        LoadShopData(_currentShopData);
    }

    /// <summary>
    /// Show a mini dialog to input a new tab title (dark-themed, matching the app)
    /// </summary>
    private string? ShowAddTabDialog(int tabNumber)
    {
        var ownerWindow = Window.GetWindow(this);
        string? result = null;

        // A borderless, transparent window: the rounded Border below provides all visible chrome,
        // and DragMove on it replaces the missing title bar.
        var dialog = new Window
        {
            Title = "Add Tab",
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = ownerWindow,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent
        };

        var container = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)),
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 15,
                Opacity = 0.5,
                ShadowDepth = 3
            }
        };

        var stackPanel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

        // Header
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = "📑", FontSize = 18, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock
        {
            Text = $"Add Tab {tabNumber}",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            VerticalAlignment = VerticalAlignment.Center
        });
        stackPanel.Children.Add(header);

        // Label
        stackPanel.Children.Add(new TextBlock
        {
            Text = "Tab Title:",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Input box — dark themed
        var inputBox = new System.Windows.Controls.TextBox
        {
            Height = 32,
            FontSize = 13,
            MaxLength = 8,
            Padding = new Thickness(10, 5, 10, 5),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            CaretBrush = System.Windows.Media.Brushes.White,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The input box's MaxLength of 8 limits titles to eight characters of typed input.
        stackPanel.Children.Add(inputBox);

        // Buttons
        var btnPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };

        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Width = 75,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var addBtn = new System.Windows.Controls.Button
        {
            Content = "Add",
            Width = 75,
            Height = 30,
            Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // result is captured by this lambda and set only for a non-blank trimmed entry. Closing
        // any other way leaves it null, which the caller treats as a cancel.
        addBtn.Click += (s, ev) =>
        {
            string text = inputBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                result = text;
                dialog.Close();
            }
            else
            {
                // Blank input keeps the dialog open and turns the border red until a valid title
                // is entered.
                inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                inputBox.Focus();
            }
        };

        cancelBtn.Click += (s, ev) => dialog.Close();

        dialog.PreviewKeyDown += (s, ev) =>
        {
            // PreviewKeyDown on the window sees Enter and Escape before the TextBox, so both work
            // from any focused element. Enter reuses the Add button's validation by raising its
            // Click event.
            if (ev.Key == Key.Enter) { addBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); ev.Handled = true; }
            else if (ev.Key == Key.Escape) { dialog.Close(); ev.Handled = true; }
        };

        btnPanel.Children.Add(cancelBtn);
        btnPanel.Children.Add(addBtn);
        stackPanel.Children.Add(btnPanel);

        container.Child = stackPanel;

        container.MouseLeftButtonDown += (s, ev) => {
            // DragMove throws InvalidOperationException if the left button is no longer pressed,
            // so that failure is swallowed.
            try { dialog.DragMove(); } catch { }
        };

        dialog.Content = container;
        dialog.Loaded += (s, ev) => inputBox.Focus();
        // ShowDialog blocks until the window closes, so result already holds its final value when
        // it is returned.
        dialog.ShowDialog();

        return result;
    }

    /// <summary>
    /// Delete a tab and shift all subsequent tabs left (consolidate)
    /// </summary>
    private void DeleteTab(Button clickedButton)
    {
        if (_currentShopData == null) return;

        if (_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex))
        {
            // Shows the current button text in the prompt. Only a Yes answer changes any data.
            var result = MessageBox.Show(
                $"Are you sure you want to delete tab '{clickedButton.Content}'?\nAll subsequent tabs will be shifted left to fill the gap.", 
                "Delete & Consolidate",
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // ShiftTabsLeft mutates the dictionary and raises change events before the view is
                // rebuilt.
                ShiftTabsLeft(pageIndex);
                // Indices shift after a delete, so the stored index is reset to the first tab.
                _currentTabIndex = 0; // Reset view to first tab
                // With _currentTabIndex at 0 and the same dictionary instance, LoadShopData
                // selects page 0 if it is still titled, otherwise the first visible page.
                LoadShopData(_currentShopData);
   
            }
        }
    }

    private string[] GetTabPrefixes(int pageIndex)
    {
        // Converts to the one-based page number used in column names. These prefixes match every
        // column of a page, not just the title, so callers must also filter by suffix when they
        // need one field.
        int page = pageIndex + 1;
        // Provide all common variants for discovery
        return new[] {
            $"Pages_{page}_",  // Pages_1_...
            $"Page_{page}_",   // Page_1_...
            $"Pages{page}_",   // Pages1_... (legacy)
            $"Page{page}_"     // Page1_... (legacy)
        };
    }

    private int GetLastVisibleTabIndex()
    {
        // Walks from the last page down, so the first hit is the highest titled page. The method
        // returns -1 when no page has a title.
        for (int i = TABS_COUNT - 1; i >= 0; i--)
        {
            var prefixes = GetTabPrefixes(i);
            foreach (var prefix in prefixes)
            {
                // Any key under the prefix that contains "Title" counts, e.g.
                // "Pages_5_Page_Title", but only a non-blank value makes the page count as
                // visible. _currentShopData must be non-null here, since it is dereferenced
                // without a check.
                var titleKey = _currentShopData!.Keys.FirstOrDefault(k => k.StartsWith(prefix) && k.Contains("Title"));
                if (titleKey != null && !string.IsNullOrWhiteSpace(_currentShopData[titleKey]?.ToString()))
                    return i;
            }
        }
        return -1;
    }

    private void SwapTabData(int indexA, int indexB)
    {
        // Swapping a page with itself, or with no data loaded, is a no-op.
        if (_currentShopData == null || indexA == indexB) return;

        var prefixesA = GetTabPrefixes(indexA);
        var prefixesB = GetTabPrefixes(indexB);
        
        var updatedProps = new Dictionary<string, object>();
        string? usedPrefixA = null;
        string? usedPrefixB = null;

        // Find which prefix set is actually used in the data for these indices
        foreach (var pA in prefixesA) { if (_currentShopData.Keys.Any(k => k.StartsWith(pA))) { usedPrefixA = pA; break; } }
        foreach (var pB in prefixesB) { if (_currentShopData.Keys.Any(k => k.StartsWith(pB))) { usedPrefixB = pB; break; } }

        // Each page uses the first prefix variant under which any key exists. If either page has
        // no keys at all, nothing is swapped. The two pages may use different variants, because
        // values are matched by suffix.
        if (usedPrefixA == null || usedPrefixB == null) return;

        // Get all keys for both tabs to swap
        var keysA = _currentShopData.Keys.Where(k => k.StartsWith(usedPrefixA)).ToList();
        var keysB = _currentShopData.Keys.Where(k => k.StartsWith(usedPrefixB)).ToList();

        // Create a copy of data to prevent swap interference
        var dataCopyA = keysA.ToDictionary(k => k.Substring(usedPrefixA.Length), k => _currentShopData[k]);
        // Values are snapshotted into suffix-keyed maps before any write, so writing B into A
        // cannot overwrite data still needed for A into B. For example, "Pages_2_ID_Goods_3"
        // becomes suffix "ID_Goods_3" and is written to "Pages_3_ID_Goods_3".
        var dataCopyB = keysB.ToDictionary(k => k.Substring(usedPrefixB.Length), k => _currentShopData[k]);

        // Apply B to A slot
        foreach (var kv in dataCopyB)
        {
            string targetKey = usedPrefixA + kv.Key;
            // Only keys that already exist on the target page are written. A suffix present on
            // only one page is left unchanged there.
            if (_currentShopData.ContainsKey(targetKey))
            {
                _currentShopData[targetKey] = kv.Value;
                updatedProps[targetKey] = kv.Value;
            }
        }

        // Apply A to B slot
        foreach (var kv in dataCopyA)
        {
            string targetKey = usedPrefixB + kv.Key;
            if (_currentShopData.ContainsKey(targetKey))
            {
                _currentShopData[targetKey] = kv.Value;
                updatedProps[targetKey] = kv.Value;
            }
        }

        // All changed columns of both pages go out in one event, with ItemId 0 marking a change
        // that is not a single slot edit.
        if (updatedProps.Count > 0)
        {
            ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
            {
                ItemId = 0,
                UpdatedProperties = updatedProps
            });
        }
    }

    private void ClearTabData(int pageIndex)
    {
        if (_currentShopData == null) return;

        // All four prefix variants are cleared, not just the one in use, so a page stored under
        // mixed variants is fully emptied.
        var prefixes = GetTabPrefixes(pageIndex);
        var updatedProps = new Dictionary<string, object>();

        foreach (var prefix in prefixes)
        {
            var keys = _currentShopData.Keys.Where(k => k.StartsWith(prefix)).ToList();
            foreach (var key in keys)
            {
                var val = _currentShopData[key];
                // Each value is reset according to its runtime type: strings become empty, numbers
                // become 0, and anything else, including null, becomes null.
                if (val is string) _currentShopData[key] = string.Empty;
                else if (val is int || val is long || val is float || val is double) _currentShopData[key] = 0;
                else _currentShopData[key] = null!;

                updatedProps[key] = _currentShopData[key];
            }
        }

        // Only one event is raised, and only if some key under these prefixes existed.
        if (updatedProps.Count > 0)
        {
            ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
            {
                ItemId = 0,
                UpdatedProperties = updatedProps
            });
        }
    }

    private void ShiftTabsLeft(int deletedIndex)
    {
        if (_currentShopData == null) return;

        // Find the actual end of the shop pages
        int lastTabIndex = GetLastVisibleTabIndex();

        // Shift all tabs left from deletedIndex + 1 to the end
        for (int i = deletedIndex; i < lastTabIndex; i++)
        {
            // Each swap moves the deleted page one step to the right, so after the loop it sits at
            // lastTabIndex and every later page has moved left by one; the ClearTabData call then
            // empties it. For example, with titled pages 0–4 and page 1 deleted, the swaps (1,2),
            // (2,3) and (3,4) leave old pages 2, 3 and 4 at 1, 2 and 3, with the deleted data at
            // 4.
            SwapTabData(i, i + 1);
        }

        // Clear the last tab that is now empty
        ClearTabData(lastTabIndex);
    }

    private void MoveTabLeft(Button clickedButton)
    {
        if (_currentShopData == null) return;
        if (!_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex)) return;
        // The first page cannot move further left.
        if (pageIndex <= 0) return;

        // Find the previous page that is currently visible
        int targetIndex = -1;

        // Searches downward for the nearest visible page, so a move skips untitled pages. For
        // example, with visible pages 0 and 3, moving page 3 left swaps it with page 0.
        for (int i = pageIndex - 1; i >= 0; i--)
        {
            // Standard swap if it's the immediate predecessor
            // OR jump if the predecessor was "deleted"/hidden
            if (_buttonToPageIndex.ContainsValue(i))
            {
                targetIndex = i;
                break;
            }
        }

        // No visible page to the left means there is nothing to swap.
        if (targetIndex < 0) return;

        SwapTabData(pageIndex, targetIndex);
        // The selection follows the moved tab to its new index. LoadShopData keeps it because the
        // dictionary instance is the same and the target page still has a title after the swap.
        _currentTabIndex = targetIndex;
        LoadShopData(_currentShopData);
    }

    private void MoveTabRight(Button clickedButton)
    {
        if (_currentShopData == null) return;
        if (!_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex)) return;

        int targetIndex = -1;
        // Mirrors MoveTabLeft: it finds the nearest visible page to the right, up to the last of
        // the eight pages.
        for (int i = pageIndex + 1; i < TABS_COUNT; i++)
        {
            if (_buttonToPageIndex.ContainsValue(i))
            {
                targetIndex = i;
                break;
            }
        }

        if (targetIndex < 0) return;

        SwapTabData(pageIndex, targetIndex);
        _currentTabIndex = targetIndex;
        LoadShopData(_currentShopData);
    }


    /// <summary>
    /// Tab button double-click event — rename the tab title
    /// </summary>
    private void TabButton_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_currentShopData == null || !(sender is Button clickedButton)) return;

        if (_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex))
        {
            // The button text is the trimmed title from LoadShopData or from the last rename, and
            // it becomes the dialog's initial text.
            string currentTitle = clickedButton.Content?.ToString() ?? "";
            string? result = ShowRenameTabDialog(pageIndex + 1, currentTitle);
            // Blank or unchanged results are ignored, so no event fires for a no-op rename.
            if (!string.IsNullOrWhiteSpace(result) && result != currentTitle)
            {
                // Persist to dictionary — find whichever key format already exists
                var pageNum = pageIndex + 1;
                var patterns = new[]
                {
                    $"Pages_{pageNum}_Page_Title",
                    $"Page_{pageNum}_Title",
                    $"Pages{pageNum}_Title",
                    $"Page{pageNum}_Title"
                };
                // Writes back to the title column the row already uses. If no variant exists, a
                // new Pages_N_Page_Title key is added to the dictionary.
                var titleKey = patterns.FirstOrDefault(p => _currentShopData.ContainsKey(p)) ?? patterns[0];
                if (!_currentShopData.ContainsKey(titleKey)) titleKey = patterns[0];
                _currentShopData[titleKey] = result;
                // The button is updated in place rather than by a reload, so the selected tab and
                // its grid stay as they are.
                clickedButton.Content = result;

                ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                {
                    ItemId = 0,
                    UpdatedProperties = new Dictionary<string, object> { { titleKey, result } }
                });
            }
        }
    }

    /// <summary>
    /// Show a dialog to rename a tab
    /// </summary>
    private string? ShowRenameTabDialog(int tabNumber, string currentTitle)
    {
        var ownerWindow = Window.GetWindow(this);
        string? result = null;

        // Same chrome and key handling as ShowAddTabDialog. It differs only in the pre-filled
        // text, the labels and the Rename button.
        var dialog = new Window
        {
            Title = "Rename Tab",
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = ownerWindow,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent
        };

        var container = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)),
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 15,
                Opacity = 0.5,
                ShadowDepth = 3
            }
        };

        var stackPanel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

        // Header
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = "✏️", FontSize = 18, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock
        {
            Text = $"Rename Tab {tabNumber}",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            VerticalAlignment = VerticalAlignment.Center
        });
        stackPanel.Children.Add(header);

        // Label
        stackPanel.Children.Add(new TextBlock
        {
            Text = "New Tab Title:",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Input box — dark themed, pre-filled with current title
        var inputBox = new System.Windows.Controls.TextBox
        {
            Text = currentTitle,
            Height = 32,
            FontSize = 13,
            MaxLength = 8,
            Padding = new Thickness(10, 5, 10, 5),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            CaretBrush = System.Windows.Media.Brushes.White,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        stackPanel.Children.Add(inputBox);

        // Buttons
        var btnPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };

        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Width = 75,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var renameBtn = new System.Windows.Controls.Button
        {
            Content = "Rename",
            Width = 75,
            Height = 30,
            Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // Same validation as the Add dialog: a non-blank trimmed entry closes the dialog with a
        // result; blank input turns the border red.
        renameBtn.Click += (s, ev) =>
        {
            string text = inputBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                result = text;
                dialog.Close();
            }
            else
            {
                inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                inputBox.Focus();
            }
        };

        cancelBtn.Click += (s, ev) => dialog.Close();

        dialog.PreviewKeyDown += (s, ev) =>
        {
            if (ev.Key == Key.Enter) { renameBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); ev.Handled = true; }
            else if (ev.Key == Key.Escape) { dialog.Close(); ev.Handled = true; }
        };

        btnPanel.Children.Add(cancelBtn);
        btnPanel.Children.Add(renameBtn);
        stackPanel.Children.Add(btnPanel);

        container.Child = stackPanel;

        container.MouseLeftButtonDown += (s, ev) => {
            try { dialog.DragMove(); } catch { }
        };

        dialog.Content = container;
        dialog.Loaded += (s, ev) =>
        {
            inputBox.Focus();
            // Selecting the pre-filled title lets typing replace it at once.
            inputBox.SelectAll();
        };
        dialog.ShowDialog();

        return result;
    }

    /// <summary>
    /// Select a tab and update UI
    /// </summary>
    private void SelectTab(int pageIndex)
    {
        // Stored first because FindColumnNameForSlot and RefreshCurrentTab read it to map slots to
        // columns.
        _currentTabIndex = pageIndex;

        // Update tab button states
        foreach (var child in TabPanel.Children)
        {
            if (child is Button btn)
            {
                // Check if this button is the one that should be selected
                if (_buttonToPageIndex.ContainsKey(btn))
                {
                    int idx = _buttonToPageIndex[btn];
                    // The selected button's Tag becomes the string "Selected", which is why page
                    // indices are read from _buttonToPageIndex rather than from Tag. Only a button
                    // previously tagged "Selected" is reset to its index; the others keep the
                    // index set in LoadShopData.
                    if (idx == pageIndex)
                    {
                        btn.Tag = "Selected";
                    }
                    else if (btn.Tag as string == "Selected")
                    {
                        // Restore original tag if it was selected but no longer
                        btn.Tag = idx;
                    }
                }
            }
        }

        // First, populate the cells with data while they are still hidden
        LoadTabData(pageIndex);
        
        // Then load the icons for the populated cells
        LoadImagesForTab(pageIndex);
    }

    /// <summary>
    /// Create item grid (6 columns x 8 rows = 48 cells)
    /// </summary>
    private UniformGrid CreateItemGrid()
    {
        // A placeholder grid of 48 empty slots. LoadTabData later replaces each child at the same
        // index, so child i always stays slot i.
        var grid = new UniformGrid
        {
            Columns = COLUMNS,
            Rows = ROWS,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30))
        };

        // Create 48 item cells
        for (int i = 0; i < ITEMS_PER_TAB; i++)
        {
            var cell = CreateItemSlot(null);
            grid.Children.Add(cell);
        }

        return grid;
    }

    /// <summary>
    /// Create a single item slot with icon
    /// </summary>
    private Border CreateItemSlot(int? itemId)
    {
        // Each slot has three layers: an outer Border (the direct UniformGrid child, whose index
        // is the slot number), this Grid, and inside it the styled cell Border plus an overlay
        // button. LoadImagesForTab, FindColumnNameForSlot, the drag handlers and
        // QuickEditButton_Click all navigate by this exact nesting, and the cell's Tag holds the
        // item ID.
        var containerGrid = new Grid
        {
            Background = System.Windows.Media.Brushes.Transparent
        };

        // Create the cell slot
        var cell = new Border
        {
            Style = (Style)FindResource("ItemSlotStyle"),
            Tag = itemId,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent
        };

        // Enable drag & drop
        cell.AllowDrop = true;
        // A left click focuses the column, and a right press followed by movement starts a drag.
        // Every slot, empty or filled, accepts drops.
        cell.MouseLeftButtonDown += ItemSlot_MouseLeftButtonDown;
        cell.PreviewMouseRightButtonDown += ItemSlot_PreviewMouseRightButtonDown;
        cell.PreviewMouseMove += ItemSlot_PreviewMouseMove;
        cell.DragEnter += ItemSlot_DragEnter;
        cell.DragLeave += ItemSlot_DragLeave;
        cell.Drop += ItemSlot_Drop;

        // Image or ID text
        if (itemId.HasValue && itemId.Value > 0)
        {
            // Default content - show ID while waiting for icon
            var idText = new TextBlock
            {
                Text = itemId.Value.ToString(),
                FontSize = 10,
                Foreground = new SolidColorBrush(Colors.Gray),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            // The gray ID is a placeholder until LoadImagesForTab replaces it with an icon or with
            // the bold white ID.
            cell.Child = idText;

            // Add enhanced tooltip with item details
            cell.ToolTip = CreateItemTooltip(itemId.Value);

            // Quick Edit button (bottom-center overlay)
            var quickEditBtn = new Button
            {
                Content = "Edit",
                FontSize = 9,
                Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2),
                Opacity = 0,
                Tag = itemId,
                IsHitTestVisible = true
            };
            // The Edit button carries the item ID in Tag for QuickEditButton_Click. With opacity 0
            // and hit testing on, it is invisible until hovered but still receives clicks.
            quickEditBtn.Click += QuickEditButton_Click;
            containerGrid.Children.Add(cell);
            containerGrid.Children.Add(quickEditBtn);
            // containerGrid.Tag keeps the overlay button, so the hover handlers below can find it
            // in either branch.
            containerGrid.Tag = quickEditBtn;
        }
        else
        {
            // + icon for empty slots — big circular button
            cell.Tag = 0;
            // Empty slots, including a null or non-positive ID, get Tag 0 on both the cell and
            // this add button. As a result, drags from them are refused and quick edit opens with
            // no current item.
            var addBtn = new Button
            {
                Content = "＋",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Width = 26,
                Height = 26,
                Opacity = 0,
                Tag = 0,
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0)
            };
            addBtn.Click += QuickEditButton_Click;
            containerGrid.Children.Add(cell);
            containerGrid.Children.Add(addBtn);
            containerGrid.Tag = addBtn;
        }

        // Add hover events for the button of the containerGrid
        var containerBorder = new Border 
        { 
            Child = containerGrid, 
            Background = System.Windows.Media.Brushes.Transparent // Transparent background captures all mouse hits inside its bounds
        };
        
        // Hovering anywhere inside the outer border shows the overlay button; leaving sets its
        // opacity back to 0.
        if (containerGrid.Tag is Button btn)
        {
            containerBorder.MouseEnter += (s, e) => btn.Opacity = 1;
            containerBorder.MouseLeave += (s, e) => btn.Opacity = 0;
        }

        return containerBorder;
    }

    /// <summary>
    /// Load icon from cache via the item's IconPathId
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? LoadItemIcon(int itemId)
    {
        // Returns null rather than throwing. Any exception from the cache or the atlas leaves a
        // slot that falls back to text.
        try
        {
            // Require item cache manager and data path
            if (_itemCacheManager == null || itemId <= 0 || string.IsNullOrEmpty(_dataPath))
                return null;

            // Use IconAtlasService to load icon images
            // Search the valid item source tables in order
            var itemSourceTables = TableReferenceManager.Instance.GetValidItemSourceTables(0);
            
            // Tables are tried in the order returned. The first entry with a positive IconPathId
            // decides the icon, even if a later table would also match.
            foreach (var tableId in itemSourceTables)
            {
                var tableCacheEntry = _itemCacheManager.GetItemFromTable(itemId, tableId, _dataPath);
                if (tableCacheEntry?.IconPathId != null && tableCacheEntry.IconPathId > 0)
                {
                    return IconAtlasService.Instance.GetIconByIconPathId(tableCacheEntry.IconPathId.Value);
                }
            }

            // Fallback: Try the item cache over all item tables
            var cacheEntry = _itemCacheManager.GetItem(itemId);
            // Reached only when no source table gave an icon.
            if (cacheEntry?.IconPathId != null && cacheEntry.IconPathId > 0)
            {
                return IconAtlasService.Instance.GetIconByIconPathId(cacheEntry.IconPathId.Value);
            }

            return null;
        }
        catch
        {
            // don't spam console for empty cells that map to dummy items
            return null;
        }
    }

    /// <summary>
    /// Load icons for a specific tab's grid
    /// </summary>
    private void LoadImagesForTab(int pageIndex)
    {
        // Pages outside 0–7 have no grid.
        if (pageIndex < 0 || pageIndex >= TABS_COUNT) return;

        // Find the active ScrollViewer for this tab
        var scrollViewer = ContentArea.Children.Cast<UIElement>()
            .FirstOrDefault(x => x is ScrollViewer sv && sv.Tag is int i && i == pageIndex) as ScrollViewer;

        // Grids are found by the page index stored in the ScrollViewer's Tag. If LoadShopData has
        // not built them, or Clear has removed them, nothing happens.
        if (scrollViewer?.Content is UniformGrid grid)
        {
            foreach (var child in grid.Children)
            {
                // Relies on the nesting built by CreateItemSlot. Empty slots with Tag 0 are
                // skipped.
                if (child is Border containerBorder && containerBorder.Child is Grid containerGrid && containerGrid.Children.Count > 0)
                {
                    // The cell is the first child of containerGrid
                    if (containerGrid.Children[0] is Border cell && cell.Tag is int itemId && itemId > 0)
                    {
                        // Skip if it already has an image
                        if (cell.Child is Image) continue;

                        // Load normal icon
                        var icon = LoadItemIcon(itemId);
                        // A 36×36 image with Uniform stretch keeps the icon's aspect ratio inside
                        // the slot.
                        if (icon != null)
                        {
                            var img = new Image
                            {
                                Width = 36,
                                Height = 36,
                                Stretch = System.Windows.Media.Stretch.Uniform,
                                Source = icon
                            };
                            cell.Child = img;
                        }
                        else
                        {
                            // Fallback to text ID
                            var idText = new TextBlock
                            {
                                Text = itemId.ToString(),
                                FontSize = 11,
                                FontWeight = FontWeights.Bold,
                                Foreground = new SolidColorBrush(Colors.White),
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                TextAlignment = System.Windows.TextAlignment.Center
                            };
                            // Bold white text marks an item whose icon could not be resolved and
                            // replaces the gray placeholder. Because it is not an Image, the next
                            // call tries this slot again.
                            cell.Child = idText;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Load shop data and populate tabs
    /// </summary>
    public void LoadShopData(Dictionary<string, object> rowData)
    {
        // A null row is ignored, and the current view and data stay as they are.
        if (rowData == null) return;

        // A reload of the same row (after a tab move or add) keeps the chosen tab.
        bool sameRow = ReferenceEquals(rowData, _currentShopData);
        // sameRow is computed before the field is overwritten. A different dictionary instance,
        // even one with identical contents, resets the selection to the first visible tab.
        _currentShopData = rowData;
        
        // DEBUG: Print all keys to verify what's in the dataset
        System.Diagnostics.Debug.WriteLine("=== NPC Shop Data Keys ===");
        // The debug output lists page and title keys in sorted order, which shows the naming
        // variant a row uses.
        foreach (var key in rowData.Keys.OrderBy(k => k))
        {
            if (key.Contains("Page") || key.Contains("Title"))
                System.Diagnostics.Debug.WriteLine($"{key} = {rowData[key]}");
        }

        // Clear existing tabs and content
        TabPanel.Children.Clear();
        // Buttons and grids from a previous load are discarded, and the button map is cleared with
        // them, so it never refers to removed buttons.
        ContentArea.Children.Clear();
        _buttonToPageIndex.Clear();

        // Create exactly 8 hidden pages first
        for (int pageIndex = 0; pageIndex < TABS_COUNT; pageIndex++)
        {
            // All eight pages get a grid whether they are titled or not, so LoadTabData and
            // LoadImagesForTab can always find page i by its Tag.
            var grid = CreateItemGrid();
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(5),
                Visibility = Visibility.Collapsed,
                Tag = pageIndex,
                Content = grid
            };
            ContentArea.Children.Add(scrollViewer);
        }

        // Collect tab titles and create tab buttons
        int firstVisibleTab = -1;
        for (int pageIndex = 0; pageIndex < TABS_COUNT; pageIndex++)
        {
            // Example: "Pages_1_Page_Title" and "Pages_1_Goods_1_ID_Goods"
            string[] patterns = {
                $"Pages_{pageIndex + 1}_Page_Title",
                $"Page_{pageIndex + 1}_Title",
                $"Pages{pageIndex + 1}_Title",
                $"Page{pageIndex + 1}_Title"
            };

            // Variants are tried in order, and a blank value under one variant does not stop the
            // search. For example, Pages_3_Page_Title "  " and Page3_Title "Armor" give the tab
            // "Armor".
            string title = string.Empty;
            foreach (var pattern in patterns)
            {
                if (rowData.ContainsKey(pattern) && rowData[pattern] != null)
                {
                    // Titles are trimmed before display and before the blank check.
                    title = rowData[pattern]?.ToString()?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        System.Diagnostics.Debug.WriteLine($"Found title for page {pageIndex + 1}: '{title}' with pattern '{pattern}'");
                        break;
                    }
                }
            }

            // Only create tab button if there's a title (hide empty tabs)
            if (string.IsNullOrWhiteSpace(title))
            {
                System.Diagnostics.Debug.WriteLine($"No title found for page {pageIndex + 1}, hiding tab");
                continue; // Skip empty pages
            }

            // firstVisibleTab is the fallback selection when the current index is not kept.
            if (firstVisibleTab == -1) firstVisibleTab = pageIndex; // Track first visible tab

            var tabButton = new Button
            {
                Content = title,
                Style = (Style)FindResource("ShopTabStyle"),
                Tag = pageIndex // Keep Tag pointing to the real pageIndex
            };

            // Attach Context Menu for Sorting/Deleting Tabs
            var contextMenu = new ContextMenu();
            
            var moveLeftItem = new MenuItem { Header = "◀ Move Left" };
            // The lambdas capture this tabButton, and each handler looks up its page in
            // _buttonToPageIndex at click time, so a rebuilt map is honoured.
            moveLeftItem.Click += (s, e) => { MoveTabLeft(tabButton); };
            
            var moveRightItem = new MenuItem { Header = "▶ Move Right" };
            moveRightItem.Click += (s, e) => { MoveTabRight(tabButton); };

            var deleteItem = new MenuItem { Header = "🗑 Delete & Consolidate" };
            deleteItem.Click += (s, e) => { DeleteTab(tabButton); };

            contextMenu.Items.Add(moveLeftItem);
            contextMenu.Items.Add(moveRightItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(deleteItem);

            tabButton.ContextMenu = contextMenu;
            
            tabButton.Click += TabButton_Click;
            tabButton.MouseDoubleClick += TabButton_MouseDoubleClick;
            // Only titled pages get a map entry, which is what the move handlers use to skip
            // hidden pages.
            _buttonToPageIndex[tabButton] = pageIndex; // Track the real page index
            TabPanel.Children.Add(tabButton);
        }

        // Add "+" button after all visible tabs if there's room (< 8 tabs)
        int visibleCount = _buttonToPageIndex.Count;
        // The add button appears only while some page is untitled. With all eight titled it is
        // omitted, and AddTabButton_Click would find no free page anyway.
        if (visibleCount < TABS_COUNT)
        {
            var addTabBtn = new Button
            {
                Content = "＋",
                Width = 30,
                Height = 26,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Add new tab",
                Margin = new Thickness(2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            addTabBtn.Click += AddTabButton_Click;
            TabPanel.Children.Add(addTabBtn);
        }

        // Select the chosen tab on a reload of the same row, else the first visible tab
        int tabToSelect = sameRow && _buttonToPageIndex.ContainsValue(_currentTabIndex) ? _currentTabIndex : firstVisibleTab;
        // tabToSelect is -1 when no page is titled. All grids then stay collapsed and only the add
        // button shows.
        if (tabToSelect >= 0)
        {
            SelectTab(tabToSelect);
            // Explicitly trigger icon loading for the selected tab now that it's visible
            Dispatcher.BeginInvoke(new Action(() => {
                // The same deferred icon pass as in TabButton_Click.
                LoadImagesForTab(tabToSelect);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Load data for specific tab
    /// </summary>
    private void LoadTabData(int pageIndex)
    {
        // Ignores calls with no data or with an index outside 0–7.
        if (_currentShopData == null || pageIndex < 0 || pageIndex >= TABS_COUNT) return;

        try
        {
            // Hide ALL ScrollViewers FIRST before making any changes,
            // so that no grid is updated while it is visible
            foreach (UIElement element in ContentArea.Children)
            {
                // Every page container is collapsed first, so only the target page is visible once
                // it is switched back on below.
                element.Visibility = Visibility.Collapsed;
            }

            // Now, safely identify the target tab ScrollViewer
            UIElement? currentGridContainer = ContentArea.Children.Cast<UIElement>().FirstOrDefault(x => x is ScrollViewer sv && sv.Tag is int i && i == pageIndex);

            if (currentGridContainer is ScrollViewer currentScrollViewer && currentScrollViewer.Content is UniformGrid grid)
            {
                // Make it visible again
                currentGridContainer.Visibility = Visibility.Visible;

                // Populate cells
                // Data columns: Pages_{pageIndex+1}_ID_Goods_{1..48}
                for (int i = 0; i < ITEMS_PER_TAB; i++)
                {
                    // The candidate names below are each passed to GetFieldValue in turn against
                    // the current row.
                    var fieldMapper = FieldMapper.Instance;
                    
                    // Try various common Pages_X/Page_X formats
                    string[] patterns = {
                        $"Pages_{pageIndex + 1}_ID_Goods_{i + 1}",
                        $"Page_{pageIndex + 1}_ID_Goods_{i + 1}",
                        $"Pages_{pageIndex + 1}_Goods_{i + 1}_ID_Goods",
                        $"Page_{pageIndex + 1}_Item_{i + 1}",
                        $"page_{pageIndex + 1}_item_{i + 1}",
                        $"Page{pageIndex + 1}_Item{i + 1}",
                        $"p{pageIndex}_i{i}",
                        $"Item_{pageIndex * ITEMS_PER_TAB + i}",
                        $"Goods{pageIndex * ITEMS_PER_TAB + i}"
                    };

                    int? itemId = null;
                    // The first candidate whose value parses as a positive int wins. Zero,
                    // negative, missing and non-numeric values fall through, and a slot with no
                    // match stays empty. For example, pageIndex 1 and i 5 try "Pages_2_ID_Goods_6"
                    // first and end with "p1_i5", "Item_53" and "Goods53".
                    foreach (var pattern in patterns)
                    {
                        var val = fieldMapper.GetFieldValue(_currentShopData, pattern);
                        if (val != null && int.TryParse(val.ToString(), out int parsedId))
                        {
                            if (parsedId > 0)
                            {
                                itemId = parsedId;
                                break;
                            }
                        }
                    }

                    // Find the exact grid slot and replace its content
                    if (i < grid.Children.Count)
                    {
                        // The whole slot is rebuilt rather than patched, so its tooltip, overlay
                        // button and Tag always reflect the new ID. The replacement keeps index i,
                        // so FindColumnNameForSlot maps it back to the right column.
                        var newCell = CreateItemSlot(itemId);
                        grid.Children.RemoveAt(i);
                        grid.Children.Insert(i, newCell);
                    }
                }
            }

            // The images are loaded by the caller right after this method finishes executing
        }
        catch (Exception ex)
        {
            // Errors are only logged, which can leave the page partly filled and visible.
            System.Diagnostics.Debug.WriteLine($"Error loading tab data: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle Preview Right Button Down - prepare drag source
    /// </summary>
    private void ItemSlot_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border sourceCell)
        {
            // Records the start point in window coordinates and marks the event handled, so the
            // right press stops at the slot.
            _dragStartPoint = e.GetPosition(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handle Preview Mouse Move - initiate drag when threshold exceeded
    /// </summary>
    private void ItemSlot_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Only moves with the right button held can start a drag.
        if (e.RightButton == MouseButtonState.Pressed && sender is Border sourceCell)
        {
            Point currentPosition = e.GetPosition(null);
            Vector diff = _dragStartPoint - currentPosition;

            // The system drag thresholds are checked on each axis; exceeding either one starts the
            // drag.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Empty slots, whose Tag is 0, cannot be dragged.
                if (sourceCell.Tag is int sourceItemId && sourceItemId > 0)
                {
                    _dragSourceSlot = sourceCell;
                    
                    // Find source column
                    string? sourceColumn = FindColumnNameForSlot(sourceCell.Parent is Grid gridParent && gridParent.Parent is Border containerParentForSource ? containerParentForSource : null);

                    // The source column is found by walking from the cell to its Grid and then to
                    // the outer Border. An empty string is sent when no column resolves.
                    DragDropData data = new DragDropData
                    {
                        ItemId = sourceItemId,
                        SourceColumnName = sourceColumn ?? ""
                    };

                    sourceCell.Opacity = 0.5;
                    DataObject dragDropData = new DataObject("ShopItemDrag", data);
                    // DoDragDrop blocks until the drop completes or is cancelled, so the opacity
                    // reset and the clearing of _dragSourceSlot run afterwards in either case.
                    DragDrop.DoDragDrop(sourceCell, dragDropData, DragDropEffects.Move);
                    sourceCell.Opacity = 1.0;

                    _dragSourceSlot = null;
                }
            }
        }
    }

    /// <summary>
    /// Handle Drag Enter - highlight valid drop targets
    /// </summary>
    private void ItemSlot_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("ShopItemDrag") && sender is Border targetCell)
        {
            // The source slot itself gets no highlight.
            if (targetCell != _dragSourceSlot)
            {
                targetCell.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 144, 255));
                targetCell.BorderThickness = new Thickness(2);
            }
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            // Data from other drag sources is refused.
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Handle Drag Leave - restore border color
    /// </summary>
    private void ItemSlot_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border targetCell)
        {
            // The same gray border and 1-unit thickness are also restored by ItemSlot_Drop on the
            // target.
            targetCell.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            targetCell.BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// Handle Drop - fire ItemDropped event
    /// </summary>
    private void ItemSlot_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("ShopItemDrag") && sender is Border targetCell)
        {
            targetCell.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            targetCell.BorderThickness = new Thickness(1);

            if (e.Data.GetData("ShopItemDrag") is DragDropData data)
            {
                // Find target column
                string? targetColumn = FindColumnNameForSlot(targetCell.Parent is Grid gridParent && gridParent.Parent is Border containerParentForTarget ? containerParentForTarget : null);

                // Dropping onto the same column, or where no column resolves, raises nothing.
                // TargetItemId is 0 when the target slot is empty.
                if (!string.IsNullOrEmpty(targetColumn) && targetColumn != data.SourceColumnName)
                {
                    int? targetItemId = targetCell.Tag as int?;

                    ItemDropped?.Invoke(this, new ItemDroppedEventArgs
                    {
                        SourceColumnName = data.SourceColumnName,
                        TargetColumnName = targetColumn,
                        SourceItemId = data.ItemId,
                        TargetItemId = targetItemId
                    });
                }
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handle item slot click - request focus to its column
    /// </summary>
    private void ItemSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the cell to the outer Border, whose index in the UniformGrid gives the
        // slot number.
        if (sender is Border slotBorder && slotBorder.Parent is Grid containerGrid && containerGrid.Parent is Border totalContainerBorder)
        {
            string? columnName = FindColumnNameForSlot(totalContainerBorder);
            if (!string.IsNullOrEmpty(columnName))
            {
                Debug.WriteLine($"Item slot clicked: {columnName}");
                ColumnFocusRequested?.Invoke(this, columnName);
            }
        }
    }

    /// <summary>
    /// Find the column name that corresponds to a specific slot
    /// </summary>
    private string? FindColumnNameForSlot(Border? containerBorder)
    {
        if (containerBorder == null) return null;

        // Find which tab/grid this slot belongs to
        if (containerBorder.Parent is not UniformGrid grid) return null;

        // The slot index is the outer Border's position among the 48 grid children. The page
        // number comes from _currentTabIndex, not from the grid, so callers must pass a slot of
        // the selected tab. For example, index 7 with tab index 0 gives "Pages_1_ID_Goods_8".
        int slotIndex = grid.Children.IndexOf(containerBorder);
        if (slotIndex < 0 || slotIndex >= ITEMS_PER_TAB) return null;

        // Try all known column name formats and return the first one that exists.
        string[] patterns = {
            $"Pages_{_currentTabIndex + 1}_ID_Goods_{slotIndex + 1}", // Pages_1_ID_Goods_1
            $"Page_{_currentTabIndex + 1}_ID_Goods_{slotIndex + 1}",  // Page_1_ID_Goods_1
            $"Pages_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_ID_Goods", // alt
            $"Page_{_currentTabIndex + 1}_Item_{slotIndex + 1}"           // alt
        };

        // Check which pattern actually exists in the current data
        if (_currentShopData != null)
        {
            // Checks these four variants in order and returns the first key present in the row.
            // When none is present, the Pages_N_ID_Goods_M form is returned anyway, so a non-null
            // result does not mean the key already exists.
            foreach (var p in patterns)
            {
                if (_currentShopData.ContainsKey(p))
                {
                    return p;
                }
            }
        }

        // None found — default to the first format
        return patterns[0];
    }

    /// <summary>
    /// Quick Edit button click - show search dialog and update item ID
    /// </summary>
    private void QuickEditButton_Click(object sender, RoutedEventArgs e)
    {
        // Handles both the Edit overlay (Tag holds the item ID) and the empty-slot add button (Tag
        // is 0).
        if (!(sender is Button btn) || !(btn.Tag is int currentItemId)) return;

        // Get the slot cell (Border with the ItemSlotStyle)
        var containerGrid = btn.Parent as Grid;
        var containerBorder = containerGrid?.Parent as Border;
        
        if (containerBorder == null) return;

        // Find the UniformGrid parent
        var grid = containerBorder.Parent as UniformGrid;
        if (grid == null) return;

        // The outer Border's position in the UniformGrid is the zero-based slot number; anything
        // outside 0–47 is ignored.
        int slotIndex = grid.Children.IndexOf(containerBorder);
        if (slotIndex < 0 || slotIndex >= ITEMS_PER_TAB) return;

        // Build the column name for this slot, in the naming form the row uses
        string columnName = FindColumnNameForSlot(containerBorder)!;

        // Show search dialog
        string currentName = "";
        // The dialog shows the current item's cached name and falls back to the ID text. An empty
        // slot shows no current line.
        if (currentItemId > 0)
        {
            var cacheEntry = _itemCacheManager?.GetItem(currentItemId);
            currentName = cacheEntry?.Name ?? currentItemId.ToString();
        }

        // slotIndex + 1 is the one-based slot number shown in the dialog header.
        var searchResult = ShowItemSearchDialog(currentItemId, currentName, slotIndex + 1);

        if (searchResult == null) return; // User cancelled

        // Update the data
        if (_currentShopData != null)
        {
            // Writes the chosen ID under the resolved column and adds the key if it was missing. A
            // 0 from Clear empties the slot, since LoadTabData ignores non-positive IDs.
            _currentShopData[columnName] = searchResult.Value;
        }

        System.Diagnostics.Debug.WriteLine($"[NpcShopPreview] Quick Edit: Slot {slotIndex + 1} → Item ID {searchResult.Value} ({columnName})");

        // Fire event to MainWindow so it updates the DataRow and DataGrid
        var args = new ItemQuickEditEventArgs
        {
            ItemId = searchResult.Value,
            UpdatedProperties = new Dictionary<string, object>
            {
                { columnName, searchResult.Value }
            }
        };
        // Raised before the refresh, so the handler sees the dictionary already updated.
        ItemQuickEditRequested?.Invoke(this, args);

        // Refresh the current tab
        RefreshCurrentTab();
    }

    /// <summary>
    /// Show item search dialog and return selected item ID.
    /// </summary>
    private int? ShowItemSearchDialog(int currentItemId, string? currentName, int slotNumber)
    {
        var ownerWindow = Window.GetWindow(this);

        // Captured by the lambdas below
        int? dialogResult = null;
        // isSelectingFromList is true only while SelectionChanged writes the chosen ID, so
        // LostFocus cannot put the placeholder back during that time.
        bool isSelectingFromList = false;

        // Height follows content between 210 and 500, so the results list can grow without the
        // dialog exceeding 500.
        var dialog = new Window
        {
            Title = "Set Item ID",
            Width = 380,
            MinHeight = 210,
            MaxHeight = 500,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = ownerWindow,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent
        };

        // Rounded container, styled like the other dialogs
        var container = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)), // #252526
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)), // #3E3E42
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 15,
                Opacity = 0.5,
                ShadowDepth = 3
            }
        };

        var stackPanel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

        // Header
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = "🛒", FontSize = 18, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock
        {
            Text = $"Set Item — Slot {slotNumber}",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            VerticalAlignment = VerticalAlignment.Center
        });
        stackPanel.Children.Add(header);

        // Show current info if there is one
        if (currentItemId > 0)
        {
            var infoText = new TextBlock
            {
                Text = $"Current: [{currentItemId}] {currentName}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                Margin = new Thickness(0, 0, 0, 8)
            };
            stackPanel.Children.Add(infoText);
        }

        // Input box - dark themed like WPF combox but styled nicely
        var inputBox = new System.Windows.Controls.TextBox
        {
            Height = 34,
            FontSize = 13,
            Padding = new Thickness(10, 6, 10, 6),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            CaretBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = "Search by name or enter ID..."
        };
        // The placeholder is real Text shown in gray. Every handler below compares against this
        // exact string, so a change to it must be made in all of them.
        stackPanel.Children.Add(inputBox);

        // Search results list — dark themed
        System.Windows.Controls.ListBox resultsList = new System.Windows.Controls.ListBox
        {
            MaxHeight = 200,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            FontSize = 12,
            ItemContainerStyle = new Style(typeof(System.Windows.Controls.ListBoxItem))
            {
                Setters =
                {
                    new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(8, 5, 8, 5)),
                    new Setter(System.Windows.Controls.Control.CursorProperty, System.Windows.Input.Cursors.Hand),
                    new Setter(System.Windows.Controls.Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent),
                    new Setter(System.Windows.Controls.Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(200, 200, 200)))
                }
            }
        };
        stackPanel.Children.Add(resultsList);

        // Status line
        var statusText = new TextBlock
        {
            FontSize = 10,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100))
        };
        stackPanel.Children.Add(statusText);

        // Buttons panel
        var btnPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var clearBtn = new System.Windows.Controls.Button
        {
            Content = "Clear",
            Width = 60,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(183, 28, 28)), // red
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 11,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Set Item ID to 0 (empty slot)"
        };

        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Width = 75,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var setBtn = new System.Windows.Controls.Button
        {
            Content = "Set",
            Width = 75,
            Height = 30,
            Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // Placeholder behavior for dark mode input
        inputBox.GotFocus += (s, ev) =>
        {
            // Clears the placeholder on focus and switches to the normal text colour.
            if (inputBox.Text == "Search by name or enter ID...") {
                inputBox.Text = "";
                inputBox.Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220));
            }
        };

        inputBox.LostFocus += (s, ev) =>
        {
            // Puts the placeholder back only when the box is left blank.
            if (string.IsNullOrWhiteSpace(inputBox.Text) && !isSelectingFromList)
            {
                inputBox.Text = "Search by name or enter ID...";
                inputBox.Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100));
            }
        };

        // Live search triggers (name OR number ID)
        inputBox.TextChanged += (s, ev) =>
        {
            // Placeholder or blank text hides both the list and the status line.
            string text = inputBox.Text;
            if (text == "Search by name or enter ID..." || string.IsNullOrWhiteSpace(text)) {
                resultsList.Visibility = Visibility.Collapsed;
                statusText.Visibility = Visibility.Collapsed;
                return;
            }

            // ID lookup
            if (int.TryParse(text.Trim(), out int numSearch)) {
                // Numeric text is treated as a direct ID, so the list hides and the border resets
                // from any earlier red or green state.
                resultsList.Visibility = Visibility.Collapsed;
                statusText.Visibility = Visibility.Collapsed;
                inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66));
                return;
            }

            // Name lookup (requires at least 2 chars)
            if (text.Length < 2 || _itemCacheManager == null) {
                // Name search needs at least two characters and a cache manager.
                resultsList.Visibility = Visibility.Collapsed;
                statusText.Visibility = Visibility.Collapsed;
                return;
            }

            // Asks the cache for name matches with a limit argument of 15. The list is rebuilt
            // from scratch on each keystroke.
            var searchResults = _itemCacheManager.SearchByName(text, 15);
          
            resultsList.Items.Clear();
            foreach (var item in searchResults)
            {
                var itemPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                itemPanel.Children.Add(new TextBlock
                {
                    Text = $"[{item.ID}]",
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(86, 156, 214)), // Blue
                    Margin = new Thickness(0, 0, 8, 0),
                    FontSize = 12
                });
                itemPanel.Children.Add(new TextBlock
                {
                    Text = item.Name,
                    Foreground = new SolidColorBrush(Color.FromRgb(206, 206, 206)),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                // The item ID lives in the ListBoxItem Tag, where SelectionChanged and
                // MouseDoubleClick read it back.
                resultsList.Items.Add(new System.Windows.Controls.ListBoxItem { Content = itemPanel, Tag = item.ID });
            }

            resultsList.Visibility = searchResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The status line shows the match count or "No items found".
            statusText.Text = searchResults.Count > 0 ? $"{searchResults.Count} results found" : "No items found";
            statusText.Visibility = Visibility.Visible;
        };

        // Handle selection from dropdown replacing the text box
        resultsList.SelectionChanged += (s, ev) =>
        {
            if (resultsList.SelectedItem is System.Windows.Controls.ListBoxItem selectedItem && selectedItem.Tag is int itemId)
            {
                isSelectingFromList = true;
                // Writing the ID into the box fires TextChanged, which sees a number and keeps the
                // list collapsed. The green border marks a pick from the list.
                inputBox.Text = itemId.ToString();
                inputBox.Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220));
                inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)); 
                resultsList.Visibility = Visibility.Collapsed;
                statusText.Visibility = Visibility.Collapsed;
                inputBox.Focus();
                inputBox.CaretIndex = inputBox.Text.Length;
                isSelectingFromList = false;
            }
        };

        // Double-click list item to accept instantly
        resultsList.MouseDoubleClick += (s, ev) =>
        {
            if (resultsList.SelectedItem is System.Windows.Controls.ListBoxItem selectedItem && selectedItem.Tag is int itemId)
            {
                // A double-click returns the selected ID at once, without going through the Set
                // check.
                dialogResult = itemId;
                dialog.Close();
            }
        };

        // Set action
        setBtn.Click += (s, ev) =>
        {
            string text = inputBox.Text == "Search by name or enter ID..." ? "" : inputBox.Text;
            // Only a positive integer is accepted here, so a result of 0 can only come from Clear.
            if (int.TryParse(text.Trim(), out int itemId) && itemId > 0)
            {
                dialogResult = itemId;
                dialog.Close();
            }
            else
            {
                // Flash red highlight instead of triggering a MessageBox which breaks the flow
                inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                inputBox.Focus();
            }
        };

        clearBtn.Click += (s, ev) =>
        {
            // 0 is returned as a real value, distinct from the null returned by Cancel.
            dialogResult = 0;
            dialog.Close();
        };

        cancelBtn.Click += (s, ev) => dialog.Close(); // null dialogResult

        // Global dialog key support
        dialog.PreviewKeyDown += (s, ev) =>
        {
            if (ev.Key == Key.Enter)
            {
                // Enter runs the Set handler, so typed name text that is not a number is rejected
                // with a red border.
                setBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                ev.Handled = true;
            }
            else if (ev.Key == Key.Escape)
            {
                dialog.Close();
                ev.Handled = true;
            }
            else if (ev.Key == Key.Down && resultsList.Visibility == Visibility.Visible)
            {
                // Arrow down on search box -> move to dropdown list
                if (resultsList.SelectedIndex < resultsList.Items.Count - 1)
                    resultsList.SelectedIndex++;
                // Arrow keys move the list selection only while the list is shown. Because
                // SelectionChanged collapses the list, one press picks an item and hides the list.
                ev.Handled = true;
            }
            else if (ev.Key == Key.Up && resultsList.Visibility == Visibility.Visible)
            {
                // Arrow up on search box -> move to dropdown list upwards
                if (resultsList.SelectedIndex > 0)
                    resultsList.SelectedIndex--;
                ev.Handled = true;
            }
        };

        btnPanel.Children.Add(clearBtn);
        btnPanel.Children.Add(cancelBtn);
        btnPanel.Children.Add(setBtn);
        stackPanel.Children.Add(btnPanel);

        container.Child = stackPanel;

        container.MouseLeftButtonDown += (s, ev) => {
            try { dialog.DragMove(); } catch { }
        };

        dialog.Content = container;
        dialog.Loaded += (s, ev) =>
        {
            inputBox.Focus();
            inputBox.SelectAll();
        };

        // Blocks until one of the handlers above closes the dialog, so dialogResult is final when
        // returned.
        dialog.ShowDialog();

        return dialogResult;
    }

    /// <summary>
    /// Clear preview
    /// </summary>
    public void Clear()
    {
        // _currentTabIndex is kept, but the next LoadShopData gets a dictionary that differs from
        // the now-null field and so selects the first visible tab.
        _currentShopData = null;
        _buttonToPageIndex.Clear();
        TabPanel.Children.Clear();
        ContentArea.Children.Clear();
    }

    /// <summary>
    /// Refresh current tab
    /// </summary>
    public void RefreshCurrentTab()
    {
        // Rebuilds and redraws only the selected page; grids of other pages keep their last
        // content until they are selected.
        if (_currentTabIndex >= 0 && _currentTabIndex < TABS_COUNT)
        {
            LoadTabData(_currentTabIndex);
            LoadImagesForTab(_currentTabIndex);
        }
    }
}
