/*
 * Checks a license key by posting the product id and the trimmed key as a form and reading the
 * JSON reply, then maps the outcome to one of three results. A server error or any exception
 * becomes NetworkError, so callers can tell an unreachable service from a rejected key.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ElroVan {
    /// <summary>
    /// Lisans anahtarını Gumroad API'siyle doğrular.
    /// </summary>
    public static class LicenseVerifier {
        public enum Result { Valid, Invalid, NetworkError }

        /// <summary>
        /// The verify address; the program keeps the default, a test points it at its own server.
        /// </summary>
        public static string VerifyUrl { get; set; } = "https://api.gumroad.com/v2/licenses/verify";

        public static async Task<Result> VerifyAsync(string productId, string key) {
            try {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var form = new FormUrlEncodedContent(new[] {
                    new KeyValuePair<string,string>("product_id", productId),
                    new KeyValuePair<string,string>("license_key", key.Trim()),
                    new KeyValuePair<string,string>("increment_uses_count", "false"),
                });
                var resp = await http.PostAsync(VerifyUrl, form);
                // A status of 500 or above is treated as a network error, while a 4xx reply still
                // has its body parsed. A body that is not JSON throws and also ends as
                // NetworkError.
                if ((int)resp.StatusCode >= 500) return Result.NetworkError;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A key is valid only if success is the JSON literal true and the purchase object,
                // when present, has none of refunded, chargebacked or disputed set to true.
                // Missing flags count as false.
                if (!root.TryGetProperty("success", out var success) || !(success.ValueKind == JsonValueKind.True))
                    return Result.Invalid;
                if (root.TryGetProperty("purchase", out var purchase)) {
                    foreach (var f in new[] { "refunded", "chargebacked", "disputed" })
                        if (purchase.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.True) return Result.Invalid;
                }
                return Result.Valid;
            } catch { return Result.NetworkError; }
        }
    }
}
