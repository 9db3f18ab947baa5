/*
 * Defines the connection states and result records that VPN service calls return, and the
 * connection settings read from JSON.
 */
using System.Text.Json.Serialization;

namespace LorvoVex.Client.Models
{
    public enum VpnConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Pairs the connection settings with the account data that came with them.
    /// </summary>
    public sealed record VpnConfigResult(VpnConfigInfo Vpn, ApiAccountInfo Account);
    public sealed record VpnConnectionResult(VpnConnectionStatus Status, string Message);

    public sealed class VpnConfigInfo
    {
        [JsonPropertyName("auth_method")]
        public string AuthMethod { get; set; } = "username_password";

        [JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        /// <summary>
        /// The class has no password property, so this only records whether the password came back.
        /// </summary>
        [JsonPropertyName("password_returned")]
        public bool PasswordReturned { get; set; }

        [JsonPropertyName("server")]
        public string Server { get; set; } = string.Empty;

        /// <summary>
        /// Port is not nullable, so a missing port reads as 0.
        /// </summary>
        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("proto")]
        public string Proto { get; set; } = string.Empty;

        [JsonPropertyName("cipher")]
        public string Cipher { get; set; } = string.Empty;

        [JsonPropertyName("auth")]
        public string Auth { get; set; } = string.Empty;

        [JsonPropertyName("remote_cert_tls")]
        public string RemoteCertTls { get; set; } = string.Empty;
    }
}
