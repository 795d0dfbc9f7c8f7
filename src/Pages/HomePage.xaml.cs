/*
 * Loads a catalog of facts from a JSON resource embedded in the assembly and turns each entry into
 * a DidYouKnowFact with a resolved accent color. Load reads the resource stream, deserializes it
 * into the FactsFile and FactEntry shapes, and throws InvalidDataException when the resource is
 * absent, parses to null, or holds no facts. Missing string fields become empty strings, and the
 * color name goes through AccentFor. Icon names are stored unmapped, and GlyphFor converts one
 * name to a font glyph on request, falling back to a fixed glyph.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Bundled "Did You Know?" catalog, read from the embedded
    /// Resources/did_you_know_facts.json resource.
    /// </summary>
    internal static class DidYouKnowFacts
    {
        private const string ResourceName = "ZenbeTro.Resources.did_you_know_facts.json";
        private const string FallbackGlyph = "\uE946";

        /// <summary>
        /// Each call reads and parses the resource again, with nothing cached. The result keeps the
        /// JSON array order, and duplicate ids are kept as they are.
        /// </summary>
        internal static IReadOnlyList<DidYouKnowFact> Load()
        {
            // GetManifestResourceStream returns null unless a resource has exactly this name, and
            // that null becomes an InvalidDataException. The using disposes the stream once
            // parsing is done.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                ?? throw new InvalidDataException("did_you_know_facts.json is missing from the application.");
            // A JSON literal null deserializes to null and is caught here. Malformed JSON throws
            // JsonException from System.Text.Json instead.
            var file = JsonSerializer.Deserialize<FactsFile>(
                           stream,
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new InvalidDataException("did_you_know_facts.json is empty.");
            // A root object without a "facts" key leaves Facts null, and an empty array is
            // rejected the same way, so Load never returns an empty list.
            if (file.Facts == null || file.Facts.Count == 0)
                throw new InvalidDataException("did_you_know_facts.json contains no facts.");

            var facts = new List<DidYouKnowFact>(file.Facts.Count);
            foreach (var entry in file.Facts)
            {
                // The null-coalescing on each field means consumers of DidYouKnowFact never see
                // null strings.
                facts.Add(new DidYouKnowFact(
                    entry.Id ?? string.Empty,
                    entry.Title ?? string.Empty,
                    entry.Fact ?? string.Empty,
                    entry.Icon ?? string.Empty,
                    AccentFor(entry.ColorName)));
            }
            return facts;
        }

        /// <summary>Segoe Fluent Icons glyph for an SF Symbol name; fallback glyph if unmapped.</summary>
        internal static string GlyphFor(string symbol)
        {
            // A null symbol becomes the empty key, which is not in the table, so it gets the
            // fallback. The Ordinal comparer makes the lookup case-sensitive, so "Speedometer"
            // misses where "speedometer" hits.
            return Glyphs.TryGetValue(symbol ?? string.Empty, out var glyph) ? glyph : FallbackGlyph;
        }

        internal static Color AccentFor(string name)
        {
            // Lowercasing makes the match case-insensitive. For example, "Blue" and "BLUE" both
            // reach the "blue" case.
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "green": return Color.FromRgb(0x30, 0xD1, 0x58);
                case "mint": return Color.FromRgb(0x63, 0xE6, 0xE2);
                case "blue": return Color.FromRgb(0x0A, 0x84, 0xFF);
                case "cyan": return Color.FromRgb(0x64, 0xD2, 0xFF);
                case "orange": return Color.FromRgb(0xFF, 0x9F, 0x0A);
                case "yellow": return Color.FromRgb(0xFF, 0xD6, 0x0A);
                case "red": return Color.FromRgb(0xFF, 0x45, 0x3A);
                case "purple": return Color.FromRgb(0xBF, 0x5A, 0xF2);
                case "indigo": return Color.FromRgb(0x5E, 0x5C, 0xE6);
                case "pink": return Color.FromRgb(0xFF, 0x37, 0x5F);
                case "gray": return Color.FromRgb(0x98, 0x98, 0x9D);
                case "teal": return Color.FromRgb(0x40, 0xC8, 0xE0);
                // Unknown, null or empty names land here and get the same color as "blue".
                default: return Color.FromRgb(0x0A, 0x84, 0xFF);
            }
        }

        // JSON-bundled SF Symbol names -> Segoe Fluent Icons codepoints. A miss falls back
        // to FallbackGlyph in GlyphFor, so an unmapped name degrades visibly not by crash.
        private static readonly System.Collections.Generic.Dictionary<string, string> Glyphs =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["battery.75"] = "\uE83F",
                ["battery.25"] = "\uE83F",
                ["thermometer.sun.fill"] = "\uE9CA",
                ["thermometer.medium"] = "\uE9CA",
                ["calendar.badge.clock"] = "\uE787",
                ["bolt.circle.fill"] = "\uE945",
                ["bolt.horizontal.circle.fill"] = "\uE945",
                ["cable.connector"] = "\uE88E",
                ["cable.connector.horizontal"] = "\uE88E",
                ["cpu.fill"] = "\uE950",
                ["arrow.up.arrow.down.circle.fill"] = "\uE8AB",
                ["macbook.and.iphone"] = "\uE7F8",
                ["laptopcomputer.and.arrow.down"] = "\uE7F8",
                ["antenna.radiowaves.left.and.right"] = "\uE701",
                ["wifi.circle.fill"] = "\uE701",
                ["wifi.circle"] = "\uE701",
                ["arrow.triangle.2.circlepath.circle.fill"] = "\uE895",
                ["exclamationmark.triangle.fill"] = "\uE7BA",
                ["shield.checkerboard"] = "\uE83D",
                ["leaf.circle.fill"] = "\uE81E",
                ["drop.circle.fill"] = "\uE9CC",
                ["snowflake.circle.fill"] = "\uE9CD",
                ["brain.head.profile"] = "\uE9D5",
                ["chart.line.uptrend.xyaxis.circle.fill"] = "\uE9D2",
                ["rectangle.3.group.fill"] = "\uE8F1",
                ["gearshape.2.fill"] = "\uE713",
                ["speedometer"] = "\uE9D9",
                ["slider.horizontal.3"] = "\uE9E9",
                ["power.circle.fill"] = "\uE7E8",
            };

        /// <summary>
        /// Mirrors the JSON root, which is an object holding a "facts" array.
        /// </summary>
        internal sealed class FactsFile
        {
            [System.Text.Json.Serialization.JsonPropertyName("facts")]
            public List<FactEntry> Facts { get; set; }
        }

        /// <summary>
        /// One element of the "facts" array. Every field is optional, and an absent field stays
        /// null until Load substitutes an empty string.
        /// </summary>
        internal sealed class FactEntry
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public string Id { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("title")]
            public string Title { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("fact")]
            public string Fact { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("icon")]
            public string Icon { get; set; }
            /// <summary>
            /// The JSON key "color" feeds AccentFor through this property.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("color")]
            public string ColorName { get; set; }
        }
    }
}
