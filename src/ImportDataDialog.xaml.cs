/*
 * Lets the user pick one or more text files, parses each one against the target element table, and
 * shows a one-row-per-record summary before the import is confirmed. BrowseFile_Click fills the
 * file name box and passes the paths to LoadAndPreviewFiles. That method rebuilds the shared
 * parsed list, the preview grid and the status texts. Import_Click reads the same list, so it only
 * offers what the latest load produced. On confirmation the dialog closes with a true result, and
 * the caller reads ImportedDataList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix
{
    /// <summary>
    /// Dialog for importing text files with a preview of the parsed records
    /// </summary>
    public partial class ImportDataDialog : Window
    {
        private readonly ElementTable _targetTable;
        /// <summary>
        /// Holds one dictionary per file that parsed to at least one field. It is cleared at the
        /// start of every load and again when a load fails, so it never mixes records from two
        /// selections.
        /// </summary>
        private List<Dictionary<string, object>> _parsedDataList = new List<Dictionary<string, object>>();

        /// <summary>
        /// Gets all successfully imported data records
        /// </summary>
        public List<Dictionary<string, object>> ImportedDataList => _parsedDataList;

        /// <summary>
        /// Creates a new ImportDataDialog
        /// </summary>
        /// <param name="targetTable">The ElementTable to import data into</param>
        public ImportDataDialog(ElementTable targetTable)
        {
            InitializeComponent();
            _targetTable = targetTable;
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                Title = "Select Import Files (can select multiple)",
                Multiselect = true  // Enable multi-select
            };

            // ShowDialog returns a nullable bool, so only an explicit true continues. Cancelling
            // keeps the previous preview and parsed list untouched.
            if (openFileDialog.ShowDialog() == true)
            {
                // Show the selected filenames
                if (openFileDialog.FileNames.Length == 1)
                {
                    FilePathTextBox.Text = System.IO.Path.GetFileName(openFileDialog.FileNames[0]);
                }
                else
                {
                    // With several files the names are joined, for example "a.txt; b.txt".
                    FilePathTextBox.Text = string.Join("; ", openFileDialog.FileNames.Select(System.IO.Path.GetFileName));
                }

                // Load and parse all files
                LoadAndPreviewFiles(openFileDialog.FileNames);
            }
        }

        private void LoadAndPreviewFiles(string[] filePaths)
        {
            try
            {
                StatusTextBlock.Text = "Loading files...";

                // Clear previous data
                _parsedDataList.Clear();

                // Parse all files
                var parser = new TextImportParser();
                int successCount = 0;
                int errorCount = 0;

                var errors = new List<string>();

                // Each file is parsed inside its own try block. A file that throws or yields
                // nothing is counted and described in errors, and the remaining files are still
                // parsed.
                foreach (var filePath in filePaths)
                {
                    try
                    {
                        var parsedData = parser.ParseTextFile(filePath, _targetTable);
                        
                        // A null or empty dictionary counts as an error, not as a record.
                        if (parsedData != null && parsedData.Count > 0)
                        {
                            _parsedDataList.Add(parsedData);
                            successCount++;
                        }
                        else
                        {
                            errorCount++;
                            errors.Add($"{System.IO.Path.GetFileName(filePath)}: No valid data");
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        errors.Add($"{System.IO.Path.GetFileName(filePath)}: {ex.Message}");
                    }
                }

                // When no file produced a record, the grid is emptied and the method returns
                // early. The info text is not updated here, so it keeps whatever it showed before.
                if (_parsedDataList.Count == 0)
                {
                    StatusTextBlock.Text = "Error: No valid data found in any file.";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                    PreviewDataGrid.ItemsSource = null;
                    return;
                }

                // Create preview DataTable with all imported records
                var previewTable = new System.Data.DataTable();
                // Every column except Fields is text, so missing values can be shown as "N/A".
                previewTable.Columns.Add("File #", typeof(string));
                previewTable.Columns.Add("ID", typeof(string));
                previewTable.Columns.Add("Name", typeof(string));
                previewTable.Columns.Add("Fields", typeof(int));
                
                for (int i = 0; i < _parsedDataList.Count; i++)
                {
                    var parsedData = _parsedDataList[i];
                    // The label is the 1-based position in the parsed list, not in the selection.
                    // If the second of three files fails, the third file is shown as #2.
                    var fileName = $"#{i + 1}";
                    // A missing key and a null value both display as "N/A".
                    var itemId = parsedData.ContainsKey("ID") ? parsedData["ID"]?.ToString() ?? "N/A" : "N/A";
                    var itemName = parsedData.ContainsKey("Name") ? parsedData["Name"]?.ToString() ?? "N/A" : "N/A";
                    // Fields is the dictionary's key count, which includes ID and Name when they
                    // are present.
                    previewTable.Rows.Add(fileName, itemId, itemName, parsedData.Count);
                }

                PreviewDataGrid.ItemsSource = previewTable.DefaultView;

                // Update info
                ImportInfoTextBlock.Text = $"Target Table: {_targetTable.Name} (ID: {_targetTable.Id})\n" +
                                          $"Files Selected: {filePaths.Length}\n" +
                                          $"Successfully Parsed: {successCount}\n" +
                                          $"Errors: {errorCount}";

                // One to five error messages are listed in full. Six or more are reduced to a
                // single count line.
                if (errors.Count > 0 && errors.Count <= 5)
                {
                    ImportInfoTextBlock.Text += $"\n\nErrors:\n{string.Join("\n", errors)}";
                }
                else if (errors.Count > 5)
                {
                    ImportInfoTextBlock.Text += $"\n\n{errors.Count} errors occurred. Check log for details.";
                }

                StatusTextBlock.Text = $"Ready to import {_parsedDataList.Count} record(s).";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
            }
            catch (Exception ex)
            {
                // Any failure outside the per-file parsing resets the preview and empties the
                // list, so Import_Click will then refuse with "No data to import."
                StatusTextBlock.Text = $"Error loading files: {ex.Message}";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                PreviewDataGrid.ItemsSource = null;
                _parsedDataList.Clear();
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The list is empty before any load, after a failed load, or when no file parsed.
            if (_parsedDataList.Count == 0)
            {
                MessageBox.Show("No data to import.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Import {_parsedDataList.Count} record(s) into table '{_targetTable.Name}'?\n\n" +
                $"This will create new records with the imported data.",
                "Confirm Import",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Setting DialogResult to true makes the caller's ShowDialog return true. The
                // caller can then read ImportedDataList, which still holds the parsed records.
                DialogResult = true;
                Close();
            }
        }
    }
}
