/*
 * WL/WW presets for the combo boxes of the image views (App.WindowingSettignVM) and for the preset
 * dialog. Setting Manager takes a copy of the given manager and rebuilds the item lists in place,
 * so a dialog that edits its own view model leaves the application's presets untouched until its
 * manager is handed back on OK. Settings starts with the "Default" entry, LoadedSettings holds
 * the presets alone.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Sycorax.Model;

namespace Sycorax.ViewModel
{
    /// <summary>
    /// WL/WW 設定の ViewModel
    /// </summary>
    public class WindowingSettingVeiwModel : ViewModelBase
    {
        /// <summary>
        /// WL/WW 設定1件 (一覧の行、設定ダイアログの編集対象)
        /// </summary>
        public class WLWWSettingItem : ViewModelBase, IDataErrorInfo
        {
            /// <summary>
            /// Manager the item checks names against and, for a list item, keeps in step when
            /// Setting is replaced. It is null for the "Default" item.
            /// </summary>
            private WindowingSettingManager manager;
            private WindowingSettingManager.WLWWSetting setting;
            /// <summary>
            /// Name the setting had when this item was copied for editing, and null for items in
            /// the lists. A non-null value keeps the Setting setter away from the manager and lets
            /// the unchanged name pass the duplicate check.
            /// </summary>
            private string orgName;
            /// <summary>
            /// Raw text of the WL and WW boxes, kept apart from the setting so that text which does
            /// not parse stays on screen while the setting keeps its last good number.
            /// </summary>
            private string wlText;
            private string wwText;

            /// <summary>
            /// "Default" (画像の既定値) の項目
            /// </summary>
            public WLWWSettingItem()
                : this(null, new WindowingSettingManager.WLWWSetting())
            {
            }

            /// <param name="manager">名前の重複確認に使う設定</param>
            /// <param name="setting">編集対象 (直接書き換える)</param>
            public WLWWSettingItem(WindowingSettingManager manager, WindowingSettingManager.WLWWSetting setting)
            {
                // orgName is set to null before Setting so that, with the setting field still
                // null, the setter only stores the value and does not touch the manager.
                this.manager = manager;
                this.orgName = null;
                this.Setting = setting;
            }

            /// <summary>
            /// 編集用の複製 (元の名前は重複とみなさない)
            /// </summary>
            public WLWWSettingItem(WLWWSettingItem src)
            {
                this.manager = src.manager;
                // The copy works on a new setting made from the source's, so nothing typed in the
                // dialog reaches the manager or the list until the caller takes Setting back.
                this.orgName = src.Setting.Name;
                this.Setting = new WindowingSettingManager.WLWWSetting(src.Setting);
            }

            public WindowingSettingManager.WLWWSetting Setting
            {
                get { return this.setting; }
                set
                {
                    // A preset replaced in the list is replaced in its manager too.
                    if (this.setting != null && this.manager != null && this.orgName == null)
                    {
                        // Remove runs before the field is overwritten because it needs the old
                        // setting's name; the new value then takes its place in the manager.
                        this.manager.Remove(this.setting.Name);
                        this.manager.Add(value);
                    }
                    this.setting = value;
                    // int.MinValue marks an unset value and is shown as an empty box; any other
                    // number is shown as its decimal text.
                    this.wlText = (value.WL == int.MinValue) ? string.Empty : value.WL.ToString();
                    this.wwText = (value.WW == int.MinValue) ? string.Empty : value.WW.ToString();
                    RaisePropertyChanged("Setting");
                    RaisePropertyChanged("Name");
                    RaisePropertyChanged("WL");
                    RaisePropertyChanged("WW");
                }
            }

            public string Name
            {
                get { return this.setting.Name; }
                set
                {
                    if (this.setting.Name != value)
                    {
                        // Writes straight into the setting object, which for a list item is the
                        // one the manager holds, so a rename shows in the manager at once.
                        this.setting.Name = value;
                        RaisePropertyChanged("Name");
                        RaisePropertyChanged("IsValid");
                    }
                }
            }

            public string WL
            {
                get { return this.wlText; }
                set
                {
                    // The text is stored whatever it is, but setting.WL changes only when the text
                    // parses. For "12a" the box keeps "12a", the setting keeps its previous WL,
                    // and IsValid turns false.
                    this.wlText = value;
                    int wl;
                    if (int.TryParse(value, out wl))
                        this.setting.WL = wl;
                    RaisePropertyChanged("WL");
                    RaisePropertyChanged("IsValid");
                }
            }

            public string WW
            {
                get { return this.wwText; }
                set
                {
                    this.wwText = value;
                    int ww;
                    // A parsed 0 or negative width still reaches setting.WW; only the indexer
                    // rejects it, so IsValid must be checked before the setting is used.
                    if (int.TryParse(value, out ww))
                        this.setting.WW = ww;
                    RaisePropertyChanged("WW");
                    RaisePropertyChanged("IsValid");
                }
            }

            /// <summary>
            /// 名前・WL・WW のすべてが正しい
            /// </summary>
            public bool IsValid
            {
                // Runs the three IDataErrorInfo checks; any message makes the item invalid.
                get { return this["Name"] == null && this["WL"] == null && this["WW"] == null; }
            }

            public string Error
            {
                // There is no error for the whole object; every check is per property through the
                // indexer.
                get { return null; }
            }

            public string this[string columnName]
            {
                get
                {
                    int value;
                    if (columnName == "Name")
                    {
                        if (string.IsNullOrEmpty(Name))
                            return LocalResource.Resource.MSG_EMPTY_NAME;
                        // The manager check runs only when the name differs from the one the copy
                        // started with. The "Default" item (no manager), or an unchanged name,
                        // falls to the local comma check instead, so a copy of "Lung" kept as
                        // "Lung" passes although the manager holds "Lung". Manager codes other
                        // than the two below give no message.
                        if (this.manager != null && Name != this.orgName)
                        {
                            var code = this.manager.CheckSettingName(Name);
                            if (code == WindowingSettingManager.ErrorCode.DuplicateName)
                                return LocalResource.Resource.MSG_ALREADY_EXIST;
                            if (code == WindowingSettingManager.ErrorCode.InvalidCharactor)
                                return LocalResource.Resource.MSG_INVALID_NAME;
                        }
                        else if (Name.Contains(","))
                        {
                            return LocalResource.Resource.MSG_INVALID_NAME;
                        }
                    }
                    else if (columnName == "WL")
                    {
                        if (string.IsNullOrEmpty(WL))
                            return LocalResource.Resource.MSG_EMPTY_WL;
                        if (!int.TryParse(WL, out value))
                            return LocalResource.Resource.MSG_INVALID_WL_VALUE;
                    }
                    else if (columnName == "WW")
                    {
                        if (string.IsNullOrEmpty(WW))
                            return LocalResource.Resource.MSG_EMPTY_WW;
                        // The width must be a whole number of at least 1: "0" and "-5" are
                        // rejected, and "1" passes.
                        if (!int.TryParse(WW, out value) || value < 1)
                            return LocalResource.Resource.MSG_INVALID_WW_VALUE;
                    }
                    return null;
                }
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Replaced by a copy each time Manager is set; before that, presets passed to Add go into
        /// this one.
        /// </summary>
        private WindowingSettingManager manager = new WindowingSettingManager();

        public WindowingSettingVeiwModel()
        {
            // The "Default" item has no manager and a fresh setting. It goes first in Settings,
            // never into LoadedSettings, and is kept through every rebuild.
            this.DefaultSetting = new WLWWSettingItem();
            this.Settings = new ObservableCollection<WLWWSettingItem>();
            this.LoadedSettings = new ObservableCollection<WLWWSettingItem>();
            this.Settings.Add(this.DefaultSetting);
        }

        /// <summary>
        /// 設定 (設定時は複製を保持し、一覧を作り直す)
        /// </summary>
        public WindowingSettingManager Manager
        {
            get { return this.manager; }
            set
            {
                // The copy, not the caller's manager, backs every item, so edits made here leave
                // the caller's presets as they were.
                this.manager = new WindowingSettingManager(value);
                // The selection is cleared before the lists are emptied, so it never points at an
                // item that is no longer listed.
                this.SelectedItem = null;
                this.LoadedSettings.Clear();
                this.Settings.Clear();
                // Settings is rebuilt as "Default" followed by one item per preset in the
                // manager's order; LoadedSettings gets the same items without "Default".
                this.Settings.Add(this.DefaultSetting);
                foreach (WindowingSettingManager.WLWWSetting setting in this.manager)
                {
                    var item = new WLWWSettingItem(this.manager, setting);
                    this.LoadedSettings.Add(item);
                    this.Settings.Add(item);
                }
                RaisePropertyChanged("Manager");
            }
        }

        /// <summary>
        /// コンボボックス用 ("Default" + プリセット)
        /// </summary>
        public ObservableCollection<WLWWSettingItem> Settings { get; private set; }

        /// <summary>
        /// "Default" の項目
        /// </summary>
        public WLWWSettingItem DefaultSetting { get; private set; }

        /// <summary>
        /// プリセット一覧
        /// </summary>
        public IList<WLWWSettingItem> LoadedSettings { get; private set; }

        private WLWWSettingItem _SelectedItem = null;
        public WLWWSettingItem SelectedItem
        {
            get { return this._SelectedItem; }
            set
            {
                // Only a different item raises the notification; assigning the same item again
                // does nothing.
                if (this._SelectedItem != value)
                {
                    this._SelectedItem = value;
                    RaisePropertyChanged("SelectedItem");
                }
            }
        }

        /// <summary>
        /// プリセット追加
        /// </summary>
        public void Add(WindowingSettingManager.WLWWSetting setting)
        {
            // The setting object goes into the manager and is shared by the new item, so later
            // edits through the item change the manager's entry. The new item is appended to both
            // lists and selected.
            this.manager.Add(setting);
            var item = new WLWWSettingItem(this.manager, setting);
            this.LoadedSettings.Add(item);
            this.Settings.Add(item);
            this.SelectedItem = item;
        }

        /// <summary>
        /// プリセット削除
        /// </summary>
        public void Remove(WLWWSettingItem item)
        {
            // Removes by the setting's current name, which follows any rename made through Name.
            // The selection is dropped if it was this item.
            this.manager.Remove(item.Setting.Name);
            this.LoadedSettings.Remove(item);
            this.Settings.Remove(item);
            if (this.SelectedItem == item)
                this.SelectedItem = null;
        }
    }
}
