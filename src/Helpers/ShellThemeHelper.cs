using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ZenbeTro.Pages;
using Microsoft.Win32;

namespace ZenbeTro.Helpers;

// Swaps the app between its Light, Dark, and High Contrast palettes at runtime. The dynamic tokens
// listed in ShellKeys are kept in sync in the App-level Resources collection:
//
//   Appearance "system"  (default) -> Windows "apps use light theme" setting
//   Appearance "light"/"dark"      -> that palette regardless of the OS setting
//                                     (persisted as ControlUiPreferences.Appearance)
//   High Contrast                   -> always the high-contrast palette (takes precedence)
//
// Dark is the App.xaml defaults, so "apply dark" just restores the values captured at startup; Light and
// High Contrast copy the tokens from the corresponding ResourceDictionary.
public static class ShellThemeHelper
{
    /// <summary>
    /// DWM window attribute IDs passed to DwmSetWindowAttribute; -1 as the caption colour asks DWM
    /// for its default.
    /// </summary>
    private const int DwmUseImmersiveDarkModeAttribute = 20;
    private const int DwmCaptionColorAttribute = 35;
    private const int DwmColorDefault = -1;

    private const string LightPalettePath = "/ResourceDictionaries/ShellPaletteLight.xaml";
    private const string HighContrastPalettePath = "/ResourceDictionaries/ShellPaletteHighContrast.xaml";

    // Every dynamic token the palette dictionaries define. Kept explicit (not derived from the
    // dictionaries) so the Dark/default capture in Initialize() is deterministic.
    private static readonly string[] ShellKeys =
    [
        // Shared page chrome
        "ShellBrushBackground",
        "ShellBrushHeader",
        "ShellBrushFooter",
        "ShellBrushDivider",
        "ShellBrushAccent",
        "ShellBrushAccentHalo",
        "ShellBrushChartArea",
        "ShellBrushOnAccent",
        "ShellBrushTextPrimary",
        "ShellBrushTextSecondary",
        "ShellBrushTextTertiary",
        "ShellBrushGlassFill",
        "ShellBrushGlassStroke",
        "ShellBrushSecondaryFill",
        "ShellBrushFleetCardFill",
        "ShellBrushPowerCardFill",
        "ShellBrushPurple",
        "ShellBrushWarning",
        // Shop view
        "ShellBrushShopCardFill",
        "ShellBrushShopCardStroke",
        "ShellBrushShopProductFill",
        "ShellColorShopGlow",
        // Help view
        "ShellPageHelpBody",
        "ShellPageHelpHeader",
        "ShellPageHelpCard",
        // Schedule view
        "ShellPageScheduleHeader",
        "ShellPageScheduleBody",
        "ShellPageScheduleDayCard",
        // Page roots
        "ShellPageDiscoverBackground",
        "ShellPageControlBackground",
        // Control-card tint borders
        "ShellControlTintBlue",
        "ShellControlTintGreen",
        "ShellControlTintOrange",
        "ShellControlTintRed",
        "ShellControlTintViolet",
        "ShellControlTintYellow",
        "ShellControlTintGray",
        "ShellControlCardStroke",
        // Plain page background
        "ShellPagePlainBackground",
        "ShellBrushSecondaryLabel",
        "ShellHardwareSeparator",
        // Hardware mode card / toggle
        "ShellBrushTrackOff",
        "ShellBrushNeutralSurface",
        "ShellHardwareSelectedModeGradient",
        "ShellHardwareGlassGray",
        "ShellHardwareGlassGreen",
        "ShellHardwareGlassBlue",
        "ShellHardwareGlassPurple",
        "ShellHardwareGlassOrange",
        "ShellHardwareGlassRed",
        "ShellHardwareStrokeGray",
        "ShellHardwareStrokeGreen",
        "ShellHardwareStrokeBlue",
        "ShellHardwareStrokePurple",
        "ShellHardwareStrokeOrange",
        "ShellHardwareStrokeRed",
        "ShellHardwareStatusOffline",
        "ShellHardwareStatusActive",
        "ShellHardwareStatusInactive",
        // Settings surface
        "ShellSettingsCardFill",
        "ShellSettingsCardEdge",
        "ShellSettingsCardHighlight",
        "ShellSettingsHeader",
    ];

    public enum ShellTheme { Dark, Light, HighContrast }

    public static ShellTheme CurrentTheme { get; private set; } = ShellTheme.Dark;
    public static event EventHandler? ThemeChanged;

    // Follows the OS setting for client-area animations.
    public static bool AnimationsEnabled => SystemParameters.ClientAreaAnimation;

    // Opt-in Win32 title-bar theming: windows that set this attached property get the immersive dark mode
    // and caption color DWM attributes updated whenever the app theme changes.
    public static readonly DependencyProperty TitleBarFollowsThemeProperty =
        DependencyProperty.RegisterAttached(
            "TitleBarFollowsTheme",
            typeof(bool),
            typeof(ShellThemeHelper),
            new PropertyMetadata(false, OnTitleBarFollowsThemeChanged));

    public static bool GetTitleBarFollowsTheme(DependencyObject element) => (bool)element.GetValue(TitleBarFollowsThemeProperty);
    public static void SetTitleBarFollowsTheme(DependencyObject element, bool value) => element.SetValue(TitleBarFollowsThemeProperty, value);

    private static bool _initialized;
    /// <summary>
    /// Forces the first Apply to write resources even though CurrentTheme already starts as Dark.
    /// </summary>
    private static bool _applied;
    private static bool _titleBarThemeSubscribed;
    private static readonly Dictionary<string, object> DarkValues = new();

    // The stored appearance preference, normalised to "system", "light" or "dark".
    internal static string Appearance => ControlUiPreferences.Instance.Appearance switch
    {
        "light" => "light",
        "dark" => "dark",
        _ => "system",
    };

    internal static void SetAppearance(string mode)
    {
        // Unknown modes are ignored, and an unchanged mode skips the save and the re-apply.
        if (mode is not ("system" or "light" or "dark") || Appearance == mode)
        {
            return;
        }

        ControlUiPreferences.Instance.Appearance = mode;
        ControlUiPreferences.Instance.Save();
        Apply();
    }

    internal static ShellTheme ResolveTheme(string mode, bool systemIsLight, bool highContrast)
    {
        if (highContrast)
        {
            return ShellTheme.HighContrast;
        }

        return mode switch
        {
            "light" => ShellTheme.Light,
            "dark" => ShellTheme.Dark,
            _ => systemIsLight ? ShellTheme.Light : ShellTheme.Dark,
        };
    }

    // Snapshot the Dark defaults (as defined by App.xaml) once, subscribe to OS theme changes, and
    // apply the initial state. Safe to call more than once.
    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        // Set before the app check, so a call with no Application never retries the capture.
        _initialized = true;
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            return;
        }

        foreach (var key in ShellKeys)
        {
            // Must run before the first Apply overwrites App resources, or the Dark snapshot would
            // hold another palette's values.
            if (app.TryFindResource(key) is object value)
            {
                DarkValues[key] = value;
            }
        }

        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        Apply();
    }

    private static void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Light/dark app changes arrive as General, and accent changes as Color; other categories
        // are ignored.
        if (e.Category != UserPreferenceCategory.General && e.Category != UserPreferenceCategory.Color)
        {
            return;
        }

        // SystemEvents raises this off the UI thread, so Apply is marshalled onto the dispatcher.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Apply));
    }

    public static void Apply()
    {
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            return;
        }

        var appearance = Appearance;
        // The registry is read only in system mode; high contrast overrides any stored choice.
        var theme = ResolveTheme(appearance, appearance == "system" && UsesLightAppsTheme(), SystemParameters.HighContrast);
        // Repeated OS notifications that resolve to the same theme do nothing and raise no
        // ThemeChanged.
        if (_applied && theme == CurrentTheme)
        {
            return;
        }

        _applied = true;
        CurrentTheme = theme;

        var source = theme switch
        {
            ShellTheme.Light => LightPalettePath,
            ShellTheme.HighContrast => HighContrastPalettePath,
            _ => null,
        };

        var palette = source is not null ? LoadPalette(source) : null;
        if (palette is null)
        {
            // A palette that fails to load also falls back to the Dark snapshot, while
            // CurrentTheme still reports the requested theme.
            RestoreDark(app);
        }
        else
        {
            foreach (var key in ShellKeys)
            {
                // Keys missing from a palette keep whatever value was set last, which may be from
                // another palette.
                if (palette.Contains(key))
                {
                    app.Resources[key] = palette[key];
                }
            }
        }

        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void RestoreDark(System.Windows.Application app)
    {
        foreach (var entry in DarkValues)
        {
            app.Resources[entry.Key] = entry.Value;
        }
    }

    private static ResourceDictionary? LoadPalette(string path)
    {
        try
        {
            return System.Windows.Application.LoadComponent(new Uri(path, UriKind.Relative)) as ResourceDictionary;
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"ShellThemeHelper: could not load palette {path}: {ex.Message}");
            return null;
        }
    }

    // Registry: HKCU\...\Themes\Personalize\AppsUseLightTheme (1 = light apps, 0 = dark apps).
    // A missing or unreadable value counts as dark.
    private static bool UsesLightAppsTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");

            return value is int intValue && intValue != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Subscribes lazily to ThemeChanged the first time a window opts in, and applies the title-bar
    // attributes now, or on source initialization if the window's HWND does not exist yet.
    private static void OnTitleBarFollowsThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window window || !(bool)e.NewValue)
        {
            return;
        }

        if (!_titleBarThemeSubscribed)
        {
            _titleBarThemeSubscribed = true;
            // Subscribed once for all windows; the handler walks Application.Windows rather than
            // tracking each window.
            ThemeChanged += OnThemeChangedForTitleBars;
        }

        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            ApplyTitleBar(window);
        }
        else
        {
            // DWM attributes need an HWND, which exists only after SourceInitialized.
            window.SourceInitialized += OnSourceInitializedForTitleBar;
        }
    }

    private static void OnSourceInitializedForTitleBar(object? sender, EventArgs e) => ApplyTitleBar((Window)sender!);

    private static void OnThemeChangedForTitleBars(object? sender, EventArgs e)
    {
        var application = System.Windows.Application.Current;
        if (application is null)
        {
            return;
        }

        foreach (Window window in application.Windows)
        {
            ApplyTitleBar(window);
        }
    }

    private static void ApplyTitleBar(Window window)
    {
        // Windows that did not opt in are skipped when ThemeChanged walks every window.
        if (!GetTitleBarFollowsTheme(window))
        {
            return;
        }

        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Light and High Contrast both get a light title bar with the default caption colour.
        var dark = CurrentTheme == ShellTheme.Dark;
        NativeMethods.TrySetWindowAttribute(hwnd, DwmUseImmersiveDarkModeAttribute, dark ? 1 : 0);
        NativeMethods.TrySetWindowAttribute(hwnd, DwmCaptionColorAttribute, CaptionColorFor(dark));
    }

    // BGR: DWM's colorref layout is 0x00BBGGRR, not 0x00RRGGBB like the app's ARGB brushes.
    private static int CaptionColorFor(bool dark)
    {
        if (!dark)
        {
            return DwmColorDefault;
        }

        if (System.Windows.Application.Current?.TryFindResource("ShellBrushBackground") is not System.Windows.Media.SolidColorBrush background)
        {
            return DwmColorDefault;
        }

        var color = background.Color;

        // Example: an RGB background of 0x20,0x30,0x40 gives 0x403020.
        return color.R | (color.G << 8) | (color.B << 16);
    }

    private static class NativeMethods
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void TrySetWindowAttribute(IntPtr hwnd, int attribute, int value)
        {
            try
            {
                // The HRESULT is ignored; only thrown exceptions, such as a missing DLL, are
                // logged.
                DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"ShellThemeHelper: DwmSetWindowAttribute({attribute}) failed: {ex.Message}");
            }
        }
    }
}
