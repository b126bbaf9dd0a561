using System;
using System.Text.Json.Serialization;

namespace DalsaLix.Models
{
    /// <summary>
    /// The licence the server returns with a successful login; LicenseCache keeps a copy for
    /// offline use.
    /// </summary>
    public class LicenseData
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("hwid")]
        public string Hwid { get; set; } = string.Empty;

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("expiry_date")]
        public DateTime? ExpiryDate { get; set; }

        [JsonPropertyName("days_left")]
        public int DaysLeft { get; set; }

        [JsonPropertyName("server_time")]
        public DateTime ServerTime { get; set; }
    }
}
