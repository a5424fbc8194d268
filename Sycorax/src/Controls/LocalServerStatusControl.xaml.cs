/*
 * Shows a DcmServer.ServerState as an image and a tooltip. The two nested converters map Stop and
 * Running to their own resource and any other state to the error one. The static properties hand
 * out a fresh converter on each read. Both converters work one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using Themisto.Network.SCP;

namespace Sycorax.Controls
{
    /// <summary>
    /// LocalServerStatusControl.xaml の相互作用ロジック
    /// </summary>
    public partial class LocalServerStatusControl : UserControl
    {
        public static StatusImageConverter ImageConverter
        {
            get
            {
                return new StatusImageConverter();
            }
        }

        public static StatusTooltipConverter TooltipConverter
        {
            get
            {
                return new StatusTooltipConverter();
            }
        }

        public LocalServerStatusControl()
        {
            InitializeComponent();
        }

        public class StatusTooltipConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Unboxing requires a DcmServer.ServerState value; a null or any other type throws
                // here.
                DcmServer.ServerState state = (DcmServer.ServerState)value;
               String text = null;
                if (state == DcmServer.ServerState.Stop)
                {
                    text = LocalResource.Resource.ServerStop;
                }
                else if (state == DcmServer.ServerState.Running)
                {
                    text = LocalResource.Resource.ServerRunning;
                }
                else
                { 
                    text=LocalResource.Resource.ServerError;
                }
                return text;
            }

            /// <summary>
            /// Tooltip text cannot be turned back into a state, so bindings using this converter
            /// must be one-way.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        public class StatusImageConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                DcmServer.ServerState state = (DcmServer.ServerState)value;
                BitmapSource bmp = null;
                // Each call loads a new bitmap from the application's resources by pack URI.
                if (state == DcmServer.ServerState.Stop)
                {
                    bmp = new BitmapImage(new Uri("pack://application:,,,/Images/ServerStop.png", UriKind.Absolute));
                    
                }
                else if (state == DcmServer.ServerState.Running)
                {
                    bmp = new BitmapImage(new Uri("pack://application:,,,/Images/ServerOK.png", UriKind.Absolute));
                }
                else 
                {
                    // Reached for every state that is neither Stop nor Running.
                    bmp = new BitmapImage(new Uri("pack://application:,,,/Images/ServerError.png", UriKind.Absolute));
                }
                if (bmp != null)
                {
                    // Freezing makes the image immutable, so it can be used from threads other
                    // than the one that created it.
                    bmp.Freeze();
                }
                return bmp;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();

            }
        }
    }
}
