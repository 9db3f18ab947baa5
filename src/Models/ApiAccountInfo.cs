/*
 * Turns an account JSON payload into typed fields and resolves values that the payload can send
 * under several names. The typed properties take the known keys, and any other keys land in
 * ExtensionData. Each Get method tries its typed properties in a fixed order, then the
 * active_product element where it applies, then ExtensionData, and returns the first non-blank
 * result. HasExplicitNoActiveProduct and HasAnyProductEvidence read the same flags and elements
 * but test them separately, so both can be true for one account, for example when has_product is
 * false but a product name is present.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoVex.Client.Models
{
    public sealed class ApiAccountInfo
    {
        [JsonPropertyName("vpn_id")]
        public string VpnId { get; set; } = string.Empty;

        [JsonPropertyName("web_user_id")]
        public string WebUserId { get; set; } = string.Empty;

        [JsonPropertyName("account_status")]
        public string AccountStatus { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("account_type")]
        public string AccountType { get; set; } = string.Empty;

        [JsonPropertyName("product_name")]
        public string ProductName { get; set; } = string.Empty;

        [JsonPropertyName("product_title")]
        public string ProductTitle { get; set; } = string.Empty;

        [JsonPropertyName("plan_name")]
        public string PlanName { get; set; } = string.Empty;

        [JsonPropertyName("product_status")]
        public string ProductStatus { get; set; } = string.Empty;

        /// <summary>
        /// Kept as a raw element because it may arrive as an object, a plain string, a boolean or
        /// null; when the key is absent the default element has ValueKind Undefined, which no check
        /// in this class treats as evidence either way.
        /// </summary>
        [JsonPropertyName("active_product")]
        public JsonElement ActiveProduct { get; set; }

        [JsonPropertyName("has_active_product")]
        public bool? HasActiveProduct { get; set; }

        [JsonPropertyName("has_product")]
        public bool? HasProduct { get; set; }

        [JsonPropertyName("download_mbps")]
        public int DownloadMbps { get; set; }

        [JsonPropertyName("upload_mbps")]
        public int UploadMbps { get; set; }

        [JsonPropertyName("max_sessions")]
        public int MaxSessions { get; set; }

        [JsonPropertyName("max_connections")]
        public int? MaxConnections { get; set; }

        [JsonPropertyName("current_connections")]
        public int? CurrentConnections { get; set; }

        /// <summary>
        /// These date strings have no initializer, so they stay null when absent; FirstNonEmpty
        /// skips null as well as blank values.
        /// </summary>
        [JsonPropertyName("start_date")]
        public string StartDate { get; set; }

        [JsonPropertyName("expire_date")]
        public string ExpireDate { get; set; }

        [JsonPropertyName("expires_at")]
        public string ExpiresAt { get; set; }

        [JsonPropertyName("expired_at")]
        public string ExpiredAt { get; set; }

        [JsonPropertyName("days_left")]
        public int? DaysLeft { get; set; }

        [JsonPropertyName("remaining_days")]
        public int? RemainingDays { get; set; }

        [JsonPropertyName("password_setup_required")]
        public bool PasswordSetupRequired { get; set; }

        [JsonPropertyName("public_ip")]
        public string PublicIp { get; set; } = string.Empty;

        [JsonPropertyName("active_session_count")]
        public int ActiveSessionCount { get; set; }

        [JsonPropertyName("trial_status")]
        public string TrialStatus { get; set; } = string.Empty;

        [JsonPropertyName("is_trial")]
        public bool IsTrial { get; set; }

        [JsonPropertyName("server_host")]
        public string ServerHost { get; set; } = string.Empty;

        [JsonPropertyName("server_port")]
        public int? ServerPort { get; set; }

        /// <summary>
        /// Receives every JSON property that no property above maps, and is null-checked before use
        /// in GetExtensionElement.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; }

        /// <summary>
        /// Priority runs from left to right: with ProductName blank and ProductTitle "Pro", the
        /// result is "Pro" and no later source is read.
        /// </summary>
        public string GetProductName()
        {
            return FirstNonEmpty(
                ProductName,
                ProductTitle,
                PlanName,
                GetStringFromElement(ActiveProduct, "product_name", "name", "title", "plan_name"),
                GetExtensionString("product_name", "product", "product_title", "plan_name", "plan", "package_name", "subscription_name"));
        }

        public string GetProductStatus()
        {
            return FirstNonEmpty(
                ProductStatus,
                // A plain string in active_product names the product, not its status.
                ActiveProduct.ValueKind == JsonValueKind.Object ? GetStringFromObject(ActiveProduct, "product_status", "status") : string.Empty,
                GetExtensionString("product_status", "subscription_status", "plan_status"));
        }

        /// <summary>
        /// Unlike the product lookups, the extension fallback here still looks inside an object
        /// value for name keys, so a date nested in an object is not found.
        /// </summary>
        public string GetExpireDate()
        {
            return FirstNonEmpty(
                ExpireDate,
                ExpiresAt,
                ExpiredAt,
                GetExtensionString("expire_date", "expires_at", "expired_at", "end_date", "valid_until"));
        }

        /// <summary>
        /// The ?? chain stops at the first non-null value, so a days_left of 0 is returned as 0 and
        /// remaining_days is never consulted.
        /// </summary>
        public int? GetDaysLeft()
        {
            return DaysLeft ?? RemainingDays ?? GetExtensionInt("days_left", "remaining_days", "remain_days");
        }

        /// <summary>
        /// When current_connections is missing, active_session_count is used, and it defaults to 0
        /// when that key is also absent.
        /// </summary>
        public int GetCurrentConnections()
        {
            return CurrentConnections ?? ActiveSessionCount;
        }

        public int GetMaxConnections()
        {
            return MaxConnections ?? MaxSessions;
        }

        /// <summary>
        /// Only explicit negative signals count: a false flag, or active_product sent as null or
        /// false; a missing key does not.
        /// </summary>
        public bool HasExplicitNoActiveProduct()
        {
            if (HasActiveProduct == false || HasProduct == false)
            {
                return true;
            }

            if (ActiveProduct.ValueKind == JsonValueKind.Null ||
                ActiveProduct.ValueKind == JsonValueKind.False)
            {
                return true;
            }

            // GetExtensionElement returns the first of these keys that is present, so a later key
            // is not checked even when the first one holds a value other than null or false.
            var explicitKind = GetExtensionElement("active_product", "has_active_product", "has_product")?.ValueKind;

            return explicitKind == JsonValueKind.Null ||
                explicitKind == JsonValueKind.False;
        }

        /// <summary>
        /// Any non-blank product name, a true flag, or an active_product that is an object, string
        /// or true counts as evidence; null, false, numbers and absence do not.
        /// </summary>
        public bool HasAnyProductEvidence()
        {
            if (!string.IsNullOrWhiteSpace(GetProductName()) ||
                HasActiveProduct == true ||
                HasProduct == true)
            {
                return true;
            }

            switch (ActiveProduct.ValueKind)
            {
                case JsonValueKind.Object:
                case JsonValueKind.String:
                case JsonValueKind.True:
                    return true;
                default:
                    return false;
            }
        }

        private string GetExtensionString(params string[] names)
        {
            foreach (var name in names)
            {
                var value = GetExtensionElement(name);
                // Every extension value goes through the same object unwrapping, so an object
                // value yields its first non-blank name, title or plan_name field.
                var text = value.HasValue ? GetStringFromElement(value.Value, "product_name", "name", "title", "plan_name") : string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts a JSON number that fits Int32 or a string that parses as one, so "12" gives 12;
        /// 12.5 or an unparsable string falls through to the next name, and null means none
        /// matched.
        /// </summary>
        private int? GetExtensionInt(params string[] names)
        {
            foreach (var name in names)
            {
                var value = GetExtensionElement(name);
                if (value.HasValue)
                {
                    int number;
                    if (value.Value.ValueKind == JsonValueKind.Number &&
                        value.Value.TryGetInt32(out number))
                    {
                        return number;
                    }

                    if (value.Value.ValueKind == JsonValueKind.String &&
                        int.TryParse(value.Value.GetString(), out number))
                    {
                        return number;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The first name present wins even if its value is JSON null, and later names are not
        /// tried.
        /// </summary>
        private JsonElement? GetExtensionElement(params string[] names)
        {
            if (ExtensionData == null)
            {
                return null;
            }

            foreach (var name in names)
            {
                JsonElement value;
                if (ExtensionData.TryGetValue(name, out value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Strings are returned as is, objects are searched for the given property names, and every
        /// other kind yields an empty string.
        /// </summary>
        private static string GetStringFromElement(JsonElement element, params string[] objectPropertyNames)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString() ?? string.Empty;
                case JsonValueKind.Object:
                    return GetStringFromObject(element, objectPropertyNames);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// TryGetProperty only works on objects, and every caller checks for JsonValueKind.Object
        /// before calling this.
        /// </summary>
        private static string GetStringFromObject(JsonElement element, params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                JsonElement value;
                if (element.TryGetProperty(propertyName, out value))
                {
                    // No property names are passed here, so a nested object yields an empty
                    // string; only one level of object is unwrapped.
                    var text = GetStringFromElement(value);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Whitespace-only values are skipped, but the value that matches is returned untrimmed; if
        /// none match, the result is an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }
    }
}
