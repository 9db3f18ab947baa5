/*
 * Tests for rules the services and models keep without a running client. These cover
 * ApiErrorMessageMapper's code normalisation and its two fallback tables, and ApiAccountInfo's
 * readers that fall back across differently named JSON keys. They also cover how
 * AppSettingsService reads, cleans and rewrites settings.json, and how WindowsVpnRoutes.Inspect
 * decides from interface indexes and a route list whether both halves of the address space leave
 * through the tunnel. Settings tests write the file themselves into the folder the client reads
 * from.
 */
using System.Text.Json;
using LorvoVex.Client.Models;
using LorvoVex.Client.Services;
using Xunit;
using Route = LorvoVex.Client.Services.WindowsVpnRoutes.Route;
using RouteOutcome = LorvoVex.Client.Services.WindowsVpnRoutes.RouteOutcome;

namespace LorvoVex.Client.Tests;

/// <summary>
/// Rules the services and models hold on their own: error messages, account fallbacks, the settings
/// file and the route check.
/// </summary>
public class ServiceRulesTests
{
    [Fact]
    public void Error_codes_are_normalized_before_the_tables_are_read()
    {
        // Normalising trims the code, upper-cases it and turns hyphens into underscores: "
        // token-expired " becomes TOKEN_EXPIRED. A code that is only spaces becomes UNKNOWN.
        Assert.Equal("TOKEN_EXPIRED", ApiErrorMessageMapper.NormalizeCode(" token-expired "));
        Assert.Equal("UNKNOWN", ApiErrorMessageMapper.NormalizeCode("  "));
        // The lookups normalise first, so invalid-token and Password_Mismatch hit the same entries
        // as their upper-case, underscored forms.
        Assert.Equal("다시 로그인해 주세요.", ApiErrorMessageMapper.ToLoginMessage("invalid-token"));
        Assert.Equal("비밀번호가 일치하지 않습니다.", ApiErrorMessageMapper.ToVpnMessage("Password_Mismatch"));
    }

    [Fact]
    public void Login_and_vpn_tables_fall_back_differently()
    {
        // A blank code has its own arm in the login table but not in the VPN table.
        Assert.Equal("로그인에 실패했습니다. 잠시 후 다시 시도해주세요.", ApiErrorMessageMapper.ToLoginMessage(null, "서버 설명"));
        // The VPN table has no arm for a blank code, so the server's description passes through.
        Assert.Equal("서버 설명", ApiErrorMessageMapper.ToVpnMessage(null, "서버 설명"));
        // For a code the login table does not know, the server's description is shown instead of a
        // generic message.
        Assert.Equal("서버 설명", ApiErrorMessageMapper.ToLoginMessage("NEW_CODE", "서버 설명"));
        // Codes known only to the login table reach the VPN fallback.
        Assert.Equal("VPN 연결에 실패했습니다. 로그를 확인해주세요.", ApiErrorMessageMapper.ToVpnMessage("HTTPS_REQUIRED"));
    }

    [Fact]
    public void Account_fields_fall_back_through_active_product_and_unknown_keys()
    {
        // The name and status come from the nested active_product object rather than plan.
        // remain_days is a string that still parses to 30, and the session counts are read from
        // their alternative key names.
        var nested = Parse("""{"active_product":{"name":"Nested Plan","status":"이용중"},"plan":"Extension Plan","remain_days":"30","active_session_count":2,"max_sessions":5}""");
        Assert.Equal("Nested Plan", nested.GetProductName());
        Assert.Equal("이용중", nested.GetProductStatus());
        Assert.Equal(30, nested.GetDaysLeft());
        Assert.Equal(2, nested.GetCurrentConnections());
        Assert.Equal(5, nested.GetMaxConnections());
        // An active_product object is evidence of a product, not an explicit lack of one.
        Assert.False(nested.HasExplicitNoActiveProduct());
        Assert.True(nested.HasAnyProductEvidence());

        // plan_name beats plan. days_left is 0 and is still taken over remaining_days 9, so a zero
        // counts as a real value and not as missing.
        var typed = Parse("""{"plan_name":"Typed Plan","plan":"Extension Plan","days_left":0,"remaining_days":9,"valid_until":"2027-01-01"}""");
        Assert.Equal("Typed Plan", typed.GetProductName());
        Assert.Equal(0, typed.GetDaysLeft());
        // The expiry date is read from valid_until as the same string.
        Assert.Equal("2027-01-01", typed.GetExpireDate());
    }

    [Fact]
    public void Only_an_explicit_false_or_null_means_no_product()
    {
        // Only a JSON null active_product or a false has_product counts as an explicit "no
        // product". A missing key says nothing.
        Assert.True(Parse("""{"active_product":null}""").HasExplicitNoActiveProduct());
        Assert.True(Parse("""{"has_product":false}""").HasExplicitNoActiveProduct());
        Assert.False(Parse("""{}""").HasExplicitNoActiveProduct());
        // A number in active_product is neither a name nor an object, so it gives no evidence of a
        // product.
        Assert.False(Parse("""{"active_product":3}""").HasAnyProductEvidence());
    }

    [Fact]
    public async Task Settings_file_never_supplies_the_support_url_debug_flags_or_an_unversioned_auto_connect()
    {
        // The file tries to set values the service must not take from disk: auto-connect without a
        // preference version, a different support URL, debug flags, an id kept while saving is
        // off, and a blank API base.
        string path = WriteSettingsFile("""
            {"AutoConnectOnLaunch":true,"SupportUrl":"https://elsewhere.example/","AllowInsecureHttpForDebug":true,
             "UseMockAuthFallback":true,"IsUserIdSaved":false,"SavedUserId":"alice","ApiBaseUrl":"  "}
            """);
        // AppSettingsService reads settings.json from the folder that TestEnvironment points
        // ApplicationData at.
        using var settings = new AppSettingsService();
        await settings.InitializeAsync();

        Assert.False(settings.AutoConnectOnLaunch);
        Assert.Equal("https://vpn-portal.example/bbs/qalist.php", settings.SupportUrl);
        Assert.False(settings.AllowInsecureHttpForDebug);
        Assert.False(settings.UseMockAuthFallback);
        // IsUserIdSaved is false, so the saved id is cleared even though the file names one.
        Assert.Equal(string.Empty, settings.SavedUserId);
        // A blank ApiBaseUrl falls back to the built-in HTTPS address.
        Assert.Equal("https://vpn-portal.example/api/v1", settings.ApiBaseUrl);
        // InitializeAsync rewrites the file, and the rewrite now carries preference version 1. A
        // second load would therefore keep auto-connect.
        using var saved = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal(1, saved.RootElement.GetProperty("AutoConnectPreferenceVersion").GetInt32());
    }

    [Fact]
    public async Task Settings_file_with_the_preference_version_keeps_auto_connect_and_the_saved_id()
    {
        // With version 1 present, auto-connect and the saved id are both kept as written.
        WriteSettingsFile("""{"AutoConnectOnLaunch":true,"AutoConnectPreferenceVersion":1,"IsUserIdSaved":true,"SavedUserId":"alice"}""");
        using var settings = new AppSettingsService();
        await settings.InitializeAsync();

        Assert.True(settings.AutoConnectOnLaunch);
        Assert.Equal("alice", settings.SavedUserId);
    }

    [Fact]
    public async Task Broken_settings_file_is_replaced_with_defaults_and_logged()
    {
        // The content is not valid JSON, so loading fails and the service falls back to defaults.
        string path = WriteSettingsFile("{ not json");
        using var settings = new AppSettingsService();
        await settings.InitializeAsync();

        Assert.True(settings.MinimizeToTray);
        // The defaults are also written back over the broken file, so it parses again afterwards.
        Assert.True(JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("ShowConnectionTime").GetBoolean());
        // The recovery is logged to Logs/app.log inside the settings folder.
        Assert.Contains("Settings file recovery after error", File.ReadAllText(Path.Combine(TestEnvironment.SettingsFolder, "Logs", "app.log")));
    }

    [Fact]
    public void Route_check_needs_exactly_one_tunnel_interface()
    {
        // The route reader throws if called. These cases prove Inspect stops at the interface
        // check without reading routes.
        Func<Route[]> unread = () => throw new InvalidOperationException("Routes must not be read.");
        // No tunnel interface, one interface with no IPv4 index, and two candidate indexes 5 and 7
        // each give a different InterfaceIssue.
        Assert.Equal("TunnelInterfaceNotFound", WindowsVpnRoutes.Inspect([], unread).InterfaceIssue);
        Assert.Equal("TunnelInterfaceHasNoIpv4Index", WindowsVpnRoutes.Inspect([null], unread).InterfaceIssue);
        var ambiguous = WindowsVpnRoutes.Inspect([5, 7], unread);
        Assert.Equal("TunnelInterfaceAmbiguous", ambiguous.InterfaceIssue);
        // An interface issue alone leaves the result unverified, and the reason appears in the log
        // line.
        Assert.False(ambiguous.Verified);
        Assert.Contains("reason=TunnelInterfaceAmbiguous", ambiguous.ToLogLine());
    }

    [Fact]
    public void Route_check_follows_the_prefix_that_decides_each_half()
    {
        const uint Vpn = 9, Ethernet = 3, UpperHalf = 128, HalfMask = 128;
        // A default route has destination 0 and mask 0. The fourth value is 4 in every route the
        // comments treat as usable.
        Route Default(uint index, uint metric) => new(0, 0, index, 4, metric);

        // The usual split-default tunnel: both /1 halves through the VPN beat the Ethernet default.
        var split = WindowsVpnRoutes.Inspect([(int)Vpn], () =>
            [Default(Ethernet, 25), new(0, HalfMask, Vpn, 4, 5), new(UpperHalf, HalfMask, Vpn, 4, 5)]);
        // Both /1 halves through the VPN at metric 5 are more specific than the Ethernet /0 at
        // metric 25. The longer prefix decides, and the lower half reports prefix length 1.
        Assert.True(split.Verified);
        Assert.Equal(1, split.Lower.PrefixLength);

        // Only default routes: the lower metric wins, an equal one is a tie, none is reported.
        Assert.Equal(RouteOutcome.OtherInterfacePreferred, WindowsVpnRoutes.Inspect([(int)Vpn], () => [Default(Ethernet, 25), Default(Vpn, 50)]).Lower.Outcome);
        // Both defaults have metric 25, so neither interface wins. An unresolved half leaves the
        // whole result unverified.
        var tie = WindowsVpnRoutes.Inspect([(int)Vpn], () => [Default(Ethernet, 25), Default(Vpn, 25)]);
        Assert.Equal(RouteOutcome.MetricTie, tie.Upper.Outcome);
        Assert.False(tie.Verified);
        // With no VPN route at all, the /0 that decides has no VPN entry to compare.
        Assert.Equal(RouteOutcome.NoVpnRouteAtSelectedPrefix, WindowsVpnRoutes.Inspect([(int)Vpn], () => [Default(Ethernet, 25)]).Lower.Outcome);

        // A /1 route on another adapter decides its half even against a better VPN default;
        // invalid and unreachable routes are ignored.
        var blocked = WindowsVpnRoutes.Inspect([(int)Vpn], () =>
            [Default(Vpn, 1), new(0, HalfMask, Ethernet, 4, 90), new(UpperHalf, HalfMask, Ethernet, 2, 1), new(UpperHalf, HalfMask, Ethernet, 4, uint.MaxValue)]);
        // The lower /1 on Ethernet at metric 90 decides that half even though the VPN default has
        // metric 1.
        Assert.Equal(RouteOutcome.NoVpnRouteAtSelectedPrefix, blocked.Lower.Outcome);
        // In the upper half the two Ethernet /1 routes are the ignored ones. The choice falls back
        // to the VPN /0 default, so the upper half reports prefix length 0.
        Assert.Equal(RouteOutcome.VpnSelected, blocked.Upper.Outcome);
        Assert.Equal(0, blocked.Upper.PrefixLength);
    }

    /// <summary>
    /// The null-forgiving operator assumes every JSON literal in these tests is an object.
    /// </summary>
    private static ApiAccountInfo Parse(string json) => JsonSerializer.Deserialize<ApiAccountInfo>(json)!;

    private static string WriteSettingsFile(string json)
    {
        // The folder is deleted first, so no settings or logs from an earlier test remain.
        if (Directory.Exists(TestEnvironment.SettingsFolder))
        {
            Directory.Delete(TestEnvironment.SettingsFolder, recursive: true);
        }

        Directory.CreateDirectory(TestEnvironment.SettingsFolder);
        string path = Path.Combine(TestEnvironment.SettingsFolder, "settings.json");
        File.WriteAllText(path, json);
        return path;
    }
}
