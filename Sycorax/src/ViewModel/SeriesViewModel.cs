/*
 * Wraps one loaded image series for the docking UI. It reads header values for the title and
 * labels, and keeps a working copy and a saved copy of the annotations so it can tell whether
 * edits are unsaved. Its image, thumbnail and reslice views are created only when first asked for.
 * Saved view state arrives as an XML string and is split by view type, and each view receives its
 * part when it is created; reading DisplayStatus asks the created views to write their state back.
 * The constructor starts a background task that loads every slice image, and CleanUp stops that
 * task and disposes the views.
 */
using Sycorax.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Sycorax.ViewModel
{
    public class SeriesViewModel : PaneViewModel, IEnumerable
    {
        /// <summary>
        /// These values key both the view dictionary and the saved-state dictionary. Their names
        /// are the Type attribute values written to and parsed from the display-status XML, so
        /// renaming a member stops previously saved state from loading.
        /// </summary>
        public enum DcmViewType
        {
            Image = 0,
            Thumbnail,
            MPR
        }
        public string PatientName { get { return GetElementString(0x0010, 0x0010); } }
        public string PatientID { get { return GetElementString(0x0010, 0x0020); } }
        public string StudyDate { get { return GetElementString(0x0008, 0x0020); } }
        public string StudyTime { get { return GetElementString(0x0008, 0x0030); } }
        public string BirthDay { get { return GetElementString(0x0010, 0x0030); } }
        public string StudyDescription { get { return GetElementString(0x0008, 0x1030); } }
        public string SeriesDescription { get { return GetElementString(0x0008, 0x103E); } }
        public string SeriesNo { get { return GetElementString(0x0020, 0x0011); } }
        public int FrameCount { get { return this.Series.ImageCount; } }

        /// <summary>
        /// The thumbnail is converted again on every read. Any failure, in either getting or
        /// converting it, yields the shared error bitmap instead of letting an exception reach the
        /// binding.
        /// </summary>
        public BitmapSource Thumnail
        {
            get
            {
                try
                {
                    var bmp = this.Series.Thumnail;
                    return ImagingUtil.GetBitmapSource(bmp);
                }
                catch (Exception)
                {
                    return App.ErrorBitmap;
                }
            }
        }

        public bool EnableApplyPalette { get { return this.Series.EnableApplyPalette; } }

        public string ToolTip
        {
            get
            {
                return string.Format("{0}", StudyDate);
            }
        }

        public Themisto.Data.DcmSeries Series
        {
            get;
            private set;
        }
        /// <summary>
        /// This field is static and shared by every instance. GetTitleString reads the title from
        /// this group and element pair, so changing it affects titles built afterwards.
        /// </summary>
        public static Tuple<ushort, ushort> TitleElement = new Tuple<ushort, ushort>(0x0010, 0x0010);

        public string Modality { get { return GetElementString(0x0008, 0x0060); } }

        private bool _bSync;
        public bool Sync
        {
            get { return this._bSync; }
            // Setting it rebuilds Title, which carries a "[*] " prefix while the value is true.
            set
            {
                this._bSync = value;
                this.Title = this.GetTitleString();
            }
        }
        private DcmViewType viewType = DcmViewType.Image;
        public DcmViewType ViewType
        {
            get { return this.viewType; }
            set
            {
                // PropertyChanged is raised only on an actual change, so selecting the same view
                // again does not refresh bindings.
                if (this.viewType != value)
                {
                    this.viewType = value;
                    this.RaisePropertyChanged("ViewType");
                }
            }
        }

        public int DBSeriesID { get; set; }

        /// <summary>
        /// The image is loaded once, frozen, and shared as every instance's IconSource.
        /// </summary>
        static ImageSource syncImage = null;

        public List<SliceViewModel> Slices
        {
            get;
            private set;
        }
        public bool EnableMPR
        {
            get;
            private set;
        }
        public int SliceCount { get { return Slices.Count; } }

        private AnnotationManager _Annotations = null;
        private AnnotationManager _OrgAnnotations = null;

        /// <summary>
        /// Only CleanUp cancels this source; the loading loop checks its token after each slice.
        /// </summary>
        private CancellationTokenSource imageLoadingCancelSource = new CancellationTokenSource();

        /// <summary>
        /// Compares the working annotations against the snapshot taken in the constructor and
        /// renewed after each local save. It reports true only while AnnotationManager.IsSame says
        /// they differ.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                if (!this._Annotations.IsSame(this._OrgAnnotations))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Round-trips per-view state as an XML string: a Views root carrying the current ViewType,
        /// with one child per view. The setter needs each child to carry its own Type attribute.
        /// </summary>
        public string DisplayStatus
        {
            get
            {
                string status = string.Empty;

                using (var ms = new System.IO.MemoryStream())
                {
                    XmlTextWriter xw = new XmlTextWriter(ms, null);
                    xw.Formatting = Formatting.Indented;
                    xw.WriteStartDocument();
                    xw.WriteStartElement("Views");
                    xw.WriteAttributeString("Type", ViewType.ToString());

                    // Only views created so far write their state here.
                    foreach (var kv in vms)
                    {
                        if (kv.Value != null)
                        {
                            kv.Value.SaveDisplayStatus(xw);
                        }
                    }
                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                    xw.Flush();
                    xw.Close();

                    // The writer was given no encoding, so it writes UTF-8, and the bytes are
                    // decoded the same way here.
                    status = Encoding.UTF8.GetString(ms.ToArray());
                }

                return status;
            }
            set
            {
                // A null or empty string leaves ViewType and any stored per-view state unchanged,
                // so a series with no saved state keeps the Image view set by the constructor.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                XmlDocument xdoc = new XmlDocument();
                using (var ms = new System.IO.MemoryStream())
                {
                    // The string is written through a UTF-8 writer and the stream is rewound so
                    // XmlDocument.Load reads from the start. A malformed document, a missing Type
                    // attribute or an unknown type name throws here.
                    using (var sw = new System.IO.StreamWriter(ms))
                    {
                        sw.Write(value);
                        sw.Flush();
                        ms.Position = 0;
                        xdoc.Load(ms);

                        XmlElement iv_root = xdoc.DocumentElement;
                        XmlAttribute attribute = iv_root.GetAttributeNode("Type");
                        DcmViewType savedType = (DcmViewType)Enum.Parse(typeof(DcmViewType), attribute.Value);
                        // A series that does not allow reslicing has no MPR view, so it keeps the
                        // Image view.
                        if (savedType != DcmViewType.MPR || this.EnableMPR)
                            ViewType = savedType;
                        foreach (var nod in iv_root.ChildNodes)
                        {
                            var ele = nod as XmlElement;
                            attribute = ele.GetAttributeNode("Type");
                            DcmViewType type = (DcmViewType)Enum.Parse(typeof(DcmViewType), attribute.Value);
                            // The element is only stored at this point. A view picks it up when
                            // the indexer first creates that view, so state must be assigned
                            // before the view is first read, as the constructor does.
                            this.displayState[type] = ele;
                        }
                    }
                }
            }
        }

        private Dictionary<DcmViewType, ImageViewModelBase> vms = new Dictionary<DcmViewType, ImageViewModelBase>();
        private Dictionary<DcmViewType, XmlElement> displayState = new Dictionary<DcmViewType, XmlElement>();
        /// <summary>
        /// Creates each view lazily on first access and passes it the stored XML element if one was
        /// loaded for that type; the thumbnail view takes none. The MPR view is created only when
        /// the series allows reslicing, which is why MprViewModel checks IsEnableMPR before using
        /// this indexer.
        /// </summary>
        public ImageViewModelBase this[DcmViewType type]
        {
            get
            {
                if (!this.vms.ContainsKey(type))
                {
                    XmlElement initDisplayState = null;
                    this.displayState.TryGetValue(type, out initDisplayState);

                    if (type == DcmViewType.Image)
                    {
                        this.vms[DcmViewType.Image] = new ImageViewModel(this, initDisplayState);
                    }
                    else if (type == DcmViewType.MPR)
                    {
                        if (this.Series.IsEnableMPR)
                        {
                            this.vms[DcmViewType.MPR] = new MprViewModel(this, initDisplayState);
                        }
                    }
                    else if (type == DcmViewType.Thumbnail)
                    {
                        this.vms[DcmViewType.Thumbnail] = new ThumbnailViewModel(this);
                    }
                }

                return this.vms[type];
            }
        }

        public ImageViewModel ImageViewModel { get { return this[DcmViewType.Image] as ImageViewModel; } }
        public ThumbnailViewModel ThumbnailViewModel { get { return this[DcmViewType.Thumbnail] as ThumbnailViewModel; } }
        public MprViewModel MprViewModel { get { return this.Series.IsEnableMPR ? this[DcmViewType.MPR] as MprViewModel : null; } }

        public AnnotationManager Annotations
        {
            get
            {
                return this._Annotations;
            }
        }

        /// <summary>
        /// Follows ViewType, and creates that view if it has not been opened yet.
        /// </summary>
        public ImageViewModelBase CurrentViewModel
        {
            get
            {
                return this[viewType];
            }
        }

        public DelegateCommand CloseCommand
        {
            get;
            private set;
        }
        public DelegateCommand SendToPacsCommand
        {
            get;
            private set;
        }
        public DelegateCommand SaveToLocalCommand
        {
            get;
            private set;
        }
        public DelegateCommand RemoveCommand
        {
            get;
            private set;
        }

        private Task imageLoadingTask = null;

        /// <summary>
        /// The order matters here. The title needs Series first. DisplayStatus is assigned after
        /// ViewType defaults to Image, so saved state can override it. It is also assigned before
        /// any view exists, so each view receives its saved state when created.
        /// </summary>
        public SeriesViewModel(Themisto.Data.DcmSeries series, AnnotationManager annotations, string displayStatus)
        {
            this.DBSeriesID = -1;
            this.Series = series;
            this.Title = this.GetTitleString();
            this.ViewType = DcmViewType.Image;

            if (syncImage == null)
            {
                var uri = new Uri("pack://application:,,,/Images/sync.png");
                syncImage = new BitmapImage(uri);
                syncImage.Freeze();
            }
            this.IconSource = syncImage;
            this.EnableMPR = series.IsEnableMPR;
            this.CreateCommand();
            // Both managers are built from the same source. Edits go to _Annotations, while
            // _OrgAnnotations is the baseline that IsDirty compares against.
            this._Annotations = new AnnotationManager(annotations);
            this._OrgAnnotations = new AnnotationManager(annotations);

            this.Slices = new List<SliceViewModel>();
            foreach (var s in Series.Slices)
            {
                this.Slices.Add(new SliceViewModel(s));
            }

            DisplayStatus = displayStatus;

            var ct = this.imageLoadingCancelSource.Token;

            // Slice images load one by one on a pool thread, off the constructor's thread. The
            // token is checked after each load, so cancelling waits at most for the slice in
            // progress, and the 1 ms sleep yields between slices. Any exception ends the loop
            // silently and leaves later slices unloaded by this task.
            this.imageLoadingTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    foreach (var slice in Series)
                    {
                        slice.Image.LoadImage();
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }
                catch (Exception)
                {
                }
                return;
            });
        }
        /// <summary>
        /// Cancels the loader and waits for it, so no slice is loading while the views are
        /// disposed. It then drops the dictionary, slices, annotations and series. This must
        /// therefore be the last call on the instance, because the indexer and the update methods
        /// need them.
        /// </summary>
        public void CleanUp()
        {
            if (this.imageLoadingTask != null)
            {
                if (!this.imageLoadingTask.IsCompleted)
                {
                    this.imageLoadingCancelSource.Cancel();
                    this.imageLoadingTask.Wait();
                }
            }
            foreach (var vm in this.vms)
            {
                if (vm.Value != null)
                {
                    vm.Value.Dispose();
                }
            }
            this.vms = null;
            this.Slices.Clear();
            this._Annotations = null;
            this._OrgAnnotations = null;
            this.Series = null;
        }

        ~SeriesViewModel()
        {
            System.Console.WriteLine("++++++++++++++++++++++++++++ ~SeriesViewModel!!!  [ ]+++++++++++++++++++++++");
        }

        /// <summary>
        /// Yields the SliceViewModel wrappers, not the series' own slices; the loading task
        /// enumerates the series' slices instead.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (SliceViewModel slice in this.Slices)
            {
                yield return slice;
            }
        }

        /// <summary>
        /// Delegates to whichever view ViewType selects, and creates that view if needed.
        /// </summary>
        public void RemoveCurrentViewAnnotations()
        {
            this.CurrentViewModel.RemoveCurrentSliceAnnotations();
        }

        /// <summary>
        /// Both update methods reach only views that have already been created.
        /// </summary>
        public void UpdateAnnotationSetting()
        {
            foreach (var vm in this.vms)
            {
                if (vm.Value != null)
                {
                    vm.Value.UpdateAnnotationSetting();
                }
            }
        }

        public void UpdateImageSetting()
        {
            foreach (var vm in this.vms)
            {
                if (vm.Value != null)
                {
                    vm.Value.UpdateImageSetting();
                }
            }
        }

        public Themisto.Data.DataElement GetElement(ushort group, ushort elemet)
        {
            return this.Series[group, elemet];
        }

        /// <summary>
        /// Example: with Sync true and a title value X, the result is "[*] X". An unreadable
        /// element gives "" when Sync is false and "[*] " when it is true.
        /// </summary>
        private string GetTitleString()
        {
            string str = this.GetElementString(TitleElement.Item1, TitleElement.Item2);
            if(Sync)
            {
                return string.Format("[*] {0}", str);
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// Missing or zero-length elements give an empty string, and any exception from the lookup
        /// or the conversion also becomes an empty string, so bound labels never throw. DA values
        /// show as a short date and DT and TM values as a long time, both in the current culture's
        /// format. Every other type uses the element's string form.
        /// </summary>
        private string GetElementString(ushort group, ushort element)
        {
            try
            {
                string ret = string.Empty;
                var res = this.Series.GetElement(group, element);
                if (res != null && res.Size != 0)
                {
                    if (res.Vr == Themisto.Data.VR.DT)
                    {
                        var dt = res.GetDateTime();
                        ret = dt.ToLongTimeString();
                    }
                    else if (res.Vr == Themisto.Data.VR.DA)
                    {
                        var dt = res.GetDateTime();
                        ret = dt.ToShortDateString();
                    }
                    else if (res.Vr == Themisto.Data.VR.TM)
                    {
                        ret = res.GetDateTime().ToLongTimeString();
                    }
                    else
                    {
                        ret = res.GetString();
                    }
                }
                return ret;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void CreateCommand()
        {
            this.CloseCommand = new DelegateCommand(() => { App.MainVM.Close(this); },
                                                    () => { return true; });

            this.SaveToLocalCommand = new DelegateCommand(() =>
                                                          {
                                                              // The progress dialog is modal, so the save has
                                                              // finished before errors are checked. A save that
                                                              // succeeded without errors retakes the snapshot from
                                                              // the working annotations, which makes IsDirty false
                                                              // until the next edit; a failed or cancelled save
                                                              // leaves the series dirty.
                                                              DB.SaveSeries save = new DB.SaveSeries(this);
                                                              var vm = new ProgressViewModel(LocalResource.Resource.Saving, save);
                                                              Dialogs.ProgressDlg progress = new Dialogs.ProgressDlg(vm);
                                                              progress.ShowDialog();

                                                              if (save.HasError)
                                                              {
                                                                  ErrorDlgViewModel errorVM = new ErrorDlgViewModel(LocalResource.Resource.MSG_IMAGE_SAVE_ERROR, save.ErrorStrings);
                                                                  Dialogs.ErrorDialog err = new Dialogs.ErrorDialog(errorVM);
                                                                  err.ShowDialog();
                                                              }
                                                              if (!save.HasError && save.Result == Threads.RunResult.Success)
                                                                  this._OrgAnnotations = new AnnotationManager(this._Annotations);
                                                          },
                                                          () => { return true; });
            this.SendToPacsCommand = new DelegateCommand(() =>
                                                          {
                                                              // The dialog is modal, and its view model is cleaned
                                                              // up once the dialog closes.
                                                              SaveSeriesViewModel vm = new SaveSeriesViewModel(this);
                                                              Dialogs.SendToPacsDlg send = new Dialogs.SendToPacsDlg(vm);
                                                              send.ShowDialog();
                                                              vm.CleanUp();
                                                          },
                                                          () => { return true; });
            this.RemoveCommand = new DelegateCommand(() =>
                                                     {
                                                         App.MainVM.Remove(this);
                                                     },
                                                     () => { return true; });
        }
    }
}
