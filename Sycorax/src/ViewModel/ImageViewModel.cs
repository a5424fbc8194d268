/*
 * Presents one frame of a DICOM series as a bitmap and keeps the view state around it: frame
 * number, window level and width, palette, inversion, zoom, pan, rotation and flips, and per-frame
 * annotations. Setters that change what is drawn update the display settings or the
 * transformation, rebuild the cached bitmap through UpdateImage, and then raise a change so
 * bindings reread CurrentImage. The overlay text view model is handed these same display and
 * transformation objects, and it is recreated whenever saved state is loaded. View state is
 * written to XML and read back from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;

using Themisto.Imaging;
using Themisto.Data;
using Themisto.Imaging.Palette;

using Sycorax.Common;
using Sycorax.Dialogs;
using Sycorax.Model;

namespace Sycorax.ViewModel
{
	public class ImageViewModel : ImageViewModelBase
	{
		#region Field

		/// <summary>
		/// Only stored and reported here; starts out visible.
		/// </summary>
		private bool showOverlay = true;
		private double?[] pixelSpacing = new double?[2];
		private WindowingSettingManager.WLWWSetting windowingSetting =
			new WindowingSettingManager.WLWWSetting();
		/// <summary>
		/// Built from the series' display settings in the constructor; the overlay is handed this
		/// same object.
		/// </summary>
		private DcmDisplayInfo display;
		private int selectedFrame = 0;
		private SeriesViewModel _SeriesVm;
		private OverlayTextViewModel _Overlay;
		private BitmapSource currentBitmap = null;
		private bool _EnbableSync = true;
		private bool _ShowAnnotation = true;
		private DelegateCommand _ShowHeaderCommand;
		/// <summary>
		/// Frame shown before the last accepted change of SelectedFrameNo.
		/// </summary>
		private int _PrevSelectedFrameNo;
		private bool _Acitve;
		#endregion

		#region Property

		public override BitmapSource CurrentImage
		{
			get
			{
				// Built on first read; after that the setters that call UpdateImage rebuild it
				// eagerly.
				if (currentBitmap == null)
					UpdateImage();
				return currentBitmap;
			}
		}

		private DcmSeries.DcmSlice CurrentSlice
		{
			// Indexes the series by frame number, the same index CurrentSliceVm uses into Slices.
			get { return SeriesVm.Series[SelectedFrameNo]; }
		}

		public override double CurrentSliceLocation
		{
			get
			{
				// DICOM Slice Location (0020,1041); a missing or empty element gives 0.
				DataElement sliceLocation = this.CurrentSlice[0x0020, 0x1041];
				if (sliceLocation == null || !sliceLocation.HasValue)
					return 0;
				else
					return sliceLocation.GetDouble();
			}
		}


		public override IPalette SelectedPalette
		{
			get { return display.Palette; }
			set
			{
				// Assigning the same palette object again does nothing.
				if (display.Palette != value)
				{
					display.Palette = value;
					UpdateImage();
					RaisePropertyChanged(PropCurrentImage);
				}
			}
		}


		public override WindowingSettingManager.WLWWSetting SelectedWLWWSetting
		{
			get { return windowingSetting; }
			set
			{
				// An equal setting is ignored, so no rebuild or notification happens.
				if (value.Equal(windowingSetting))
					return;

				// A user setting always turns off the default window; otherwise the setting's own
				// IsDefault flag decides.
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
				// The stored setting is a new object built from value.
				windowingSetting = new WindowingSettingManager.WLWWSetting(value);
				UpdateImage();
				// The overlay is handed the display object again after the change.
				Overlay.DisplayInfo = this.display;
				RaisePropertyChanged(PropWLWW);
				RaisePropertyChanged(PropCurrentImage);
			}
		}

		public bool IsGrayscale
		{
			get { return CurrentSlice.Image.ImageInfo.IsGrayscale; }
		}

		public override bool InvertImage
		{
			get { return this.display.Invert; }
			set
			{
				if (display.Invert == value)
					return;
				display.Invert = value;
				UpdateImage();
				RaisePropertyChanged(PropCurrentImage);
			}
		}

		public override int SelectedFrameNo
		{
			get { return selectedFrame; }
			set
			{
				if (selectedFrame != value)
				{				
					// Out-of-range values are dropped silently: with 10 slices, 10 or -1 leaves
					// the frame unchanged and raises nothing.
					if (value < 0 || value >= SliceCount)
						return;
					_PrevSelectedFrameNo = selectedFrame;
					selectedFrame = value;
					// The overlay must already exist; the constructor creates it before it sets
					// the frame.
					Overlay.Slice = SeriesVm.Slices[selectedFrame];

					UpdateImage();
					RaisePropertyChanged(PropSelectedFrameNo);
					RaisePropertyChanged(ImageViewModel.PropCurrentImage);
				}
			}
		}

		public override int PrevSelectedFrameNo
		{
			get { return _PrevSelectedFrameNo; }
		}

		public override bool EnbableSync
		{
			get
			{
				return _EnbableSync;
			}
			set
			{
				if (this._EnbableSync == value)
					return;
				this._EnbableSync = value;
				RaisePropertyChanged(PropEnbableSync);
			}
		}

		public override bool Sync
		{
			// Membership in SeriesSyncManager is the state; no field holds it.
			get { return SeriesSyncManager.IsTarget(this); }
			set
			{
				// There is no equality check: every assignment updates the manager, notifies, asks
				// the main view model to recheck sync flags and passes the value to the series
				// view model.
				if (value)
					SeriesSyncManager.Add(this);
				else
					SeriesSyncManager.Remove(this);
				RaisePropertyChanged(PropSync);
				App.MainVM.CheckSyncFlagState();
				SeriesVm.Sync = value;
			}
		}

		public override double Scale
		{
			get
			{
				return this.Transformation.Scale;
			}
			set
			{
				if (Transformation.Scale != value)
				{
					Transformation.Scale = value;
					Overlay.Transform = Transformation;
					RaisePropertyChanged(PropTransformation);
					RaisePropertyChanged(PropScale);
				}
				// Annotations get the value on every assignment, even when Scale is unchanged, but
				// only if the frame has annotations.
				if (HasAnnotation)
					Annotations.Scale = value;
			}
		}

		public override Point Offset
		{
			get
			{
				return this.Transformation.Position;
			}
			set
			{
				if (this.Transformation.Position.X != value.X || this.Transformation.Position.Y != value.Y)
				{
					this.Transformation.Position = value;
					RaisePropertyChanged(PropTransformation);
					RaisePropertyChanged(PropOffset);
				}
			}
		}

		public override bool ShowOverlay
		{
			get { return showOverlay; }
			set
			{
				if (value != showOverlay)
				{
					showOverlay = value;
					RaisePropertyChanged(PropShowOverlay);
				}
			}
		}

		public override DcmDisplayInfo DisplayInfo
		{
			get { return this.display; }
			set
			{
				// There is no equality check; any assignment hands the object to the overlay and
				// rebuilds the image.
				display = value;
				Overlay.DisplayInfo = value;
				UpdateImage();
				RaisePropertyChanged(PropCurrentImage);
			}
		}

		public override OverlayTextViewModel Overlay
		{
			get { return _Overlay; }
		}

		public override DcmImageInfo ImageInfo
		{
			get { return this.CurrentSlice.Image.ImageInfo; }
		}

		public override AnnotationList Annotations
		{
			get
			{
				// Reading this can add an entry: if the current plane has no entry for the frame,
				// an empty list is created and stored under the frame number.
				AnnotationList annotation = null;
				if (HasAnnotation)
					annotation = SeriesVm.Annotations[SeriesVm.Series.Plane][(uint)SelectedFrameNo];
				else if (!SeriesVm.Annotations[SeriesVm.Series.Plane].ContainsKey((uint)SelectedFrameNo))
				 {					
					 annotation = new AnnotationList(SeriesVm.Series.Plane);
					SeriesVm.Annotations[SeriesVm.Series.Plane].Add((uint)SelectedFrameNo, annotation);
				}
				else
					annotation = SeriesVm.Annotations[SeriesVm.Series.Plane][(uint)SelectedFrameNo];
				return annotation;
			}
		}

		public override bool HasAnnotation
		{
			get { return SeriesVm.Annotations.HasAnnotations(SeriesVm.Series.Plane, (uint)SelectedFrameNo); }
		}

		public override bool ShowAnnotation
		{
			get
			{
				return _ShowAnnotation;
			}
			set
			{
				if (this._ShowAnnotation == value)
					return;
				this._ShowAnnotation = value;
				// Only the current frame's list receives the flag; the lists of other frames keep
				// their own Show value.
				if(HasAnnotation)
				{
					AnnotationList list = SeriesVm.Annotations[SeriesVm.Series.Plane][(uint)SelectedFrameNo];
					list.Show = value;
				}
				RaisePropertyChanged(PropShowAnnotation);
			}
		}

		public override double PixelSpacing
		{
			// Goes through CurrentSliceVm, which is null when the series has no slices.
			get { return this.CurrentSliceVm.Image.ImageInfo.PixelSpacing; }
		}

		public override SeriesViewModel SeriesVm
		{
			get { return _SeriesVm; }
		}

		public override int SliceCount
		{
			get { return SeriesVm.Slices.Count;  }
		}

		public override SliceViewModel CurrentSliceVm
		{
			get
			{
				// An empty series yields null instead of an index error.
				if (!SeriesVm.Slices.Any()) 
					return null;
				return SeriesVm.Slices[selectedFrame];
			}
		}

		public override bool Active
		{
			get
			{
				return this._Acitve;
			}
			set
			{
				if (this._Acitve == value)
					return;
				_Acitve = value;
				RaisePropertyChanged(PropActive);
			}
		}

		public override bool EnableCineMode
		{
			get
			{
				// Cine needs at least two slices.
				return (SliceCount > 1);
			}
		}

		#endregion

		#region Constructor

		public ImageViewModel(SeriesViewModel series, XmlElement displayState, int selectedFrame = 0)
		{
			// Order matters: the overlay needs the transformation and display, and the
			// SelectedFrameNo setter needs the overlay.
			Transformation = new ImageTransformation();
			display = new DcmDisplayInfo(series.Series.DisplayInfo);
			_SeriesVm = series;
			_Overlay = new OverlayTextViewModel(this, display, Transformation);
			// The field starts at 0, so passing 0 changes nothing here; any other in-range frame
			// updates the overlay slice and the image.
			SelectedFrameNo = selectedFrame;
			// No earlier frame exists yet, so the previous frame starts as the requested one.
			this._PrevSelectedFrameNo = selectedFrame;
			CreateCommand();
			// With saved state, this replaces the transformation and the overlay built above.
			LoadDisplayStatus(displayState);
		}

		#endregion

		#region Public Method

		protected override void CleanUp()
		{
			// After this, the members that read display, SeriesVm or Overlay fail, so the instance
			// is finished; it is also dropped from synchronization.
			this.display = null;
			this._SeriesVm = null;
			this._Overlay = null;
			SeriesSyncManager.Remove(this);
		}


 		public override void RemoveCurrentSliceAnnotations()
		{
			// Removes the whole list for the current plane and frame; a later read of Annotations
			// creates a fresh empty one.
			SeriesVm.Annotations[SeriesVm.Series.Plane].Remove((uint)SelectedFrameNo);
			RaisePropertyChanged(PropCurrentAnnotation);
		}

		public override void MoveFrame(int nFrame)
		{
			// Clamps to the series: with 10 slices at frame 8, MoveFrame(5) gives 13 and stops at
			// 9; at frame 2, MoveFrame(-5) gives -3 and stops at 0.
			int newFrameNo = SelectedFrameNo + nFrame;

			if (newFrameNo >= SliceCount)
				newFrameNo = SliceCount - 1;
			else if (newFrameNo < 0)
				newFrameNo = 0;

			SelectedFrameNo = newFrameNo;
		}

		#region settings

		public override void LoadDisplayStatus(XmlElement element)
		{
			// Null means no saved state, and the current settings stay.
			if (element == null)
				return;

			// the setter keeps the frame within the series and moves the overlay's slice with it
			this.SelectedFrameNo = XmlUtil.GetIntValue(element, PropSelectedFrameNo, SelectedFrameNo);
			this.Transformation = new ImageTransformation(element[PropTransformation]);
			// Reads the child element named Windowing.
			this.windowingSetting = new WindowingSettingManager.WLWWSetting(element["Windowing"]);
			string paletteName = XmlUtil.GetStringValue(element, "Palette", null);
			// A missing or empty palette name keeps the current palette.
			if (!string.IsNullOrEmpty(paletteName))
				this.DisplayInfo.Palette = PaletteManager.Find(paletteName);
			// Invert falls back to false when absent, so a saved state without it turns inversion
			// off.
			this.DisplayInfo.Invert = XmlUtil.GetBooleanValue(element, PropInvert, false);
			this.DisplayInfo.WL = windowingSetting.WL;
			this.DisplayInfo.WW = windowingSetting.WW;
			// UseDefault is taken from the loaded setting's IsDefault flag.
			this.DisplayInfo.UseDefault = windowingSetting.IsDefault;
			// the overlay was made before the loaded frame and transformation
			this._Overlay = new OverlayTextViewModel(this, this.display, this.Transformation);
			// the image was made before the loaded display and transformation
			UpdateImageSetting();
		}

		public override void SaveDisplayStatus(XmlWriter writer)
		{
			// Writes the frame, invert flag and palette name that LoadDisplayStatus reads; the
			// transformation and windowing are written by their own Save methods.
			writer.WriteStartElement("View");
			writer.WriteAttributeString("Type", SeriesViewModel.DcmViewType.Image.ToString());
			writer.WriteElementString(PropSelectedFrameNo, this.SelectedFrameNo.ToString());
			this.Transformation.Save(writer);
			this.SelectedWLWWSetting.Save(writer);
			writer.WriteElementString(PropInvert, this.DisplayInfo.Invert.ToString());
			if (this.DisplayInfo.Palette != null)
				writer.WriteElementString("Palette", this.DisplayInfo.Palette.Description);

			writer.WriteEndElement();
		}

		#endregion

		#endregion

		#region Command

		public DelegateCommand ShowJumpListCommand
		{
			get
			{
				// A new command is built on every read of this property.
				return new DelegateCommand(()=>{
					JunpListDlg dlg = new JunpListDlg();
				
					JumpListViewModel vm = new JumpListViewModel(SeriesVm);
					dlg.DataContext = vm;
					bool? result = dlg.ShowDialog();
					// The annotation change is raised whatever the dialog returns; the frame moves
					// only when the result is true.
					RaisePropertyChanged(ImageViewModel.PropCurrentAnnotation);
					if(result == true)
					{
						this.SelectedFrameNo = vm.SelectedFrameNo;
					}
				});
			}
		}

		public override DelegateCommand ShowHeaderCommand
		{
			get { return _ShowHeaderCommand; }
		}

		public override void UpdateOverlaySetting()
		{
			// The overlay refreshes its own settings before the change is raised.
			this._Overlay.UpdateOverlaySetting();
			RaisePropertyChanged(PropOverlaySetting);
		}

		public override void UpdateAnnotationSetting()
		{
			RaisePropertyChanged(PropCurrentAnnotation);
		}

		public override void UpdateImageSetting()
		{
			// Public route to rebuild the bitmap and notify, as LoadDisplayStatus does after
			// loading.
			this.UpdateImage();
			RaisePropertyChanged(PropCurrentImage);
		}

		private void UpdateImage()
		{
			try
			{
				// Depends on the current slice, display and transformation, so a change to any of
				// them needs this call.
				currentBitmap = GetBitmapSource(CurrentSlice.Image, display, Transformation);
			}
			catch (Exception e)
			{
				// A rendering failure is logged and replaced by the application's error bitmap
				// instead of propagating to the caller.
				currentBitmap = App.ErrorBitmap;
				App.Logger.ErrorException(string.Format(" ImageViewModel : UpdateImage "), e);
			}
		}

		private void CreateCommand()
		{
			// Always executable; the current slice's file is read when the command runs, not when
			// it is created.
			this._ShowHeaderCommand = new DelegateCommand(() =>
			{
				DcmHeaderDlg dlg = new DcmHeaderDlg(this.CurrentSlice.File);
				dlg.ShowDialog();
			},() => { return true; });

			// Each transform command changes the shared transformation, rebuilds the bitmap and
			// raises transformation, image and RotateFlip changes.
			this.FlipHorizontalCommand = new DelegateCommand(() =>
			{
				Transformation.FlipHorizontal = !Transformation.FlipHorizontal;
				UpdateImage();
				RaisePropertyChanged(PropTransformation);
				RaisePropertyChanged(PropCurrentImage);
				RaisePropertyChanged("RotateFlip");
			});

			this.FlipVerticalCommand = new DelegateCommand(() =>
			{
				Transformation.FlipVertical = !Transformation.FlipVertical;
				UpdateImage();
				RaisePropertyChanged(PropTransformation);
				RaisePropertyChanged(PropCurrentImage);
				RaisePropertyChanged("RotateFlip");
			});

			this.RotateRightCommand = new DelegateCommand(() =>
			{
				Transformation.RotateRight();
				UpdateImage();
				RaisePropertyChanged(PropTransformation);
				RaisePropertyChanged(PropCurrentImage);
				RaisePropertyChanged("RotateFlip");
			});

			this.RotateLeftCommand = new DelegateCommand(() =>
			{
				Transformation.RotateLeft();
				UpdateImage();
				RaisePropertyChanged(PropTransformation);
				RaisePropertyChanged(PropCurrentImage);
				RaisePropertyChanged("RotateFlip");
			});

			this.FillViewportCommand = new DelegateCommand(() =>
			{
				// Goes through the Scale setter, so the overlay and any annotations also receive
				// the value.
				this.Scale = -1;
				RaisePropertyChanged(PropTransformation);
			});

			this.RemoveCurrentSliceAnnotationCommnad = new DelegateCommand(() =>
			{
				RemoveCurrentSliceAnnotations();
			});
		}

		public DelegateCommand FlipHorizontalCommand
		{
			get;
			set;
		}

		public DelegateCommand FlipVerticalCommand
		{
			get;
			set;
		}

		public DelegateCommand RotateRightCommand
		{
			get;
			set;
		}

		public DelegateCommand RotateLeftCommand
		{
			get;
			set;
		}

		public DelegateCommand FillViewportCommand
		{
			get;
			set;
		}

		public DelegateCommand RemoveCurrentSliceAnnotationCommnad
		{
			get;
			set;
		}
		#endregion
	}
}
