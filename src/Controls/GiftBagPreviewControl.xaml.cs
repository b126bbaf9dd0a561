/*
 * Shows one gift-bag record as a grid of 16 reward slots, a record header and a panel of extra
 * requirement fields, and sends edits out through ItemQuickEditRequested. LoadGiftBagData keeps
 * the row dictionary, rebuilds the slots, fills the header and then copies the extra fields into
 * the XAML inputs. A slot click opens a modal dialog for that slot's fields, and the Apply button
 * collects the extra fields. Both raise the event with a dictionary of changed field names to text
 * and never write into the stored row. The optional item cache supplies item names, icons, name
 * search and the class list behind the two 64-bit class masks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaLix.Services;

namespace DalsaLix.Controls
{
    public partial class GiftBagPreviewControl : UserControl
    {
        /// <summary>
        /// Slot indexes run from 1 to this value and map to field names Item_1_ID through
        /// Item_16_ID, so changing it changes which fields are read and edited.
        /// </summary>
        private const int MAX_ITEMS = 16;
        /// <summary>
        /// The row currently shown, kept by reference from the caller and read through
        /// GetFieldValue. Edits are sent by event and never stored here, so a reopened dialog shows
        /// the old values until the caller reloads the row. Null means nothing is loaded, and slot
        /// clicks and Apply then do nothing.
        /// </summary>
        private Dictionary<string, object?>? _currentGiftData;
        /// <summary>
        /// Optional. Without it, slots show raw ids, tooltips have no names, name search stays
        /// hidden and the class list is empty.
        /// </summary>
        private ItemCacheManager? _itemCacheManager;
        private string _dataPath = "";
        /// <summary>
        /// Together these form one 128-bit class mask: class ids 0 to 63 live in the first word and
        /// 64 and up in the second. They are edited in memory by the class popup and written to the
        /// record only on Apply.
        /// </summary>
        private ulong _comboId1 = 0, _comboId2 = 0;
        /// <summary>
        /// The required-item box that the shared search list writes into. It is set by focus and by
        /// typing, so the list fills whichever of the two boxes was used last.
        /// </summary>
        private TextBox? _activeReqItemTextBox;
        /// <summary>
        /// Set while a search pick writes into a required-item box, so the TextChanged handler does
        /// not treat that write as a new query.
        /// </summary>
        private bool _isSelectingReqItem = false;

        /// <summary>
        /// Raised by the slot dialog's Save and by Apply. ItemId is always 0, and UpdatedProperties
        /// holds only the fields that dialog or panel covers, as raw text.
        /// </summary>
        public event EventHandler<ItemQuickEditEventArgs>? ItemQuickEditRequested;

        /// <summary>
        /// InitializeComponent must run first because both following calls use named elements from
        /// the XAML.
        /// </summary>
        public GiftBagPreviewControl()
        {
            InitializeComponent();
            GenerateEmptySlots();
            AttachExtendedEventHandlers();
        }

        /// <summary>
        /// Slots and tooltips already built keep their cache-less form until the next
        /// LoadGiftBagData, so this should be called before a row is loaded.
        /// </summary>
        public void SetItemCacheManager(ItemCacheManager cacheManager, string dataPath)
        {
            _itemCacheManager = cacheManager;
            _dataPath = dataPath;
        }

        /// <summary>
        /// Builds 16 "+" slots and blanks the header. The count label shows 0 and the extra fields
        /// are left untouched.
        /// </summary>
        private void GenerateEmptySlots()
        {
            ItemsGrid.Children.Clear();
            for (int i = 1; i <= MAX_ITEMS; i++)
            {
                var slot = CreateItemSlot(i, 0);
                ItemsGrid.Children.Add(slot);
            }
            UpdateItemCountLabel(0);
            UpdateRecordInfo(null);
        }

        /// <summary>
        /// A null row resets the grid and header and drops the previous record, so slot clicks and
        /// Apply no longer edit it; the extended fields keep their text.
        /// </summary>
        public void LoadGiftBagData(Dictionary<string, object?>? rowData)
        {
            if (rowData == null)
            {
                _currentGiftData = null;
                GenerateEmptySlots();
                return;
            }

            // The row must be stored before PopulateExtendedFields runs, because that method reads
            // every value through GetFieldValue, which looks at this field and not at its
            // argument.
            _currentGiftData = rowData;
            ItemsGrid.Children.Clear();

            int actualItemCount = 0;
            for (int i = 1; i <= MAX_ITEMS; i++)
            {
                int itemId = 0;
                string fieldName = $"Item_{i}_ID";
                // A missing, null or non-integer id counts as 0 and gives an empty "+" slot. A
                // negative id does too, because only ids above 0 are filled.
                if (_currentGiftData.TryGetValue(fieldName, out var val) && val != null && int.TryParse(val.ToString(), out int parsed))
                {
                    itemId = parsed;
                }
                if (itemId > 0) actualItemCount++;

                var slot = CreateItemSlot(i, itemId);
                ItemsGrid.Children.Add(slot);
            }

            // The shown count prefers the record's Item_Count over the number of filled slots. For
            // example, ids in slots 1 and 3 with Item_Count "5" show "5 / 16", and with no
            // parsable Item_Count they show "2 / 16".
            int displayCount = actualItemCount;
            if (_currentGiftData.TryGetValue("Item_Count", out var itemCountVal) && itemCountVal != null && int.TryParse(itemCountVal.ToString(), out int itemCount))
            {
                displayCount = itemCount;
            }

            UpdateItemCountLabel(displayCount);

            // Gift_Record info header
            UpdateRecordInfo(rowData);

            // Extended fields
            PopulateExtendedFields(rowData);
        }

        /// <summary>
        /// Fills the header labels from the row. A null row shows dashes and no icon.
        /// </summary>
        private void UpdateRecordInfo(Dictionary<string, object?>? rowData)
        {
            if (rowData == null)
            {
                RecordIdName.Text = "—";
                RecordLevel.Text = "—";
                RecordFaction.Text = "—";
                RecordIcon.Source = null;
                return;
            }

            // Missing or null values fall back to "?" for the id and "" for the name. For example,
            // id 12 with name "Box" shows "12 — Box", and with no name it shows "ID: 12".
            string id = rowData.TryGetValue("ID", out var idVal) && idVal != null ? idVal.ToString() ?? "?" : "?";
            string name = rowData.TryGetValue("Name", out var nameVal) && nameVal != null ? nameVal.ToString() ?? "" : "";
            // The level range shows as "min ~ max", with 0 for each missing bound.
            RecordIdName.Text = string.IsNullOrEmpty(name) ? $"ID: {id}" : $"{id} — {name}";

            string minLvl = rowData.TryGetValue("Required_Min_level", out var minVal) && minVal != null ? minVal.ToString() ?? "0" : "0";
            string maxLvl = rowData.TryGetValue("Required_Max_Level", out var maxVal) && maxVal != null ? maxVal.ToString() ?? "0" : "0";
            RecordLevel.Text = $"{minLvl} ~ {maxLvl}";

            string ascension = rowData.TryGetValue("Required_Ascension", out var asc) && asc != null ? asc.ToString() ?? "0" : "0";
            string godDevil = rowData.TryGetValue("God_Devil_Mask", out var gd) && gd != null ? gd.ToString() ?? "0" : "0";
            string factionInfo = "—";
            // This is a string comparison, so only the exact text "0" (or a missing value) counts
            // as unset. A value such as "00" still shows the faction line.
            if (ascension != "0" || godDevil != "0")
            {
                factionInfo = $"Ascension: {ascension}, GodDevil: {godDevil}";
            }
            RecordFaction.Text = factionInfo;

            // Icon chính
            try
            {
                // Only a positive integer icon path id is looked up. Any exception from the atlas
                // lookup falls to the catch and clears the icon instead of failing the load.
                if (rowData.TryGetValue("Icon_Path_ID", out var iconVal) && iconVal != null && int.TryParse(iconVal.ToString(), out int iconPathId) && iconPathId > 0)
                {
                    RecordIcon.Source = IconAtlasService.Instance.GetIconByIconPathId(iconPathId);
                }
                else
                {
                    RecordIcon.Source = null;
                }
            }
            catch { RecordIcon.Source = null; }
        }

        /// <summary>
        /// The label can disagree with the number of filled slots, because LoadGiftBagData may pass
        /// the record's Item_Count instead of the counted ids.
        /// </summary>
        private void UpdateItemCountLabel(int count)
        {
            if (ItemCountLabel != null)
            {
                ItemCountLabel.Text = $"Item Count: {count} / {MAX_ITEMS}";
            }
        }

        /// <summary>
        /// Tag holds the 1-based slot index. A slot with an id shows its icon, or the id as text
        /// when no icon is found. An empty slot shows "+".
        /// </summary>
        private Border CreateItemSlot(int slotIndex, int itemId)
        {
            var slot = new Border
            {
                Style = (Style)FindResource("ItemSlotStyle"),
                Tag = slotIndex,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Marking the event handled keeps the click from bubbling to parent elements. The
            // dialog itself returns at once when no row is loaded.
            slot.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                ShowQuickEditDialog(slotIndex);
            };

            // Only positive ids are treated as filled, the same rule LoadGiftBagData uses for
            // counting.
            if (itemId > 0)
            {
                // Load icon from IconAtlasService
                BitmapSource? iconSource = LoadItemIcon(itemId);

                if (iconSource != null)
                {
                    var image = new Image
                    {
                        Width = 40,
                        Height = 40,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        Source = iconSource,
                        Margin = new Thickness(2)
                    };
                    slot.Child = image;
                }
                else
                {
                    var textBlock = new TextBlock
                    {
                        Text = itemId.ToString(),
                        FontSize = 11,
                        Foreground = Brushes.LightGray,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    slot.Child = textBlock;
                }

                // The name line is added only when the cache knows the id, for example "Slot
                // 3\nItem ID: 501\nName: ...".
                string tooltip = $"Slot {slotIndex}\nItem ID: {itemId}";
                if (_itemCacheManager != null)
                {
                    var cachedItem = _itemCacheManager.GetItem(itemId);
                    if (cachedItem != null)
                        tooltip += $"\nName: {cachedItem.Name}";
                }
                slot.ToolTip = tooltip;
            }
            else
            {
                // Empty slots still open the dialog, which is how an item is added to a free slot.
                var plusSign = new TextBlock
                {
                    Text = "+",
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                slot.Child = plusSign;
                slot.ToolTip = $"Slot {slotIndex} (Empty) — Click to Add";
            }

            return slot;
        }

        /// <summary>
        /// Returns null when there is no cache, the id is not cached, its icon path id is missing
        /// or not positive, or the lookup throws. The caller then shows the id as text.
        /// </summary>
        private BitmapSource? LoadItemIcon(int itemId)
        {
            try
            {
                // Try get icon via ItemCache → Icon_Path_ID → IconAtlasService
                var cachedItem = _itemCacheManager?.GetItem(itemId);
                // The pattern match both unwraps the nullable and rejects null items, so a missing
                // item skips the lookup.
                if (cachedItem?.IconPathId is int iconPathId && iconPathId > 0)
                {
                    return IconAtlasService.Instance.GetIconByIconPathId(iconPathId);
                }
            }
            catch
            {
                // Silent fail
            }

            return null;
        }

        /// <summary>
        /// Builds and shows a modal dialog for one slot. Save sends only that slot's six fields,
        /// plus Item_Count when the slot changes between empty and filled. Cancel sends nothing.
        /// </summary>
        private void ShowQuickEditDialog(int slotIndex)
        {
            // With no row loaded the click is ignored, so the empty grid from GenerateEmptySlots
            // cannot raise edits.
            if (_currentGiftData == null) return;

            // Field names for this slot
            string idField = $"Item_{slotIndex}_ID";
            string chanceField = $"Item_{slotIndex}_Chance";
            string minField = $"Item_{slotIndex}_Min_Qty";
            string maxField = $"Item_{slotIndex}_Max_Qty";
            // Slot 1 uses the unsuffixed names and later slots are offset by one. For example,
            // slot 1 gives "Bids" and "Time_Limit", slot 2 gives "Bids_1" and "Time_Limit_1", and
            // slot 16 gives "Bids_15".
            string bidsField = slotIndex == 1 ? "Bids" : $"Bids_{slotIndex - 1}";
            string timeLimitField = slotIndex == 1 ? "Time_Limit" : $"Time_Limit_{slotIndex - 1}";

            // Current values
            string currentId = GetFieldValue(idField, "");
            string currentChance = GetFieldValue(chanceField, "");
            string currentMin = GetFieldValue(minField, "");
            string currentMax = GetFieldValue(maxField, "");
            string currentBids = GetFieldValue(bidsField, "0");
            string currentTimeLimitSeconds = GetFieldValue(timeLimitField, "0");

            string displayTime = "0 00:00:00";
            // Stored seconds are shown as "d hh:mm:ss". For example, 90061 becomes "1 01:01:01".
            // Zero, negative or non-numeric values show "0 00:00:00".
            if (long.TryParse(currentTimeLimitSeconds, out long totalSecs) && totalSecs > 0)
            {
                TimeSpan ts = TimeSpan.FromSeconds(totalSecs);
                displayTime = $"{ts.Days} {ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }

            // Returns null when the control is not inside a window, and the dialog then has no
            // owner to center on.
            Window? parentWindow = Window.GetWindow(this);
            // With no window chrome and a transparent background, the rounded border is the only
            // visible frame. Drag-to-move and the Cancel button are then the ways to move or close
            // it.
            Window dialog = new Window
            {
                Title = "Quick Add Gift Award",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent
            };

            var borderContainer = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 15,
                    Opacity = 0.5
                }
            };

            StackPanel mainStack = new StackPanel { Margin = new Thickness(20) };

            // Header
            StackPanel headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 15) };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "🎁",
                FontSize = 18,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
                Margin = new Thickness(0, 0, 8, 0)
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = $"Slot {slotIndex} Award Info",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            });
            mainStack.Children.Add(headerPanel);

            // Item ID + Search
            StackPanel itemPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            itemPanel.Children.Add(new TextBlock
            {
                Text = "Item ID (type name to search):",
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 2)
            });
            TextBox txtId = new TextBox
            {
                Text = currentId,
                Height = 28,
                Padding = new Thickness(5),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            itemPanel.Children.Add(txtId);

            // Search results list
            ListBox searchResultsList = new ListBox
            {
                MaxHeight = 150,
                Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                Foreground = System.Windows.Media.Brushes.White
            };
            itemPanel.Children.Add(searchResultsList);

            TextBlock searchStatus = new TextBlock
            {
                Visibility = Visibility.Collapsed,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            itemPanel.Children.Add(searchStatus);

            // Search logic
            bool isSelectingFromList = false;
            // The id box doubles as a search box. Blank text or a whole number hides the results,
            // since a number is taken as an id. Otherwise, with a cache and at least 2 characters,
            // up to 15 name matches are listed with their ids in Tag.
            txtId.TextChanged += (s, ev) =>
            {
                if (isSelectingFromList) return;
                string query = txtId.Text;
                if (string.IsNullOrWhiteSpace(query))
                {
                    searchResultsList.Visibility = Visibility.Collapsed;
                    searchStatus.Visibility = Visibility.Collapsed;
                    return;
                }

                // The text is trimmed before parsing, so " 501 " counts as an id. The saved value
                // is the untrimmed text, though.
                if (int.TryParse(query.Trim(), out _))
                {
                    searchResultsList.Visibility = Visibility.Collapsed;
                    searchStatus.Visibility = Visibility.Collapsed;
                    return;
                }

                // One-character queries and a missing cache hide both the list and the status line
                // instead of searching.
                if (_itemCacheManager != null && query.Length >= 2)
                {
                    var results = _itemCacheManager.SearchByName(query, 15);
                    searchResultsList.Items.Clear();
                    foreach (var item in results)
                    {
                        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                        panel.Children.Add(new TextBlock
                        {
                            Text = $"[{item.ID}]",
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(Color.FromRgb(86, 156, 214)),
                            Margin = new Thickness(0, 0, 8, 0),
                            FontSize = 12
                        });
                        panel.Children.Add(new TextBlock
                        {
                            Text = item.Name,
                            Foreground = new SolidColorBrush(Color.FromRgb(206, 206, 206)),
                            FontSize = 12,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        });

                        var lbItem = new System.Windows.Controls.ListBoxItem { Content = panel, Tag = item.ID };
                        searchResultsList.Items.Add(lbItem);
                    }

                    searchResultsList.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    searchStatus.Text = results.Count > 0 ? $"{results.Count} kết quả" : "Không tìm thấy";
                    searchStatus.Visibility = Visibility.Visible;
                }
                else
                {
                    searchResultsList.Visibility = Visibility.Collapsed;
                    searchStatus.Visibility = Visibility.Collapsed;
                }
            };

            // Picking a result writes its id into the box. The local flag stops TextChanged from
            // running a search on that write, and the green border marks an id taken from the
            // list.
            searchResultsList.SelectionChanged += (s, ev) =>
            {
                // Clearing Items during a new search also raises SelectionChanged with nothing
                // selected. The pattern check skips that case.
                if (searchResultsList.SelectedItem is System.Windows.Controls.ListBoxItem lbItem && lbItem.Tag is int selectedId)
                {
                    isSelectingFromList = true;
                    txtId.Text = selectedId.ToString();
                    txtId.Foreground = System.Windows.Media.Brushes.White;
                    txtId.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // green highlight
                    searchResultsList.Visibility = Visibility.Collapsed;
                    searchStatus.Visibility = Visibility.Collapsed;
                    txtId.Focus();
                    txtId.CaretIndex = txtId.Text.Length;
                    isSelectingFromList = false;
                }
            };

            mainStack.Children.Add(itemPanel);

            // Chance
            TextBox txtChance = CreateFieldEditor(mainStack, "Chance (float, e.g., 0.5):", currentChance);

            // Min/Max
            StackPanel minMaxPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var minPanel = new StackPanel { Width = 150, Margin = new Thickness(0, 0, 10, 0) };
            minPanel.Children.Add(new TextBlock
            {
                Text = "Min Qty:",
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.LightGray
            });
            TextBox txtMin = new TextBox
            {
                Text = currentMin,
                Height = 28,
                Padding = new Thickness(5),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66))
            };
            minPanel.Children.Add(txtMin);
            minMaxPanel.Children.Add(minPanel);

            var maxPanel = new StackPanel { Width = 150 };
            maxPanel.Children.Add(new TextBlock
            {
                Text = "Max Qty:",
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.LightGray
            });
            TextBox txtMax = new TextBox
            {
                Text = currentMax,
                Height = 28,
                Padding = new Thickness(5),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66))
            };
            maxPanel.Children.Add(txtMax);
            minMaxPanel.Children.Add(maxPanel);

            mainStack.Children.Add(minMaxPanel);

            // Bids (0 - No, 1 - Yes)
            var bidsPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            bidsPanel.Children.Add(new TextBlock
            {
                Text = "Bids (Locked):",
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 2)
            });
            var cmbBids = new ComboBox { Height = 28, Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Foreground = System.Windows.Media.Brushes.Black, BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)) };
            cmbBids.Items.Add(new ComboBoxItem { Content = "0 - No" });
            cmbBids.Items.Add(new ComboBoxItem { Content = "1 - Yes" });
            // Only the exact text "1" selects "Yes". Any other stored value shows "No" and is
            // saved back as "0".
            cmbBids.SelectedIndex = currentBids == "1" ? 1 : 0;
            bidsPanel.Children.Add(cmbBids);
            mainStack.Children.Add(bidsPanel);

            // Time Limit (dd hh:mm:ss)
            TextBox txtTime = CreateFieldEditor(mainStack, "Time Limit (dd hh:mm:ss):", displayTime);

            // Buttons
            StackPanel buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 15, 0, 0)
            };

            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 80,
                Height = 30,
                Margin = new Thickness(0, 0, 10, 0),
                Foreground = System.Windows.Media.Brushes.White,
                Template = GetButtonTemplate(System.Windows.Media.Brushes.Gray)
            };

            var saveButton = new Button
            {
                Content = "Save",
                Width = 80,
                Height = 30,
                Foreground = System.Windows.Media.Brushes.White,
                Template = GetButtonTemplate(new SolidColorBrush(Color.FromRgb(14, 99, 156)))
            };

            cancelButton.Click += (s, e) => dialog.Close();
            saveButton.Click += (s, e) =>
            {
                // Parse Time Limit; text that parses as neither form keeps the record's value
                long.TryParse(currentTimeLimitSeconds, out long timeLimitSecs);
                string input = txtTime.Text.Trim();
                try
                {
                    // Accepts either "d h:m:s" or a plain number of seconds. For example, "1
                    // 01:01:01" gives 86400 + 3600 + 60 + 1 = 90061. Text matching neither form
                    // keeps the current value. An out-of-range part makes int.Parse or TimeSpan
                    // throw, and the empty catch then keeps the current value too.
                    var regex = System.Text.RegularExpressions.Regex.Match(input, @"^(\d+)\s+(\d{1,2}):(\d{1,2}):(\d{1,2})$");
                    if (regex.Success)
                    {
                        int d = int.Parse(regex.Groups[1].Value);
                        int h = int.Parse(regex.Groups[2].Value);
                        int m = int.Parse(regex.Groups[3].Value);
                        int sec = int.Parse(regex.Groups[4].Value);
                        timeLimitSecs = (long)new TimeSpan(d, h, m, sec).TotalSeconds;
                    }
                    else if (long.TryParse(input, out long parsedSecs))
                    {
                        timeLimitSecs = parsedSecs;
                    }
                }
                catch { }

                // Item_Count is raised by one when an empty slot ("" or "0") gets a non-empty,
                // non-"0" id, and lowered by one when a filled slot is cleared. A refilled slot
                // leaves the count unchanged. The count is written only if the record already has
                // an Item_Count field.
                bool wasEmpty = string.IsNullOrEmpty(currentId) || currentId == "0";
                bool isNowFilled = !string.IsNullOrEmpty(txtId.Text) && txtId.Text != "0";

                // All values except the time limit go out exactly as typed, with no parsing or
                // range check. Bids is the combo index, "0" or "1".
                var updatedProperties = new Dictionary<string, object?>
                {
                    { idField, txtId.Text },
                    { chanceField, txtChance.Text },
                    { minField, txtMin.Text },
                    { maxField, txtMax.Text },
                    { bidsField, cmbBids.SelectedIndex.ToString() },
                    { timeLimitField, timeLimitSecs.ToString() }
                };

                if (wasEmpty != isNowFilled)
                {
                    if (_currentGiftData!.ContainsKey("Item_Count"))
                    {
                        int currentCount = 0;
                        // A missing or non-numeric Item_Count counts as 0. For example, "abc" plus
                        // a newly filled slot gives "1".
                        if (int.TryParse(_currentGiftData["Item_Count"]?.ToString(), out int parsedCount))
                            currentCount = parsedCount;
                        updatedProperties["Item_Count"] = (currentCount + (isNowFilled ? 1 : -1)).ToString();
                    }
                }

                // The event carries only field names and text. Applying them to the record, and
                // reloading this control to show the result, is left to the handler.
                ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
                {
                    ItemId = 0,
                    UpdatedProperties = updatedProperties
                });
                dialog.Close();
            };

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(saveButton);
            mainStack.Children.Add(buttonPanel);

            borderContainer.Child = mainStack;

            // Drag-to-move
            borderContainer.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws when the left button is not actually down, and the empty catch
                // ignores that.
                try { dialog.DragMove(); } catch { }
            };

            dialog.Content = borderContainer;
            // Blocks until Save or Cancel closes the dialog, so each slot click handles one dialog
            // at a time.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Adds a labelled text box to the given panel in the dialog's dark style and returns the
        /// box so the caller can read it on Save.
        /// </summary>
        private TextBox CreateFieldEditor(StackPanel parent, string label, string value)
        {
            var fieldPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            fieldPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 2)
            });
            TextBox textBox = new TextBox
            {
                Text = value,
                Height = 28,
                Padding = new Thickness(5),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            fieldPanel.Children.Add(textBox);
            parent.Children.Add(fieldPanel);
            return textBox;
        }

        /// <summary>
        /// Reads from the stored row, not from any row passed to the caller. A missing key or null
        /// value returns the default, and a present value returns its ToString text.
        /// </summary>
        private string GetFieldValue(string fieldName, string defaultValue = "")
        {
            if (_currentGiftData != null && _currentGiftData.TryGetValue(fieldName, out var val) && val != null)
                return val.ToString() ?? defaultValue;
            return defaultValue;
        }

        /// <summary>
        /// Copies requirement and settings fields from the stored row into the panel. Integer
        /// fields that fail to parse fall back to 0, so their combos show the first entry.
        /// </summary>
        private void PopulateExtendedFields(Dictionary<string, object?> rowData)
        {
            if (rowData == null) return;

            // Min-Max row
            TxtMinLevel.Text = GetFieldValue("Required_Min_level", "");
            TxtMaxLevel.Text = GetFieldValue("Required_Max_Level", "");
            TxtRequiredLevel.Text = GetFieldValue("Required_Level", "");

            int ascVal = 0;
            int.TryParse(GetFieldValue("Required_Ascension", "0"), out ascVal);
            // The stored value is used directly as the combo index and is replaced by 0 when it is
            // past the last entry. Apply, however, writes back the selected item's Tag, so the
            // Tags decide the saved values.
            CmbAscension.SelectedIndex = ascVal < CmbAscension.Items.Count ? ascVal : 0;

            // Class masks are parsed into the in-memory fields, and then the button and the raw
            // display are refreshed to match.
            _comboId1 = ParseComboId(GetFieldValue("Character_Combo_ID", "0"));
            _comboId2 = ParseComboId(GetFieldValue("Character_Combo_ID_2", "0"));
            UpdateComboIdButtonText();
            UpdateComboIdDisplay();

            int genderVal = 0;
            int.TryParse(GetFieldValue("Required_Gender", "0"), out genderVal);
            // Gender and God/Devil values are used as combo indexes, and Apply writes the indexes
            // back. For example, a stored "2" selects the third entry and saves "2".
            CmbGender.SelectedIndex = genderVal < CmbGender.Items.Count ? genderVal : 0;

            // God/Devil
            int gdMask = 0;
            int.TryParse(GetFieldValue("God_Devil_Mask", "0"), out gdMask);
            CmbGodDevil.SelectedIndex = gdMask < CmbGodDevil.Items.Count ? gdMask : 0;

            // Required Money & Item
            TxtMoney.Text = GetFieldValue("Required_Money", "");
            TxtReqItem1.Text = GetFieldValue("Required_Item", "");
            TxtReqItem1Qty.Text = GetFieldValue("Required_Item_Amount", "");
            TxtReqItem2.Text = GetFieldValue("Required_Item_1", "");
            TxtReqItem2Qty.Text = GetFieldValue("Required_Item_Amount_1", "");

            UpdateReqItemTooltip(TxtReqItem1);
            UpdateReqItemTooltip(TxtReqItem2);

            // Chance/Settings row
            TxtOpenTime.Text = GetFieldValue("Open_Time", "");
            TxtSuccessChance.Text = GetFieldValue("Success_Chance", "");
            
            int disSuccess = 0;
            int.TryParse(GetFieldValue("Disappear_on_Success", "0"), out disSuccess);
            // Any positive value selects "Yes" (index 1), and Apply writes 0 or 1. For example, a
            // stored "5" is saved back as "1".
            CmbDisappearSuccess.SelectedIndex = disSuccess > 0 ? 1 : 0;

            int disFail = 0;
            int.TryParse(GetFieldValue("Disappear_on_Failure", "0"), out disFail);
            CmbDisappearFail.SelectedIndex = disFail > 0 ? 1 : 0;
        }

        /// <summary>
        /// Shows "id — name" when the cache knows a positive id, "ID: id" when it does not, and a
        /// search hint otherwise. It runs only on load and after a search pick, not while typing.
        /// </summary>
        private void UpdateReqItemTooltip(System.Windows.Controls.TextBox txt)
        {
            if (_itemCacheManager != null && int.TryParse(txt.Text, out int id) && id > 0)
            {
                var item = _itemCacheManager.GetItem(id);
                txt.ToolTip = item != null ? $"{id} — {item.Name}" : $"ID: {id}";
            }
            else
            {
                txt.ToolTip = "Type item name to search";
            }
        }

        /// <summary>
        /// Wires the required-item search and the Apply button. Both required-item boxes share one
        /// results list and one status line.
        /// </summary>
        private void AttachExtendedEventHandlers()
        {
            TxtReqItem1.TextChanged += ReqItemTextBox_TextChanged;
            TxtReqItem2.TextChanged += ReqItemTextBox_TextChanged;

            // Tracking focus lets a click into the second box redirect the shared result list
            // before any typing.
            TxtReqItem1.GotFocus += (s, e) => _activeReqItemTextBox = TxtReqItem1;
            TxtReqItem2.GotFocus += (s, e) => _activeReqItemTextBox = TxtReqItem2;

            ReqItemSearchResults.SelectionChanged += ReqItemSearchResults_SelectionChanged;

            BtnApplySettings.Click += BtnApplySettings_Click;
        }

        /// <summary>
        /// Same search rules as the slot dialog, except with at most 10 results, which go to the
        /// shared list for whichever box raised the event.
        /// </summary>
        private void ReqItemTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skips the text written by ReqItemSearchResults_SelectionChanged, so that a pick does
            // not restart the search.
            if (_isSelectingReqItem) return;
            if (sender is not TextBox txt) return;
            _activeReqItemTextBox = txt;

            string query = txt.Text;
            if (string.IsNullOrWhiteSpace(query))
            {
                ReqItemSearchResults.Visibility = Visibility.Collapsed;
                ReqItemSearchStatus.Visibility = Visibility.Collapsed;
                return;
            }

            // A whole number is taken as a typed id, so the list and status are hidden instead of
            // searched.
            if (int.TryParse(query.Trim(), out _))
            {
                ReqItemSearchResults.Visibility = Visibility.Collapsed;
                ReqItemSearchStatus.Visibility = Visibility.Collapsed;
                return;
            }

            if (_itemCacheManager != null && query.Length >= 2)
            {
                var results = _itemCacheManager.SearchByName(query, 10);
                ReqItemSearchResults.Items.Clear();

                foreach (var item in results)
                {
                    var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"[{item.ID}]",
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(86, 156, 214)),
                        Margin = new Thickness(0, 0, 8, 0),
                        FontSize = 11
                    });
                    panel.Children.Add(new TextBlock
                    {
                        Text = item.Name,
                        Foreground = new SolidColorBrush(Color.FromRgb(206, 206, 206)),
                        FontSize = 11,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    var lbItem = new System.Windows.Controls.ListBoxItem { Content = panel, Tag = item.ID };
                    ReqItemSearchResults.Items.Add(lbItem);
                }

                ReqItemSearchResults.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                ReqItemSearchStatus.Text = results.Count > 0 ? $"{results.Count} results" : "No items found";
                ReqItemSearchStatus.Visibility = Visibility.Visible;
            }
            else
            {
                ReqItemSearchResults.Visibility = Visibility.Collapsed;
                ReqItemSearchStatus.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Writes the picked id into the last active required-item box, marks it green, refreshes
        /// its tooltip and hides the list. Nothing happens when no box has been active.
        /// </summary>
        private void ReqItemSearchResults_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing Items for a new search raises this with no selection, and the pattern check
            // ignores that.
            if (ReqItemSearchResults.SelectedItem is System.Windows.Controls.ListBoxItem lbItem && lbItem.Tag is int selectedId)
            {
                if (_activeReqItemTextBox != null)
                {
                    _isSelectingReqItem = true;
                    _activeReqItemTextBox.Text = selectedId.ToString();
                    _activeReqItemTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    UpdateReqItemTooltip(_activeReqItemTextBox);
                    ReqItemSearchResults.Visibility = Visibility.Collapsed;
                    ReqItemSearchStatus.Visibility = Visibility.Collapsed;
                    _activeReqItemTextBox.Focus();
                    _activeReqItemTextBox.CaretIndex = _activeReqItemTextBox.Text.Length;
                    _isSelectingReqItem = false;
                }
            }
        }

        /// <summary>
        /// Sends every extended field in one event, all as text. Nothing is sent when no row is
        /// loaded, and slot fields are not included.
        /// </summary>
        private void BtnApplySettings_Click(object sender, RoutedEventArgs e)
        {
            if (_currentGiftData == null) return;

            // Ascension uses the selected item's Tag, or "0" when it has none. Gender, God/Devil
            // and the disappear flags use combo indexes, and the class masks use the in-memory
            // values as unsigned decimals.
            var updatedProperties = new Dictionary<string, object?>
            {
                { "Required_Min_level", TxtMinLevel.Text },
                { "Required_Max_Level", TxtMaxLevel.Text },
                { "Required_Level", TxtRequiredLevel.Text },
                { "Required_Gender", CmbGender.SelectedIndex.ToString() },
                { "Required_Ascension", (CmbAscension.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0" },
                { "Character_Combo_ID", _comboId1.ToString() },
                { "Character_Combo_ID_2", _comboId2.ToString() },
                { "God_Devil_Mask", CmbGodDevil.SelectedIndex.ToString() },
                { "Required_Money", TxtMoney.Text },
                { "Required_Item", TxtReqItem1.Text },
                { "Required_Item_Amount", TxtReqItem1Qty.Text },
                { "Required_Item_1", TxtReqItem2.Text },
                { "Required_Item_Amount_1", TxtReqItem2Qty.Text },
                { "Open_Time", TxtOpenTime.Text },
                { "Success_Chance", TxtSuccessChance.Text },
                { "Disappear_on_Success", CmbDisappearSuccess.SelectedIndex.ToString() },
                { "Disappear_on_Failure", CmbDisappearFail.SelectedIndex.ToString() }
            };

            System.Diagnostics.Debug.WriteLine($"[GiftBag] Apply extended settings: {updatedProperties.Count} fields");

            // Like the slot dialog, this leaves applying the change and reloading the control to
            // the handler.
            ItemQuickEditRequested?.Invoke(this, new ItemQuickEditEventArgs
            {
                ItemId = 0,
                UpdatedProperties = updatedProperties
            });
        }

        /// <summary>
        /// Builds a flat rounded button template with the given background around a centered
        /// ContentPresenter. It has no triggers, so there is no hover or press visual.
        /// </summary>
        private ControlTemplate GetButtonTemplate(System.Windows.Media.Brush bgColor)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, bgColor);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(contentPresenter);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Signed parsing is tried first, so negative text keeps its two's-complement bits. For
        /// example, "-1" becomes 18446744073709551615 with all 64 classes set. Values above
        /// long.MaxValue fall to the unsigned parse, and anything else gives 0.
        /// </summary>
        private static ulong ParseComboId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            if (long.TryParse(value, out long ls)) return (ulong)ls;
            if (ulong.TryParse(value, out ulong result)) return result;
            return 0;
        }

        /// <summary>
        /// Without a cache or class list, the raw mask values are shown. Otherwise only the listed
        /// classes are counted, and the label distinguishes none selected, all listed selected and
        /// "n/total" selected. Bits set for unlisted ids do not affect the count.
        /// </summary>
        private void UpdateComboIdButtonText()
        {
            if (_itemCacheManager == null)
            {
                BtnSelectClasses.Content = $"Combo: {_comboId1} / {_comboId2}";
                return;
            }

            var classes = _itemCacheManager.GetCharacterClasses();
            if (classes.Count == 0)
            {
                BtnSelectClasses.Content = $"Combo: {_comboId1} / {_comboId2}";
                return;
            }

            int selectedCount = 0;
            // Each listed class id is tested against the combined mask through IsClassSelected.
            foreach (var (classId, name) in classes)
            {
                if (IsClassSelected(classId)) selectedCount++;
            }

            if (selectedCount == 0)
                BtnSelectClasses.Content = "Tất cả Môn Phái (không giới hạn)";
            else if (selectedCount == classes.Count)
                BtnSelectClasses.Content = $"Tất cả {selectedCount} Môn Phái";
            else
                BtnSelectClasses.Content = $"{selectedCount}/{classes.Count} Môn Phái được chọn";
        }

        /// <summary>
        /// Shows both mask words as decimals separated by " | ", matching what Apply writes.
        /// </summary>
        private void UpdateComboIdDisplay()
        {
            TxtComboIdDisplay.Text = $"{_comboId1} | {_comboId2}";
        }

        /// <summary>
        /// Ids below 64 test bit classId of the first word, and higher ids test bit classId - 64 of
        /// the second. For example, class 3 tests mask 8 in the first word and class 70 tests mask
        /// 64 in the second. C# uses only the low six bits of a ulong shift count, so id 130 tests
        /// bit 2 of the second word.
        /// </summary>
        private bool IsClassSelected(int classId)
        {
            if (classId < 64) return (_comboId1 & (1UL << classId)) != 0;
            return (_comboId2 & (1UL << (classId - 64))) != 0;
        }

        /// <summary>
        /// Sets or clears the same bit that IsClassSelected reads, with the same split at 64 and
        /// the same shift behavior.
        /// </summary>
        private void SetClassSelected(int classId, bool selected)
        {
            if (classId < 64)
            {
                if (selected) _comboId1 |= (1UL << classId);
                else _comboId1 &= ~(1UL << classId);
            }
            else
            {
                if (selected) _comboId2 |= (1UL << (classId - 64));
                else _comboId2 &= ~(1UL << (classId - 64));
            }
        }

        /// <summary>
        /// Rebuilds one checkbox per listed class, checked from the current masks and with the id
        /// in Tag. Without a cache the panel is left empty, and with an empty list a message
        /// replaces the boxes.
        /// </summary>
        private void PopulateClassCheckBoxes()
        {
            ClassCheckBoxPanel.Children.Clear();
            if (_itemCacheManager == null) return;

            var classes = _itemCacheManager.GetCharacterClasses();
            if (classes.Count == 0)
            {
                ClassCheckBoxPanel.Children.Add(new TextBlock
                {
                    Text = "Chưa có dữ liệu CLASS_CONFIG.\nHãy Rebuild Cache trước.",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontSize = 11,
                    Margin = new Thickness(4)
                });
                return;
            }

            // Each checkbox Tag holds the int class id, which BtnClassOk_Click reads back.
            foreach (var (classId, name) in classes)
            {
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content = $"{classId} - {name}",
                    Tag = classId,
                    IsChecked = IsClassSelected(classId),
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 11,
                    Margin = new Thickness(2, 1, 2, 1)
                };
                ClassCheckBoxPanel.Children.Add(cb);
            }
        }

        /// <summary>
        /// The checkboxes are rebuilt on every open, so they always start from the in-memory masks
        /// rather than from earlier unconfirmed clicks.
        /// </summary>
        private void BtnSelectClasses_Click(object sender, RoutedEventArgs e)
        {
            PopulateClassCheckBoxes();
            ClassSelectionPopup.IsOpen = true;
        }

        /// <summary>
        /// This and the Clear handler change only the checkboxes. The masks change when OK is
        /// pressed.
        /// </summary>
        private void BtnClassSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var child in ClassCheckBoxPanel.Children)
                if (child is System.Windows.Controls.CheckBox cb) cb.IsChecked = true;
        }

        private void BtnClassClear_Click(object sender, RoutedEventArgs e)
        {
            foreach (var child in ClassCheckBoxPanel.Children)
                if (child is System.Windows.Controls.CheckBox cb) cb.IsChecked = false;
        }

        /// <summary>
        /// Rebuilds both masks from the checked boxes and closes the popup. The record itself
        /// changes only when Apply is pressed.
        /// </summary>
        private void BtnClassOk_Click(object sender, RoutedEventArgs e)
        {
            // Starting from zero drops every bit without a checkbox. For example, if the popup
            // showed the no-data message, OK leaves both masks at 0.
            _comboId1 = 0; _comboId2 = 0;
            foreach (var child in ClassCheckBoxPanel.Children)
            {
                if (child is System.Windows.Controls.CheckBox cb && cb.IsChecked == true && cb.Tag is int classId)
                {
                    SetClassSelected(classId, true);
                }
            }
            ClassSelectionPopup.IsOpen = false;
            UpdateComboIdButtonText();
            UpdateComboIdDisplay();
        }
    }
}
