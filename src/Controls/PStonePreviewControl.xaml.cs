/*
 * Shows a preview of one row: its name, a label for its Type, an effect line, and a per-level
 * table built in code inside LevelCalcPanel. Type 1 gets a fixed level-drop table. Type 0 with a
 * positive Attribute_ID gets an addon row through the callback given to SetAddonLookup, and that
 * row's Value_1 is multiplied by each level from 1 to MAX_LEVEL. Addon types in ScaleTypes are
 * shown as percentages and all others as truncated integers. SetAddonLookup has to be called
 * before LoadPStoneData, or every addon is reported as not found.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaLix.Models;

namespace DalsaLix.Controls
{
    public partial class PStonePreviewControl : UserControl
    {
        /// <summary>
        /// Both tables show levels 1 through this value as grid rows 1..MAX_LEVEL, with the header
        /// at row 0.
        /// </summary>
        private const int MAX_LEVEL = 10;
        /// <summary>
        /// Stays null until SetAddonLookup is called; while it is null, FindAddonRow returns null
        /// and the not-found placeholder is shown.
        /// </summary>
        private Func<int, Dictionary<string, object>?>? _addonLookup;

        // HashSet scale-type addons (value lưu dạng tỉ lệ — 0.07 = +7%)
        private static readonly System.Collections.Generic.HashSet<int> ScaleTypes =
        new System.Collections.Generic.HashSet<int> { 7, 8, 15,16,17,18, 19,20,21,22,23,24,26,27,29,31,33,41,42,43,44 };

        public PStonePreviewControl()
        {
            InitializeComponent();
        }

        /// <summary>Callback để tìm row addon từ ID</summary>
        public void SetAddonLookup(Func<int, Dictionary<string, object>?> lookup)
        {
            _addonLookup = lookup;
        }

        /// <summary>
        /// A null row returns before anything is cleared, so whatever was shown before stays on
        /// screen. Missing, null or non-numeric Type and Attribute_ID values read as 0.
        /// </summary>
        public void LoadPStoneData(Dictionary<string, object>? rowData)
        {
            if (rowData == null) return;

            var name = rowData.TryGetValue("Name", out var nv) && nv != null ? nv.ToString() ?? "-" : "-";
            var typeVal = rowData.TryGetValue("Type", out var tv) && tv != null ? tv.ToString() ?? "0" : "0";
            // int.TryParse sets type to 0 on failure, so a Type of "abc" is handled like type 0.
            int type = 0; int.TryParse(typeVal, out type);
            var attrVal = rowData.TryGetValue("Attribute_ID", out var av) && av != null ? av.ToString() ?? "0" : "0";
            int attributeId = 0; int.TryParse(attrVal, out attributeId);

            PStoneNameText.Text = name;

            if (type == 0) PStoneTypeText.Text = "0 — Tăng chỉ số (Addon)";
            else if (type == 1) PStoneTypeText.Text = "1 — Giảm cấp yêu cầu (Level Drop)";
            else PStoneTypeText.Text = $"{type} — Không xác định";

            // Clearing before the branches means each call leaves exactly one table or placeholder
            // in the panel.
            LevelCalcPanel.Children.Clear();

            // Type 1 ignores Attribute_ID completely.
            if (type == 1)
            {
                PStoneEffectText.Text = "Mỗi cấp Quán Chú giảm 1 cấp yêu cầu trang bị";
                BuildLevelDropTable();
            }
            else if (type == 0 && attributeId > 0)
            {
                // Example: Attribute_ID 12 passes 12 to the lookup callback, and a null result
                // takes the else branch below.
                var addonRow = FindAddonRow(attributeId);
                if (addonRow != null)
                {
                    var addonName = addonRow.TryGetValue("Name", out var an) && an != null ? an.ToString() ?? "" : "";
                    var addonTypeStr = addonRow.TryGetValue("Type", out var at) && at != null ? at.ToString() ?? "0" : "0";
                    int addonType = 0; int.TryParse(addonTypeStr, out addonType);
                    // A missing or unparsable Value_1 becomes 0.0, so every level row then shows
                    // +0 or +0%.
                    double baseValue = GetDouble(addonRow, "Value_1");

                    var (typeLabel, effectDesc) = GetAddonTypeInfo(addonType);
                    // Scale handling follows ScaleTypes alone. Types such as 19 to 24 are scaled
                    // but still get the generic label from GetAddonTypeInfo's default arm.
                    bool isScale = ScaleTypes.Contains(addonType);

                    PStoneEffectText.Text =
                        $"Addon [{attributeId}] {addonName}\n" +
                        $"{typeLabel}: {FormatValue(baseValue, isScale)} / cấp";

                    BuildAddonLevelTable(addonType, baseValue, isScale, effectDesc);
                }
                else
                {
                    PStoneEffectText.Text = $"Addon ID: {attributeId} (không tìm thấy trong Table 0)";
                    var placeholder = new TextBlock
                    {
                        Text = "Không tìm thấy dữ liệu EQUIPMENT_ADDON.",
                        FontStyle = System.Windows.FontStyles.Italic,
                        Foreground = System.Windows.Media.Brushes.Gray
                    };
                    LevelCalcPanel.Children.Add(placeholder);
                }
            }
            else
            {
                // Reached for type 0 with an Attribute_ID of 0 or less, and for every Type other
                // than 0 and 1.
                PStoneEffectText.Text = "Không có hiệu ứng.";
                var ph = new TextBlock
                {
                    Text = "Không có hiệu ứng.",
                    FontStyle = System.Windows.FontStyles.Italic,
                    Foreground = System.Windows.Media.Brushes.Gray
                };
                LevelCalcPanel.Children.Add(ph);
            }
        }

        /// <summary>Bảng giảm cấp: Lv+1→-1, Lv+2→-2, ...</summary>
        private void BuildLevelDropTable()
        {
            // The first column has a fixed width of 70 and the value column takes the remaining
            // width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            AddTableRow(grid, 0, "Cấp", "Giảm Level YC", isHeader: true);

            for (int i = 1; i <= MAX_LEVEL; i++)
            {
                AddTableRow(grid, i, $"+{i}", $"-{i} Level", isHeader: false);
            }

            LevelCalcPanel.Children.Add(grid);
        }

        /// <summary>Bảng tăng chỉ số addon theo từng cấp quán chú</summary>
        private void BuildAddonLevelTable(int addonType, double baseValue, bool isScale, string desc)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            AddTableRow(grid, 0, "Cấp", desc, isHeader: true);

            for (int i = 1; i <= MAX_LEVEL; i++)
            {
                // The value grows linearly with the level. A scale addon with baseValue 0.07 shows
                // +21% at level 3, and an integer addon with baseValue 5 shows +50 at level 10.
                double val = baseValue * i;
                string valStr = FormatValue(val, isScale);
                AddTableRow(grid, i, $"+{i}", valStr, isHeader: false);
            }

            LevelCalcPanel.Children.Add(grid);
        }

        /// <summary>
        /// Each call appends one auto-height RowDefinition and also places its cells at the given
        /// row, so callers must pass rows 0, 1, 2… in order for the two to line up. Row 0 gets the
        /// header colour, and data rows alternate, with even rows light grey and odd rows white.
        /// </summary>
        private void AddTableRow(Grid grid, int row, string col1, string col2, bool isHeader)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var bg = isHeader
                ? new SolidColorBrush(Color.FromRgb(230, 240, 255))
                : (row % 2 == 0
                    ? new SolidColorBrush(Color.FromRgb(248, 248, 248))
                    : Brushes.White);

            var tb1 = new TextBlock
            {
                Text = col1,
                FontSize = 11,
                Padding = new Thickness(6, 3, 6, 3),
                FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
                Foreground = isHeader ? Brushes.DarkSlateBlue : Brushes.DarkSlateGray,
                Background = bg
            };
            Grid.SetRow(tb1, row); Grid.SetColumn(tb1, 0);
            grid.Children.Add(tb1);

            var tb2 = new TextBlock
            {
                Text = col2,
                FontSize = 11,
                Padding = new Thickness(6, 3, 6, 3),
                FontWeight = isHeader ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = isHeader ? Brushes.DarkSlateBlue : Brushes.Green,
                Background = bg
            };
            Grid.SetRow(tb2, row); Grid.SetColumn(tb2, 1);
            grid.Children.Add(tb2);
        }

        /// <summary>
        /// Scale-type: stored as fraction (0.07 = +7%)
        /// Integer: stored as actual number (5 = +5)
        /// </summary>
        private string FormatValue(double value, bool isScale)
        {
            if (isScale)
            {
                // Rounded so floating noise (21.000000000000004) does not show
                double pct = Math.Round(value * 100.0, 4);
                // A zero result gets a plus sign ("+0%"), and a negative one keeps its own minus
                // sign.
                return pct >= 0 ? $"+{pct:G}%" : $"{pct:G}%";
            }
            else
            {
                // The cast truncates toward zero, so 2.9 shows as +2 and -2.9 shows as -2.
                int asInt = (int)value;
                return asInt >= 0 ? $"+{asInt}" : $"{asInt}";
            }
        }

        /// <summary>
        /// Returns null when no callback has been set.
        /// </summary>
        private Dictionary<string, object>? FindAddonRow(int addonId) =>
            _addonLookup?.Invoke(addonId);

        private double GetDouble(Dictionary<string, object> row, string field)
        {
            // Parsing uses the invariant culture, so "0.07" reads the same whatever the machine's
            // locale; a missing, null or unparsable field gives 0.0.
            if (row.TryGetValue(field, out var v) && v != null)
                if (double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d)) return d;
            return 0.0;
        }

        /// <summary>
        /// The label goes into the effect line and the description becomes the header of the value
        /// column. Any id not listed falls back to a generic "Type n" pair rather than throwing.
        /// </summary>
        private (string label, string description) GetAddonTypeInfo(int typeId)
        {
            return typeId switch
            {
                1 => ("HP+", "HP tối đa"),
                2 => ("MP+", "MP tối đa"),
                3 => ("Damage+", "Sát thương"),
                4 => ("Defense+", "Phòng thủ vật lý"),
                5 => ("Attack+", "Tấn công vật lý"),
                6 => ("Armor+", "Giáp"),
                7 => ("Crit Rate %", "Tỷ lệ chí mạng"),
                8 => ("Crit Damage %", "Sát thương chí mạng"),
                9 => ("Metal Res+", "Kháng Kim"),
                10 => ("Wood Res+", "Kháng Mộc"),
                11 => ("Water Res+", "Kháng Thủy"),
                12 => ("Fire Res+", "Kháng Hỏa"),
                13 => ("Earth Res+", "Kháng Thổ"),
                14 => ("All Res+", "Kháng tất cả"),
                15 => ("HP %", "HP"),
                16 => ("MP %", "MP"),
                17 => ("Damage %", "Damage"),
                18 => ("Defense %", "Defense"),
                25 => ("Run Speed+", "Tốc độ chạy"),
                32 => ("Dmg Reduce+", "Giảm sát thương"),
                33 => ("Dmg Reduce %", "Giảm sát thương"),
                _ => ($"Type {typeId}", $"Hiệu ứng {typeId}")
            };
        }
    }
}
