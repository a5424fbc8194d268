/*
 * Lets the user edit the local AE title and port and an ordered list of remote servers. The dialog
 * builds a NetworkSettingManager from the one it is given and passes it to SettingViewModel.
 * SettingViewModel wraps each ServerInfo in a ServerViewModel for the grid and keeps the selection
 * that Edit, Remove, Echo, Up and Down act on. Add and Edit open PacsSettingDlg and take back its
 * ServerInfo, and Remove asks for confirmation first. The server list and the local values reach
 * the saved object only when SaveSettingCommand runs: it copies them, in the current display
 * order, into the object the view model was built from.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;

using Sycorax.ViewModel;

using Sycorax.Model;
using Sycorax.Common;

using LocalResource;
using Sycorax.DICOM;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// NetworkSettingDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class NetworkSettingDlg : Window
    {

        #region プロパティ
        /// <summary>
        /// View model used as DataContext; the click handlers read its selection and local AE title
        /// from here.
        /// </summary>
        private    NetworkSettingDlg.SettingViewModel vm;

        /// <summary>
        /// アプリケーション設定
        /// </summary>
        public NetworkSettingManager Setting { get; set; }
        private NetworkSettingManager srcSetting { get; set; }
        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="setting"></param>
        public NetworkSettingDlg(NetworkSettingManager setting)
        {
            InitializeComponent();

            srcSetting = setting;
            // The view model saves into this object, so the dialog's results are read from the
            // Setting property.
            Setting = new NetworkSettingManager(setting);
            vm =new NetworkSettingDlg.SettingViewModel(Setting);
            DataContext = vm;
        }
        #endregion

        #region デストラクタ
        /// <summary>
        /// デストラクタ
        /// </summary>
        ~NetworkSettingDlg()
        {
            System.Console.WriteLine("++++++++++++++++++++++++++++ ~NetworkSettingDlg!!! +++++++++++++++++++++++");
        }
        #endregion


        #region コマンド
        /// <summary>
        /// 「追加」ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Passes null where Edit passes the selected server's ServerInfo; the returned server
            // is appended only when the dialog returns true, and the current selection is left as
            // it was.
            PacsSettingViewModel pacsVm = new PacsSettingViewModel(vm.AETitle,null);
            PacsSettingDlg pacsDlg = new PacsSettingDlg(pacsVm);
            if( pacsDlg.ShowDialog()==true )
            {
                vm.Add(pacsDlg.ServerInfo);
            }
        }

        /// <summary>
        /// 「編集」ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var selectedViewModel = vm.SelectedViewModelItem;
            // On true the returned ServerInfo replaces the row's one; assigning Setting announces
            // all four grid columns so the row redraws, and Cancel leaves the row unchanged.
            PacsSettingViewModel pacsVm = new PacsSettingViewModel(vm.AETitle, new NetworkSettingManager.ServerInfo(selectedViewModel.Setting));
            PacsSettingDlg pacsDlg = new PacsSettingDlg(pacsVm);
            if (pacsDlg.ShowDialog() == true)
            {
                selectedViewModel.Setting = pacsDlg.ServerInfo;
            }
        }

        /// <summary>
        /// 「削除」ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Only an OK answer lets removal go ahead; any other result leaves the list untouched.
            MessageBoxResult result = Util.QuestionMessage(Resource.MSG_CONFIRM_REMOVE);
            if( result!=MessageBoxResult.OK )
            {
                return;
            }

            // The grid's SelectedItem is bound two-way to SelectedViewModelItem, so this is the
            // same item the other handlers take from the view model.
            var selectedViewModel = this.ElementGrid.SelectedItem as ServerViewModel;
            vm.Remove( selectedViewModel );
        }


        /// <summary>
        /// 「エコー」ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnEcho_Click(object sender, RoutedEventArgs e)
        {
            var selectedViewModel = vm.SelectedViewModelItem;
            // Uses the local AE title as the calling title; the Echo button and menu item are
            // enabled through CanEcho, which needs a selection and a non-empty AE title.
            CEchoClient.Try(selectedViewModel.Setting, vm.AETitle);
        }

        /// <summary>
        /// 「OK」ボタンクリック：設定を保存してダイアログを閉じる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (!vm.SaveSettingCommand.CanExecute(null))
            {
                return;
            }
            vm.SaveSettingCommand.Execute();
            this.DialogResult = true;
        }
        #endregion

        #region ネストクラス
        /// <summary>
        /// サーバー設定
        /// </summary>
        public class ServerViewModel : ViewModelBase
        {
            #region プロパティ
            /// <summary>
            /// Backing ServerInfo; every property below reads and writes through it, and
            /// SaveSettingCommand stores this same object.
            /// </summary>
            private NetworkSettingManager.ServerInfo setting;

            /// <summary>
            /// 名前
            /// </summary>
            public string LogicalName
            {
                get { return this.Setting.LogicalName; }
                set
                {
                    // Notices are raised only on a real change, so writing the same value causes
                    // no grid update.
                    if (this.Setting.LogicalName != value)
                    {
                        this.Setting.LogicalName = value;
                        RaisePropertyChanged("LogicalName");
                    }
                }
            }

            /// <summary>
            /// AETitle
            /// </summary>
            public string AETitle
            {
                get { return this.Setting.AETitle; }
                set
                {
                    if (this.Setting.AETitle != value)
                    {
                        this.Setting.AETitle = value;
                        RaisePropertyChanged("AETitle");
                    }
                }
            }

            /// <summary>
            /// ホスト
            /// </summary>
            public string Host
            {
                get { return this.Setting.Host; }
                set
                {
                    if (this.Setting.Host != value)
                    {
                        this.Setting.Host = value;
                        RaisePropertyChanged("Host");
                    }
                }
            }

            /// <summary>
            /// ポート番号
            /// </summary>
            public string Port
            {
                get
                {
                    // Int32.MinValue marks a missing or unparsable port and is shown as empty
                    // text.
                    if (this.Setting.Port == Int32.MinValue)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return this.Setting.Port.ToString();
                    }
                }
                set
                {
                    // Text is compared with the current display form, so re-entering the same
                    // number raises nothing; "104" stores 104, while "10x" fails to parse, stores
                    // Int32.MinValue and reads back as empty.
                    if (value != this.Port)
                    {
                        int port = Int32.MinValue;
                        if (!Int32.TryParse(value, out port))
                        {
                            this.Setting.Port = int.MinValue;
                        }
                        else
                        {
                            this.Setting.Port = port;
                        }
                        RaisePropertyChanged("Port");
                    }
                }
            }

            /// <summary>
            /// 設定情報
            /// </summary>
            public NetworkSettingManager.ServerInfo Setting
            {
                get
                {
                    return setting;
                }

                set
                {
                    // Replacing the whole ServerInfo can change every displayed value at once, so
                    // all four are announced.
                    this.setting = value;
                    RaisePropertyChanged("LogicalName");
                    RaisePropertyChanged("AETitle");
                    RaisePropertyChanged("Port");
                    RaisePropertyChanged("Host");
                }
            }
            #endregion

            #region コンストラクタ

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="info"></param>
            public ServerViewModel(NetworkSettingManager.ServerInfo info)
            {
                this.Setting = info;
            }
            #endregion

        }


        /// <summary>
        /// アプリケーション設定用モデル
        /// </summary>
        public class SettingViewModel : ViewModelBase, IDataErrorInfo
        {
            #region フィールド

            /// <summary>
            /// エラーのある項目
            /// </summary>
            HashSet<string> errorColumns = new HashSet<string>();

            /// <summary>
            /// 選択アイテム
            /// </summary>
            ServerViewModel selectedItem;

            /// <summary>
            /// 編集中の設定
            /// </summary>
            NetworkSettingManager setting;

            /// <summary>
            /// 保存先の設定
            /// </summary>
            NetworkSettingManager srcSetting;
            #endregion

            #region プロパティ

            /// <summary>
            /// 上コマンド
            /// </summary>
            public DelegateCommand UpCommand { get; set; }

            /// <summary>
            /// 下コマンド
            /// </summary>
            public DelegateCommand DownCommand { get; set; }

            /// <summary>
            /// 設定保存コマンド
            /// </summary>
            public DelegateCommand SaveSettingCommand { get; set; }

            /// <summary>
            /// AETitle
            /// </summary>
            public string AETitle
            {
                // Reads and writes the working NetworkSettingManager, not srcSetting; the value
                // reaches srcSetting only in SaveSettingCommand.
                get { return setting.AETitle; }
                set
                {
                    if (this.setting.AETitle != value)
                    {
                        this.setting.AETitle = value;
                        RaisePropertyChanged("AETitle");
                    }
                }
            }

            // ポート番号
            public string Port
            {
                get
                {
                    if (this.setting.Port == Int32.MinValue)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return this.setting.Port.ToString();
                    }
                }
                set
                {
                    // Same Int32.MinValue convention as ServerViewModel.Port: empty or non-numeric
                    // text is stored as the marker, reads back as empty, and validation then
                    // reports an empty port.
                    if (value != this.Port)
                    {
                    　　int port = Int32.MinValue;
                        if (!Int32.TryParse(value, out port))
                        {
                            this.setting.Port = int.MinValue;
                        }
                        else
                        {
                            this.setting.Port = port;
                        }
                        RaisePropertyChanged("Port");
                    }
                }
            }

            /// <summary>
            /// エラー情報の有無
            /// </summary>
            public bool NoError
            {
                // True while no column failed its last check in the validation indexer;
                // SaveSettingCommand uses this as its CanExecute.
                get { return this.errorColumns.Count == 0; }
            }

            /// <summary>
            /// Server Info 選択有無
            /// </summary>
            public bool IsSelected
            {
                get { return this.SelectedViewModelItem != null; }
            }

            /// <summary>
            /// エコー可否
            /// </summary>
            public bool CanEcho
            {
                get { return (this.SelectedViewModelItem != null && !string.IsNullOrEmpty(this.AETitle)); }
            }

            /// <summary>
            /// サーバー設定リスト
            /// </summary>
            public ObservableCollection<ServerViewModel> Servers
            {
                get;
                private set;
            }

            /// <summary>
            /// サーバー設定リスト 選択アイテム
            /// </summary>
            public ServerViewModel SelectedViewModelItem
            {
                get
                {
                    return this.selectedItem;
                }
                set
                {
                    // Announcing IsSelected and CanEcho updates Edit, Remove and Echo, and Up and
                    // Down re-check their CanExecute; the null checks matter because the
                    // constructor sets the first selection before the commands exist.
                    if (this.selectedItem != value)
                    {
                        this.selectedItem = value;
                        RaisePropertyChanged("SelectedViewModelItem");
                        RaisePropertyChanged("IsSelected");
                        RaisePropertyChanged("CanEcho");

                        if (this.UpCommand != null)
                        {
                            this.UpCommand.RaiseCanExecuteChanged();
                        }
                        if (this.DownCommand != null)
                        {
                            this.DownCommand.RaiseCanExecuteChanged();
                        }
                    }
                }
            }

            #region IDataErrorInfo メンバ

            public string Error
            {
                // No object-level error is reported; validation happens per column through the
                // indexer.
                get { return null; }
            }

            /// <summary>
            /// 入力チェック
            /// </summary>
            /// <param name="columnName"></param>
            /// <returns></returns>
            public string this[string columnName]
            {
                get
                {
                    // エラーメッセージ
                    string strMsg = null;

                    // Only AETitle and Port are checked; any other column name yields null.
                    if (columnName == "AETitle" )
                    {
                        if( string.IsNullOrEmpty(this.AETitle) )
                        {
                            strMsg = Resource.MSG_EMPTY_AETITLE;
                        }
                    }
                    if (columnName == "Port")
                    {
                        if (string.IsNullOrEmpty(this.Port))
                        {
                            strMsg = Resource.MSG_EMPTY_PORT;
                        }
                        else
                        {
                            int port = 0;
                            if (!int.TryParse(this.Port, out port))
                            {
                                strMsg = Resource.MSG_INVALID_PORT;
                            }
                        }
                    }
                    // Each check records whether its column has a message, so NoError turns true
                    // only when the last check of every column was clean.
                    if (!string.IsNullOrEmpty(strMsg))
                    {
                        errorColumns.Add(columnName);
                    }
                    else
                    {
                        errorColumns.Remove(columnName);
                    }

                    // The text boxes validate on every keystroke, so raising these here keeps the
                    // Echo button and anything bound to NoError current.
                    RaisePropertyChanged("NoError");
                    RaisePropertyChanged("CanEcho");
                    return strMsg;
                }
            }
            #endregion
            #endregion

            #region コンストラクタ

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="src"></param>
            public SettingViewModel(NetworkSettingManager src)
            {
                this.srcSetting = src;

                this.setting = new NetworkSettingManager(src);

                this.Servers = new ObservableCollection<ServerViewModel>();
                // Server rows wrap the ServerInfo objects from src itself, while AETitle and Port
                // edits go to the separate working object created just above.
                foreach (var s in src.Servers)
                {
                    this.Servers.Add(new ServerViewModel(s));
                }
                // Starts with the first server selected, or none when the list is empty.
                this.SelectedViewModelItem = this.Servers.FirstOrDefault();

                UpCommand = new DelegateCommand(
                    () =>
                    {
                        // The item is removed before insertion, so index minus one puts it just
                        // above its old neighbour: in [A,B,C] with B at 1, index is 0, removal leaves
                        // [A,C] and insertion gives [B,A,C].
                        int index = this.Servers.IndexOf(this.SelectedViewModelItem) - 1;
                        ServerViewModel selected = this.SelectedViewModelItem;
                        this.Servers.Remove(this.SelectedViewModelItem);
                        this.Servers.Insert(index, selected);

                        // Reassigning the moved item keeps it selected after it left and
                        // re-entered the collection, and makes Up and Down re-evaluate for its new
                        // position.
                        this.SelectedViewModelItem = selected;
                    }
                     , () =>
                     {
                         bool result = false;
                         if (this.SelectedViewModelItem != null)
                         {
                             // Up is disabled when nothing is selected or the first row is
                             // selected.
                             result = (this.Servers.IndexOf(this.SelectedViewModelItem) != 0);
                         }
                         return result;
                     });




                this.DownCommand = new DelegateCommand(
                    () =>
                    {
                        // With B at 1 in [A,B,C], index is 2, removal leaves [A,C] and inserting at 2
                        // gives [A,C,B]; inserting after the removal is what makes plus one move
                        // it by a single place.
                        int index = this.Servers.IndexOf(this.SelectedViewModelItem) + 1;
                        ServerViewModel selected = this.SelectedViewModelItem;
                        this.Servers.Remove(this.SelectedViewModelItem);
                        this.Servers.Insert(index, selected);

                        this.SelectedViewModelItem = selected;
                    }
                     , () =>
                     {
                         bool result = false;
                         if (this.SelectedViewModelItem != null)
                         {
                             // Down is disabled when nothing is selected or the last row is
                             // selected.
                             result = (this.SelectedViewModelItem != this.Servers.Last());
                         }
                         return result;
                     });

                this.SaveSettingCommand = new DelegateCommand(
                     () =>
                     {
                         this.srcSetting.AETitle = this.setting.AETitle;
                         this.srcSetting.Port = this.setting.Port;

                         // Clearing and refilling in display order stores the order set with Up
                         // and Down, together with added, edited and removed entries.
                         this.srcSetting.Servers.Clear();

                         foreach (var server in this.Servers)
                         {
                             this.srcSetting.Servers.Add(server.Setting);
                         }
                     }
                    , () =>
                    {
                        // Save is allowed only while the error counter is zero.
                        return this.NoError;
                    });
            }

            /// <summary>
            /// サーバー設定を追加
            /// </summary>
            /// <param name="src"></param>
            public void Add(NetworkSettingManager.ServerInfo src)
            {
                // Appends at the end and leaves the selection unchanged.
                ServerViewModel viewModel = new ServerViewModel(src);
                this.Servers.Add(viewModel);
            }

            /// <summary>
            /// サーバー設定を削除
            /// </summary>
            /// <param name="src"></param>
            public void Remove(ServerViewModel src)
            {
                int index = this.Servers.IndexOf(src);
                this.Servers.Remove(src);

                if (this.Servers.Count == 0)
                {
                    this.SelectedViewModelItem = null;
                }
                else
                {
                    // Selects the item that moved into the freed index, or the new last item when
                    // the last one was removed: in [A,B,C], removing C (index 2) leaves count 2
                    // and selects B, and removing A selects B at index 0.
                    this.SelectedViewModelItem = (this.Servers.Count == index) ? this.Servers.Last() : this.Servers[index];
                }
            }

            #endregion
        }
        #endregion

    }
}
