/*
 * Holds a cached license check result: the machine id, server time, cache time and license data,
 * under snake_case JSON names such as "cached_at".
 */
using System;
using System.Text.Json.Serialization;

namespace DalsaLix.Models
{
    public class LicenseCache
    {
        [JsonPropertyName("hwid")]
        public string Hwid { get; set; } = string.Empty;

        [JsonPropertyName("server_time")]
        public DateTime ServerTime { get; set; }

        [JsonPropertyName("cached_at")]
        public DateTime CachedAt { get; set; }

        [JsonPropertyName("license_data")]
        public LicenseData LicenseData { get; set; } = new LicenseData();
    }
}
