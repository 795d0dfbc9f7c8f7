using ZenbeTro.CustomControls;
using ZenbeTro.Helpers;
using ZenbeTro.Pages;
using ZenbeTro.Services.Fleet;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenbeTro.Dialogs;

/// <summary>
/// The one-time Fleet intro at launch: presents a <see cref="FleetPromoBanner"/> as a shell
/// cover once the launch product browser has finished, while <see cref="FleetPromoRules"/>
/// allows the intro, and records that it was shown.
/// </summary>
internal static class FleetIntroCover
{
    internal static async Task ShowIfDueAsync(MainWindow shell)
    {
        try
        {
            // The launch browser goes first; the intro waits until it has finished.
            if (ProductBrowserCover.LaunchBrowserPending)
            {
                var finished = new TaskCompletionSource();
                Action done = () => finished.TrySetResult();
                ProductBrowserCover.LaunchBrowserFinished += done;
                try
                {
                    if (ProductBrowserCover.LaunchBrowserPending)
                        await finished.Task;
                }
                finally
                {
                    ProductBrowserCover.LaunchBrowserFinished -= done;
                }
            }

            var preferences = ControlUiPreferences.Instance;
            if (!FleetPromoRules.CanShowIntro(FleetController.Instance.IsLinked, preferences.FleetOfferDismissed, preferences.FleetIntroShown)
                || shell.IsShellCoverPresented)
                return;

            var banner = new FleetPromoBanner
            {
                MaxWidth = 560,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var cover = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
            cover.Children.Add(banner);

            // Dismissing the offer or linking Fleet collapses the banner, which ends the intro.
            DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement))
                .AddValueChanged(banner, (_, _) =>
                {
                    if (banner.Visibility != Visibility.Visible)
                        shell.DismissShellCover(cover);
                });
            // A click beside the banner closes the intro and leaves the offer on the Control page.
            cover.MouseLeftButtonUp += (_, e) =>
            {
                if (ReferenceEquals(e.OriginalSource, cover))
                    shell.DismissShellCover(cover);
            };

            shell.PresentShellCover(cover);
            preferences.MarkFleetIntroShown();
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"FleetIntroCover: could not show the intro: {ex.Message}", nameof(FleetIntroCover));
        }
    }
}
