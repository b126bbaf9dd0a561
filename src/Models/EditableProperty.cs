using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace DalsaLix.Models
{
    public partial class EditableProperty : ObservableObject, IDisposable
    {
        /// <summary>
        /// The generated Value setter triggers OnValueChanged, which writes back to the source row;
        /// Key is set through its backing field in the constructor.
        /// </summary>
        [ObservableProperty]
        private string _key = string.Empty;

        [ObservableProperty]
        private object _value;

        [ObservableProperty]
        private bool _isEnabled = true;

        [ObservableProperty]
        private bool _isReadOnly = false; // Luôn cho phép edit

        private readonly Dictionary<string, object> _sourceRow;
        private bool _disposed = false;

        public int MaxLength { get; set; } = 0; // 0 = không giới hạn, >0 = giới hạn số ký tự
        public string FieldType { get; set; } = string.Empty; // Field type from XML (int32, wstring:48, etc.)
        public string TableName { get; set; } // Name of the table this property belongs to
        public int SourceTableId { get; set; } = 0; // ID of the source table for lookup fields (e.g. TeamColor_Tid for 50)
        public bool IsNarrowValueEditor { get; set; } = false; // TRUE for narrow value editor (50/25), FALSE for wide name editor (400)
        public bool ShowLookupName { get; set; } = false; // TRUE to display lookup name in readonly textbox with tooltip

        public event Action<string> PropertyValueChanged; // Event for value changes

        /// <summary>
        /// Fields are assigned directly so constructing a property never runs OnValueChanged or
        /// touches the source row. A null sourceRow leaves the property detached.
        /// </summary>
        public EditableProperty(string key, object value, Dictionary<string, object> sourceRow = null)
        {
            _key = key;
            // byte:N values are shown as base64, the form the save reads and the cache gives back
            _value = value is byte[] bytes ? Convert.ToBase64String(bytes) : value;
            _sourceRow = sourceRow;
        }

        /// <summary>
        /// Convert value to match field type in source dictionary
        /// Ensures int32 fields stay as Int32, int64 as Int64, etc.
        /// </summary>
        private object ConvertValueToFieldType(object value)
        {
            // Null values and an unknown FieldType pass through unchanged, so strings and byte
            // fields keep their type.
            if (value == null || string.IsNullOrEmpty(FieldType)) return value;

            try
            {
                string dataTypeLower = FieldType.ToLower();

                if (dataTypeLower == "int32")
                {
                    return Convert.ToInt32(value);
                }
                else if (dataTypeLower == "int64")
                {
                    // An int boxed as object would stay Int32 in the row; widening here keeps
                    // int64 fields stored as Int64.
                    if (value is int intValue)
                    {
                        return (long)intValue;
                    }
                    return Convert.ToInt64(value);
                }
                else if (dataTypeLower == "float")
                {
                    return Convert.ToSingle(value);
                }
                else if (dataTypeLower == "double")
                {
                    return Convert.ToDouble(value);
                }

                // For other types, return as-is
                return value;
            }
            catch (Exception ex)
            {
                // A failed conversion (for example non-numeric text in an int32 field) keeps the
                // raw value in the row instead of throwing from the setter.
                System.Diagnostics.Debug.WriteLine($"Error converting value for field {Key} ({FieldType}): {ex.Message}");
                return value; // Return original value if conversion fails
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing; after disposal value edits are no longer written
            // back.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clear event handlers
                    PropertyValueChanged = null;
                }
                _disposed = true;
            }
        }

        // Runs after the generated Value setter changes the value
        partial void OnValueChanged(object value)
        {
            // Skip processing if disposed
            if (_disposed) return;

            // Update value in original dictionary if available
            if (_sourceRow != null && !string.IsNullOrEmpty(Key))
            {
                // Use ConvertValueToFieldType to maintain correct types (especially int32 vs int64)
                object typedValue = ConvertValueToFieldType(value);
                // The row shares the dictionary with its table, so this write changes the table
                // data directly; listeners are told only after the row holds the typed value.
                _sourceRow[Key] = typedValue;
                PropertyValueChanged?.Invoke(Key);
            }
        }
    }
}
