/*
 * Code-behind for the general settings dialog: shows folder and file pickers, writes the chosen
 * paths into the bound GeneralSettingViewModel, and can export the built-in DICOM dictionary to a
 * file.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

using Sycorax.Common;
using Sycorax.ViewModel;
using Microsoft.Win32;
using Themisto.Data;
using static Sycorax.Model.NetworkSettingManager;

namespace Sycorax.Dialogs
{
    public partial class GeneralSettingDlg : Window
    {
        public GeneralSettingDlg(GeneralSettingViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
        }

        private void TrasferFolderButton_Click(object sender, RoutedEventArgs e)
        {
            GeneralSettingViewModel vm = this.DataContext as GeneralSettingViewModel;

            // Uses the Windows Forms folder picker, disposed after use, starting at the current
            // transfer folder; cancelling leaves the setting unchanged.
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.ShowNewFolderButton = true;
                dlg.SelectedPath = vm.FolderVm.TransferFolder;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                vm.FolderVm.TransferFolder = dlg.SelectedPath;
            }
        }

        private void DictionaryButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "DICOM dictionary file(*.*)|*.*";
            // Cancelling returns before the view model is touched.
            if (dlg.ShowDialog() == false)
            {
                return;
            }
            GeneralSettingViewModel vm = this.DataContext as GeneralSettingViewModel;
            vm.OtherVm.DictionaryFile = dlg.FileName;
        }

        private void SaveDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            if (dlg.ShowDialog() == false)
                return;
            // Writes the default dictionary to the chosen path; cancelling writes nothing.
            DcmDictionary.SaveDefaultDictionary(dlg.FileName);
        }

        private void ElementButton_Click(object sender, RoutedEventArgs e)
        {
            // Picks the element shown as the series tab title; cancelling leaves it unchanged.
            GeneralSettingViewModel vm = this.DataContext as GeneralSettingViewModel;
            ElementSelectViewModel elementVm = new ElementSelectViewModel();
            DcmElementSelectDlg dlg = new DcmElementSelectDlg(elementVm);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                vm.OtherVm.TitleElement = new System.Tuple<ushort, ushort>(elementVm.SelectedTag.Group, elementVm.SelectedTag.Element);
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The caller applies the settings only when the dialog returns true.
            this.DialogResult = true;
        }
    }
}
