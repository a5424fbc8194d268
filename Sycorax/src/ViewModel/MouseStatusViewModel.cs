/*
 * Tracks which interaction mode each mouse button drives and which measurement tool is selected,
 * and persists all three to the application settings as enum names. The two button setters keep
 * the buttons on different modes: giving one button the mode the other holds sets the other to
 * None. Load reads the settings and Save writes them back under the same keys.
 */
using System;

namespace Sycorax.ViewModel
{
	public class MouseStatusViewModel : ViewModelBase
	{
		#region MouseState Enum

		public enum MouseState
		{
			None,
			Paging,
			Zoom,
			Pan,
			Windowing,
			Measurement,
			AnnotationDelete
		}

		public enum MeasurementType
		{
			Length,
			Angle,
			Circle,
			Erase,
			Text,
			Arrow
		}

		#endregion

		#region Class Member

		private MouseState leftButtonStatus;
		public MouseState LeftButtonStatus
		{
			get { return leftButtonStatus; }
			set
			{
				if (leftButtonStatus != value)
				{
					leftButtonStatus = value;
					this.RaisePropertyChanged("LeftButtonStatus");

					// Example: with left Zoom and right Pan, setting right to Zoom clears left to
					// None. Setting a button to None while the other is None stops at once,
					// because the other setter sees no change.
					if (RightButtonStatus == value)
						RightButtonStatus = MouseState.None;
				}
			}
		}

		private MouseState rightButtonStatus;
		public MouseState RightButtonStatus
		{
			get { return rightButtonStatus; }
			set
			{
				if (rightButtonStatus != value)
				{
					rightButtonStatus = value;
					this.RaisePropertyChanged("RightButtonStatus");

					if (LeftButtonStatus == value)
						LeftButtonStatus = MouseState.None;							
				}
			}
		}

		private MeasurementType measurementStatus;
		public MeasurementType MeasurementStatus
		{
			get { return measurementStatus; }
			set
			{
				if (measurementStatus != value)
				{
					measurementStatus = value;
					this.RaisePropertyChanged("MeasurementStatus");
				}
			}
		}

		#endregion

		#region Constructor

		public MouseStatusViewModel()
		{

		}

		#endregion

		#region Public Method

		public void Load()
		{
			// Left loads first, so if both stored values name the same mode, loading the right
			// button clears the left to None.
			this.LeftButtonStatus = this.GetMouseStatusValue(AppSettings.KeyMouseLeftButton);
			this.RightButtonStatus = this.GetMouseStatusValue(AppSettings.KeyMouseRightButton);
			this.MeasurementStatus = this.GetMeasurementTypeValue();
		}

		public void Save()
		{
			// The enum names written here are what the Get helpers parse back.
			AppSettings.SetStringValue(AppSettings.SectionApp,
														  AppSettings.KeyMouseLeftButton,
														  this.LeftButtonStatus.ToString());
			AppSettings.SetStringValue(AppSettings.SectionApp,
														  AppSettings.KeyMouseRightButton,
														  this.RightButtonStatus.ToString());
			AppSettings.SetStringValue(AppSettings.SectionApp,
													      AppSettings.KeyMeasurementType,
														  this.MeasurementStatus.ToString());
		}

		#endregion
		private MeasurementType GetMeasurementTypeValue()
		{
			try
			{
				string value = AppSettings.GetStringValue(AppSettings.SectionApp,
															  AppSettings.KeyMeasurementType,
															  MeasurementType.Length.ToString());
				// Parsing ignores case; a missing key gives the Length default, and a value that
				// fails to parse also yields Length.
				return (MeasurementType)Enum.Parse(typeof(MeasurementType), value, true);
			}
			catch (Exception)				
			{
				return MeasurementType.Length;
			}
		}

		private MouseState GetMouseStatusValue(string key)
		{
			try
			{
				string value = AppSettings.GetStringValue(AppSettings.SectionApp,
															  key,
															  MouseState.None.ToString());
				// Parsing ignores case; a missing key gives None, and a value that fails to parse
				// also yields None.
				return (MouseState)Enum.Parse(typeof(MouseState), value, true);
			}
			catch (Exception)
			{
				return MouseState.None;
			}					
		}
	}
}
