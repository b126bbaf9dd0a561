/*
 * Settings for license checking under snake_case JSON keys; when a key is absent the initializers
 * apply, such as a 24-hour check interval and a 7-day offline grace period.
 */
using System.Text.Json.Serialization;

namespace DalsaLix.Models
{
    public class LicenseConfig
    {
        [JsonPropertyName("app_version")]
        public string AppVersion { get; set; } = "1.0.0";

        [JsonPropertyName("license_folder_url")]
        public string LicenseFolderUrl { get; set; } = string.Empty;

        [JsonPropertyName("check_interval_hours")]
        public int CheckIntervalHours { get; set; } = 24;

        [JsonPropertyName("offline_grace_period_days")]
        public int OfflineGracePeriodDays { get; set; } = 7;
    }
}
