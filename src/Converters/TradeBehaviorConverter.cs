using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Converts trade behavior value (bitmask) to human-readable description in Vietnamese
    /// </summary>
    public class TradeBehaviorConverter : IValueConverter
    {
        // Trade behavior flags
        public static readonly Dictionary<int, string> TradeBehaviorFlags = new()
        {
            { 1, "Không rơi khi chết" },
            { 2, "Không thể vứt xuống đất" },
            { 4, "Không bán cho NPC" },                             // Cannot sell to NPC
            { 8, "Vật phẩm Cash" },                                 // Cash item
            { 16, "Không giao dịch" },
            { 32, "Vật phẩm nhiệm vụ" },                            // Quest item
            { 64, "Bind sau khi trang bị" },
            { 128, "Đã bind" },
            { 256, "Có GUID" },
            { 512, "Có thể tái chế" },
            { 1024, "Chỉ giao dịch trong khu" },                    // Trade in area only
            { 2048, "Chỉ dùng trong khu" },                         // Use in area only
            { 4096, "Không dùng trong khu" },                       // Cannot use in area
            { 8192, "Không bỏ kho rác" },                           // Cannot put in trash
            { unchecked((int)0x80000000), "Vật phẩm khóa" }        // 2147483648 - Locked item
        };

        /// <summary>
        /// Formats the stored bitmask as "value (flag, flag, ...)". Flags appear in dictionary
        /// insertion order, so reordering the table changes the displayed order.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "0 (Không hạn chế)";

            // Parsing ToString() lets int, long or string inputs through, but a long above int
            // range fails to parse and shows as unrestricted rather than throwing.
            if (!int.TryParse(value.ToString(), out int tradeBehavior))
                return "0 (Không hạn chế)";

            if (tradeBehavior == 0)
                return "0 (Không hạn chế)";

            // Extract individual flags
            var activeFlags = TradeBehaviorFlags
                .Where(kvp => (tradeBehavior & kvp.Key) != 0)
                .Select(kvp => kvp.Value)
                .ToList();

            // Reached when only bits absent from the table are set, e.g. 16384 gives "16384 (Không
            // rõ)". Unknown bits alongside known ones are silently dropped from the list.
            if (activeFlags.Count == 0)
                return $"{tradeBehavior} (Không rõ)";

            return $"{tradeBehavior} ({string.Join(", ", activeFlags)})";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way converter; the combined value is built with CalculateValue instead.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Calculate combined trade behavior value from selected flags
        /// </summary>
        public static int CalculateValue(IEnumerable<int> selectedFlags)
        {
            // OR makes duplicates harmless and an empty sequence yields 0. Example: {4, 16, 4}
            // gives 20.
            return selectedFlags.Aggregate(0, (current, flag) => current | flag);
        }

        /// <summary>
        /// Get list of active flags from combined value
        /// </summary>
        public static List<int> GetActiveFlags(int value)
        {
            // Only bits present in the table come back, so GetActiveFlags followed by
            // CalculateValue drops unknown bits; 0x80000000 is negative as an int but still
            // matches through the AND.
            return TradeBehaviorFlags.Keys
                .Where(flag => (value & flag) != 0)
                .ToList();
        }
    }
}
