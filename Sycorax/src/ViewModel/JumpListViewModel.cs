/*
 * Lists the frames of a series that carry annotations on its current plane, so the user can jump
 * to one or clear annotations. UpdateImage rebuilds the item list from the series' annotation map.
 * Each item reports selection back to the parent, which exposes the chosen frame number for
 * binding. Removing annotations, for all frames at once or for one frame, always ends with a
 * rebuild so cleared frames leave the list.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using Themisto.Data;
using Sycorax.Dialogs;
using Sycorax.Common;
using System.Windows.Media.Imaging;
using System.Windows;

namespace Sycorax.ViewModel
{
    public class JumpListViewModel : ViewModelBase
    {
        private JumpListItemViewModel selectedFrame;
        private SeriesViewModel seriesVM = null;

        public bool IsSelected
        {
            get
            {
                // A frame counts as selected once any item has reported itself;
                // SelectedFrameChange(null) clears it.
                return (this.selectedFrame == null) ? false : true;
            }
        }

        public void SelectedFrameChange(JumpListItemViewModel vm)
        {
            this.selectedFrame = vm;
            RaisePropertyChanged("SelectedFrameNo");
            RaisePropertyChanged("IsSelected");
        }

        public int SelectedFrameNo
        {
            get
            {
                // -1 stands for no selected frame.
                if (this.selectedFrame == null)
                    return -1;

                return (int)this.selectedFrame.FrameNo;
            }
        }

        public int FrameCount
        {
            get
            {
                // Counts annotated frames in the list, not all frames of the series.
                return this.Images.Count;
            }
        }

        public int ColumCounts
        {
            get
            {
                // A constant five, whatever the number of listed frames.
                return 5;
            }
        }

        private ObservableCollection<JumpListItemViewModel> _Images = new ObservableCollection<JumpListItemViewModel>();
        public ObservableCollection<JumpListItemViewModel> Images
        {
            get
            {
                return this._Images;
            }
        }

        public DelegateCommand RemoveAll
        {
            get
            {
                // A new command is built on every read. After an OK it clears the annotations of
                // every listed frame, rebuilds the list and clears the selection; any other answer
                // leaves annotations untouched.
                return new DelegateCommand(() =>
                {
                    MessageBoxResult result = Util.QuestionMessage(LocalResource.Resource.MSG_CONFIRM_REMOVEALL_ANNOTATION);
                    if (result != MessageBoxResult.OK)
                    {
                        return;
                    }

                    foreach (var item in this.Images)
                    {
                        item.Annotations.RemoveAll();
                    }
                    this.UpdateImage();
                    this.SelectedFrameChange(null);
                });
            }
        }

        public JumpListViewModel(SeriesViewModel seriesVM)
        {
            this.seriesVM = seriesVM;
            UpdateImage();
        }

        public void UpdateImage()
        {
            // Rebuilds from scratch. The current plane's annotation map is keyed by frame number,
            // and only entries that still hold annotations become items, each paired with the
            // slice at that index. For example, entries for frames 2, 4 and 7 where frame 4 has
            // none give two items, 2 and 7.
            this.Images.Clear();

            var annos = this.seriesVM.Annotations[this.seriesVM.Series.Plane];

            foreach (var item in annos)
            {
                if (item.Value.HasAnnotation)
                {
                    this.Images.Add(new JumpListItemViewModel(this, item.Key, this.seriesVM.Series[(int)item.Key], item.Value));
                }
            }

            // FrameCount is derived from Images, so it is raised after the rebuild.
            RaisePropertyChanged("FrameCount");
        }

        /// <summary>
        /// One annotated frame: its frame number, the slice it shows and that frame's annotation
        /// list.
        /// </summary>
        public class JumpListItemViewModel : ViewModelBase
        {
            private bool _IsSelected = false;
            private BitmapSource _Image = null;

            private DcmSeries.DcmSlice slice;
            private JumpListViewModel parent;

            public AnnotationList Annotations { get; private set; }

            public uint FrameNo { get; private set; }

            public bool IsSelected
            {
                get
                {
                    return _IsSelected;
                }
                set
                {
                    _IsSelected = value;
                    // Selecting reports this item to the parent as the selected frame, and
                    // deselecting the parent's current item clears it, before the item's own
                    // notification.
                    if (value)
                        this.parent.SelectedFrameChange(this);
                    else if (this.parent.selectedFrame == this)
                        this.parent.SelectedFrameChange(null);

                    RaisePropertyChanged("IsSelected");
                }
            }

            public BitmapSource Image
            {
                get
                {
                    // The bitmap is converted from the slice on first read and cached for later
                    // reads.
                    if (_Image == null)
                    {
                        _Image = ImageViewModelBase.GetBitmapSource(this.slice.Image);
                    }
                    return this._Image;
                }
            }

            public DelegateCommand RemoveAll
            {
                get
                {
                    return new DelegateCommand(() =>
                    {
                        // Clears this frame's annotations without asking, then has the parent
                        // rebuild, so the frame leaves the list once it holds no annotations.
                        this.Annotations.RemoveAll();
                        this.parent.UpdateImage();
                    });
                }
            }

            public DelegateCommand ShowHeaderCommand
            {
                get
                {
                    return new DelegateCommand(() =>
                        {
                            // Opens a modal header dialog for the file behind this slice.
                            DcmHeaderDlg dlg = new DcmHeaderDlg(this.slice.File);
                            dlg.ShowDialog();
                        });
                }
            }

            public JumpListItemViewModel(JumpListViewModel parent, uint frameNo, DcmSeries.DcmSlice slice, AnnotationList annotations)
            {
                this.Annotations = annotations;
                this.FrameNo = frameNo;
                this.slice = slice;
                this.parent = parent;
            }
        }
    }
}
