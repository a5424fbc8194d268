/*
 * Form model for one PACS server entry. LogicalName, AETitle, Host and Port read and write
 * straight through to a NetworkSettingManager.ServerInfo, which callers later read back from
 * Setting. WPF validation queries the IDataErrorInfo indexer once per property; each query
 * recomputes that property's bit in errorState and raises NoError and CanEcho, so the Echo button
 * follows the latest checks. Echo also needs a non-empty calling AE title from the constructor.
 * The port is held as an int, with int.MinValue meaning no usable number.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Sycorax.Common;
using Sycorax.DICOM;
using Sycorax.Model;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// PACS情報ダイアログのViewModel
    /// </summary>
    public class PacsSettingViewModel : ViewModelBase,  IDataErrorInfo
    {
        /// <summary>
        /// エラーステータス
        /// </summary>
        private enum ErrorState
        {
            /// <summary>
            /// Bit values, so each field's error can be set and cleared on its own within one
            /// ErrorState; None means no bit is set.
            /// </summary>
            None = 0,
            ErrorLogicalName = 0x01,
            ErrorAETitle = 0x02,
            ErrorHost = 0x04,
            ErrorPort = 0x08
        }

        /// <summary>
        /// エラーステータス保有変数
        /// </summary>
        private ErrorState errorState = ErrorState.None;

        /// <summary>
        /// ServerInfo.LogicalName 変数の取得/設定
        /// </summary>
        public string LogicalName
        {
            get
            {
                return Setting.LogicalName;
            }
            set
            {
                // Equal values are skipped and raise no notification; AETitle and Host use the
                // same guard.
                if (Setting.LogicalName != value)
                {
                    Setting.LogicalName = value;
                    RaisePropertyChanged("LogicalName");
                }
            }
        }

        /// <summary>
        /// ServerInfo.AETitle 変数の取得・設定
        /// </summary>
        public string AETitle
        {
            get
            {
                return Setting.AETitle;
            }
            set
            {
                if (Setting.AETitle != value)
                {
                    Setting.AETitle = value;
                    RaisePropertyChanged("AETitle");
                }
            }
        }

        /// <summary>
        /// ServerInfo.Host 変数の取得/設定
        /// </summary>
        public string Host
        {
            get
            {
                return Setting.Host;
            }
            set
            {
                if (Setting.Host != value)
                {
                    Setting.Host = value;
                    RaisePropertyChanged("Host");
                }
            }
        }

        /// <summary>
        /// ServerInfo.Port 変数の取得/設定
        /// </summary>
        public string Port
        {
            get
            {
                // A stored int.MinValue is shown as an empty box.
                if (Setting.Port == int.MinValue)
                {
                    return string.Empty;
                }
                else
                {
                    return Setting.Port.ToString();
                }
            }
            set
            {
                if (value != Port)
                {
                    // Any text that is not an integer, empty input included, is stored as
                    // int.MinValue. Example: typing abc stores int.MinValue, Port then reads back
                    // as an empty string, and validation reports the empty-port message.
                    var port = int.MinValue;
                    if (!int.TryParse(value, out port))
                    {
                        Setting.Port = int.MinValue;
                    }
                    else
                    {
                        Setting.Port = port;
                    }
                    RaisePropertyChanged("Port");
                }
            }
        }

        /// <summary>
        /// Echo ボタンの Enable／Disable 設定値取得
        /// ボタンのステータスも更新させる
        /// </summary>
        public bool CanEcho
        {
            get
            {
                // False while any error bit is set or the calling AE title is null or empty.
                return NoError && ! string.IsNullOrEmpty(CallingAE);
            }
        }
        /// <summary>
        /// Echo 確認時の呼び出し元の AETitle
        /// </summary>
        public string CallingAE
        {
            get;
            private set;
        }
        /// <summary>
        /// IDataErrorInfo の実装：エラー取得
        /// </summary>
        public string Error
        {
            get { throw new System.NotSupportedException(); }
        }

        /// <summary>
        /// IDataErrorInfo の実装：エラーチェック処理
        /// </summary>
        /// <param name="columnName">チェックするプロパティ名</param>
        /// <returns>エラー表示用文字列</returns>
        public string this[string columnName]
        {
            get
            {
                // Returns null when the named property passes, which WPF treats as valid. Names
                // other than the four checked leave errorState unchanged but still raise NoError
                // and CanEcho.
                string result = null;
                if (columnName == "LogicalName")
                {
                    // The bit is cleared first, so a corrected value drops its error on the next
                    // check. When both tests below fail, the invalid-name message is assigned last
                    // and is the one returned.
                    errorState &= ~ErrorState.ErrorLogicalName;
                    if (string.IsNullOrEmpty(LogicalName))
                    {
                        result = LocalResource.Resource.MSG_EMPTY_AETITLE;
                    }
                    if (!NetworkSettingManager.ServerInfo.CheckAETitle(LogicalName))
                    {
                        result = LocalResource.Resource.MSG_INVALID_NAME;
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        errorState |= ErrorState.ErrorLogicalName;
                    }
                }
                // AETitle is checked with the same two tests and the same messages as LogicalName.
                if (columnName == "AETitle")
                {
                    errorState &= ~ErrorState.ErrorAETitle;
                    if (string.IsNullOrEmpty(AETitle))
                    {
                        result = LocalResource.Resource.MSG_EMPTY_AETITLE;
                    }
                    if (!NetworkSettingManager.ServerInfo.CheckAETitle(AETitle))
                    {
                        result = LocalResource.Resource.MSG_INVALID_NAME;
                    }
                    if (! string.IsNullOrEmpty(result))
                    {
                        errorState |= ErrorState.ErrorAETitle;
                    }
                }
                if (columnName == "Host")
                {
                    errorState &= ~ErrorState.ErrorHost;
                    // Host is only checked for being empty; any non-empty text passes.
                    if (string.IsNullOrEmpty(Host))
                    {
                        result = LocalResource.Resource.MSG_EMPTY_HOST;
                        errorState |= ErrorState.ErrorHost;
                    }
                }
                if (columnName == "Port")
                {
                    errorState &= ~ErrorState.ErrorPort;
                    // Port is formatted from the stored int, so an empty string appears here
                    // whenever the stored value is int.MinValue.
                    if (string.IsNullOrEmpty(Port))
                    {
                        result = LocalResource.Resource.MSG_EMPTY_PORT;
                    }
                    else
                    {
                        var i = 0;
                        if (!int.TryParse(Port, out i))
                        {
                            result = LocalResource.Resource.MSG_INVALID_PORT;
                        }
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        errorState |= ErrorState.ErrorPort;
                    }
                } 
                // Raised on every query, so the Echo button re-reads CanEcho after each field's
                // check. Example: an empty Host sets 0x04, NoError turns false, and Echo stays
                // disabled until Host is filled and checked again.
                RaisePropertyChanged("NoError");
                RaisePropertyChanged("CanEcho");

                return result;
            }
        }

        /// <summary>
        /// ServerInfo 変数
        /// </summary>
        public NetworkSettingManager.ServerInfo Setting
        {
            get;
            private set;
        }

        /// <summary>
        /// Error の有無
        /// </summary>
        public bool NoError
        {
            get
            {
                // Reflects only checks that have run; a bit changes only when its property is
                // queried through the indexer.
                return errorState == ErrorState.None;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="src">ServerInfo</param>
        /// <param name="callingAE">呼び出し元 pacs ダイアログの場合は、ここで指定された値が使われる</param>
        public PacsSettingViewModel(string callingAE, NetworkSettingManager.ServerInfo src)
        {
            // CallingAE has a private setter and is fixed here for the life of the form.
            CallingAE = callingAE;
            Setting = src;
            // Without a source entry a new ServerInfo is created, so Setting is never null
            // afterwards.
            if (Setting == null)
            {
                Setting = new NetworkSettingManager.ServerInfo();
            }
        }
    }
}
