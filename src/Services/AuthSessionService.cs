/*
 * Holds the signed-in user's ID, password, account info and VPN config in memory; Clear resets all
 * four.
 */
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services;

public sealed class AuthSessionService
{
    private string userId = string.Empty;
    private string password = string.Empty;

    /// <summary>
    /// A whitespace-only ID counts as missing, but any non-empty password, even spaces, counts as
    /// present.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrEmpty(password);

    public string UserId => userId;

    public string Password => password;

    /// <summary>
    /// VpnId and VpnPassword return the same values as UserId and Password.
    /// </summary>
    public string VpnId => userId;

    public string VpnPassword => password;

    public ApiAccountInfo? Account { get; private set; }

    public VpnConfigResult? VpnConfig { get; private set; }

    public void SetCredentials(string userId, string password, ApiAccountInfo? account = null)
    {
        this.userId = userId;
        this.password = password;
        Account = account;
    }

    public void SetVpnConfig(VpnConfigResult vpnConfig)
    {
        VpnConfig = vpnConfig;
        // Replaces any account given earlier to SetCredentials with the one carried by the config.
        Account = vpnConfig.Account;
    }

    public void UpdateAccount(ApiAccountInfo? account)
    {
        Account = account;
    }

    public void Clear()
    {
        userId = string.Empty;
        password = string.Empty;
        Account = null;
        VpnConfig = null;
    }
}
