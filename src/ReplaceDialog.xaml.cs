/*
 * Searches the row dictionaries of loaded element tables for text, keeps each matching cell in
 * _matches, and shows them grouped by table. It can also write those matches to a text file or
 * overwrite the matched cells in place. Find All fills the list, and Export and Replace All both
 * refuse to run while it is empty. Replace All reads the find text, replace text and option boxes
 * again when it runs, edits the current cell contents, converts each result back to its field's
 * data type, reports changed records to the main view model, and then empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using DalsaLix.Models;
using Microsoft.Win32;

namespace DalsaLix
{
    public partial class ReplaceDialog : Window
    {
        /// <summary>
        /// Every table available to the dialog; searched when the scope is all tables or when no
        /// current table was given.
        /// </summary>
        private readonly List<ElementTable> _tables;
        /// <summary>
        /// May be null, and then even a scope index of 0 searches all tables.
        /// </summary>
        private readonly ElementTable? _currentTable;
        /// <summary>
        /// Shared by Find All, Export and Replace All; holds one entry per matching cell of the
        /// last search.
        /// </summary>
        private List<ReplaceMatch> _matches = new();

        public ReplaceDialog(List<ElementTable> tables, ElementTable? currentTable = null)
        {
            InitializeComponent();
            _tables = tables;
            _currentTable = currentTable;

            // Set default scope
            if (_currentTable != null)
            {
                // Index 0 is what Find All tests for a current-table-only search; any other index
                // searches every table.
                SearchScopeComboBox.SelectedIndex = 0; // Current table
                this.Title = $"Find and Replace - {_currentTable.Name}";
            }
            else
            {
                SearchScopeComboBox.SelectedIndex = 1; // All tables
            }
        }

        /// <summary>
        /// Rebuilds _matches from scratch on each run, then writes a summary to the results block
        /// and enables export only when something was found.
        /// </summary>
        private void FindAll_Click(object sender, RoutedEventArgs e)
        {
            string searchText = FindTextBox.Text;
            if (string.IsNullOrEmpty(searchText))
            {
                MessageBox.Show("Please enter text to find.", "Find and Replace",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Without this, results from an earlier search would pile up and Replace All would
            // touch cells that no longer match.
            _matches.Clear();

            bool matchCase = MatchCaseCheckBox.IsChecked ?? false;
            bool wholeWord = WholeWordCheckBox.IsChecked ?? false;
            bool currentTableOnly = SearchScopeComboBox.SelectedIndex == 0;
            // With nothing selected this falls back to "All fields", which is compared as a
            // literal string below.
            string searchField = (SearchFieldComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All fields";

            // Without Match Case, "sword" finds "SWORD" and "Sword"; the comparison is ordinal
            // either way, so no culture rules apply.
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            // Determine which tables to search
            var tablesToSearch = !currentTableOnly || _currentTable == null ? _tables : new List<ElementTable> { _currentTable };

            foreach (var table in tablesToSearch)
            {
                // Tables whose rows are not loaded or are empty are skipped without a message.
                if (!table.IsDataLoaded || table.RowCount == 0)
                    continue;

                foreach (var row in table.Rows)
                {
                    // Determine which fields to search
                    List<string> fieldsToSearch = new List<string>();

                    if (searchField == "All fields")
                    {
                        // Keys starting with an underscore are left out of an all-fields search.
                        fieldsToSearch.AddRange(row.Keys.Where(k => !k.StartsWith("_")));
                    }
                    else if (!string.IsNullOrEmpty(searchField) && row.ContainsKey(searchField))
                    {
                        // A named field is searched only in rows that contain that key; other rows
                        // add nothing.
                        fieldsToSearch.Add(searchField);
                    }

                    foreach (var fieldName in fieldsToSearch)
                    {
                        var value = row[fieldName];
                        // Null cells become empty strings and are skipped, so an empty value never
                        // matches.
                        string valueStr = value?.ToString() ?? "";

                        if (string.IsNullOrEmpty(valueStr))
                            continue;

                        bool found = false;

                        // Whole-word mode compares the entire cell: "sword" matches a cell holding
                        // "Sword" (Match Case off) but not "Iron Sword".
                        if (wholeWord)
                        {
                            // For whole field match
                            found = valueStr.Equals(searchText, comparison);
                        }
                        else
                        {
                            // For substring match
                            found = valueStr.IndexOf(searchText, comparison) >= 0;
                        }

                        if (found)
                        {
                            // One entry per cell, however often the text occurs in it;
                            // OriginalValue is the text at find time and is only used for display.
                            _matches.Add(new ReplaceMatch
                            {
                                Table = table,
                                Row = row,
                                FieldName = fieldName,
                                OriginalValue = valueStr
                            });
                        }
                    }
                }
            }

            // Display results
            if (_matches.Count == 0)
            {
                ResultsTextBlock.Text = $"No matches found for \"{searchText}\".";
                // Nothing to export, so the button stays off until a search finds something.
                ExportButton.IsEnabled = false;
            }
            else
            {
                StringBuilder results = new StringBuilder();
                results.AppendLine($"✓ Found {_matches.Count} match(es):");
                results.AppendLine(new string('─', 60));
                results.AppendLine();

                // Grouping is by table name, so two tables sharing a name appear as one group.
                var groupedMatches = _matches.GroupBy(m => m.Table.Name);
                foreach (var group in groupedMatches)
                {
                    results.AppendLine($"📋 Table: {group.Key} - {group.Count()} match(es)");
                    results.AppendLine();

                    // Only the first ten matches per table are listed; a table with 25 matches
                    // shows ten lines and then "and 15 more match(es)".
                    foreach (var match in group.Take(10))
                    {
                        // Rows without an ID key show "?".
                        var id = match.Row.ContainsKey("ID") ? match.Row["ID"] : "?";
                        var name = match.Row.ContainsKey("Name") ? match.Row["Name"]?.ToString() : "";

                        results.Append($"  • ID: {id}");
                        if (!string.IsNullOrEmpty(name))
                            results.Append($" - {name}");
                        results.AppendLine();
                        results.AppendLine($"    Field: {match.FieldName}");
                        results.AppendLine($"    Value: \"{match.OriginalValue}\"");
                        results.AppendLine();
                    }

                    if (group.Count() > 10)
                    {
                        results.AppendLine($"  ⋯ and {group.Count() - 10} more match(es)");
                        results.AppendLine();
                    }
                }

                ResultsTextBlock.Text = results.ToString();
                ExportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes every match, not just the ten per table shown on screen, and a header built from
        /// the controls as they are at export time.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_matches.Count == 0)
            {
                MessageBox.Show("No results to export. Please run 'Find All' first.", "Export Results",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Create SaveFileDialog
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                DefaultExt = ".txt",
                FileName = $"FindResults_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                Title = "Export Search Results"
            };

            // ShowDialog returns a nullable bool, so only an explicit true goes ahead with the
            // export.
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    StringBuilder export = new StringBuilder();

                    // Header
                    export.AppendLine("=" + new string('=', 79));
                    export.AppendLine("  SEARCH RESULTS");
                    export.AppendLine("=" + new string('=', 79));
                    export.AppendLine();
                    export.AppendLine($"Search Query: \"{FindTextBox.Text}\"");
                    export.AppendLine($"Search Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    export.AppendLine($"Total Matches: {_matches.Count}");

                    string searchScope = SearchScopeComboBox.SelectedIndex != 0 ? "All tables" : "Current table only";
                    export.AppendLine($"Search Scope: {searchScope}");

                    // Null when no field item is selected, which leaves the Search Field line
                    // blank.
                    string? searchField = (SearchFieldComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
                    export.AppendLine($"Search Field: {searchField}");

                    export.AppendLine($"Match Case: {(MatchCaseCheckBox.IsChecked == true ? "Yes" : "No")}");
                    export.AppendLine($"Whole Word: {(WholeWordCheckBox.IsChecked == true ? "Yes" : "No")}");
                    export.AppendLine();
                    export.AppendLine(new string('=', 80));
                    export.AppendLine();

                    // Group by table
                    var groupedMatches = _matches.GroupBy(m => m.Table.Name);
                    foreach (var group in groupedMatches)
                    {
                        export.AppendLine($"TABLE: {group.Key}");
                        export.AppendLine($"Matches: {group.Count()}");
                        export.AppendLine(new string('-', 80));
                        export.AppendLine();

                        // Numbering starts again at 1 for each table group.
                        int matchNum = 1;
                        foreach (var match in group)
                        {
                            var id = match.Row.ContainsKey("ID") ? match.Row["ID"] : "?";
                            var name = match.Row.ContainsKey("Name") ? match.Row["Name"]?.ToString() : "";

                            export.AppendLine($"[{matchNum}] ID: {id}");
                            if (!string.IsNullOrEmpty(name))
                                export.AppendLine($"    Name: {name}");
                            export.AppendLine($"    Field: {match.FieldName}");
                            export.AppendLine($"    Value: \"{match.OriginalValue}\"");
                            export.AppendLine();

                            matchNum++;
                        }

                        export.AppendLine();
                    }

                    export.AppendLine(new string('=', 80));
                    export.AppendLine($"End of Results - Total: {_matches.Count} match(es)");
                    export.AppendLine(new string('=', 80));

                    // Write to file
                    File.WriteAllText(saveFileDialog.FileName, export.ToString(), Encoding.UTF8);

                    MessageBox.Show($"Results exported successfully to:\n{saveFileDialog.FileName}", "Export Complete",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any exception while building the text or writing the file ends up here, and
                    // no file is reported as written.
                    MessageBox.Show($"Error exporting results:\n{ex.Message}", "Export Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Needs a prior Find All and a Yes in the confirmation box; it only replaces cells that
        /// still match the current options.
        /// </summary>
        private void ReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            if (_matches.Count == 0)
            {
                MessageBox.Show("Please click 'Find All' first to find matches.", "Find and Replace",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string replaceText = ReplaceTextBox.Text;
            string findText = FindTextBox.Text;

            // The count shown is the number of stored matches; cells that are skipped or fail
            // conversion can make the final count smaller.
            var result = MessageBox.Show(
                $"Replace {_matches.Count} occurrence(s) of \"{findText}\" with \"{replaceText}\"?\n\n" +
                $"This action cannot be undone until you save.",
                "Confirm Replace All",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // These options are read now, not taken from the search, so changing a box after Find
            // All changes how the replacement behaves.
            bool matchCase = MatchCaseCheckBox.IsChecked ?? false;
            bool wholeWord = WholeWordCheckBox.IsChecked ?? false;
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            int replaceCount = 0;
            // Each replaced record is marked dirty and cached, so the save writes it.
            var mainViewModel = Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel;

            // _matches is cleared afterwards, so a second Replace All needs a new Find All and
            // does not replace the same cells again.
            foreach (var match in _matches)
            {
                // Works on the cell's current value rather than OriginalValue, so edits made since
                // the search are kept.
                var value = match.Row[match.FieldName];
                string valueStr = value?.ToString() ?? "";
                string newValue;

                // With whole-field matching the cell is replaced outright, and only where it equals
                // the find text: Find All may have matched a substring before the box was checked.
                if (wholeWord)
                {
                    // Cells no longer equal to the find text are skipped and not counted.
                    if (!valueStr.Equals(findText, comparison))
                        continue;
                    // Replace entire value
                    newValue = replaceText;
                }
                else
                {
                    // Replace substring
                    if (matchCase)
                    {
                        // Replaces every occurrence in the cell: finding "a" and replacing it with
                        // "b" turns "aXa" into "bXb".
                        newValue = valueStr.Replace(findText, replaceText);
                    }
                    else
                    {
                        // Case-insensitive replace
                        newValue = valueStr.Replace(findText, replaceText, comparison);
                    }
                }

                // Convert back to appropriate type
                var field = match.Table.Fields.FirstOrDefault(f => f.Name == match.FieldName);
                // Cells whose field has no entry in the table's Fields list are left as they are
                // and not counted.
                if (field != null)
                {
                    try
                    {
                        // For an int field, replacing "1" with "2" in "10" gives "20" and stores
                        // 20; replacing it with "x" gives "x0", which throws, so that cell is
                        // skipped.
                        object convertedValue = ConvertValue(newValue, field.DataType);
                        // Row refers to the table's own row dictionary, so this assignment edits
                        // the table directly.
                        match.Row[match.FieldName] = convertedValue;
                        // Counted only after a successful conversion and assignment.
                        replaceCount++;
                        // Skipped without error when the main window's DataContext is not a
                        // MainViewModel, and the change then stays unmarked.
                        mainViewModel?.MarkRecordChanged(match.Table, match.Row);
                    }
                    catch
                    {
                        // Skip if conversion fails
                    }
                }
            }

            // Emptying the list means another Replace All needs a new Find All, and Export is
            // refused until then.
            _matches.Clear();
            ResultsTextBlock.Text = $"Successfully replaced {replaceCount} occurrence(s).\n\n" +
                $"Don't forget to save your changes!";

            MessageBox.Show($"Replaced {replaceCount} occurrence(s) successfully.", "Replace All Complete",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Maps the field's type name to a CLR value: "int" or "int32" parse as int, "float" or
        /// "single" parse as float, and anything else stays a string. Parsing throws on text that
        /// is not a number or is out of range, for example "3000000000" for an int, and the caller
        /// then skips that cell.
        /// </summary>
        private object ConvertValue(string value, string dataType)
        {
            // ToLower makes the checks case-insensitive, so "Int32" and "INT" both take the int
            // branch.
            var type = dataType.ToLower();

            if (type == "int" || type == "int32")
                return int.Parse(value);
            // float.Parse follows the current culture, so the decimal separator depends on the
            // system settings.
            if (type == "float" || type == "single")
                return float.Parse(value);
            if (type.StartsWith("wstring") || type == "string")
                return value;

            // Any type not named above, such as a date or a bool, is stored back as text.
            return value;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Marks the dialog as cancelled before closing; changes already made by Replace All
            // stay in the tables.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Points to a single matching cell: the table, the row dictionary itself, and the key
        /// inside it.
        /// </summary>
        private class ReplaceMatch
        {
            /// <summary>
            /// The null-forgiving default is safe only because Find All always sets Table and Row
            /// when it creates an entry.
            /// </summary>
            public ElementTable Table { get; set; } = null!;
            public Dictionary<string, object> Row { get; set; } = null!;
            public string FieldName { get; set; } = "";
            public string OriginalValue { get; set; } = "";
        }
    }
}
