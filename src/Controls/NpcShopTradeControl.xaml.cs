/*
 * Shows one NPC shop row as up to eight titled tabs, each a 6 by 8 grid of 48 trade slots, and
 * edits that row in place. LoadShopData keeps the row dictionary, rebuilds every page grid and tab
 * button, and selects a page. SelectTab then fills that page's slots from keys such as
 * Page_{n}_Goods_{m}_ID_Goods (or the Pages_ spelling) and swaps the ID text for icons. Tab add,
 * rename, move and delete, quick edit and paste all write straight into the shared dictionary and
 * then raise an event so the host can record the change. A slot drop only reports the source and
 * target field names and leaves the swap to the host. _currentTabIndex is the state most methods
 * read to build field keys, so it must be set before slots or tooltips are rebuilt.
 */
using DalsaLix.Models;
using DalsaLix.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalsaLix.Controls
{
    /// <summary>
    /// Control for displaying trade items for NPC shops (8 tabs x 48 slots each)
    /// </summary>
    public partial class NpcShopTradeControl : UserControl
    {
        /// <summary>
        /// Page numbers in field keys run from 1 to TABS_COUNT, so every 0-based tab index in this
        /// class is turned into a key number with +1, e.g. index 0 becomes Page_1_.
        /// </summary>
        private const int TABS_COUNT = 8;
        /// <summary>
        /// COLUMNS times ROWS must equal ITEMS_PER_TAB (6 x 8 = 48) so the UniformGrid has exactly
        /// one cell per trade slot; changing one constant without the others puts the grid and the
        /// slot count out of step.
        /// </summary>
        private const int ITEMS_PER_TAB = 48;
        private const int COLUMNS = 6;
        private const int ROWS = 8;

        /// <summary>
        /// 0-based index of the shown page. Tooltip text, field prefixes, copy and paste, drop
        /// targets and the quick edit form all read it. LoadShopData tries to reselect it after a
        /// rebuild, so set it before calling LoadShopData when a different page should end up
        /// selected.
        /// </summary>
        private int _currentTabIndex = 0;
        /// <summary>
        /// The row being edited, keyed by column name. LoadShopData keeps the dictionary reference
        /// it is given, so every edit here changes the caller's dictionary directly. Null means
        /// nothing is loaded, and most handlers return early in that case.
        /// </summary>
        private Dictionary<string, object> _currentShopData;
        /// <summary>
        /// Maps each titled tab's button to its 0-based page index. LoadShopData clears and refills
        /// it, and it holds no entry for the + button. Its values also serve as the set of titled
        /// pages that MoveTabLeft and MoveTabRight may swap with.
        /// </summary>
        private Dictionary<Button, int> _buttonToPageIndex = new Dictionary<Button, int>();

        /// <summary>
        /// Carries the column key of a clicked slot, as chosen by FindColumnNameForSlot, so the
        /// host can focus that column.
        /// </summary>
        public event EventHandler<string> ColumnFocusRequested;
        /// <summary>
        /// Raised after the dictionary has already been changed, with UpdatedProperties listing the
        /// changed keys and their new values. Tab-level edits send ItemId 0; quick edits send the
        /// slot's item ID.
        /// </summary>
        public event EventHandler<ItemQuickEditEventArgs> ItemQuickEditRequested;
        /// <summary>
        /// Raised on a slot drop with the 11 field names of each slot; this control moves no values
        /// for a drop and only rebuilds the page afterwards.
        /// </summary>
        public event EventHandler<TradeGroupDroppedEventArgs> TradeGroupDropped;
        /// <summary>Fired when a trade slot is pasted from clipboard (Ctrl+V), so parent can mark dirty (* in title).</summary>
        public event EventHandler TradeSlotPasted;

        // Drag and drop
        private Border _dragSourceSlot;
        /// <summary>
        /// Window-relative point where a Shift+right press started; TradeSlot_PreviewMouseMove
        /// measures its distance from here.
        /// </summary>
        private Point _dragStartPoint;

        // Lookup table for reference dropdowns
        private List<ElementTable> _allTables;
        /// <summary>
        /// Data folder passed on to per-table item lookups; LoadItemIcon returns no icon while this
        /// is null or empty.
        /// </summary>
        private string _dataPath;
        private ElementDataReaderV2 _dataReader;
        /// <summary>
        /// Source of item names, name searches and icon path IDs. Every use is null-guarded, so
        /// without it names fall back to placeholder text and slots show plain IDs instead of
        /// icons.
        /// </summary>
        private ItemCacheManager _itemCacheManager;
        /// <summary>
        /// Point ID to display name, filled by LoadPointCache and read only for reputation
        /// requirement text.
        /// </summary>
        private Dictionary<int, string> _pointCache; // Cache for point names

        public NpcShopTradeControl()
        {
            // Builds the XAML parts (TabPanel, ContentArea, TabScrollViewer) that later code
            // fills; no tab exists until LoadShopData runs.
            InitializeComponent();
        }

        // Set additional data needed for reference dropdowns
        public void SetItemLookupData(List<ElementTable> tables, string dataPath)
        {
            // Each call replaces the table list and data path, creates a new reader and rereads
            // the point file from disk.
            _allTables = tables;
            _dataPath = dataPath;
            _dataReader = new ElementDataReaderV2();
            
            // Load point cache
            LoadPointCache();
        }

        // Set the item cache manager for efficient item lookups
        public void SetItemCacheManager(ItemCacheManager cacheManager)
        {
            // Set this before LoadShopData so the first slot tooltips already carry item names;
            // tooltips built without it keep their placeholder names until the page is rebuilt.
            _itemCacheManager = cacheManager;
            Debug.WriteLine("✓ NpcShopTradeControl: ItemCacheManager set");
        }
        
        private void LoadPointCache()
        {
            try
            {
                // The file is read from a cache folder beside the executable, not from _dataPath.
                // Each line is expected as id|name, e.g. 12|Guild maps point 12 to Guild.
                string pointCachePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "point_cache.txt");
                // A fresh dictionary on every call, so names from an earlier load don't linger; a
                // missing file leaves it empty rather than null.
                _pointCache = new Dictionary<int, string>();
                
                if (System.IO.File.Exists(pointCachePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(pointCachePath);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split('|');
                        // Lines with no pipe or with a non-integer ID are skipped. Only the part
                        // before a second pipe is kept as the name, and a repeated ID keeps the
                        // name from the last such line.
                        if (parts.Length >= 2 && int.TryParse(parts[0], out int pointId))
                        {
                            _pointCache[pointId] = parts[1];
                        }
                    }
                    Debug.WriteLine($"Loaded point cache: {_pointCache.Count} point names");
                }
            }
            catch (Exception ex)
            {
                // Any read failure still leaves an empty cache, so reputation lookups fall back to
                // Unknown.
                Debug.WriteLine($"Error loading point cache: {ex.Message}");
                _pointCache = new Dictionary<int, string>();
            }
        }

        // Get trade requirements text for a trade item
        private string GetTradeRequirements(int slotIndex)
        {
            // Builds plain-text requirement lines for a 0-based slot on the current page. For
            // example, item requirement 1 with ID 1234 (not in the item cache) and count 5 gives
            // "Item need 1: 1234 Unknown - 5". With no row loaded there is nothing to read, so the
            // result is empty.
            if (_currentShopData == null) return string.Empty;

            var requirements = new List<string>();
            // Keys use 1-based numbers and always the Page_ spelling here, e.g. tab index 0 and
            // slot 4 give Page_1_Goods_5_.
            string dataPrefix = $"Page_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_";

            // Check item requirements (up to 2)
            for (int i = 1; i <= 2; i++)
            {
                string idFieldName = $"{dataPrefix}Item_Req_{i}_ID";
                string countFieldName = $"{dataPrefix}Item_Req_{i}_Count";

                // A requirement counts only when both its ID key and count key exist and both
                // values parse to positive integers. A zero or missing ID or count means that
                // requirement slot is unused and produces no line.
                if (_currentShopData.TryGetValue(idFieldName, out var idValue) &&
                    _currentShopData.TryGetValue(countFieldName, out var countValue))
                {
                    if (int.TryParse(idValue?.ToString(), out int itemId) && itemId > 0 &&
                        int.TryParse(countValue?.ToString(), out int count) && count > 0)
                    {
                        string itemName = "Unknown";
                        var item = _itemCacheManager?.GetItem(itemId);
                        if (item != null)
                        {
                            itemName = item.Name;
                        }

                        requirements.Add($"Item need {i}: {itemId} {itemName} - {count}");
                    }
                }
            }

            // The dashed separator follows the item lines whenever at least one exists, even when
            // no reputation line comes after it.
            if (requirements.Count > 0)
            {
                requirements.Add("-----------------------");
            }

            // Check reputation requirements (up to 2)
            for (int i = 1; i <= 2; i++)
            {
                string idFieldName = $"{dataPrefix}Repu_Req_{i}_ID";
                string countFieldName = $"{dataPrefix}Repu_Req_{i}_Count";

                if (_currentShopData.TryGetValue(idFieldName, out var idValue) &&
                    _currentShopData.TryGetValue(countFieldName, out var countValue))
                {
                    if (int.TryParse(idValue?.ToString(), out int pointId) && pointId > 0 &&
                        int.TryParse(countValue?.ToString(), out int count) && count > 0)
                    {
                        string pointName = "Unknown";
                        // Point names come from the file-based point cache, not from the item
                        // cache.
                        if (_pointCache != null && _pointCache.TryGetValue(pointId, out string name))
                        {
                            pointName = name;
                        }

                        requirements.Add($"Point need {i}: {pointName} - {count}");
                    }
                }
            }

            // Lines are joined with newlines; with no requirement at all the result is an empty
            // string.
            return requirements.Count > 0 ? string.Join("\n", requirements) : string.Empty;
        }

        // Create tooltip for trade item with requirements
        private ToolTip CreateTradeTooltip(int itemId, int slotIndex)
        {
            // Builds a rich tooltip showing the item ID and name, then optional item and
            // reputation requirement sections read under the same Page_ prefix as
            // GetTradeRequirements. The prefix uses _currentTabIndex, so the page index must be
            // set before slots are built, which SelectTab does.
            var tooltip = new ToolTip
            {
                Background = new SolidColorBrush(Color.FromRgb(40, 40, 45)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 110)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                HasDropShadow = true
            };

            var panel = new StackPanel();

            // Item ID
            var idPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            idPanel.Children.Add(new TextBlock 
            { 
                Text = "Item ID: ", 
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 190)), 
                FontSize = 11,
                FontWeight = FontWeights.Normal
            });
            idPanel.Children.Add(new TextBlock 
            { 
                Text = itemId.ToString(), 
                Foreground = new SolidColorBrush(Color.FromRgb(100, 180, 255)), 
                FontSize = 11,
                FontWeight = FontWeights.Bold
            });
            panel.Children.Add(idPanel);

            // Item Name
            string itemName = "Unknown Item";
            // The name is looked up once, when the tooltip is built, so later cache changes show
            // only after the slot is rebuilt.
            var item = _itemCacheManager?.GetItem(itemId);
            if (item != null)
            {
                itemName = item.Name;
            }

            var nameBlock = new TextBlock 
            { 
                Text = itemName, 
                Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 100)), 
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(nameBlock);

            // Without row data the tooltip keeps just the ID and name, and the click hint at the
            // end is left out too.
            if (_currentShopData == null)
            {
                tooltip.Content = panel;
                return tooltip;
            }

            // Get requirements data
            string dataPrefix = $"Page_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_";
            
            // hasRequirements makes the Required Items header appear once, just before the first
            // valid row, and not at all when no requirement qualifies.
            bool hasRequirements = false;

            // Check item requirements (up to 2)
            for (int i = 1; i <= 2; i++)
            {
                string idFieldName = $"{dataPrefix}Item_Req_{i}_ID";
                string countFieldName = $"{dataPrefix}Item_Req_{i}_Count";

                if (_currentShopData.TryGetValue(idFieldName, out var idValue) &&
                    _currentShopData.TryGetValue(countFieldName, out var countValue))
                {
                    // Same rule as in GetTradeRequirements: both ID and count must be positive
                    // integers for a row to appear.
                    if (int.TryParse(idValue?.ToString(), out int reqItemId) && reqItemId > 0 &&
                        int.TryParse(countValue?.ToString(), out int count) && count > 0)
                    {
                        if (!hasRequirements)
                        {
                            // Add "Required Items:" header
                            var headerBlock = new TextBlock
                            {
                                Text = "Required Items:",
                                Foreground = new SolidColorBrush(Color.FromRgb(150, 220, 150)),
                                FontSize = 11,
                                FontWeight = FontWeights.Bold,
                                Margin = new Thickness(0, 5, 0, 5)
                            };
                            panel.Children.Add(headerBlock);
                            hasRequirements = true;
                        }

                        // Create item requirement row
                        var itemReqPanel = new StackPanel 
                        { 
                            Orientation = System.Windows.Controls.Orientation.Horizontal, 
                            Margin = new Thickness(5, 2, 0, 2) 
                        };
                        
                        // Add bullet point
                        var bulletBlock = new TextBlock
                        {
                            Text = "• ",
                            Foreground = new SolidColorBrush(Color.FromRgb(150, 220, 150)),
                            FontSize = 11
                        };
                        itemReqPanel.Children.Add(bulletBlock);
                        
                        // Get item name
                        string itemNameText = "Unknown";
                        // An ID missing from the item cache still gets a row, showing Unknown
                        // followed by its count, e.g. "Unknown x3".
                        var itemReqEntry = _itemCacheManager?.GetItem(reqItemId);
                        if (itemReqEntry != null)
                        {
                            itemNameText = itemReqEntry.Name;
                        }
                        
                        // Create TextBlock with inlines for mixed formatting
                        var itemTextBlock = new TextBlock
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 230)),
                            FontSize = 11
                        };
                        
                        // Add item name (blue)
                        itemTextBlock.Inlines.Add(new System.Windows.Documents.Run 
                        { 
                            Text = itemNameText, 
                            Foreground = new SolidColorBrush(Color.FromRgb(180, 220, 255))
                        });
                        
                        // Add count (yellow)
                        itemTextBlock.Inlines.Add(new System.Windows.Documents.Run 
                        { 
                            Text = $" x{count}", 
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 100))
                        });
                        
                        itemReqPanel.Children.Add(itemTextBlock);
                        
                        panel.Children.Add(itemReqPanel);
                    }
                }
            }

            // Check reputation requirements (up to 2)
            bool hasReputation = false;
            for (int i = 1; i <= 2; i++)
            {
                string idFieldName = $"{dataPrefix}Repu_Req_{i}_ID";
                string countFieldName = $"{dataPrefix}Repu_Req_{i}_Count";

                if (_currentShopData.TryGetValue(idFieldName, out var idValue) &&
                    _currentShopData.TryGetValue(countFieldName, out var countValue))
                {
                    if (int.TryParse(idValue?.ToString(), out int pointId) && pointId > 0 &&
                        int.TryParse(countValue?.ToString(), out int count) && count > 0)
                    {
                        // Unlike the item section, the reputation section opens with a thin rule
                        // above its header, so even a tooltip with only reputation rows has a
                        // divider under the name.
                        if (!hasReputation)
                        {
                            // Add separator
                            var separator = new Border
                            {
                                Height = 1,
                                Background = new SolidColorBrush(Color.FromRgb(80, 80, 90)),
                                Margin = new Thickness(0, 8, 0, 8)
                            };
                            panel.Children.Add(separator);
                            
                            // Add "Required Reputation:" header
                            var headerBlock = new TextBlock
                            {
                                Text = "Required Reputation:",
                                Foreground = new SolidColorBrush(Color.FromRgb(255, 180, 120)),
                                FontSize = 11,
                                FontWeight = FontWeights.Bold,
                                Margin = new Thickness(0, 0, 0, 5)
                            };
                            panel.Children.Add(headerBlock);
                            hasReputation = true;
                        }

                        // Create reputation requirement row
                        var repuReqPanel = new StackPanel 
                        { 
                            Orientation = System.Windows.Controls.Orientation.Horizontal, 
                            Margin = new Thickness(5, 2, 0, 2) 
                        };
                        
                        // Add bullet point
                        var bulletBlock = new TextBlock
                        {
                            Text = "• ",
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 180, 120)),
                            FontSize = 11
                        };
                        repuReqPanel.Children.Add(bulletBlock);
                        
                        // Get point name
                        string pointName = "Unknown";
                        // Reputation names come from the point cache; an ID it lacks shows Unknown
                        // with its point count, e.g. "Unknown 50 pts".
                        if (_pointCache != null && _pointCache.TryGetValue(pointId, out string name))
                        {
                            pointName = name;
                        }
                        
                        // Create TextBlock with inlines for mixed formatting
                        var repuTextBlock = new TextBlock
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 230)),
                            FontSize = 11
                        };
                        
                        // Add point name (orange/peach)
                        repuTextBlock.Inlines.Add(new System.Windows.Documents.Run 
                        { 
                            Text = pointName, 
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 150))
                        });
                        
                        // Add count (yellow)
                        repuTextBlock.Inlines.Add(new System.Windows.Documents.Run 
                        { 
                            Text = $" {count} pts", 
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 100))
                        });
                        
                        repuReqPanel.Children.Add(repuTextBlock);
                        
                        panel.Children.Add(repuReqPanel);
                    }
                }
            }

            // The hint always ends the tooltip once row data exists; the click itself is handled
            // in ItemSlot_MouseLeftButtonDown.
            var hintBlock = new TextBlock
            {
                Text = "Click to focus on this column",
                Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 140)),
                FontSize = 9,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 10, 0, 0)
            };
            panel.Children.Add(hintBlock);

            tooltip.Content = panel;
            return tooltip;
        }

        // Tab button click
        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            // Only tab buttons registered in _buttonToPageIndex react here; the + button uses
            // AddTabButton_Click instead.
            if (_currentShopData == null || !(sender is Button clickedButton))
                return;

            if (_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex))
            {
                // SelectTab fills and renders the page at once. The Background-priority call that
                // follows loads icons again after pending layout and input work, and
                // LoadImagesForTab skips cells already holding an Image, so that pass only retries
                // cells still showing text.
                SelectTab(pageIndex);
                // Render images after tab switch so they show immediately
                Dispatcher.BeginInvoke(new Action(() => LoadImagesForTab(pageIndex)), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        // Add tab button click — opens a dialog to get the tab title
        private void AddTabButton_Click(object sender, RoutedEventArgs e)
        {
            // Fills the first untitled page, not the page after the last tab, so a gap at page 3
            // is reused before page 6.
            if (_currentShopData == null) return;

            // Find the first empty tab slot (no title)
            int nextEmptySlotIndex = -1;
            string titleFieldKey = "";
            for (int i = 0; i < TABS_COUNT; i++)
            {
                // A title under either key spelling counts, but a whitespace-only value counts as
                // no title.
                string[] titleCandidates = {
                    $"Page_{i + 1}_Page_Title",
                    $"Pages_{i + 1}_Page_Title"
                };
                bool hasTitle = false;
                foreach (string key in titleCandidates)
                {
                    if (_currentShopData.ContainsKey(key) && !string.IsNullOrWhiteSpace(_currentShopData[key]?.ToString()))
                    {
                        hasTitle = true;
                        break;
                    }
                }
                if (!hasTitle)
                {
                    nextEmptySlotIndex = i;
                    // Key choice: the Page_ key if it exists, otherwise the Pages_ key if that
                    // exists, otherwise the Page_ form, so a missing key is created with the Page_
                    // spelling.
                    titleFieldKey = _currentShopData.ContainsKey(titleCandidates[0]) ? titleCandidates[0] : titleCandidates[1];
                    if (!_currentShopData.ContainsKey(titleFieldKey)) titleFieldKey = titleCandidates[0];
                    break;
                }
            }

            // When all eight pages have titles there is nowhere to add; LoadShopData also stops
            // showing the + button in that case.
            if (nextEmptySlotIndex < 0)
                return; // All 8 tabs are used

            // Open inline dialog
            string tabTitle = ShowAddTabDialog(nextEmptySlotIndex + 1);
            // A null or blank result means the dialog was closed without a valid title, so nothing
            // changes and no event fires.
            if (string.IsNullOrWhiteSpace(tabTitle))
                return; // User cancelled

            // The title is written into the dictionary first, so both the host event and the
            // rebuild below already see it.
            _currentShopData[titleFieldKey] = tabTitle;
            Debug.WriteLine($"[NpcShopTrade] Added tab: {titleFieldKey} = '{tabTitle}'");

            // Fire event so parent control marks dirty (*) and records the change
            var eventArgs = new ItemQuickEditEventArgs
            {
                ItemId = 0,
                UpdatedProperties = new Dictionary<string, object> { { titleFieldKey, tabTitle } }
            };
            ItemQuickEditRequested?.Invoke(this, eventArgs);

            // Switch to the new tab and reload
            _currentTabIndex = nextEmptySlotIndex;
            // _currentTabIndex is set to the new page just before this, so the rebuild selects the
            // newly titled page. Its slots start empty unless goods keys for that page already
            // hold positive IDs.
            LoadShopData(_currentShopData);
        }

        /// <summary>
        /// Shows a compact dialog to enter a tab title.
        /// Returns the entered title, or null if cancelled.
        /// </summary>
        private string ShowAddTabDialog(int tabNumber)
        {
            // Builds a borderless modal window and blocks in ShowDialog until it closes; result
            // stays null unless Add succeeds. GetWindow returns null when the control is not
            // hosted in a window, which leaves the dialog without an owner.
            var owner = Window.GetWindow(this);

            string result = null;

            // WindowStyle.None with AllowsTransparency lets the rounded, shadowed Border act as
            // the visible frame; the Border's 10-pixel margin leaves room for the shadow.
            var dialog = new Window
            {
                Title = "Add Tab",
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent
            };

            var border = new Border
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

            var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            // Header
            var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "📑",
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = $"Add Tab {tabNumber}",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(headerPanel);

            // Label
            panel.Children.Add(new TextBlock
            {
                Text = "Tab Title:",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // MaxLength 8 caps typed titles at eight characters; the rename dialog uses the same
            // cap.
            var inputBox = new TextBox
            {
                Height = 32,
                FontSize = 13,
                MaxLength = 8,
                Padding = new Thickness(10, 5, 10, 5),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                BorderThickness = new Thickness(1),
                CaretBrush = Brushes.White,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(inputBox);

            // Buttons
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 75,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            var addBtn = new Button
            {
                Content = "Add",
                Width = 75,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            addBtn.Click += (s, ev) =>
            {
                // The text is trimmed, so "  Shop " is stored as "Shop". A blank entry keeps the
                // dialog open, turns the box border red and returns focus to it.
                string title = inputBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(title))
                {
                    result = title;
                    dialog.Close();
                }
                else
                {
                    inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    inputBox.Focus();
                }
            };

            cancelBtn.Click += (s, ev) => dialog.Close();

            // Allow Enter to submit
            dialog.PreviewKeyDown += (s, ev) =>
            {
                // Enter raises Click on the Add button so keyboard and mouse share the same
                // validation; Escape closes the dialog with result still null.
                if (ev.Key == System.Windows.Input.Key.Enter) { addBtn.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent)); ev.Handled = true; }
                else if (ev.Key == System.Windows.Input.Key.Escape) { dialog.Close(); ev.Handled = true; }
            };

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(addBtn);
            panel.Children.Add(btnPanel);

            // Pressing the left button on the frame lets the user drag the borderless window.
            // DragMove throws when the left button is no longer down, and that exception is
            // swallowed.
            border.Child = panel;

            // Drag to move
            border.MouseLeftButtonDown += (s, ev) => { try { dialog.DragMove(); } catch { } };

            dialog.Content = border;
            // Focus is set on Loaded because the TextBox cannot take keyboard focus before the
            // window is shown.
            dialog.Loaded += (s, ev) => inputBox.Focus();
            dialog.ShowDialog();

            // Read after ShowDialog returns, once the handlers above have either set it or left it
            // null.
            return result;
        }

        // Tab button double-click — rename
        private void TabButton_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_currentShopData == null || !(sender is Button clickedButton))
                return;

            if (_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex))
            {
                // The old title comes from the button's Content, which LoadShopData set from the
                // trimmed dictionary value.
                string currentTitle = clickedButton.Content?.ToString() ?? "";
                string newTitle = ShowRenameTabDialog(pageIndex + 1, currentTitle);

                // A cancelled or unchanged title writes nothing and raises no event.
                if (!string.IsNullOrWhiteSpace(newTitle) && newTitle != currentTitle)
                {
                    string[] titleCandidates = { $"Page_{pageIndex + 1}_Page_Title", $"Pages_{pageIndex + 1}_Page_Title" };
                    // Takes the first spelling that exists, Page_ before Pages_; when neither key
                    // exists, the Page_ form is created.
                    string titleFieldKey = titleCandidates.FirstOrDefault(k => _currentShopData.ContainsKey(k)) ?? titleCandidates[0];
                    if (!_currentShopData.ContainsKey(titleFieldKey)) titleFieldKey = titleCandidates[0];
                    _currentShopData[titleFieldKey] = newTitle;
                    // The button text is updated in place with no rebuild, so the selected page
                    // and its grid stay as they are.
                    clickedButton.Content = newTitle;

                    // Fire event so parent control marks dirty (*) and records the change
                    var eventArgs = new ItemQuickEditEventArgs
                    {
                        ItemId = 0,
                        UpdatedProperties = new Dictionary<string, object> { { titleFieldKey, newTitle } }
                    };
                    ItemQuickEditRequested?.Invoke(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Shows a compact dialog to rename a tab, pre-filled with the current title.
        /// Returns the new title, or null if cancelled.
        /// </summary>
        private string ShowRenameTabDialog(int tabNumber, string currentTitle)
        {
            // Same layout and keys as ShowAddTabDialog, but the box starts with the current title,
            // all of it selected on load so typing replaces it. MaxLength limits only typed input,
            // so a longer current title still appears in full.
            var owner = Window.GetWindow(this);
            string result = null;

            var dialog = new Window
            {
                Title = "Rename Tab",
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent
            };

            var border = new Border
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

            var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            // Header
            var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "✏️",
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = $"Rename Tab {tabNumber}",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(headerPanel);

            // Label
            panel.Children.Add(new TextBlock
            {
                Text = "New Tab Title:",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 4)
            });

            var inputBox = new TextBox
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
                CaretBrush = Brushes.White,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(inputBox);

            // Buttons
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 75,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            var renameBtn = new Button
            {
                Content = "Rename",
                Width = 75,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            renameBtn.Click += (s, ev) =>
            {
                string title = inputBox.Text.Trim();
                // As in the add dialog, a blank trimmed title keeps the window open with a red
                // border; otherwise the trimmed text is returned.
                if (!string.IsNullOrWhiteSpace(title))
                {
                    result = title;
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
                if (ev.Key == System.Windows.Input.Key.Enter) { renameBtn.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent)); ev.Handled = true; }
                else if (ev.Key == System.Windows.Input.Key.Escape) { dialog.Close(); ev.Handled = true; }
            };

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(renameBtn);
            panel.Children.Add(btnPanel);

            border.Child = panel;
            border.MouseLeftButtonDown += (s, ev) => { try { dialog.DragMove(); } catch { } };

            dialog.Content = border;
            dialog.Loaded += (s, ev) => { inputBox.Focus(); inputBox.SelectAll(); };
            dialog.ShowDialog();

            return result;
        }

        /// <summary>
        /// Deletes the specified tab and shifts subsequent tabs to consolidate empty space.
        /// </summary>
        private void DeleteTab(Button clickedButton)
        {
            // Without a loaded row the tab data cannot be shifted, so the call does nothing.
            if (_currentShopData == null) return;

            if (_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex))
            {
                var result = MessageBox.Show(
                    $"Are you sure you want to delete tab '{clickedButton.Content}'?\nAll subsequent tabs will be shifted left to fill the gap.",
                    "Delete & Consolidate",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Nothing changes unless the user answers Yes. ShiftTabsLeft then moves the
                // following pages' data down and blanks the last titled page, and the view is
                // rebuilt on page 1, or on the first titled page if page 1 has no title.
                if (result == MessageBoxResult.Yes)
                {
                    ShiftTabsLeft(pageIndex);
                    
                    // Reset to first tab and reload
                    _currentTabIndex = 0;
                    LoadShopData(_currentShopData);
                }
            }
        }

        /// <summary>
        /// Returns the four key spellings a page may use, e.g. index 2 gives Pages_3_, Page_3_,
        /// Pages3_ and Page3_. The order matters because SwapTabData takes the first spelling that
        /// has any key. With TABS_COUNT at 8 no page number has two digits, so Page_1_ cannot also
        /// match keys of a Page_1x page.
        /// </summary>
        private string[] GetTabPrefixes(int pageIndex)
        {
            int tabNum = pageIndex + 1;
            return new string[] { $"Pages_{tabNum}_", $"Page_{tabNum}_", $"Pages{tabNum}_", $"Page{tabNum}_" };
        }

        /// <summary>
        /// Scans from page 8 down and returns the first page that has a non-blank value under a key
        /// starting with one of its prefixes and containing Title; returns -1 when no page has one.
        /// _currentShopData must be set before calling.
        /// </summary>
        private int GetLastVisibleTabIndex()
        {
            for (int i = TABS_COUNT - 1; i >= 0; i--)
            {
                string[] pages = GetTabPrefixes(i);
                foreach (string prefix in pages)
                {
                    // Only the first matching key per prefix is checked, in the dictionary's
                    // enumeration order.
                    string titleKey = _currentShopData.Keys.FirstOrDefault(k => k.StartsWith(prefix) && k.Contains("Title"));
                    if (titleKey != null && !string.IsNullOrWhiteSpace(_currentShopData[titleKey]?.ToString()))
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Exchanges all values of two pages: each key is reduced to its suffix after the page
        /// prefix and the other page's value is written under the same suffix. Example with Page_2_
        /// and Page_3_: the value of Page_3_Goods_1_ID_Goods goes to Page_2_Goods_1_ID_Goods and
        /// the old Page_2_ value goes the other way. Suffixes present on only one side keep their
        /// values.
        /// </summary>
        private void SwapTabData(int indexA, int indexB)
        {
            if (_currentShopData == null || indexA == indexB) return;

            string[] pA = GetTabPrefixes(indexA);
            string[] pB = GetTabPrefixes(indexB);

            var changedProps = new Dictionary<string, object>();

            string usedPrefixA = null;
            string usedPrefixB = null;

            // Each page uses the first of its four spellings that has any key; if either page has
            // none, nothing is swapped and no event fires.
            foreach (var p in pA) if (_currentShopData.Keys.Any(k => k.StartsWith(p))) { usedPrefixA = p; break; }
            foreach (var p in pB) if (_currentShopData.Keys.Any(k => k.StartsWith(p))) { usedPrefixB = p; break; }

            if (usedPrefixA == null || usedPrefixB == null) return;

            var keysA = _currentShopData.Keys.Where(k => k.StartsWith(usedPrefixA)).ToList();
            var keysB = _currentShopData.Keys.Where(k => k.StartsWith(usedPrefixB)).ToList();

            // Both snapshots are taken before any write, so the second loop still sees page A's
            // old values after page A has been overwritten.
            var dataA = keysA.ToDictionary(k => k.Substring(usedPrefixA.Length), k => _currentShopData[k]);
            var dataB = keysB.ToDictionary(k => k.Substring(usedPrefixB.Length), k => _currentShopData[k]);

            foreach (var kvp in dataB)
            {
                string targetKey = usedPrefixA + kvp.Key;
                // Only keys already present are written, so the swap never adds new columns to the
                // row.
                if (_currentShopData.ContainsKey(targetKey))
                {
                    _currentShopData[targetKey] = kvp.Value;
                    changedProps[targetKey] = kvp.Value;
                }
            }

            foreach (var kvp in dataA)
            {
                string targetKey = usedPrefixB + kvp.Key;
                if (_currentShopData.ContainsKey(targetKey))
                {
                    _currentShopData[targetKey] = kvp.Value;
                    changedProps[targetKey] = kvp.Value;
                }
            }

            // Mark the editor as dirty by telling it the big union changed
            if (changedProps.Count > 0)
            {
                // One event carries every changed key from both directions so the host can mark
                // the row dirty and store all new values together.
                ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                {
                    ItemId = 0,
                    UpdatedProperties = changedProps
                });
            }
        }

        /// <summary>
        /// Blanks every key under any of the page's four spellings but keeps the keys themselves.
        /// Strings become empty, int, long, float and double values become a boxed int 0, and
        /// anything else, null included, becomes null.
        /// </summary>
        private void ClearTabData(int pageIndex)
        {
            if (_currentShopData == null) return;

            string[] pLast = GetTabPrefixes(pageIndex);
            var changedProps = new Dictionary<string, object>();

            foreach (var prefix in pLast)
            {
                var keysToClear = _currentShopData.Keys.Where(k => k.StartsWith(prefix)).ToList();
                foreach (var key in keysToClear)
                {
                    object oldValue = _currentShopData[key];
                    if (oldValue is string)
                    {
                        _currentShopData[key] = string.Empty;
                        changedProps[key] = string.Empty;
                    }
                    else if (oldValue is int || oldValue is long || oldValue is float || oldValue is double)
                    {
                        _currentShopData[key] = 0;
                        changedProps[key] = 0;
                    }
                    else
                    {
                        _currentShopData[key] = null;
                        changedProps[key] = null;
                    }
                }
            }
            
            if (changedProps.Count > 0)
            {
                ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                {
                    ItemId = 0,
                    UpdatedProperties = changedProps
                });
            }
        }

        /// <summary>
        /// Bubbles the deleted page to the end with adjacent swaps, then blanks it. Example: titled
        /// pages 0 to 4, delete 1: swaps (1,2), (2,3) and (3,4) move old pages 2 to 4 down to 1 to
        /// 3 and old page 1 to slot 4, which is then cleared. Deleting the last titled page does no
        /// swaps and only clears it.
        /// </summary>
        private void ShiftTabsLeft(int deletedIndex)
        {
            if (_currentShopData == null) return;

            // Pages after the last titled one are never touched, so untitled trailing pages keep
            // whatever data they hold.
            int lastVisibleIndex = GetLastVisibleTabIndex();

            for (int i = deletedIndex; i < lastVisibleIndex; i++)
            {
                SwapTabData(i, i + 1);
            }

            // Clear the ultimate last tab which is now a duplicate
            ClearTabData(lastVisibleIndex);
        }

        /// <summary>
        /// Swaps a page's data with the nearest titled page to its left, skipping untitled gaps.
        /// Example: titled pages 0 and 3 with nothing titled between; moving 3 left swaps it with
        /// 0.
        /// </summary>
        private void MoveTabLeft(Button clickedButton)
        {
            if (_currentShopData == null) return;
            if (!_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex)) return;
            
            // Page index 0 has nothing to its left.
            if (pageIndex <= 0) return; // Already first

            int targetIndex = -1;
            for (int i = pageIndex - 1; i >= 0; i--)
            {
                // Find the nearest valid tab to the left
                if (_buttonToPageIndex.ContainsValue(i))
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex < 0) return; // Nowhere to move to

            // A target found in _buttonToPageIndex is always a titled page, so after the swap the
            // moved content sits at targetIndex, which the rebuild then reselects.
            SwapTabData(pageIndex, targetIndex);

            // Reload UI
            _currentTabIndex = targetIndex; // Keep the moved tab selected
            LoadShopData(_currentShopData);
        }

        /// <summary>
        /// Mirror of MoveTabLeft: swaps with the nearest titled page to the right, scanning up to
        /// page 8; the rightmost titled page has no target and nothing happens.
        /// </summary>
        private void MoveTabRight(Button clickedButton)
        {
            if (_currentShopData == null) return;
            if (!_buttonToPageIndex.TryGetValue(clickedButton, out int pageIndex)) return;

            int targetIndex = -1;
            for (int i = pageIndex + 1; i < TABS_COUNT; i++)
            {
                // Find the nearest valid tab to the right
                if (_buttonToPageIndex.ContainsValue(i))
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex < 0) return; // Nowhere to move to

            SwapTabData(pageIndex, targetIndex);

            // Reload UI
            _currentTabIndex = targetIndex; // Keep the moved tab selected
            LoadShopData(_currentShopData);
        }

        /// <summary>
        /// Marks one tab button as selected, then shows and fills its grid. _currentTabIndex is set
        /// first because the slot tooltips built in LoadTabData read it.
        /// </summary>
        private void SelectTab(int pageIndex)
        {
            _currentTabIndex = pageIndex;

            foreach (var child in TabPanel.Children)
            {
                if (child is Button button && _buttonToPageIndex.ContainsKey(button))
                {
                    int tabPageIndex = _buttonToPageIndex[button];
                    // Selection is carried in Tag: the string "Selected" switches the style's
                    // visuals, and a deselected button gets its int page index back, matching how
                    // LoadShopData creates buttons.
                    if (tabPageIndex == pageIndex)
                    {
                        // Tag=Selected (string) triggers the selected visuals
                        button.Tag = "Selected";
                    }
                    else if (button.Tag is string tagStr && tagStr == "Selected")
                    {
                        button.Tag = tabPageIndex;
                    }
                }
            }

            LoadTabData(pageIndex);
            LoadImagesForTab(pageIndex);
        }

        // Navigation methods
        private void ScrollLeftButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click scrolls the tab strip by 100 device-independent pixels.
            TabScrollViewer.ScrollToHorizontalOffset(TabScrollViewer.HorizontalOffset - 100);
        }

        private void ScrollRightButton_Click(object sender, RoutedEventArgs e)
        {
            TabScrollViewer.ScrollToHorizontalOffset(TabScrollViewer.HorizontalOffset + 100);
        }

        /// <summary>
        /// Builds a blank page of 48 empty slots carrying their 0-based indexes. LoadTabData later
        /// replaces every cell, so these placeholders remain only on pages that are never selected.
        /// </summary>
        private UniformGrid CreateItemGrid()
        {
            var grid = new UniformGrid
            {
                Columns = COLUMNS,
                Rows = ROWS,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30))
            };

            for (int i = 0; i < ITEMS_PER_TAB; i++)
            {
                var slot = CreateItemSlot(null, slotIndex: i);
                grid.Children.Add(slot);
            }

            return grid;
        }

        // Create item slot showing the item ID; icons are filled in later
        private Border CreateItemSlot(int? itemId, int slotIndex = -1)
        {
            // Returns the nested cell: outer Border, then Grid, then the slot Border and the Edit
            // button. FindSlotIndexForBorder, FindColumnNameForSlot, ItemSlot_MouseLeftButtonDown
            // and LoadImagesForTab all walk this exact nesting, so changing it breaks clicks,
            // drops and icon loading.
            var containerGrid = new Grid
            {
                Background = Brushes.Transparent
            };

            // Tag holds the item ID as an int, or null for an empty slot; drag and icon code test
            // it with "is int".
            var slot = new Border
            {
                Style = (Style)FindResource("ItemSlotStyle"),
                Tag = itemId,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                AllowDrop = true
            };
            // The inner slot Border, not the outer cell, owns the mouse and drop handlers, so the
            // drag source and the drop target are both this inner Border.
            slot.MouseLeftButtonDown += ItemSlot_MouseLeftButtonDown;
            slot.PreviewMouseRightButtonDown += TradeSlot_PreviewMouseRightButtonDown;
            slot.PreviewMouseMove += TradeSlot_PreviewMouseMove;
            slot.DragEnter += TradeSlot_DragEnter;
            slot.DragLeave += TradeSlot_DragLeave;
            slot.Drop += TradeSlot_Drop;

            // IDs of zero or below count as empty and get the empty-slot tooltip.
            if (itemId.HasValue && itemId.Value > 0)
            {
                var textBlock = new TextBlock
                {
                    Text = itemId.Value.ToString(),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                slot.Child = textBlock;
                
                // Create enhanced tooltip with requirements
                if (slotIndex >= 0)
                {
                    // slotIndex is 0-based here; -1 means the position is unknown and gives a
                    // plain text tooltip instead of the requirement tooltip.
                    slot.ToolTip = CreateTradeTooltip(itemId.Value, slotIndex);
                }
                else
                {
                    slot.ToolTip = $"Item ID: {itemId.Value}\nClick to focus on this column";
                }
            }
            else
            {
                slot.ToolTip = "Empty slot\nClick Edit to add item";
            }

            // The Edit button is invisible until hover but still hit-testable. Its Tag is an
            // anonymous object that QuickEditButton_Click reads by reflection, so the property
            // names ItemId and SlotIndex must not change.
            var editButton = new Button
            {
                Content = "Edit",
                FontSize = 9,
                Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2),
                Opacity = 0,
                Tag = new { ItemId = itemId ?? 0, SlotIndex = slotIndex },
                IsHitTestVisible = true
            };
            editButton.Click += QuickEditButton_Click;

            containerGrid.Children.Add(slot);
            containerGrid.Children.Add(editButton);
            // The Grid's Tag points at the Edit button so the hover handlers below can show and
            // hide it.
            containerGrid.Tag = editButton;

            var slotBorder = new Border
            {
                Child = containerGrid,
                Background = Brushes.Transparent
            };
            slotBorder.MouseEnter += (s, e) => (containerGrid.Tag as Button).Opacity = 1;
            slotBorder.MouseLeave += (s, e) => (containerGrid.Tag as Button).Opacity = 0;
            slotBorder.ContextMenu = new ContextMenu();
            // The copy and paste menu items carry the 0-based slot index, which their handlers
            // turn into a 1-based slot number.
            var copyItem = new MenuItem { Header = "Copy slot (_Ctrl+C)", Tag = slotIndex };
            var pasteItem = new MenuItem { Header = "Paste slot (_Ctrl+V)", Tag = slotIndex };
            copyItem.Click += TradeSlot_CopySlot;
            pasteItem.Click += TradeSlot_PasteSlot;
            slotBorder.ContextMenu.Items.Add(copyItem);
            slotBorder.ContextMenu.Items.Add(pasteItem);

            return slotBorder;
        }

        // Load the item's icon from the first source table that has it, then from the global cache
        private BitmapSource LoadItemIcon(int itemId)
        {
            // Returns null when there is no cache, no data path or no positive ID, and also when
            // any lookup throws, so callers fall back to showing the ID as text.
            try
            {
                if (_itemCacheManager == null || itemId <= 0 || string.IsNullOrEmpty(_dataPath))
                    return null;

                // Search all source tables
                var validTables = TableReferenceManager.Instance.GetValidItemSourceTables(0);
                // Source tables are tried in the order TableReferenceManager returns them and the
                // first entry with a positive IconPathId wins; the global item entry is used only
                // when no table supplies one.
                foreach (var tableId in validTables)
                {
                    var cacheEntry = _itemCacheManager.GetItemFromTable(itemId, tableId, _dataPath);
                    if (cacheEntry?.IconPathId is int tableIPI && tableIPI > 0)
                        return IconAtlasService.Instance.GetIconByIconPathId(tableIPI);
                }

                // Global fallback
                var fallbackEntry = _itemCacheManager.GetItem(itemId);
                if (fallbackEntry?.IconPathId is int ipi && ipi > 0)
                    return IconAtlasService.Instance.GetIconByIconPathId(ipi);

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces each occupied slot's gray ID text with a 36x36 icon, or with bold white ID text
        /// when no icon is found. Empty slots, whose Tag is null, are left alone.
        /// </summary>
        private void LoadImagesForTab(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= TABS_COUNT)
                return;

            // Pages are found by the int Tag on their ScrollViewer, set in LoadShopData; if the
            // page or its grid is missing the call does nothing.
            var innerTabControl = ContentArea.Children.Cast<UIElement>().FirstOrDefault(x => x is ScrollViewer sv && sv.Tag is int t && t == pageIndex) as ScrollViewer;
            if (innerTabControl?.Content is not UniformGrid grid)
                return;
            
            foreach (var child in grid.Children)
            {
                if (child is Border containerBorder && containerBorder.Child is Grid grid2 && grid2.Children.Count > 0)
                {
                     if (grid2.Children[0] is Border cellBorder && cellBorder.Tag is int itemId)
                     {
                         // Cells already showing an icon are skipped, so repeated calls only retry
                         // cells that still show text.
                         if (cellBorder.Child is Image) continue;
                         
                         var iconSource = LoadItemIcon(itemId);
                         if (iconSource != null)
                         {
                             var image = new Image
                             {
                                 Width = 36,
                                 Height = 36,
                                 Stretch = System.Windows.Media.Stretch.Uniform,
                                 Source = iconSource
                             };
                             cellBorder.Child = image;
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
                             cellBorder.Child = textBlock;
                         }
                     }
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole control from a row: eight hidden page viewers, a button for each
        /// titled page, an optional + button, then a page selection. A null row is ignored and
        /// leaves the current view and data as they were.
        /// </summary>
        public void LoadShopData(Dictionary<string, object> rowData)
        {
            if (rowData == null)
                return;

            _currentShopData = rowData;
            // Captured before anything is cleared so the same page can be reselected after a
            // rebuild triggered by an edit.
            int selectedTabBeforeRefresh = _currentTabIndex;

            TabPanel.Children.Clear();
            ContentArea.Children.Clear();
            // All earlier buttons and grids are discarded; old buttons vanish from
            // _buttonToPageIndex, so their handlers return without effect if still fired.
            _buttonToPageIndex.Clear();

            // Initialize all 8 tabs
            for (int i = 0; i < TABS_COUNT; i++)
            {
                // Every page gets a grid, titled or not, so any page index always finds its
                // viewer.
                var itemGrid = CreateItemGrid();
                var tabViewer = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(5),
                    Visibility = Visibility.Collapsed,
                    Tag = i,
                    Content = itemGrid
                };
                ContentArea.Children.Add(tabViewer);
            }

            // Determine which tabs have titles and create tab buttons
            int firstActiveTab = -1;

            for (int i = 0; i < TABS_COUNT; i++)
            {
                // Try both field naming conventions
                string[] titlePossibleKeys = {
                    $"Page_{i + 1}_Page_Title",
                    $"Pages_{i + 1}_Page_Title"
                };

                string pageTitle = string.Empty;

                // Try to find the title using either format
                foreach (string titleKey in titlePossibleKeys)
                {
                    // Page_ is tried before Pages_; a null or blank value under the first spelling
                    // falls through to the second.
                    if (rowData.ContainsKey(titleKey) && rowData[titleKey] != null)
                    {
                        pageTitle = rowData[titleKey]?.ToString()?.Trim() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(pageTitle))
                        {
                            break; // Found a valid title
                        }
                    }
                }

                // Skip tabs without titles
                if (string.IsNullOrWhiteSpace(pageTitle))
                    continue;

                // Pages without a title get no button, which leaves gaps; firstActiveTab records
                // the lowest titled page as the fallback selection.
                if (firstActiveTab == -1)
                    firstActiveTab = i;

                // Tag starts as the page index; SelectTab replaces it with the string "Selected"
                // to trigger the style's selected look.
                var tabButton = new Button
                {
                    Content = pageTitle,
                    Style = (Style)FindResource("ShopTabStyle"),
                    Tag = i
                };

                var tabContextMenu = new ContextMenu();
                var moveLeftItem = new MenuItem { Header = "◀ Move Left" };
                // Each lambda captures this button, and the move and delete methods look up its
                // page index in _buttonToPageIndex when clicked.
                moveLeftItem.Click += (s, e) => MoveTabLeft(tabButton);
                
                var moveRightItem = new MenuItem { Header = "▶ Move Right" };
                moveRightItem.Click += (s, e) => MoveTabRight(tabButton);
                
                var deleteMenuItem = new MenuItem { Header = "🗑 Delete & Consolidate" };
                deleteMenuItem.Click += (s, e) => DeleteTab(tabButton);

                tabContextMenu.Items.Add(moveLeftItem);
                tabContextMenu.Items.Add(moveRightItem);
                tabContextMenu.Items.Add(new Separator());
                tabContextMenu.Items.Add(deleteMenuItem);
                tabButton.ContextMenu = tabContextMenu;

                tabButton.Click += TabButton_Click;
                tabButton.MouseDoubleClick += TabButton_MouseDoubleClick;

                // Only titled pages are registered, which is what the move methods and the
                // reselection check below rely on.
                _buttonToPageIndex[tabButton] = i;
                TabPanel.Children.Add(tabButton);
            }

            // Add permanent + button at the end to create a new tab
            int activeTabCount = _buttonToPageIndex.Count;
            // The + button appears only while fewer than eight pages are titled, matching the
            // check in AddTabButton_Click.
            if (activeTabCount < TABS_COUNT)
            {
                var addButton = new Button
                {
                    Content = "＋",
                    Width = 30,
                    Height = 26,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = "Add new tab",
                    Margin = new Thickness(2, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                addButton.Click += AddTabButton_Click;
                TabPanel.Children.Add(addButton);
            }

            if (firstActiveTab >= 0)
            {
                // The previous page is kept if it is still titled, otherwise selection falls back
                // to the first titled page. With no titled page nothing is selected and every grid
                // stays hidden.
                int tabToSelect = (selectedTabBeforeRefresh >= 0 && _buttonToPageIndex.Values.Contains(selectedTabBeforeRefresh))
                    ? selectedTabBeforeRefresh
                    : firstActiveTab;
                // SelectTab fills and renders the page at once; the Background-priority call that
                // follows runs icon loading again after pending layout and input are processed.
                SelectTab(tabToSelect);
                // Render images again once the dispatcher is idle enough for background work
                Dispatcher.BeginInvoke(new Action(() => LoadImagesForTab(tabToSelect)), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Hides every page, shows the requested one and rebuilds its 48 slots from the row. Slot
        /// tooltips read _currentTabIndex, so it should equal pageIndex, as SelectTab ensures. Any
        /// exception is only logged, which can leave the page partly rebuilt.
        /// </summary>
        private void LoadTabData(int pageIndex)
        {
            if (_currentShopData == null || pageIndex < 0 || pageIndex >= TABS_COUNT)
                return;

            try
            {
                foreach (UIElement child in ContentArea.Children)
                    child.Visibility = Visibility.Collapsed;

                var innerTabControl = ContentArea.Children.Cast<UIElement>().FirstOrDefault(x => x is ScrollViewer sv && sv.Tag is int t && t == pageIndex) as ScrollViewer;
                if (innerTabControl?.Content is UniformGrid grid)
                {
                    innerTabControl.Visibility = Visibility.Visible;

                    for (int i = 0; i < ITEMS_PER_TAB; i++)
                    {
                        var field = FieldMapper.Instance;
                        int? itemId = null;
                        string[] possibleKeys = {
                            $"Page_{pageIndex + 1}_Goods_{i + 1}_ID_Goods",
                            $"Pages_{pageIndex + 1}_Goods_{i + 1}_ID_Goods"
                        };

                        foreach (string key in possibleKeys)
                        {
                            // Item IDs are read through FieldMapper, Page_ spelling first, and the
                            // first key with a positive integer wins, so a Page_ value of 0 falls
                            // through to Pages_. With no positive value the slot is built empty.
                            object rawValue = field.GetFieldValue(_currentShopData, key);
                            if (rawValue != null && int.TryParse(rawValue.ToString(), out int value) && value > 0)
                            {
                                itemId = value;
                                break;
                            }
                        }

                        if (i < grid.Children.Count)
                        {
                            // Each cell is replaced rather than updated, so tooltips, Edit button
                            // tags and context menus are rebuilt from current data, and icons must
                            // be loaded again afterwards.
                            var newSlot = CreateItemSlot(itemId, slotIndex: i);
                            grid.Children.RemoveAt(i);
                            grid.Children.Insert(i, newSlot);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error loading tab data: {ex.Message}");
            }
        }

        /// <summary>
        /// A Shift+right press records the drag start in window coordinates and marks the event
        /// handled; a right press without Shift passes through untouched.
        /// </summary>
        private void TradeSlot_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                _dragStartPoint = e.GetPosition(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies the slot's trade fields to the clipboard as JSON. The 0-based menu tag becomes a
        /// 1-based slot number for GetTradeGroupFields, keys absent from the row are left out of
        /// the payload, and SourcePrefix lets paste re-key the fields for another slot.
        /// </summary>
        private void TradeSlot_CopySlot(object sender, RoutedEventArgs e)
        {
            if (_currentShopData == null || !(sender is MenuItem mi) || !(mi.Tag is int slotIndex))
                return;
            int slotNum = slotIndex + 1;
            var (fieldNames, dataPrefix) = GetTradeGroupFields(_currentTabIndex, slotNum);
            var fields = new Dictionary<string, object>();
            foreach (var key in fieldNames)
            {
                if (_currentShopData.TryGetValue(key, out var val))
                    fields[key] = val;
            }
            var payload = new TradeSlotClipboardPayload
            {
                Format = TradeSlotClipboardPayload.Format95,
                SourcePrefix = dataPrefix,
                Fields = fields
            };
            try
            {
                string json = JsonSerializer.Serialize(payload);
                // Clipboard or serialization failures are only logged; nothing is copied.
                Clipboard.SetText(json);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Copy slot failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Pastes a copied slot over the target slot on the current page, then rebuilds and
        /// re-renders that page.
        /// </summary>
        private void TradeSlot_PasteSlot(object sender, RoutedEventArgs e)
        {
            if (_currentShopData == null || !(sender is MenuItem mi) || !(mi.Tag is int slotIndex))
                return;
            int slotNum = slotIndex + 1;
            var (_, targetPrefix) = GetTradeGroupFields(_currentTabIndex, slotNum);
            try
            {
                string text = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text)) return;
                // Text that isn't a valid payload throws during deserialization and is only
                // logged; a payload with no prefix or no fields is ignored.
                var payload = JsonSerializer.Deserialize<TradeSlotClipboardPayload>(text);
                if (payload == null || string.IsNullOrEmpty(payload.SourcePrefix) || payload.Fields == null)
                    return;
                foreach (var kvp in payload.Fields)
                {
                    // Keys starting with the source prefix are re-keyed: copying from
                    // Page_1_Goods_3_ and pasting into Pages_2_Goods_5_ turns
                    // Page_1_Goods_3_ID_Goods into Pages_2_Goods_5_ID_Goods. Any other key is
                    // written under its original name.
                    string targetKey = kvp.Key.StartsWith(payload.SourcePrefix ?? "", StringComparison.Ordinal)
                        ? targetPrefix + kvp.Key.Substring((payload.SourcePrefix ?? "").Length)
                        : kvp.Key;
                    // Values are written directly, adding keys the row did not have; they keep
                    // whatever types deserialization produced.
                    _currentShopData[targetKey] = kvp.Value;
                }
                LoadTabData(_currentTabIndex);
                LoadImagesForTab(_currentTabIndex);
                // Paste raises TradeSlotPasted rather than ItemQuickEditRequested, so the host
                // learns only that something changed, not which keys.
                TradeSlotPasted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Paste slot failed: {ex.Message}");
            }
        }

        private void TradeSlot_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while Shift and the right button are held, as when the start was
            // recorded, and the pointer has moved past the system drag distance from it.
            if (e.RightButton == MouseButtonState.Pressed && Keyboard.Modifiers == ModifierKeys.Shift &&
                sender is Border border)
            {
                // Measured in window coordinates, the same space as the recorded start point, so
                // the distance is comparable.
                Point point = e.GetPosition(null);
                Vector diff = _dragStartPoint - point;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Check if this slot has an item
                    if (border.Tag is int itemId && itemId > 0)
                    {
                        _dragSourceSlot = border;
                        
                        // Find slot index for current tab
                        int slotIndex = FindSlotIndexForBorder(border);
                        // FindSlotIndexForBorder returns a 1-based number, so the drag data
                        // carries a 1-based slot number, matching GetTradeGroupFields.
                        if (slotIndex == -1) return;
                        
                        // Create drag data with full information
                        var dragData = new TradeGroupDragData
                        {
                            ItemId = itemId,
                            TabIndex = _currentTabIndex,
                            SlotIndex = slotIndex
                        };

                        // Visual feedback
                        border.Opacity = 0.5;
                        
                        var dataObject = new DataObject("TradeGroupDrag", dragData);
                        // DoDragDrop blocks until the drag ends, so opacity and _dragSourceSlot
                        // are reset only after the target's Drop handler has run.
                        DragDrop.DoDragDrop(border, dataObject, DragDropEffects.Move);
                        
                        border.Opacity = 1.0;
                        _dragSourceSlot = null;
                    }
                }
            }
        }

        /// <summary>
        /// Only drags carrying TradeGroupDrag data are accepted; the drag source itself gets no
        /// highlight.
        /// </summary>
        private void TradeSlot_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("TradeGroupDrag") && sender is Border border)
            {
                if (border != _dragSourceSlot)
                {
                    border.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 144, 255)); // DodgerBlue
                    border.BorderThickness = new Thickness(2);
                }
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Resets the border to 1-pixel gray whether or not it was highlighted.
        /// </summary>
        private void TradeSlot_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border border)
            {
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                border.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Handles a trade slot drop by reporting both slots' fields to the host and then
        /// rebuilding the current page.
        /// </summary>
        private void TradeSlot_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("TradeGroupDrag") && sender is Border border)
            {
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                border.BorderThickness = new Thickness(1);
                
                var dragData = e.Data.GetData("TradeGroupDrag") as TradeGroupDragData;
                if (dragData != null)
                {
                    // Find target slot index
                    int targetSlotIndex = FindSlotIndexForBorder(border);
                    // A drop on a Border outside the expected nesting has no slot number and is
                    // ignored.
                    if (targetSlotIndex == -1) return;
                    
                    // Don't drop on itself
                    if (dragData.SlotIndex == targetSlotIndex && dragData.TabIndex == _currentTabIndex)
                        return;

                    // Get field names for both source and target
                    var sourceFields = GetTradeGroupFields(dragData.TabIndex, dragData.SlotIndex);
                    // Both slot numbers are 1-based here. A drag begun on another page keeps that
                    // page's index, while a drop onto the same slot of the same page does nothing.
                    var targetFields = GetTradeGroupFields(_currentTabIndex, targetSlotIndex);

                    // Fire event for parent control to handle the swap
                    TradeGroupDropped?.Invoke(this, new TradeGroupDroppedEventArgs
                    {
                        SourceTabIndex = dragData.TabIndex,
                        SourceSlotIndex = dragData.SlotIndex,
                        TargetTabIndex = _currentTabIndex,
                        TargetSlotIndex = targetSlotIndex,
                        SourceFields = sourceFields.fieldNames,
                        TargetFields = targetFields.fieldNames
                    });

                    // Reload current tab to show changes
                    LoadTabData(_currentTabIndex);
                    // The page is rebuilt right after the event returns, so a host that swaps
                    // values synchronously sees them shown at once.
                    LoadImagesForTab(_currentTabIndex);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks slot Border, then Grid, then cell Border, then UniformGrid, and returns the cell's
        /// position plus one; e.g. the first cell gives 1. Any other nesting returns -1.
        /// </summary>
        private int FindSlotIndexForBorder(Border border)
        {
            if (border.Parent is Grid grid && grid.Parent is Border containerBorder && containerBorder.Parent is UniformGrid itemGrid)
            {
                int index = itemGrid.Children.IndexOf(containerBorder);
                return (index >= 0) ? index + 1 : -1; // Return 1-indexed
            }
            return -1;
        }

        /// <summary>
        /// Lists the 11 keys of one trade slot: ID, name, goods count, two item and two reputation
        /// requirements. slotIndex is 1-based here, unlike most methods, so callers add one first.
        /// The Pages_ spelling is chosen only if its ID_Goods key exists; otherwise Page_ is
        /// returned even when that key is absent.
        /// </summary>
        private (List<string> fieldNames, string dataPrefix) GetTradeGroupFields(int tabIndex, int slotIndex)
        {
            var fields = new List<string>();

            // Try both naming formats to determine which one is used
            string dataPrefix = $"Page_{tabIndex + 1}_Goods_{slotIndex}_";
            string altPrefix = $"Pages_{tabIndex + 1}_Goods_{slotIndex}_";

            // Check which format is used in the data
            string effectivePrefix = (_currentShopData != null && _currentShopData.ContainsKey(altPrefix + "ID_Goods"))
                ? altPrefix : dataPrefix;

            // ID_Goods
            fields.Add(effectivePrefix + "ID_Goods");

            // Name
            fields.Add(effectivePrefix + "Name");

            // Goods_Num
            fields.Add(effectivePrefix + "Goods_Num");

            // Item requirements (2 items)
            for (int i = 1; i <= 2; i++)
            {
                fields.Add($"{effectivePrefix}Item_Req_{i}_ID");
                fields.Add($"{effectivePrefix}Item_Req_{i}_Count");
            }

            // Reputation requirements (2 points)
            for (int i = 1; i <= 2; i++)
            {
                fields.Add($"{effectivePrefix}Repu_Req_{i}_ID");
                fields.Add($"{effectivePrefix}Repu_Req_{i}_Count");
            }

            return (fields, effectivePrefix);
        }

        /// <summary>
        /// A left click on a slot reports its ID column key so the host can focus it; empty slots
        /// report a key too.
        /// </summary>
        private void ItemSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border slotBorder || slotBorder.Parent is not Grid grid || grid.Parent is not Border containerBorder)
                return;

            string columnName = FindColumnNameForSlot(containerBorder);
            
            if (!string.IsNullOrEmpty(columnName))
            {
                ColumnFocusRequested?.Invoke(this, columnName);
            }
        }

        /// <summary>
        /// Maps a cell's 0-based grid position to its ID column key on the current page; a cell
        /// outside a UniformGrid or beyond slot 48 gives null.
        /// </summary>
        private string FindColumnNameForSlot(Border containerBorder)
        {
            if (containerBorder.Parent is not UniformGrid itemGrid)
                return null;

            int slotIndex = itemGrid.Children.IndexOf(containerBorder);
            if (slotIndex < 0 || slotIndex >= ITEMS_PER_TAB)
                return null;

            string[] possibleKeys = {
                $"Page_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_ID_Goods",
                $"Pages_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_ID_Goods"
            };

            if (_currentShopData != null)
            {
                foreach (string key in possibleKeys)
                {
                    if (_currentShopData.ContainsKey(key))
                    {
                        return key;
                    }
                }
            }

            // With no loaded row, or neither key present, the Page_ key is returned, so every
            // in-range slot yields a name.
            return possibleKeys[0];
        }

        /// <summary>
        /// Opens a modal form for one slot's ten numeric fields. On OK every value is parsed first;
        /// only if all are valid are they written into the row, sent to the host and the page
        /// refreshed.
        /// </summary>
        private void QuickEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag == null)
                return;

            object editInfo = button.Tag;
            Type editInfoType = editInfo.GetType();
            // The Tag is the anonymous object from CreateItemSlot, read by reflection; a Tag of
            // another shape throws here.
            int itemId = (int)editInfoType.GetProperty("ItemId").GetValue(editInfo);
            int slotIndex = (int)editInfoType.GetProperty("SlotIndex").GetValue(editInfo);

            // slotIndex -1 comes from slots built without a position.
            if (slotIndex < 0)
            {
                MessageBox.Show("Could not determine slot position.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Get item name from cache
            string itemName = "Empty Slot";
            var itemEntry = _itemCacheManager?.GetItem(itemId);
            // Empty slots (ID 0) still open the form, titled Empty Slot, so values can be entered
            // for them.
            if (itemId > 0 && itemEntry != null)
            {
                itemName = itemEntry.Name;
            }
            
            // Create dialog
            var dialog = new Window
            {
                Title = $"Quick Edit - {itemName}",
                Width = 300,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48))
            };
            
            // Create main panel with buttons at bottom
            var mainPanel = new DockPanel();
            
            // Bottom panel for OK/Cancel buttons
            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(10),
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48))
            };
            // Docking the button panel to the bottom before the scroll viewer is added keeps OK
            // and Cancel fixed while the fields scroll.
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            
            // Top panel with scrollable content
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(10)
            };
            
            // fieldPrefix, computed next with a 1-based slot number, is captured by the local
            // helper functions and must be assigned before the first helper call.
            var stackPanel = new StackPanel();
            
            // Field prefix for this slot
            string fieldPrefix = GetTradeGroupFields(_currentTabIndex, slotIndex + 1).dataPrefix;
            
            // Editable fields (each helper adds its label and box to the panel)
            var (idBox, idNameLabel) = CreateQuickEditTextBoxWithLookupWithName("Item ID:", "ID_Goods");
            // Each helper adds its label and box to stackPanel when called, so call order is the
            // on-screen order. This box edits the Goods_Num field; the Name field has no box in
            // this form.
            var nameBox = CreateQuickEditTextBox("Goods Number:", "Goods_Num", false);
            
            // Requirements - with autocomplete for 1 and 2
            var (req1IdBox, req1NameLabel) = CreateQuickEditTextBoxWithLookupWithName("Required Item 1 ID:", "Item_Req_1_ID");
            var req1CountBox = CreateQuickEditTextBox("Required Item 1 Count:", "Item_Req_1_Count", false);
            var (req2IdBox, req2NameLabel) = CreateQuickEditTextBoxWithLookupWithName("Required Item 2 ID:", "Item_Req_2_ID");
            var req2CountBox = CreateQuickEditTextBox("Required Item 2 Count:", "Item_Req_2_Count", false);
            
            // Reputation IDs get plain boxes with no name lookup or search list.
            var repu1IdBox = CreateQuickEditTextBox("Reputation Req 1 ID:", "Repu_Req_1_ID", false);
            var repu1CountBox = CreateQuickEditTextBox("Reputation Req 1 Count:", "Repu_Req_1_Count", false);
            var repu2IdBox = CreateQuickEditTextBox("Reputation Req 2 ID:", "Repu_Req_2_ID", false);
            var repu2CountBox = CreateQuickEditTextBox("Reputation Req 2 Count:", "Repu_Req_2_Count", false);
            
            // Store editable boxes
            var editableBoxes = new[] 
            { 
                idBox, nameBox, 
                req1IdBox, req1CountBox, req2IdBox, req2CountBox,
                repu1IdBox, repu1CountBox, repu2IdBox, repu2CountBox
            };
            
            // OK button
            var okButton = new Button
            {
                Content = "OK",
                Width = 70,
                Height = 26,
                Margin = new Thickness(0, 0, 5, 0)
            };
            // OK builds the full set of changes first and applies them only after every box has
            // parsed.
            okButton.Click += (s, args) =>
            {
                try
                {
                    var updatedProperties = new Dictionary<string, object>();
                    
                    foreach (var box in editableBoxes)
                    {
                        // Each box's Tag holds its full column key, set in the helpers.
                        string propName = box.Tag.ToString();
                        string text = box.Text.Trim();
                        
                        // Parse as number (empty = 0)
                        if (string.IsNullOrEmpty(text))
                        {
                            // A blank box is stored as 0, which the rest of the control treats as
                            // an empty ID or an unused requirement.
                            updatedProperties[propName] = 0;
                        }
                        else if (int.TryParse(text, out int numValue))
                        {
                            updatedProperties[propName] = numValue;
                        }
                        else
                        {
                            // A non-integer entry stops the whole save before anything is written,
                            // so the row is unchanged and the dialog stays open.
                            MessageBox.Show($"Invalid number format for {propName}: {text}",
                                "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    
                    // Update local data
                    if (_currentShopData != null)
                    {
                        foreach (var kvp in updatedProperties)
                        {
                            // Values are stored as ints, replacing whatever type the row held for
                            // those keys.
                            _currentShopData[kvp.Key] = kvp.Value;
                        }
                    }
                    
                    // Trigger callback for model rebuild
                    var eventArgs = new ItemQuickEditEventArgs
                    {
                        ItemId = itemId,
                        UpdatedProperties = updatedProperties
                    };
                    
                    ItemQuickEditRequested?.Invoke(this, eventArgs);

                    // Setting DialogResult closes the modal dialog; RefreshCurrentTab then
                    // rebuilds the grid from the updated row.
                    dialog.DialogResult = true;
                    RefreshCurrentTab();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error updating trade item: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            
            // Cancel button
            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 70,
                Height = 26
            };
            // Cancel closes the dialog without touching the row or raising any event.
            cancelButton.Click += (s, args) => dialog.DialogResult = false;
            
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            
            mainPanel.Children.Add(buttonPanel);
            scrollViewer.Content = stackPanel;
            mainPanel.Children.Add(scrollViewer);
            dialog.Content = mainPanel;
            
            // Show dialog
            dialog.ShowDialog();

            // Adds a label and a plain TextBox whose Tag is the full key, showing the current
            // value when the key exists in the row.
            TextBox CreateQuickEditTextBox(string label, string fieldSuffix, bool isReadOnly = false)
            {
                var labelBlock = new TextBlock
                {
                    Text = label,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 8, 0, 5)
                };
                stackPanel.Children.Add(labelBlock);

                var textBox = new TextBox
                {
                    Height = 26,
                    Padding = new Thickness(5),
                    Tag = fieldPrefix + fieldSuffix,
                    IsReadOnly = isReadOnly,
                    Background = isReadOnly ? new SolidColorBrush(Color.FromRgb(60, 60, 60)) : Brushes.White,
                    Foreground = isReadOnly ? Brushes.LightGray : Brushes.Black
                };

                // Populate current value
                string dataFieldName = fieldPrefix + fieldSuffix;
                if (_currentShopData != null && _currentShopData.TryGetValue(dataFieldName, out var value))
                {
                    textBox.Text = value?.ToString() ?? "";
                }

                stackPanel.Children.Add(textBox);
                return textBox;
            }

            // Creates a textbox with autocomplete search capability for item references
            (TextBox, TextBlock) CreateQuickEditTextBoxWithLookupWithName(string label, string fieldSuffix)
            {
                // Builds an ID box with a live name label and a search list below it, and returns
                // both the box and the label.
                var labelBlock = new TextBlock
                {
                    Text = label,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 8, 0, 5)
                };
                stackPanel.Children.Add(labelBlock);

                // Container for textbox, name label and results
                var container = new StackPanel();

                // Textbox + inline name label side by side
                var rowPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                var textBox = new TextBox
                {
                    Width = 80,
                    Height = 26,
                    Padding = new Thickness(5),
                    Tag = fieldPrefix + fieldSuffix,
                    Background = Brushes.White,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(0, 0, 8, 0)
                };

                var nameLabel = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.LightGreen,
                    FontStyle = FontStyles.Italic,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 190
                };

                // Populate current value + name
                string dataFieldName = fieldPrefix + fieldSuffix;
                if (_currentShopData != null && _currentShopData.TryGetValue(dataFieldName, out var value))
                {
                    textBox.Text = value?.ToString() ?? "";
                    // The name label starts filled only when the stored value is a positive
                    // integer found in the item cache.
                    if (int.TryParse(textBox.Text, out int currentItemId) && currentItemId > 0)
                    {
                        var currentEntry = _itemCacheManager?.GetItem(currentItemId);
                        if (currentEntry != null) nameLabel.Text = currentEntry.Name;
                    }
                }

                rowPanel.Children.Add(textBox);
                rowPanel.Children.Add(nameLabel);
                container.Children.Add(rowPanel);
                
                // Search results list box (appears below textbox when searching)
                var searchResults = new ListBox
                {
                    MaxHeight = 150,
                    Visibility = Visibility.Collapsed,
                    Margin = new Thickness(0, 2, 0, 0),
                    Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    BorderThickness = new Thickness(1),
                    FontSize = 11
                };

                // Style for list items
                searchResults.ItemContainerStyle = new Style(typeof(ListBoxItem));
                searchResults.ItemContainerStyle.Setters.Add(new Setter(ListBoxItem.PaddingProperty, new Thickness(6, 3, 6, 3)));
                searchResults.ItemContainerStyle.Setters.Add(new Setter(ListBoxItem.CursorProperty, System.Windows.Input.Cursors.Hand));
                searchResults.ItemContainerStyle.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, Brushes.Transparent));
                searchResults.ItemContainerStyle.Setters.Add(new Setter(ListBoxItem.ForegroundProperty, new SolidColorBrush(Color.FromRgb(200, 200, 200))));
                
                container.Children.Add(searchResults);

                // Flag to prevent TextChanged from interfering during selection
                bool isSelectingFromList = false;

                // TextChanged event — triggers rich search on 2+ chars
                textBox.TextChanged += (s, ev) =>
                {
                    // Three cases: a positive integer shows that item's name and hides the list;
                    // non-numeric text of two or more characters runs a name search for up to 10
                    // results; shorter text hides the list. Example: typing 1234 shows the name of
                    // item 1234, while typing sw fills the list.
                    string query = textBox.Text.Trim();

                    // A pure number is an ID typed directly: show its name
                    if (int.TryParse(query, out int directId) && directId > 0)
                    {
                        var entry = _itemCacheManager?.GetItem(directId);
                        nameLabel.Text = entry?.Name ?? "";
                        searchResults.Visibility = Visibility.Collapsed;
                        return;
                    }

                    nameLabel.Text = ""; // clear while typing

                    // isSelectingFromList blocks a search while a picked ID is being written; a
                    // non-positive number such as -5 also skips the search.
                    if (!isSelectingFromList && _itemCacheManager != null && query.Length >= 2 && !int.TryParse(query, out _))
                    {
                        var results = _itemCacheManager.SearchByName(query, 10);
                        searchResults.Items.Clear();
                        
                        foreach (var resultEntry in results)
                        {
                            var itemPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                            
                            itemPanel.Children.Add(new TextBlock
                            {
                                Text = $"[{resultEntry.ID}]",
                                FontWeight = FontWeights.Bold,
                                Foreground = new SolidColorBrush(Color.FromRgb(86, 156, 214)),
                                Margin = new Thickness(0, 0, 6, 0),
                                FontSize = 11
                            });
                            
                            itemPanel.Children.Add(new TextBlock
                            {
                                Text = resultEntry.Name,
                                Foreground = new SolidColorBrush(Color.FromRgb(206, 206, 206)),
                                FontSize = 11,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            });
                            
                            var item = new ListBoxItem
                            {
                                Content = itemPanel,
                                Tag = resultEntry.ID
                            };
                            searchResults.Items.Add(item);
                        }
                        
                        // A search with no results keeps the list hidden.
                        searchResults.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else if (isSelectingFromList || query.Length < 2)
                    {
                        searchResults.Visibility = Visibility.Collapsed;
                    }
                };

                // Selection from list event
                searchResults.SelectionChanged += (s, ev) =>
                {
                    if (searchResults.SelectedItem is ListBoxItem item && item.Tag is int selectedId)
                    {
                        // Picking a result writes its ID into the box, which raises TextChanged;
                        // being numeric, the ID then shows its name and hides the list. The flag
                        // stays set for the duration of that write.
                        isSelectingFromList = true;
                        textBox.Text = selectedId.ToString();
                        searchResults.Visibility = Visibility.Collapsed;
                        
                        // Keep focus on textbox for continued editing
                        textBox.Focus();
                        // Placing the caret at the end lets the user keep typing after the
                        // inserted ID.
                        textBox.CaretIndex = textBox.Text.Length; // Move cursor to end
                        
                        isSelectingFromList = false;
                    }
                };
                
                // Arrow keys move the highlight in the result list
                textBox.PreviewKeyDown += (s, ev) =>
                {
                    // Up and Down move the list selection while focus stays in the box; each move
                    // raises SelectionChanged, so the highlighted ID is written into the box at
                    // once.
                    if (searchResults.Visibility == Visibility.Visible)
                    {
                        if (ev.Key == Key.Down)
                        {
                            if (searchResults.SelectedIndex < searchResults.Items.Count - 1)
                                searchResults.SelectedIndex++;
                            ev.Handled = true;
                        }
                        else if (ev.Key == Key.Up)
                        {
                            if (searchResults.SelectedIndex > 0)
                                searchResults.SelectedIndex--;
                            ev.Handled = true;
                        }
                    }
                };
                
                stackPanel.Children.Add(container);
                return (textBox, nameLabel);
            }
        }
        
        /// <summary>
        /// Finds the slot index for a specific item ID in the current tab
        /// </summary>
        private int FindSlotIndexForItem(int itemId)
        {
            // Returns the 1-based slot number of the first slot on the current page whose ID
            // column equals itemId, checking Page_ before Pages_ for each slot; -1 when no row is
            // loaded or nothing matches.
            if (_currentShopData == null)
                return -1;
            
            for (int slotIndex = 0; slotIndex < ITEMS_PER_TAB; slotIndex++)
            {
                string[] possibleKeys = {
                    $"Page_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_ID_Goods",
                    $"Pages_{_currentTabIndex + 1}_Goods_{slotIndex + 1}_ID_Goods"
                };
                
                foreach (string key in possibleKeys)
                {
                    if (_currentShopData.TryGetValue(key, out object idValue))
                    {
                        if (int.TryParse(idValue?.ToString(), out int currentId) && currentId == itemId)
                        {
                            return slotIndex + 1; // Return 1-indexed to match field naming
                        }
                    }
                }
            }
            
            return -1;
        }
        
        /// <summary>
        /// Drops the row and all tabs and grids. _currentTabIndex is kept, so the next LoadShopData
        /// tries to reselect that page.
        /// </summary>
        public void Clear()
        {
            _currentShopData = null;
            _buttonToPageIndex.Clear();
            TabPanel.Children.Clear();
            ContentArea.Children.Clear();
        }
        
        /// <summary>
        /// Refreshes the current tab to show updated item data
        /// </summary>
        public void RefreshCurrentTab()
        {
            // Rebuilds and re-renders the selected page from the row; unlike LoadShopData, tab
            // buttons and other pages are left as they are.
            if (_currentTabIndex >= 0 && _currentTabIndex < TABS_COUNT)
            {
                LoadTabData(_currentTabIndex);
                LoadImagesForTab(_currentTabIndex);
            }
        }
    }
}
