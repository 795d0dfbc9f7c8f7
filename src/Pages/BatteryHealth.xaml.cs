/*
 * Shows battery capacity, wear, cycle count, voltage and power flow as bindable properties, and
 * turns wear into a health percentage, a status word, colours and the dash pattern of a ring.
 * UpdateValues refreshes BatteryInfo, copies its readings into the properties and derives the
 * health fields through UpdateHealthMetrics. It runs when the page loads and again whenever
 * BatteryEngine reports a "chargeLevel" change while the page is loaded. Placeholder texts cover
 * the time before the first successful read, and a catch block replaces everything with an error
 * state.
 */
using ZenbeTro.Common;
using ZenbeTro.Engines.Battery;
using ZenbeTro.Extensions;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenbeTro.Pages
{
    public partial class BatteryHealth : Page, INotifyPropertyChanged
    {
        private readonly IPageManager _pageManager;
        private readonly BatteryInfo _batteryInfo;
        private readonly BatteryEngine _batteryEngine;

        #region Properties

        private double designCapacity;
        public double DesignCapacity
        {
            get => designCapacity;
            set { designCapacity = value; NotifyPropertyChanged(); }
        }

        private double currentCapacity;
        public double CurrentCapacity
        {
            get => currentCapacity;
            // Setting this, or Degradation below, recomputes every health field at once. Assigning
            // either one therefore also changes the status, colours and ring.
            set { currentCapacity = value; NotifyPropertyChanged(); UpdateHealthMetrics(); }
        }

        private double degradation;
        public double Degradation
        {
            get => degradation;
            set { degradation = value; NotifyPropertyChanged(); UpdateHealthMetrics(); }
        }

        private string healthStatus;
        public string HealthStatus
        {
            get => healthStatus;
            set { healthStatus = value; NotifyPropertyChanged(); }
        }

        private Brush healthColor;
        public Brush HealthColor
        {
            get => healthColor;
            set { healthColor = value; NotifyPropertyChanged(); }
        }

        private string healthPercentage;
        public string HealthPercentage
        {
            get => healthPercentage;
            set { healthPercentage = value; NotifyPropertyChanged(); }
        }

        private double healthPercentageValue;
        public double HealthPercentageValue
        {
            get => healthPercentageValue;
            set { healthPercentageValue = value; NotifyPropertyChanged(); }
        }

        private string healthDashArray;
        public string HealthDashArray
        {
            get => healthDashArray;
            set { healthDashArray = value; NotifyPropertyChanged(); }
        }

        private Brush degradationBadgeColor;
        public Brush DegradationBadgeColor
        {
            get => degradationBadgeColor;
            set { degradationBadgeColor = value; NotifyPropertyChanged(); }
        }

        private string degradationDescription;
        public string DegradationDescription
        {
            get => degradationDescription;
            set { degradationDescription = value; NotifyPropertyChanged(); }
        }

        private string lastUpdated;
        public string LastUpdated
        {
            get => lastUpdated;
            set { lastUpdated = value; NotifyPropertyChanged(); }
        }

        private int cycleCount;
        public int CycleCount
        {
            get => cycleCount;
            set { cycleCount = value; NotifyPropertyChanged(); }
        }

        private double voltage;
        public double Voltage
        {
            get => voltage;
            set { voltage = value; NotifyPropertyChanged(); }
        }

        private double powerDraw;
        public double PowerDraw
        {
            get => powerDraw;
            set { powerDraw = value; NotifyPropertyChanged(); }
        }

        private string powerStatus;
        public string PowerStatus
        {
            get => powerStatus;
            set { powerStatus = value; NotifyPropertyChanged(); }
        }

        private int estimatedLife;
        public int EstimatedLife
        {
            get => estimatedLife;
            set { estimatedLife = value; NotifyPropertyChanged(); }
        }

        private string cycleCountDisplay;
        public string CycleCountDisplay
        {
            get => cycleCountDisplay;
            set { cycleCountDisplay = value; NotifyPropertyChanged(); }
        }

        private string cycleCountDescription;
        public string CycleCountDescription
        {
            get => cycleCountDescription;
            set { cycleCountDescription = value; NotifyPropertyChanged(); }
        }

        #endregion

        /// <summary>
        /// Defaults are set before DataContext and InitializeComponent, so the bindings find the
        /// placeholder texts and grey brushes rather than nulls when they first resolve.
        /// </summary>
        public BatteryHealth(IPageManager pageManager, BatteryInfo batteryInfo, BatteryEngine batteryEngine)
        {
            _pageManager = pageManager;
            _batteryInfo = batteryInfo;
            _batteryEngine = batteryEngine;

            InitializeDefaults();
            DataContext = this;
            InitializeComponent();

            if (BatteryHeader != null)
            {
                // The back action is attached only if the header element exists after
                // InitializeComponent.
                BatteryHeader.BackButtonCommand = async () => { await _pageManager.Back(); };
            }

            Loaded += BatteryHealth_Loaded;
            Unloaded += BatteryHealth_Unloaded;
        }

        private void InitializeDefaults()
        {
            HealthStatus = "LOADING...";
            HealthPercentage = "0%";
            HealthPercentageValue = 0;
            // A zero-length dash followed by a full-length gap, so the health ring starts empty.
            HealthDashArray = "0 377";
            HealthColor = new SolidColorBrush(Color.FromRgb(158, 158, 158));
            DegradationBadgeColor = new SolidColorBrush(Color.FromRgb(158, 158, 158));
            DegradationDescription = "Calculating battery health...";
            LastUpdated = "Loading...";
            PowerStatus = "Unknown";
            CycleCountDisplay = "--";
            CycleCountDescription = "Loading...";
        }

        private void BatteryHealth_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing on Loaded and removing the handler on Unloaded means the engine holds a
            // reference to the page only while it is shown. Each load also triggers one immediate
            // refresh.
            _batteryEngine.PropertyChanged += BatteryEngine_PropertyChanged;
            UpdateValues();
        }

        private void BatteryHealth_Unloaded(object sender, RoutedEventArgs e)
        {
            _batteryEngine.PropertyChanged -= BatteryEngine_PropertyChanged;
        }

        private void BatteryEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only charge-level changes trigger a refresh, and all other engine properties are
            // ignored.
            if (e.PropertyName != "chargeLevel")
                return;

            // On the UI thread the refresh runs directly, and from any other thread it is handed
            // to the Dispatcher, since the bound properties must change on the UI thread.
            if (Dispatcher.CheckAccess())
                UpdateValues();
            else
                Dispatcher.SafeInvoke(() => UpdateValues());
        }

        private void UpdateValues()
        {
            try
            {
                _batteryInfo.Refresh();

                // Readings are divided by 1000 for display, e.g. 52000 becomes 52.0.
                CurrentCapacity = _batteryInfo.MaxChargeCapacity / 1000.0;
                DesignCapacity = _batteryInfo.DesignMaxChargeCapacity / 1000.0;
                Degradation = _batteryInfo.Degradation;
                CycleCount = _batteryInfo.CycleCount;

                uint voltageMv = _batteryInfo.Voltage;
                Voltage = voltageMv > 0 ? voltageMv / 1000.0 : 0;

                // PowerDraw takes the magnitude and PowerStatus takes the sign: a rate of -15000
                // gives PowerDraw 15.0 and "Discharging", and a rate of 0 gives 0 and "Idle".
                int dischargeRate = System.Math.Abs(_batteryInfo.DischargeRate);
                PowerDraw = dischargeRate > 0 ? dischargeRate / 1000.0 : 0;
                PowerStatus = _batteryInfo.DischargeRate < 0 ? "Discharging" :
                              _batteryInfo.DischargeRate > 0 ? "Charging" : "Idle";

                // A cycle count of zero or below is shown as N/A, not as a real count of 0.
                if (_batteryInfo.CycleCount > 0)
                {
                    CycleCountDisplay = _batteryInfo.CycleCount.ToString();
                    CycleCountDescription = "Total cycles";
                }
                else
                {
                    CycleCountDisplay = "N/A";
                    CycleCountDescription = "Not available on this system";
                }

                EstimatedLife = (int)_batteryInfo.EstimatedLifePercentage;

                // This runs once more after all readings are copied, so the health fields reflect
                // the final Degradation.
                UpdateHealthMetrics();

                LastUpdated = System.DateTime.Now.ToString("MMM dd, yyyy HH:mm");
            }
            catch (System.Exception ex)
            {
                // Setting Degradation to 0 reruns UpdateHealthMetrics and produces a 100%
                // "EXCELLENT" state. The error texts and colour assigned after it must therefore
                // stay below it to overwrite that state.
                CurrentCapacity = 0;
                DesignCapacity = 0;
                Degradation = 0;
                CycleCount = 0;
                Voltage = 0;
                PowerDraw = 0;
                PowerStatus = "Unknown";
                EstimatedLife = 0;
                HealthDashArray = "0 377";
                CycleCountDisplay = "Error";
                CycleCountDescription = "Unable to retrieve data";

                HealthStatus = "ERROR";
                HealthPercentage = "N/A";
                HealthColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                DegradationDescription = "Unable to retrieve battery information: " + ex.Message;
                LastUpdated = "Error occurred";
            }
        }

        private void UpdateHealthMetrics()
        {
            // Health is 100 minus Degradation. With Degradation 12 it is 88: the label reads
            // "88%", the arc is 377 × 0.88 = 331.76, giving the dash array "331.76 377", and the
            // status is GOOD.
            double healthPercent = 100 - Degradation;
            HealthPercentageValue = healthPercent;
            HealthPercentage = $"{healthPercent:F0}%";

            // The dash array is a drawn length followed by a gap of one full circumference, so the
            // ring shows a share of 377 equal to the health percentage.
            double circumference = 377;
            double healthArc = circumference * (healthPercent / 100.0);
            HealthDashArray = $"{healthArc} {circumference}";

            // The bands are checked from highest down: 95 and above, 80 to below 95, 70 to below
            // 80, and everything lower. Only in the GOOD band do the badge and ring colours
            // differ.
            if (healthPercent >= 95)
            {
                HealthStatus = "EXCELLENT";
                HealthColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                DegradationBadgeColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                DegradationDescription = "Your battery is in excellent condition with minimal wear.";
            }
            else if (healthPercent >= 80)
            {
                HealthStatus = "GOOD";
                HealthColor = new SolidColorBrush(Color.FromRgb(139, 195, 74));
                DegradationBadgeColor = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                DegradationDescription = "Your battery shows normal wear for its age. Performance impact is minimal.";
            }
            else if (healthPercent >= 70)
            {
                HealthStatus = "FAIR";
                HealthColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                DegradationBadgeColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                DegradationDescription = "Battery capacity has decreased noticeably. You may experience shorter runtime.";
            }
            else
            {
                HealthStatus = "POOR";
                HealthColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                DegradationBadgeColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                DegradationDescription = "Battery health is significantly degraded. Consider replacing the battery for optimal performance.";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises a
        /// notification for itself without passing a string.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
