/*
 * Shows one device entry as a WPF user control and animates it while a connection or test is
 * running. The name, MAC and signal-strength dependency properties raise PropertyChanged when set
 * through their property setters. Connecting and Testing also show a visual element and start or
 * stop a storyboard from the control's resources, sized from the button's current width. On
 * Loaded, the control either becomes its own DataContext or, when that is a FoundDevice, follows
 * the device's Connecting and Testing changes until Unloaded detaches the handlers. Button clicks
 * are forwarded as DeviceButtonClicked unless DeactivateClickedEvent is true when the control
 * loads.
 */
using ZenbeTro.Models;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using ZenbeTro.Helpers;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Interaction logic for Device.xaml
    /// </summary>
    public partial class Device : UserControl, INotifyPropertyChanged
    {
        public event EventHandler? DeviceButtonClicked;
        public event PropertyChangedEventHandler? PropertyChanged;

        #region Properties
        public static readonly DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(string), typeof(Device), new PropertyMetadata(null));
        public string DeviceName
        {
            get => (string)GetValue(DeviceNameProperty);
            set
            {
                SetValue(DeviceNameProperty, value);
                NotifyPropertyChanged();
            }
        }

        public static readonly DependencyProperty DeviceMACProperty = DependencyProperty.Register("DeviceMAC", typeof(string), typeof(Device), new PropertyMetadata(null));
        public string DeviceMAC
        {
            get => (string)GetValue(DeviceMACProperty);
            set
            {
                SetValue(DeviceMACProperty, value);
                NotifyPropertyChanged();
            }
        }

        public static readonly DependencyProperty DeviceSignalStrengthProperty = DependencyProperty.Register("DeviceSignalStrength", typeof(string), typeof(Device), new PropertyMetadata(null));
        public string DeviceSignalStrength
        {
            get => (string)GetValue(DeviceSignalStrengthProperty);
            set
            {
                SetValue(DeviceSignalStrengthProperty, value);
                NotifyPropertyChanged();
            }
        }

        public static readonly DependencyProperty ConnectingProperty = DependencyProperty.Register("Connecting", typeof(bool), typeof(Device));
        /// <summary>
        /// The side effects sit in the property setter, so they run only when code assigns this
        /// property, as Context_PropertyChanged does, and not when WPF sets the value through a
        /// binding, style or animation.
        /// </summary>
        public bool Connecting 
        {
            get => (bool)GetValue(ConnectingProperty);
            set 
            { 
                SetValue(ConnectingProperty, value);

                if (value)
                {
                    circle.Visibility = Visibility.Visible;
                    // Start animation
                    Storyboard storyboard = (Storyboard)FindResource("DeviceLoadingAnimation");

                    // Adjust animation limits
                    double deviceButtonWidth = DeviceButton.ActualWidth;
                    // Limits are rewritten only when the width is a number and the storyboard has
                    // more than two children; otherwise the storyboard keeps the values it already
                    // holds.
                    if (!double.IsNaN(deviceButtonWidth) && storyboard.Children.Count > 2)
                    {
                        // Make it a bit smaller than the base button width
                        double smallerWidth = deviceButtonWidth - 15;
                        double width = deviceButtonWidth;

                        // Children 0 and 1 must be DoubleAnimations, or the cast throws. Both get
                        // the same range so the pulse stays square: for a 100-wide button they run
                        // from 85 to 100.
                        var animationWidth = (DoubleAnimation)storyboard.Children[0];
                        animationWidth.From = smallerWidth;
                        animationWidth.To = width;

                        var animationHeight = (DoubleAnimation)storyboard.Children[1];
                        animationHeight.From = smallerWidth;
                        animationHeight.To = width;
                    }

                    storyboard.Begin();
                }
                else
                {
                    ((Storyboard)FindResource("DeviceLoadingAnimation")).Stop();
                    // Collapsing after Stop hides the circle once the animation has been reset.
                    circle.Visibility = Visibility.Collapsed;
                }

                NotifyPropertyChanged();
            }
        }

        public static readonly DependencyProperty TestingProperty = DependencyProperty.Register("Testing", typeof(bool), typeof(Device));
        public bool Testing
        {
            get => (bool)GetValue(TestingProperty);
            set
            {
                SetValue(TestingProperty, value);

                if (value)
                {
                    testingGlow.Visibility = Visibility.Visible;
                    // Start animation
                    Storyboard storyboard = (Storyboard)FindResource("DeviceTestingAnimation");

                    double deviceButtonWidth = DeviceButton.ActualWidth;
                    if (!double.IsNaN(deviceButtonWidth) && storyboard.Children.Count > 2)
                    {
                        // Make it a bit smaller than the base button width
                        double smallerWidth = deviceButtonWidth - 10;
                        // Make it a bit bigger than the base button width
                        double biggerWidth = deviceButtonWidth + 15;

                        // For a 100-wide button, width and height both run from 90 to 115, so the
                        // glow grows past the button, unlike the connecting pulse.
                        var animationWidth = (DoubleAnimation)storyboard.Children[0];
                        animationWidth.From = smallerWidth;
                        animationWidth.To = biggerWidth;

                        var animationHeight = (DoubleAnimation)storyboard.Children[1];
                        animationHeight.From = smallerWidth;
                        animationHeight.To = biggerWidth;
                    }

                    storyboard.Begin();
                    LoggingHelper.Log("Device testing animation started");
                }
                else
                {
                    ((Storyboard)FindResource("DeviceTestingAnimation")).Stop();
                    testingGlow.Visibility = Visibility.Collapsed;
                    LoggingHelper.Log("Device testing animation stopped");
                }

                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// This is read only in Device_Loaded, so changing it after the control has loaded takes
        /// effect only on the next Loaded.
        /// </summary>
        public static readonly DependencyProperty DeactivateClickedEventProperty = DependencyProperty.Register("DeactivateClickedEvent", typeof(bool), typeof(Device));
        public bool DeactivateClickedEvent
        {
            get => (bool)GetValue(DeactivateClickedEventProperty);
            set => SetValue(DeactivateClickedEventProperty, value);
        }

        #endregion End Properties


        #region Constructor
        public Device()
        {
            InitializeComponent();
            Loaded += Device_Loaded;
            Unloaded += Device_Unloaded;
        }

        /// <summary>
        /// Keeps the FoundDevice whose PropertyChanged this control subscribed to, so
        /// Device_Unloaded can remove that same handler.
        /// </summary>
        private FoundDevice? context;

        private void Device_Loaded(object? sender, RoutedEventArgs e)
        {
            // With no DataContext, the control binds to itself, so XAML bindings read its own
            // properties.
            if (DataContext == null)
            {
                DataContext = this;
            }
            else
            {
                try
                {
                    // A DataContext of any other type makes this cast throw. The error is logged
                    // and context keeps its earlier value, which is null on the first load.
                    context = (FoundDevice)DataContext;

                    if (context != null)
                    {
                        // Both dimensions use the button's Width so the circle is square before
                        // any animation changes it.
                        circle.Width = DeviceButton.Width;
                        circle.Height = DeviceButton.Width;
                        // Added on every Loaded and removed on every Unloaded, so matched pairs
                        // leave one subscription.
                        context.PropertyChanged += Context_PropertyChanged;
                    }
                }
                catch(Exception ex)
                {
                    LoggingHelper.Log(ex.Message, "Device.Device_Loaded");
                }
            }

            if (!DeactivateClickedEvent)
            {
                // Subscribed on each Loaded; Device_Unloaded removes it again.
                DeviceButton.Click += DeviceButton_Click;
            }
        }

        private void Device_Unloaded(object? sender, RoutedEventArgs e)
        {
            // Removing a handler that was never added does nothing, which covers the case where
            // DeactivateClickedEvent was true.
            DeviceButton.Click -= DeviceButton_Click;

            if (context == null) return;
            context.PropertyChanged -= Context_PropertyChanged;
        }

        private void Context_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reads from the sender rather than the field of the same name, which this local
            // hides.
            FoundDevice? context = (FoundDevice?)sender;

            if (e.PropertyName == "Connecting")
            {
                // Assigning through the setter runs the animation logic and raises PropertyChanged
                // again from this control.
                Connecting = context.Connecting;
            }
            else if (e.PropertyName == "Testing")
            {
                Testing = context.Testing;
            }
        }
        #endregion End Constructor

        /// <summary>
        /// Points bindings back at the control itself. Any FoundDevice subscription stays in place
        /// until Unloaded.
        /// </summary>
        public void RefreshDataContext()
        {
            DataContext = this;
        }

        #region Private

        private void DeviceButton_Click(object? sender, EventArgs e)
        {
            // Forwards the original event arguments with this control as the sender, so listeners
            // can tell which Device was clicked.
            DeviceButtonClicked?.Invoke(this, e);
        }


        /// <summary>
        /// CallerMemberName fills in the calling setter's name, for example "Connecting".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion End Private
    }
}
