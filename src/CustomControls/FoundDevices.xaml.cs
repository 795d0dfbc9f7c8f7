/*
 * Shows a collection of FoundDevice items in a list whose UniformGrid panel gets between 1 and 3
 * columns, based on the item count. The count is recomputed whenever the collection changes.
 * ConnectingDevicePosition marks one item, by index, as Connecting and clears the flag on the
 * index it held before. An index of -1 or past the end marks nothing. List selection changes are
 * forwarded through DeviceSelectionChanged.
 */
using ZenbeTro.Models;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Interaction logic for FoundDevices.xaml
    /// </summary>
    public partial class FoundDevices : UserControl
    {
        /// <summary>
        /// Receives null when the selection is cleared.
        /// </summary>
        public event EventHandler<FoundDevice>? DeviceSelectionChanged;

        #region Properties
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(ObservableCollection<FoundDevice>), typeof(FoundDevices));
        public ObservableCollection<FoundDevice>? Items
        {
            get => (ObservableCollection<FoundDevice>)GetValue(ItemsProperty);
            // Only this CLR setter moves the CollectionChanged subscription. A binding that sets
            // ItemsProperty directly skips it.
            set
            {
                // Unsubscribe from the old collection if it exists
                if (GetValue(ItemsProperty) is ObservableCollection<FoundDevice> oldCollection)
                {
                    oldCollection.CollectionChanged -= Items_CollectionChanged;
                }

                SetValue(ItemsProperty, value);

                // Subscribe to the new collection
                if (value != null)
                {
                    value.CollectionChanged += Items_CollectionChanged;
                    // If the list has not generated its panel yet, no grid is found and the column
                    // count waits for the next collection change.
                    UpdateColumnCount();  // Set initial column count
                }
            }
        }

        public static readonly DependencyProperty ConnectingDevicePositionProperty = DependencyProperty.Register("ConnectingDevicePosition", typeof(int), typeof(FoundDevices));
        public int ConnectingDevicePosition
        {
            get => (int)GetValue(ConnectingDevicePositionProperty);
            set
            {
                // Read before the overwrite, so the old index can be cleared.
                int previousSelectedDevice = ConnectingDevicePosition;
                SetValue(ConnectingDevicePositionProperty, value);

                HandlePreviousSelectedDevice(previousSelectedDevice);

                // Example: with 3 items, a value of 3 fails the check (2 < 3), so nothing is
                // marked.
                if (value == -1 || Items.Count - 1 < value) return;
                Items[value].Connecting = true;
            }
        }
        #endregion End Properties

        public FoundDevices()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateColumnCount();  // Update column count when the list changes
        }

        private void UpdateColumnCount()
        {
            if (Items == null) return;

            var groupPanel = GetUniformGrid(FoundDevicesList);
            if (groupPanel != null)
            {
                // Example: 0 items gives 1 column, 2 items give 2, and 7 items give 3.
                groupPanel.Columns = Math.Min(Items.Count == 0 ? 1 : Items.Count, 3);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree. Returns the first UniformGrid found.
        /// </summary>
        private UniformGrid? GetUniformGrid(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is UniformGrid grid) return grid;

                var panel = GetUniformGrid(child);
                if (panel != null) return panel;
            }
            return null;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FoundDevice? selectedDevice = FoundDevicesList.SelectedItem as FoundDevice;
            // A selection that is not a FoundDevice is forwarded as null.
            DeviceSelectionChanged?.Invoke(this, selectedDevice);
        }


        #region Private
        private void HandlePreviousSelectedDevice(int previousIndex)
        {
            // Same bounds rule as the setter: -1 or an index past the end is ignored.
            if (previousIndex == -1 || Items.Count - 1 < previousIndex) return;
            Items[previousIndex].Connecting = false;
        }
        #endregion End Private
    }
}
