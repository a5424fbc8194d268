/*
 * Code-behind for a dialog listing display presets from a WindowingSettingVeiwModel data context.
 * Add and Edit open WindowingSettingDlg on a separate item and commit only when it returns true,
 * while Remove asks for confirmation and then keeps a row selected. OK closes with true, Cancel
 * with false.
 */
using System.Linq;
using System.Windows;
using Sycorax.Common;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// WindowingDlg.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WindowingDlg : Window
    {
        public WindowingDlg()
        {
            this.InitializeComponent();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as WindowingSettingVeiwModel;
            if (viewModel == null) return;

            var dlg = new WindowingSettingDlg();
            var setting = new Model.WindowingSettingManager.WLWWSetting();
            setting.IsDefault = false;
            setting.IsUserSetting = false;
            // New presets are neither default nor user settings, and the setting is added only if
            // the dialog returns true, so Cancel leaves the list unchanged.
            dlg.DataContext = new WindowingSettingVeiwModel.WLWWSettingItem(viewModel.Manager, setting);
            var result = dlg.ShowDialog();
            if( result == true )
            {
                viewModel.Add(setting);
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as WindowingSettingVeiwModel;
            if (viewModel == null) return;
            if (viewModel.SelectedItem == null) return;

            var dlg = new WindowingSettingDlg();
            // Edited through a separate item built from the selection, so canceling leaves the
            // selected preset untouched.
            var targetSetting = new WindowingSettingVeiwModel.WLWWSettingItem(viewModel.SelectedItem);
            dlg.DataContext = targetSetting;
            var result = dlg.ShowDialog();
            if (result == true)
            {
                viewModel.SelectedItem.Setting = targetSetting.Setting;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as WindowingSettingVeiwModel;
            if (viewModel == null) return;
            if (viewModel.SelectedItem == null) return;
            var result = Util.QuestionMessage(LocalResource.Resource.MSG_CONFIRM_REMOVE);
            if (result != MessageBoxResult.OK) return;

            var idx = this.MainGrid.SelectedIndex;
            viewModel.Remove(viewModel.SelectedItem);
            var settings = viewModel.LoadedSettings;
            if(settings.Any())
            {
                // Keeps the selection at the removed position, or on the previous row if the last
                // one went: with three rows, removing index 2 leaves two rows and selects 1, while
                // removing index 0 selects the new first row.
                this.MainGrid.SelectedIndex = (idx == settings.Count ? idx - 1:idx);
            }
        }
    }
}
