/*
 * Copies chosen field values from a second data file into one table of the open data. The user
 * picks a source file and a target table; the source file's table with the same name is then
 * loaded through a config file found near the source file or the application. On confirmation,
 * each target row whose integer ID also appears in the source has its selected fields overwritten.
 * _sourceTable is rebuilt whenever the file or the table selection changes, and changed rows are
 * reported to the main window's view model so that they are saved.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix
{
    public partial class ReplaceDataFromFileDialog : Window
    {
        /// <summary>
        /// Target tables shown in the combo box; PerformReplacement edits their rows in place.
        /// </summary>
        private readonly List<ElementTable> _tables;
        /// <summary>
        /// Null until a load succeeds; it comes from the source file's own parse, not from _tables.
        /// </summary>
        private ElementTable? _sourceTable;
        /// <summary>
        /// Empty means no source file has been chosen yet; UpdateStatus, ReplaceData_Click and the
        /// selection handler all test for this.
        /// </summary>
        private string _sourceFilePath = string.Empty;
        /// <summary>
        /// Path of the open data file, used only to read target rows that have not been loaded yet.
        /// </summary>
        private readonly string _dataPath;

        /// <summary>
        /// Setting SelectedIndex raises SelectionChanged, which fills the field list; no source
        /// load happens then because _sourceFilePath is still empty.
        /// </summary>
        public ReplaceDataFromFileDialog(List<ElementTable> tables, string dataPath)
        {
            InitializeComponent();
            _tables = tables;
            _dataPath = dataPath;
            TableComboBox.ItemsSource = _tables;
            
            if (_tables.Count > 0)
            {
                TableComboBox.SelectedIndex = 0;
            }
        }

        private void BrowseSourceFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Source Data File",
                Filter = "Data Files (*.data)|*.data|All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, and only true means a file was picked;
            // cancelling keeps the previous file and its loaded table.
            if (dialog.ShowDialog() == true)
            {
                _sourceFilePath = dialog.FileName;
                SourceFileTextBox.Text = _sourceFilePath;
                LoadSourceFile();
                UpdateStatus();
            }
        }

        private void LoadSourceFile()
        {
            // The table of a file loaded before is dropped, so a failed load leaves none to use.
            _sourceTable = null;
            try
            {
                // With no table selected there is nothing to match, so _sourceTable stays null.
                if (TableComboBox.SelectedItem is not ElementTable selectedTable)
                    return;

                // Auto-detect config
                string configPath = AutoDetectConfig(_sourceFilePath);
                
                // AutoDetectConfig returns an empty string only when none of its four folders
                // holds any .cfg file.
                if (string.IsNullOrEmpty(configPath))
                {
                    MessageBox.Show("Could not find matching config file for source data file.\n\n" +
                                  "Please ensure config file (e.g., JD_4.6.0_v162.cfg) is in:\n" +
                                  "1. configs\\ subfolder next to source file\n" +
                                  "2. Same directory as source file\n" +
                                  "3. Application's configs\\ folder",
                                  "Config Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Parse config and load data
                var configParser = new ConfigParser();
                var tables = configParser.ParseConfig(configPath);

                var dataReader = new ElementDataReaderV2();
                dataReader.LoadData(tables, _sourceFilePath);

                // Find the selected table in the source data
                _sourceTable = tables.FirstOrDefault(t => t.Name == selectedTable.Name);
                
                // The string == comparison is ordinal and case-sensitive, so "Items" and "items"
                // do not match.
                if (_sourceTable == null)
                {
                    MessageBox.Show($"Could not find table '{selectedTable.Name}' in source file.",
                                  "Table Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // LoadData reads the table headers only; the rows are read here.
                dataReader.LoadTableDataOnDemand(_sourceTable, _sourceFilePath);
                UpdateStatus();
            }
            catch (Exception ex)
            {
                // Errors from opening the file, parsing the config or reading data all end here,
                // with _sourceTable left null, so ReplaceData_Click will refuse to run.
                MessageBox.Show($"Error loading source file: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks a config by reading the first four bytes of the data file as an Int32. It then
        /// gathers the .cfg files from four folders, in this order: configs under the data folder,
        /// the data folder itself, configs under the application folder, and the application
        /// folder. A missing data file throws, and the caller catches that.
        /// </summary>
        private string AutoDetectConfig(string dataPath)
        {
            // Read ElementId from data file
            byte[] buffer = new byte[4];
            using (var fs = new FileStream(dataPath, FileMode.Open, FileAccess.Read))
            {
                fs.Read(buffer, 0, 4);
            }

            // BitConverter uses the machine's byte order, so the bytes A2 01 00 00 give 418 on a
            // little-endian PC.
            int elementId = BitConverter.ToInt32(buffer, 0);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.GetDirectoryName(dataPath) ?? "";

            // Search for config files
            var searchPaths = new List<string>
            {
                Path.Combine(dataDir, "configs"),
                dataDir,
                Path.Combine(baseDir, "configs"),
                baseDir
            };

            var allConfigs = new List<string>();
            foreach (var searchPath in searchPaths)
            {
                if (Directory.Exists(searchPath))
                {
                    var configs = Directory.GetFiles(searchPath, "*.cfg");
                    allConfigs.AddRange(configs);
                }
            }

            // Distinct drops repeats (for example when the data folder is the application folder)
            // and keeps the first occurrence, so earlier search folders still come first.
            allConfigs = allConfigs.Distinct().ToList();
            if (allConfigs.Count == 0)
                return "";

            // Version pattern from element_id
            int version = elementId & 0xFF;
            // Worked example: elementId 418 (0x1A2) & 0xFF = 162, giving "v162", which matches a
            // file named JD_4.6.0_v162.cfg.
            string versionPattern = $"v{version}";
            
            // Find exact match or return first match
            var exactMatch = allConfigs.FirstOrDefault(f => 
                Path.GetFileNameWithoutExtension(f).EndsWith(versionPattern, 
                    StringComparison.OrdinalIgnoreCase));
            
            // With no name ending in the pattern, the first config from the earliest search folder
            // is used, whatever its suffix.
            if (string.IsNullOrEmpty(exactMatch) && allConfigs.Count > 0)
            {
                exactMatch = allConfigs[0];
            }

            return exactMatch ?? "";
        }

        /// <summary>
        /// Each new selection re-reads the whole source file to find the table with the new name.
        /// </summary>
        private void TableComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TableComboBox.SelectedItem is not ElementTable selectedTable)
                return;

            // Update fields list
            FieldsListBox.ItemsSource = selectedTable.Fields;

            // If source file is loaded, try to load matching table
            if (!string.IsNullOrEmpty(_sourceFilePath))
            {
                LoadSourceFile();
            }

            UpdateStatus();
        }

        private void SelectAllFields_Click(object sender, RoutedEventArgs e)
        {
            // Selects every field of the current table; ReplaceData_Click reads this selection.
            FieldsListBox.SelectAll();
        }

        private void DeselectAllFields_Click(object sender, RoutedEventArgs e)
        {
            FieldsListBox.SelectedItems.Clear();
        }

        private void ReplaceData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in the same order as UpdateStatus's messages: file, then table,
                // then fields, then loaded data.
                if (string.IsNullOrEmpty(_sourceFilePath))
                {
                    MessageBox.Show("Please select a source file.", "No Source File",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (TableComboBox.SelectedItem is not ElementTable targetTable)
                {
                    MessageBox.Show("Please select a table.", "No Table Selected",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The cast holds because the list's ItemsSource is the selected table's Fields
                // collection.
                var selectedFields = FieldsListBox.SelectedItems.Cast<ElementField>().ToList();
                if (selectedFields.Count == 0)
                {
                    MessageBox.Show("Please select at least one field to replace.", 
                                  "No Fields Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_sourceTable == null)
                {
                    MessageBox.Show("Source table data not loaded.", "No Data",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Perform replacement
                var replacedCount = PerformReplacement(targetTable, _sourceTable, selectedFields);

                // The record count covers only rows that had at least one selected field present
                // in the source.
                MessageBox.Show($"Successfully replaced data for {replacedCount} records.\n" +
                              $"Fields updated: {selectedFields.Count}\n" +
                              $"Selected fields: {string.Join(", ", selectedFields.Select(f => f.Name))}",
                              "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // A true DialogResult tells the caller that the target data has changed.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error replacing data: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Matches rows by ID and copies the selected fields. Example: source rows with IDs 1 and 2
        /// and target rows with IDs 2 and 3 update only the row with ID 2, so the method returns 1.
        /// Target rows absent from the source are left untouched, and source rows absent from the
        /// target are ignored; no rows are added or removed.
        /// </summary>
        private int PerformReplacement(ElementTable targetTable, ElementTable sourceTable, 
                                     List<ElementField> selectedFields)
        {
            int replacedCount = 0;
            // A table never opened has no rows yet: its rows are read from the data file first.
            if (!targetTable.IsDataLoaded)
                new ElementDataReaderV2().LoadTableDataOnDemand(targetTable, _dataPath);
            // Each replaced record is marked dirty and cached, so the save writes it.
            var mainViewModel = Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel;

            // Build lookup dictionary from source table by ID
            var sourceLookup = new Dictionary<int, Dictionary<string, object>>();
            foreach (var sourceRow in sourceTable.Rows)
            {
                // Rows whose ID is missing or not a boxed int are skipped; if two source rows
                // share an ID, the later one wins.
                if (sourceRow.TryGetValue("ID", out var idObj) && idObj is int id)
                {
                    sourceLookup[id] = sourceRow;
                }
            }

            // Iterate through target table rows
            foreach (var targetRow in targetTable.Rows)
            {
                // Target rows without an int ID cannot be matched, so they are skipped.
                if (!targetRow.TryGetValue("ID", out var idObj) || idObj is not int id)
                    continue;

                // Check if this ID exists in source
                if (!sourceLookup.TryGetValue(id, out var sourceRow))
                    continue;

                // Replace selected fields
                bool rowUpdated = false;
                foreach (var field in selectedFields)
                {
                    // A field missing from the source row leaves the target value as it is and
                    // does not count toward rowUpdated.
                    if (sourceRow.TryGetValue(field.Name, out var sourceValue))
                    {
                        // The source value object is assigned directly; no conversion to the
                        // target field's type takes place.
                        targetRow[field.Name] = sourceValue;
                        rowUpdated = true;
                    }
                }

                if (rowUpdated)
                {
                    replacedCount++;
                    // When no main window view model is found, the rows are still changed in
                    // memory but are not marked.
                    mainViewModel?.MarkRecordChanged(targetTable, targetRow);
                }
            }

            return replacedCount;
        }

        /// <summary>
        /// Shows the first step still missing, or record and field counts once both tables are
        /// present.
        /// </summary>
        private void UpdateStatus()
        {
            if (string.IsNullOrEmpty(_sourceFilePath))
            {
                StatusTextBlock.Text = "Select source file and table to begin";
                return;
            }

            if (TableComboBox.SelectedItem is not ElementTable targetTable)
            {
                StatusTextBlock.Text = "Select a table";
                return;
            }

            if (_sourceTable == null)
            {
                // The source file's table could not be read, or a load is still under way.
                StatusTextBlock.Text = "Loading source data...";
                return;
            }

            StatusTextBlock.Text = $"Source: {_sourceTable.Rows.Count} records | " +
                                  $"Target: {targetTable.Rows.Count} records | " +
                                  $"Fields: {FieldsListBox.SelectedItems.Count} selected";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the caller that nothing was replaced.
            DialogResult = false;
            Close();
        }
    }
}
