/*
 * Loads help content from JSON and turns it into theme-aware models for display. HelpContentLoader
 * is a lazily created shared instance whose constructor starts an asynchronous load: it reads the
 * embedded help_content.json resource, or a file under the app's Resources folder, and
 * deserializes it into the *JSON classes. It then converts each section into HelpSectionData,
 * which recursively converts its cards and subsections. Colour names in gradients and card styles
 * go through HelpPalette.Resolve, which picks dark or light values by the current shell theme.
 * Results and errors are applied on the UI dispatcher, and ContentLoaded or ErrorOccurred is
 * raised after Sections is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Media;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;

namespace ZenbeTro.Models
{
    // MARK: - Help Data Models
    // These models match the JSON structure in Resources/help_content.json

    /// <summary>
    /// Root of the help content JSON document
    /// </summary>
    public class HelpContentJSON
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("lastUpdated")]
        public string LastUpdated { get; set; }

        [JsonPropertyName("sections")]
        public List<HelpSectionJSON> Sections { get; set; }
    }

    /// <summary>
    /// Represents a complete help section with title, icon, gradient, cards, and optional subsections
    /// </summary>
    public class HelpSectionJSON
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("systemImage")]
        public string SystemImage { get; set; }

        /// <summary>
        /// Each entry is a palette name or a # hex literal resolved by HelpPalette.Resolve; a
        /// missing list becomes a single blue entry.
        /// </summary>
        [JsonPropertyName("gradient")]
        public List<string> Gradient { get; set; }

        /// <summary>
        /// Only top-level sections are sorted by this value after loading; subsections keep their
        /// file order.
        /// </summary>
        [JsonPropertyName("order")]
        public int Order { get; set; }

        [JsonPropertyName("cards")]
        public List<HelpCardJSON> Cards { get; set; }

        /// <summary>
        /// Sections nest both here and through card subsections, and conversion recurses through
        /// both paths.
        /// </summary>
        [JsonPropertyName("subsections")]
        public List<HelpSectionJSON> Subsections { get; set; }
    }

    /// <summary>
    /// Represents a single card within a help section
    /// </summary>
    public class HelpCardJSON
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("content")]
        public string Content { get; set; }

        /// <summary>
        /// Parsed case-insensitively into HelpCardStyle, so "warning" and "Warning" both give
        /// Warning; a null or unmatched name gives Info.
        /// </summary>
        [JsonPropertyName("style")]
        public string Style { get; set; }

        [JsonPropertyName("subsections")]
        public List<HelpSectionJSON> Subsections { get; set; }
    }

    /// <summary>
    /// Helper class for card style mapping
    /// </summary>
    public static class HelpCardStyleExtensions
    {
        /// <summary>
        /// Warning maps to red and Caution to orange; any other value, including one outside the
        /// named cases, maps to blue.
        /// </summary>
        public static Color GetColor(this HelpCardStyle style)
        {
            return style switch
            {
                HelpCardStyle.Info => HelpPalette.Resolve("blue"),
                HelpCardStyle.Success => HelpPalette.Resolve("green"),
                HelpCardStyle.Warning => HelpPalette.Resolve("red"),
                HelpCardStyle.Caution => HelpPalette.Resolve("orange"),
                _ => HelpPalette.Resolve("blue")
            };
        }

        /// <summary>
        /// Uses the same cases as GetColor, with Info's icon as the default.
        /// </summary>
        public static string GetIcon(this HelpCardStyle style)
        {
            return style switch
            {
                HelpCardStyle.Info => "ℹ️",
                HelpCardStyle.Success => "✅",
                HelpCardStyle.Warning => "⚠️",
                HelpCardStyle.Caution => "⚡",
                _ => "ℹ️"
            };
        }
    }

    /// <summary>
    /// Converted card model for internal use
    /// </summary>
    public class HelpCardData
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public HelpCardStyle Style { get; set; }
        public List<HelpSectionData> Subsections { get; set; }

        public HelpCardData(HelpCardJSON json)
        {
            Id = json.Id;
            Title = json.Title;
            Content = json.Content;
            Style = Enum.TryParse<HelpCardStyle>(json.Style, true, out var s) ? s : HelpCardStyle.Info;
            // A null subsections list becomes an empty one, so the list is non-null after
            // construction.
            Subsections = json.Subsections?.Select(s => new HelpSectionData(s)).ToList() ?? new List<HelpSectionData>();
        }

        /// <summary>
        /// Comparing to true treats a null list as having no subsections.
        /// </summary>
        public bool HasSubsections => Subsections?.Any() == true;
    }

    /// <summary>
    /// Converted section model for internal use
    /// </summary>
    public class HelpSectionData
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string SystemImage { get; set; }
        public List<Color> Gradient { get; set; }
        public int Order { get; set; }
        public List<HelpCardData> Cards { get; set; }
        public List<HelpSectionData> Subsections { get; set; }

        public HelpSectionData(HelpSectionJSON json)
        {
            Id = json.Id;
            Title = json.Title;
            SystemImage = json.SystemImage;
            Order = json.Order;
            // Missing cards or subsections in the JSON become empty lists; nested sections are
            // converted recursively.
            Cards = json.Cards?.Select(c => new HelpCardData(c)).ToList() ?? new List<HelpCardData>();
            Subsections = json.Subsections?.Select(s => new HelpSectionData(s)).ToList() ?? new List<HelpSectionData>();

            // Convert gradient color strings to WPF colours, with fallback
            Gradient = json.Gradient?.Select(colorString => HelpPalette.Resolve(colorString)).ToList()
                ?? new List<Color> { HelpPalette.Resolve("blue") };
        }

        /// <summary>
        /// Private copy-constructor used by <see cref="WithCards"/>. Reuses the
        /// already-converted Gradient/Subsections instead of round-tripping
        /// through the JSON model.
        /// </summary>
        private HelpSectionData(HelpSectionData source, IEnumerable<HelpCardData> cards, int order)
        {
            Id = source.Id;
            Title = source.Title;
            SystemImage = source.SystemImage;
            // The lists are new, but Subsections holds the same nested HelpSectionData objects as
            // the source; Color entries are value copies.
            Gradient = new List<Color>(source.Gradient);
            Order = order;
            // The cards sequence is enumerated once here, so a lazy query passed to WithCards is
            // evaluated at call time.
            Cards = cards.ToList();
            Subsections = new List<HelpSectionData>(source.Subsections);
        }

        /// <summary>
        /// Returns a copy of this section keeping everything except <see cref="Cards"/>
        /// and <see cref="Order"/>, without mutating the originally-parsed content.
        /// </summary>
        public HelpSectionData WithCards(IEnumerable<HelpCardData> cards, int order)
            => new HelpSectionData(this, cards, order);

        public bool HasSubsections => Subsections?.Any() == true;
    }

    /// <summary>
    /// Help content data source that loads from JSON
    /// </summary>
    public class HelpContentLoader
    {
        /// <summary>
        /// Guards creation of the single shared instance in GetShared.
        /// </summary>
        private static readonly object _lock = new object();
        private static HelpContentLoader? _shared;

        public List<HelpSectionData> Sections { get; private set; } = new List<HelpSectionData>();
        /// <summary>
        /// Starts as true because the constructor begins a load at once.
        /// </summary>
        public bool IsLoading { get; private set; } = true;
        public string? Error { get; private set; }

        // Events
        public event EventHandler? ContentLoaded;
        public event EventHandler<string>? ErrorOccurred;

        /// <summary>
        /// Private, so instances come only from GetShared; the load task is discarded, so its
        /// outcome is seen only through the properties and events.
        /// </summary>
        private HelpContentLoader()
        {
            // Start loading content immediately
            _ = LoadContentAsync();
        }

        public static HelpContentLoader GetShared()
        {
            // The outer test skips the lock once the instance exists, and ??= inside the lock
            // stops two racing threads from each creating one.
            if (_shared == null)
            {
                lock (_lock)
                {
                    _shared ??= new HelpContentLoader();
                }
            }
            return _shared;
        }

        public async Task LoadContentAsync()
        {
            // Reading and parsing run on a thread-pool thread, so the caller's thread is not
            // blocked.
            await Task.Run(async () =>
            {
                try
                {
                    var sections = await LoadHelpContentAsync();

                    // Marshal back to UI thread for property updates
                    System.Windows.Application.Current?.Dispatcher.SafeInvoke(() =>
                    {
                        // Sorting here fixes the top-level display order, e.g. sections with Order
                        // 2, 0, 1 display as 0, 1, 2.
                        Sections = sections.OrderBy(s => s.Order).ToList();
                        IsLoading = false;
                        Error = null;
                        // Raised after all three properties are set, so handlers read the new
                        // state.
                        ContentLoaded?.Invoke(this, EventArgs.Empty);
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.Application.Current?.Dispatcher.SafeInvoke(() =>
                    {
                        Error = $"Failed to load help content: {ex.Message}";
                        IsLoading = false;

                        // Create fallback content
                        Sections = CreateFallbackContent();
                        ErrorOccurred?.Invoke(this, Error);
                    });
                }
            });
        }

        private async Task<List<HelpSectionData>> LoadHelpContentAsync()
        {
            // Try to load from embedded resources first
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // This must match the embedded resource's manifest name; if no resource is found under
            // it, the file-system path is tried.
            var resourceName = "ZenbeTro.Resources.help_content.json";

            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                // Fallback: try to load from file system
                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "help_content.json");
                if (File.Exists(filePath))
                {
                    stream = File.OpenRead(filePath);
                }
                else
                {
                    // Caught in LoadContentAsync, which then shows the fallback content.
                    throw new FileNotFoundException($"help_content.json not found in resources or at {filePath}");
                }
            }

            // Disposes whichever stream was opened, resource or file, along with the reader.
            using (stream)
            using (var reader = new StreamReader(stream))
            {
                var json = await reader.ReadToEndAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var content = JsonSerializer.Deserialize<HelpContentJSON>(json, options);

                // Deserialize returns null for a JSON null literal; that case, or a missing
                // sections array, throws here and LoadContentAsync turns it into fallback content.
                return content!.Sections.Select(s => new HelpSectionData(s)).ToList();
            }
        }

        /// <summary>
        /// Builds one section with one warning card through the normal JSON conversion, so it gets
        /// the same colour and style mapping as loaded content.
        /// </summary>
        private List<HelpSectionData> CreateFallbackContent()
        {
            // Minimal fallback if JSON loading fails
            var fallbackSection = new HelpSectionJSON
            {
                Id = "fallback",
                Title = "Help Content",
                SystemImage = "QuestionMark",
                Gradient = new List<string> { "blue", "purple" },
                Order = 0,
                Cards = new List<HelpCardJSON>
                {
                    new HelpCardJSON
                    {
                        Id = "error",
                        Title = "Content Loading Error",
                        Content = "Unable to load help content. Please check your connection and restart the app.",
                        Style = "warning",
                        Subsections = null
                    }
                }
            };

            return new List<HelpSectionData> { new HelpSectionData(fallbackSection) };
        }

        /// <summary>
        /// Force reload content (useful for development)
        /// </summary>
        public void ReloadContent()
        {
            // Reset first so bound views show the loading state; Sections keeps its old content
            // until the new load completes.
            IsLoading = true;
            Error = null;
            _ = LoadContentAsync();
        }
    }

    /// <summary>
    /// Platform-agnostic colour names used by the bundled help_content.json,
    /// resolved per the current shell theme.
    /// </summary>
    public static class HelpPalette
    {
        // name -> (dark ARGB, light ARGB)
        private static readonly Dictionary<string, (uint Dark, uint Light)> Named = new()
        {
            ["blue"]       = (0xFF0A84FF, 0xFF007AFF),
            ["cyan"]       = (0xFF64D2FF, 0xFF32ADE6),
            ["teal"]       = (0xFF40C8E0, 0xFF30B0C7),
            ["green"]      = (0xFF30D158, 0xFF34C759),
            ["mint"]       = (0xFF63E6E2, 0xFF00C7BE),
            ["lightgreen"] = (0xFF63E6E2, 0xFF00C7BE),
            ["yellow"]     = (0xFFFFD60A, 0xFFFFCC00),
            ["orange"]     = (0xFFFF9F0A, 0xFFFF9500),
            ["red"]        = (0xFFFF453A, 0xFFFF3B30),
            ["pink"]       = (0xFFFF375F, 0xFFFF2D55),
            ["purple"]     = (0xFFBF5AF2, 0xFFAF52DE),
            ["indigo"]     = (0xFF5E5CE6, 0xFF5856D6),
            ["gray"]       = (0xFF8E8E93, 0xFF8E8E93),
            ["darkgray"]   = (0xFF636366, 0xFFAEAEB2),
            ["secondary"]  = (0xFF9AA3B2, 0xFF636366),
        };

        /// <summary>
        /// Unpacks a 0xAARRGGBB value into four bytes, with the highest byte as alpha.
        /// </summary>
        private static Color FromArgb(uint argb) =>
            Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

        /// <summary>
        /// Resolves a palette name (e.g. "blue") or a "#RRGGBB" hex literal to
        /// a WPF Color for the current shell theme. HighContrast uses the
        /// system highlight colour for named colours; explicit hex values
        /// always pass through unchanged regardless of theme.
        /// </summary>
        public static Color Resolve(string? name)
        {
            // Null or blank names resolve as "blue", which then still passes through the theme
            // rules below.
            if (string.IsNullOrWhiteSpace(name))
            {
                return Resolve("blue");
            }

            var input = name.Trim();
            // Hex literals skip theme handling entirely, so they look the same in every theme,
            // HighContrast included.
            if (input.StartsWith("#", StringComparison.Ordinal))
            {
                // Explicit hex - always WYSIWYG, regardless of theme.
                try
                {
                    // ColorConverter also accepts other # forms such as #AARRGGBB; a malformed
                    // literal that throws FormatException resolves as blue.
                    return (Color)ColorConverter.ConvertFromString(input)!;
                }
                catch (FormatException)
                {
                    return Resolve("blue");
                }
            }

            var theme = ShellThemeHelper.CurrentTheme;
            if (theme == ShellThemeHelper.ShellTheme.HighContrast)
            {
                // In HighContrast every named colour, known or not, becomes the system highlight
                // colour, so gradients there are one flat colour.
                return System.Windows.SystemColors.HighlightColor;
            }

            // Lowercasing makes the lookup case-insensitive; unknown names fall back to blue's
            // pair.
            if (!Named.TryGetValue(input.ToLowerInvariant(), out var pair))
            {
                pair = Named["blue"];
            }

            // Any theme other than Light reaching this point uses the Dark value.
            return FromArgb(theme == ShellThemeHelper.ShellTheme.Light ? pair.Light : pair.Dark);
        }
    }
}
