using System;

namespace ZenbeTro.Services.Fleet;

/// <summary>The only Sysanix API hosts this Fleet client may reach: the fixed production
/// endpoint, or a QA endpoint the user explicitly configures for this process.</summary>
internal static class FleetEndpoints
{
    internal static readonly Uri Production =
        new("https://sysanix.org/api/v1/fleet/");

    // Runtime-only QA configuration; it replaces Production until the process exits.
    private static Uri trustedQa;

    /// <summary>The API base the process will use. Equal to <see cref="Production"/>
    /// unless the user explicitly runs the Windows app against sysanix.org's QA
    /// endpoint.</summary>
    internal static Uri Configured
    {
        // Whatever address is set as QA replaces Production for every caller until the process
        // exits.
        get => trustedQa ?? Production;
    }

    internal static bool TrySetTrustedQa(string raw)
    {
        // Only a well-formed sysanix.org https address under /api/v1/fleet/ can become the QA
        // base.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri uri) || !IsWellFormed(uri))
        {
            return false;
        }
        trustedQa = uri;
        return true;
    }

    /// <summary>True when the URL is the production API or the configured QA API.</summary>
    internal static bool IsAllowed(string api)
    {
        return Uri.TryCreate(api, UriKind.Absolute, out Uri uri)
            && (SameApi(uri, Production)
                || trustedQa is not null && SameApi(uri, trustedQa));
    }

    internal static bool IsWellFormed(Uri api)
    {
        return api is not null && api.Scheme == Uri.UriSchemeHttps && api.IsDefaultPort
            && !string.IsNullOrEmpty(api.IdnHost)
            && api.UserInfo.Length == 0 && api.Query.Length == 0 && api.Fragment.Length == 0
            && (api.IdnHost.Equals("sysanix.org", StringComparison.OrdinalIgnoreCase)
                || api.IdnHost.EndsWith(".sysanix.org", StringComparison.OrdinalIgnoreCase))
            && NormalizedPath(api) == "/api/v1/fleet/";
    }

    /// <summary>Both are well-formed and share host and Fleet API path.</summary>
    internal static bool SameApi(Uri a, Uri b) =>
        IsWellFormed(a) && IsWellFormed(b)
        && a.IdnHost.Equals(b.IdnHost, StringComparison.OrdinalIgnoreCase)
        && NormalizedPath(a) == NormalizedPath(b);

    private static string NormalizedPath(Uri api) => api.AbsolutePath.TrimEnd('/') + "/";
}
