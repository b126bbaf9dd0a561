/*
 * Edits an integer bitmask taken from an EditableProperty DataContext, using a text box, a
 * readable description and a popup with one checkbox per entry in
 * TradeBehaviorConverter.TradeBehaviorFlags. _currentValue holds the working value shared by the
 * text box, the description and the checkboxes. _isInitializing is raised while values are loaded
 * or pushed into the checkboxes, so that those writes raise no ValueChanged. New values are
 * reported through ValueChanged when the user types a number or presses OK.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DalsaLix.Converters;
using DalsaLix.Models;

namespace DalsaLix.Controls
{
    public partial class TradeBehaviorControl : UserControl
    {
        private int _currentValue;
        private EditableProperty? _boundProperty;
        private List<FlagItem> _flagItems = new List<FlagItem>();
        /// <summary>
        /// While true, ValueTextBox_TextChanged neither takes the text as a new value nor raises
        /// ValueChanged.
        /// </summary>
        private bool _isInitializing = false;

        public event EventHandler<int>? ValueChanged;

        public TradeBehaviorControl()
        {
            InitializeComponent();
            InitializeFlagItems();
            
            this.DataContextChanged += TradeBehaviorControl_DataContextChanged;
        }

        private void InitializeFlagItems()
        {
            // One FlagItem is created per dictionary entry, all unchecked, and the same list is
            // bound as the ItemsSource for the rest of the control's life.
            _flagItems = new List<FlagItem>();
            foreach (var kvp in TradeBehaviorConverter.TradeBehaviorFlags)
            {
                _flagItems.Add(new FlagItem 
                { 
                    Value = kvp.Key, 
                    Description = kvp.Value,
                    IsChecked = false 
                });
            }
            FlagsItemsControl.ItemsSource = _flagItems;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateFromDataContext();
        }

        private void TradeBehaviorControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateFromDataContext();
        }

        /// <summary>
        /// It runs both on Loaded and on DataContextChanged, and re-reading the same property gives
        /// the same result. A DataContext that is not an EditableProperty leaves the previous value
        /// and bound property in place. A null or non-integer Value shows as 0.
        /// </summary>
        private void UpdateFromDataContext()
        {
            if (DataContext is EditableProperty prop)
            {
                _boundProperty = prop;
                _isInitializing = true;
                
                if (prop.Value != null && int.TryParse(prop.Value.ToString(), out int value))
                {
                    SetValue(value);
                }
                else
                {
                    SetValue(0);
                }
                
                _isInitializing = false;
            }
        }

        public void SetValue(int value)
        {
            _currentValue = value;
            ValueTextBox.Text = value.ToString();
            UpdateDescription();
            UpdateCheckboxes();
        }

        /// <summary>
        /// Each flag whose bits overlap the value is listed. For example, if flags 1 and 4 are
        /// defined, a value of 5 lists both descriptions joined by ", ". A non-zero value that
        /// matches no defined flag shows the unknown label.
        /// </summary>
        private void UpdateDescription()
        {
            if (_currentValue == 0)
            {
                DescriptionTextBlock.Text = "Không hạn chế";
            }
            else
            {
                var descriptions = new List<string>();
                foreach (var kvp in TradeBehaviorConverter.TradeBehaviorFlags)
                {
                    if ((_currentValue & kvp.Key) != 0) descriptions.Add(kvp.Value);
                }
                
                if (descriptions.Count == 0)
                {
                    DescriptionTextBlock.Text = "Không rõ";
                }
                else
                {
                    DescriptionTextBlock.Text = string.Join(", ", descriptions);
                }
            }
        }

        private void UpdateCheckboxes()
        {
            // Changing IsChecked fires handlers that rewrite _currentValue, so the value to show
            // is taken once.
            int value = _currentValue;
            foreach (var item in _flagItems)
            {
                item.IsChecked = (value & item.Value) != 0;
            }
        }

        private void ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            // The flags start from the value in the box, typed or loaded; syncing them reports
            // nothing.
            _isInitializing = true;
            UpdateCheckboxes();
            _isInitializing = false;
            FlagsPopup.IsOpen = true;
        }

        private void FlagCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CalculateNewValue();
        }

        /// <summary>
        /// The result is the OR of every checked item's Value, so checking items with values 2 and
        /// 8 gives 10. Any bits of the old value that belong to no defined flag are dropped here.
        /// </summary>
        private void CalculateNewValue()
        {
            int newValue = 0;
            foreach (var item in _flagItems)
            {
                if (item.IsChecked)
                {
                    newValue |= item.Value;
                }
            }
            _currentValue = newValue;
            ValueTextBox.Text = newValue.ToString();
            UpdateDescription();
        }

        /// <summary>
        /// Every item is unchecked first and the value is recomputed once afterwards, so the result
        /// is 0.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _flagItems)
            {
                item.IsChecked = false;
            }
            CalculateNewValue();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            FlagsPopup.IsOpen = false;
            // Reports the value built from the checkboxes; closing the popup any other way sends
            // nothing from this handler.
            ValueChanged?.Invoke(this, _currentValue);
        }

        private void ValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text that is not an integer is ignored and _currentValue keeps its last valid value.
            if (!_isInitializing && int.TryParse(ValueTextBox.Text, out int value))
            {
                _currentValue = value;
                UpdateDescription();
                ValueChanged?.Invoke(this, value);
            }
        }

        // Helper class for checkbox items
        public class FlagItem : System.ComponentModel.INotifyPropertyChanged
        {
            public int Value { get; set; }
            public string Description { get; set; } = "";
            
            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
