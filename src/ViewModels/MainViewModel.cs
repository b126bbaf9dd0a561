using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private ItemCacheManager _itemCacheManager;
        private VersionCacheManager _versionCacheManager;

        // Debounce search text input (WPF threads)
        private readonly System.Windows.Threading.DispatcherTimer _searchDebounceTimer;
        
        public ItemCacheManager ItemCacheManager => _itemCacheManager;
        public VersionCacheManager VersionCacheManager => _versionCacheManager;
        
        /// <summary>
        /// Whether the replace dialog is in "Replace Name Patch" mode.
        /// </summary>
        public bool IsReplaceNamePatchActive { get; set; } = false;
        
        /// <summary>
        /// Convert ID object to int
        /// Throws OverflowException if ID exceeds int32 range
        /// </summary>
        private int ConvertToRecordId(object? idObj)
        {
            // A null ID maps to record 0.
            if (idObj == null) return 0;
            
            if (idObj is int intVal) return intVal;
            if (idObj is long longVal) 
            {
                // Check upper bound of int32 range
                if (longVal <= int.MaxValue)
                    return (int)longVal;
                else
                    throw new OverflowException($"ID value {longVal}exceeds int32 range");
            }
            
            // Other types go through Convert.ToInt32, which throws on strings that do not parse
            // and on values out of range.
            return Convert.ToInt32(idObj);
        }
        private readonly ConfigParser _configParser = new();
        private readonly ElementDataReaderV2 _dataReader = new();
        private readonly ElementDataPatcher _patcher = new();
        private readonly FileLockManager _fileLockManager = new();

        private string _pendingSearchText = "";

        [ObservableProperty]
        private ObservableCollection<ElementTable> _tables = new();

        [ObservableProperty]
        private ObservableCollection<ElementTable> _visibleTables = new();

        [ObservableProperty]
        private ElementTable? _selectedTable;

        [ObservableProperty]
        private ObservableCollection<Dictionary<string, object?>> _currentRows = new();

        [ObservableProperty]
        private Dictionary<string, object?>? _selectedRow;
        
        [ObservableProperty]
        private ObservableCollection<Dictionary<string, object?>> _selectedRows = new();

        [ObservableProperty]
        private ObservableCollection<EditableProperty> _selectedRowProperties = new();

        [ObservableProperty]
        private ObservableCollection<EditableProperty> _visibleProperties = new();
        
        // Pagination state
        private const int InitialLoadCount = 50;
        private const int LoadMoreCount = 50;
        private const int InitialBatchSize = 50;
        private bool _isLoadingMore = false;
        private bool _isBackgroundLoading = false; // For row background loading
        
        // LIFO cache: track previously selected row for eviction
        private Dictionary<string, object?>? _previousSelectedRow;
        private int _previousSelectedTableId;

        [ObservableProperty]
        private string _statusMessage = "Ready";

        [ObservableProperty]
        private string _configPath = "";

        [ObservableProperty]
        private string _dataPath = "";

        [ObservableProperty]
        private bool _isDataLoaded = false;

        [ObservableProperty]
        private bool _hasUnsavedChanges = false;

        [ObservableProperty]
        private bool _isFullLoadMode = false;

        [ObservableProperty]
        private bool _showOriginFields = true;

        [ObservableProperty]
        private string _searchText = "";

        [ObservableProperty]
        private bool _isSearchLinearMode = false;

        /// <summary>Tracks the last search term to reset position when term changes</summary>
        private string _lastSearchTerm = "";

        /// <summary>Tracks current position: which table index we're searching in</summary>
        private int _searchTableIndex = -1;

        /// <summary>Tracks current position: which row index within the current table to continue from</summary>
        private int _searchRowIndex = -1;

        /// <summary>True if the current search has already wrapped around once</summary>
        private bool _searchWrapped = false;

        /// <summary>Fires when search needs to select a different table/row in the DataGrid</summary>
        public event Action<ElementTable, Dictionary<string, object?>>? SearchNavigationRequested;

        /// <summary>
        /// Dark Mode toggle state.
        /// </summary>
        [ObservableProperty]
        private bool _isDarkMode = false;

        [ObservableProperty]
        private bool _isNpcSellServiceTable = false;

        [ObservableProperty]
        private bool _isNpcTradeServiceTable = false;

        [ObservableProperty]
        private bool _isItemTradeTable = false;

        [ObservableProperty]
        private string _webPreviewText = "Select an item to see preview...";

        [ObservableProperty]
        private bool _isNpcShopPreview = false;

        [ObservableProperty]
        private bool _isNpcTradePreview = false;

        [ObservableProperty]
        private bool _isLoading = false;

        [ObservableProperty]
        private double _loadingProgress = 0;

        [ObservableProperty]
        private bool _isIndeterminateLoading = false;

        [ObservableProperty]
        private bool _isOperationLocked = false;

        [ObservableProperty]
        private string _operationLockMessage = "";

        /// <summary>
        /// When true, the header timestamp (bytes 4-7 of elements.data) is written in Unix
        /// timestamp mode: (Now - TimeZone) so the game's TimeZone displays and converts back
        /// to local time.
        /// </summary>
        [ObservableProperty]
        private bool _isUnixTimeSaveMode = true;

        /// <summary>Version number read from elements.data header</summary>
        [ObservableProperty]
        private string _dataFileVersion = "";

        /// <summary>Last modified timestamp of the loaded elements.data</summary>
        [ObservableProperty]
        private string _dataFileLastModified = "";

        /// <summary>
        /// Complete row data for current selected table (used for search/filter).
        /// Replaces CurrentRows when no search is active.
        /// </summary>
        private List<Dictionary<string, object?>> _allRows = new();

        public MainViewModel()
        {
            // The instance id names this window's cache storage, so separate windows on the same
            // file keep separate caches.
            var instanceId = $"instance_{Guid.NewGuid():N}";
            _versionCacheManager = new VersionCacheManager(_dataReader, "cache", instanceId);
            _itemCacheManager = new ItemCacheManager(instanceId);
            ItemIdToImageConverter.SetCacheManager(_itemCacheManager);

            // Search debounce: wait 300ms after last keystroke before running search
            _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;

            // Preload critical JSON configs so ref-name lookups don't trigger background-thread downloads
            _ = Task.Run(async () =>
            {
                try
                {
                    await ConfigRepository.DownloadFieldMappingsAsync();
                    await ConfigRepository.DownloadTableReferencesAsync();
                    await ConfigRepository.DownloadPointMappingAsync();
                    System.Diagnostics.Debug.WriteLine("✓ Preloaded field_mappings.json, table_references.json, point_mapping.txt into cache/json");
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("⚠ Failed to preload JSON configs: " + ex.Message);
                }
            });

            // Auto-save: update cache metadata after patcher saves data
            _patcher.SetSaveCallback((savedFilePath) =>
            {
                if (!string.IsNullOrEmpty(DataPath))
                {
                    var md5Map = _versionCacheManager.CalculateDataFilesMD5(DataPath);
                    _versionCacheManager.SaveMD5Cache(md5Map, DataPath);
                    _versionCacheManager.ClearDirtyFlags();
                    System.Diagnostics.Debug.WriteLine("Cache updated after save");
                }
            });
        }

        /// <summary>
        /// Public method to notify that SelectedRow has changed - called from MainWindow
        /// </summary>
        public void NotifySelectedRowChanged()
        {
            OnPropertyChanged(nameof(SelectedRow));
        }

        // Enable/disable Save button
        private bool CanSave() => HasUnsavedChanges;

        // ==================== SEARCH ====================

        [RelayCommand]
        private void PerformSearch()
        {
            // Enter and the button search what is in the box, even before QueueSearch's 300 ms
            // have applied it.
            _searchDebounceTimer.Stop();
            SearchText = _pendingSearchText;
            if (IsSearchLinearMode)
                PerformSearchLinear();
            else
                PerformSearchResults();
        }

        /// <summary>Search Linear mode: jump to the next record whose ID or Name contains the term,
        /// continuing after the last match and wrapping around once when the end is reached; the
        /// wrapped walk stops past the row where the search began (stopTableIdx, stopRowIdx).</summary>
        private void PerformSearchLinear(int stopTableIdx = -1, int stopRowIdx = -1)
        {
            if (string.IsNullOrWhiteSpace(SearchText) || Tables.Count == 0) return;

            var searchTerm = SearchText.Trim();

            // New search term: start from the current table
            if (!string.Equals(searchTerm, _lastSearchTerm, StringComparison.OrdinalIgnoreCase))
            {
                _lastSearchTerm = searchTerm;
                // A new term starts at the selected table; IndexOf gives -1 when that table is not
                // in Tables, which the next line sets to 0.
                _searchTableIndex = SelectedTable != null ? Tables.IndexOf(SelectedTable) : 0;
                _searchRowIndex = -1;
                _searchWrapped = false;
            }
            if (_searchTableIndex < 0) _searchTableIndex = 0;

            int startTableIdx = _searchTableIndex;
            int startRowIdx = _searchRowIndex;
            // Moves past the last match so the same row is not found again; on a new term it goes
            // from -1 to 0.
            _searchRowIndex++;
            int tableCount = Tables.Count;

            for (int offset = 0; offset < tableCount; offset++)
            {
                // Walks every table once in a ring starting from the current one, for example
                // tables 3, 4, 0, 1, 2 when starting at 3 of 5.
                int tIdx = (_searchTableIndex + offset) % tableCount;
                var table = Tables[tIdx];
                EnsureTableRowsLoaded(table);
                if (table.Rows == null || table.Rows.Count == 0) continue;

                // For the first table, continue after the last match; for others start from 0
                int searchFromRow = offset == 0 ? _searchRowIndex : 0;

                for (int i = searchFromRow; i < table.Rows.Count; i++)
                {
                    // After wrapping, stop once we pass the starting point
                    if (tIdx == stopTableIdx && i > stopRowIdx && _searchWrapped)
                    {
                        _searchWrapped = false;
                        StatusMessage = "Search Linear: đã duyệt hết, không tìm thấy thêm \"" + searchTerm + "\"";
                        return;
                    }

                    var row = table.Rows[i];

                    if (IsSearchMatch(row, searchTerm))
                    {
                        _searchTableIndex = tIdx;
                        _searchRowIndex = i;
                        _searchWrapped = false;

                        // Navigate to this result — SelectedRow set after table so DataGrid scrolls to correct row
                        if (SelectedTable != table)
                            SelectedTable = table;
                        SelectedRow = row;

                        // Notify DataGrid to scroll to this row
                        SearchNavigationRequested?.Invoke(table, row);

                        StatusMessage = $"Search Linear: \"{searchTerm}\" → Table {table.Id} ({table.Name}), Row {i + 1}/{table.Rows.Count}";
                        return;
                    }
                }

                // No match in this table — reset row pointer for next table
                _searchRowIndex = 0;
            }

            // One wrap: the walk restarts once from table 0 with the wrapped flag set, so the
            // recursion is at most one level deep.
            if (!_searchWrapped)
            {
                // Wrap around once from the first table
                _searchWrapped = true;
                _searchTableIndex = 0;
                _searchRowIndex = -1;
                PerformSearchLinear(startTableIdx, startRowIdx);
            }
            else
            {
                _searchWrapped = false;
                StatusMessage = "Search Linear: không tìm thấy \"" + searchTerm + "\"";
            }
        }

        /// <summary>Search Results mode: show ONLY records whose ID or Name matches the search term, across all tables</summary>
        private void PerformSearchResults()
        {
            if (string.IsNullOrWhiteSpace(SearchText) || Tables.Count == 0) return;

            var searchTerm = SearchText.Trim();

            // Save pre-search table for Clear restoration (only when entering search mode fresh)
            if (!_isShowingSearchResults)
                _preSearchTable = SelectedTable;

            // Collect ALL matching rows
            var allMatches = new List<Dictionary<string, object?>>();
            // Results are gathered starting from the selected table and going round, so its
            // matches appear first.
            int startTableIdx = SelectedTable != null ? Tables.IndexOf(SelectedTable) : 0;
            if (startTableIdx < 0) startTableIdx = 0;

            for (int offset = 0; offset < Tables.Count; offset++)
            {
                int tIdx = (startTableIdx + offset) % Tables.Count;
                var table = Tables[tIdx];
                EnsureTableRowsLoaded(table); // Ensure loaded from file/cache before searching
                if (table.Rows == null || table.Rows.Count == 0) continue;

                foreach (var row in table.Rows)
                {
                    if (IsSearchMatch(row, searchTerm))
                    {
                        // Each result is a new dictionary that points back to the source table and
                        // row; underscore keys are never shown as editable fields.
                        var enriched = new Dictionary<string, object?>
                        {
                            ["ID"] = row.TryGetValue("ID", out var id) ? id : null,
                            ["Name"] = row.TryGetValue("Name", out var name) ? name : null,
                            ["_SourceTable"] = table,
                            ["_TableName"] = $"[{table.Id}] {table.Name}",
                            ["_OriginalRow"] = row
                        };
                        allMatches.Add(enriched);
                    }
                }
            }

            // Show ONLY matching rows (flat list — no table header rows)
            _isShowingSearchResults = true;
            CurrentRows.Clear();
            foreach (var r in allMatches) CurrentRows.Add(r);
            SelectedRow = null; // Don't auto-select first row
            StatusMessage = $"Search Results: \"{searchTerm}\" — {allMatches.Count} kết quả trong {Tables.Count} bảng";
        }

        /// <summary>Navigate to the source table when user selects a search result row</summary>
        public void NavigateToSearchResult(Dictionary<string, object?> resultRow)
        {
            if (!resultRow.TryGetValue("_SourceTable", out var srcObj) || srcObj is not ElementTable sourceTable) return;
            if (!resultRow.TryGetValue("_OriginalRow", out var origObj) || origObj is not Dictionary<string, object?> origRow) return;

            // Switch table and select the original row
            if (SelectedTable != sourceTable)
                SelectedTable = sourceTable;

            SelectedRow = origRow;
            // Leaves the search view without restoring _preSearchTable; the navigated table stays
            // selected.
            _isShowingSearchResults = false;

            // Notify DataGrid to scroll to this row
            SearchNavigationRequested?.Invoke(sourceTable, origRow);

            StatusMessage = $"Navigated to record ID {resultRow["ID"]} in {sourceTable.Name}";
        }

        [RelayCommand]
        private void ClearSearch()
        {
            SearchText = "";
            _lastSearchTerm = "";
            _searchTableIndex = -1;
            _searchRowIndex = -1;
            _searchWrapped = false;

            if (_isShowingSearchResults)
            {
                _isShowingSearchResults = false;
                if (_preSearchTable != null)
                {
                    // Force re-selection to trigger reload and row display update
                    var restoreTable = _preSearchTable;
                    // Setting null first forces a change notification, because setting the same
                    // table again would not raise OnSelectedTableChanged.
                    SelectedTable = null;
                    SelectedTable = restoreTable;
                }
                _preSearchTable = null;
            }
            StatusMessage = "Search cleared";
        }

        /// <summary>
        /// Debounce tick — applies the queued search text after user stops typing for 300ms.
        /// Uses WPF DispatcherTimer so it's safe to touch UI properties.
        /// </summary>
        private void SearchDebounceTimer_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped in its own tick, so each burst of typing applies the text only
            // once.
            _searchDebounceTimer.Stop();
            // Apply the text queued by QueueSearch
            SearchText = _pendingSearchText;
        }

        /// <summary>
        /// Set search text with debounce — waits 300ms after last keypress before applying it.
        /// Called by TextBox TextChanged handler.
        /// </summary>
        public void QueueSearch(string searchText)
        {
            _pendingSearchText = searchText;
            // Stop followed by Start restarts the 300ms wait, so only the last keystroke's text is
            // applied.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        /// <summary>
        /// Write the current time (local time expressed as Unix seconds) into header bytes 4-7.
        /// </summary>
        private void UpdateElementsDataHeaderTimestampLocal(string filePath)
        {
            var now = DateTimeOffset.Now;
            // Subtracts the local UTC offset from Unix seconds so the stored value reads as local
            // wall time once the game adds its time zone back. At UTC+7, 3600 Unix seconds are
            // stored as 3600 - 25200 = -21600.
            long timestamp = now.ToUnixTimeSeconds() - (long)now.Offset.TotalSeconds;
            // The header slot holds a 32-bit int, so the value is clamped to the int range before
            // the cast instead of being allowed to wrap.
            if (timestamp > int.MaxValue) timestamp = int.MaxValue;
            if (timestamp < int.MinValue) timestamp = int.MinValue;

            // Opens the file in place with write access and FileShare.Read, so other readers keep
            // working while only the four header bytes are overwritten and the record data stays
            // untouched.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.Read);
            // The timestamp lives at bytes 4-7; bytes 0-3 hold the version read by
            // ReadVersionFromDataHeader and must not be changed.
            fs.Seek(4, SeekOrigin.Begin);
            using var writer = new BinaryWriter(fs);
            writer.Write((int)timestamp);
        }

        /// <summary>
        /// Reduce a no longer selected row to its list data (ID, Name) to free memory.
        /// Dirty records are kept in full.
        /// </summary>
        private void EvictRowData(Dictionary<string, object?> row, int tableId)
        {
            try
            {
                // Rows without an ID cannot be checked for dirtiness or reloaded later, so they
                // are left intact.
                if (!row.TryGetValue("ID", out var idObj) || idObj == null) return;
                // Convert.ToInt32 throws here for a long above the int range; the catch below then
                // leaves the row intact.
                int recordId = Convert.ToInt32(idObj);

                // Edited records are kept in full; once cut down to ID and Name, their unsaved
                // values would only come back from the cache.
                if (tableId > 0 && _versionCacheManager.IsRecordDirty(tableId, recordId))
                {
                    Debug.WriteLine($"⚡ Skip evict dirty record {recordId} (table {tableId})");
                    return;
                }

                // Already evicted
                if (row.TryGetValue("_ListOnly", out var listOnlyObj) && listOnlyObj is bool listOnly && listOnly) return;

                int fieldCount = row.Count;
                string name = row.TryGetValue("Name", out var nameObj) && nameObj != null ? nameObj.ToString() ?? "" : "";
                row.TryGetValue("_RawData", out var rawData);
                // Clears in place rather than swapping in a new dictionary, so all collections
                // that hold this row see the reduced form.
                row.Clear();
                row["ID"] = idObj;
                row["Name"] = name;
                // This marker tells OnSelectedRowChanged that the row must be reloaded in full the
                // next time it is selected.
                row["_ListOnly"] = true;
                // The original bytes stay: a save that rewrites the table writes this row from them.
                if (rawData != null) row["_RawData"] = rawData;
                Debug.WriteLine($"♻\uFE0F Evicted record {recordId} from RAM ({fieldCount} → {row.Count} fields)");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("⚠\uFE0F Error evicting row: " + ex.Message);
            }
        }

        // ==================== SEARCH HELPERS ====================

        /// <summary>
        /// Ensure table ID and Name columns are loaded from file. Triggers on-demand loading if needed.
        /// </summary>
        private void EnsureTableRowsLoaded(ElementTable table)
        {
            if ((table.Rows == null || table.Rows.Count == 0) && !table.IsDataLoaded && !string.IsNullOrEmpty(DataPath))
            {
                try
                {
                    _dataReader.LoadTableFieldsSelectively(table, DataPath, new List<string> { "ID", "Name" });
                }
                catch { /* silent - table will just be empty */ }
            }
        }

        /// <summary>
        /// Check if row ID or Name contains the search term (case-insensitive).
        /// Checks loaded values in the row dictionary.
        /// </summary>
        private static bool IsSearchMatch(Dictionary<string, object?> row, string term)
        {
            // Check ID (string or int)
            if (row.TryGetValue("ID", out var idObj) && idObj != null)
            {
                string idStr = idObj.ToString() ?? "";
                if (idStr.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Check Name (string)
            if (row.TryGetValue("Name", out var nameObj) && nameObj != null)
            {
                string nameStr = nameObj.ToString() ?? "";
                if (nameStr.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        // Search Results mode tracking
        private bool _isShowingSearchResults = false;
        private ElementTable? _preSearchTable = null;

        // ==================== REPLACE ====================
        
        [RelayCommand]
        private void OpenReplaceDialog()
        {
            if (!IsDataLoaded)
                return;

            var dialog = new ReplaceDialog(Tables.ToList(), SelectedTable);
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        // ==================== EXPORT / IMPORT Localization Strings ====================

        [RelayCommand]
        private void OpenExportImportStringsDialog()
        {
            // Must have data loaded to extract strings
            if (!IsDataLoaded || Tables.Count == 0)
            {
                MessageBox.Show("Chưa có dữ liệu. Hãy mở file elements.data trước.",
                    "Export/Import Strings", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new ExportImportStringsDialog(Tables.ToList(), DataPath);
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        [RelayCommand]
        private void OpenReplaceCrossVersionDialog()
        {
            if (!IsDataLoaded)
                return;

            var dialog = new ReplaceCrossVersionDialog(Tables.ToList(), DataPath, ConfigPath);
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        [RelayCommand]
        private void OpenReplaceDataFromFileDialog()
        {
            if (!IsDataLoaded)
                return;

            var dialog = new ReplaceDataFromFileDialog(Tables.ToList(), DataPath);
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Tells the save about a record a dialog changed: marks it dirty, writes it to the cache
        /// (and the item cache) and flags unsaved changes.
        /// </summary>
        public void MarkRecordChanged(ElementTable table, Dictionary<string, object?> row)
        {
            if (string.IsNullOrEmpty(DataPath) || !row.TryGetValue("ID", out var idObj) || idObj == null)
                return;

            // A list-only row takes its other fields from the cache, where unsaved edits are, or
            // its own bytes, so the cache holds the whole record.
            if (_versionCacheManager.CompleteListOnlyRow(table, row, DataPath) is { } fullRow)
                foreach (var kvp in fullRow) row[kvp.Key] = kvp.Value;
            _versionCacheManager.MarkRecordDirty(table.Id, ConvertToRecordId(idObj));
            _versionCacheManager.UpdateRecordInCache(table, row, DataPath);
            _itemCacheManager.UpdateItem(table, row, DataPath);
            HasUnsavedChanges = true;
        }

        // ==================== IMPORT TEXT FILES ====================

        /// <summary>
        /// Every record the dialog parsed becomes a new record of the selected table.
        /// </summary>
        [RelayCommand]
        private void OpenImportDataDialog()
        {
            if (!IsDataLoaded || SelectedTable == null)
                return;

            var dialog = new ImportDataDialog(SelectedTable);
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            if (dialog.ShowDialog() != true)
                return;

            var parser = new TextImportParser();
            int added = 0, skipped = 0;
            foreach (var data in dialog.ImportedDataList)
            {
                if (parser.ValidateRequiredFields(data, SelectedTable).Count > 0)
                {
                    skipped++;
                    continue;
                }
                parser.FillDefaultValues(data, SelectedTable);
                if (AddOrReplaceImportedRecord(data, ConvertToRecordId(data["ID"]), askOnCollision: false) != null)
                    added++;
            }

            StatusMessage = $"Đã import {added} record vào {SelectedTable.Name}";
            MessageBox.Show($"Đã import {added} record mới vào bảng {SelectedTable.Name}." +
                (skipped > 0 ? $"\nBỏ qua {skipped} record không có ID." : ""),
                "Import Data", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Imports one template file (.datatemplate or .txt) after the user confirms its ID and Name.
        /// </summary>
        [RelayCommand]
        private void OpenImportTemplateDialog()
        {
            if (!IsDataLoaded || SelectedTable == null)
                return;

            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Data Template (*.datatemplate;*.txt)|*.datatemplate;*.txt|All Files (*.*)|*.*"
            };
            if (openDialog.ShowDialog() != true)
                return;

            try
            {
                var parser = new TextImportParser();
                var data = parser.ParseTextFile(openDialog.FileName, SelectedTable);
                // 0 means the file names no table
                if (parser.LastImportedTableId != 0 && parser.LastImportedTableId != SelectedTable.Id)
                {
                    MessageBox.Show($"Mẫu dữ liệu này thuộc về Table {parser.LastImportedTableId}, không thể import vào Table {SelectedTable.Id}.", "Lỗi Import", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var dialog = new ImportTemplateDialog(data, parser.LastImportedElementsVersion, SelectedTable.Id, SelectedTable.Name);
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                if (dialog.ShowDialog() != true)
                    return;

                parser.FillDefaultValues(dialog.ImportedData, SelectedTable);
                int? finalId = AddOrReplaceImportedRecord(dialog.ImportedData, ConvertToRecordId(dialog.ImportedData["ID"]), askOnCollision: true);
                if (finalId != null)
                    MessageBox.Show($"Import thành công record với ID: {finalId}!", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("File format is invalid or corrupted. Error: " + ex.Message, "Lỗi Import", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void OpenLotteryEdit()
        {
            MessageBox.Show("Tính năng Lottery Edit đang phát triển.", "Coming Soon", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ==================== LOAD DATA ====================

        [RelayCommand]
        private async Task LoadData()
        {
            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Elements Data (*.data)|*.data|All Files (*.*)|*.*",
                    Title = "Select elements.data"
                };
                if (openDialog.ShowDialog() != true)
                    return;

                string selectedDataPath = openDialog.FileName;
                string resolvedConfigPath = await ResolveConfigPathAsync(selectedDataPath);
                if (string.IsNullOrWhiteSpace(resolvedConfigPath) || !File.Exists(resolvedConfigPath))
                {
                    MessageBox.Show("Không tìm thấy file config (.cfg) tương ứng.", "Load Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // RESET: Create new VersionCacheManager and ItemCacheManager for new data
                var instanceId = $"instance_{Guid.NewGuid():N}";
                _versionCacheManager = new VersionCacheManager(_dataReader, "cache", instanceId);
                _itemCacheManager = new ItemCacheManager(instanceId);
                Converters.ItemIdToNameConverter.SetCacheManager(_itemCacheManager);
                Converters.ItemIdToNameWithTableConverter.SetCacheManager(_itemCacheManager);
                Converters.NpcEssenceIdToNameConverter.SetCacheManager(_itemCacheManager);
                Converters.RecipeIdToNameConverter.SetCacheManager(_itemCacheManager);
                Converters.RecipeTypeToNameConverter.SetCacheManager(_itemCacheManager);
                ItemIdToImageConverter.SetCacheManager(_itemCacheManager);

                StatusMessage = "Đang parse config...";
                // Tables are registered for cross-table lookup before rows load, so the converters
                // can resolve names as soon as the grid draws.
                var parsedTables = _configParser.ParseConfig(resolvedConfigPath);

                // Register tables for cross-table name lookup (ID, Value, NameTxt → Name)
                TableReferenceManager.Instance.RegisterTables(parsedTables);

                StatusMessage = "Đang đọc metadata từ elements.data...";
                _dataReader.LoadData(parsedTables, selectedDataPath);

                Tables = new ObservableCollection<ElementTable>(parsedTables);
                VisibleTables = new ObservableCollection<ElementTable>(parsedTables);

                ConfigPath = resolvedConfigPath;
                DataPath = selectedDataPath;
                IsDataLoaded = true;
                HasUnsavedChanges = false;

                // Read version and last-modified from elements.data for status bar display
                try
                {
                    int ver = ReadVersionFromDataHeader(selectedDataPath);
                    DataFileVersion = $"v{ver}";
                    var fi = new System.IO.FileInfo(selectedDataPath);
                    DataFileLastModified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch { DataFileVersion = "?"; DataFileLastModified = "?"; }

                // Lock the data file for this instance
                _fileLockManager.ReleaseLock(); // Release any previous lock first
                _fileLockManager.TryAcquireLock(DataPath, _versionCacheManager.InstanceId);

                // Load the persisted item cache.
                // Builds only if nothing cached for this data file.
                _itemCacheManager.LoadCache(DataPath);
                // The full item cache is built only when nothing was persisted for this file; the
                // table 19 build runs on a worker thread and is not awaited.
                if (_itemCacheManager.GetCacheSize() == 0)
                {
                    StatusMessage = "Đang xây dựng item cache...";
                    _itemCacheManager.BuildFullCache(Tables.ToList(), DataPath, msg => StatusMessage = msg);
                    // Run Table 19 cache build in background (non-blocking)
                    _ = Task.Run(() => _itemCacheManager.BuildTable19Cache(Tables.ToList(), DataPath, _versionCacheManager));
                }

                // Select first table
                SelectedTable = Tables.FirstOrDefault();

                StatusMessage = $"Đã load dữ liệu: {Path.GetFileName(DataPath)}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Load data failed";
                MessageBox.Show($"Lỗi khi load data:\n{ex.Message}",
                    "Load Data", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        // ==================== SAVE DATA ====================

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void SaveData()
        {
            if (!IsDataLoaded || string.IsNullOrWhiteSpace(DataPath) || Tables.Count == 0)
            {
                MessageBox.Show("Chưa có dữ liệu để lưu.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Tạo backup trước khi ghi
                var directory = Path.GetDirectoryName(DataPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    var backupDir = Path.Combine(directory, "backup");
                    if (!Directory.Exists(backupDir))
                    {
                        Directory.CreateDirectory(backupDir);
                    }
                    
                    var fileName = Path.GetFileNameWithoutExtension(DataPath);
                    var extension = Path.GetExtension(DataPath);
                    var timestamp = DateTime.Now.ToString("dd-MM-yyyy HHmm");
                    var backupFileName = fileName + "_" + timestamp + extension;
                    var backupPath = Path.Combine(backupDir, backupFileName);
                    
                    try
                    {
                        // A failed backup is only logged and the save goes on.
                        File.Copy(DataPath, backupPath, true);
                        System.Diagnostics.Debug.WriteLine("Created backup at: " + backupPath);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("Failed to create backup: " + ex.Message);
                    }
                }

                // Only dirty records are written; the whole file is not regenerated.
                var success = _versionCacheManager.SaveDirtyRecordsToDataFile(DataPath, Tables.ToList(), msg => StatusMessage = msg);
                if (!success)
                {
                    MessageBox.Show("Lưu dữ liệu thất bại.", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The timestamp is written after the records, so a failed record save leaves the
                // header unchanged.
                if (IsUnixTimeSaveMode)
                    UpdateElementsDataHeaderTimestampLocal(DataPath);

                HasUnsavedChanges = false;
                StatusMessage = $"Đã lưu: {Path.GetFileName(DataPath)}";
            }
            catch (Exception ex)
            {
                StatusMessage = "Save failed";
                MessageBox.Show($"Lỗi khi lưu dữ liệu:\n{ex.Message}",
                    "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void SaveAsData()
        {
            if (!IsDataLoaded || string.IsNullOrWhiteSpace(DataPath) || Tables.Count == 0)
            {
                MessageBox.Show("Chưa có dữ liệu để lưu.", "Save As", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Elements Data (*.data)|*.data|All Files (*.*)|*.*",
                Title = "Save elements.data as",
                FileName = Path.GetFileName(DataPath)
            };

            if (saveDialog.ShowDialog() != true) return;

            string newPath = saveDialog.FileName;

            try
            {
                // Copies the current file first so the new path starts as a full copy and only
                // dirty records need patching; the same file needs no copy.
                if (!string.Equals(Path.GetFullPath(DataPath), Path.GetFullPath(newPath), StringComparison.OrdinalIgnoreCase))
                    File.Copy(DataPath, newPath, true);

                var success = _versionCacheManager.SaveDirtyRecordsToDataFile(newPath, Tables.ToList(), msg => StatusMessage = msg);
                if (!success)
                {
                    MessageBox.Show("Save As thất bại.", "Save As", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (IsUnixTimeSaveMode)
                    UpdateElementsDataHeaderTimestampLocal(newPath);
                // The lock and DataPath move to the new file only after the write succeeds.
                _fileLockManager.ReleaseLock();
                _fileLockManager.TryAcquireLock(newPath, _versionCacheManager.InstanceId);
                DataPath = newPath;
                HasUnsavedChanges = false;
                StatusMessage = $"Đã lưu file mới: {Path.GetFileName(newPath)}";
            }
            catch (Exception ex)
            {
                StatusMessage = "Save As failed";
                MessageBox.Show($"Lỗi khi Save As:\n{ex.Message}",
                    "Save As", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Download config matching the data file version, or ask user for manual config file.
        /// </summary>
        private async Task<string> ResolveConfigPathAsync(string dataFilePath)
        {
            try
            {
                int versionNumber = ReadVersionFromDataHeader(dataFilePath);
                if (versionNumber > 0)
                {
                    var cfgPath = await ConfigRepository.DownloadConfigForVersionAsync(versionNumber, _versionCacheManager.InstanceId);
                    if (!string.IsNullOrWhiteSpace(cfgPath) && File.Exists(cfgPath))
                        return cfgPath;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ResolveConfigPathAsync download failed: {ex.Message}");
            }

            // If no config file download, ask user to select manually
            var cfgDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Config (*.cfg)|*.cfg|All Files (*.*)|*.*",
                Title = "Select config file (.cfg)"
            };
            return cfgDialog.ShowDialog() == true ? cfgDialog.FileName : string.Empty;
        }

        private static int ReadVersionFromDataHeader(string dataFilePath)
        {
            using var fs = new FileStream(dataFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(fs);
            int versionBytes = reader.ReadInt32();
            // Only the low byte of the first header int is returned as the version; higher bytes
            // are masked off, so a header int of 0x0102 gives 2.
            return versionBytes & 0xFF;
        }

        // ==================== ROW PROPERTY MANAGEMENT ====================

        private void UpdateSelectedRowProperties()
        {
            var sw = Stopwatch.StartNew();
            var t1 = Stopwatch.StartNew();

            // Old properties are unhooked and disposed before the list is cleared, so stale
            // editors cannot fire changes into the new row.
            foreach (var prop in SelectedRowProperties)
            {
                prop.PropertyValueChanged -= OnPropertyValueChanged;
                prop.Dispose();
            }

            t1.Stop();
            var t2 = Stopwatch.StartNew();

            SelectedRowProperties.Clear();
            VisibleProperties.Clear();

            t2.Stop();

            if (SelectedRow != null)
            {
                var t3 = Stopwatch.StartNew();
                foreach (var kvp in SelectedRow)
                {
                    // Keys starting with an underscore are internal markers and are not shown in
                    // the editor.
                    if (!kvp.Key.StartsWith("_"))
                    {
                        // Convert near-zero float values to exact 0 to avoid scientific notation display
                        // e.g. 9E-44 → 0, 1.4E-44 → 0 (loot rate fields)
                        object? displayValue = kvp.Value;
                        // Float values below 1e-5 in magnitude are shown as exactly 0; only the
                        // displayed value changes, not the stored one.
                        if (displayValue is float floatVal && Math.Abs(floatVal) < 1e-5f)
                        {
                            displayValue = 0f;
                        }

                        var property = new EditableProperty(kvp.Key, displayValue, SelectedRow);
                        
                        // Set table name for field mapping lookup
                        if (SelectedTable != null)
                        {
                            property.TableName = SelectedTable.TableName;
                            property.SourceTableId = SelectedTable.Id;

                            // Show name label only for fields that have a field mapping
                            property.ShowLookupName = TableReferenceManager.Instance.HasFieldMapping(SelectedTable.Id, kvp.Key);
                        }
                        
                        // Set field type and max length for validation
                        if (SelectedTable != null)
                        {
                            var fieldDef = SelectedTable.Fields?.ToList().FirstOrDefault(f => f.Name == kvp.Key);
                            if (fieldDef != null)
                            {
                                property.FieldType = fieldDef.DataType;
                                if (fieldDef.DataType.ToLower().StartsWith("wstring:"))
                                {
                                    var parts = fieldDef.DataType.Split(':');
                                    if (parts.Length == 2 && int.TryParse(parts[1], out int sizeInBytes))
                                    {
                                        // UTF-16 chars = 2 bytes each, minus 2 bytes for null terminator
                                        property.MaxLength = Math.Max(1, (sizeInBytes - 2) / 2);
                                        System.Diagnostics.Debug.WriteLine($"[Validation] Field {fieldDef.Name}: {sizeInBytes}bytes -> {property.MaxLength}chars");
                                    }
                                }
                            }
                        }

                        property.PropertyValueChanged += OnPropertyValueChanged;
                        SelectedRowProperties.Add(property);
                    }
                }
                t3.Stop();

                // Update read-only state for drop rate fields if this is table 19
                if (SelectedTable?.Id == 19)
                {
                    UpdateDropRateFieldsLockState();
                }

                var t4 = Stopwatch.StartNew();
                
                // Only add fields based on Full Load mode setting
                if (IsFullLoadMode)
                {
                    // Full Load Mode: add all fields to VisibleProperties
                    foreach (var prop in SelectedRowProperties)
                        VisibleProperties.Add(prop);
                }
                else
                {
                    // Pagination Mode: only add up to LoadMoreCount (50) fields
                    LoadMoreProperties();
                }
                
                t4.Stop();
            }

            // The collection is refilled in place, which raises no change of the property itself;
            // the window hooks the new properties on this notification.
            OnPropertyChanged(nameof(SelectedRowProperties));
            sw.Stop();
        }

        private void OnPropertyValueChanged(string propertyName)
        {
            HasUnsavedChanges = true;
            
            // INCREMENTAL CACHE UPDATE: If we have a selected table and row, update cache immediately
            // This ensures cache stays current without full table reloads
            if (SelectedTable != null && SelectedRow != null && !string.IsNullOrEmpty(DataPath))
            {
                try
                {
                    // Mark record as dirty so it gets saved to elements.data later
                    if (SelectedRow.TryGetValue("ID", out var idObj) && idObj != null)
                    {
                        // Throws OverflowException for a long ID above the int range; the catch
                        // below only logs it, so that edit is not marked dirty.
                        int recordId = ConvertToRecordId(idObj);
                        _versionCacheManager.MarkRecordDirty(SelectedTable.Id, recordId);
                    }

                    // Update version cache
                    _versionCacheManager.UpdateRecordInCache(SelectedTable, SelectedRow, DataPath);
                    
                    // Also update item cache if this is an items table (maintains ItemCacheManager consistency)
                    if (_itemCacheManager.IsItemTable(SelectedTable))
                        _itemCacheManager.UpdateItem(SelectedTable, SelectedRow, DataPath);

                    // Notify UI that row content changed so it can reload details
                    RowPropertyChanged?.Invoke(propertyName);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"OnPropertyValueChanged error: {ex.Message}");
                }
            }
        }

        public event Action<string>? RowPropertyChanged;
        
        /// <summary>
        /// Update the current row display.
        /// Shows all rows of the selected table.
        /// </summary>
        private void UpdateRowsDisplay()
        {
            CurrentRows.Clear();
            if (_allRows.Count == 0) return;
            for (int i = 0; i < _allRows.Count; i++)
                CurrentRows.Add(_allRows[i]);
        }

        
        /// <summary>
        /// Load more properties(50 fields at a time).
        /// Only used when IsFullLoadMode = false.
        /// </summary>
        public void LoadMoreProperties()
        {
            if (SelectedRowProperties.Count == 0) return;
            
            var currentCount = VisibleProperties.Count;
            var remaining = SelectedRowProperties.Count - currentCount;
            var toLoad = Math.Min(LoadMoreCount, remaining);
            
            // Adds the next batch after what is already visible, for example fields 50-99 on the
            // second call, stopping at the total.
            for (int i = currentCount; i < currentCount + toLoad; i++)
            {
                VisibleProperties.Add(SelectedRowProperties[i]);
            }
        }

        /// <summary>
        /// Hook for locking drop rate fields in Table 19; currently does nothing.
        /// </summary>
        private void UpdateDropRateFieldsLockState()
        {
        }

        private void UpdateWebPreview()
        {
            if (SelectedRow == null)
            {
                WebPreviewText = "Select an item to see preview...";
                return;
            }

            var tableId = SelectedRow.TryGetValue("ID", out var idObj) ? idObj?.ToString() : "";
            var name = SelectedRow.TryGetValue("Name", out var nameObj) ? nameObj?.ToString() : "";
            
            WebPreviewText = string.IsNullOrWhiteSpace(name) ? $"ID: {tableId}" : $"ID: {tableId} - {name}";
        }

        // ==================== ROW-LEVEL OPERATIONS ====================

        [RelayCommand]
        private void CloneSelectedRow()
        {
            if (SelectedRow == null || SelectedTable == null) return;

            // Create a copy of the row
            var newRow = new Dictionary<string, object?>();
            foreach (var kvp in SelectedRow)
            {
                // A shallow copy: the clone shares any reference values with the source row.
                newRow[kvp.Key] = kvp.Value;
            }

            // Auto-increment ID if possible
            int nextId = 1;
            if (SelectedTable.Rows.Count > 0)
            {
                // The new ID is the highest existing ID plus 1; when a row's ID is missing it
                // counts as 0, so if no rows have an ID the result is 1.
                nextId = SelectedTable.Rows.Max(r => 
                {
                    if (r.TryGetValue("ID", out var v) && v != null)
                        return ConvertToRecordId(v);
                    return 0;
                }) + 1;
            }
            newRow["ID"] = nextId;

            // Add to all row stores
            SelectedTable.Rows.Add(newRow);
            _allRows.Add(newRow);
            CurrentRows.Add(newRow);

            // Mark as new for cache
            if (!string.IsNullOrEmpty(DataPath))
            {
                _versionCacheManager.UpdateRecordInCache(SelectedTable, newRow, DataPath);
                // Clones are marked dirty so the next save writes them; without this they would
                // exist only in memory and the cache.
                _versionCacheManager.MarkRecordDirty(SelectedTable.Id, nextId);
            }

            HasUnsavedChanges = true;
            
            // Select the new clone
            SelectedRow = newRow;
        }

        [RelayCommand]
        private void DeleteRow()
        {
            if (SelectedRow == null || SelectedTable == null) return;

            var rowToRemove = SelectedRow;
            
            // The row is removed from all three collections on its own, since each holds its own
            // reference list.
            if (SelectedTable.Rows.Contains(rowToRemove))
            {
                SelectedTable.Rows.Remove(rowToRemove);
                // Rows after it shift up, so the save rewrites the table even when a clone or
                // import has brought the row count back to where it was.
                SelectedTable.HasStructureChange = true;
            }
            
            if (_allRows.Contains(rowToRemove))
                _allRows.Remove(rowToRemove);

            if (CurrentRows.Contains(rowToRemove))
                CurrentRows.Remove(rowToRemove);

            // Mark as deleted for cache
            if (rowToRemove.TryGetValue("ID", out var idObj) && idObj != null)
            {
                int recordId = ConvertToRecordId(idObj);
                if (!string.IsNullOrEmpty(DataPath))
                    _versionCacheManager.DeleteRecordFromCache(SelectedTable.Id, recordId, DataPath);
            }

            HasUnsavedChanges = true;
            SelectedRow = null;
        }

        /// <summary>
        /// Puts a row's refreshed copy where the old instance stood in the table's rows, _allRows
        /// and CurrentRows, so delete, move, clone and save act on the instance the list shows.
        /// </summary>
        public void ReplaceRow(Dictionary<string, object?> oldRow, Dictionary<string, object?> newRow)
        {
            int index = SelectedTable?.Rows.IndexOf(oldRow) ?? -1;
            if (index >= 0) SelectedTable!.Rows[index] = newRow;
            index = _allRows.IndexOf(oldRow);
            if (index >= 0) _allRows[index] = newRow;
            index = CurrentRows.IndexOf(oldRow);
            if (index >= 0) CurrentRows[index] = newRow;
        }

        [RelayCommand]
        private void MoveRowToTop()
        {
            if (SelectedRow == null || SelectedTable == null) return;

            var row = SelectedRow;
            
            // Physically move in source table
            if (SelectedTable.Rows.Contains(row))
            {
                SelectedTable.Rows.Remove(row);
                SelectedTable.Rows.Insert(0, row);
                // The row count is unchanged, so only this flag makes the save rewrite the table.
                SelectedTable.HasStructureChange = true;
            }
            
            // Move in _allRows
            if (_allRows.Contains(row))
            {
                _allRows.Remove(row);
                _allRows.Insert(0, row);
            }

            // Move in CurrentRows
            if (CurrentRows.Contains(row))
            {
                CurrentRows.Remove(row);
                CurrentRows.Insert(0, row);
            }

            HasUnsavedChanges = true;
        }

        [RelayCommand]
        private void MoveRowToBottom()
        {
            if (SelectedRow == null || SelectedTable == null) return;

            var row = SelectedRow;
            
            // Physically move in source table
            if (SelectedTable.Rows.Contains(row))
            {
                SelectedTable.Rows.Remove(row);
                SelectedTable.Rows.Add(row);
                SelectedTable.HasStructureChange = true;
            }

            // Move in _allRows
            if (_allRows.Contains(row))
            {
                _allRows.Remove(row);
                _allRows.Add(row);
            }

            // Move in CurrentRows
            if (CurrentRows.Contains(row))
            {
                CurrentRows.Remove(row);
                CurrentRows.Add(row);
            }

            HasUnsavedChanges = true;
        }

        [RelayCommand]
        private void ExportSelectedRecord()
        {
            if (SelectedRow == null) return;

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Data File (*.data)|*.data",
                FileName = $"Template_{SelectedRow["ID"]}.data"
            };

            if (saveDialog.ShowDialog() == true)
            {
                // Export as Base64 JSON
                var template = new Dictionary<string, object?>(SelectedRow);
                // The source table id goes into the template so an import into a different table
                // can be refused.
                template["_TemplateTableId"] = SelectedTable?.Id ?? -1; // Track origin
                
                string json = System.Text.Json.JsonSerializer.Serialize(template);
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                string base64 = Convert.ToBase64String(bytes);
                
                File.WriteAllText(saveDialog.FileName, base64);
            }
        }

        [RelayCommand]
        private void ImportDataTemplate()
        {
            if (SelectedTable == null) return;

            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Data File (*.data)|*.data"
            };

            if (openDialog.ShowDialog() == true)
            {
                try
                {
                    string content = File.ReadAllText(openDialog.FileName).Trim();
                    string json = "";

                    // Check if plain json or base64
                    if (content.StartsWith("{"))
                    {
                        json = content;
                    }
                    else
                    {
                        var bytes = Convert.FromBase64String(content);
                        json = System.Text.Encoding.UTF8.GetString(bytes);
                    }

                    var importData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(json);

                    if (importData != null)
                    {
                        // 1. Check if originally from same table (optional but good for integrity checking)
                        if (importData.TryGetValue("_TemplateTableId", out var sourceTableObj) && sourceTableObj != null)
                        {
                            int sourceId;
                            if (sourceTableObj is System.Text.Json.JsonElement element && element.ValueKind == System.Text.Json.JsonValueKind.Number)
                                sourceId = element.GetInt32();
                            else
                                int.TryParse(sourceTableObj.ToString(), out sourceId);

                            // A template with no table id skips this check and imports into any
                            // table.
                            if (sourceId != SelectedTable.Id)
                            {
                                MessageBox.Show($"Mẫu dữ liệu này thuộc về Table {sourceId}, không thể import vào Table {SelectedTable.Id}.", "Lỗi Import", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }

                        // 2. ID Handling (Mandatory)
                        int importedId = -1;
                        if (importData.TryGetValue("ID", out var idObj) && idObj != null)
                        {
                            if (idObj is System.Text.Json.JsonElement element && element.ValueKind == System.Text.Json.JsonValueKind.Number)
                                importedId = element.GetInt32();
                            else
                                int.TryParse(idObj.ToString(), out importedId);
                        }

                        // A missing or unparsable ID leaves -1 or 0; only negative values are
                        // refused, so a template whose ID fails to parse is imported as ID 0.
                        if (importedId < 0)
                        {
                            MessageBox.Show("Mẫu dữ liệu không chứa ID hợp lệ.", "Lỗi Import", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        int? finalId = AddOrReplaceImportedRecord(importData, importedId, askOnCollision: true);
                        if (finalId == null) return;

                        MessageBox.Show($"Import thành công record với ID: {finalId}!", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("File format is invalid or corrupted. Error: " + ex.Message, "Lỗi Import", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Adds an imported record to the selected table, or, when its ID is taken and the user
        /// answers Yes, replaces that record; a new record whose ID is taken gets the highest ID
        /// plus 1. The record is cached and marked dirty. Returns its ID, or null when cancelled.
        /// </summary>
        private int? AddOrReplaceImportedRecord(Dictionary<string, object?> importData, int importedId, bool askOnCollision)
        {
            if (SelectedTable == null) return null;

            var existingRow = SelectedTable.Rows.FirstOrDefault(r => 
                r.TryGetValue("ID", out var id) && id != null && ConvertToRecordId(id) == importedId);

            int finalId = importedId;
            Dictionary<string, object?> targetRow;

            if (existingRow != null)
            {
                // ID COLLISION: Ask user, or add it as a new record when not asking
                var result = !askOnCollision ? MessageBoxResult.No : MessageBox.Show(
                    $"ID {importedId} đã tồn tại trong bảng này.\n\n" +
                    "Bạn muốn xử lý thế nào?\n" +
                    "[Yes] Thay thế dữ liệu cũ\n" +
                    "[No] Tạo thành bản ghi mới (Tự động cấp ID mới)",
                    "Trùng lặp ID", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Cancel) return null;

                if (result == MessageBoxResult.Yes)
                {
                    targetRow = existingRow;
                }
                else
                {
                    // Assign new ID
                    finalId = 1;
                    if (SelectedTable.Rows.Count > 0)
                    {
                        // The new ID is the highest ID plus 1, the same rule as
                        // cloning.
                        finalId = SelectedTable.Rows.Max(r => 
                            r.TryGetValue("ID", out var v) && v != null ? ConvertToRecordId(v) : 0) + 1;
                    }
                    
                    targetRow = new Dictionary<string, object?>();
                    SelectedTable.Rows.Add(targetRow);
                    _allRows.Add(targetRow);
                    CurrentRows.Add(targetRow);
                }
            }
            else
            {
                // No collision, create new row
                targetRow = new Dictionary<string, object?>();
                SelectedTable.Rows.Add(targetRow);
                _allRows.Add(targetRow);
                CurrentRows.Add(targetRow);
            }

            // 3. Apply values from template (except internal/temp keys)
            targetRow["ID"] = finalId;
            foreach (var kvp in importData)
            {
                if (kvp.Key == "ID" || kvp.Key == "_TemplateTableId") continue;
                
                // Type-aware conversion from JsonElement
                var field = SelectedTable.Fields.FirstOrDefault(f => f.Name == kvp.Key);
                // Values are converted to the config's field type so the saved record
                // keeps its binary types; if the conversion throws, the raw JSON text
                // is stored.
                if (field != null && kvp.Value is System.Text.Json.JsonElement elem)
                {
                    string type = field.DataType.ToLower();
                    object? finalVal = null;

                    try
                    {
                        if (elem.ValueKind == System.Text.Json.JsonValueKind.Null) finalVal = null;
                        else if (type == "int32") finalVal = elem.GetInt32();
                        else if (type == "int64") finalVal = elem.GetInt64();
                        else if (type == "float") finalVal = elem.GetSingle();
                        else if (type == "double") finalVal = elem.GetDouble();
                        else if (type == "int16") finalVal = elem.GetInt16();
                        else if (type == "byte") finalVal = elem.GetByte();
                        else finalVal = elem.GetString();
                    }
                    catch { finalVal = elem.ToString(); }

                    targetRow[kvp.Key] = finalVal;
                }
                else
                {
                    // Keys with no matching field definition keep the raw deserialized
                    // value, usually a JsonElement.
                    targetRow[kvp.Key] = kvp.Value;
                }
            }

            // Refresh UI if selected row was replaced or current row changed
            if (targetRow == SelectedRow)
            {
                // FORCE UI REFRESH: Since dictionary reference is unchanged, DataGrid won't auto-update.
                UpdateSelectedRowProperties();
                OnPropertyValueChanged("Name"); // Ensure title updates
            }
            else
            {
                SelectedRow = targetRow;
            }

            HasUnsavedChanges = true;
            if (!string.IsNullOrEmpty(DataPath))
            {
                // This runs after OnPropertyValueChanged above, so a replaced record
                // is marked dirty and cached again; doing it twice is harmless.
                _versionCacheManager.MarkRecordDirty(SelectedTable.Id, finalId);
                _versionCacheManager.UpdateRecordInCache(SelectedTable, targetRow, DataPath);
            }

            return finalId;
        }

        // ==================== CLEANUP ====================
        
        public void CleanupOnExit()
        {
            try
            {
                // Release file lock if acquired
                _fileLockManager.ReleaseLock();
                
                // Cleanup current instance cache and old instances
                if (!string.IsNullOrEmpty(DataPath))
                {
                    // Cache cleanup needs DataPath to find this file's storage; the in-memory
                    // caches are cleared either way.
                    _itemCacheManager.CleanupCurrentInstanceCache(DataPath);
                    _itemCacheManager.CleanupOldInstanceCaches(DataPath);
                }
                
                // Clear in-memory caches
                _itemCacheManager.ClearCache();
                _versionCacheManager.ClearDirtyFlags();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CleanupOnExit error: {ex.Message}");
            }
        }

        // ==================== PROPERTY CHANGE HANDLERS ====================

        partial void OnSelectedTableChanged(ElementTable? value)
        {
            var sw = Stopwatch.StartNew();

            if (value != null)
            {
                if (value.Id == 19 && !string.IsNullOrEmpty(DataPath))
                {
                    // Table 19: always reload from cache so edited records are current
                    var reloadWatch = Stopwatch.StartNew();
                    // The row count is read before the cache load, because the load can replace
                    // Rows with a version that includes added records.
                    int originalCount = value.OriginalRowCount;
                    // Table 19 is reloaded from the cache on every selection; the file is read
                    // only when the cache has nothing and the table was never loaded.
                    if (!_versionCacheManager.LoadTableFromCache(value, DataPath) && !value.IsDataLoaded)
                        _dataReader.LoadTableDataOnDemand(value, DataPath);

                    // Both branches call MarkOriginalRowCount, so it always runs for table 19
                    // after a reload.
                    if (originalCount > 0)
                        value.MarkOriginalRowCount();
                    else if (value.OriginalRowCount == 0)
                        value.MarkOriginalRowCount();

                    reloadWatch.Stop();
                    Debug.WriteLine($"[ViewModel] Table 19 reloaded from SQLite cache: {value.Rows?.Count ?? 0} rows in {reloadWatch.ElapsedMilliseconds}ms");
                }
                else if (!value.IsDataLoaded && !string.IsNullOrEmpty(DataPath))
                {
                    try
                    {
                        IsLoading = true;
                        IsIndeterminateLoading = true;
                        IsOperationLocked = true;
                        OperationLockMessage = "Đang tải danh sách bảng " + value.Name + "...";
                        StatusMessage = "Loading list for " + value.Name + "...";

                        var loadWatch = Stopwatch.StartNew();
                        // Variable-length tables and table 19 load every field through the cache
                        // or the file; fixed-length tables read only ID and Name for the list, and
                        // the other fields load when a row is selected.
                        if (value.IsVariableLengthTable || value.Id == 19)
                        {
                            bool loadedFromCache = _versionCacheManager.LoadTableFromCache(value, DataPath);
                            if (!loadedFromCache)
                                _dataReader.LoadTableDataOnDemand(value, DataPath);
                        }
                        else
                        {
                            // List view only needs ID and Name
                            _dataReader.LoadTableFieldsSelectively(value, DataPath, new List<string> { "ID", "Name" });
                        }
                        loadWatch.Stop();

                        // Records the row count as loaded from the file; later, rows at or beyond
                        // this index are treated as having no file position.
                        value.MarkOriginalRowCount();

                        if (!value.IsVariableLengthTable && _itemCacheManager.IsItemTable(value))
                            _itemCacheManager.UpdateTableCache(value, DataPath);

                        StatusMessage = $"Loaded {value.RowCount} rows (list) in {loadWatch.ElapsedMilliseconds}ms";
                        IsLoading = false;
                        IsOperationLocked = false;
                        OperationLockMessage = "";
                    }
                    catch (Exception ex)
                    {
                        IsLoading = false;
                        IsOperationLocked = false;
                        OperationLockMessage = "";
                        StatusMessage = "Error loading table data: " + ex.Message;
                        MessageBox.Show("Error loading table data: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Returns before _allRows and CurrentRows are rebuilt, so the grid keeps
                        // showing the previous table's rows after a failed load.
                        return;
                    }
                }

                // Copies the rows into a separate list; from here on, add, delete and move must
                // update Rows, _allRows and CurrentRows one by one to keep them in step.
                _allRows = value.Rows?.ToList() ?? new List<Dictionary<string, object?>>();
                // Clears the selection before the rows are swapped, so the previous row is queued
                // for eviction with its own table id.
                SelectedRow = null;
                UpdateRowsDisplay();

                IsNpcSellServiceTable = value.Id == 24;
                IsNpcTradeServiceTable = value.Id == 95;
                IsItemTradeTable = value.Id == 221;
                IsNpcShopPreview = value.Id == 24;
                IsNpcTradePreview = value.Id == 95;
            }
            else
            {
                // The null branch runs, among other cases, when ClearSearch sets the table to null
                // before selecting it again.
                CurrentRows.Clear();
                _allRows.Clear();
                SelectedRowProperties.Clear();
                IsNpcSellServiceTable = false;
                IsNpcTradeServiceTable = false;
                IsItemTradeTable = false;
                IsNpcShopPreview = false;
            }

            sw.Stop();
        }

        partial void OnSelectedRowChanged(Dictionary<string, object?>? value)
        {
            var sw = Stopwatch.StartNew();
            // Captures the previous row and its table id before overwriting them, because the
            // eviction runs later on the dispatcher, by which time both fields already point at
            // the new selection.
            var rowToEvict = _previousSelectedRow;
            var tableIdToEvict = _previousSelectedTableId;
            _previousSelectedRow = value;
            // Stores 0 when no table is selected; EvictRowData skips its dirty check for a table
            // id of 0, so such a row is reduced even if it was edited.
            _previousSelectedTableId = SelectedTable?.Id ?? 0;

            // Row loading and property building are posted at Background priority, so the
            // selection change returns at once and the heavy work runs after pending UI work.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // Free the previously selected row unless everything is kept in memory
                    if (!IsFullLoadMode && rowToEvict != null && !ReferenceEquals(rowToEvict, value))
                    {
                        EvictRowData(rowToEvict, tableIdToEvict);
                    }

                    // Only rows flagged _ListOnly hold just ID and Name and need a full reload.
                    bool isListOnly = value != null && value.TryGetValue("_ListOnly", out var listOnlyObj) && listOnlyObj is bool listOnly && listOnly;
                    bool loadedFromFile = false;
                    bool reloadedFullRow = false;

                    // Row holds only list data: load the full record
                    if (isListOnly && value != null && SelectedTable != null && !string.IsNullOrEmpty(DataPath))
                    {
                        if (value.TryGetValue("ID", out var idObj) && idObj != null)
                        {
                            int recordId = Convert.ToInt32(idObj);
                            int rowIndex = SelectedTable.Rows.IndexOf(value);
                            var fullRow = _versionCacheManager.LoadSingleRecordFromCache(SelectedTable, recordId, DataPath);
                            // Falls back to reading the file only for rows inside the original row
                            // range; rows added later, such as clones or imports, exist only in
                            // the cache and have no file position.
                            if (fullRow == null && rowIndex >= 0 && rowIndex < SelectedTable.OriginalRowCount)
                            {
                                var fileRow = _dataReader.LoadRecordFullData(SelectedTable, rowIndex, DataPath);
                                // After a delete or a move the list index is no longer the file
                                // position; another record's data must not replace this row's.
                                if (fileRow != null && ConvertToRecordId(fileRow.GetValueOrDefault("ID")) == recordId)
                                {
                                    fullRow = fileRow;
                                    loadedFromFile = true;
                                }
                            }
                            // Otherwise (a row shifted by a delete or a move) the row's own bytes
                            // hold the record.
                            fullRow ??= _dataReader.ParseListOnlyRow(SelectedTable, value);

                            if (fullRow != null)
                            {
                                // Fills the existing dictionary instead of replacing it, so every
                                // collection that holds this row reference (table rows, _allRows,
                                // CurrentRows) sees the full data.
                                value.Clear();
                                foreach (var kvp in fullRow)
                                    value[kvp.Key] = kvp.Value;
                                // Sets the flag to false rather than removing it; the key starts
                                // with an underscore, so UpdateSelectedRowProperties still leaves
                                // it out of the editor.
                                value["_ListOnly"] = false;
                                reloadedFullRow = true;
                            }
                        }
                    }

                    if (value != null && SelectedTable != null && !string.IsNullOrEmpty(DataPath))
                    {
                        if (loadedFromFile)
                        {
                            // A record read straight from the file is written into the cache so
                            // the next selection can load it from there.
                            _versionCacheManager.UpdateRecordInCache(SelectedTable, value, DataPath);
                        }
                        else if (value.TryGetValue("ID", out var currentIdObj) && currentIdObj != null)
                        {
                            // Dirty records: sync the UI row with the cached version
                            int currentId = Convert.ToInt32(currentIdObj);
                            // A dirty record's dictionary may have been reduced or changed
                            // elsewhere, so it is refilled from the cache, which holds the latest
                            // edits.
                            if (_versionCacheManager.IsRecordDirty(SelectedTable.Id, currentId))
                            {
                                var cachedRow = _versionCacheManager.LoadRecordFromCache(SelectedTable.Id, currentId, DataPath);
                                if (cachedRow != null)
                                {
                                    value.Clear();
                                    foreach (var kvp in cachedRow)
                                        value[kvp.Key] = kvp.Value;
                                    Debug.WriteLine($"[ViewModel] Synced UI row {currentId} from fresh SQLite cache (record was dirty)");
                                }
                            }
                        }
                    }

                    var stepWatch = Stopwatch.StartNew();
                    UpdateSelectedRowProperties();
                    stepWatch.Stop();
                    stepWatch.Restart();
                    UpdateWebPreview();
                    stepWatch.Stop();

                    if (reloadedFullRow)
                    {
                        // Raises SelectedRow again at Loaded priority after the in-place refill,
                        // because the reference did not change and bindings would not see the new
                        // fields otherwise.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => OnPropertyChanged(nameof(SelectedRow))));
                    }

                    sw.Stop();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error in OnSelectedRowChanged: " + ex.Message);
                    StatusMessage = "Error updating row details";
                }
            }));
        }

        partial void OnHasUnsavedChangesChanged(bool value)
        {
            // The Save commands' CanExecute reads HasUnsavedChanges, so both buttons must be
            // re-checked whenever it changes.
            SaveDataCommand.NotifyCanExecuteChanged();
            SaveAsDataCommand.NotifyCanExecuteChanged();
        }
    }
}
