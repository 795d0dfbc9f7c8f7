/*
 * Modal dialog for picking a power-drop percentage, bound to itself as DataContext. The slider
 * writes CurrentPercentage, which clamps the value and notifies both it and the derived
 * PercentageDisplay. OK copies it into SelectedPercentage and closes with DialogResult true;
 * Cancel closes with false.
 */
using ZenbeTro.Services.Layout;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace ZenbeTro.Dialogs
{
    public partial class SmartModeDialog : Window, INotifyPropertyChanged
    {
        internal const int MinimumPercentage = 5;
        internal const int MaximumPercentage = 50;

        private string _message = "";
        private int _currentPercentage = 10; // Default 10%
        
        /// <summary>
        /// Set only by OK, so after Cancel it keeps its default of 0.
        /// </summary>
        public int SelectedPercentage { get; private set; }
        
        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public int CurrentPercentage
        {
            get => _currentPercentage;
            set
            {
                // Keeps the value within 5 to 50: a slider value of 60 becomes 50 and 2 becomes 5.
                _currentPercentage = Math.Clamp(value, MinimumPercentage, MaximumPercentage);
                OnPropertyChanged(nameof(CurrentPercentage));
                // PercentageDisplay is computed from this property, so bindings to it must be
                // notified separately.
                OnPropertyChanged(nameof(PercentageDisplay));
            }
        }

        public string PercentageDisplay => $"{CurrentPercentage}% power drop";

        public SmartModeDialog()
        {
            InitializeComponent();
            DialogWindowFit.Attach(this);
            DataContext = this;
        }

        private void PercentageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so 12.9 becomes 12 before clamping.
            CurrentPercentage = (int)e.NewValue;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedPercentage = CurrentPercentage;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
