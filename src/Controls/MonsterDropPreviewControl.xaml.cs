/*
 * Builds a read-only preview of up to three drop tables named by a monster row and lets the user
 * edit any of them in a modal window. LoadMonsterDropData stores the cache managers, data path and
 * row, then loads each referenced table record (record kind 19) from the version cache and
 * resolves item names through the item cache. The edit handler depends on those stored values and
 * returns early until a load has run. After an edit it marks the record dirty, writes it back,
 * raises DropTableDataChanged and rebuilds the preview from the stored row. Expanded sections are
 * remembered by table ID so a rebuild keeps them open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaLix.Services;

namespace DalsaLix.Controls
{
    /// <summary>
    /// Displays drop table preview for Monster records.
    /// Cached drop tables show their items with rates in expandable sections.
    /// Edit button opens an editor window modally for any available cached Drop_Table_ID.
    /// Changes are committed to cache with MarkRecordDirty and reported through DropTableDataChanged.
    /// </summary>
    public partial class MonsterDropPreviewControl : UserControl
    {
        /// <summary>
        /// Set only by LoadMonsterDropData; EditDropRate_Click returns early while this, the
        /// version cache manager or the data path is still null.
        /// </summary>
        private ItemCacheManager? _cacheManager;
        private VersionCacheManager? _versionCacheManager;
        private string? _dataPath;
        /// <summary>
        /// The last row passed to LoadMonsterDropData, null included; the editor's apply callback
        /// reloads from it, and a null row makes that reload a no-op.
        /// </summary>
        private Dictionary<string, object>? _monsterRow;
        /// <summary>
        /// Keyed by table ID rather than slot number, so if two slots point at the same table, both
        /// open and close together across reloads.
        /// </summary>
        private readonly HashSet<int> _expandedDropTables = new();

        /// <summary>
        /// Arguments are the record kind (always 19 here), the drop table ID and the edited record
        /// dictionary, raised only after the record has been written back to the cache.
        /// </summary>
        public event Action<int, int, Dictionary<string, object>>? DropTableDataChanged;

        public MonsterDropPreviewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can be called again at any time; it rebuilds the whole list from scratch, which is how
        /// the editor's apply callback refreshes the view.
        /// </summary>
        public void LoadMonsterDropData(
            Dictionary<string, object>? monsterRow,
            ItemCacheManager cacheManager,
            VersionCacheManager versionCacheManager,
            string dataPath)
        {
            _cacheManager = cacheManager;
            _versionCacheManager = versionCacheManager;
            _dataPath = dataPath;
            _monsterRow = monsterRow;

            // The caches and data path stay stored even for a null row, but _monsterRow becomes
            // null, so a later apply callback won't reload anything.
            if (monsterRow == null)
            {
                ClearData();
                return;
            }

            var dropTables = new List<DropTableViewModel>();

            // A missing, null, unparsable or zero Drop_Table_i skips that slot, so a row with
            // Drop_Table_1 = 0 and Drop_Table_2 = 57 yields one model with TableNumber 2.
            for (int i = 1; i <= 3; i++)
            {
                var idFieldName = $"Drop_Table_{i}";
                var chanceFieldNames = new[] { $"Drop_Table_{i}_Chance", $"Drop_Chance_{i}", $"DropChance_{i}", $"Drop_Table_Chance_{i}" };

                if (!monsterRow.ContainsKey(idFieldName) || monsterRow[idFieldName] == null)
                    continue;

                if (!int.TryParse(monsterRow[idFieldName]?.ToString(), out int dropTableId) || dropTableId == 0)
                    continue;

                float dropChance = 0f;
                // The first chance field that is present and non-null wins even if it fails to
                // parse, in which case TryParse leaves dropChance at 0. Unlike item rates, this
                // value is shown as stored without scaling.
                foreach (var chanceField in chanceFieldNames)
                {
                    if (monsterRow.ContainsKey(chanceField) && monsterRow[chanceField] != null)
                    {
                        float.TryParse(monsterRow[chanceField]?.ToString(), out dropChance);
                        break;
                    }
                }

                // IsExpanded is restored from _expandedDropTables so a section the user opened
                // stays open when the list is rebuilt.
                var model = new DropTableViewModel
                {
                    TableNumber = i,
                    TableId = dropTableId,
                    DropChance = dropChance,
                    TableName = $"📦 Drop Table {i}",
                    TableIdText = $"Table ID: {dropTableId}",
                    DropChanceText = $"{dropChance:F2}%",
                    IsExpanded = _expandedDropTables.Contains(dropTableId)
                };

                // A null result means the table isn't in the cache. The slot is still listed, but
                // as empty with a warning instead of items.
                var dropTableData = versionCacheManager.LoadRecordFromCache(19, dropTableId, dataPath);
                if (dropTableData != null)
                {
                    var items = ParseDropTableItems(dropTableData, cacheManager);
                    model.Items = items;
                    model.ItemCountText = $"{items.Count} items";
                    model.IsEmpty = items.Count == 0;
                    model.EmptyMessage = items.Count == 0 ? "No items configured" : "";
                }
                else
                {
                    model.IsEmpty = true;
                    model.EmptyMessage = "⚠ Drop table data not available";
                }

                dropTables.Add(model);
            }

            DropTablesItemsControl.ItemsSource = dropTables;
            // The no-tables message appears when every slot was skipped, not when tables exist but
            // hold no items.
            NoDropTablesMessage.Visibility = dropTables.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private List<DropItemViewModel> ParseDropTableItems(
            Dictionary<string, object> dropTableData,
            ItemCacheManager cacheManager)
        {
            var items = new List<DropItemViewModel>();

            // OrderBy uses the default string comparer, so with more than nine slots "Item_ID_10"
            // comes before "Item_ID_2" and the display follows that string order.
            var itemFields = dropTableData.Keys
                .Where(k => k.StartsWith("Item_ID_"))
                .OrderBy(k => k)
                .ToList();

            foreach (var itemField in itemFields)
            {
                if (!int.TryParse(dropTableData[itemField]?.ToString(), out int itemId) || itemId == 0)
                    continue;

                // The suffix after "Item_ID_" picks the matching rate field, for example
                // "Item_ID_3" looks up "Item_Drop_Chance_3" first.
                var suffix = itemField.Replace("Item_ID_", "");
                var possibleRateFields = new[]
                {
                    "Item_Drop_Chance_" + suffix,
                    "Drop_Chance_" + suffix,
                    "DropChance_" + suffix,
                    "Item_Rate_" + suffix
                };

                float rate = 0f;
                // Only key presence is checked here. A present key with a null or unparsable value
                // stops the search and leaves the rate at 0.
                foreach (var rateField in possibleRateFields)
                {
                    if (dropTableData.ContainsKey(rateField))
                    {
                        float.TryParse(dropTableData[rateField]?.ToString(), out rate);
                        // Values in (0, 1] are read as fractions and turned into percents: 0.25
                        // becomes 25.00%, and 1 becomes 100.00%. Values above 1 are kept as
                        // percents, so 5 shows as 5.00%.
                        if (rate > 0 && rate <= 1) rate *= 100;
                        break;
                    }
                }

                var cachedItem = cacheManager.GetItem(itemId);
                // Items missing from the item cache are still listed, labelled with their ID.
                var itemName = cachedItem?.Name ?? $"Unknown Item ({itemId})";

                items.Add(new DropItemViewModel
                {
                    ItemId = itemId,
                    Name = itemName,
                    Rate = rate,
                    RateText = $"{rate:F2}%"
                });
            }

            return items;
        }

        /// <summary>
        /// Shows the no-tables message without touching the stored caches or the expansion set.
        /// </summary>
        private void ClearData()
        {
            DropTablesItemsControl.ItemsSource = null;
            NoDropTablesMessage.Visibility = Visibility.Visible;
        }

        private void EditDropRate_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The button's Tag must hold the table ID as a boxed int. Any other type, a missing
            // Tag or 0 makes the click do nothing.
            if (button?.Tag is not int dropTableId || dropTableId == 0) return;

            if (_versionCacheManager == null || _cacheManager == null || _dataPath == null) return;

            // The record is loaded again rather than taken from the preview model. This one
            // dictionary is handed to every EditableProperty and to the editor, and the change
            // callback later writes it back.
            var dropTableData = _versionCacheManager.LoadRecordFromCache(19, dropTableId, _dataPath);
            if (dropTableData == null)
            {
                MessageBox.Show($"Drop table {dropTableId} data not found in cache.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var editableProperties = dropTableData
                .Select(kv => new DalsaLix.Models.EditableProperty(kv.Key, kv.Value, dropTableData))
                .ToList();

            // GetWindow returns null when the control isn't hosted in a window, and the editor
            // then has no owner to centre on.
            var parentWindow = Window.GetWindow(this);
            // A borderless, transparent window whose rounded Border below draws the visible frame,
            // the title bar and the shadow.
            var dropTableEditorWindow = new Window
            {
                Title = $"Edit Drop Table {dropTableId}",
                Width = 480,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow,
                ResizeMode = ResizeMode.CanResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent
            };

            var mainBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 15,
                    Opacity = 0.5,
                    ShadowDepth = 3
                }
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var titleBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(10, 10, 0, 0)
            };
            
            // The custom title bar replaces the missing system one for dragging. DragMove throws
            // when the left button isn't down, and any such exception is ignored.
            titleBorder.MouseLeftButtonDown += (s, ev) =>
            {
                try
                {
                    dropTableEditorWindow.DragMove();
                }
                catch
                {
                }
            };

            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = $"📦 Edit Drop Table {dropTableId}",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleText, 0);

            var closeButton = new Button
            {
                Content = "✕",
                Width = 28,
                Height = 28,
                FontSize = 14,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            closeButton.Click += (s, ev) => dropTableEditorWindow.Close();
            Grid.SetColumn(closeButton, 1);

            titleGrid.Children.Add(titleText);
            titleGrid.Children.Add(closeButton);
            titleBorder.Child = titleGrid;
            Grid.SetRow(titleBorder, 0);

            // The cache manager must be set before LoadDropTableData so the editor can resolve
            // item names.
            var dropTablePreview = new DropTablePreviewControl();
            dropTablePreview.SetItemCacheManager(_cacheManager, _dataPath);
            Grid.SetRow(dropTablePreview, 1);

            // The first callback runs when the editor reports a change: it marks the record dirty,
            // writes it in a one-record batch and then raises the event. The second runs after an
            // apply completes.
            dropTablePreview.LoadDropTableData(dropTableData, editableProperties, 19, () =>
            {
                _versionCacheManager.MarkRecordDirty(19, dropTableId);
                _versionCacheManager.UpdateRecordsInCacheBatch(19, new[] { dropTableData }, _dataPath);
                DropTableDataChanged?.Invoke(19, dropTableId, dropTableData);

                Debug.WriteLine($"[MonsterDropPreview] Drop table {dropTableId} data changed and saved to cache");
            }, () =>
            {
                // This reloads from the stored row, rebuilding ItemsSource so new rates and item
                // counts appear. Expansion is restored from the ID set.
                if (_monsterRow != null)
                {
                    LoadMonsterDropData(_monsterRow, _cacheManager, _versionCacheManager, _dataPath);
                }
                Debug.WriteLine($"[MonsterDropPreview] Drop table {dropTableId} apply completed, preview refreshed");
            });

            mainGrid.Children.Add(titleBorder);
            mainGrid.Children.Add(dropTablePreview);

            mainBorder.Child = mainGrid;
            dropTableEditorWindow.Content = mainBorder;

            // PreviewKeyDown catches Escape before child controls do, and Handled stops it going
            // further.
            dropTableEditorWindow.PreviewKeyDown += (s, ev) =>
            {
                if (ev.Key == System.Windows.Input.Key.Escape)
                {
                    dropTableEditorWindow.Close();
                    ev.Handled = true;
                }
            };

            // Blocks until the editor closes; both callbacks can fire while it is open.
            dropTableEditorWindow.ShowDialog();
        }

        private void ToggleDropTable_Click(object sender, MouseButtonEventArgs e)
        {
            // The header Border must sit directly in a StackPanel that also holds a sibling
            // StackPanel named CollapsibleContent; otherwise nothing changes.
            var border = sender as Border;
            if (border?.Parent is not StackPanel parentStack) return;

            StackPanel? collapsible = null;
            // If several siblings share that name, the last one found is toggled.
            foreach (var child in parentStack.Children)
            {
                if (child is StackPanel sp && sp.Name == "CollapsibleContent")
                    collapsible = sp;
            }

            // The arrow glyph is optional; visibility and the expansion set still change without
            // it.
            var arrow = FindChild<TextBlock>(border, "ToggleArrow");
            
            if (collapsible != null)
            {
                if (collapsible.Visibility == Visibility.Visible)
                {
                    collapsible.Visibility = Visibility.Collapsed;
                    if (arrow != null)
                    {
                        arrow.Text = "▶";
                        arrow.Tag = "collapsed";
                    }
                    
                    // The ID set is updated only when the section was actually toggled, so it
                    // matches what is on screen for the next rebuild.
                    var viewModel = border.DataContext as DropTableViewModel;
                    if (viewModel != null)
                        _expandedDropTables.Remove(viewModel.TableId);
                }
                else
                {
                    collapsible.Visibility = Visibility.Visible;
                    if (arrow != null)
                    {
                        arrow.Text = "▼";
                        arrow.Tag = "expanded";
                    }
                    
                    var viewModel = border.DataContext as DropTableViewModel;
                    if (viewModel != null)
                        _expandedDropTables.Add(viewModel.TableId);
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree that returns the first element of type
        /// T with the given Name, or null. Elements not yet in the visual tree, such as an
        /// unapplied template, are not found.
        /// </summary>
        private static T? FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && element.Name == name)
                    return element;
                var result = FindChild<T>(child, name);
                if (result != null)
                    return result;
            }
            return null;
        }
    }

    /// <summary>
    /// View model representing a single drop table for display.
    /// </summary>
    public class DropTableViewModel
    {
        /// <summary>
        /// The slot number 1 to 3 that the ID came from, not a position in the displayed list.
        /// </summary>
        public int TableNumber { get; set; }
        public int TableId { get; set; }
        /// <summary>
        /// The raw chance value from the monster row; DropChanceText shows it with two decimals.
        /// </summary>
        public float DropChance { get; set; }
        public string TableName { get; set; } = "";
        public string TableIdText { get; set; } = "";
        public string DropChanceText { get; set; } = "";
        public string ItemCountText { get; set; } = "";
        public bool IsEmpty { get; set; }
        public List<DropItemViewModel> Items { get; set; } = new();
        public string EmptyMessage { get; set; } = "";
        public bool IsExpanded { get; set; } = false;
    }

    /// <summary>
    /// View model representing a single drop item for display.
    /// </summary>
    public class DropItemViewModel
    {
        public int ItemId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Percent after scaling, so a stored 0.25 is held here as 25.
        /// </summary>
        public float Rate { get; set; }
        public string RateText { get; set; } = "";
    }
}
