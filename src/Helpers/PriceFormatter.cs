namespace DalsaLix.Helpers
{
    /// <summary>
    /// Formats prices in vàng/bạc/đồng format
    /// Conversion: 1 vàng = 100 bạc = 10000 đồng
    /// </summary>
    public static class PriceFormatter
    {
        /// <summary>
        /// Converts raw price value to vàng/bạc/đồng format
        /// Example: 312640 -> "31 vàng 26 bạc 40 đồng"
        /// </summary>
        public static string FormatPrice(int price)
        {
            // Zero is handled separately because otherwise it would print as "00 đồng".
            if (price == 0)
                return "0 đồng";

            // 312640 splits into 31 vàng, 26 bạc and 40 đồng; 10005 gives "1 vàng 00 bạc 05 đồng".
            int dong = price % 100;
            int bac = (price / 100) % 100;
            int vang = price / 10000;

            var parts = new System.Collections.Generic.List<string>();

            if (vang > 0)
                parts.Add($"{vang} vàng");

            // A zero bạc is still printed between vàng and a nonzero đồng, so the amounts stay
            // positional.
            if (bac > 0 || (vang > 0 && dong > 0))
                parts.Add($"{bac:00} bạc");

            // Values below 100 print with two digits, for example 5 becomes "05 đồng".
            if (dong > 0 || parts.Count == 0)
                parts.Add($"{dong:00} đồng");

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Formats price with label (e.g. "Giá bán: 31 vàng 26 bạc 40 đồng")
        /// </summary>
        public static string FormatPriceWithLabel(string label, int price)
        {
            return $"{label}: {FormatPrice(price)}";
        }
    }
}
