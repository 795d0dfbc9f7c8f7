namespace ZenbeTro.Services.Shop;

/// <summary>
/// A card on the Shop tab: either a product that opens a store page
/// or a feature announcement.
/// </summary>
public sealed record ShopCard(
    string Title,
    string Description,
    string AccentHex,
    string? Emoji = null,
    string? ImagePath = null,
    string? Url = null)
{
    /// <summary>True for store products, which open a listing page.</summary>
    public bool IsProduct => Url != null;
}
