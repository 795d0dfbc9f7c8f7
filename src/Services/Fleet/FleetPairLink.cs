using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZenbeTro.Services.Fleet {
    /// <summary>
    /// Conservative sysanix://fleet/pair parser. It never changes trusted API
    /// state; it only yields a proposal bound to the allowed API base.
    /// </summary>
    internal static class FleetPairLink {
        internal const string Scheme = "sysanix"; // crash-diagnostics:public-identifier
        internal const string Service = "sysanix-fleet"; // protocol name, not a path segment
        internal const int MaxUrlLength = 2048;
        internal const int MaxPayloadBytes = 1024;
        /// <summary>
        /// Throws on invalid bytes instead of substituting them, so malformed UTF-8 is rejected
        /// rather than altered.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);
        private const string TokenAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int TokenLength = 8;

        internal static bool IsPairArgument(string? argument)
            => TryParseLinkUri(argument, out _);

        internal static FleetPairProposal? Parse(string? url, Uri allowedBase) {
            if (!FleetEndpoints.IsWellFormed(allowedBase)
                || !TryParseLinkUri(url, out var uri)) return null;

            string? encodedPayload = null;
            // Exactly one p=value pair is accepted: a pair without '=', any other key, or a second
            // p rejects the whole link; empty segments such as a trailing '&' are skipped.
            foreach (var pair in (uri!.Query).TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                var parts = pair.Split('=', 2);
                if (parts.Length != 2 || parts[0] != "p" || encodedPayload != null) return null;
                encodedPayload = parts[1];
            }
            if (encodedPayload == null) return null;
            var json = DecodeBase64Url(encodedPayload);
            return json == null ? null : ParsePayload(json, allowedBase);
        }
        private static bool TryParseLinkUri(string? url, out Uri? parsed) {
            parsed = null;
            if (url is not { Length: > 0 and <= MaxUrlLength }
                || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            // Only the bare form passes: host fleet, path /pair, default port, no user info and no
            // fragment.
            if (uri.Scheme != Scheme || uri.IdnHost != "fleet" || !uri.IsDefaultPort
                || uri.AbsolutePath != "/pair" || uri.UserInfo.Length != 0
                || uri.Fragment.Length != 0) return false;
            parsed = uri;
            return true;
        }

        private static string? DecodeBase64Url(string encoded) {
            var text = encoded.TrimEnd('=');
            // At most two trailing '=' are tolerated. The length cap is the base64 size of 1024
            // bytes: (1026 / 3) * 4 = 1368, plus one.
            if (encoded.Length - text.Length > 2 || text.Length == 0
                || text.Length > ((MaxPayloadBytes + 2) / 3) * 4 + 1) return null;
            // A remainder of 1, such as 5 characters, can never be valid base64.
            if (text.Length % 4 == 1
                || !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return null;
            var standard = text.Replace('-', '+').Replace('_', '/');
            // Restores padding: a 6-character text gets (4 - 2) % 4 = 2 '=' characters, and an
            // 8-character text gets none.
            standard += new string('=', (4 - standard.Length % 4) % 4);
            byte[] raw;
            try { raw = Convert.FromBase64String(standard); } catch (FormatException) { return null; }
            if (raw.Length > MaxPayloadBytes || raw.Length == 0) return null;
            try { return StrictUtf8.GetString(raw); }
            catch (DecoderFallbackException) { return null; }
        }

        internal static FleetPairProposal? ParseManualPayload(string? json, Uri allowedBase) {
            if (json is null || !FleetEndpoints.IsWellFormed(allowedBase)) return null;
            try {
                // With the strict encoder, GetByteCount throws on unpaired surrogates, which is
                // caught below.
                return StrictUtf8.GetByteCount(json) > MaxPayloadBytes ? null
                    : ParsePayload(json, allowedBase, allowMissingVersion: true);
            } catch (EncoderFallbackException) { return null; }
        }

        private static FleetPairProposal? ParsePayload(string json, Uri allowedBase,
            bool allowMissingVersion = false) {
            try {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !TryString(root, "svc", out var svc) || svc != Service) return null;
                // A v property must be the integer 1; without one, only manual payloads pass.
                if (root.TryGetProperty("v", out var version)) {
                    if (version.ValueKind != JsonValueKind.Number
                        || !version.TryGetInt32(out var number) || number != 1) return null;
                } else if (!allowMissingVersion) return null;
                if (!TryString(root, "t", out var rawToken)
                    || NormalizeToken(rawToken) is not { } token) return null;
                // A payload without api is compared as the production endpoint, so it passes only
                // when allowedBase is the same API.
                var apiBase = FleetEndpoints.Production.AbsoluteUri;
                if (root.TryGetProperty("api", out var api)) {
                    if (api.ValueKind != JsonValueKind.String) return null;
                    apiBase = api.GetString()!;
                }
                return Uri.TryCreate(apiBase, UriKind.Absolute, out var apiUri)
                    && FleetEndpoints.SameApi(apiUri, allowedBase)
                    ? new FleetPairProposal(token, allowedBase) : null;
            } catch (System.Text.Json.JsonException) { return null; }
        }

        private static bool TryString(JsonElement obj, string name, out string? value) {
            value = null;
            return obj.TryGetProperty(name, out var property)
                && property.ValueKind == JsonValueKind.String
                && (value = property.GetString()) != null;
        }

        internal static string? NormalizeToken(string? raw) {
            // Example: " abcd2345 " becomes "ABCD2345"; a 0, 1, I, O or a wrong length yields
            // null.
            var token = raw?.Trim().ToUpperInvariant();
            return token is { Length: TokenLength }
                && token.All(c => TokenAlphabet.Contains(c)) ? token : null;
        }
    }
}
