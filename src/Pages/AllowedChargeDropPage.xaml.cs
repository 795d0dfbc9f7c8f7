/*
 * Lets the user set a whole-number allowed charge drop, which the buttons keep between 1 and 75,
 * and saves it either to the loaded settings or, when none are loaded, to the offline local
 * profile, then navigates back. The slider, the two buttons and the percentage label all share the
 * ChargeDrop property, and button changes are pushed back into the slider. A busy flag shared by
 * Close and Save lets only one awaited navigation run at a time.
 */
using ZenbeTro.Common;
using ZenbeTro.Extensions;
using ZenbeTro.Settings.Structures;
using System;
using System.Windows.Controls;

namespace ZenbeTro.Pages
{
    public partial class AllowedChargeDropPage : Page
    {
        private readonly IPageManager _pageManager;
        private SettingsManager settingsManager;
        private double chargeDrop;
        VariablesSingleton vars = VariablesSingleton.Instance;
        const int MAX_CHARGE_DROP = 75;
        private bool busy = false;
        // Set when the page opened with no charger connected: the local profile it edits.
        private LocalProfileView? offlineProfile;

        /// <summary>
        /// Each set refreshes the label through the Dispatcher, skipping it while ChargeDropText is
        /// still null. The "0" format rounds for display, so 12.6 shows as "13%".
        /// </summary>
        public double ChargeDrop
        {
            get { return chargeDrop; }
            set
            {
                chargeDrop = value;
                Dispatcher.SafeInvoke(() =>
                {
                    if (ChargeDropText == null) return;
                    ChargeDropText.Text = ChargeDrop.ToString("0") + "%";
                });
            }
        }

        public AllowedChargeDropPage(IPageManager pageManager, SettingsManager settingsManager)
        {
            InitializeComponent();
            DataContext = this;
            _pageManager = pageManager;
            this.settingsManager = settingsManager;
            Loaded += Page_Loaded;

        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // A local profile is read only when no settings are loaded. Otherwise offlineProfile
            // stays null, which later sends SaveButton_Click down the settings path.
            offlineProfile = vars.settings is null
                ? OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager)
                : null;
            ChargeDrop = offlineProfile?.AllowedChargeDrop ?? vars.settings.AllowedChargeDrop;

            ChargeDropSlider.SetValue(ChargeDrop);
        }

        private void SubtractButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Below 2 a click does nothing and from 5 it gives 4, so the buttons never take the
            // value under 1.
            if (ChargeDrop < 2) return;
            ChargeDrop = Math.Max(ChargeDrop - 1, 1);
            ChargeDropSlider.SetValue(ChargeDrop);
        }

        private void AddButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // At 75 or above a click does nothing, and 74.5 becomes 75 through Math.Min.
            if (ChargeDrop >= MAX_CHARGE_DROP) return;
            ChargeDrop = Math.Min(ChargeDrop + 1, MAX_CHARGE_DROP);
            ChargeDropSlider.SetValue(ChargeDrop);
        }

        private void Slider_ValueChanged(double value, bool stillChanging)
        {
            ChargeDrop = value;
        }

        private async void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The flag is checked and set before the first await, so a second click on Close or
            // Save while navigation is pending returns at once.
            if (busy) return;
            busy = true;
            try
            {
                await _pageManager.Back();
            }
            catch (Exception ex)
            {
                // Logging has its own catch so that nothing escapes an async void handler.
                try { Helpers.LoggingHelper.Log($"CloseButton_Click failed: {ex.Message}"); } catch { }
            }
            finally
            {
                busy = false;
            }
        }

        private async void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (busy) return;
            busy = true;
            try
            {
                // Offline, a false result from WriteOffline returns without navigating and leaves
                // the page open, while the finally block still clears busy.
                if (offlineProfile is { } local)
                {
                    // Offline, the drop goes to the local profile as the Control page's row writes it.
                    if (!OfflineLocalProfileAccess.WriteOffline(local.Target, settingsManager,
                            App.JsonSettingsManager, null, (int)ChargeDrop)) return;
                }
                else
                {
                    // The cast truncates, so a slider value of 12.9 is stored as 12 although the
                    // label shows 13%.
                    vars.settings.AllowedChargeDrop = (int)ChargeDrop;

                    settingsManager.SaveSettings(vars.settings);
                }
                await _pageManager.Back();
            }
            catch (Exception ex)
            {
                try { Helpers.LoggingHelper.Log($"SaveButton_Click failed: {ex.Message}"); } catch { }
            }
            finally
            {
                busy = false;
            }
        }
    }
}
