/*
 * Shows a live diagnostics panel that polls the supplied async read function while loaded and
 * turns each returned Reading into text rows grouped by section. Each Row keeps its own formatter
 * and raises PropertyChanged only when its text changes, so the bound list refreshes just the
 * values that moved. The timer starts on Loaded and stops on Unloaded, and Refresh skips
 * overlapping or late reads. The Done button and the Escape key raise Dismissed, leaving closing
 * to the host.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenbeTro.Engines;

namespace ZenbeTro.Dialogs;

public partial class ControlEngineDebugView : UserControl
{
    /// <summary>
    /// State, Commands and Power may be null, and the formatters read them through null-conditional
    /// access, so a missing part shows the dash.
    /// </summary>
    internal sealed record Reading(bool Running, bool UiActive, bool Reconnecting, bool Connected,
        bool SliderMoved, ControlEngine.DiagnosticState State, DiagnosticCommandHistory.Snapshot Commands,
        (double Volts, double Amps)? Power);

    private const string Unavailable = "—";

    private sealed record Section(string Title, params Row[] Rows);

    private sealed class Row : INotifyPropertyChanged
    {
        private Func<Reading, string> format;

        public Row(string label, Func<Reading, string> format)
        {
            this.format = format;
            Label = label;
            Value = Unavailable;
        }

        public string Label { get; }
        public string Value { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;

        internal void Update(Reading reading)
        {
            // A null formatter result becomes the dash, and an unchanged string returns early so
            // no change notification is raised.
            var value = format(reading) ?? Unavailable;
            if (value == Value) return;
            Value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    /// <summary>
    /// A null flag, such as one read from a null State, becomes the dash.
    /// </summary>
    private static string Flag(bool? value) => value == null ? Unavailable : value.Value ? "true" : "false";

    private readonly Func<Task<Reading>> read;
    private readonly DispatcherTimer refreshTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// The same Row instances persist across refreshes, so ItemsSource is assigned once and updates
    /// flow only through PropertyChanged. For example, 12.0 V and 1.5 A format as "12.0V / 1.50A /
    /// 18.00W". A TopUp of 80 with no Base gives "— / 80%", and a null TopUp blanks the whole row.
    /// </summary>
    private readonly Section[] groups = new Section[]
    {
        new Section("Control Engine State",
            new Row("controlEngineRunning", s => Flag(s.Running)),
            new Row("UIActive", s => Flag(s.UiActive)),
            new Row("Hardware Limiter Active", s => Flag(s.State?.HardwareLimiter)),
            new Row("Is Reconnecting", s => Flag(s.Reconnecting))),
        new Section("Power & Charging",
            new Row("Desired Power State", s => s.State?.DesiredPower),
            new Row("Last Known Charging State", s => s.State?.Charging == null
                ? null
                : s.State.Charging.Value ? "Charging" : "Not Charging"),
            new Row("Volts / Amps / Watts", s => s.Power is { } power
                ? $"{power.Volts:F1}V / {power.Amps:F2}A / {power.Volts * power.Amps:F2}W"
                : null),
            new Row("FET2 On", s => Flag(s.State?.OutputOn)),
            new Row("Over Temperature", _ => Unavailable)),
        new Section("Power Delivery (PD)",
            new Row("PD Supply Detected", s => Flag(s.State?.PdSupply)),
            new Row("Last Applied PD Mode", s => s.State?.AppliedMode),
            new Row("Was Paused with PDMO1", s => Flag(s.State?.BufferedPause))),
        new Section("Commands & Communication",
            new Row("Last Sent Command", s => s.Commands?.Last),
            new Row("Last Sent PIO Command", s => s.Commands?.LastPio),
            new Row("BLE Connected", s => Flag(s.Connected))),
        new Section("Unplug Detection",
            new Row("waitForPowerEventConfirmation", s => Flag(s.State?.WaitingForPower)),
            new Row("chargingIntentionallyPaused", s => Flag(s.State?.IntentionallyPaused)),
            new Row("chargingStoppedBySystem", s => Flag(s.State?.StoppedByPolicy)),
            new Row("sliderMoved", s => Flag(s.SliderMoved))),
        new Section("Scheduler",
            new Row("Scheduler Active", s => Flag(s.State?.SchedulerActive)),
            new Row("Current Target Level", s => s.State?.Target is { } target
                ? $"{target}%"
                : null),
            new Row("Base/Topup Level", s => s.State?.TopUp is { } top
                ? $"{(s.State.Base is { } bottom ? $"{bottom}%" : Unavailable)} / {top}%"
                : null))
    };

    internal event Action Dismissed;

    internal ControlEngineDebugView(Func<Task<Reading>> read)
    {
        this.read = read;
        InitializeComponent();
        Sections.ItemsSource = groups;
        refreshTimer.Tick += (_, _) => Refresh();
        // An immediate refresh fills the rows without waiting for the first tick. Focus is queued
        // at Input priority and rechecks IsLoaded, since the view may unload before it runs.
        Loaded += (_, _) =>
        {
            Refresh();
            refreshTimer.Start();
            Dispatcher.BeginInvoke(DispatcherPriority.Input,
                () => { if (IsLoaded) DoneButton.Focus(); });
        };
        Unloaded += (_, _) =>
        {
            refreshTimer.Stop();
        };
    }

    private bool refreshing;

    /// <summary>
    /// The refreshing flag drops ticks that arrive while a read is still pending, so only one read
    /// is in flight at a time.
    /// </summary>
    private async void Refresh()
    {
        if (refreshing || !IsLoaded) return;
        refreshing = true;
        try
        {
            var reading = await read();
            if (reading == null || !IsLoaded) return;  // unloaded while waiting
            // A null reading leaves every row showing its previous value.
            foreach (var section in groups) foreach (var row in section.Rows) row.Update(reading);
        }
        catch (InvalidOperationException ex)
        {
            // A failed read is logged by exception type only, and the rows keep their last values
            // until a later tick succeeds.
            ZenbeTro.Helpers.LoggingHelper.LogDebug(
                "Diagnostics reading unavailable: " + ex.GetType().Name, nameof(ControlEngineDebugView));
        }
        finally { refreshing = false; }
    }

    private void Done_Click(object sender, System.Windows.RoutedEventArgs e) => Dismissed?.Invoke();

    /// <summary>
    /// PreviewKeyDown tunnels, so Escape is seen before focused children, and marking it handled
    /// stops further routing.
    /// </summary>
    private void Panel_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        e.Handled = true;
        Dismissed?.Invoke();
    }
}
