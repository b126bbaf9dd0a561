/*
 * Shows one drop-table record as a list of editable item cards, each with a 0–100 slider, step
 * buttons and a value box, plus a running total. Edits are held in a pending map until Apply
 * writes them into the record. LoadDropTableData stores the row dictionary and table ID.
 * RefreshDisplay then detects whether rates are stored as fractions or as percentages and builds
 * one card per slot with a nonzero item ID. Moving one slider rescales the other sliders so the
 * on-screen total stays at 100, and each new value is recorded in _pendingChanges in the table's
 * own rate format. The normalize handler rescales pending values to a full total; the apply
 * handler copies them into the row, scales the row down if it is over the maximum, syncs the
 * matching EditableProperty objects and fires the callbacks. Adding and removing items write
 * straight into the row and rebuild the display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.Controls
{
    public partial class DropTablePreviewControl : UserControl
    {
        // The item cache of this window's instance
        private ItemCacheManager _itemCacheManager;
        private string _dataPath;
        
        /// <summary>
        /// The caller's row dictionary, kept by reference rather than copied, so writes made here
        /// by ApplyButton_Click, RemoveItem, AddItemButton_Click and NormalizeRates change the
        /// caller's row. Slot keys come from GetItemIdField and GetDropChanceField. Values may be
        /// boxed numbers or strings, which is why every reader falls back to parsing ToString().
        /// </summary>
        private Dictionary<string, object> _rowData;
        /// <summary>
        /// Keyed by EditableProperty.Key. RemoveItem, AddItemButton_Click and ApplyButton_Click set
        /// the Value of an entry whose key matches a slot field; entries with no matching key are
        /// left alone.
        /// </summary>
        private Dictionary<string, EditableProperty> _editableProperties;
        /// <summary>
        /// Invoked after RemoveItem, after AddItemButton_Click, and after an apply that wrote at
        /// least one field; moving a slider alone never invokes it.
        /// </summary>
        private Action _onDataChanged;
        /// <summary>
        /// Runs right after _onDataChanged in ApplyButton_Click, under the same condition that at
        /// least one field was written.
        /// </summary>
        private Action _onApplyCompleted;  // Callback after Apply (reloads the record's properties)
        
        /// <summary>
        /// Unapplied edits keyed by drop-chance field name. Values are in the table's stored format
        /// (fraction or percentage, per _ratesArePercentage), never the 0–100 slider value.
        /// RefreshDisplay, UpdateTotalRateDisplay and NormalizeButton_Click use a pending value in
        /// place of the row's value. LoadDropTableData and a successful apply clear the map.
        /// </summary>
        private Dictionary<string, float> _pendingChanges = new Dictionary<string, float>();
        /// <summary>
        /// One entry per card currently shown, in slot order; RefreshDisplay clears it before
        /// rebuilding and CreateItemPanel appends to it. DistributeDelta treats this list as the
        /// set of sliders that share the 100-point budget, and NormalizeButton_Click matches
        /// entries to pending values by fieldName.
        /// </summary>
        private List<(Slider slider, TextBox textBox, TextBlock valueLabel, string fieldName)> _sliders = new();
        /// <summary>
        /// Reentrancy guard. While it is true, the slider, step-button and text-box handlers return
        /// at once, so values that DistributeDelta or NormalizeButton_Click set in code do not
        /// start another round of redistribution.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Set by RefreshDisplay's format scan. False means stored rates are fractions where 1
        /// equals 100%; true means they are already on a 0–100 scale. RateToPercent, PercentToRate
        /// and MaxRate all branch on it, so it must be set before any of the record's values are
        /// converted.
        /// </summary>
        private bool _ratesArePercentage = false;
        /// <summary>
        /// Replaced by LoadDropTableData. ID 45 selects Materials_ field names and 32 slots; any
        /// other ID selects Item_ field names and 64 slots.
        /// </summary>
        private int _tableId = 19;  // Store TableID for dynamic field access

        // Helper methods for dynamic field access based on TableID
        private string GetItemIdField(int index)
        {
            // Slots are numbered from 1. Example: slot 3 gives Materials_3_ID for table 45 and
            // Item_ID_3 for any other table.
            return _tableId == 45 ? $"Materials_{index}_ID" : $"Item_ID_{index}";
        }

        private string GetDropChanceField(int index)
        {
            // Pairs with GetItemIdField for the same slot number. Example: slot 3 gives
            // Materials_3_Probability for table 45 and Item_Drop_Chance_3 otherwise.
            return _tableId == 45 ? $"Materials_{index}_Probability" : $"Item_Drop_Chance_{index}";
        }

        // Helper: Convert rate to UI percentage (0-100)
        private float RateToPercent(float rate)
        {
            // Example: in fraction format 0.25 becomes 25; in percentage format 25 stays 25.
            return _ratesArePercentage ? rate : rate * 100f;
        }
        
        // Helper: Convert UI percentage to actual rate value
        private float PercentToRate(float percent)
        {
            // Inverse of RateToPercent. Example: a slider value of 25 becomes 0.25 in fraction
            // format and stays 25 in percentage format.
            return _ratesArePercentage ? percent : percent / 100f;
        }
        
        // Helper: Get max rate total (100 for percentage, 1.0 for fraction)
        private float MaxRate => _ratesArePercentage ? 100f : 1f;

        public DropTablePreviewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call this before cards are built if names should resolve. While the cache is null,
        /// RefreshDisplay uses the numeric ID as the card label and the add dialog's name search
        /// stays hidden.
        /// </summary>
        public void SetItemCacheManager(ItemCacheManager cacheManager, string dataPath)
        {
            _itemCacheManager = cacheManager;
            _dataPath = dataPath;
            Debug.WriteLine($"[DropTablePreview] ItemCacheManager set for current instance");
        }

        /// <summary>
        /// Entry point for showing a record: it replaces all per-record state and rebuilds the
        /// cards. ToDictionary throws if two editable properties share a key, and it throws on a
        /// null sequence before the display is rebuilt.
        /// </summary>
        public void LoadDropTableData(
            Dictionary<string, object> rowData,
            IEnumerable<EditableProperty> editableProperties,
            int tableId = 19,
            Action? onDataChanged = null,
            Action? onApplyCompleted = null)  // Callback after Apply
        {
            _rowData = rowData;
            _tableId = tableId;  // Store Table ID
            _onDataChanged = onDataChanged;
            _onApplyCompleted = onApplyCompleted;
            _editableProperties = editableProperties.ToDictionary(p => p.Key, p => p);
            // Pending edits are keyed by the previous record's field names, so they are dropped
            // before the new record is drawn.
            _pendingChanges.Clear();
            
            RefreshDisplay();
        }

        /// <summary>
        /// Rebuilds every card from _rowData with pending values layered on top, so it can be
        /// called after any change to the row. It re-runs the format detection on every call, so
        /// the detected format can change after the row is edited.
        /// </summary>
        public void RefreshDisplay()
        {
            // Until LoadDropTableData has run there is no row, and the current display is left as
            // it is.
            if (_rowData == null) return;

            // Cards and their slider references are discarded together, so _sliders never refers
            // to sliders that are no longer shown.
            ItemsPanel.Children.Clear();
            _sliders.Clear();

            // MaxItems depends on the table
            int maxItems = _tableId == 45 ? 32 : 64;
            Debug.WriteLine($"[DropTablePreview] RefreshDisplay for Table {_tableId}, maxItems = {maxItems}");

            // Auto-detect rate format: check first valid item's rate
            bool isPercentageFormat = false;
            // The format scan reads every drop-chance field, including slots whose item ID is 0,
            // and stops at the first value above 1. Example: rates 0.5, 0.3 and 0.2 keep fraction
            // format, while a single 40 anywhere switches the whole record to percentage format. A
            // record whose rates are all at most 1 is read as fractions.
            for (int i = 1; i <= maxItems; i++)
            {
                string dropChanceField = GetDropChanceField(i);
                if (_rowData.TryGetValue(dropChanceField, out var val) && val != null)
                {
                    float rate = 0f;
                    // A boxed float is used directly. Any other value is parsed from its text, and
                    // a value that cannot be parsed counts as 0.
                    if (val is float f) rate = f;
                    else if (float.TryParse(val.ToString(), out var r)) rate = r;
                    
                    if (rate > 1.0f)  // Found a rate > 1, must be percentage format
                    {
                        isPercentageFormat = true;
                        break;
                    }
                }
            }
            
            _ratesArePercentage = isPercentageFormat;
            Debug.WriteLine($"[DropTablePreview] Rate format: {(isPercentageFormat ? "0-100 (percentage)" : "0-1 (fraction)")}");
            
            // Iterate items with the table's field names
            for (int i = 1; i <= maxItems; i++)
            {
                string itemIdField = GetItemIdField(i);
                string dropChanceField = GetDropChanceField(i);

                // Get Item_ID (skip slots without an item)
                if (!_rowData.TryGetValue(itemIdField, out var itemIdObj) || itemIdObj == null) continue;
                // A missing, null, non-numeric or zero item ID means the slot is empty and gets no
                // card.
                if (!int.TryParse(itemIdObj.ToString(), out int itemId) || itemId == 0) continue;  // Skip empty ID

                // Get Drop Chance/Probability
                if (!_rowData.TryGetValue(dropChanceField, out var dropChanceObj)) continue;
                // A slot with an ID but no drop-chance key was skipped above. A drop chance that
                // is present but null or unparsable shows as 0.
                float dropChance = 0f;
                if (dropChanceObj != null)
                {
                    if (dropChanceObj is float f) dropChance = f;
                    else if (float.TryParse(dropChanceObj.ToString(), out var dc)) dropChance = dc;
                }

                // Get item name
                string itemName = itemId.ToString();
                // With no cache, or when the ID is not cached, the label stays the numeric ID.
                var cached = _itemCacheManager?.GetItem(itemId);
                if (cached != null)
                {
                    itemName = cached.Name;
                }

                // Use pending value if exists, otherwise use data value
                if (_pendingChanges.TryGetValue(dropChanceField, out float pendingValue))
                {
                    // A pending value wins over the row value, so a rebuild after an add or remove
                    // keeps slider edits that have not been applied yet.
                    dropChance = pendingValue;
                    Debug.WriteLine($"[DropTablePreview] Item {i}: ID={itemId}, Name={itemName}, Rate={RateToPercent(dropChance):F2}% (from pending)");
                }
                else
                {
                    Debug.WriteLine($"[DropTablePreview] Item {i}: ID={itemId}, Name={itemName}, Rate={RateToPercent(dropChance):F2}% (from data)");
                }

                // CreateItemPanel also registers the card's slider in _sliders, so the cards and
                // that list stay in the same slot order.
                var itemPanel = CreateItemPanel(i, itemId, itemName, dropChance, dropChanceField);
                ItemsPanel.Children.Add(itemPanel);
            }

            // The total is recomputed after the cards exist, again preferring pending values over
            // row values.
            UpdateTotalRateDisplay();
        }

        /// <summary>
        /// ApplyButton_Click calls this after pending values are written into the row. It sums the
        /// stored rates of slots with a positive item ID. Only if that sum is above MaxRate by more
        /// than 0.0001 does it scale each such rate by MaxRate / total and write the rounded result
        /// back into _rowData. Sums below the maximum are left unchanged, so nothing is scaled up
        /// here.
        /// </summary>
        private void NormalizeRates()
        {
            if (_rowData == null) return;

            float total = 0f;
            var items = new List<(string fieldName, float rate)>();

            // MaxItems depends on the table
            int maxItems = _tableId == 45 ? 32 : 64;

            for (int i = 1; i <= maxItems; i++)
            {
                string itemIdField = GetItemIdField(i);
                string dropChanceField = GetDropChanceField(i);
                
                if (_rowData.TryGetValue(itemIdField, out var itemIdObj) && itemIdObj != null)
                {
                    if (int.TryParse(itemIdObj.ToString(), out int itemId) && itemId > 0)
                    {
                        if (_rowData.TryGetValue(dropChanceField, out var dropChanceObj) && dropChanceObj != null)
                        {
                            float rate = 0f;
                            if (dropChanceObj is float f) rate = f;
                            else if (float.TryParse(dropChanceObj.ToString(), out var r)) rate = r;
                            
                            items.Add((dropChanceField, rate));
                            total += rate;
                        }
                    }
                }
            }
            
            // With no occupied slots there is nothing to scale, which also keeps the divisor below
            // from being zero.
            if (items.Count == 0) return;
            
            // Example in fraction format: rates 0.5 and 0.75 total 1.25, the factor is 1 / 1.25 =
            // 0.8, and the new rates are 0.4 and 0.6. The 0.0001 margin keeps float noise from
            // triggering a rescale.
            if (total > MaxRate + 0.0001f)
            {
                // OVERFLOW: Total > 100% → Normalize to exactly 100%
                Debug.WriteLine($"[DropTable] Total rate = {RateToPercent(total):F2}% (OVERFLOW) - Smart adjusting to 100%...");
                
                // Proportional normalization for all items to reach 100
                float normalizeFactor = MaxRate / total;
                
                foreach (var (fieldName, rate) in items)
                {
                    // Each value is rounded to 4 decimals on its own, so the scaled sum can differ
                    // from MaxRate by a few ten-thousandths.
                    float normalized = (float)Math.Round(rate * normalizeFactor, 4); // Normalize and round
                    _rowData[fieldName] = normalized;
                    
                    Debug.WriteLine($"[DropTable] {fieldName}: {RateToPercent(rate):F2}% → {RateToPercent(normalized):F2}%");
                }
                
                Debug.WriteLine($"[DropTable] ✓ Adjusted {items.Count} items to 100% total");
            }
            else if (total < MaxRate - 0.0001f)
            {
                // UNDER 100% → Keep raw values (don't scale up)
                Debug.WriteLine($"[DropTable] Total rate = {RateToPercent(total):F2}% (under 100%, keeping as-is)");
            }
            else
            {
                // PERFECT 100%
                Debug.WriteLine($"[DropTable] Total rate = {RateToPercent(total):F2}% (perfect!)");
            }
        }

        /// <summary>
        /// Builds one card: a header row with the item label, a remove button and a value box, then
        /// a row with step buttons on either side of a slider. The slider and value box always show
        /// UI percent (0–100), whatever the stored format. Every handler captures this card's own
        /// controls and fieldName, so each card writes its own pending entry and reaches the other
        /// cards only through DistributeDelta.
        /// </summary>
        private Border CreateItemPanel(int index, int itemId, string itemName, float dropChance, string fieldName)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(10),
                Background = new SolidColorBrush(Color.FromRgb(248, 249, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };

            var stack = new StackPanel();

            // Header with item name and remove button
            var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // The star column gives the name the leftover width, where it trims with an ellipsis;
            // the two Auto columns size to the button and the box.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var itemLabel = new TextBlock
            {
                Text = itemName,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(33, 37, 41)),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(itemLabel, 0);
            header.Children.Add(itemLabel);

            // Remove button
            var removeButton = new Button
            {
                Content = "✕",
                Width = 24,
                Height = 24,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Remove item from slot {index}",
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = index
            };
            Grid.SetColumn(removeButton, 1);
            
            // The lambda captures the slot number, not a list position, so removal hits the right
            // fields even when occupied slots are not contiguous.
            removeButton.Click += (s, e) => 
            {
                RemoveItem(index);
            };
            header.Children.Add(removeButton);

            // Value text box in the header, no spinner buttons
            var valueTextBox = new TextBox
            {
                Text = $"{RateToPercent(dropChance):F2}",
                Width = 70,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Padding = new Thickness(5,0,5,0)
            };
            Grid.SetColumn(valueTextBox, 2);
            header.Children.Add(valueTextBox);

            stack.Children.Add(header);

            // Decrease button, slider and increase button in one row
            var sliderGrid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            sliderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // Button decrease
            sliderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // Slider
            sliderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // Button increase

            var decreaseButton = new Button
            {
                Content = "−",
                Width = 32,
                Height = 26,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(decreaseButton, 0);
            sliderGrid.Children.Add(decreaseButton);

            // The slider range is fixed at 0–100 UI percent. A stored rate is converted through
            // RateToPercent before display; for example, fraction 0.125 shows as 12.5.
            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = Math.Round(RateToPercent(dropChance), 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(slider, 1);
            sliderGrid.Children.Add(slider);

            var increaseButton = new Button
            {
                Content = "+",
                Width = 32,
                Height = 26,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(increaseButton, 2);
            sliderGrid.Children.Add(increaseButton);

            stack.Children.Add(sliderGrid);

            border.Child = stack;

            // Store references
            _sliders.Add((slider, valueTextBox, header.Children[0] as TextBlock, fieldName));

            // Button events
            decreaseButton.Click += (s, e) =>
            {
                // Steps down by one UI percent, clamped at 0. The comparison skips the assignment
                // when the slider is already at the limit, so no ValueChanged fires. Setting
                // slider.Value runs the ValueChanged handler below, which does the redistribution.
                if (_isUpdating) return;
                double currentValue = slider.Value;
                double newValue = Math.Max(0, currentValue - 1);
                if (Math.Abs(newValue - currentValue) > 0.01)
                {
                    slider.Value = newValue;
                }
            };

            increaseButton.Click += (s, e) =>
            {
                // Same as the decrease button, but clamped at 100.
                if (_isUpdating) return;
                double currentValue = slider.Value;
                double newValue = Math.Min(100, currentValue + 1);
                if (Math.Abs(newValue - currentValue) > 0.01)
                {
                    slider.Value = newValue;
                }
            };

            // Slider value changed event
            slider.ValueChanged += (s, e) =>
            {
                // The guard also stops nested ValueChanged events: the rounding assignment below,
                // and every slider that DistributeDelta sets, fire ValueChanged again and return
                // here without redistributing.
                if (_isUpdating) return;
                _isUpdating = true;

                // Round to 2 decimal places to prevent infinite loops
                double roundedValue = Math.Round(slider.Value, 2);
                // Dragging produces long decimals. Snapping to 2 decimals keeps the box, the total
                // and the pending values consistent; for example, 33.3333 becomes 33.33.
                if (Math.Abs(roundedValue - slider.Value) > 0.001)
                {
                    slider.Value = roundedValue;
                }

                // Delta (change in value)
                float oldRate = (float)Math.Round(PercentToRate((float)e.OldValue), 4);
                float newRate = (float)Math.Round(PercentToRate((float)slider.Value), 4);
                float delta = newRate - oldRate;
                
                // Store raw value changed by the user
                _pendingChanges[fieldName] = newRate;
                
                // Redistribute delta proportionally among OTHER slots
                DistributeDelta(slider, delta);
                
                // The box is refreshed from the slider, which now holds the rounded value, not
                // from the event arguments.
                valueTextBox.Text = $"{slider.Value:F2}";

                // UpdateTotalRateDisplay sums the pending value of every occupied slot, so the
                // total and its colour reflect the state after redistribution.
                UpdateTotalRateDisplay();
                _isUpdating = false;
            };

            // Value text box event - recalculates normalized values
            valueTextBox.LostFocus += (s, e) =>
            {
                // A typed value takes effect only when focus leaves the box, either by clicking
                // elsewhere or through the Enter handler below.
                if (_isUpdating) return;

                // Input is parsed with the current culture, rounded to 2 decimals and clamped to
                // 0–100. Text that does not parse is replaced with the slider's current value.
                if (double.TryParse(valueTextBox.Text, out double newValue))
                {
                    newValue = Math.Round(newValue, 2); // Round to 2 decimal places
                    newValue = Math.Max(0, Math.Min(100, newValue));

                    // The guard is raised before slider.Value is set, so the slider's own
                    // ValueChanged handler returns early. This handler then does the same pending
                    // update and redistribution itself, with the delta measured from the slider
                    // value before the edit.
                    _isUpdating = true;
                    
                    float oldRate = (float)Math.Round(PercentToRate((float)slider.Value), 4);
                    float proposedNewRate = (float)Math.Round(PercentToRate((float)newValue), 4);
                    float delta = proposedNewRate - oldRate;
                    
                    slider.Value = newValue;

                    // Store raw value
                    _pendingChanges[fieldName] = proposedNewRate;
                    
                    // Distribute proportionally, as the slider does
                    DistributeDelta(slider, delta);
                    
                    valueTextBox.Text = $"{slider.Value:F2}";

                    UpdateTotalRateDisplay();
                    _isUpdating = false;
                }
                else
                {
                    valueTextBox.Text = $"{slider.Value:F2}";
                }
            };

            // Handle Enter key on text box
            valueTextBox.KeyDown += (s, e) =>
            {
                // Enter moves focus to the next control, which raises LostFocus and commits the
                // typed value.
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    valueTextBox.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                }
            };

            return border;
        }
        
        // Distribute delta to keep normalization
        // Simple proportional: increase one, decrease others proportionally (maintain total = MaxRate)
        private void DistributeDelta(Slider currentSlider, float delta)
        {
            // Gives each other card a share of the budget left after the current slider, in
            // proportion to its present value, working entirely in UI percent. Example: the
            // current slider is set to 40 and the others are at 30 and 10, so 60 is left to share;
            // shares of 0.75 and 0.25 give 45 and 15. Each new value goes through
            // UpdateSliderData, so the pending entries of all other cards are rewritten too. The
            // callers raise _isUpdating first, so the ValueChanged events of the sliders set here
            // do nothing.
            var otherSliders = _sliders.Where(s => s.slider != currentSlider).ToList();
            // With a single card there is nothing to rebalance, and its own value stands even if
            // it is below 100.
            if (otherSliders.Count == 0) return;

            // Calculate total of other sliders
            double totalOthers = otherSliders.Sum(s => s.slider.Value);
            
            // Calculate remaining budget (after current value)
            double remaining = 100.0 - Math.Round(currentSlider.Value, 2);
            // If the others sum to 0 there is no proportion to follow, and if the current slider
            // is at 100 nothing is left to share. In either case every other card is set to 0. A
            // card at 0 also gets a zero proportional share in the normal path.
            if (totalOthers == 0 || remaining <= 0)
            {
                // Nothing to distribute - set all others to 0
                foreach (var (slider, _, _, fieldName) in otherSliders)
                {
                    slider.Value = 0;
                    // The text box is found by slider identity in _sliders so it can be passed
                    // along with the new value.
                    UpdateSliderData(slider, fieldName, _sliders.First(s => s.slider == slider).textBox);
                }
                return;
            }
            
            // Distribute remaining budget proportionally
            var targets = new List<(int index, double value, double rounded)>();
            double totalDistributed = 0;
            
            for (int i = 0; i < otherSliders.Count; i++)
            {
                var (slider, textBox, valueLabel, fieldName) = otherSliders[i];
                double proportion = slider.Value / totalOthers;
                double assignedValue = remaining * proportion;
                
                // Each share is rounded to 2 decimals and clamped to 0–100 before it is summed, so
                // totalDistributed can drift from remaining by the accumulated rounding.
                double rounded = Math.Round(assignedValue, 2);
                rounded = Math.Max(0, Math.Min(100, rounded));
                
                targets.Add((i, assignedValue, rounded));
                totalDistributed += rounded;
            }
            
            // Adjust largest item to reach exact total
            double adjustment = remaining - totalDistributed;
            // A rounding gap larger than 0.01 goes entirely to the card with the largest rounded
            // target. Among ties the first in slot order wins, because LINQ ordering is stable.
            // The adjusted value is rounded and clamped again.
            if (Math.Abs(adjustment) > 0.01)
            {
                var largestIdx = targets.Select((t, i) => new { t.rounded, i })
                    .OrderByDescending(x => x.rounded).First().i;
                var item = targets[largestIdx];
                double adjustedRounded = Math.Round(item.rounded + adjustment, 2);
                adjustedRounded = Math.Max(0, Math.Min(100, adjustedRounded));
                targets[largestIdx] = (item.index, item.value, adjustedRounded);
            }
            
            // Apply final distribution
            foreach (var (listIndex, _, roundedValue) in targets)
            {
                var (slider, textBox, _, fieldName) = otherSliders[listIndex];
                // Setting each slider fires its ValueChanged, which returns at once under the
                // caller's guard; UpdateSliderData then records the value.
                slider.Value = roundedValue;
                UpdateSliderData(slider, fieldName, textBox);
            }
        }

        /// <summary>
        /// Converts the slider's UI percent to the stored format, rounded to 4 decimals, and writes
        /// it to the box and to _pendingChanges. Example: 12.34 on a fraction table is stored as
        /// 0.1234.
        /// </summary>
        private void UpdateSliderData(Slider slider, string fieldName, TextBox textBox)
        {
            // Convert slider value back to real rate
            float realRate = (float)Math.Round(PercentToRate((float)slider.Value), 4);
            
            // Update display immediately
            textBox.Text = $"{slider.Value:F2}";
            
            // Store in pending changes
            _pendingChanges[fieldName] = realRate;
        }

        /// <summary>
        /// Empties a slot in place rather than shifting later slots, by writing ID 0 and chance 0
        /// into the row and into any matching EditableProperty. The slot's pending entry is removed
        /// too, so a later apply cannot write the old rate back. It then raises _onDataChanged and
        /// rebuilds, which drops the card because its ID is now 0.
        /// </summary>
        private void RemoveItem(int slotIndex)
        {
            if (_rowData == null) return;

            // The table's field names
            string itemIdField = GetItemIdField(slotIndex);
            string dropChanceField = GetDropChanceField(slotIndex);

            // Get current itemId for logging (before we clear it)
            int itemId = 0;
            // The old ID is read only for the log line; a missing or unparsable value leaves it at
            // 0.
            if (_rowData.TryGetValue(itemIdField, out var idObj) && idObj != null)
                int.TryParse(idObj.ToString(), out itemId);

            // Update _rowData directly with zeros
            // Use 0f (float literal) for drop chance to keep consistent type
            _rowData[itemIdField] = 0;
            // Writing 0f keeps the drop-chance value a float, which the readers' float pattern
            // match picks up directly without parsing.
            _rowData[dropChanceField] = 0f;

            // Remove from pending changes - don't track removals separately
            _pendingChanges.Remove(dropChanceField);

            // Also update EditableProperty if it still exists
            if (_editableProperties != null)
            {
                if (_editableProperties.TryGetValue(itemIdField, out var idProp))
                    idProp.Value = 0;
                if (_editableProperties.TryGetValue(dropChanceField, out var rateProp))
                    rateProp.Value = 0f;  // Use 0f for consistency
            }

            Debug.WriteLine($"[DropTablePreview] ✓ Removed Item {itemId} from slot {slotIndex} ({itemIdField})");

            // Trigger auto-save via callback
            _onDataChanged?.Invoke();

            // Refresh display
            RefreshDisplay();
        }

        /// <summary>
        /// Finds the first empty slot, counts the occupied slots for the dialog text, asks for an
        /// item ID and writes it with a zero rate. It changes the row at once rather than going
        /// through pending values, then raises _onDataChanged and rebuilds so the new card appears.
        /// </summary>
        private void AddItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (_rowData == null) return;

            // MaxItems depends on the table
            int maxItems = _tableId == 45 ? 32 : 64;

            // Find first empty slot
            int emptySlot = -1;
            // A slot is empty when its ID key is missing, null or parses to 0; a non-numeric ID
            // does not count as empty. Example: slots 1–3 filled and slot 4 at 0 gives emptySlot
            // 4.
            for (int i = 1; i <= maxItems; i++)
            {
                string itemIdField = GetItemIdField(i);
                if (_rowData.TryGetValue(itemIdField, out var itemIdObj))
                {
                    if (itemIdObj == null || (int.TryParse(itemIdObj.ToString(), out int id) && id == 0))
                    {
                        emptySlot = i;
                        break;
                    }
                }
                else
                {
                    // Field doesn't exist, it's empty
                    emptySlot = i;
                    break;
                }
            }

            // -1 means every one of the maxItems slots holds an ID, so nothing is added.
            if (emptySlot == -1)
            {
                MessageBox.Show($"No empty slots available (max {maxItems} items).", "Drop Table Full", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Count current items
            int currentCount = 0;
            // Counts only IDs that parse to a positive number; the count feeds the dialog's "n/max
            // items" line.
            for (int i = 1; i <= maxItems; i++)
            {
                string itemIdField = GetItemIdField(i);
                if (_rowData.TryGetValue(itemIdField, out var itemIdObj) && itemIdObj != null)
                {
                    if (int.TryParse(itemIdObj.ToString(), out int id) && id > 0)
                        currentCount++;
                }
            }

            // Show input dialog for Item ID
            var itemId = ShowAddItemDialog(emptySlot, currentCount, maxItems);
            // A null result means the dialog closed without a choice, and a non-positive ID is
            // rejected here as well.
            if (itemId == null || itemId <= 0) return; // User cancelled

            // Set item ID as INTEGER (not string)
            string newItemIdField = GetItemIdField(emptySlot);
            _rowData[newItemIdField] = itemId.Value;
            
            // Default drop chance as float literal
            string newDropChanceField = GetDropChanceField(emptySlot);
            // The new item starts at 0, so the total does not change until its slider is moved and
            // DistributeDelta rebalances the others.
            _rowData[newDropChanceField] = 0f;

            // Also update EditableProperty if it exists
            if (_editableProperties != null)
            {
                if (_editableProperties.TryGetValue(newItemIdField, out var idProp))
                    idProp.Value = itemId.Value;
                if (_editableProperties.TryGetValue(newDropChanceField, out var rateProp))
                    rateProp.Value = 0f;  // Use 0f for consistency
            }

            // Refresh display to show new item
            Debug.WriteLine($"[DropTablePreview] ✓ Added Item {itemId.Value} to slot {emptySlot} ({newItemIdField})");
            _onDataChanged?.Invoke();
            RefreshDisplay();
        }

        /// <summary>
        /// Builds and shows a modal, borderless search dialog and returns the chosen ID. It returns
        /// null when the dialog is closed by Cancel, Escape or any other way without a choice. A
        /// result is set either by Add with text that parses to a positive integer or by
        /// double-clicking a search result.
        /// </summary>
        private int? ShowAddItemDialog(int slotNumber, int currentCount, int maxItems)
        {
            int? dialogResult = null;
            // Window.GetWindow finds the window hosting this control so the dialog can be owned by
            // it and centred on it.
            var parentWindow = Window.GetWindow(this);
            
            // Track whether we're programmatically selecting (to prevent search-on-fill)
            bool isSelectingFromList = false;
            
            // WPF accepts AllowsTransparency only with WindowStyle None. Together with the
            // transparent background, this lets the rounded Border below act as the visible
            // window. SizeToContent lets the height grow between 210 and 500 as results appear.
            var dialog = new Window
            {
                Title = "Add Item",
                Width = 380,
                MinHeight = 210,
                MaxHeight = 500,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent
            };

            // Rounded panel wrapper
            var panel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 15,
                    Opacity = 0.5,
                    ShadowDepth = 3
                }
            };

            // Dialog content stack
            var titleBar = new StackPanel
            {
                Margin = new Thickness(20, 16, 20, 16)
            };

            // Header row with icon + title
            var headerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            headerRow.Children.Add(new TextBlock
            {
                Text = "📦",
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            headerRow.Children.Add(new TextBlock
            {
                Text = "Add Item to Drop Table",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleBar.Children.Add(headerRow);

            // Slot + count info
            titleBar.Children.Add(new TextBlock
            {
                Text = $"Slot #{slotNumber}  •  {currentCount}/{maxItems} items",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Input TextBox
            var inputBox = new TextBox
            {
                Height = 34,
                FontSize = 13,
                Padding = new Thickness(10, 6, 10, 6),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                BorderThickness = new Thickness(1),
                CaretBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = "Search by name or enter ID..."
            };
            // The placeholder is real text in the box, and every handler compares against the same
            // literal, so all copies must stay identical.
            titleBar.Children.Add(inputBox);

            // Results ListBox (hidden by default)
            var resultsList = new ListBox
            {
                MaxHeight = 200,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 4, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                BorderThickness = new Thickness(1),
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                FontSize = 12
            };
            // The container style gives each result row padding, a hand cursor and the dialog's
            // colours.
            var itemContainerStyle = new Style(typeof(ListBoxItem));
            itemContainerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 5, 8, 5)));
            itemContainerStyle.Setters.Add(new Setter(CursorProperty, System.Windows.Input.Cursors.Hand));
            itemContainerStyle.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            itemContainerStyle.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(200, 200, 200))));
            resultsList.ItemContainerStyle = itemContainerStyle;
            titleBar.Children.Add(resultsList);

            // DB status message
            var statusText = new TextBlock
            {
                FontSize = 10,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100))
            };
            titleBar.Children.Add(statusText);

            // Button panel (bottom)
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 75,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var addBtn = new Button
            {
                Content = "Add",
                Width = 75,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Handle placeholder text
            inputBox.GotFocus += (s, ev) => 
            { 
                // Clears the placeholder on focus and switches to the normal text colour; text the
                // user typed is kept.
                if (inputBox.Text == "Search by name or enter ID...")
                {
                    inputBox.Text = "";
                    inputBox.Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220));
                }
            };
            // isSelectingFromList is true only while a selection writes an ID into the box; during
            // that time an empty box is not refilled with the placeholder.
            inputBox.LostFocus += (s, ev) => 
            { 
                // Don't restore placeholder if we just selected from list
                if (string.IsNullOrWhiteSpace(inputBox.Text) && !isSelectingFromList)
                {
                    inputBox.Text = "Search by name or enter ID...";
                    inputBox.Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100));
                }
            };

            // Live search as user types
            inputBox.TextChanged += (s, ev) =>
            {
                string text = inputBox.Text;
                // Placeholder or blank text hides both the results and the status line.
                if (text == "Search by name or enter ID..." || string.IsNullOrWhiteSpace(text))
                {
                    resultsList.Visibility = Visibility.Collapsed;
                    statusText.Visibility = Visibility.Collapsed;
                    return;
                }

                // If user typed a number, show as direct ID input hint
                if (int.TryParse(text.Trim(), out _))
                {
                    // A numeric entry is taken as a direct ID, so no search runs and the list
                    // hides. The border is reset to the neutral colour, clearing any earlier error
                    // or selection colour.
                    resultsList.Visibility = Visibility.Collapsed;
                    statusText.Visibility = Visibility.Collapsed;
                    inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66));
                    return;
                }

                // Search by name in cache
                if (_itemCacheManager == null || text.Length < 2)
                {
                    // Name search needs a cache and at least two characters.
                    resultsList.Visibility = Visibility.Collapsed;
                    statusText.Visibility = Visibility.Collapsed;
                    return;
                }

                // The query text and a limit of 15 go to the cache, and the list is rebuilt from
                // scratch on each keystroke.
                var results = _itemCacheManager.SearchByName(text, 15);
                resultsList.Items.Clear();

                foreach (var item in results)
                {
                    var itemRow = new StackPanel { Orientation = Orientation.Horizontal };
                    itemRow.Children.Add(new TextBlock 
                    { 
                        Text = $"[{item.ID}]", 
                        FontWeight = FontWeights.Bold, 
                        Foreground = new SolidColorBrush(Color.FromRgb(86, 156, 214)),
                        Margin = new Thickness(0, 0, 8, 0),
                        FontSize = 12
                    });
                    itemRow.Children.Add(new TextBlock 
                    { 
                        Text = item.Name, 
                        Foreground = new SolidColorBrush(Color.FromRgb(206, 206, 206)),
                        FontSize = 12,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    // Tag carries the ID for selection and double-click, and those handlers read
                    // it only when it is an int.
                    var listItem = new ListBoxItem { Content = itemRow, Tag = item.ID };
                    resultsList.Items.Add(listItem);
                }

                // With no matches the empty list is hidden, but the status line stays visible with
                // "No items found".
                resultsList.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                statusText.Text = results.Count > 0 ? $"{results.Count} results found" : "No items found";
                statusText.Visibility = Visibility.Visible;
            };

            // Selecting a result fills in its ID
            resultsList.SelectionChanged += (s, ev) =>
            {
                // A result selected by click or by the Up/Down keys has its ID copied into the
                // box. Those digits then make TextChanged hide the list, as for a directly typed
                // ID.
                if (resultsList.SelectedItem is ListBoxItem lbi && lbi.Tag is int selectedId)
                {
                    // Flag to prevent TextChanged from triggering a new search
                    isSelectingFromList = true;
                    inputBox.Text = selectedId.ToString();
                    inputBox.Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220));
                    inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green border = valid
                    resultsList.Visibility = Visibility.Collapsed;
                    statusText.Visibility = Visibility.Collapsed;
                    inputBox.Focus();
                    inputBox.CaretIndex = inputBox.Text.Length;
                    isSelectingFromList = false;
                }
            };

            resultsList.MouseDoubleClick += (s, ev) =>
            {
                if (resultsList.SelectedItem is ListBoxItem lbi && lbi.Tag is int selectedId)
                {
                    // A double-click accepts the selected result at once, without going through
                    // Add's parsing.
                    dialogResult = selectedId;
                    dialog.Close();
                }
            };

            // Add button click
            addBtn.Click += (s, ev) =>
            {
                // The placeholder counts as empty. Only a positive integer closes the dialog;
                // anything else turns the border red and returns focus to the box.
                string text = inputBox.Text == "Search by name or enter ID..." ? "" : inputBox.Text;
                if (int.TryParse(text.Trim(), out int parsedId) && parsedId > 0)
                {
                    dialogResult = parsedId;
                    dialog.Close();
                }
                else
                {
                    // Show error
                    inputBox.BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    inputBox.Focus();
                }
            };

            // Cancel button click
            cancelBtn.Click += (s, ev) => dialog.Close();

            // Enter key on the dialog = click Add (or select from search results)
            dialog.PreviewKeyDown += (s, ev) =>
            {
                if (ev.Key == System.Windows.Input.Key.Enter)
                {
                    // Enter goes through the Add button's Click handler so it gets the same
                    // validation, and Handled stops the key from also reaching the focused
                    // control.
                    addBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    ev.Handled = true;
                }
                else if (ev.Key == System.Windows.Input.Key.Escape)
                {
                    dialog.Close();
                    ev.Handled = true;
                }
                else if (ev.Key == System.Windows.Input.Key.Down && resultsList.Visibility == Visibility.Visible)
                {
                    // Arrow keys move the selection only while results are showing, and they stop
                    // at the first and last entries. Each move fires SelectionChanged, which fills
                    // in the ID.
                    if (resultsList.SelectedIndex < resultsList.Items.Count - 1)
                        resultsList.SelectedIndex++;
                    ev.Handled = true;
                }
                else if (ev.Key == System.Windows.Input.Key.Up && resultsList.Visibility == Visibility.Visible)
                {
                    if (resultsList.SelectedIndex > 0)
                        resultsList.SelectedIndex--;
                    ev.Handled = true;
                }
            };

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(addBtn);
            titleBar.Children.Add(btnPanel);

            panel.Child = titleBar;

            // Make panel draggable
            panel.MouseLeftButtonDown += (s, ev) =>
            {
                // DragMove throws when the left mouse button is not pressed, and the empty catch
                // ignores that.
                try { dialog.DragMove(); }
                catch { }
            };

            // Add rounded panel to window content
            dialog.Content = panel;
            // Focusing the box on load fires GotFocus, which clears the placeholder, so typing can
            // start at once.
            dialog.Loaded += (s, ev) =>
            {
                inputBox.Focus();
                inputBox.SelectAll();
            };

            // ShowDialog blocks until one of the handlers calls Close; dialogResult holds whatever
            // they set, or null.
            dialog.ShowDialog();
            return dialogResult;
        }

        /// <summary>
        /// Scales each occupied slot's current rate, taking a pending value first and the row value
        /// otherwise, by MaxRate / total. The results are stored as pending values only, and
        /// nothing reaches the row until apply. Example in fraction format: 0.2 and 0.3 total 0.5,
        /// so the factor is 2 and the results are 0.4 and 0.6. Unlike NormalizeRates it also scales
        /// up, and a zero total returns with nothing changed.
        /// </summary>
        private void NormalizeButton_Click(object sender, RoutedEventArgs e)
        {
            // NORMALIZE BUTTON: Scale all items proportionally to reach exactly 100%
            if (_rowData == null) return;

            // Collect all non-empty item rates with their ABSOLUTE VALUES (not converted)
            var itemRates = new Dictionary<string, float>();
            
            // MaxItems depends on the table
            int maxItems = _tableId == 45 ? 32 : 64;

            // Scan all rows to find all existing rates
            for (int i = 1; i <= maxItems; i++)
            {
                string itemIdField = GetItemIdField(i);
                string dropChanceField = GetDropChanceField(i);
                
                if (_rowData.TryGetValue(itemIdField, out var itemIdObj) && itemIdObj != null)
                {
                    if (int.TryParse(itemIdObj.ToString(), out int itemId) && itemId > 0)
                    {
                        // Get current rate (from _pendingChanges if exists, else from _rowData)
                        float currentRate = 0f;
                        if (_pendingChanges.TryGetValue(dropChanceField, out float pendingRate))
                        {
                            currentRate = pendingRate;
                        }
                        else if (_rowData.TryGetValue(dropChanceField, out var dropChanceObj) && dropChanceObj != null)
                        {
                            if (dropChanceObj is float f) currentRate = f;
                            else if (float.TryParse(dropChanceObj.ToString(), out var r)) currentRate = r;
                        }
                        
                        itemRates[dropChanceField] = currentRate;
                    }
                }
            }

            if (itemRates.Count == 0) return;

            // Calculate total of all non-empty item rates
            float totalRate = itemRates.Values.Sum();
            
            // A zero total gives no proportions to scale by and would make the factor a division
            // by zero.
            if (totalRate <= 0) return;

            Debug.WriteLine($"[DropTable] Auto 100%: Found {itemRates.Count} items, total = {RateToPercent(totalRate):F2}%");

            // Calculate proportional scale factor to reach exactly 100
            float normalizeFactor = MaxRate / totalRate;

            // Clear pending changes and apply normalized values
            _pendingChanges.Clear();

            // Pending was cleared above and is refilled only for occupied slots, so a pending
            // entry for a slot without an item is dropped here.
            foreach (var kvp in itemRates)
            {
                float normalized = (float)Math.Round(kvp.Value * normalizeFactor, 4);
                _pendingChanges[kvp.Key] = normalized;

                Debug.WriteLine($"[DropTable] {kvp.Key}: {RateToPercent(kvp.Value):F2}% → {RateToPercent(normalized):F2}%");
            }

            // Update all sliders and text boxes with normalized values (for preview)
            foreach (var (parsedSlider, parsedTextBox, _, parsedFieldName) in _sliders)
            {
                if (_pendingChanges.TryGetValue(parsedFieldName, out float normalizedValue))
                {
                    // The guard is raised around each assignment so the slider's ValueChanged does
                    // not redistribute the freshly normalized values.
                    _isUpdating = true;
                    parsedSlider.Value = Math.Round(RateToPercent(normalizedValue), 2);
                    parsedTextBox.Text = $"{RateToPercent(normalizedValue):F2}";
                    _isUpdating = false;
                }
            }

            // Update display but DON'T apply yet (user will click Apply)
            UpdateTotalRateDisplay();
            
            Debug.WriteLine($"[DropTablePreview] ✓ Normalized {itemRates.Count} items to 100% in pending changes (not applied yet)");
        }

        /// <summary>
        /// Does nothing unless there are pending changes. The order matters. Pending values are
        /// written into the row first, and NormalizeRates then scales the row down if it is over
        /// the maximum. Only after that are EditableProperty values synced from the row, so the
        /// properties receive the scaled numbers.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_rowData != null && _pendingChanges.Count > 0)
            {
                // Written and missing fields; Apply reports only when a field was written
                int successCount = 0;
                int notFoundCount = 0;
                
                Debug.WriteLine($"[DropTable] Applying {_pendingChanges.Count} rate changes (auto-adjusted)...");
                Debug.WriteLine("[DropTable] Updating _rowData with new values...");
                
                // Update _rowData with new values
                foreach (var change in _pendingChanges)
                {
                    // Only keys that already exist in the row are written; a pending field the row
                    // lacks is counted as not found and never added.
                    if (_rowData.ContainsKey(change.Key))
                    {
                        Debug.WriteLine($"[DropTable] RowData {change.Key}: {_rowData[change.Key]} -> {change.Value}");
                        _rowData[change.Key] = change.Value;
                        successCount++;
                    }
                    else
                    {
                        Debug.WriteLine($"[DropTable] ⚠ Field not found in RowData: {change.Key}");
                        notFoundCount++;
                    }
                }
                
                Debug.WriteLine("[DropTable] Normalizing rates to 100%...");
                NormalizeRates();
                
                Debug.WriteLine("[DropTable] Syncing EditableProperty with updated _rowData...");
                
                // Sync EditableProperty
                foreach (var change in _pendingChanges)
                {
                    // Only keys in _pendingChanges are synced, and only when a property with that
                    // key exists.
                    if (_editableProperties != null && 
                        _editableProperties.TryGetValue(change.Key, out var prop))
                    {
                        var oldPropValue = prop.Value;
                        // The row's value, as NormalizeRates may have scaled it
                        var newValue = _rowData.TryGetValue(change.Key, out var rowValue) ? rowValue : change.Value;
                        Debug.WriteLine($"[DropTable] EditableProperty {change.Key}: {oldPropValue} -> {newValue}");
                        
                        // Force reset to ensure OnPropertyChanged is triggered
                        if (oldPropValue?.Equals(newValue) == true)
                        {
                            // This runs only when the new value equals the old one. Setting null
                            // first, with a Render-priority dispatcher call in between, makes the
                            // assignment below a real change. Application.Current being null skips
                            // the dispatcher call.
                            prop.Value = null;
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, 
                                System.Windows.Threading.DispatcherPriority.Render);
                        }
                        
                        prop.Value = newValue;
                    }
                }

                // Clear pending changes
                _pendingChanges.Clear();
                
                Debug.WriteLine($"[DropTable] ✓ Applied {successCount} changes to RowData, {notFoundCount} not found");
                
                // Trigger auto-save via callback
                if (successCount > 0)
                {
                    Debug.WriteLine("[DropTable] Invoking callback → Final cache update");
                    // Callbacks run only when at least one field was written, and _onDataChanged
                    // always runs before _onApplyCompleted.
                    _onDataChanged?.Invoke();
                    
                    // Reload SelectedRowProperties to sync with the saved record
                    Debug.WriteLine("[DropTable] Invoking onApplyCompleted → Reload SelectedRowProperties");
                    _onApplyCompleted?.Invoke();
                }
            }
        }

        /// <summary>
        /// Sums the rates of occupied slots, preferring pending values, and shows the total as UI
        /// percent with one decimal. The colour uses the same 0.0001 margin as NormalizeRates, with
        /// one colour each for over MaxRate, under it, and within the margin. Example in fraction
        /// format: a pending 0.6 and a row value of 0.5 give 1.1, shown as 110.0% in the over
        /// colour.
        /// </summary>
        private void UpdateTotalRateDisplay()
        {
            if (_rowData == null) return;

            // Calculate TOTAL including pending changes (so total updates as user edits)
            float total = 0f;

            // MaxItems depends on the table
            int maxItems = _tableId == 45 ? 32 : 64;

            for (int i = 1; i <= maxItems; i++)
            {
                string itemIdField = GetItemIdField(i);
                string dropChanceField = GetDropChanceField(i);
                
                if (_rowData.TryGetValue(itemIdField, out var itemIdObj) && itemIdObj != null)
                {
                    if (int.TryParse(itemIdObj.ToString(), out int itemId) && itemId > 0)
                    {
                        // Use pending value if available, otherwise use _rowData
                        if (_pendingChanges.TryGetValue(dropChanceField, out float pendingRate))
                        {
                            total += pendingRate;
                        }
                        else if (_rowData.TryGetValue(dropChanceField, out var dropChanceObj) && dropChanceObj != null)
                        {
                            float rate = 0f;
                            if (dropChanceObj is float f) rate = f;
                            else if (float.TryParse(dropChanceObj.ToString(), out var r)) rate = r;
                            total += rate;
                        }
                    }
                }
            }

            // The text is rounded to one decimal, but the colour uses the unrounded sum. For
            // example, a total of 0.9996 in fraction format displays as 100.0% yet is coloured as
            // under.
            TotalRateText.Text = $"{RateToPercent(total):F1}%";
            
            // Change color based on total
            if (total > MaxRate + 0.0001f)
            {
                TotalRateText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Red for over 100%
            }
            else if (total < MaxRate - 0.0001f)
            {
                TotalRateText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange for under 100%
            }
            else
            {
                TotalRateText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green for 100%
            }
        }
    }
}
