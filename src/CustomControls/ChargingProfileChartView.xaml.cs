using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZenbeTro.Helpers;
using ZenbeTro.Settings;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Charging-profile chart: one series of a profile plotted against charge level (the measured
    /// charging profile) or against the minute index (a recorded external power profile). Axes,
    /// ticks and points come from <see cref="ChargingProfileChartPresentation"/>.
    /// </summary>
    public partial class ChargingProfileChartView : UserControl
    {
        private const double LeftMargin = 44;
        private const double BottomMargin = 30;
        private const double TopMargin = 6;
        private const double RightMargin = 8;

        private IReadOnlyDictionary<int, ChargingProfileSample>? _samples;
        private bool _chargePercent = true;
        private ChargingProfileSeries _selectedSeries = ChargingProfileSeries.Power;
        // Set while the picker is synced from code, so only a user's choice raises SeriesChanged.
        private bool _syncingPicker;

        /// <summary>Raised when the user picks another series.</summary>
        public event Action<ChargingProfileSeries>? SeriesChanged;

        public ChargingProfileChartView()
        {
            InitializeComponent();
            _syncingPicker = true;
            foreach (var series in ChargingProfileChartPresentation.SeriesInOrder)
            {
                SeriesPicker.Items.Add(ChargingProfileChartPresentation.Title(series));
            }
            SeriesPicker.SelectedIndex = IndexOf(_selectedSeries);
            _syncingPicker = false;
        }

        public ChargingProfileSeries SelectedSeries
        {
            get => _selectedSeries;
            set
            {
                _selectedSeries = value;
                _syncingPicker = true;
                SeriesPicker.SelectedIndex = IndexOf(value);
                _syncingPicker = false;
                Redraw();
            }
        }

        /// <summary>The live reading shown above the plot.</summary>
        public string ProfilerReading
        {
            set => ReadoutText.Text = value ?? string.Empty;
        }

        /// <summary>Charts the measured charging profile, keyed by charge level. Null clears the chart.</summary>
        public void SetSamples(IReadOnlyDictionary<int, ChargingProfileSample>? samples)
        {
            _samples = samples;
            _chargePercent = true;
            Redraw();
        }

        /// <summary>
        /// Charts a recorded external power profile. Its samples are stored one per minute, so the
        /// X axis is the sample index unless the profile asks for the charge-level axis
        /// (ChartXmode 0).
        /// </summary>
        public void SetExternalProfile(DeviceSettingsStructure.ExternalPowerProfile profile)
        {
            var samples = new Dictionary<int, ChargingProfileSample>();
            if (profile?.Data != null)
            {
                for (int i = 0; i < profile.Data.Count; i++)
                {
                    var data = profile.Data[i];
                    if (data == null) continue;
                    samples[i] = new ChargingProfileSample
                    {
                        Watts = data.Watts,
                        Amps = data.Amps,
                        WattHours = data.WattHours,
                        ChargerVolts = data.Volts,
                        ThermalLevel = data.ThermalLevel,
                        DurationSeconds = data.Duration,
                    };
                }
            }
            _samples = samples;
            _chargePercent = profile?.ChartXmode == 0;
            Redraw();
        }

        private static int IndexOf(ChargingProfileSeries series)
        {
            var order = ChargingProfileChartPresentation.SeriesInOrder;
            for (int i = 0; i < order.Count; i++)
            {
                if (order[i] == series) return i;
            }
            return -1;
        }

        private void SeriesPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingPicker || SeriesPicker.SelectedIndex < 0) return;
            _selectedSeries = ChargingProfileChartPresentation.SeriesInOrder[SeriesPicker.SelectedIndex];
            Redraw();
            SeriesChanged?.Invoke(_selectedSeries);
        }

        private void PlotCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

        private Brush Resource(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

        private void Redraw()
        {
            if (PlotCanvas == null) return;
            PlotCanvas.Children.Clear();

            var points = ChargingProfileChartPresentation.BuildPoints(_samples, _selectedSeries, _chargePercent);
            AutomationProperties.SetName(this, ChargingProfileChartPresentation.Summary(_selectedSeries, points));

            double width = PlotCanvas.ActualWidth;
            double height = PlotCanvas.ActualHeight;
            if (width <= LeftMargin + RightMargin || height <= TopMargin + BottomMargin) return;

            var textBrush = Resource("ShellBrushTextSecondary", Brushes.Gray);
            if (!ChargingProfileChartPresentation.HasChartableData(points))
            {
                var empty = Label(ChargingProfileChartPresentation.EmptyText, textBrush, 12);
                empty.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Place(empty, (width - empty.DesiredSize.Width) / 2, (height - empty.DesiredSize.Height) / 2);
                return;
            }

            var axes = ChargingProfileChartPresentation.Compute(points, _chargePercent);
            var gridBrush = Resource("ShellBrushDivider", Brushes.LightGray);
            double plotWidth = width - LeftMargin - RightMargin;
            double plotHeight = height - TopMargin - BottomMargin;
            double X(double value) => LeftMargin + ChargingProfileChartPresentation.Normalise(value, axes.X) * plotWidth;
            double Y(double value) => TopMargin + (1 - ChargingProfileChartPresentation.Normalise(value, axes.Y)) * plotHeight;

            foreach (var tick in ChargingProfileChartPresentation.GridTicks(axes.Y))
            {
                PlotCanvas.Children.Add(new Line { X1 = LeftMargin, X2 = LeftMargin + plotWidth, Y1 = Y(tick), Y2 = Y(tick), Stroke = gridBrush, StrokeThickness = 0.5 });
            }
            foreach (var tick in ChargingProfileChartPresentation.GridTicks(axes.X))
            {
                PlotCanvas.Children.Add(new Line { X1 = X(tick), X2 = X(tick), Y1 = TopMargin, Y2 = TopMargin + plotHeight, Stroke = gridBrush, StrokeThickness = 0.5 });
            }

            // Every other Y label, so the ten value labels stay readable in a short chart.
            var yTicks = ChargingProfileChartPresentation.TickValues(axes.Y);
            for (int i = 0; i < yTicks.Count; i += 2)
            {
                var label = Label(ChargingProfileChartPresentation.FormatTick(yTicks[i], axes.Y.Step), textBrush, 10);
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Place(label, LeftMargin - 4 - label.DesiredSize.Width, Y(yTicks[i]) - label.DesiredSize.Height / 2);
            }
            foreach (var tick in ChargingProfileChartPresentation.TickValues(axes.X))
            {
                var label = Label(ChargingProfileChartPresentation.FormatTick(tick, axes.X.Step), textBrush, 10);
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Place(label, X(tick) - label.DesiredSize.Width / 2, TopMargin + plotHeight + 2);
            }

            var axisTitle = Label(_chargePercent ? ChargingProfileChartPresentation.ChargeLevelAxisLabel : "Minutes", textBrush, 10);
            axisTitle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Place(axisTitle, LeftMargin + (plotWidth - axisTitle.DesiredSize.Width) / 2, height - axisTitle.DesiredSize.Height);
            var valueTitle = Label(ChargingProfileChartPresentation.AxisLabel(_selectedSeries), textBrush, 10);
            Place(valueTitle, LeftMargin + 4, TopMargin);

            var line = new Polyline
            {
                Stroke = Resource("ShellBrushAccent", Brushes.DodgerBlue),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
            };
            foreach (var point in points)
            {
                line.Points.Add(new Point(X(point.ChargeLevel), Y(point.Value)));
            }
            PlotCanvas.Children.Add(line);
        }

        private static TextBlock Label(string text, Brush brush, double size) =>
            new() { Text = text, Foreground = brush, FontSize = size };

        private void Place(UIElement element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            PlotCanvas.Children.Add(element);
        }
    }
}
