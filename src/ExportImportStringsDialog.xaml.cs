/*
 * Lets the user write the text fields of chosen tables to a delimited file, and read edited text
 * back into those tables' rows. The constructor lists every table, selects them all and builds a
 * preview, and each selection or option change rebuilds it. Preview and export walk the tables the
 * same way. They skip unselected tables, and also empty ones when that option is on. They load
 * data on demand, keep fields whose type is string or starts with wstring, and complete each row
 * through the editor's cache. Import parses the file, matches each record by table name, numeric
 * ID and field name, and writes changed text into the row and the cache.
 */
using DalsaLix.Models;
using DalsaLix.Services;
using DalsaLix.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace DalsaLix
{
    public partial class ExportImportStringsDialog : Window
    {
        /// <summary>
        /// Tables offered in the list and searched on import by exact, case-sensitive name.
        /// </summary>
        private readonly List<ElementTable> _tables;
        /// <summary>
        /// Data path passed to every on-demand load and every cache call.
        /// </summary>
        private readonly string _dataPath;
        /// <summary>
        /// One reader, reused for every on-demand load in preview, export and import.
        /// </summary>
        private readonly ElementDataReaderV2 _dataReader = new();
        // The editor's cache, which holds the records' unsaved edits
        private static VersionCacheManager? VersionCache => ((Application.Current.MainWindow as MainWindow)?.DataContext as MainViewModel)?.VersionCacheManager;

        /// <summary>
        /// Builds the table list from the tables passed in and shows a first preview of the export.
        /// </summary>
        public ExportImportStringsDialog(List<ElementTable> tables, string dataPath)
        {
            InitializeComponent();
            _tables = tables;
            _dataPath = dataPath;

            // Populate tables list
            foreach (var table in _tables)
            {
                // Names are the list items, so the selection is matched back to tables by name,
                // and two tables sharing a name are selected together.
                TablesListBox.Items.Add(table.Name);
            }
            // Starting with everything selected means the first preview covers all tables.
            TablesListBox.SelectAll();

            GenerateExportPreview();
        }

        /// <summary>
        /// Builds a text preview in the export format, stopping at 50 entries.
        /// </summary>
        private void GenerateExportPreview()
        {
            // Does nothing until these controls exist, so a call made before they are built does
            // not throw.
            if (ExportCsvRadio == null || TablesListBox == null || ExportPreviewTextBox == null) return;
            // The preview always uses commas, whatever file type the export later gets.
            var separator = ",";
            var preview = new StringBuilder();
            preview.AppendLine($"TableName{separator}RecordID{separator}FieldName{separator}OriginalText");

            int count = 0;
            // Selected names go in a set, so each table's check is a lookup rather than a scan of
            // the selection.
            var selectedTables = TablesListBox.SelectedItems.Cast<string>().ToHashSet();

            foreach (var table in _tables)
            {
                if (!selectedTables.Contains(table.Name)) 
                    continue;
                // With the option on, a table whose RowCount is zero is left out even if it has
                // loaded rows.
                if ((ExportOnlyVisibleTablesCheckBox?.IsChecked ?? false) && table.RowCount == 0)
                {
                    continue;
                }

                // Load data if needed
                if (!table.IsDataLoaded && table.RowCount > 0)
                {
                    // In the preview, a table that fails to load is skipped silently; the export
                    // throws instead.
                    try
                    {
                        _dataReader.LoadTableDataOnDemand(table, _dataPath);
                    }
                    catch { continue; }
                }

                // Covers tables with RowCount zero that were never loaded, and loads that returned
                // without marking the table loaded.
                if (!table.IsDataLoaded) continue;

                // Text fields are those typed exactly string, or with any type beginning with
                // wstring, ignoring case in both tests; for example wstring16 counts and cstring
                // does not.
                var stringFields = table.Fields
                    .Where(f => f.DataType.Equals("string", StringComparison.OrdinalIgnoreCase) ||
                                f.DataType.StartsWith("wstring", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (stringFields.Count == 0) continue;

                // A list-only row of an opened table is read whole, with its unsaved edits.
                foreach (var row in table.Rows.Select(r => VersionCache?.CompleteListOnlyRow(table, r, _dataPath) ?? r))
                {
                    // Rows without an ID key could not be matched on import, so they are left out.
                    if (!row.ContainsKey("ID")) continue;
                    var recordId = row["ID"];

                    foreach (var field in stringFields)
                    {
                        if (!row.ContainsKey(field.Name)) continue;
                        // Null values are written as empty text.
                        var originalText = row[field.Name]?.ToString() ?? "";

                        preview.AppendLine($"{EscapeForFormat(table.Name, separator)}{separator}{EscapeForFormat(recordId?.ToString() ?? "", separator)}{separator}{EscapeForFormat(field.Name, separator)}{separator}{EscapeForFormat(originalText, separator)}");
                        count++;

                        // The cap is checked at all three loop levels, so the preview stops as
                        // soon as 50 lines are written.
                        if (count >= 50) break; // Preview first 50
                    }
                    if (count >= 50) break;
                }
                if (count >= 50) break;
            }

            // Shows the header plus at most 50 data lines.
            ExportPreviewTextBox.Text = preview.ToString();
            ExportStatusTextBlock.Text = count >= 50 ? "Preview: First 50 entries (there are more...)" : $"Preview: {count} entries ready to export";
        }

        /// <summary>
        /// Every value is wrapped in quotes and its inner quotes are doubled, whatever the
        /// separator, so commas, tabs and line breaks survive; for example He said "hi" becomes "He
        /// said ""hi""". ParseDelimitedRecords reverses this.
        /// </summary>
        private string EscapeForFormat(string text, string separator)
        {
            if (text == null) text = "";

            // CSV format: escape quotes, wrap in quotes
            text = text.Replace("\"", "\"\"");
            return $"\"{text}\"";
        }

        /// <summary>
        /// Asks for a target file and reports whether the export succeeded or failed.
        /// </summary>
        private void ExportToFile_Click(object sender, RoutedEventArgs e)
        {
            // The default name ends in .csv; choosing a .tsv name switches the separator to a tab.
            var saveDialog = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|TSV Files (*.tsv)|*.tsv|Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                Title = "Export Strings",
                FileName = "strings_export.csv"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // Errors here, including a table that fails to load, reach the catch below and
                    // are shown instead of the success message.
                    ExportStrings(saveDialog.FileName);
                    MessageBox.Show($"Strings exported successfully to:\n{saveDialog.FileName}",
                        "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error exporting strings:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the header and one line per string field of each qualifying row, with no cap on
        /// the count.
        /// </summary>
        private void ExportStrings(string filePath)
        {
            // Chosen from the file extension only, so a .txt file is comma-separated.
            var separator = GetSeparatorForFile(filePath);

            // Create UTF-8 encoding with or without BOM
            UTF8Encoding encoding = (ExportWithBomCheckBox?.IsChecked ?? false)
                ? new UTF8Encoding(true)  // true = with BOM
                : new UTF8Encoding(false); // false = without BOM

            // Overwrites any existing file. The writer is disposed, which flushes it, when the
            // method exits, including by an exception.
            using var writer = new StreamWriter(filePath, false, encoding);

            // Write header
            writer.WriteLine($"TableName{separator}RecordID{separator}FieldName{separator}OriginalText");

            int count = 0;
            var selectedTables = TablesListBox.SelectedItems.Cast<string>().ToHashSet();

            // Same filtering as the preview, so the exported lines match what it showed, apart
            // from its 50-line cap and its silent load failures.
            foreach (var table in _tables)
            {
                if (!selectedTables.Contains(table.Name)) continue;
                if ((ExportOnlyVisibleTablesCheckBox?.IsChecked ?? false) && table.RowCount == 0)
                {
                    continue;
                }

                // Load data if needed
                if (!table.IsDataLoaded && table.RowCount > 0)
                {
                    // A table that fails to load fails the export, naming the table.
                    try
                    {
                        _dataReader.LoadTableDataOnDemand(table, _dataPath);
                    }
                    catch (Exception ex) { throw new IOException($"Table {table.Name} could not be loaded: {ex.Message}", ex); }
                }

                if (!table.IsDataLoaded) continue;

                var stringFields = table.Fields
                    .Where(f => f.DataType.Equals("string", StringComparison.OrdinalIgnoreCase) ||
                                f.DataType.StartsWith("wstring", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (stringFields.Count == 0) continue;

                // A list-only row of an opened table is read whole, with its unsaved edits.
                foreach (var row in table.Rows.Select(r => VersionCache?.CompleteListOnlyRow(table, r, _dataPath) ?? r))
                {
                    if (!row.ContainsKey("ID")) continue;
                    var recordId = row["ID"];

                    foreach (var field in stringFields)
                    {
                        if (!row.ContainsKey(field.Name)) continue;
                        var originalText = row[field.Name]?.ToString() ?? "";

                        // Same four quoted columns as the preview; import reads them back in this
                        // order.
                        writer.WriteLine($"{EscapeForFormat(table.Name, separator)}{separator}{EscapeForFormat(recordId?.ToString() ?? "", separator)}{separator}{EscapeForFormat(field.Name, separator)}{separator}{EscapeForFormat(originalText, separator)}");
                        count++;
                    }
                }
            }

            // Set only once the whole file is written, so an exception leaves the status
            // unchanged.
            ExportStatusTextBlock.Text = $"Exported {count} string entries";
            ExportStatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
        }

        /// <summary>
        /// Asks for a file to read and shows any failure, both in a message box and in the log.
        /// </summary>
        private void ImportFromFile_Click(object sender, RoutedEventArgs e)
        {
            // Any extension may be opened; the separator again follows the extension.
            var openDialog = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|TSV Files (*.tsv)|*.tsv|Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                Title = "Import Strings"
            };

            if (openDialog.ShowDialog() == true)
            {
                try
                {
                    // ImportStrings throws on unreadable or malformed files; the message is shown
                    // and also appended to the log that the method started.
                    ImportStrings(openDialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error importing strings:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    ImportLogTextBox.Text += $"\n✗ Error: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Reads the file, optionally asks for confirmation, then applies each entry and counts it
        /// as imported, skipped or an error.
        /// </summary>
        private void ImportStrings(string filePath)
        {
            ImportLogTextBox.Text = "=== Import Log ===\n\n";
            ImportLogTextBox.Text += $"Reading file: {Path.GetFileName(filePath)}\n";

            string content;
            Encoding detectedEncoding;

            // Detect file encoding by reading with BOM detection enabled
            using (var reader = new StreamReader(filePath, detectEncodingFromByteOrderMarks: true))
            {
                content = reader.ReadToEnd();
                // Read after ReadToEnd, since detection happens on the first read.
                detectedEncoding = reader.CurrentEncoding;
            }

            ImportLogTextBox.Text += $"Detected encoding: {detectedEncoding.EncodingName}\n";

            var separator = GetSeparatorForFile(filePath);
            // Parsed over the whole text rather than split by lines, so quoted values may hold
            // line breaks.
            var lines = ParseDelimitedRecords(content, separator);

            // Needs the header and at least one record; blank lines are not records.
            if (lines.Count < 2)
                throw new Exception("File is empty or invalid");

            // Validate header
            var header = lines[0];
            // Only the header's column count is checked, not its names, so any header of four or
            // more columns is accepted and the fourth column is taken as the new text.
            if (header.Length < 4)
            {
                throw new Exception("Invalid file format. Expected at least 4 columns: TableName, RecordID, FieldName, TranslatedText");
            }

            // This count includes records with fewer than four fields, which are skipped below
            // without being counted anywhere.
            ImportLogTextBox.Text += $"Found {lines.Count - 1} entries in file\n\n";

            // Parse entries
            var entries = new List<ImportEntry>();
            for (int i = 1; i < lines.Count; i++)
            {
                var parts = lines[i];
                if (parts.Length < 4) continue;

                // Columns past the fourth are ignored.
                entries.Add(new ImportEntry
                {
                    TableName = parts[0],
                    RecordId = parts[1],
                    FieldName = parts[2],
                    TranslatedText = parts[3]
                });
            }

            // Show preview if enabled
            if (ImportPreviewCheckBox.IsChecked ?? false)
            {
                // Yes goes on; any other answer logs the cancel and returns before any row
                // changes.
                var result = MessageBox.Show(
                    $"Tìm thấy {entries.Count} mục cần thay thế.\nBạn có muốn thay thế giá trị cũ?",
                    "Xác nhận Import",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    ImportLogTextBox.Text += "Import đã bị hủy.\n";
                    return;
                }
            }

            // Apply changes
            int imported = 0;
            int skipped = 0;
            int errors = 0;

            // Get VersionCacheManager from current MainWindow (for preserving untranslated text in cache)
            var currentWindow = (MainWindow)Application.Current.MainWindow;
            var mainViewModel = currentWindow.DataContext as MainViewModel;
            var versionCacheManager = mainViewModel?.VersionCacheManager;

            foreach (var entry in entries)
            {
                // With the option on, blank or whitespace-only text counts as skipped, not as an
                // error.
                if ((ImportSkipEmptyCheckBox?.IsChecked ?? false) && string.IsNullOrWhiteSpace(entry.TranslatedText))
                {
                    skipped++;
                    continue;
                }

                // Exact, case-sensitive name match; the first table with that name is used.
                var table = _tables.FirstOrDefault(t => t.Name == entry.TableName);
                if (table == null)
                {
                    errors++;
                    continue;
                }

                // Load data if needed
                if (!table.IsDataLoaded && table.RowCount > 0)
                {
                    // A failed load makes this entry an error, but the import goes on with the
                    // next entry.
                    try
                    {
                        _dataReader.LoadTableDataOnDemand(table, _dataPath);
                    }
                    catch
                    {
                        errors++;
                        continue;
                    }
                }

                // The ID must parse as an int: 42 works, while 42.0 or an empty value counts as an
                // error.
                if (!int.TryParse(entry.RecordId, out int targetId))
                {
                    errors++;
                    continue;
                }

                // Convert.ToInt32 on each row's ID throws for a value it cannot convert, and that
                // ends the whole import in the caller's catch.
                var row = table.Rows.FirstOrDefault(r => r.ContainsKey("ID") && Convert.ToInt32(r["ID"]) == targetId);
                // Also reached for a table with RowCount zero that was never loaded.
                if (row == null)
                {
                    errors++;
                    continue;
                }
                // A list-only row takes its other fields from the cache, where unsaved edits are,
                // or its own bytes, so its text fields can be matched and the cache gets the whole
                // record.
                if (versionCacheManager?.CompleteListOnlyRow(table, row, _dataPath) is { } fullRow)
                    foreach (var kvp in fullRow) row[kvp.Key] = kvp.Value;

                // The field is looked up in the row, not among the string fields, so any column
                // present in the row can be written, and its value is stored as a string.
                if (row.ContainsKey(entry.FieldName))
                {
                    var currentText = row[entry.FieldName]?.ToString() ?? "";
                    // Ordinal comparison; identical text counts as skipped and leaves the cache
                    // untouched.
                    if (currentText != entry.TranslatedText)
                    {
                        // Update the record in memory
                        row[entry.FieldName] = entry.TranslatedText;

                        // Save to version cache
                        versionCacheManager?.MarkRecordDirty(table.Id, targetId);
                        // Called after the row holds the new text, so the cache stores the edited
                        // value.
                        versionCacheManager?.UpdateRecordInCache(table, row, _dataPath);
                        // Flagged at once, so an import that stops on a later error keeps this edit
                        if (mainViewModel != null) mainViewModel.HasUnsavedChanges = true;

                        imported++;
                    }
                    else
                    {
                        skipped++;
                    }
                }
                else
                {
                    // The field is absent from the row even after completion.
                    errors++;
                }
            }

            // Mark as unsaved changes
            if (imported > 0 && mainViewModel != null)
            {
                // Each edit already set this flag; when no entry was imported, the flag stays as
                // it was.
                mainViewModel.HasUnsavedChanges = true;
            }

            // Imported means changed fields. Skipped means unchanged, or empty with the option on.
            // Errors are unknown tables, failed loads, bad or missing IDs and absent fields.
            ImportLogTextBox.Text += $"✓ Import complete!\n";
            ImportLogTextBox.Text += $"  Imported: {imported} entries\n";
            ImportLogTextBox.Text += $"  Skipped (unchanged/empty): {skipped} entries\n";
            ImportLogTextBox.Text += $"  Errors: {errors} entries\n\n";

            ImportStatusTextBlock.Text = $"Imported {imported} strings";
            ImportStatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;

            MessageBox.Show($"Import complete!\n\n" +
                          $"Imported: {imported}\n" +
                          $"Skipped: {skipped}\n" +
                          $"Errors: {errors}",
                "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string GetSeparatorForFile(string filePath)
        {
            // Compared in lower case, so .TSV also gives a tab; a path without an extension gives
            // a comma.
            var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
            return ext == ".tsv" ? "\t" : ",";
        }

        /// <summary>
        /// A character-by-character state machine in which inQuotes decides whether separators and
        /// line breaks end a field or become text; for example a,"b,c""d" gives the fields a and
        /// b,c"d.
        /// </summary>
        private static List<string[]> ParseDelimitedRecords(string content, string separator)
        {
            char separatorChar = separator == "\t" ? '\t' : ',';
            var records = new List<string[]>();
            var fields = new List<string>();
            var currentField = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];

                // A quote toggles quoting wherever it appears, not only at a field's start, and is
                // never kept itself; inside quotes, a doubled quote yields one literal quote.
                if (c == '"')
                {
                    if (inQuotes && i + 1 < content.Length && content[i + 1] == '"')
                    {
                        currentField.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                if (!inQuotes)
                {
                    if (c == separatorChar)
                    {
                        fields.Add(currentField.ToString());
                        currentField.Clear();
                        continue;
                    }

                    // CR, LF and CRLF each end a record; the CRLF check below consumes the LF so
                    // that it does not end a second, empty record.
                    if (c == '\r' || c == '\n')
                    {
                        fields.Add(currentField.ToString());
                        currentField.Clear();

                        // A line holding one empty field, that is a blank line, is dropped; a line
                        // of only separators, such as ",,", still counts, as three empty fields.
                        if (fields.Count > 1 || (fields.Count == 1 && fields[0].Length > 0))
                            records.Add(fields.ToArray());

                        fields = new List<string>();

                        if (c == '\r' && i + 1 < content.Length && content[i + 1] == '\n')
                            i++;
                        continue;
                    }
                }

                currentField.Append(c);
            }

            // Flushes the last record when the text lacks a trailing newline; after a final
            // newline this is a single empty field and is dropped.
            fields.Add(currentField.ToString());
            if (fields.Count > 1 || (fields.Count == 1 && fields[0].Length > 0))
                records.Add(fields.ToArray());

            return records;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SelectAllTables_Click(object sender, RoutedEventArgs e)
        {
            TablesListBox.SelectAll();
            GenerateExportPreview();
        }

        private void SelectNoneTables_Click(object sender, RoutedEventArgs e)
        {
            TablesListBox.UnselectAll();
            GenerateExportPreview();
        }

        private void TablesListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            GenerateExportPreview();
        }

        /// <summary>
        /// Rebuilds only the preview, whose separator stays a comma.
        /// </summary>
        private void ExportFormat_Changed(object sender, RoutedEventArgs e)
        {
            GenerateExportPreview();
        }

        private void ExportOptions_Changed(object sender, RoutedEventArgs e)
        {
            GenerateExportPreview();
        }

        /// <summary>
        /// One parsed data line. All four values stay text, and the ID is parsed only when the
        /// entry is applied.
        /// </summary>
        private class ImportEntry
        {
            public string TableName { get; set; } = "";
            public string RecordId { get; set; } = "";
            public string FieldName { get; set; } = "";
            public string TranslatedText { get; set; } = "";
        }
    }
}
