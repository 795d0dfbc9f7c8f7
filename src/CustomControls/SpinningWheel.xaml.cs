using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Interaction logic for SpinningWheel.xaml
    /// </summary>
    public partial class SpinningWheel : UserControl
    {

        /// <summary>
        /// All appearance and motion come from the XAML; there is no code-behind state.
        /// </summary>
        public SpinningWheel()
        {
            InitializeComponent();
        }
    }
}
