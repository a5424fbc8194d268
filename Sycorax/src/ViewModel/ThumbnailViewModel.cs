/*
 * View model for the thumbnail grid of one series. It reports the series' slice count and slice
 * list. Most per-image members inherited from ImageViewModelBase throw NotSupportedException,
 * because selection here is the IsSelected flag on each SliceViewModel rather than a current
 * frame. Two commands act on that selection: a JPEG export of every selected slice through a
 * folder picker and progress dialog, and a header dialog for the first selected slice.
 * SelectedSliceChange has to be called whenever selection flags change so both commands
 * re-evaluate. The column count is copied into a static, so the next grid opens with the last
 * chosen width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using Sycorax.Common;
using Sycorax.DICOM;
using Sycorax.Dialogs;
using Sycorax.Model;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using static Themisto.Data.DcmSeries;
using Themisto.Imaging;
using Themisto.Imaging.Palette;
using Themisto.IO;
using LocalResource;
using System.Windows.Forms;

namespace Sycorax.ViewModel
{
    /// <summary>
    /// サムネイル表示処理の ViewModel
    /// </summary>
    public class ThumbnailViewModel : ImageViewModelBase
    {
        /// <summary>
        /// サムネイル表示デフォルトカラム数
        /// </summary>
        public static int ThumbnailViewColumnCount = 5;

        /// <summary>
        /// 選択したフォルダ
        /// </summary>
        static string selectedFolder = string.Empty;

        /// <summary>
        /// サムネイルの列数
        /// </summary>
        int columnCount = ThumbnailViewColumnCount;

        /// <summary>
        /// WL/WW 情報
        /// </summary>
        WindowingSettingManager.WLWWSetting windowingSetting = new WindowingSettingManager.WLWWSetting();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="series">シリーズ情報</param>
        public ThumbnailViewModel(SeriesViewModel series)
        {
            _SeriesVm = series;
            // The command properties only return the fields set in CreateCommand, so they stay
            // null until it has run; this call must stay in the constructor.
            CreateCommand();
        }

        /// <summary>
        /// Set once by the constructor and cleared by CleanUp. SliceCount, Slices,
        /// UpdateImageSetting, ShowImage and both command bodies all read through it, so they must
        /// not be used after CleanUp.
        /// </summary>
        private SeriesViewModel _SeriesVm;
        #region implement abstract property & method
        /// <summary>
        /// Slice 枚数
        /// </summary>
        public override int SliceCount
        {

            // Taken from the series model's ImageCount, not counted from the Slices list.
            get { return SeriesVm.Series.ImageCount; }
        }
        /// <summary>
        /// オーバレイ処理のための情報の表示／非表示切り替え
        /// 本クラスでは未サポート
        /// </summary>
        public override bool ShowOverlay
        {
            get
            {
                // The per-image display members from here on throw NotSupportedException on both
                // get and set, so code holding an ImageViewModelBase must not touch them while the
                // series is shown as thumbnails.
                throw new NotSupportedException("ThumbnailViewModel not support ShowOverlay property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support ShowOverlay property");
            }
        }

        /// <summary>
        /// 選択中の WL/WW 設定
        /// </summary>
        public override WindowingSettingManager.WLWWSetting SelectedWLWWSetting
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support SelectedWLWWSetting property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support SelectedWLWWSetting property");
            }
        }

        /// <summary>
        /// 後処理
        /// </summary>
        protected override void CleanUp()
        {
            _SeriesVm = null;
        }

        /// <summary>
        /// 選択中のパレットの取得／設定
        /// </summary>
        public override IPalette SelectedPalette
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support SelectedPalette property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support SelectedPalette property");
            }
        }

        /// <summary>
        /// 選択中のフレーム番号
        /// </summary>
        public override int SelectedFrameNo
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support SelectedFrameNo property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support SelectedFrameNo property");
            }
        }

        /// <summary>
        /// 一つ前のフレーム番号
        /// </summary>
        public override int PrevSelectedFrameNo
        {
            get { throw new NotSupportedException("ThumbnailViewModel not support PrevSelectedFrameNo property"); }
        }

        /// <summary>
        /// 表示同期機能の有効／無効
        /// </summary>
        public override bool EnbableSync
        {
            get
            {
                // Reading returns false instead of throwing, so code that asks every view model
                // whether sync is enabled can include this one; only setting it is rejected.
                return false;
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support EnbableSync property");
            }
        }

        /// <summary>
        /// 表示同期ステータス
        /// </summary>
        public override bool Sync
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support Sync property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support Sync property");
            }
        }



        /// <summary>
        /// 現在表示中のスライス面のスライス位置 (セントラルビューでの取得呼び出しは禁止)
        /// </summary>
        public override double CurrentSliceLocation
        {
            get { throw new NotSupportedException("ThumbnailViewModel not support CurrentSliceLocation property"); }
        }

        /// <summary>
        /// 画像の表示拡大率
        /// </summary>
        public override double Scale
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support Scale property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support Scale property");
            }
        }

        /// <summary>
        /// オーバレイ情報
        /// </summary>
        public override OverlayTextViewModel Overlay
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support Overlay property");
            }
        }

        /// <summary>
        /// ピクセル距離
        /// </summary>
        public override double PixelSpacing
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support PixelSpacing property");
            }
        }

        /// <summary>
        /// 表示画像の表示オフセットを取得／設定 (単位：% )
        /// </summary>
        public override Point Offset
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support Offset property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support Offset property");
            }
        }

        /// <summary>
        /// 画像の反転について
        /// </summary>
        public override bool InvertImage
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support InvertImage property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support InvertImage property");
            }
        }

        /// <summary>
        /// DcmImageInfo の取得
        /// </summary>
        public override DcmImageInfo ImageInfo
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support ImageInfo property");
            }
        }

        /// <summary>
        /// アノテーション情報
        /// </summary>
        public override AnnotationList Annotations
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support Annotations property");
            }
        }

        /// <summary>
        /// アノテーション情報の有無
        /// </summary>
        public override bool HasAnnotation
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support HasAnnotation property");
            }
        }

        /// <summary>
        /// 選択済みのアノテーションを表示に含めるか否か
        /// </summary>
        public override bool ShowAnnotation
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support HasAnnotation property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support DisplayInfo property");
            }
        }

        /// <summary>
        /// DcmDisplayInfo の取得／設定 (該当 Slice が保持している情報にアクセスする)
        /// </summary>
        public override DcmDisplayInfo DisplayInfo
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support DisplayInfo property");
            }
            set
            {
                throw new NotSupportedException("ThumbnailViewModel not support DisplayInfo property");
            }
        }

        /// <summary>
        /// 現在の画像の取得
        /// </summary>
        public override System.Windows.Media.Imaging.BitmapSource CurrentImage
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support CurrentImage property");
            }
        }

        /// <summary>
        /// CurentSliceVm の取得
        /// </summary>
        public override SliceViewModel CurrentSliceVm
        {
            get
            {
                throw new NotSupportedException("ThumbnailViewModel not support CurrentSliceVm property");
            }
        }

        /// <summary>
        /// 動画再生処理の可否
        /// </summary>
        public override bool EnableCineMode
        {
            // Readable like EnbableSync: cine playback is always reported as unavailable for the
            // grid.
            get { return false; }
        }

        /// <summary>
        /// オーバレイ情報の更新通知
        /// </summary>
        public override void UpdateOverlaySetting()
        {

        }

        /// <summary>
        /// アノテーション情報の更新通知
        /// </summary>
        public override void UpdateAnnotationSetting()
        {
        }

        /// <summary>
        /// Passes an image-setting change on to every slice of the series by enumerating SeriesVm;
        /// the grid itself keeps no image state to update.
        /// </summary>
        public override void UpdateImageSetting()
        {
            foreach (SliceViewModel slice in SeriesVm)
            {
                slice.UpdateImageSetting();
            }
        }

        /// <summary>
        /// CurrentSlice 上のアノテーション情報の削除
        /// </summary>
        public override void RemoveCurrentSliceAnnotations()
        {
            throw new NotSupportedException("ThumbnailViewModel not support RemoveCurrentSliceAnnotations method");
        }

        /// <summary>
        /// CurrentSlice を nFrame 移動する
        /// </summary>
        public override void MoveFrame(int nFrame)
        {
            // Frame stepping is not available in the grid; ShowImage is how a thumbnail leads to a
            // single frame.
            throw new NotSupportedException("ThumbnailViewModel not support MoveFrame method");
        }
        #endregion

        /// <summary>
        /// The series' own slice list, not a copy made here; the IsSelected flags on these items
        /// are the selection that the count and both commands read.
        /// </summary>
        public List<SliceViewModel> Slices
        {
            get { return SeriesVm.Slices; }
        }

        public int ThumbnailColumsCount
        {
            get
            {
                return columnCount;
            }
            set
            {
                // An equal value changes nothing and raises no notification. A new value also goes
                // into the static ThumbnailViewColumnCount, so choosing 3 columns here makes the
                // next ThumbnailViewModel start with 3 instead of the default 5.
                if (columnCount != value)
                {
                    columnCount = value;
                    ThumbnailViewColumnCount = value;
                    RaisePropertyChanged("ThumbnailColumsCount");
                }
            }
        }

        public int SelectedFramesCount
        {
            get
            {
                // Recounted on every read by scanning the whole slice list; the export command and
                // both CanExecute predicates each call this, so every call costs one full scan.
                IEnumerable<SliceViewModel> r = from f in Slices
                               where f.IsSelected
                               select f;
                return r.Count();
            }
        }

        /// <summary>
        /// 表示対象のシリーズ ViewModel
        /// </summary>
        public override SeriesViewModel SeriesVm
        {
            get
            {
                return _SeriesVm;
            }
        }

        /// <summary>
        /// Nothing about the grid is restored from or written to the display-status XML; both
        /// overrides are empty.
        /// </summary>
        public override void LoadDisplayStatus(XmlElement element)
        {
        }

        public override void SaveDisplayStatus(XmlWriter writer)
        {
        }

        #region Command

        DelegateCommand showHeaderCommand;
        DelegateCommand exportToJpegCommand;

        /// <summary>
        /// Raises CanExecuteChanged on both commands so bound controls re-run the predicates in
        /// CreateCommand against the current IsSelected flags.
        /// </summary>
        public void SelectedSliceChange()
        {
            ShowHeaderCommand.RaiseCanExecuteChanged();
            ExportToJpegCommand.RaiseCanExecuteChanged();
        }

        public override DelegateCommand ShowHeaderCommand
        {
            get
            {
                return showHeaderCommand;
            }
        }

        /// <summary>
        /// Plain auto-property; the grid adds no behaviour when it becomes active or inactive.
        /// </summary>
        public override bool Active
        {
            get;
            set;
        }

        public DelegateCommand ExportToJpegCommand
        {
            get
            {
                return exportToJpegCommand;
            }
        }

        #endregion
        #region Method
        public void ShowImage(SliceViewModel vm)
        {
            // The frame is set on the series' image view model before ViewType switches, so the
            // single-image view opens on the clicked thumbnail; FrameNo is cast to int here.
            SeriesVm.ImageViewModel.SelectedFrameNo = (int)vm.FrameNo;
            SeriesVm.ViewType = SeriesViewModel.DcmViewType.Image;
        }
        #endregion

        /// <summary>
        /// Builds both commands as closures over this instance; each pairs an action with a
        /// predicate that reads SelectedFramesCount.
        /// </summary>
        void CreateCommand()
        {
            exportToJpegCommand = new DelegateCommand(
                () =>
                { 
                    // The folder dialog is disposed when the using block ends, including on the
                    // early return after a cancel.
                    using (var dlg = new FolderBrowserDialog())
                    {
                        dlg.ShowNewFolderButton = true;
                        // selectedFolder is static, so the picker opens at the last folder chosen
                        // by any thumbnail grid, and a successful pick replaces it.
                        dlg.SelectedPath = selectedFolder;
                        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            return;
                        }
                        selectedFolder = dlg.SelectedPath;
                        // cnt is taken once, so the scan can stop after the last selected slice.
                        // Example: 10 slices with slices 2 and 7 selected give cnt 2 and targets
                        // [2, 7] in list order, and the loop breaks at 7 without visiting 8 and 9.
                        int cnt = SelectedFramesCount;
                        List<DcmSlice> targets = new List<DcmSlice>();                            
                        foreach (var vm in Slices)
                        {
                            if (vm.IsSelected)
                            {
                                targets.Add(vm.Slice);
                                if (targets.Count == cnt)
                                {
                                    break;
                                }
                            }
                        }
                        // The exporter is wrapped in a ProgressViewModel and run by ProgressDlg,
                        // whose Loaded handler starts the view model. ShowDialog blocks until the
                        // dialog closes, so HasError is read only after the export has ended.
                        var exporter = new JpegExporter(selectedFolder, targets, null);
                        var progressVm = new ProgressViewModel(LocalResource.Resource.SaveToJpeg, exporter);
                        ProgressDlg pdlg = new ProgressDlg(progressVm);
                        pdlg.ShowDialog();
                        // Errors are collected during the run and shown afterwards, together, in
                        // one error dialog built from the exporter's error strings.
                        if (exporter.HasError)
                        {
                            var evm = new ErrorDlgViewModel(LocalResource.Resource.MSG_FOLDER_LOAD_ERROR, exporter.ErrorStrings);
                            var ed = new ErrorDialog(evm);
                            ed.ShowDialog();
                        }
                    }
                },
                () =>
                {
                    // Export is offered as soon as one slice is selected.
                    return (SelectedFramesCount != 0);
                });

            showHeaderCommand = new DelegateCommand(
                () =>
                {
                    // ヘッダの表示／設定可能にする
                    DcmFile file = null;
                    // Takes the file of the first selected slice in list order; other selected
                    // slices are ignored. Through a bound control this runs only when the
                    // predicate below allows it, so at least one slice is selected.
                    foreach (var vm in Slices)
                    {
                        if (vm.IsSelected)
                        {
                            file = vm.Slice.File;
                            break;
                        }
                    }
                    DcmHeaderDlg headerDlg = new DcmHeaderDlg(file);
                    headerDlg.ShowDialog();
                },
                () =>
                {
                    // Worked cases: 0 selected gives false, 1 selected gives true, and 3 selected
                    // gives true only when the series reports IsMultiframe.
                    int cnt = SelectedFramesCount;
                    if (cnt == 0)
                    {
                        return false;
                    }
                    else if (cnt == 1)
                    {
                        return true;
                    }
                    else
                    {
                        return SeriesVm.Series.IsMultiframe;
                    }
                });
        }
    }
}
