/*
 * Copies string and wide-string field values from a second ("source") set of element tables into
 * the already loaded target tables, pairing records by their "ID" value. The user browses for a
 * source data file and its config, loads them into tables, then pairs source and target tables by
 * hand or by name. The pairs go into an observable list that is bound to the mapped list box.
 * Replacing walks every pair, overwrites matching target fields in place, reports each changed
 * record to the main window's view model, and closes the dialog with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix;

public partial class ReplaceCrossVersionDialog : Window
{
    /// <summary>
    /// The caller's own table list. The replace step writes into these row objects directly, so the
    /// caller sees the new values without any copy being returned.
    /// </summary>
    private readonly List<ElementTable> _targetTables;
    /// <summary>
    /// Used only when a target table's rows must be loaded on demand before its matches are
    /// counted.
    /// </summary>
    private readonly string _targetDataPath;
    private readonly string _targetConfigPath;
    private readonly ConfigParser _configParser = new();
    /// <summary>
    /// Shared by source and target loads. Each call passes the data path it should read from.
    /// </summary>
    private readonly ElementDataReaderV2 _dataReader = new();
    /// <summary>
    /// Bound to MappedTablesListBox in the constructor, so Add, Remove and Clear update the list
    /// without extra code. Map_Click and AutoMap_Click keep each source table and each target table
    /// in at most one mapping.
    /// </summary>
    private readonly ObservableCollection<TableMapping> _mappings = new();
    
    /// <summary>
    /// Stays null until a load succeeds. AutoMap_Click does nothing while it is null.
    /// </summary>
    private List<ElementTable>? _sourceTables;
    /// <summary>
    /// Empty means no source data has been chosen, and LoadSource_Click returns at once.
    /// </summary>
    private string _sourceDataPath = "";
    /// <summary>
    /// When this is empty at load time, LoadSource_Click searches for a config next to the data
    /// file.
    /// </summary>
    private string _sourceConfigPath = "";

    public ReplaceCrossVersionDialog(List<ElementTable> targetTables, string targetDataPath, string targetConfigPath)
    {
        InitializeComponent();
        
        _targetTables = targetTables;
        _targetDataPath = targetDataPath;
        _targetConfigPath = targetConfigPath;
        TargetFileTextBlock.Text = Path.GetFileName(targetDataPath);
        // Only tables with at least one row can be picked as targets. Tables whose RowCount is 0
        // never appear.
        TargetTablesListBox.ItemsSource = targetTables.Where(t => t.RowCount > 0).ToList();
        MappedTablesListBox.ItemsSource = _mappings;
    }

    /// <summary>
    /// Branches on the chosen file's extension. Choosing .cfg asks for the data file next, and
    /// choosing .data tries to find the config. Any other extension, reachable through the All
    /// Files filter, only fills the text box and leaves the paths and the Load button unchanged.
    /// </summary>
    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Data Files (*.data)|*.data|Config Files (*.cfg)|*.cfg|All Files (*.*)|*.*",
            Title = "Select Source Config or Data File"
        };

        if (dialog.ShowDialog() == true)
        {
            SourceFileTextBox.Text = dialog.FileName;
            
            // If config selected, need data too
            if (dialog.FileName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
            {
                _sourceConfigPath = dialog.FileName;
                var dataDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Data Files (*.data)|*.data|All Files (*.*)|*.*",
                    Title = "Select Source Data File",
                    InitialDirectory = Path.GetDirectoryName(dialog.FileName)
                };
                
                // If this second picker is cancelled, the config path is still kept but the Load
                // button is not enabled here.
                if (dataDialog.ShowDialog() == true)
                {
                    _sourceDataPath = dataDialog.FileName;
                    LoadSourceButton.IsEnabled = true;
                    SourceStatusTextBlock.Text = "Config and data files selected. Click Load.";
                    SourceStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                }
            }
            else if (dialog.FileName.EndsWith(".data", StringComparison.OrdinalIgnoreCase))
            {
                _sourceDataPath = dialog.FileName;
                
                // Try to auto-detect config
                var dir = Path.GetDirectoryName(dialog.FileName) ?? "";
                // Searches only two places, the data file's own folder and its "configs"
                // subfolder, and not deeper. For example, one a.cfg beside the data and one b.cfg
                // under configs give a count of 2, so the user is asked to choose.
                var configFiles = Directory.GetFiles(dir, "*.cfg")
                    .Concat(Directory.Exists(Path.Combine(dir, "configs"))
                        ? Directory.GetFiles(Path.Combine(dir, "configs"), "*.cfg")
                        : [])
                    .ToList();
                
                // Exactly one candidate is taken without prompting.
                if (configFiles.Count == 1)
                {
                    _sourceConfigPath = configFiles[0];
                    SourceFileTextBox.Text = $"Data: {Path.GetFileName(dialog.FileName)}, Config: {Path.GetFileName(configFiles[0])}";
                    LoadSourceButton.IsEnabled = true;
                    SourceStatusTextBlock.Text = "Data and config auto-detected. Click Load.";
                    SourceStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                }
                else if (configFiles.Count > 1)
                {
                    // With several candidates, the picker opens in the data file's folder so they
                    // are easy to find.
                    var configDialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "Config Files (*.cfg)|*.cfg",
                        Title = "Select Config File for Source Data",
                        InitialDirectory = dir
                    };
                    if (configDialog.ShowDialog() == true)
                    {
                        _sourceConfigPath = configDialog.FileName;
                        SourceFileTextBox.Text = $"Data: {Path.GetFileName(dialog.FileName)}, Config: {Path.GetFileName(configDialog.FileName)}";
                        LoadSourceButton.IsEnabled = true;
                        SourceStatusTextBlock.Text = "Config and data files selected. Click Load.";
                        SourceStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                    }
                }
                else
                {
                    // With no candidates, the user is told first, and the picker then opens
                    // without a preset folder.
                    MessageBox.Show("Config file not found. Please select the config file for this data file.", 
                        "Config Required", MessageBoxButton.OK, MessageBoxImage.Information);
                    var configDialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "Config Files (*.cfg)|*.cfg",
                        Title = "Select Config File for Source Data"
                    };
                    if (configDialog.ShowDialog() == true)
                    {
                        _sourceConfigPath = configDialog.FileName;
                        SourceFileTextBox.Text = $"Data: {Path.GetFileName(dialog.FileName)}, Config: {Path.GetFileName(configDialog.FileName)}";
                        LoadSourceButton.IsEnabled = true;
                        SourceStatusTextBlock.Text = "Config and data files selected. Click Load.";
                        SourceStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parses the source config, loads the rows, and only then replaces the source state. Any
    /// exception, including a missing config, goes to the catch, which re-enables Load so the user
    /// can retry with the same paths.
    /// </summary>
    private void LoadSource_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_sourceDataPath)) return;

        try
        {
            LoadSourceButton.IsEnabled = false;
            LoadSourceButton.Content = "Loading...";
            SourceStatusTextBlock.Text = "Loading source data...";

            var configPath = _sourceConfigPath;
            
            // A fallback for when no config path was set while browsing. Unlike
            // BrowseSource_Click, it takes the first candidate without asking, even when there are
            // several.
            if (string.IsNullOrEmpty(configPath))
            {
                var dir = Path.GetDirectoryName(_sourceDataPath) ?? "";
                var configFiles = Directory.GetFiles(dir, "*.cfg")
                    .Concat(Directory.Exists(Path.Combine(dir, "configs"))
                        ? Directory.GetFiles(Path.Combine(dir, "configs"), "*.cfg")
                        : [])
                    .ToList();
                
                if (configFiles.Count > 0)
                {
                    configPath = configFiles[0];
                }
            }
            
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            {
                throw new Exception("Config file not found");
            }
            
            // The parser produces the table definitions, and LoadData then fills in their rows
            // from the data file.
            var tables = _configParser.ParseConfig(configPath);
            
            // Any table still not loaded after the bulk load is loaded on its own here.
            // loadedCount counts every table with rows, the tables the status text reports.
            _dataReader.LoadData(tables, _sourceDataPath);
            
            var loadedCount = 0;
            foreach (var table in tables.Where(t => t.RowCount > 0))
            {
                if (!table.IsDataLoaded)
                {
                    _dataReader.LoadTableDataOnDemand(table, _sourceDataPath);
                }
                loadedCount++;
            }

            // Source tables are stored only after parsing and loading both succeed. On failure,
            // the earlier source and its mappings stay as they were; on success the mappings to
            // the earlier source's tables are dropped.
            _sourceTables = tables;
            _mappings.Clear();
            ReplaceButton.IsEnabled = false;
            // As with targets, only source tables that have rows are listed.
            SourceTablesListBox.ItemsSource = _sourceTables.Where(t => t.RowCount > 0).ToList();
            LoadSourceButton.Content = "Load Source Config & Data";
            // Load stays disabled after a success. Browsing for a new source turns it back on.
            LoadSourceButton.IsEnabled = false;
            AutoMapButton.IsEnabled = true;
            
            // Tables with zero rows add nothing, so this total matches the tables that are listed.
            var totalRecords = _sourceTables.Sum(t => t.RowCount);
            
            SourceStatusTextBlock.Text = $"Loaded: {loadedCount} tables, {totalRecords} records";
            SourceStatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
            
            MessageBox.Show($"Source data loaded successfully!\n\n{loadedCount} tables with {totalRecords} records.", 
                "Load Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LoadSourceButton.Content = "Load Source Config & Data";
            // Load is turned back on only on failure. The old source, if any, remains loaded.
            LoadSourceButton.IsEnabled = true;
            SourceStatusTextBlock.Text = "Error: " + ex.Message;
            SourceStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            MessageBox.Show("Error loading source data:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// All three selection handlers recompute both button states, because either list's change can
    /// affect Map.
    /// </summary>
    private void SourceTablesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMapButtonState();
    }

    private void TargetTablesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMapButtonState();
    }

    private void MappedTablesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMapButtonState();
    }

    /// <summary>
    /// Unmap depends on the mapped list's selection; each of the three lists refreshes both buttons.
    /// </summary>
    private void UpdateMapButtonState()
    {
        var sourceTable = SourceTablesListBox.SelectedItem as ElementTable;
        var targetTable = TargetTablesListBox.SelectedItem as ElementTable;
        
        // Map needs one selection in each table list. A selection in the mapped list is not
        // needed.
        MapButton.IsEnabled = sourceTable != null && targetTable != null;
        UnmapButton.IsEnabled = MappedTablesListBox.SelectedItem != null;
    }

    /// <summary>
    /// Pairs the selected source and target tables one-to-one and records how many target IDs also
    /// occur in the source.
    /// </summary>
    private void Map_Click(object sender, RoutedEventArgs e)
    {
        var sourceTable = SourceTablesListBox.SelectedItem as ElementTable;
        var targetTable = TargetTablesListBox.SelectedItem as ElementTable;
        
        if (sourceTable == null || targetTable == null) return;

        // Refuses the pair if either side is already used. For example, if A maps to X, then
        // trying A to Y or B to X is rejected.
        var existing = _mappings.FirstOrDefault(m => m.SourceTable == sourceTable || m.TargetTable == targetTable);
        if (existing != null)
        {
            MessageBox.Show("One or both tables are already mapped. Unmap them first.", 
                "Already Mapped", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This may first load the rows of either table on demand, so it can read the data file.
        var matchedRecords = CountMatchedRecords(sourceTable, targetTable);
        
        _mappings.Add(new TableMapping
        {
            SourceTable = sourceTable,
            TargetTable = targetTable,
            MatchedRecords = matchedRecords
        });
        
        ReplaceButton.IsEnabled = _mappings.Count > 0;
    }

    private void Unmap_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no mapping is selected, although the button should already be disabled
        // in that case.
        if (MappedTablesListBox.SelectedItem is TableMapping mapping)
        {
            _mappings.Remove(mapping);
            ReplaceButton.IsEnabled = _mappings.Count > 0;
        }
    }

    /// <summary>
    /// Pairs each source table that has rows with the first target table of exactly the same name
    /// (case-sensitive) that has rows and is not yet mapped. Pairs that already exist are kept, so
    /// running it a second time adds nothing new.
    /// </summary>
    private void AutoMap_Click(object sender, RoutedEventArgs e)
    {
        if (_sourceTables == null) return;

        var mappedCount = 0;
        foreach (var sourceTable in _sourceTables.Where(t => t.RowCount > 0))
        {
            var targetTable = _targetTables.FirstOrDefault(t => 
                t.Name == sourceTable.Name && 
                t.RowCount > 0 &&
                !_mappings.Any(m => m.TargetTable == t));
            
            // Also skips source tables that are already mapped, for example ones the user paired
            // by hand with a differently named target.
            if (targetTable != null && !_mappings.Any(m => m.SourceTable == sourceTable))
            {
                var matchedRecords = CountMatchedRecords(sourceTable, targetTable);
                _mappings.Add(new TableMapping
                {
                    SourceTable = sourceTable,
                    TargetTable = targetTable,
                    MatchedRecords = matchedRecords
                });
                mappedCount++;
            }
        }

        ReplaceButton.IsEnabled = _mappings.Count > 0;
        // The count covers only the mappings added in this run, not the ones that already existed.
        MessageBox.Show($"Auto-mapped {mappedCount} tables with matching names.", 
            "Auto Map Complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Counts target rows whose "ID" value occurs in some source row, using a linear search of the
    /// source for each target row. For example, target IDs 1, 2, 2 and 3 against source IDs 2, 3
    /// and 4 give 3, because duplicate target IDs are counted each time. Rows without an "ID" key
    /// are skipped. Values are compared with object Equals, so type and value must both agree.
    /// </summary>
    private int CountMatchedRecords(ElementTable sourceTable, ElementTable targetTable)
    {
        if (!sourceTable.IsDataLoaded)
            _dataReader.LoadTableDataOnDemand(sourceTable, _sourceDataPath);
        if (!targetTable.IsDataLoaded)
            _dataReader.LoadTableDataOnDemand(targetTable, _targetDataPath);

        var count = 0;
        foreach (var targetRow in targetTable.Rows)
        {
            if (!targetRow.ContainsKey("ID")) continue;
            var targetId = targetRow["ID"];
            
            var sourceRow = sourceTable.Rows.FirstOrDefault(r => r.ContainsKey("ID") && Equals(r["ID"], targetId));
            if (sourceRow != null)
                count++;
        }
        
        return count;
    }

    /// <summary>
    /// Asks for confirmation, then applies every mapping in list order. If one mapping throws, the
    /// values already copied by earlier mappings stay in place, and the dialog stays open with an
    /// error.
    /// </summary>
    private void ReplaceStrings_Click(object sender, RoutedEventArgs e)
    {
        if (_mappings.Count == 0)
        {
            MessageBox.Show("No table mappings defined. Please map at least one table pair.", 
                "No Mappings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Replace string fields in {_mappings.Count} mapped table(s)?\n\n" +
            "This will copy all string/wstring values from source to target based on record ID matching.\n\n" +
            "This action cannot be undone until you save.",
            "Confirm Replace", 
            MessageBoxButton.YesNo, 
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            var totalReplaced = 0;
            
            foreach (var mapping in _mappings)
            {
                var replaced = ReplaceStringsInMapping(mapping);
                totalReplaced += replaced;
            }

            MessageBox.Show(
                $"Replacement complete!\n\n" +
                $"Tables processed: {_mappings.Count}\n" +
                $"String fields replaced: {totalReplaced}\n\n" +
                "Don't forget to save your changes!", 
                "Replace Complete", 
                MessageBoxButton.OK, 
                MessageBoxImage.Information);

            // A true result tells the opener that replacement ran. False comes only from
            // Close_Click.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error during replacement:\n{ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the number of field values copied, not the number of records. For example, 2 string
    /// fields and 3 target rows with matching source rows that hold both fields give 6. A value is
    /// copied and counted even when it equals the target's current value.
    /// </summary>
    private int ReplaceStringsInMapping(TableMapping mapping)
    {
        var replacedCount = 0;
        var sourceTable = mapping.SourceTable;
        var targetTable = mapping.TargetTable;

        // The fields come from the target's definition, where the type is exactly "string" or
        // starts with "wstring", ignoring case. The source row must hold a field of the same name,
        // or that field is left alone.
        var stringFields = targetTable.Fields
            .Where(f => f.DataType.Equals("string", StringComparison.OrdinalIgnoreCase) || 
                       f.DataType.StartsWith("wstring", StringComparison.OrdinalIgnoreCase))
            .ToList();
            
        if (stringFields.Count == 0) return 0;
        // Each record that gets a value is marked dirty and cached, so the save writes it.
        var mainViewModel = Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel;

        foreach (var targetRow in targetTable.Rows)
        {
            if (!targetRow.ContainsKey("ID")) continue;
            var recordId = targetRow["ID"];

            // Only the first source row with the same ID is used. Later source rows with that ID
            // are ignored.
            var sourceRow = sourceTable.Rows.FirstOrDefault(r => r.ContainsKey("ID") && Equals(r["ID"], recordId));
            if (sourceRow == null) continue;

            var replacedBefore = replacedCount;
            foreach (var field in stringFields)
            {
                if (sourceRow.ContainsKey(field.Name))
                {
                    var sourceValue = sourceRow[field.Name];
                    targetRow[field.Name] = sourceValue;
                    replacedCount++;
                }
            }
            // Only records that received at least one value are reported. If the main window has
            // no MainViewModel, the values still change but are not reported.
            if (replacedCount > replacedBefore)
                mainViewModel?.MarkRecordChanged(targetTable, targetRow);
        }

        return replacedCount;
    }

    /// <summary>
    /// Leaves without replacing anything, so DialogResult false means the target tables were not
    /// touched by this dialog.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Pairs one source table with one target table. MatchedRecords is computed when the pair is
    /// made and is not recomputed afterwards.
    /// </summary>
    private class TableMapping
    {
        public ElementTable SourceTable { get; set; } = null!;
        public ElementTable TargetTable { get; set; } = null!;
        public int MatchedRecords { get; set; }
    }
}
