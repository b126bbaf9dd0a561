/*
 * Shows one imported record so the user can edit its ID and Name before it is imported, and lists
 * the remaining fields as key/value text. The dictionary given to the constructor is the same
 * instance that Import_Click writes to. As a result, the caller's reference reflects the edited ID
 * and Name once the dialog returns true. Cancel leaves the dictionary unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;

namespace DalsaLix
{
    public partial class ImportTemplateDialog : Window
    {
        /// <summary>
        /// This is the caller's own dictionary object, not a copy, because the constructor stores
        /// the reference it receives.
        /// </summary>
        public Dictionary<string, object> ImportedData { get; private set; }
        public int ElementsVersion { get; }
        public int TableId { get; }
        public string TableName { get; }

        public ImportTemplateDialog(Dictionary<string, object> data, int elementsVersion, int tableId, string tableName)
        {
            InitializeComponent();
            ImportedData = data;
            ElementsVersion = elementsVersion;
            TableId = tableId;
            TableName = tableName;
            
            MetaInfoTextBlock.Text = $"Elements Version: v{elementsVersion} | Table: {tableName} (ID: {tableId})";
            
            // The ID and Name boxes are prefilled only when the key exists and its value is
            // non-null. Otherwise they keep their default text.
            if (ImportedData.TryGetValue("ID", out var idVal) && idVal != null)
                IdTextBox.Text = idVal.ToString();
            if (ImportedData.TryGetValue("Name", out var nameVal) && nameVal != null)
                NameTextBox.Text = nameVal.ToString();
                
            // Every field other than ID and Name is turned into a string for display, with a null
            // value shown as an empty string.
            var otherFields = ImportedData.Where(kvp => kvp.Key != "ID" && kvp.Key != "Name")
                                          .Select(kvp => new KeyValuePair<string, string>(kvp.Key, kvp.Value?.ToString() ?? ""))
                                          .ToList();
            FieldsPreviewGrid.ItemsSource = otherFields;
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The ID must parse as an int after trimming. If it does not, a warning is shown and
            // the dialog stays open.
            if (!int.TryParse(IdTextBox.Text.Trim(), out int newId))
            {
                MessageBox.Show("ID không hợp lệ.", "Invalid ID", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The ID is stored as an int, replacing whatever type the parsed value had.
            ImportedData["ID"] = newId;
            ImportedData["Name"] = NameTextBox.Text ?? "";

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
