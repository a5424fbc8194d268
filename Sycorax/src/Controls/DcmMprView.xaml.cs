/*
 * Code-behind that arranges three slice image controls (axial, coronal, sagittal) in a grid of two
 * rows and six columns, following the layout chosen in the MprViewModel set as DataContext. On
 * load it takes the DataContext, subscribes one cached PropertyChanged handler and applies the
 * current layout. On unload it unsubscribes and drops the reference. When the DataContext changes
 * while loaded, it replays unload and then load, so the subscription moves from the old view model
 * to the new one. Each later change of CurrentLayout runs SetLayout again, which calls Place for
 * all three views.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Themisto.Imaging;

using Sycorax.ViewModel;
using Sycorax.Common;

namespace Sycorax.Controls
{
    /// <summary>
    /// DcmMprView.xaml の相互作用ロジック
    /// </summary>
    public partial class DcmMprView : UserControl
    {
        /// <summary>
        /// View model now subscribed to; null while unloaded or when the DataContext is not an
        /// MprViewModel, and vm_PropertyChanged reads the layout from here.
        /// </summary>
        private MprViewModel vm;
        /// <summary>
        /// One delegate instance is added in Loaded and removed in Unloaded, so each subscription
        /// has a matching removal.
        /// </summary>
        private PropertyChangedEventHandler vmPropertyChangeHandler;

        public DcmMprView()
        {
            InitializeComponent();
            vmPropertyChangeHandler = new PropertyChangedEventHandler(vm_PropertyChanged);
            // Before the control is loaded, Loaded picks up the DataContext itself, so only a
            // change while loaded needs handling here.
            DataContextChanged += (s, e) =>
            {
                if (IsLoaded)
                {
                    // Unloading must come first: Loaded overwrites vm, after which the old view
                    // model could no longer be unsubscribed. Both handlers ignore the null event
                    // args.
                    UserControl_Unloaded(this, null);
                    UserControl_Loaded(this, null);
                }
            };
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Any other DataContext type gives null here, and the views keep their current
            // arrangement.
            vm = DataContext as MprViewModel;
            if (vm == null)
                return;
            vm.PropertyChanged += vmPropertyChangeHandler;
            SetLayout(vm.CurrentLayout);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (vm != null)
                vm.PropertyChanged -= vmPropertyChangeHandler;
            vm = null;
        }

        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property is matched by its name as a string, so renaming CurrentLayout in the
            // view model without changing this text would stop layout updates.
            if (e.PropertyName == "CurrentLayout")
                SetLayout(vm.CurrentLayout);
        }

        /// <summary>
        /// レイアウトに従って各断面を配置 (2行6列のグリッド)
        /// </summary>
        private void SetLayout(MprViewModel.LayoutType layout)
        {
            // Each case places all three views. A LayoutType value not listed leaves every view
            // where it was. In MprView01, axial takes columns 0-2 of both rows, coronal takes row
            // 0 and sagittal row 1, both in columns 3-5.
            switch (layout)
            {
                case MprViewModel.LayoutType.AxialView:
                    // The single-view layouts give the chosen view the whole two-row, six-column
                    // area and collapse the other two by passing a negative row.
                    Place(AxialView, 0, 0, 2, 6);
                    Place(CoronalView, -1, 0, 0, 0);
                    Place(SaggitalView, -1, 0, 0, 0);
                    break;
                case MprViewModel.LayoutType.CoronalView:
                    Place(AxialView, -1, 0, 0, 0);
                    Place(CoronalView, 0, 0, 2, 6);
                    Place(SaggitalView, -1, 0, 0, 0);
                    break;
                case MprViewModel.LayoutType.SaggitalView:
                    Place(AxialView, -1, 0, 0, 0);
                    Place(CoronalView, -1, 0, 0, 0);
                    Place(SaggitalView, 0, 0, 2, 6);
                    break;
                case MprViewModel.LayoutType.MprView01:
                    // axial large on the left, coronal and sagittal on the right
                    Place(AxialView, 0, 0, 2, 3);
                    Place(CoronalView, 0, 3, 1, 3);
                    Place(SaggitalView, 1, 3, 1, 3);
                    break;
                case MprViewModel.LayoutType.MprView02:
                    // axial above, coronal and sagittal below
                    Place(AxialView, 0, 0, 1, 6);
                    Place(CoronalView, 1, 0, 1, 3);
                    Place(SaggitalView, 1, 3, 1, 3);
                    break;
                case MprViewModel.LayoutType.MprView03:
                    // the three side by side
                    Place(AxialView, 0, 0, 2, 2);
                    Place(CoronalView, 0, 2, 2, 2);
                    Place(SaggitalView, 0, 4, 2, 2);
                    break;
            }
        }

        /// <summary>
        /// row が負なら非表示
        /// </summary>
        private static void Place(DcmImageControl view, int row, int column, int rowSpan, int columnSpan)
        {
            // A negative row only collapses the view. Its grid cell values stay as they were until
            // it is placed again.
            if (row < 0)
            {
                view.Visibility = Visibility.Collapsed;
                return;
            }
            Grid.SetRow(view, row);
            Grid.SetColumn(view, column);
            Grid.SetRowSpan(view, rowSpan);
            Grid.SetColumnSpan(view, columnSpan);
            // Visible is set last so that a view collapsed by an earlier layout reappears in its
            // new cell.
            view.Visibility = Visibility.Visible;
        }
    }
}
