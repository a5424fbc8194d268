/*
 * Provides the measurement tool button, whose view model keeps no state of its own beyond an icon
 * URI. Button assignments and the chosen measurement type live in the shared App.MouseStatus. The
 * view model listens to App.MouseStatus.PropertyChanged to refresh the mouse-button icon, detaches
 * on Unloaded and reattaches on Loaded. Picking a type sets the icon URI first, then the type,
 * which also switches the left button into measurement mode. Clicking the button, or pressing the
 * right button on it, assigns measurement mode to the left or right mouse button.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Sycorax.ViewModel;

namespace Sycorax.Controls
{
    /// <summary>
    /// MeasurementStatusButton.xaml の相互作用ロジック
    /// </summary>
    public partial class MeasurementStatusButton : UserControl
    {

        /// <summary>
        /// Reads and writes the shared App.MouseStatus directly, so every instance shows the same
        /// state.
        /// </summary>
        public class MouseStatusButtonVeiwModel : ViewModelBase
        {

            public MouseStatusViewModel.MouseState LeftButtonStatus
            {
                get { return App.MouseStatus.LeftButtonStatus; }
                set { App.MouseStatus.LeftButtonStatus = value; }
            }
            public MouseStatusViewModel.MouseState RightButtonStatus
            {
                get { return App.MouseStatus.RightButtonStatus; }
                set { App.MouseStatus.RightButtonStatus = value; }
            }

            /// <summary>
            /// Builds a new frozen image on each read from the URI last chosen by
            /// SetMeasurementType.
            /// </summary>
            public BitmapImage MeasurementImage
            {
                get
                {
          
                    BitmapImage img = new BitmapImage(typeUri);
                    img.Freeze();

                    return img;

                }

            }

            /// <summary>
            /// Left takes precedence: when both buttons are in measurement mode, the left-button
            /// image is shown. Returns null when neither button measures.
            /// </summary>
            public BitmapImage MouseStateImage
            {
                get
                {
                    Uri uri;
                    if (App.MouseStatus.LeftButtonStatus == MouseStatusViewModel.MouseState.Measurement)
                    {

                        uri = new Uri("pack://application:,,,/Images/MouseLeft.png");
                   
                    }
                    else if (App.MouseStatus.RightButtonStatus == MouseStatusViewModel.MouseState.Measurement)
                    {
                        uri = new Uri("pack://application:,,,/Images/MouseRight.png");
                    }
                    else
                    {
                        return null;
                    }

                    BitmapImage img = new BitmapImage(uri);
                    img.Freeze();

                    return img;

                }

            }

            /// <summary>
            /// Kept so that exactly the same delegate instance can be removed in Unload and Load.
            /// </summary>
            private PropertyChangedEventHandler handler;

            public MouseStatusButtonVeiwModel()
            {
                // Re-reading ToolTip after a culture change picks up the newly localized strings.
                LocalResource.ResourceManager.OnChangeCulture += (o) => { RaisePropertyChanged("ToolTip");  };

                handler = new PropertyChangedEventHandler(status_PropertyChanged);
                App.MouseStatus.PropertyChanged += handler;

                // Sets the icon for the stored type. The setter then sees no change, so
                // constructing this view model does not alter the button assignments.
                SetMeasurementType(App.MouseStatus.MeasurementStatus);

                // Choosing the type that is already selected changes nothing; in particular, the
                // left button is not switched to measurement mode.
                MeasurementSelectCommand = new Common.DelegateCommand<MouseStatusViewModel.MeasurementType>((arg) => {SetMeasurementType(arg);});

                DeleteAllCommand = new Common.DelegateCommand(
                    () => { App.MainVM.ActiveDocument.RemoveCurrentViewAnnotations(); }
                );
            }

            public void Unload()
            {
                App.MouseStatus.PropertyChanged -= handler;
            }

            public void Load()
            {
                // Removing before adding avoids a second subscription, because the constructor
                // already subscribed and Loaded can fire more than once.
                App.MouseStatus.PropertyChanged -= handler;
                App.MouseStatus.PropertyChanged += handler;
                // Refreshes the icon in case button states changed while the control was unloaded.
                RaisePropertyChanged("MouseStateImage");
            }

            private void status_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Only changes to button assignments refresh MouseStateImage here.
                // MeasurementImage is refreshed only through this class's own MeasurementType
                // setter.
                if (e.PropertyName == "LeftButtonStatus" || e.PropertyName == "RightButtonStatus")
                {
                    RaisePropertyChanged("MouseStateImage");
                }
            }

            private string GetTypeString(MouseStatusViewModel.MeasurementType type)
            {
                // Returns an empty string for any type not listed below.
                string ret = string.Empty;

                if (type == MouseStatusViewModel.MeasurementType.Length)
                {
                    ret = LocalResource.Resource.Length;
                }
                else if (type == MouseStatusViewModel.MeasurementType.Circle)
                {
                    ret = LocalResource.Resource.Circle;
                }
                else if (type == MouseStatusViewModel.MeasurementType.Angle)
                {
                    ret = LocalResource.Resource.Angle;
                }
                else if (type == MouseStatusViewModel.MeasurementType.Erase)
                {
                    ret = LocalResource.Resource.Erase;
                }
                else if (type == MouseStatusViewModel.MeasurementType.Arrow)
                {
                    ret = LocalResource.Resource.Arrow;
                }
                else if (type == MouseStatusViewModel.MeasurementType.Text)
                {
                    ret = LocalResource.Resource.Text;
                }

                return ret;
            }

            /// <summary>
            /// Left unchanged when SetMeasurementType gets a type it does not list.
            /// </summary>
            private Uri typeUri = null;
            public MouseStatusViewModel.MeasurementType MeasurementType
            {
                get { return App.MouseStatus.MeasurementStatus; }
                set
                {
                    if (App.MouseStatus.MeasurementStatus != value)
                    {
                        App.MouseStatus.MeasurementStatus = value;
                        // A newly chosen type always puts the left button into measurement mode.
                        LeftButtonStatus = MouseStatusViewModel.MouseState.Measurement;
                        RaisePropertyChanged("MeasurementImage");
                        RaisePropertyChanged("ToolTip");
                    }
                }
            }

            public string ToolTip
            {
                get
                {
                    // Combines the two localized strings as "{0}({1})". For example, if those
                    // strings are "Measure" and "Length", the result is "Measure(Length)".
                    return string.Format("{0}({1})", LocalResource.Resource.Measurement, TypeString);
                }
            }

            public string TypeString
            {
                get { return GetTypeString(MeasurementType); }
            }

            public Common.DelegateCommand<MouseStatusViewModel.MeasurementType> MeasurementSelectCommand { get; set; }

            public Common.DelegateCommand DeleteAllCommand { get; set; }

            /// <summary>
            /// The URI is set before the type because the MeasurementType setter raises
            /// MeasurementImage, which reads typeUri.
            /// </summary>
            private void SetMeasurementType(MouseStatusViewModel.MeasurementType type)
            {
                if (type == MouseStatusViewModel.MeasurementType.Length)
                {
                    typeUri = new Uri("pack://application:,,,/Images/Length.png");
                }
                else if (type == MouseStatusViewModel.MeasurementType.Circle)
                {
                    typeUri = new Uri("pack://application:,,,/Images/Circle.png");
                    
                }
                else if (type == MouseStatusViewModel.MeasurementType.Angle)
                {
                    typeUri = new Uri("pack://application:,,,/Images/Angle.png");
                }
                else if (type == MouseStatusViewModel.MeasurementType.Erase)
                {
                    typeUri = new Uri("pack://application:,,,/Images/Erase.png");
                }
                else if (type == MouseStatusViewModel.MeasurementType.Arrow)
                {
                    typeUri = new Uri("pack://application:,,,/Images/Arrow.png");
                }
                else if (type == MouseStatusViewModel.MeasurementType.Text)
                {
                    typeUri = new Uri("pack://application:,,,/Images/Text.png");
                }

                MeasurementType = type;
            }



        }

        public MeasurementStatusButton()
        {
            InitializeComponent();

            // Each control builds its own view model, and each one subscribes to App.MouseStatus
            // in its constructor.
            DataContext = new MouseStatusButtonVeiwModel();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MouseStatusButtonVeiwModel vm = DataContext as MouseStatusButtonVeiwModel;
            vm.Load();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MouseStatusButtonVeiwModel vm = DataContext as MouseStatusButtonVeiwModel;
            // Detaches from App.MouseStatus so an unloaded control stops reacting to its changes
            // until Loaded reattaches it.
            vm.Unload();
        }


        private void bntMeasure_Click(object sender, RoutedEventArgs e)
        {
            MouseStatusButtonVeiwModel vm = DataContext as MouseStatusButtonVeiwModel;
            // A normal click assigns measurement to the left mouse button, and a right-button
            // press assigns it to the right one.
            vm.LeftButtonStatus = MouseStatusViewModel.MouseState.Measurement;
        }

        private void bntMeasure_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            MouseStatusButtonVeiwModel vm = DataContext as MouseStatusButtonVeiwModel;
            vm.RightButtonStatus = MouseStatusViewModel.MouseState.Measurement;
        }
    }
}
