using System.Reflection;
using System.Text.Json;
using ZenbeTro.Models;
using ZenbeTro.Pages;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>
/// Jobs 23 and 30: the help cards and the Did-you-know facts come from the JSON files shipped
/// inside the program. HelpContentLoader and DidYouKnowFacts.Load turn the parsed entries into
/// WPF colours, which don't load here, so these read the same manifest resources into the
/// loaders' own JSON models with the loaders' options.
/// </summary>
public class HelpTests
{
    private static readonly JsonSerializerOptions LoaderOptions = new() { PropertyNameCaseInsensitive = true };

    private static Stream Shipped(string name) =>
        typeof(HelpContentLoader).Assembly.GetManifestResourceStream("ZenbeTro.Resources." + name)
        ?? throw new FileNotFoundException(name + " is not embedded in the program");

    [Fact]
    public void ShippedHelpContentGivesSectionsWithCards()
    {
        using var stream = Shipped("help_content.json");
        var content = JsonSerializer.Deserialize<HelpContentJSON>(stream, LoaderOptions);

        Assert.NotEmpty(content!.Sections);
        Assert.All(content.Sections, section =>
        {
            Assert.False(string.IsNullOrWhiteSpace(section.Id));
            Assert.NotEmpty(section.Cards);
            Assert.All(section.Cards, card =>
            {
                Assert.False(string.IsNullOrWhiteSpace(card.Content));
                // An unknown style would silently fall back to Info.
                Assert.True(Enum.TryParse<HelpCardStyle>(card.Style, true, out _), card.Style);
            });
        });
        // HelpPage opens on this section.
        Assert.Contains(content.Sections, section => section.Id == "gettingStarted");
    }

    [Fact]
    public void ShippedFactsGiveTextAndAKnownGlyph()
    {
        using var stream = Shipped("did_you_know_facts.json");
        var file = JsonSerializer.Deserialize<DidYouKnowFacts.FactsFile>(stream, LoaderOptions);

        Assert.NotEmpty(file!.Facts);
        Assert.All(file.Facts, fact =>
        {
            Assert.False(string.IsNullOrWhiteSpace(fact.Title));
            Assert.False(string.IsNullOrWhiteSpace(fact.Fact));
            // An unmapped icon shows the fallback glyph.
            Assert.NotEqual(DidYouKnowFacts.GlyphFor(null), DidYouKnowFacts.GlyphFor(fact.Icon));
        });
    }
}
