/*
 * Drives a three-plane multiplanar display of one series. The nested MprImageViewModel renders one
 * plane slice by slice and caches its bitmap, while MprViewModel owns one view per plane and
 * pushes shared settings to all of them: windowing, inversion, palette, scale, overlay and
 * annotation visibility. The children report WLWW, scale, frame and annotation-visibility changes
 * back through one PropertyChanged handler, which refreshes the outer caches and picks the current
 * view. Plane positions are kept as fractions of each plane's slice range and stay in step with
 * the children's frame numbers. Display state is saved and restored as nested XML, one element per
 * plane.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using Sycorax.Common;
using Sycorax.Dialogs;
using Sycorax.Model;
using Themisto.Imaging;
using Themisto.Imaging.Palette;
using static Themisto.IO.DcmFile;

namespace Sycorax.ViewModel
{
    public class MprViewModel : ImageViewModelBase
    {
        /// <summary>
        /// Renders one plane of the reconstruction. Frame numbers index that plane's slices, and
        /// the rendered bitmap is kept until a setting change rebuilds it through UpdateImage.
        /// </summary>
        public class MprImageViewModel : ImageViewModelBase
        {
            private bool showOverlay = true;
            private OverlayTextViewModel _Overlay;
            private SeriesViewModel _SeriesVm;
            private DcmDisplayInfo display;
            private int _SelectedFrameNo;
            private DcmMPRImage mprImage;
            private DcmImageInfo _ImageInfo;
            /// <summary>
            /// Last applied window level and width; the SelectedWLWWSetting setter compares new
            /// values against it and replaces it after applying them to the display info.
            /// </summary>
            private Sycorax.Model.WindowingSettingManager.WLWWSetting windowingSetting = new Sycorax.Model.WindowingSettingManager.WLWWSetting();
            private BitmapSource _CurrentBitmap;
            private DelegateCommand _ShowHeaderCommand;
            private int _PrevSelectedFrameNo;
            private Dictionary<int, AnnotationList> AnnotationsMap = new Dictionary<int, AnnotationList>();
            private double _CurrentSliceLocation;
            private bool _ShowAnnotation = true;
            private bool _Acitve;

            public override BitmapSource CurrentImage
            {
                get
                {
                    // Built lazily: the constructor sets the frame without rendering, so the first
                    // read renders. If the plane came back null, UpdateImage leaves the bitmap
                    // null and the next read tries again.
                    if (_CurrentBitmap == null)
                    {
                        UpdateImage();
                    }

                    return _CurrentBitmap;
                }
            }

            public override OverlayTextViewModel Overlay
            {
                get { return _Overlay; }
            }

            public override DcmImageInfo ImageInfo
            {
                get { return _ImageInfo; }
            }

            public override SeriesViewModel SeriesVm
            {
                get { return _SeriesVm; }
            }

            public override bool InvertImage
            {
                get { return display.Invert; }
                set
                {
                    if (display.Invert == value) return;

                    display.Invert = value;

                    // The image is rebuilt before the change notice, so listeners that read
                    // CurrentImage in response get the new bitmap.
                    UpdateImage();
                    RaisePropertyChanged(ImageViewModelBase.PropCurrentImage);
                }
            }

            public override int SelectedFrameNo
            {
                get { return _SelectedFrameNo; }
                set
                {
                    if (_SelectedFrameNo == value) return;

                    // Keeps the outgoing frame, so PrevSelectedFrameNo can report where the view
                    // came from.
                    _PrevSelectedFrameNo = _SelectedFrameNo;
                    _SelectedFrameNo = value;

                    UpdateImage();
                    RaisePropertyChanged(ImageViewModelBase.PropSelectedFrameNo);
                    RaisePropertyChanged(ImageViewModelBase.PropCurrentImage);
                }
            }

            public override int PrevSelectedFrameNo
            {
                get { return _PrevSelectedFrameNo; }
            }

            /// <summary>
            /// A single plane has no sync: the EnbableSync getter reports false, and every other
            /// sync access throws.
            /// </summary>
            public override bool EnbableSync
            {
                get
                {
                    return false;
                }
                set
                {
                    throw new NotSupportedException("MprImageViewModel not support EnbableSync property");
                }
            }

            public override bool Sync
            {
                get
                {
                    throw new NotSupportedException("MprImageViewModel not support Sync property");
                }
                set
                {
                    throw new NotSupportedException("MprImageViewModel not support Sync property");
                }
            }

            public override double CurrentSliceLocation
            {
                get { return _CurrentSliceLocation; }
            }

            public override DcmDisplayInfo DisplayInfo
            {
                get { return display; }
                set
                {
                    // There is no equality check here, so every assignment rebuilds the image, and
                    // the overlay receives the same display object.
                    display = value;
                    Overlay.DisplayInfo = value;

                    UpdateImage();
                    RaisePropertyChanged(ImageViewModelBase.PropCurrentImage);
                }
            }

            public override Model.WindowingSettingManager.WLWWSetting SelectedWLWWSetting
            {
                get
                {
                    return windowingSetting;
                }

                set
                {
                    // An equal setting returns early, with no rebuild and no notice.
                    if (value.Equal(windowingSetting)) return;

                    // Both branches copy WL and WW. A user setting always turns default windowing
                    // off, while any other setting makes UseDefault follow its IsDefault flag.
                    if (value.IsUserSetting)
                    {
                        display.WL = value.WL;
                        display.WW = value.WW;
                        display.UseDefault = false;
                    }
                    else
                    {
                        display.WL = value.WL;
                        display.WW = value.WW;
                        display.UseDefault = value.IsDefault;
                    }

                    // Stores a new setting built from value instead of keeping the caller's
                    // object. The overlay gets the display info only after the image has been
                    // rebuilt.
                    windowingSetting = new Model.WindowingSettingManager.WLWWSetting(value);

                    UpdateImage();
                    Overlay.DisplayInfo = display;

                    RaisePropertyChanged(ImageViewModelBase.PropWLWW);
                    RaisePropertyChanged(ImageViewModelBase.PropCurrentImage);
                }
            }

            public override Point Offset
            {
                get
                {
                    return Transformation.Position;
                }
                set
                {
                    // Only a change in X or Y updates the transformation and raises the two
                    // notices.
                    if (Transformation.Position.X != value.X || Transformation.Position.Y != value.Y)
                    {
                        Transformation.Position = value;
                        RaisePropertyChanged(ImageViewModelBase.PropTransformation);
                        RaisePropertyChanged(ImageViewModelBase.PropOffset);
                    }
                }
            }

            public override double Scale
            {
                get { return Transformation.Scale; }
                set
                {
                    if (Transformation.Scale != value)
                    {
                        Transformation.Scale = value;

                        // The overlay receives the whole transformation again. Annotations are
                        // rescaled only when this frame already has a list, so no list is created
                        // just to scale it.
                        Overlay.Transform = Transformation;

                        if (HasAnnotation)
                        {
                            Annotations.Scale = value;
                        }

                        RaisePropertyChanged(ImageViewModelBase.PropTransformation);
                        RaisePropertyChanged(ImageViewModelBase.PropScale);
                    }
                }
            }

            public override AnnotationList Annotations
            {
                get
                {
                    // Reading this has a side effect. When no list is registered for this plane
                    // and frame, an empty one is created and added to the series store, so later
                    // reads return that same list. The frame number is cast to uint to form the
                    // key.
                    AnnotationList annotations = null;
                    if (HasAnnotation)
                    {
                        annotations = SeriesVm.Annotations[PlaneType][(uint)SelectedFrameNo];
                    }
                    else if (!SeriesVm.Annotations[PlaneType].ContainsKey((uint)SelectedFrameNo))
                    {
                        annotations = new AnnotationList(PlaneType);
                        SeriesVm.Annotations[PlaneType].Add((uint)SelectedFrameNo, annotations);
                    }
                    else
                    {
                        annotations = SeriesVm.Annotations[PlaneType][(uint)SelectedFrameNo];
                    }

                    return annotations;
                }
            }

            public override bool HasAnnotation
            {
                get
                {
                    return SeriesVm.Annotations.HasAnnotations(PlaneType, (uint)SelectedFrameNo);
                }
            }

            public override bool ShowAnnotation
            {
                get
                {
                    return _ShowAnnotation;
                }
                set
                {
                    if (_ShowAnnotation == value) return;

                    _ShowAnnotation = value;
                    // Only a list that already exists for the current frame gets its Show flag;
                    // the field keeps the choice for this view.
                    if (HasAnnotation)
                    {
                        AnnotationList al = SeriesVm.Annotations[PlaneType][(uint)SelectedFrameNo];
                        al.Show = value;
                    }

                    RaisePropertyChanged(ImageViewModelBase.PropShowAnnotation);
                }
            }

            public override int SliceCount
            {
                get
                {
                    return mprImage.SliceCount;
                }
            }

            public override double PixelSpacing
            {
                get
                {
                    return _ImageInfo.PixelSpacing;
                }
            }

            /// <summary>
            /// No SliceViewModel is exposed for a reconstructed plane.
            /// </summary>
            public override SliceViewModel CurrentSliceVm
            {
                get { return null; }
            }

            public override bool ShowOverlay
            {
                get
                {
                    return showOverlay;
                }
                set
                {
                    if (value != showOverlay)
                    {
                        showOverlay = value;

                        RaisePropertyChanged(ImageViewModelBase.PropShowOverlay);
                    }
                }
            }

            public override IPalette SelectedPalette
            {
                get
                {
                    return display.Palette;
                }
                set
                {
                    if (display.Palette != value)
                    {
                        display.Palette = value;

                        UpdateImage();
                        RaisePropertyChanged(ImageViewModelBase.PropCurrentImage);
                    }
                }
            }

            /// <summary>
            /// Each plane view allows cine playback, while the outer MPR view reports false.
            /// </summary>
            public override bool EnableCineMode
            {
                get
                {
                    return true;
                }
            }

            public override bool Active
            {
                get { return _Acitve; }
                set
                {
                    if (_Acitve == value) return;

                    _Acitve = value;
                    RaisePropertyChanged(ImageViewModelBase.PropActive);
                }
            }

            public override void LoadDisplayStatus(XmlElement element)
            {

                // A null element leaves the state set up by the constructor unchanged.
                if (element == null)
                {
                    return;
                }

                // Order matters. The transformation is restored first, then the windowing setting,
                // which already rebuilds the image. A new display info built from the current one
                // then receives palette, WL, WW, UseDefault and inversion before the DisplayInfo
                // setter rebuilds the image again.
                Transformation = new ImageTransformation(element[ImageViewModelBase.PropTransformation]);

                SelectedWLWWSetting = new Model.WindowingSettingManager.WLWWSetting(element["Windowing"]);
                DcmDisplayInfo newDisplayInfo = new DcmDisplayInfo(this.DisplayInfo);
                string strPalette = XmlUtil.GetStringValue(element, "Palette", null);
                // The palette is looked up by the name SaveDisplayStatus wrote from its
                // Description. A missing or empty entry keeps the current palette.
                if (!string.IsNullOrEmpty(strPalette))
                {
                    newDisplayInfo.Palette = PaletteManager.Find(strPalette);
                }

                newDisplayInfo.WL = windowingSetting.WL;
                newDisplayInfo.WW = windowingSetting.WW;
                // Here UseDefault follows IsDefault directly, whatever IsUserSetting holds.
                newDisplayInfo.UseDefault = windowingSetting.IsDefault;
                newDisplayInfo.Invert = XmlUtil.GetBooleanValue(element, ImageViewModelBase.PropInvert, false);

                DisplayInfo = newDisplayInfo;
                // the overlay was made before the loaded display and transformation
                _Overlay = new OverlayTextViewModel(this, display, Transformation);
            }

            public override void SaveDisplayStatus(XmlWriter writer)
            {
                // The Type attribute carries the plane name. MprViewModel.LoadDisplayStatus parses
                // it back into a PlaneType to route this element to the matching plane view.
                writer.WriteStartElement("MPR");
                writer.WriteAttributeString("Type", mprImage.PlaneType.ToString());

                Transformation.Save(writer);
                SelectedWLWWSetting.Save(writer);

                // Written as bool text and read back with GetBooleanValue, which defaults to false
                // when the entry is missing.
                writer.WriteElementString(ImageViewModelBase.PropInvert, DisplayInfo.Invert.ToString());
              
                // No Palette element is written when none is set, so loading then keeps the
                // current palette.
                if (DisplayInfo.Palette != null)
                {
                    writer.WriteElementString("Palette", DisplayInfo.Palette.Description);
                }
                writer.WriteEndElement();
            }

            public override void UpdateOverlaySetting()
            {
                _Overlay.UpdateOverlaySetting();
            }

            public override void UpdateAnnotationSetting()
            {
                RaisePropertyChanged(ImageViewModelBase.PropCurrentAnnotation);
            }

            public override void RemoveCurrentSliceAnnotations()
            {
                // With the key removed, the next Annotations read registers a fresh empty list for
                // this frame.
                SeriesVm.Annotations[PlaneType].Remove((uint)SelectedFrameNo);
                RaisePropertyChanged(ImageViewModelBase.PropCurrentAnnotation);
            }

            public override void UpdateImageSetting()
            {
                UpdateImage();
                RaisePropertyChanged(ImageViewModelBase.PropCurrentImage);
            }

            public override void MoveFrame(int nFrame)
            {
                // Steps by nFrame and clamps to the slice range. At frame 98 of 100 slices, a step
                // of 5 gives 103, which is clamped to 99; a step of -120 gives 0.
                int neFrameNo = SelectedFrameNo + nFrame;
                if (neFrameNo >= SliceCount)
                {
                    neFrameNo = SliceCount - 1;
                }
                else if (neFrameNo < 0)
                {
                    neFrameNo = 0;
                }

                SelectedFrameNo = neFrameNo;
            }

            public override DelegateCommand ShowHeaderCommand
            {
                get { return _ShowHeaderCommand; }
            }

            public MprImageViewModel(DcmMPRImage mprImage, SeriesViewModel series)
            {
                // Order matters: mprImage must be assigned before SliceCount is read, and display
                // and Transformation must exist before the overlay is built from them.
                Transformation = new ImageTransformation();
                display = new DcmDisplayInfo(series.Series.DisplayInfo);

                _SeriesVm = series;
                this.mprImage = mprImage;
                // Starts on the middle slice, so 101 slices give frame 50. Setting the field
                // directly skips rendering until CurrentImage is first read.
                _SelectedFrameNo = SliceCount / 2;
                _PrevSelectedFrameNo = _SelectedFrameNo;
                _ImageInfo = new DcmImageInfo(mprImage);
                _Overlay = new OverlayTextViewModel(this, display, Transformation);

                // Frame numbers line up with SeriesVm.Slices only when the series' own plane
                // matches this plane. Only then does the command open the header dialog for the
                // current slice's file; other planes get a command that cannot execute.
                if (SeriesVm.Series.Plane == PlaneType)
                {
                    _ShowHeaderCommand = new DelegateCommand(() =>
                    {
                        DcmHeaderDlg dlg = new DcmHeaderDlg(SeriesVm.Slices[SelectedFrameNo].Slice.File);
                        dlg.ShowDialog();
                    }, () =>
                    {
                        return true;
                    });
                }
                else
                {
                    _ShowHeaderCommand = new DelegateCommand(() =>
                    {
                        throw new NotSupportedException("MPR ViewModel not support ShowHeaderCommand property");
                    }, () =>
                    {
                        return false;
                    });
                }
            }

            /// <summary>
            /// Disposes the reconstruction and drops the references to the overlay, series, display
            /// info, image info, bitmap and windowing setting.
            /// </summary>
            protected override void CleanUp()
            {
                _Overlay = null;
                _SeriesVm = null;
                display = null;
                if (mprImage != null)
                {
                    mprImage.Dispose();
                }
                mprImage = null;
                _ImageInfo = null;
                _CurrentBitmap = null;
                windowingSetting = null;
            }

            private void UpdateImage()
            {
                try
                {
                    // Cleared first, so a null plane leaves no stale bitmap and CurrentImage will
                    // retry later.
                    _CurrentBitmap = null;

                    DcmMprPlane plane = mprImage.GetPlane(DisplayInfo, SelectedFrameNo);
                    if (plane != null)
                    {
                        _CurrentBitmap = GetBitmapSource(plane.Image, DisplayInfo, Transformation);
                        _CurrentSliceLocation = plane.SliceLoacation;
                        // Same plane test as the header command: only a matching plane has a
                        // source slice to show in the overlay.
                        if (SeriesVm.Series.Plane == PlaneType)
                        {
                            Overlay.Slice = SeriesVm.Slices[SelectedFrameNo];
                        }
                        else
                        {
                            Overlay.Slice = null;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any rendering failure shows the application's error bitmap and is logged
                    // with the plane name instead of being thrown to the caller.
                    _CurrentBitmap = App.ErrorBitmap;
                    App.Logger.ErrorException(String.Format(" MprViewModel {0}: UpdateImage ", 
                        PlaneType.ToString()), exception);
                }
            }

            /// <summary>
            /// Taken from the reconstruction, so it stays fixed for the life of the view.
            /// </summary>
            public PlaneType PlaneType
            {
                get
                {
                    return mprImage.PlaneType;
                }
            }
        }

        /// <summary>
        /// Layout choices for the MPR view; the selected one is saved and restored by name.
        /// </summary>
        public enum LayoutType
        {
            AxialView, CoronalView, SaggitalView, MprView01, MprView02, MprView03
        }

        /// <summary>
        /// The plane whose values the shared getters report: overlay, offset, display info, palette
        /// and annotations. It starts as axial and switches to whichever child last reported a
        /// WLWW, scale or annotation-visibility value that differed from the cache.
        /// </summary>
        private ImageViewModelBase _CurrentViewModel;
        /// <summary>
        /// Kept in a field so the same delegate can be removed from each child in CleanUp.
        /// </summary>
        private PropertyChangedEventHandler VmPropertyChangeHandler;
        /// <summary>
        /// Position of each plane as a fraction of its slice range: 0 is the first slice, 1 the
        /// last and 0.5 the middle.
        /// </summary>
        private double _AxialPostionValue = 0.5d;
        private double _CoronalPostionValue = 0.5d;
        private double _SaggitalPostionValue = 0.5d;
        /// <summary>
        /// Cached scale. It is updated only from the children's PropScale notices, not by the Scale
        /// setter.
        /// </summary>
        private double _Scale = 1.0d;

        private Model.WindowingSettingManager.WLWWSetting windowingSetting = new Model.WindowingSettingManager.WLWWSetting();
        /// <summary>
        /// Holds the axial, sagittal and coronal views created in the constructor; every fan-out
        /// loop walks this map.
        /// </summary>
        private Dictionary<PlaneType, ImageViewModelBase> _ViewModelBaseMap = new Dictionary<PlaneType, ImageViewModelBase>();
        private SeriesViewModel _SeriesVm;
        private LayoutType _CurrentLayout = LayoutType.MprView01;
        private bool _ShowAnnotation = true;

        public MprViewModel(SeriesViewModel series, XmlElement displayState)
        {
            _SeriesVm = series;
            VmPropertyChangeHandler = new PropertyChangedEventHandler(vm_PropertyChanged);

            // Each plane gets its own reconstruction of the same series, and all three share the
            // series view model for annotations and slices.
            _ViewModelBaseMap[PlaneType.Axial] = new MprImageViewModel(new DcmMPRImage(PlaneType.Axial, _SeriesVm.Series), SeriesVm);
            _ViewModelBaseMap[PlaneType.Sagittal] = new MprImageViewModel(new DcmMPRImage(PlaneType.Sagittal, _SeriesVm.Series), SeriesVm);
            _ViewModelBaseMap[PlaneType.Coronal] = new MprImageViewModel(new DcmMPRImage(PlaneType.Coronal, _SeriesVm.Series), SeriesVm);

            // Axial is the first current view. The cached windowing and scale are read from it
            // after the handlers are attached.
            _CurrentViewModel = _ViewModelBaseMap[PlaneType.Axial];
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.PropertyChanged += VmPropertyChangeHandler;
            }

            windowingSetting = new Model.WindowingSettingManager.WLWWSetting(_CurrentViewModel.SelectedWLWWSetting);
            _Scale = _CurrentViewModel.Scale;

            // Passes -1 as the scale to every plane view, then announces a transformation change.
            FillViewportCommand = new DelegateCommand(() =>
            {
                this.Scale = -1d;
                RaisePropertyChanged(PropTransformation);
            });

            // State is loaded last, so the children and their handlers already exist and their
            // notices update the caches.
            if (displayState != null) LoadDisplayStatus(displayState);
        }

        /// <summary>
        /// Keeps the outer view in step with its children. A child that reports a WLWW, scale or
        /// annotation-visibility value differing from the cache becomes the current view, and the
        /// cache is refreshed. Frame changes are turned back into position fractions.
        /// </summary>
        private void vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ImageViewModelBase vm = sender as ImageViewModelBase;

            if (e.PropertyName == ImageViewModelBase.PropWLWW)
            {
                if (this.windowingSetting != vm.SelectedWLWWSetting)
                {
                    _CurrentViewModel = vm;
                    this.windowingSetting = new Model.WindowingSettingManager.WLWWSetting(vm.SelectedWLWWSetting);
                    RaisePropertyChanged(ImageViewModelBase.PropWLWW);
                }
            }
            else if (e.PropertyName == ImageViewModelBase.PropScale)
            {
                // The Scale setter pushes one value to all three children. The first child to
                // report it differs from _Scale, so the cache updates and one PropScale notice is
                // raised; the other two then match and raise nothing.
                if (_Scale != vm.Scale)
                {
                    _CurrentViewModel = vm;
                    _Scale = vm.Scale;
                    RaisePropertyChanged(ImageViewModelBase.PropScale);
                }
            }
            else if (e.PropertyName == ImageViewModelBase.PropSelectedFrameNo)
            {
                if (sender == AxialViewModel)
                {
                    // Converts the frame into a fraction: frame 30 of 101 slices gives 30/100 =
                    // 0.3. The guard compares the frame with the one the stored position maps to.
                    // With position 0.5 that is (int)(100*0.5) = 50, so 30 differs and the
                    // position becomes 0.3. That setter maps back to frame 30 and does not set the
                    // frame again, which ends the round trip.
                    double value = (double)AxialViewModel.SelectedFrameNo / (AxialViewModel.SliceCount - 1.0d);

                    if (AxialViewModel.SelectedFrameNo != (int)((AxialViewModel.SliceCount - 1) * AxialPostionValue))
                    {
                        AxialPostionValue = value;
                    }
                }
                else if (sender == CoronalViewModel)
                {
                    // Same conversion and loop guard as the axial branch.
                    double value = (double)CoronalViewModel.SelectedFrameNo / (CoronalViewModel.SliceCount - 1.0d);

                    if (CoronalViewModel.SelectedFrameNo != (int)((CoronalViewModel.SliceCount - 1) * CoronalPostionValue))
                    {
                        CoronalPostionValue = value;
                    }
                }
                else if (sender == SaggitalViewModel)
                {
                    double value = (double)SaggitalViewModel.SelectedFrameNo / (SaggitalViewModel.SliceCount - 1.0d);

                    if (SaggitalViewModel.SelectedFrameNo != (int)((SaggitalViewModel.SliceCount - 1) * SaggitalPostionValue))
                    {
                        SaggitalPostionValue = value;
                    }
                }
            }
            else if (e.PropertyName == ImageViewModelBase.PropShowAnnotation)
            {
                // Going through the ShowAnnotation setter pushes the value to all children. Their
                // echoes then match _ShowAnnotation and stop there.
                if (_ShowAnnotation != vm.ShowAnnotation)
                {
                    _CurrentViewModel = vm;
                    this.ShowAnnotation = _CurrentViewModel.ShowAnnotation;
                }
            }
        }
        protected override void CleanUp()
        {
            // Detaches the shared handler and disposes each child, then empties the map.
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.PropertyChanged -= VmPropertyChangeHandler;
                pair.Value.Dispose();
            }

            _ViewModelBaseMap.Clear();
        }

        /// <summary>
        /// Read from the current view; the setter writes all three planes and raises one notice
        /// itself.
        /// </summary>
        public override bool ShowOverlay
        {
            get
            {
                return _CurrentViewModel.ShowOverlay;
            }
            set
            {
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    pair.Value.ShowOverlay = value;
                }

                this.RaisePropertyChanged(PropShowOverlay);
            }
        }

        /// <summary>
        /// There is no single slice count or frame across three planes, so these members throw.
        /// Per-plane frames are reached through the plane views and the position fractions.
        /// </summary>
        public override int SliceCount
        {
            get
            {
                throw new NotSupportedException("MPR ViewModel not support SliceCount property");
            }
        }

        public override SeriesViewModel SeriesVm
        {
            get { return _SeriesVm; }
        }

        public override bool InvertImage
        {
            get
            {
                // Reads the axial view; the setter always writes the same value to all three
                // planes.
                return AxialViewModel.InvertImage;
            }
            set
            {
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    pair.Value.InvertImage = value;
                }
                RaisePropertyChanged("InvertImage");
            }
        }

        public override Model.WindowingSettingManager.WLWWSetting SelectedWLWWSetting
        {
            get
            {
                return windowingSetting;
            }
            set
            {
                // Stores a new setting built from value and pushes value to each plane. Each child
                // that changes raises PropWLWW, which vm_PropertyChanged handles.
                windowingSetting = new Model.WindowingSettingManager.WLWWSetting(value);
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    pair.Value.SelectedWLWWSetting = value;
                }
            }
        }

        public override int SelectedFrameNo
        {
            get
            {
                throw new NotSupportedException("MPR ViewModel not support SliceCount property");
            }
            set
            {
                throw new NotSupportedException("MPR ViewModel not support SliceCount property");
            }
        }

        public override int PrevSelectedFrameNo
        {
            get
            {
                throw new NotSupportedException("MprViewModel not support PrevSelectedFrameNo property");
            }
        }

        public override bool EnbableSync
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotSupportedException("MprViewModel not support EnbableSync property");
            }
        }

        public override bool Sync
        {
            get
            {
                throw new NotSupportedException("MprViewModel not support Sync property");
            }
            set
            {
                throw new NotSupportedException("MprViewModel not support Sync property");
            }
        }

        public override double CurrentSliceLocation
        {
            get { throw new NotSupportedException("MprViewModel not support CurrentSliceLocation property"); }
        }

        public override double Scale
        {
            get
            {
                return _Scale;
            }
            set
            {
                // Does not touch _Scale or raise a notice here; the children's PropScale notices
                // update the cache through vm_PropertyChanged.
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    pair.Value.Scale = value;
                }
            }
        }

        public override OverlayTextViewModel Overlay
        {
            get { return _CurrentViewModel.Overlay; }
        }

        public override double PixelSpacing
        {
            get
            {
                return _CurrentViewModel.PixelSpacing;
            }
        }

        public override Point Offset
        {
            get
            {
                return _CurrentViewModel.Offset;
            }
            set
            {
                // Offset and DisplayInfo go only to the current view, not to all planes.
                this._CurrentViewModel.Offset = value;
            }
        }

        public override DcmImageInfo ImageInfo
        {
            get
            {
                return _CurrentViewModel.ImageInfo;
            }
        }

        public override AnnotationList Annotations
        {
            get
            {
                return _CurrentViewModel.Annotations;
            }
        }

        public override bool HasAnnotation
        {
            get
            {
                return _CurrentViewModel.HasAnnotation;
            }
        }

        public override bool ShowAnnotation
        {
            get
            {
                return _ShowAnnotation;
            }
            set
            {
                if (_ShowAnnotation == value) return;
                _ShowAnnotation = value;
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    pair.Value.ShowAnnotation = value;
                }

                RaisePropertyChanged(PropShowAnnotation);
            }
        }

        public override DcmDisplayInfo DisplayInfo
        {
            get
            {
                return this._CurrentViewModel.DisplayInfo;
            }
            set
            {
                this._CurrentViewModel.DisplayInfo = value;
            }
        }

        public override SliceViewModel CurrentSliceVm
        {
            get { return null; }
        }

        public override BitmapSource CurrentImage
        {
            // There is no composite image; each plane view supplies its own bitmap.
            get { return null; }
        }

        public override IPalette SelectedPalette
        {
            get
            {
                return this._CurrentViewModel.SelectedPalette;
            }
            set
            {
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    pair.Value.SelectedPalette = value;
                }
            }
        }

        public override bool EnableCineMode
        {
            get
            {
                return false;
            }
        }

        public override bool Active
        {
            get
            {
                // True when any plane is active; assigning has no effect.
                foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
                {
                    if (pair.Value.Active) return true;
                }

                return false;
            }
            set
            {
            }
        }

        public override void LoadDisplayStatus(XmlElement element)
        {
            // Expects a Planes element whose children are elements with a Type attribute that
            // names a PlaneType. Missing positions default to 0.5 and a missing layout to
            // MprView01, and Enum.Parse throws on an unknown name. Positions are applied before
            // the planes load, and each position setter moves the matching child's frame: 0.25 on
            // 101 axial slices selects frame 25.
            AxialPostionValue = XmlUtil.GetDoubleValue(element, "AxialPostionValue", 0.5);
            CoronalPostionValue = XmlUtil.GetDoubleValue(element, "CoronalPostionValue", 0.5);
            SaggitalPostionValue = XmlUtil.GetDoubleValue(element, "SaggitalPostionValue", 0.5);
            CurrentLayout = (LayoutType)Enum.Parse(typeof(LayoutType), XmlUtil.GetStringValue(element, "Layout", LayoutType.MprView01.ToString()));

            XmlElement PlanesElemnt = element["Planes"];
            foreach (XmlNode node in PlanesElemnt.ChildNodes)
            {
                XmlElement planeView = node as XmlElement;
                XmlAttribute att = planeView.GetAttributeNode("Type");
                PlaneType plane = (PlaneType)Enum.Parse(typeof(PlaneType), att.Value);
                // Each plane element is routed through the indexer to that plane's own
                // LoadDisplayStatus.
                this[plane].LoadDisplayStatus(planeView);
            }
        }

        public override void SaveDisplayStatus(XmlWriter writer)
        {
            // Mirrors LoadDisplayStatus: a View element typed MPR, three position values, the
            // layout name, then a Planes element holding one MPR element per plane.
            writer.WriteStartElement("View");
            writer.WriteAttributeString("Type", SeriesViewModel.DcmViewType.MPR.ToString());

            writer.WriteElementString("AxialPostionValue", this.AxialPostionValue.ToString());
            writer.WriteElementString("CoronalPostionValue", this.CoronalPostionValue.ToString());
            writer.WriteElementString("SaggitalPostionValue", this.SaggitalPostionValue.ToString());
            writer.WriteElementString("Layout", CurrentLayout.ToString());

            writer.WriteStartElement("Planes");
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.SaveDisplayStatus(writer);
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void UpdateOverlaySetting()
        {
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.UpdateOverlaySetting();
            }
        }

        public override void UpdateAnnotationSetting()
        {
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.UpdateAnnotationSetting();
            }
        }

        public override void UpdateImageSetting()
        {
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.UpdateImageSetting();
            }
        }

        public override void RemoveCurrentSliceAnnotations()
        {
            // Clears annotations at each plane's own current frame.
            foreach (KeyValuePair<PlaneType, ImageViewModelBase> pair in _ViewModelBaseMap)
            {
                pair.Value.RemoveCurrentSliceAnnotations();
            }
        }

        public override void MoveFrame(int nFrame)
        {
            throw new NotSupportedException("MprVireModel not support MoveFrame method");
        }

        public override DelegateCommand ShowHeaderCommand
        {
            get
            {
                throw new NotSupportedException("MPR ViewModel not support ShowHeaderCommand command");
            }
        }

        public ImageViewModelBase AxialViewModel
        {
            get
            {
                return _ViewModelBaseMap[PlaneType.Axial];
            }
        }

        public ImageViewModelBase CoronalViewModel
        {
            get
            {
                return _ViewModelBaseMap[PlaneType.Coronal];
            }
        }

        public ImageViewModelBase SaggitalViewModel
        {
            get
            {
                return _ViewModelBaseMap[PlaneType.Sagittal];
            }
        }

        /// <summary>
        /// Used by LoadDisplayStatus to route saved plane state. A plane type missing from the map
        /// throws KeyNotFoundException, as the dictionary does.
        /// </summary>
        public ImageViewModelBase this[PlaneType plane]
        {
            get
            {
                return _ViewModelBaseMap[plane];
            }
        }

        public LayoutType CurrentLayout
        {
            get
            {
                return _CurrentLayout;
            }
            set
            {
                if (_CurrentLayout == value) return;

                _CurrentLayout = value;
                RaisePropertyChanged("CurrentLayout");
            }
        }


        public DelegateCommand FillViewportCommand
        {
            get;
            set;
        }

        public double AxialPostionValue
        {
            get
            {
                return _AxialPostionValue;
            }
            set
            {
                if (_AxialPostionValue == value) return;

                _AxialPostionValue = value;
                // Maps the fraction onto the slice range with truncation. 0.5 on 101 slices gives
                // (int)(100*0.5) = 50, and 1.0 gives the last slice, 100. The frame is set only
                // when it differs, which avoids a redundant frame notice.
                int newFrameNo = (int)((AxialViewModel.SliceCount - 1) * value);
                if (AxialViewModel.SelectedFrameNo != newFrameNo) AxialViewModel.SelectedFrameNo = newFrameNo;
                RaisePropertyChanged("AxialPostionValue");
            }
        }

        public double CoronalPostionValue
        {
            get
            {
                return _CoronalPostionValue;
            }
            set
            {
                if (_CoronalPostionValue == value) return;

                _CoronalPostionValue = value;
                // There is no frame check here, but the child's setter already returns early when
                // the frame is unchanged.
                CoronalViewModel.SelectedFrameNo = (int)((CoronalViewModel.SliceCount - 1) * value);
                RaisePropertyChanged("CoronalPostionValue");
            }
        }

        public double SaggitalPostionValue
        {
            get
            {
                return _SaggitalPostionValue;
            }
            set
            {
                if (_SaggitalPostionValue == value) return;

                _SaggitalPostionValue = value;
                // Same mapping as CoronalPostionValue: 0.3 on 51 slices gives (int)(50*0.3) = 15.
                SaggitalViewModel.SelectedFrameNo = (int)((SaggitalViewModel.SliceCount - 1) * value);
                RaisePropertyChanged("SaggitalPostionValue");
            }
        }
    }
}
