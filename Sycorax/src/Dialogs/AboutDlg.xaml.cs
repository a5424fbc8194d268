using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.IO;

namespace Sycorax.Dialogs
{
    public partial class AboutDlg : Window
    {
        #region プロパティ

        public string Version
        {
            get
            {
                // Built from the executing assembly's version, shown as "Version:" followed by its
                // four parts.
                return string.Format("Version:{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
        }

        public string Copyright
        {
            get
            {
                string copyright = null;
                Assembly assembly = Assembly.GetExecutingAssembly();
                if (assembly != null)
                {
                    object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                    if (attributes != null && attributes.Length > 0)
                    {
                        copyright = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
                    }
                }
                return copyright;
            }
        }

        private string about;
        public string About { get { return about; } }
      #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AboutDlg()
        {
            InitializeComponent();

            try
            {
                // The relative path is resolved against the process's current directory; any
                // failure leaves About null and the licence box empty.
                using (StreamReader sr = new StreamReader("License.txt"))
                {
                    about = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
            // Set after the file is read because these properties raise no change notices, so
            // bindings must see the final text on their first read.
            DataContext = this;
        }
        #endregion

        private void ThisWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the window be moved by a left-button press anywhere on it.
            DragMove();
        }
    }
}
