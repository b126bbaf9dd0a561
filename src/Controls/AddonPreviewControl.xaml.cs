/*
 * Renders one addon row, given as a dictionary of field values, into this control. It writes the
 * name and a "type - label" line, then rebuilds EffectsPanel with one formatted effect line. The
 * numeric Type field picks the layout: 0 shows a gray placeholder; 34, 35 and 38 print the first
 * two values as integers in their own wording; every other type uses the label from GetTypeInfo,
 * followed by Value_1 and any nonzero Value_2 or Value_3. ScaleTypes decides whether those values
 * print as percentages or as truncated integers. GetDoubleParam supplies all three values and
 * falls back to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalsaLix.Controls
{
    public partial class AddonPreviewControl : UserControl
    {
        // Types whose values are percentage gains (stored as fraction, e.g. 0.15 = 15%)
        private static readonly HashSet<int> ScaleTypes = new HashSet<int>
        {
            7, 8, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 26, 27, 29, 31, 33, 41, 42, 43, 44
        };

        public AddonPreviewControl()
        {
            // This builds the XAML-declared elements (AddonNameTextBlock, AddonTypeTextBlock,
            // EffectsPanel) that LoadAddonData writes to, so the control must be constructed
            // before that method is called.
            InitializeComponent();
        }

        public void LoadAddonData(Dictionary<string, object> rowData)
        {
            // A null row leaves whatever the control last showed untouched.
            if (rowData == null)
                return;

            // Dump addon fields to the debug output
            System.Diagnostics.Debug.WriteLine($"[AddonPreview] LoadAddonData called. Keys ({rowData.Count}): {string.Join(", ", rowData.Keys)}");
            // Only keys containing one of these fragments are logged, such as Value_1, Type, Count
            // or Name.
            foreach (var k in rowData.Keys.Where(k => k.Contains("alue") || k.Contains("ype") || k.Contains("ount") || k.Contains("ame")))
            {
                System.Diagnostics.Debug.WriteLine($"[AddonPreview]   {k} = {rowData[k]}");
            }

            // A missing key and a null value both display as "-".
            string name = rowData.ContainsKey("Name") ? (rowData["Name"]?.ToString() ?? "-") : "-";
            string typeStr = rowData.ContainsKey("Type") ? (rowData["Type"]?.ToString() ?? "0") : "0";
            // If Type is missing or not an integer, the parse fails and type stays 0, so the
            // control shows the no-effect placeholder.
            int.TryParse(typeStr, out int type);

            // Parse Value_1, Value_2, Value_3 as numbers
            double p1 = GetDoubleParam(rowData, "Value_1");
            double p2 = GetDoubleParam(rowData, "Value_2");
            double p3 = GetDoubleParam(rowData, "Value_3");

            AddonNameTextBlock.Text = name;
            
            // The Name part goes to the type line and the Description part becomes the label in
            // the standard branch. Type 0 is not in the switch, so it displays as "0 - Type 0".
            var (rawName, desc) = GetTypeInfo(type);
            AddonTypeTextBlock.Text = $"{type} - {rawName}";

            // Clearing first means each call replaces the previous effects instead of appending to
            // them.
            EffectsPanel.Children.Clear();

            if (type == 0)
            {
                var tb = new TextBlock
                {
                    Text = "Không có hiệu ứng.",
                    FontStyle = FontStyles.Italic,
                    Foreground = System.Windows.Media.Brushes.Gray
                };
                EffectsPanel.Children.Add(tb);
                // Returns early so the placeholder is the panel's only child.
                return;
            }

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };

            // Types 34, 35 and 38 are not in ScaleTypes, and their branches below ignore isScale
            // and Value_3.
            bool isScale = ScaleTypes.Contains(type);

            if (type == 34) { // Skill Level +
                textBlock.Inlines.Add(new Run("Tăng cấp Skill ID ") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                // The cast truncates toward zero, so a Value_1 of 1203.9 shows as 1203.
                textBlock.Inlines.Add(new Run($"{(int)p1}") { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.DodgerBlue });
                textBlock.Inlines.Add(new Run(" thêm: +") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                textBlock.Inlines.Add(new Run($"{(int)p2}") { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Green });
                textBlock.Inlines.Add(new Run(" cấp") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
            }
            else if (type == 35) { // Skill CD Reusance
                textBlock.Inlines.Add(new Run("Giảm Cooldown Skill ID ") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                textBlock.Inlines.Add(new Run($"{(int)p1}") { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.DodgerBlue });
                textBlock.Inlines.Add(new Run(" thêm: ") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                textBlock.Inlines.Add(new Run($"{(int)p2}") { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Orange });
                textBlock.Inlines.Add(new Run(" giây") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
            }
            else if (type == 38) { // Learn Skill
                textBlock.Inlines.Add(new Run("Học Skill ID: ") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                textBlock.Inlines.Add(new Run($"{(int)p1}") { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.DodgerBlue });
                textBlock.Inlines.Add(new Run(" ở cấp: ") { Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                textBlock.Inlines.Add(new Run($"{(int)p2}") { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Green });
            }
            else
            {
                // Standard types
                textBlock.Inlines.Add(new Run(desc + ": ") { Foreground = System.Windows.Media.Brushes.DarkSlateGray, FontWeight = FontWeights.SemiBold });
                
                if (isScale)
                {
                    double pctValue = p1 * 100.0;
                    // Zero counts as non-negative and prints as "+0%". Negative values already
                    // carry their own minus sign. For example, 0.25 gives "+25%" in green and -0.5
                    // gives "-50%" in red.
                    string pctText = pctValue >= 0 ? $"+{pctValue:G}%" : $"{pctValue:G}%";
                    textBlock.Inlines.Add(new Run(pctText) 
                    { 
                        FontWeight = FontWeights.Bold, 
                        Foreground = pctValue < 0 ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Green 
                    });

                    // Secondary values appear only when nonzero. Each is appended to the same line
                    // after " | " and kept gray so it stays secondary to Value_1.
                    if (p2 != 0)
                    {
                        double p2Pct = p2 * 100.0;
                        string p2Text = p2Pct >= 0 ? $"+{p2Pct:G}%" : $"{p2Pct:G}%";
                       textBlock.Inlines.Add(new Run(" | Tham số 2: " + p2Text) { Foreground = System.Windows.Media.Brushes.Gray });
                    }

                    if (p3 != 0)
                    {
                        double p3Pct = p3 * 100.0;
                        string p3Text = p3Pct >= 0 ? $"+{p3Pct:G}%" : $"{p3Pct:G}%";
                       textBlock.Inlines.Add(new Run(" | Tham số 3: " + p3Text) { Foreground = System.Windows.Media.Brushes.Gray });
                    }
                }
                else
                {
                    // Non-percentage values are truncated toward zero before display, so 12.7
                    // shows as "+12" and -3.9 shows as "-3".
                    int p1Int = (int)p1;
                    string p1SignStr = p1Int >= 0 ? "+" : "";
                    textBlock.Inlines.Add(new Run($"{p1SignStr}{p1Int}") 
                    { 
                        FontWeight = FontWeights.Bold, 
                        Foreground = p1Int < 0 ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Green 
                    });

                    if (p2 != 0)
                    {
                        int p2Int = (int)p2;
                        string p2SignStr = p2Int >= 0 ? "+" : "";
                        textBlock.Inlines.Add(new Run($" | Tham số 2: {p2SignStr}{p2Int}") { Foreground = System.Windows.Media.Brushes.Gray });
                    }

                    if (p3 != 0)
                    {
                        int p3Int = (int)p3;
                        string p3SignStr = p3Int >= 0 ? "+" : "";
                        textBlock.Inlines.Add(new Run($" | Tham số 3: {p3SignStr}{p3Int}") { Foreground = System.Windows.Media.Brushes.Gray });
                    }
                }
            }

            // Exactly one effect line is added per call for nonzero types.
            EffectsPanel.Children.Add(textBlock);
        }

        /// <summary>
        /// Looks up one field and parses its text form with the invariant culture.
        /// NumberStyles.Float allows surrounding whitespace, a leading sign, a '.' decimal point
        /// and an exponent, so "1e-2" yields 0.01.
        /// </summary>
        private double GetDoubleParam(Dictionary<string, object> rowData, string field)
        {
            if (rowData.TryGetValue(field, out var val) && val != null)
            {
                if (double.TryParse(val.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return d;
            }
            // A missing key, a null value or text that fails to parse (for example "1,5", since
            // thousands separators are not allowed) all yield 0. For Value_2 and Value_3, that
            // hides the secondary segment.
            return 0;
        }

        private (string Name, string Description) GetTypeInfo(int typeId)
        {
            // Ids absent from the switch, such as 0, 28, 30 and 46, fall to the default arm. That
            // arm echoes the id, as in "Type 28", with a generic description.
            return typeId switch
            {
                1 => ("HP+", "Tăng HP tối đa"),
                2 => ("MP+", "Tăng MP tối đa"),
                3 => ("Damage+", "Tăng sát thương (Damage)"),
                4 => ("Defense+", "Tăng phòng thủ vật lý (Defense)"),
                5 => ("Attack+", "Tăng tấn công vật lý (Attack)"),
                6 => ("Armor+", "Tăng giáp (Armor)"),
                7 => ("Crit Rate+ %", "Tăng tỷ lệ chí mạng"),
                8 => ("Crit Damage+ %", "Tăng sát thương chí mạng"),
                9 => ("Metal Res+", "Tăng kháng Kim (Metal)"),
                10 => ("Wood Res+", "Tăng kháng Mộc (Wood)"),
                11 => ("Water Res+", "Tăng kháng Thủy (Water)"),
                12 => ("Fire Res+", "Tăng kháng Hỏa (Fire)"),
                13 => ("Earth Res+", "Tăng kháng Thổ (Earth)"),
                14 => ("All Res+", "Tăng kháng tất cả nguyên tố"),
                15 => ("HP% +", "Tăng HP"),
                16 => ("MP% +", "Tăng MP"),
                17 => ("Damage% +", "Tăng damage"),
                18 => ("Defense% +", "Tăng defense"),
                19 => ("Metal Res% +", "Tăng kháng Kim"),
                20 => ("Wood Res% +", "Tăng kháng Mộc"),
                21 => ("Water Res% +", "Tăng kháng Thủy"),
                22 => ("Fire Res% +", "Tăng kháng Hỏa"),
                23 => ("Earth Res% +", "Tăng kháng Thổ"),
                24 => ("All Res% +", "Tăng kháng tất cả"),
                25 => ("Run Speed+", "Tăng tốc độ chạy"),
                26 => ("HP Regen% +", "Tăng HP hồi phục"),
                27 => ("MP Regen% +", "Tăng MP hồi phục"),
                29 => ("EXP% +", "Tăng EXP nhận được"),
                31 => ("Money% +", "Tăng tiền nhận được"),
                32 => ("Dmg Reduce+", "Giảm sát thương nhận (điểm)"),
                33 => ("Dmg Reduce% +", "Giảm sát thương nhận"),
                34 => ("Skill Level+", "Tăng cấp kỹ năng"),
                35 => ("Skill CD-", "Giảm cooldown kỹ năng"),
                36 => ("Spec Damage+", "Tăng sát thương đặc biệt"),
                37 => ("Mount Speed+", "Tăng tốc độ cưỡi"),
                38 => ("Learn Skill", "Học kỹ năng mới"),
                39 => ("Talisman Auto", "Pháp bảo tự động"),
                40 => ("Fly Speed+", "Tăng tốc độ bay"),
                41 => ("Anti-Crit+ %", "Tăng kháng chí mạng"),
                42 => ("Anti-Crit Dmg% +", "Giảm sát thương chí mạng nhận"),
                43 => ("Skill Armor% +", "Tăng giáp kỹ năng"),
                44 => ("Skill Attack% +", "Tăng tấn công kỹ năng"),
                45 => ("Skill Damage+", "Tăng sát thương kỹ năng"),
                47 => ("Cult Def Metal+", "Tăng phòng thủ tu chân Kim"),
                48 => ("Cult Def Wood+", "Tăng phòng thủ tu chân Mộc"),
                49 => ("Cult Def Water+", "Tăng phòng thủ tu chân Thủy"),
                50 => ("Cult Def Fire+", "Tăng phòng thủ tu chân Hỏa"),
                51 => ("Cult Def Earth+", "Tăng phòng thủ tu chân Thổ"),
                _ => ($"Type {typeId}", "Hiệu ứng không xác định")
            };
        }

    }
}
