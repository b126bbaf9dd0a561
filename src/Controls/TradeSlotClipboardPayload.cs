using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaLix.Controls
{

    // ── Clipboard data format ──────────────────────────────────────────────────
    public class TradeSlotClipboardPayload
    {
        public const string Format95 = "TradeSlot95";
        public const string Format221 = "TradeSlot221";

        public string Format { get; set; }            // Format95 or Format221
        public string SourcePrefix { get; set; }
        public Dictionary<string, object> Fields { get; set; }

        /// <summary>Replace the trailing numeric parts of a key with the target tab and slot.</summary>
        public static string Rebase221KeyToSlot(string key, int targetTab, int targetSlot)
        {
            // Only the last two or three underscore-separated numeric parts are rewritten;
            // everything before them is kept as the prefix.
            string[] parts = key.Split('_');
            // The two-number form takes only keys whose third-from-last part is not a number; a key
            // ending in three numbers is tab, slot and suffix.
            if (parts.Length >= 4 &&
                !int.TryParse(parts[parts.Length - 3], out _) &&
                int.TryParse(parts[parts.Length - 2], out _) &&
                int.TryParse(parts[parts.Length - 1], out _))
            {
                // Example: "a_b_1_2" to tab 3, slot 4 becomes "a_b_3_4".
                var prefix = string.Join("_", parts.Take(parts.Length - 2));
                return $"{prefix}_{targetTab}_{targetSlot}";
            }
            else if (parts.Length >= 5 &&
                     int.TryParse(parts[parts.Length - 3], out _) &&
                     int.TryParse(parts[parts.Length - 2], out _) &&
                     int.TryParse(parts[parts.Length - 1], out int suffix))
            {
                // With suffix: prefix_tab_slot_suffix
                var prefix = string.Join("_", parts.Take(parts.Length - 3));
                return $"{prefix}_{targetTab}_{targetSlot}_{suffix}";
            }
            // Keys with fewer than four parts or non-numeric tails are returned unchanged.
            return key; // fallback: no change
        }
    }
}
