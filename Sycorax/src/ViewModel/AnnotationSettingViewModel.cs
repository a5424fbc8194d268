/*
 * Editable copy of the global annotation style settings held on AnnotationList for lines, angles,
 * circles, arrows and text. The constructor copies every current value into private fields, the
 * bound properties change only those fields, and UpdateSetting writes all of them back at once.
 * Nothing global changes until UpdateSetting is called, so dropping the instance leaves the old
 * style in place. Colours are kept as strings and passed through unchanged. The texts a circle
 * shows are a flag set held in one field, exposed both as a whole and as three bool properties,
 * one per flag.
 */
using System.Windows;
using Sycorax.Common;
using Sycorax.Model;
using Themisto.Imaging;
using System.Windows.Media;

namespace Sycorax.ViewModel
{
    /// <summary>
    ///  アノテーション情報ダイアログの ViewModel
    /// </summary>
    public class AnnotationSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// 直線の文字のフォントサイズ
        /// </summary>
        double _LineFontSize = 12;

        /// <summary>
        /// 直線の直線幅
        /// </summary>
        double _LineWidth = 1;

        /// <summary>
        /// 角度の文字のフォントサイズ
        /// </summary>
        double _AngleFontSize = 12;

        /// <summary>
        /// 角度の直線幅
        /// </summary>
        double _AngleWidth = 1;

        /// <summary>
        /// 円の文字のフォントサイズ
        /// </summary>
        double _CircleFontSize = 12;

        /// <summary>
        /// 円の直線幅
        /// </summary>
        double _CircleWidth = 1;

        /// <summary>
        /// 円の文字表示情報
        /// </summary>
        private AnnotationList.Circle.DisplayItem _ShowCircleItem = AnnotationList.Circle.ShowItem;

        /// <summary>
        /// 矢印の直線幅
        /// </summary>
        double _ArrowWidth = 1;

        /// <summary>
        /// テキストのフォントサイズ
        /// </summary>
        double _TextFontSize = 12;

        /// <summary>
        /// 線の色
        /// </summary>
        string _LineColor;

        /// <summary>
        /// 角度の色
        /// </summary>
        string _AngleColor;

        /// <summary>
        /// 円の色
        /// </summary>
        string _CircleColor;

        /// <summary>
        /// 矢印の色
        /// </summary>
        string _ArrowColor;

        /// <summary>
        /// テキストの色
        /// </summary>
        string _TextColor;

        /// <summary>
        /// Every setter in this class stores its value and raises its notification even when the
        /// value is unchanged. Colours, sizes and widths get no range or format check.
        /// </summary>
        public string LineColor
        {
            get
            {
                return _LineColor;
            }
            set
            {
                _LineColor = value;
                RaisePropertyChanged("LineColor");
            }
        }

        /// <summary>
        /// Line annotations have the fullest set of settings: colour, label font size and line
        /// width.
        /// </summary>
        public double LineFontSize
        {
            get
            {
                return _LineFontSize;
            }
            set
            {
                _LineFontSize = value;
                RaisePropertyChanged("LineFontSize");
            }
        }

        public double LineWidth
        {
            get
            {
                return _LineWidth;
            }
            set
            {
                _LineWidth = value;
                RaisePropertyChanged("LineWidth");
            }
        }

        /// <summary>
        /// Angle settings follow the same pattern as the line settings.
        /// </summary>
        public string AngleColor
        {
            get
            {
                return _AngleColor;
            }
            set
            {
                _AngleColor = value;
                RaisePropertyChanged("AngleColor");
            }
        }

        public double AngleFontSize
        {
            get
            {
                return _AngleFontSize;
            }
            set
            {
                _AngleFontSize = value;
                RaisePropertyChanged("AngleFontSize");
            }
        }

        public double AngleWidth
        {
            get
            {
                return _AngleWidth;
            }
            set
            {
                _AngleWidth = value;
                RaisePropertyChanged("AngleWidth");
            }
        }

        /// <summary>
        /// Circle settings add the display-item flags on top of colour, font size and width.
        /// </summary>
        public string CircleColor
        {
            get
            {
                return _CircleColor;
            }
            set
            {
                _CircleColor = value;
                RaisePropertyChanged("CircleColor");
            }
        }

        public double CircleFontSize
        {
            get
            {
                return _CircleFontSize;
            }
            set
            {
                _CircleFontSize = value;
                RaisePropertyChanged("CircleFontSize");
            }
        }

        public double CircleWidth
        {
            get
            {
                return _CircleWidth;
            }
            set
            {
                _CircleWidth = value;
                RaisePropertyChanged("CircleWidth");
            }
        }

        /// <summary>
        /// Reads and writes only the Center bit of the circle flags, leaving Diameter and Area
        /// untouched.
        /// </summary>
        public bool ShowCircleCenter
        {
            get
            {
                return IsShowFlagOn(AnnotationList.Circle.DisplayItem.Center);
            }
            set
            {
                SetShowFlag(AnnotationList.Circle.DisplayItem.Center, value);
                RaisePropertyChanged("ShowCircleCenter");
            }
        }

        /// <summary>
        /// Same mapping, for the Diameter bit.
        /// </summary>
        public bool ShowCircleDiameter
        {
            get
            {
                return IsShowFlagOn(AnnotationList.Circle.DisplayItem.Diameter);
            }
            set
            {
                SetShowFlag(AnnotationList.Circle.DisplayItem.Diameter, value);
                RaisePropertyChanged("ShowCircleDiameter");
            }
        }

        /// <summary>
        /// Same mapping, for the Area bit.
        /// </summary>
        public bool ShowCircleArea
        {
            get
            {
                return IsShowFlagOn(AnnotationList.Circle.DisplayItem.Area);
            }
            set
            {
                SetShowFlag(AnnotationList.Circle.DisplayItem.Area, value);
                RaisePropertyChanged("ShowCircleArea");
            }
        }

        /// <summary>
        /// Replaces the whole flag set at once and raises the three bool property names instead of
        /// its own, so check boxes bound to them refresh from the new mask.
        /// </summary>
        public AnnotationList.Circle.DisplayItem ShowItem
        {
            get
            {
                return _ShowCircleItem;
            }
            set
            {
                _ShowCircleItem = value;
                RaisePropertyChanged("ShowCircleArea");
                RaisePropertyChanged("ShowCircleDiameter");
                RaisePropertyChanged("ShowCircleCenter");
            }
        }

        /// <summary>
        /// Arrows have only a colour and a width, with no font size.
        /// </summary>
        public string ArrowColor
        {
            get
            {
                return _ArrowColor;
            }
            set
            {
                _ArrowColor = value;
                RaisePropertyChanged("ArrowColor");
            }
        }

        public double ArrowWidth
        {
            get
            {
                return _ArrowWidth;
            }
            set
            {
                _ArrowWidth = value;
                RaisePropertyChanged("ArrowWidth");
            }
        }

        /// <summary>
        /// Text annotations have a colour and a font size but no line width.
        /// </summary>
        public string TextColor
        {
            get
            {
                return _TextColor;
            }
            set
            {
                _TextColor = value;
                RaisePropertyChanged("TextColor");
            }
        }

        public double TextFontSize
        {
            get
            {
                return _TextFontSize;
            }
            set
            {
                _TextFontSize = value;
                RaisePropertyChanged("TextFontSize");
            }
        }

        /// <summary>
        /// 円表示項目フラグのチェック処理
        /// </summary>
        /// <param name="flag">チェックするフラグ</param>
        /// <returns>true – 指定されたフラグがすべて設定されている。false – その他</returns>
        private bool IsShowFlagOn(AnnotationList.Circle.DisplayItem flag)
        {
            // True only when every bit in flag is set. Example: with Center and Area on, Area
            // gives true, but Center combined with Diameter gives false because Diameter is off.
            return (_ShowCircleItem & flag) == flag;
        }

        /// <summary>
        /// 円表示項目フラグのをセットする
        /// </summary>
        /// <param name="flag">チェックするフラグ</param>
        /// <param name="bOn">フラグを設定／解除</param>
        private void SetShowFlag(AnnotationList.Circle.DisplayItem flag, bool bOn)
        {
            // Sets or clears only the bits in flag. Example: with Center and Area on, clearing
            // Area leaves Center alone; setting Diameter then gives Center and Diameter.
            if (bOn)
            {
                _ShowCircleItem |= flag;
            }
            else
            {
                _ShowCircleItem &= ~flag;
            }
        }

        /// <summary>
        /// Snapshots the current global values. The field initializers above are overwritten here,
        /// so the global settings decide what the dialog shows first.
        /// </summary>
        public AnnotationSettingViewModel()
        {
            _LineColor = AnnotationList.Line.Color;
            _LineFontSize = AnnotationList.Line.FontSize;
            _LineWidth = AnnotationList.Line.LineWidth;
            _AngleColor = AnnotationList.Angle.Color;
            _AngleFontSize = AnnotationList.Angle.FontSize;
            _AngleWidth = AnnotationList.Angle.LineWidth;
            _CircleColor = AnnotationList.Circle.Color;
            _CircleFontSize = AnnotationList.Circle.FontSize;
            _CircleWidth = AnnotationList.Circle.LineWidth;
            _ShowCircleItem = AnnotationList.Circle.ShowItem;
            _ArrowColor = AnnotationList.Arrow.Color;
            _ArrowWidth = AnnotationList.Arrow.LineWidth;
            _TextColor = AnnotationList.Text.Color;
            _TextFontSize = AnnotationList.Text.FontSize;
        }


        /// <summary>
        /// Writes back every field, changed or not, so the global settings end up equal to the
        /// edited copy, circle flags included.
        /// </summary>
        public void UpdateSetting()
        {
            AnnotationList.Line.Color = _LineColor;
            AnnotationList.Line.FontSize = _LineFontSize;
            AnnotationList.Line.LineWidth = _LineWidth;
            AnnotationList.Angle.Color = _AngleColor;
            AnnotationList.Angle.FontSize = _AngleFontSize;
            AnnotationList.Angle.LineWidth = _AngleWidth;
            AnnotationList.Circle.Color = _CircleColor;
            AnnotationList.Circle.FontSize = _CircleFontSize;
            AnnotationList.Circle.LineWidth = _CircleWidth;
            AnnotationList.Circle.ShowItem = _ShowCircleItem;
            AnnotationList.Arrow.Color = _ArrowColor;
            AnnotationList.Arrow.LineWidth = _ArrowWidth;
            AnnotationList.Text.Color = _TextColor;
            AnnotationList.Text.FontSize = _TextFontSize;
        }
    }
}
