/*
 * Editable copy of the general settings: the folder received files go to, the external DICOM
 * dictionary, the user-interface language and the element shown as the series tab title. The
 * constructor copies the current values; nothing changes until UpdateSetting, which applies them
 * and puts them in AppSettings (written to the settings file on exit).
 */
using System;
using System.Collections.Generic;
using Themisto.Data;
using Sycorax.Common;
using LocalResource;

namespace Sycorax.ViewModel
{
    /// <summary>
    /// 一般設定ダイアログの ViewModel
    /// </summary>
    public class GeneralSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// フォルダ設定
        /// </summary>
        public class FolderSettingViewModel : ViewModelBase
        {
            string _TransferFolder;

            /// <summary>
            /// 受信したファイルの保存先
            /// </summary>
            public string TransferFolder
            {
                get { return _TransferFolder; }
                set
                {
                    _TransferFolder = value;
                    RaisePropertyChanged("TransferFolder");
                }
            }
        }

        /// <summary>
        /// その他の設定
        /// </summary>
        public class OtherSettingViewModel : ViewModelBase
        {
            bool _UseExternalDictionary;
            string _DictionaryFile;
            ResourceManager.LocalResourceItem _SelectedLanguage;
            Tuple<ushort, ushort> _TitleElement;

            /// <summary>
            /// 外部辞書を使う
            /// </summary>
            public bool UseExternalDictionary
            {
                get { return _UseExternalDictionary; }
                set
                {
                    _UseExternalDictionary = value;
                    RaisePropertyChanged("UseExternalDictionary");
                }
            }

            /// <summary>
            /// 外部辞書ファイル
            /// </summary>
            public string DictionaryFile
            {
                get { return _DictionaryFile; }
                set
                {
                    _DictionaryFile = value;
                    RaisePropertyChanged("DictionaryFile");
                }
            }

            /// <summary>
            /// 選べる言語
            /// </summary>
            public IList<ResourceManager.LocalResourceItem> Languages
            {
                get { return ResourceManager.LocalResourcesItems; }
            }

            /// <summary>
            /// 選んだ言語（OK で即時に反映）
            /// </summary>
            public ResourceManager.LocalResourceItem SelectedLanguage
            {
                get { return _SelectedLanguage; }
                set
                {
                    _SelectedLanguage = value;
                    RaisePropertyChanged("SelectedLanguage");
                }
            }

            /// <summary>
            /// シリーズのタブに表示する要素（グループ, エレメント）
            /// </summary>
            public Tuple<ushort, ushort> TitleElement
            {
                get { return _TitleElement; }
                set
                {
                    _TitleElement = value;
                    RaisePropertyChanged("TitleElement");
                    RaisePropertyChanged("TitleElementName");
                }
            }

            /// <summary>
            /// Shown as "(0010,0010) Patient's Name"; the description is left out for a tag the
            /// dictionary does not know.
            /// </summary>
            public string TitleElementName
            {
                get
                {
                    if (_TitleElement == null) { return string.Empty; }
                    string name = string.Format("({0:X4},{1:X4})", _TitleElement.Item1, _TitleElement.Item2);
                    DcmDictionary.Tag tag = DcmDictionary.Instance().Find(_TitleElement.Item1, _TitleElement.Item2);
                    return tag == null ? name : string.Format("{0} {1}", name, tag.Description);
                }
            }
        }

        public FolderSettingViewModel FolderVm { get; private set; }
        public OtherSettingViewModel OtherVm { get; private set; }

        public GeneralSettingViewModel()
        {
            FolderVm = new FolderSettingViewModel();
            OtherVm = new OtherSettingViewModel();

            FolderVm.TransferFolder = App.TransferFolder;

            string dictionary = AppSettings.GetStringValue(AppSettings.SectionDCM, AppSettings.KeyDictionary, null);
            OtherVm.UseExternalDictionary = !string.IsNullOrEmpty(dictionary);
            OtherVm.DictionaryFile = dictionary;

            OtherVm.SelectedLanguage = ResourceManager.SelectedLocalResourceItem;
            OtherVm.TitleElement = SeriesViewModel.TitleElement;
        }

        /// <summary>
        /// Applies the edited values and stores them in AppSettings. The transfer folder and the
        /// tab title element take effect at once (the title for tabs opened afterwards), the
        /// dictionary is reloaded when it changed, and the language is switched at once.
        /// </summary>
        public void UpdateSetting()
        {
            App.TransferFolder = FolderVm.TransferFolder;
            AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyTransferFolder, FolderVm.TransferFolder);

            string oldDictionary = AppSettings.GetStringValue(AppSettings.SectionDCM, AppSettings.KeyDictionary, null);
            string newDictionary = OtherVm.UseExternalDictionary && !string.IsNullOrEmpty(OtherVm.DictionaryFile) ? OtherVm.DictionaryFile : null;
            if (oldDictionary != newDictionary)
            {
                try
                {
                    // Same loading as at start-up: the default dictionary plus the external file.
                    DcmDictionary.Load(newDictionary);
                    if (newDictionary == null)
                    {
                        AppSettings.Remove(AppSettings.SectionDCM, AppSettings.KeyDictionary);
                    }
                    else
                    {
                        AppSettings.SetStringValue(AppSettings.SectionDCM, AppSettings.KeyDictionary, newDictionary);
                    }
                }
                catch (Exception er)
                {
                    // A file that cannot be read is not stored; the previous dictionary is loaded again.
                    App.Logger.ErrorException("GeneralSettingViewModel UpdateSetting ", er);
                    try
                    {
                        DcmDictionary.Load(oldDictionary);
                    }
                    catch (Exception)
                    {
                        DcmDictionary.Load();
                    }
                    Util.ExclamationMessage(LocalResource.Resource.MSG_INVALID_DICTIONARY);
                }
            }

            if (OtherVm.SelectedLanguage != null)
            {
                // Switches the strings at once: windows, message boxes and tooltips shown afterwards
                // use the chosen language (App.OnExit stores the selected item).
                ResourceManager.ChangeCulture(OtherVm.SelectedLanguage.Culture);
                AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyLanguage, OtherVm.SelectedLanguage.Culture.ToString());
            }

            if (OtherVm.TitleElement != null)
            {
                SeriesViewModel.TitleElement = OtherVm.TitleElement;
                // Decimal "group|element", as App.LoadSetting reads it.
                AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeySeriesTabContext,
                    string.Format("{0}|{1}", OtherVm.TitleElement.Item1, OtherVm.TitleElement.Item2));
            }
        }
    }
}
