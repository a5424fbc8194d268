/*
 * Builds the overlay strings drawn over an image for the current slice and exposes them as the
 * Items array and as bindable properties Overlay00 to Overlay19. Which item goes into which slot
 * comes from the overlay setting for the series' modality, or the default setting when that
 * modality has none. SetItemsString rebuilds every slot whenever Slice is assigned or the settings
 * are reloaded. It formats element items from the slice's data elements and computes frame, window
 * level/width and zoom text. The DisplayInfo and Transform setters refresh only the slots whose
 * items are WL/WW or zoom. Each change raises PropertyChanged with the slot's OverlayNN name.
 */
namespace Sycorax.ViewModel
{
    using System;
    using Themisto.Data;
    using Themisto.Imaging;
    using ImagingUtil = Sycorax.Common.ImagingUtil;

    /// <summary>
    /// オーバレイテキストビューモデル
    /// </summary>
    public class OverlayTextViewModel : ViewModelBase
    {

        #region field

        /// <summary>
        /// 拡大率
        /// </summary>
        private ImageViewModelBase.ImageTransformation transformation;

        /// <summary>
        /// May be null; SetItemsString then falls back to the image view model for slice location
        /// only.
        /// </summary>
        private SliceViewModel slice;


        /// <summary>
        /// Source of the slice count, selected frame, current slice location and the image's own
        /// WL/WW values.
        /// </summary>
        private ImageViewModelBase imageVm;
        /// <summary>
        /// Its Modality selects the overlay setting, and it is looked up again on every
        /// TargetOverlay read.
        /// </summary>
        private SeriesViewModel seriesVm;

        /// <summary>
        /// 表示時の輝度
        /// </summary>
        private DcmDisplayInfo display;
        private string modality;
        #endregion field

        #region プロパティ

        /// <summary>
        /// オーバレイテキストの設定
        /// </summary>

        #region プロパティ

        public string Overlay00
        {
            // Each OverlayNN property is a view onto slot NN of the current array.
            // GetPropertyNameByIndex depends on this naming to raise the matching property.
            get { return this.Items[0]; }
            set
            {
                // String != compares contents, so assigning an equal string raises no
                // notification.
                if (value != this.Items[0])
                {
                    this.Items[0] = value;
                    this.RaisePropertyChanged("Overlay00");
                }
            }
        }

        public string Overlay01
        {
            get { return this.Items[1]; }
            set
            {
                if (value != this.Items[1])
                {
                    this.Items[1] = value;
                    this.RaisePropertyChanged("Overlay01");
                }
            }
        }

        public string Overlay02
        {
            get { return this.Items[2]; }
            set
            {
                if (value != this.Items[2])
                {
                    this.Items[2] = value;
                    this.RaisePropertyChanged("Overlay02");
                }
            }
        }

        public string Overlay03
        {
            get { return this.Items[3]; }
            set
            {
                if (value != this.Items[3])
                {
                    this.Items[3] = value;
                    this.RaisePropertyChanged("Overlay03");
                }
            }
        }

        public string Overlay04
        {
            get { return this.Items[4]; }
            set
            {
                if (value != this.Items[4])
                {
                    this.Items[4] = value;
                    this.RaisePropertyChanged("Overlay04");
                }
            }
        }

        public string Overlay05
        {
            get { return this.Items[5]; }
            set
            {
                if (value != this.Items[5])
                {
                    this.Items[5] = value;
                    this.RaisePropertyChanged("Overlay05");
                }
            }
        }

        public string Overlay06
        {
            get { return this.Items[6]; }
            set
            {
                if (value != this.Items[6])
                {
                    this.Items[6] = value;
                    this.RaisePropertyChanged("Overlay06");
                }
            }
        }

        public string Overlay07
        {
            get { return this.Items[7]; }
            set
            {
                if (value != this.Items[7])
                {
                    this.Items[7] = value;
                    this.RaisePropertyChanged("Overlay07");
                }
            }
        }

        public string Overlay08
        {
            get { return this.Items[8]; }
            set
            {
                if (value != this.Items[8])
                {
                    this.Items[8] = value;
                    this.RaisePropertyChanged("Overlay08");
                }
            }
        }

        public string Overlay09
        {
            get { return this.Items[9]; }
            set
            {
                if (value != this.Items[9])
                {
                    this.Items[9] = value;
                    this.RaisePropertyChanged("Overlay09");
                }
            }
        }

        public string Overlay10
        {
            get { return this.Items[10]; }
            set
            {
                if (value != this.Items[10])
                {
                    this.Items[10] = value;
                    this.RaisePropertyChanged("Overlay10");
                }
            }
        }

        public string Overlay11
        {
            get { return this.Items[11]; }
            set
            {
                if (value != this.Items[11])
                {
                    this.Items[11] = value;
                    this.RaisePropertyChanged("Overlay11");
                }
            }
        }

        public string Overlay12
        {
            get { return this.Items[12]; }
            set
            {
                if (value != this.Items[12])
                {
                    this.Items[12] = value;
                    this.RaisePropertyChanged("Overlay12");
                }
            }
        }

        public string Overlay13
        {
            get { return this.Items[13]; }
            set
            {
                if (value != this.Items[13])
                {
                    this.Items[13] = value;
                    this.RaisePropertyChanged("Overlay13");
                }
            }
        }

        public string Overlay14
        {
            get { return this.Items[14]; }
            set
            {
                if (value != this.Items[14])
                {
                    this.Items[14] = value;
                    this.RaisePropertyChanged("Overlay14");
                }
            }
        }

        public string Overlay15
        {
            get { return this.Items[15]; }
            set
            {
                if (value != this.Items[15])
                {
                    this.Items[15] = value;
                    this.RaisePropertyChanged("Overlay15");
                }
            }
        }

        public string Overlay16
        {
            get { return this.Items[16]; }
            set
            {
                if (value != this.Items[16])
                {
                    this.Items[16] = value;
                    this.RaisePropertyChanged("Overlay16");
                }
            }
        }

        public string Overlay17
        {
            get { return this.Items[17]; }
            set
            {
                if (value != this.Items[17])
                {
                    this.Items[17] = value;
                    this.RaisePropertyChanged("Overlay17");
                }
            }
        }

        public string Overlay18
        {
            get { return this.Items[18]; }
            set
            {
                if (value != this.Items[18])
                {
                    this.Items[18] = value;
                    this.RaisePropertyChanged("Overlay18");
                }
            }
        }

        public string Overlay19
        {
            get { return this.Items[19]; }
            set
            {
                if (value != this.Items[19])
                {
                    this.Items[19] = value;
                    this.RaisePropertyChanged("Overlay19");
                }
            }
        }

        /// <summary>縦配列</summary>
        public string[] Items { get { return this.itemsString; } }



        #endregion プロパティ

        /// <summary>
        /// オーバレイ文字列の大きさ
        /// </summary>
        public double FontSize
        {
            // Read from the static setting on every access. Bindings see a change only when
            // UpdateOverlaySetting raises "FontSize".
            get { return Model.OverlaySettingManager.FontSize; }
        }

        /// <summary>
        /// 色
        /// </summary>
        public string FontColor
        {
            get { return Sycorax.Model.OverlaySettingManager.FontColor; }
        }

        /// <summary>
        /// スライス情報
        /// </summary>
        public SliceViewModel Slice
        {
            get
            {
                return this.slice;
            }
            set
            {
                // Any assignment, even of the same slice, rebuilds all slots.
                this.slice = value;
                this.SetItemsString();
            }
        }

        /// <summary>
        /// 輝度
        /// </summary>
        public DcmDisplayInfo DisplayInfo
        {
            set
            {
                // Stored so that a later full rebuild uses it as well.
                this.display = value;
                Model.OverlaySettingManager.OverlaySetting target = this.TargetOverlay;
                // Lists candidate slot indices; only those whose item type is WLWW are rewritten.
                // If slots 3 and 7 are listed and only slot 7 is WLWW, just Items[7] changes and
                // "Overlay07" is raised.
                int[] items = this.TargetOverlay.DisplayTypeOveryalIndex;

                foreach (int index in items)
                {
                    if (target[index].Type == Model.OverlaySettingManager.OverlayItem.ItemType.WLWW)
                    {
                        this.itemsString[index] = this.GetWLWWValue(value, this.imageVm);
                        this.RaisePropertyChanged(this.GetPropertyNameByIndex(index));
                    }
                }
            }
        }

        /// <summary>
        /// 拡大率
        /// </summary>
        public ImageViewModelBase.ImageTransformation Transform
        {
            set
            {
                // Stored for later rebuilds. Only zoom-type slots among the listed indices are
                // refreshed below.
                this.transformation = value;
                Model.OverlaySettingManager.OverlaySetting target = this.TargetOverlay;
                int[] items = this.TargetOverlay.DisplayTypeOveryalIndex;
                foreach (int index in items)
                {
                    if (target[index].Type == Model.OverlaySettingManager.OverlayItem.ItemType.Zoom)
                    {
                        this.itemsString[index] = this.GetZoomValue(value);
                        this.RaisePropertyChanged(this.GetPropertyNameByIndex(index));
                    }
                }
            }
        }

        private Model.OverlaySettingManager.OverlaySetting TargetOverlay
        {
            get
            {
                // A modality with no setting of its own gets the default setting.
                var ov = App.OverlaySettingModel[seriesVm.Modality];
                if (ov == null)
                {
                    ov = App.OverlaySettingModel.GetDefalutSetting();
                }
                return ov;
            }
        }

        #endregion プロパティ

        /// <summary>
        /// Replaced by a new array on every rebuild, so a reference to Items taken earlier keeps
        /// the old strings.
        /// </summary>
        string[] itemsString = new string[Model.OverlaySettingManager.OverlaySetting.MaxItems];

        public OverlayTextViewModel(ImageViewModelBase imageVm, DcmDisplayInfo display, ImageViewModelBase.ImageTransformation trans)
        {
            this.imageVm = imageVm;
            // seriesVm, display and transformation must be set before Slice is assigned, because
            // that setter runs SetItemsString, which reads all of them.
            this.seriesVm = imageVm.SeriesVm;
            this.display = display;
            this.transformation = trans;
            this.modality = seriesVm.Modality;
            this.Slice = imageVm.CurrentSliceVm;
        }

        /// <summary>
        /// 設定を再ロードします。
        /// </summary>
        public void UpdateOverlaySetting()
        {
            // Rebuilding re-reads TargetOverlay, so changed overlay settings take effect here.
            this.SetItemsString();

            this.RaisePropertyChanged("FontSize");
            this.RaisePropertyChanged("FontColor");
        }
        /// <summary>
        /// オーバレイ文字列リストをセットします。
        /// </summary>
        private void SetItemsString()
        {
            // The slot index advances once per item in the setting's enumeration order, including
            // None items, so the n-th item always fills Items[n].
            int i = 0;
            // A fresh array means every slot not written below stays null, such as None items or
            // elements missing from the slice.
            this.itemsString = new string[Model.OverlaySettingManager.OverlaySetting.MaxItems];

            Model.OverlaySettingManager.OverlaySetting over = this.TargetOverlay;
            foreach (Model.OverlaySettingManager.OverlayItem item in over)
            {

                if (item.Type == Model.OverlaySettingManager.OverlayItem.ItemType.None)
                {

                }
                else if (item.Type == Model.OverlaySettingManager.OverlayItem.ItemType.Element)
                {
                    // Without a slice, only Slice Location is filled, from the image view model.
                    // The continue skips the shared notification at the end of the loop, so other
                    // element slots here raise nothing.
                    if (this.Slice == null)
                    {

                        if (item.GroupNumber == 0x20 && item.ElementNumber == 0x1041)
                        {
                            // Slice Location
                            this.itemsString[i] = string.Format("{0}{1}{2}", item.Prefix, this.imageVm.CurrentSliceLocation, item.Suffix);
                            this.RaisePropertyChanged(this.GetPropertyNameByIndex(i));
                        }
                        i++;
                        continue;
                    }
                    // Looked up by group and element number. A null result leaves the slot null.
                    DataElement ele = this.Slice[item.GroupNumber, item.ElementNumber];
                    if (ele != null)
                    {
                        string ret = null;
                        // Dates follow the current culture: DA as a short date, DT as a full
                        // date-time, and TM as a long time. If GetDateTime throws, or the VR is
                        // none of these, ret stays null and the slot shows just prefix and suffix,
                        // because Format writes null as empty.
                        if (ele.IsDateTime)
                        {
                            // 日付型
                            try
                            {
                                DateTime date = ele.GetDateTime();
                                if (ele.Vr == VR.DA)
                                    // 日付型
                                    ret = date.ToShortDateString();
                                if (ele.Vr == VR.DT)
                                    // 日時付型
                                    ret = date.ToString();
                                if (ele.Vr == VR.TM)
                                    // 時間型
                                    ret = date.ToLongTimeString();
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            ret = ele.GetValueAsString();
                        }
                        // With prefix "Ex:", value "123" and an empty suffix, the slot becomes
                        // "Ex:123".
                        this.itemsString[i] = string.Format("{0}{1}{2}", item.Prefix, ret, item.Suffix);
                    }
                }
                else if (item.Type == Model.OverlaySettingManager.OverlayItem.ItemType.FrameNo)
                {
                    // SelectedFrameNo is zero-based and made one-based by GetFrameNoValue.
                    this.itemsString[i] = this.GetFrameNoValue(this.imageVm.SliceCount, this.imageVm.SelectedFrameNo);
                }
                else if (item.Type == Model.OverlaySettingManager.OverlayItem.ItemType.WLWW)
                {
                    this.itemsString[i] = this.GetWLWWValue(this.display, this.imageVm);
                }
                else if (item.Type == Model.OverlaySettingManager.OverlayItem.ItemType.Zoom)
                {
                    this.itemsString[i] = this.GetZoomValue(this.transformation);
                }
                // Raised for every slot, including None and missing elements, so cleared slots
                // also update their bindings.
                this.RaisePropertyChanged(this.GetPropertyNameByIndex(i));
                i++;
            }
        }

        private string GetPropertyNameByIndex(int index)
        {
            // "D2" pads the index, so 3 becomes "Overlay03", matching the property names.
            return string.Format("Overlay{0:D2}", index);
        }
        /// <summary>
        /// スライスNoのオーバーレイ文字列を生成します。
        /// </summary>
        /// <param name="total"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        private string GetFrameNoValue(int total, int current)
        {
            // With 120 slices and frame 0 selected, the result is "1/120".
            return string.Format("{0}/{1}", current + 1, total);
        }

        /// <summary>
        /// ズーム倍率のオーバーレイ文字列を生成します。
        /// </summary>
        /// <param name="trans"></param>
        /// <returns></returns>
        private string GetZoomValue(ImageViewModelBase.ImageTransformation trans)
        {
            // Scale 1.5 gives "150.00%". The decimal separator follows the current culture.
            return string.Format("{0}%", (trans.Scale * 100).ToString("F2"));
        }
        /// <summary>
        /// Window Width/Level値のオーバーレイ文字列を生成します。
        /// </summary>
        /// <param name="info"></param>
        /// <param name="imageVm"></param>
        /// <returns></returns>
        private string GetWLWWValue(DcmDisplayInfo info, ImageViewModelBase imageVm)
        {
            // UseDefault takes the values from the image information instead of the display
            // settings. The int casts truncate toward zero, so 40.7 shows as 40 and -12.5 as -12.
            if (info.UseDefault)
            {
                return string.Format("WL:{0} WW:{1}", (int)imageVm.ImageInfo.WL, (int)imageVm.ImageInfo.WW);
            }

            return string.Format("WL:{0} WW:{1}", (int)info.WL, (int)info.WW);
        }
    }
}
