using System.Diagnostics;

namespace ZenbeTro.Services.Shop;

/// <summary>
/// What the product browser shows: its hero text and one card per Sysanix charger, each opening
/// the shop.
/// </summary>
public static class SysanixShop
{
    /// <summary>One line per hero text block of the browser; it has five.</summary>
    public static IReadOnlyList<string> HeroLines { get; } = new[]
    {
        "Discover Sysanix",
        "Smart chargers that stop at the limit you set",
        "Keep your battery healthy for longer",
        "Schedules, power modes and charge history",
        "All from this app",
    };

    /// <summary>The chargers this app drives, as the connection page names them.</summary>
    public static IReadOnlyList<ShopCard> Cards { get; } = new[]
    {
        new ShopCard("Sysanix A",
            "The charger with hardware-based charge limiting built in.",
            "#0A84FF", "🔌", Url: Constants.SysanixMobileShopUrl),
        new ShopCard("Sysanix C",
            "USB-C charging that stops at your charge limit.",
            "#30D158", "⚡", Url: Constants.SysanixMobileShopUrl),
        new ShopCard("Sysanix C 100W",
            "Full USB-C Power Delivery for laptops, up to 100 W.",
            "#FF9F0A", "🔋", Url: Constants.SysanixMobileShopUrl),
        new ShopCard("Sysanix Laptops",
            "Made for laptops: charge limits, schedules and power modes from this app.",
            "#BF5AF2", "💻", Url: Constants.SysanixMobileShopUrl),
    };

    /// <summary>Opens a product page in the default browser; anything but https is ignored.</summary>
    public static void Open(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
