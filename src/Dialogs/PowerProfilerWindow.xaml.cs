/*
 * Lets the user pick, rename, reset, delete and record power profiles stored for one Bluetooth
 * device, and shows the chosen profile in a chart. Every action first checks that the window's
 * engine, device address and connection generation still match the app's live link; if they don't,
 * the controls are disabled. Reload reads the stored profiles along with a JSON snapshot of them.
 * Save writes the edited list back only if that snapshot and the stored selection are unchanged;
 * otherwise it drops local state and rereads. A three-second timer keeps calling Reload and is
 * paused while any prompt is open. Index 0 is the device's own measured charging profile: it can't
 * be deleted or recorded, and its chart comes from the global settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenbeTro.Helpers;
using ZenbeTro.Settings.Structures;
using Newtonsoft.Json.Linq;

namespace ZenbeTro.Dialogs;

/// <summary>Select, modify, record, and delete device-scoped Sysanix power profiles.</summary>
public partial class PowerProfilerWindow : Window
{
    private readonly ControlEngine engine;
    private readonly SettingsManager settings;
    private readonly ulong address;
    /// <summary>
    /// Connection generation captured at construction; CurrentLink compares it with the live one,
    /// so a reconnect to the same address still counts as a different link.
    /// </summary>
    private readonly long generation;
    /// <summary>
    /// Polls Reload every three seconds while the window is open; started on Loaded, stopped on
    /// Closed and around modal prompts.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Working copy of the stored profiles; null means there has been no valid read yet or a full
    /// reread is forced, which makes the next Reload rebind the list instead of taking the
    /// unchanged shortcut.
    /// </summary>
    private List<DeviceSettingsStructure.ExternalPowerProfile>? profiles;
    /// <summary>
    /// Raw token as last read; Save hands it back so the write fails when the stored data has
    /// changed since, and Reload compares against it to skip rebinding when nothing changed.
    /// </summary>
    private JToken? expected;
    /// <summary>
    /// Selected index as last read from storage, used together with expected for the same change
    /// check.
    /// </summary>
    private int storedSelection;
    /// <summary>
    /// True while Reload rebinds the list, so the SelectionChanged and SeriesChanged events it
    /// causes don't trigger a save.
    /// </summary>
    private bool updating;

    internal PowerProfilerWindow(ControlEngine engine, SettingsManager settings, ulong address,
        long generation)
    {
        InitializeComponent();
        this.engine = engine;
        this.settings = settings;
        this.address = address;
        this.generation = generation;
        ProfileChart.SeriesChanged += ProfileSeriesChanged;
        // Reload runs before the timer starts, so the list is filled as soon as the window
        // appears.
        Loaded += (_, _) => { Reload(); refresh.Start(); };
        Closed += (_, _) =>
        {
            refresh.Stop();
            // Closing the window ends any external power recording in progress.
            engine?.StopExternalPowerRecording();
        };
        refresh.Tick += (_, _) => Reload();
    }

    /// <summary>
    /// True only while this window's engine is still the app's active engine and the Bluetooth link
    /// is connected to the same address under the same connection generation.
    /// </summary>
    private bool CurrentLink =>
        engine != null && ReferenceEquals(App.ControlEngine, engine)
        && App.BluetoothEngine?.IsConnected == true
        && App.BluetoothEngine.currentDeviceAddress == address
        && App.BluetoothEngine.ConnectionGeneration == generation;

    private void Reload()
    {
        if (!CurrentLink)
        {
            StatusText.Text = "Sysanix disconnected. Reconnect to edit profiles.";
            SetEnabled(false);
            return;
        }
        // selection is the stored current-profile index; stored is the parsed list, which may be
        // empty.
        if (!settings.TryReadPowerProfiles(address, out var token, out var selection, out var stored))
        {
            StatusText.Text = "Could not read the saved profiles.";
            SetEnabled(false);
            return;
        }
        // Nothing changed since the last read, so the bound list and selection stay as they are
        // and only buttons, status and chart are refreshed.
        if (profiles != null && storedSelection == selection && JToken.DeepEquals(expected, token))
        { RefreshSelection(); return; }
        // An empty store still shows one entry so that index 0 always exists; this entry is
        // written back only when a later Save succeeds.
        if (stored.Count == 0) stored.Add(new() { Name = "This device" });
        profiles = stored; expected = token; storedSelection = selection;
        // Mirrors the freshly read list and selection into the shared settings, but only when
        // those settings belong to this device.
        var settingsStructure = VariablesSingleton.Instance.settings;
        if (settingsStructure?.DeviceAddress == address)
        {
            settingsStructure.DevicePowerProfiles = stored;
            settingsStructure.CurrentPowerProfile = selection;
        }
        // An out-of-range stored selection, e.g. 5 with three profiles, shows profile 0 instead.
        var visible = selection >= 0 && selection < stored.Count ? selection : 0;
        updating = true;
        // Clearing ItemsSource first forces the list control to rebuild its items from the new
        // list.
        ProfilesList.ItemsSource = null;
        ProfilesList.ItemsSource = profiles;
        ProfilesList.SelectedIndex = visible;
        updating = false;
        RefreshSelection();
    }

    /// <summary>
    /// Called with false when the link is gone or the read failed; enabling is done control by
    /// control in RefreshSelection.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        ProfilesList.IsEnabled = enabled;
        AddButton.IsEnabled = enabled;
        PauseButton.IsEnabled = enabled;
        DeleteButton.IsEnabled = ResetButton.IsEnabled = RenameButton.IsEnabled = RecordButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Updates chart, buttons and status for the list's current selection; it relies on profiles
    /// having been set, which Reload ensures before calling it.
    /// </summary>
    private void RefreshSelection()
    {
        var selection = ProfilesList.SelectedIndex;
        // Leaves everything untouched when no valid profile is selected.
        if (selection < 0 || selection >= profiles!.Count || profiles[selection] == null) return;
        // ChartYmode 1 maps to Duration and 2 to Capacity; any other value, including 0, shows
        // Power.
        ProfileChart.SelectedSeries = profiles[selection].ChartYmode switch
        {
            1 => ChargingProfileSeries.Duration,
            2 => ChargingProfileSeries.Capacity,
            _ => ChargingProfileSeries.Power
        };
        var recording = engine?.IsExternalPowerRecording == true;
        // While recording, the list and the editing buttons are locked, so the profile being
        // recorded can't change underneath it.
        ProfilesList.IsEnabled = !recording;
        AddButton.IsEnabled = CurrentLink && !recording;
        RecordButton.Content = recording ? "Stop" : "Record";
        PauseButton.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.Content = engine?.IsExternalPowerRecordingPaused == true ? "Resume" : "Pause";
        PauseButton.IsEnabled = CurrentLink && recording;
        // Starting a recording needs a profile above index 0, but the button stays enabled during
        // recording so that it can stop it.
        RecordButton.IsEnabled = CurrentLink && (recording || selection > 0);
        RenameButton.IsEnabled = CurrentLink && !recording && selection >= 0;
        ResetButton.IsEnabled = CurrentLink && !recording && selection >= 0;
        // Delete excludes index 0, so the device's own profile can't be removed.
        DeleteButton.IsEnabled = CurrentLink && !recording && selection > 0;
        // Status priority: an active recording (paused or not), then the engine's last stop reason
        // if there is one, otherwise the default hint.
        StatusText.Text = recording ? engine!.IsExternalPowerRecordingPaused ? "Recording paused." : "Recording, please wait..." :
            !string.IsNullOrEmpty(engine?.ExternalPowerRecordingStopReason) ? engine!.ExternalPowerRecordingStopReason! :
            "Select a profile to view its charging data.";
        var reading = App.BluetoothEngine?.GetFreshPowerReading();
        // The chart's reading line shows the capacity total for profile 0 in Capacity mode and the
        // latest wattage otherwise.
        ProfileChart.ProfilerReading = ReadingText(selection, ProfileChart.SelectedSeries,
            VariablesSingleton.Instance.settings.ChargingProfile,
            reading?.Watts);
        // Profile 0 draws the global charging-profile samples; the other profiles draw their own
        // stored data.
        if (selection == 0) ProfileChart.SetSamples(VariablesSingleton.Instance.settings.ChargingProfile);
        else if (selection > 0 && selection < profiles.Count) ProfileChart.SetExternalProfile(profiles[selection]);
    }

    /// <summary>
    /// In the capacity case, sums WattHours over the samples and skips null samples, null values
    /// and NaN or infinite values. For example, 1.5, 2.25 and NaN give "Total Capacity: 3.75Wh",
    /// and a null dictionary gives 0.00Wh. Any other case formats watts to two decimals, with "0W"
    /// when there is no reading.
    /// </summary>
    internal static string ReadingText(int profileIndex,
                                      ZenbeTro.Helpers.ChargingProfileSeries series,
                                      System.Collections.Generic.IReadOnlyDictionary<int, ZenbeTro.Settings.ChargingProfileSample>? samples,
                                      double? watts)
    {
        if (profileIndex == 0 && series == ChargingProfileSeries.Capacity)
        {
            var capacity = samples?.Values.Where(sample => sample?.WattHours is { } value && double.IsFinite(value)).
                Sum(sample => sample!.WattHours!.Value) ?? 0;
            return $"Total Capacity: {capacity:F2}Wh";
        }

        return watts == null ? "0W" : $"{watts.Value:F2}W";
    }

    /// <summary>
    /// Writes profiles and the new selection only if the store still matches expected and
    /// storedSelection. On a conflict or a lost link it tells the user, nulls profiles so that
    /// Reload rereads and rebinds, and returns false. On success it mirrors the data into the
    /// shared settings and reloads, which takes the new stored token as expected.
    /// </summary>
    private bool Save(int selection)
    {
        if (!CurrentLink || !settings.TrySavePowerProfiles(address, expected!, storedSelection, profiles!, selection))
        {
            MessageBox.Show(this, "The profile changed or the device disconnected. Reopen it and try again.", "Profile Changed");
            profiles = null; Reload(); return false;
        }
        var settingsStructure = VariablesSingleton.Instance.settings;
        if (CurrentLink && settingsStructure?.DeviceAddress == address)
        {
            settingsStructure.DevicePowerProfiles = profiles;
            settingsStructure.CurrentPowerProfile = selection;
        }
        Reload(); return true;
    }

    /// <summary>
    /// Choosing a profile in the list persists it as the device's current profile right away.
    /// </summary>
    private void Profile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // updating filters out the selection changes caused by Reload's own rebinding.
        if (updating || profiles == null || ProfilesList.SelectedIndex < 0) return;
        Save(ProfilesList.SelectedIndex);
    }

    /// <summary>
    /// Runs when the chart's series changes; the new series is stored as the selected profile's
    /// ChartYmode.
    /// </summary>
    private void ProfileSeriesChanged(ChargingProfileSeries series)
    {
        var index = ProfilesList.SelectedIndex;
        if (updating || !CurrentLink || profiles == null || index < 0 || index >= profiles.Count) return;
        // Inverse of the mapping in RefreshSelection: Duration gives 1, Capacity gives 2, Power
        // gives 0.
        var mode = series == ChargingProfileSeries.Duration ? 1 :
            series == ChargingProfileSeries.Capacity ? 2 : 0;
        if (profiles[index].ChartYmode == mode)
            return;
        // During recording the mode change goes through the engine, and the local copy is
        // discarded and reread instead of being saved.
        if (engine!.IsExternalPowerRecording)
        {
            if (!engine.SetExternalPowerRecordingChartMode(mode))
                MessageBox.Show(this, "The profile changed or could not be saved.", "Profile Changed");
            profiles = null;
            Reload();
            return;
        }
        profiles[index].ChartYmode = mode;
        Save(index);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!CurrentLink || engine!.IsExternalPowerRecording || profiles == null) return;
        // The default name counts from one past the list size, e.g. "Device3" when two profiles
        // exist.
        var name = AskName("Create new charging profile", $"Device{profiles.Count + 1}");
        if (name == null) return;
        // New profiles start with ChartXmode 1 and become the selection once saved.
        profiles.Add(new DeviceSettingsStructure.ExternalPowerProfile { Name = name, ChartXmode = 1 });
        Save(profiles.Count - 1);
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        var index = ProfilesList.SelectedIndex;
        // Unlike Delete, Rename also allows index 0.
        if (!CurrentLink || engine!.IsExternalPowerRecording || index < 0) return;
        var name = AskName("Rename device", profiles![index].Name);
        if (name == null) return;
        profiles[index].Name = name;
        Save(index);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        var index = ProfilesList.SelectedIndex;
        if (!CurrentLink || engine!.IsExternalPowerRecording || index < 0) return;
        // For profile 0, the current global charging profile is captured as a token before the
        // confirmation prompt, and that snapshot is passed to the scheduler's reset.
        var defaultProfile = index == 0
            ? JToken.FromObject(VariablesSingleton.Instance.settings.ChargingProfile)
            : null;
        if (!Confirm($"Erase all recorded data for {profiles![index].Name}?", "Reset profile?")) return;
        if (index == 0)
        {
            // CurrentLink is checked again because the link may have dropped while the
            // confirmation was open.
            if (!CurrentLink || App.SchedulerEngine?.ResetMeasuredChargingProfile(
                    address, generation, defaultProfile!) != true)
                MessageBox.Show(this, "The charging profile changed or the device disconnected. Please try again.", "Profile Changed");
            Reload();
        }
        else
        {
            // Other profiles are reset by clearing their data list and saving.
            profiles[index].Data.Clear();
            Save(index);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var index = ProfilesList.SelectedIndex;
        // Index 0 is rejected, so the device's own profile always remains.
        if (!CurrentLink || engine!.IsExternalPowerRecording || index <= 0) return;
        if (!Confirm($"Delete {profiles![index].Name}?", "Delete Profile")) return;
        profiles.RemoveAt(index);
        // After the removal, the selection falls back to profile 0.
        Save(0);
    }

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        if (!CurrentLink) return;
        // Toggles: stops an active recording, otherwise starts one for the selected profile index.
        if (engine!.IsExternalPowerRecording) engine.StopExternalPowerRecording();
        else if (!engine.StartExternalPowerRecording(ProfilesList.SelectedIndex))
            MessageBox.Show(this, "Could not start recording this profile.", "Power Profiler");
        // Reload refreshes the button labels and status for the new recording state.
        Reload();
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (!CurrentLink || engine?.IsExternalPowerRecording != true) return;
        engine.ToggleExternalPowerRecordingPause();
        Reload();
    }

    /// <summary>
    /// Shows a small modal prompt and returns the trimmed name, or null if the prompt is closed
    /// without saving. The Save button only closes the prompt when the text isn't blank, so a blank
    /// name is never returned.
    /// </summary>
    private string? AskName(string title, string initial)
    {
        var input = new TextBox { Text = initial, Margin = new Thickness(16), MinWidth = 240 };
        var save = new Button { Content = "Save", IsDefault = true, Margin = new Thickness(16), Padding = new Thickness(16, 8, 16, 8) };
        var prompt = new Window { Title = title, Owner = this, Content = new StackPanel { Children = { input, save } }, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) prompt.DialogResult = true; };
        // Polling stops while the prompt is open so that no Reload can rebind the list or change
        // the selection mid-edit; finally restarts it on every exit path.
        refresh.Stop();
        try { return prompt.ShowDialog() == true ? input.Text.Trim() : null; }
        finally { refresh.Start(); }
    }

    private bool Confirm(string message, string title)
    {
        // Pauses the timer the same way as AskName while the confirmation box is open.
        refresh.Stop();
        try { return MessageBox.Show(this, message, title, MessageBoxButton.OKCancel) == MessageBoxResult.OK; }
        finally { refresh.Start(); }
    }
}
