/*
 * Holds version and update data read from JSON, and the defaults stand in for keys that are
 * missing. An empty payload therefore gives version 1.0.0 for both the current and minimum
 * version, with no forced update, no maintenance flag, and no checksum or signature.
 */
using System.Text.Json.Serialization;

namespace LorvoVex.Client.Models
{
    public sealed class ClientVersionInfo
    {
        [JsonPropertyName("current_version")]
        public string CurrentVersion { get; set; } = "1.0.0";

        [JsonPropertyName("minimum_version")]
        public string MinimumVersion { get; set; } = "1.0.0";

        [JsonPropertyName("force_update")]
        public bool ForceUpdate { get; set; }

        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; } = "https://vpn-vendor.example/download/VpnSetup.exe";

        [JsonPropertyName("download_sha256")]
        public string DownloadSha256 { get; set; } = string.Empty;

        [JsonPropertyName("download_signature")]
        public string DownloadSignature { get; set; } = string.Empty;

        /// <summary>
        /// Stays 0 when the payload leaves this key out.
        /// </summary>
        [JsonPropertyName("download_size")]
        public long DownloadSize { get; set; }

        [JsonPropertyName("notice")]
        public string Notice { get; set; } = string.Empty;

        [JsonPropertyName("maintenance")]
        public bool Maintenance { get; set; }
    }
}
