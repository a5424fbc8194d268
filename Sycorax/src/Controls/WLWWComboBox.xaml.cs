/*
 * Lets the user pick a window level/width setting from the application-wide list and keeps two
 * views of that choice in step. SelectedSettingItem is the list item the inner combo box binds to,
 * and change notices go out through INotifyPropertyChanged. SelectedSetting is a dependency
 * property that hosts can bind to. Assigning an item pushes its Setting into the dependency
 * property. A change to the dependency property looks up the matching item through
 * GetSelectetSettingVm. The list is attached on Loaded, outside design mode.
 */
using System.Windows;
using System.Windows.Controls;
using Sycorax.Model;
using Sycorax.ViewModel;
using Themisto.Imaging;
using System.ComponentModel;
using Sycorax.Common;
namespace Sycorax.Controls
{
    /// <summary>
    /// WindowL,Wコンボボックス
    /// </summary>
    public partial class WLWWComboBox : UserControl,INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for SelectedSettingItem, which is the only path that writes it.
        /// </summary>
        WindowingSettingVeiwModel.WLWWSettingItem _SelectedSettingItem = null;
        public WindowingSettingManager.WLWWSetting SelectedSetting
        {
            get { return (WindowingSettingManager.WLWWSetting)this.GetValue(SelectedSettingProperty); }
            set { this.SetValue(SelectedSettingProperty, value); }
        }
        public WindowingSettingVeiwModel.WLWWSettingItem SelectedSettingItem
        {
            get { return _SelectedSettingItem; }
            set
            {
                _SelectedSettingItem = value;

                // A null item leaves SelectedSetting unchanged, so a user-entered or unmatched
                // WL/WW stays in the dependency property while the combo shows no selection.
                if (value != null)
                    SelectedSetting = value.Setting;

                OnPropertyChanged("SelectedSettingItem");
            }
        }

        public static readonly DependencyProperty SelectedSettingProperty =
        DependencyProperty.Register("SelectedSetting",
                                   typeof(WindowingSettingManager.WLWWSetting),
                                   typeof(WLWWComboBox),
                                   new PropertyMetadata(new PropertyChangedCallback(Value_PropertyChanged)));

        static void Value_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WLWWComboBox combo = (WLWWComboBox)o;
            var setting = e.NewValue as WindowingSettingManager.WLWWSetting;

            if (combo != null)
            {
                // This round trip settles: the found item writes back the same setting, and
                // SetValue raises no second change for an equal value.
                combo.SelectedSettingItem = combo.GetSelectetSettingVm(setting);
            }
        }

        WindowingSettingVeiwModel.WLWWSettingItem defaultValueSetting = new WindowingSettingVeiwModel.WLWWSettingItem();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WLWWComboBox()
        {
            this.InitializeComponent();
            // only the inner combo box binds to this control, so a host can bind SelectedSetting
            this.cmb.DataContext = this;
        }

        /// <summary>
        /// 初期化処理
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // In the designer, App has no settings list, so loading stops here.
            if (Common.Util.IsDesignMode())
                return;

            this.cmb.ItemsSource = App.WindowingSettignVM.Settings;  

            // SelectedSetting may have been bound before the list existed, so the matching item is
            // looked up again now.
            SelectedSettingItem = this.GetSelectetSettingVm(this.SelectedSetting);

        }

        /// <summary>
        /// Null gives null and a default setting maps to DefaultSetting. A user setting gives null.
        /// Any other setting returns the first list item with equal WL and WW; for example, WL 40
        /// and WW 400 matches the first item holding both values.
        /// </summary>
        private WindowingSettingVeiwModel.WLWWSettingItem GetSelectetSettingVm(WindowingSettingManager.WLWWSetting setting)
        {
            if (setting == null)
                return null;

            //WL/Wが入力されているかどうかの判定
            if (setting.IsDefault)
                return App.WindowingSettignVM.DefaultSetting;
            
            if (setting.IsUserSetting)
                return null;

            foreach (var vm in App.WindowingSettignVM.Settings)
            {
                if (vm.Setting.WL == setting.WL && vm.Setting.WW == setting.WW)
                    return vm;
            }
            return null;
        }

        #region implements for INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event is raised only when someone has subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged == null)
                return;

            else
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
    
}
