/*
 * Turns API error codes into Korean user-facing messages for two contexts: login and VPN
 * connection. Both mappers first pass the code through NormalizeCode, so case, surrounding
 * whitespace and hyphen-versus-underscore spelling don't affect the match. The normalized code is
 * then looked up in a fixed switch table. Codes not in the table yield the caller's fallback text,
 * or a generic failure message when the fallback is null or blank. The class holds no state, so
 * the methods can be called in any order.
 */
using System;

namespace LorvoVex.Client.Services;

public static class ApiErrorMessageMapper
{
    public static string NormalizeCode(string? code)
    {
        // Null, empty or whitespace-only codes all collapse to UNKNOWN, so the switches below
        // never see a blank key.
        if (string.IsNullOrWhiteSpace(code))
        {
            return "UNKNOWN";
        }

        // Example: " account-expired " is trimmed, has its hyphen replaced and is upper-cased
        // invariantly to "ACCOUNT_EXPIRED", so the result does not depend on the current culture.
        return code.Trim()
            .Replace('-', '_')
            .ToUpperInvariant();
    }

    public static string ToLoginMessage(string? code, string? fallback = null)
    {
        // Several codes share one message through "or" patterns. The explicit UNKNOWN arm means a
        // missing code gets the generic login text and never reaches the caller's fallback.
        return NormalizeCode(code) switch
        {
            "USER_NOT_FOUND" => "가입되지 않은 VPN 아이디입니다.",
            "PASSWORD_MISMATCH" or "INVALID_PASSWORD" => "비밀번호가 일치하지 않습니다.",
            "INVALID_CREDENTIALS" => "VPN 아이디 또는 비밀번호가 일치하지 않습니다.",
            "ACCOUNT_SUSPENDED" or "ACCOUNT_DISABLED" => "이용이 제한된 계정입니다. 고객센터로 문의해주세요.",
            "EMAIL_NOT_VERIFIED" => "이메일 인증이 필요합니다.",
            "NO_ACTIVE_PRODUCT" => "이용 가능한 VPN 상품이 없습니다.",
            "PRODUCT_EXPIRED" or "ACCOUNT_EXPIRED" => "VPN 이용 기간이 만료되었습니다.",
            "PAYMENT_REQUIRED" => "결제가 필요한 계정입니다.",
            "TRIAL_AVAILABLE" => "무료체험을 신청할 수 있습니다.",
            "TRIAL_EXPIRED" => "무료체험 기간이 종료되었습니다.",
            "TOO_MANY_DEVICES" => "허용된 기기 수를 초과했습니다.",
            "TOO_MANY_CONNECTIONS" => "허용된 동시접속 수를 초과했습니다.",
            "SERVER_MAINTENANCE" => "VPN 서버 점검 중입니다.",
            "NETWORK_TIMEOUT" or "API_TIMEOUT" => "서버 응답 시간이 초과되었습니다.",
            "NETWORK_ERROR" => "서버에 연결할 수 없습니다. 인터넷 연결을 확인해주세요.",
            "PASSWORD_SETUP_REQUIRED" => "마이페이지에서 VPN 비밀번호를 먼저 설정해 주세요.",
            "ACCOUNT_DELETED" => "삭제 처리된 계정입니다.",
            "ACCOUNT_NOT_AVAILABLE" => "이용할 수 없는 계정 상태입니다.",
            "INVALID_TOKEN" or "TOKEN_EXPIRED" => "다시 로그인해 주세요.",
            "IP_NOT_ASSIGNED" => "공인 IP가 아직 할당되지 않았습니다.",
            "HTTPS_REQUIRED" => "보안을 위해 HTTPS API 주소만 사용할 수 있습니다.",
            "SERVER_ERROR" => "서버 오류가 발생했습니다. 잠시 후 다시 시도해주세요.",
            "UNKNOWN" => "로그인에 실패했습니다. 잠시 후 다시 시도해주세요.",
            _ => string.IsNullOrWhiteSpace(fallback)
                ? "로그인에 실패했습니다. 잠시 후 다시 시도해주세요."
                : fallback
        };
    }

    public static string ToVpnMessage(string? code, string? fallback = null)
    {
        // Unlike the login table, this one also accepts AUTH_FAILED and has no UNKNOWN arm, so a
        // null or blank code falls through to the fallback or the VPN failure text.
        return NormalizeCode(code) switch
        {
            "AUTH_FAILED" or "INVALID_CREDENTIALS" => "VPN 인증에 실패했습니다. 아이디 또는 비밀번호를 확인해주세요.",
            "USER_NOT_FOUND" => "가입되지 않은 VPN 아이디입니다.",
            "PASSWORD_MISMATCH" or "INVALID_PASSWORD" => "비밀번호가 일치하지 않습니다.",
            "ACCOUNT_SUSPENDED" or "ACCOUNT_DISABLED" => "이용이 제한된 계정입니다. 고객센터로 문의해주세요.",
            "NO_ACTIVE_PRODUCT" => "이용 가능한 VPN 상품이 없습니다.",
            "PRODUCT_EXPIRED" or "ACCOUNT_EXPIRED" => "VPN 이용 기간이 만료되었습니다.",
            "PAYMENT_REQUIRED" => "결제가 필요한 계정입니다.",
            "TRIAL_EXPIRED" => "무료체험 기간이 종료되었습니다.",
            "TOO_MANY_DEVICES" => "허용된 기기 수를 초과했습니다.",
            "TOO_MANY_CONNECTIONS" => "허용된 동시접속 수를 초과했습니다.",
            "SERVER_MAINTENANCE" => "VPN 서버 점검 중입니다.",
            "API_TIMEOUT" or "NETWORK_TIMEOUT" => "서버 응답 시간이 초과되었습니다.",
            "NETWORK_ERROR" => "서버에 연결할 수 없습니다. 인터넷 연결을 확인해주세요.",
            "PASSWORD_SETUP_REQUIRED" => "마이페이지에서 VPN 비밀번호를 먼저 설정해 주세요.",
            "INVALID_TOKEN" or "TOKEN_EXPIRED" => "다시 로그인해 주세요.",
            "IP_NOT_ASSIGNED" => "공인 IP가 아직 할당되지 않았습니다.",
            _ => string.IsNullOrWhiteSpace(fallback)
                ? "VPN 연결에 실패했습니다. 로그를 확인해주세요."
                : fallback
        };
    }
}
