/*
 * Keeps the measurement annotations drawn over one image plane, converts them to and from a
 * compact text record, and places their WPF shapes on a Canvas. AnnotationList owns an
 * ObservableCollection of IAnnotation items and forwards list-wide changes such as Scale, Show and
 * Update to each item. The nested Line, Arrow, Circle, Angle and Text types each parse and write
 * one comma-separated record and expose bindable properties for their shapes. A saved list is the
 * item records joined with '|'; the string constructor reads it back through GetInstance, which
 * picks the type from the first field. Drawing settings such as color, font size and line width
 * are static per type and shared by every instance, with their own record handled by
 * GetAnnotationSetting and SetAnnotationSetting. Show on an item, and Transform on the labelled
 * types, use objects that AddElement creates, so those calls come after AddElement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;

using Sycorax.Common;
using static Themisto.IO.DcmFile;

namespace Sycorax.ViewModel {
    /// <summary>
    /// A non-generic enumerable list of annotations tied to one PlaneType. Because it is
    /// non-generic, foreach yields object, and callers cast each item to IAnnotation.
    /// </summary>
    public class AnnotationList : IEnumerable {

        /// <summary>
        /// Backs the list-wide Show flag. Visibility.Visible is the enum's zero value, so Show
        /// reads true until it is first set.
        /// </summary>
        private Visibility _Show;

        /// <summary>
        /// Builds the settings record for all five types in the order Line, Angle, Circle, Arrow,
        /// Text. Each type's SettingValue fields are combined with ',', and the five groups are
        /// combined with '|'. With default settings the result is
        /// LINE,Yellow,12,1|ANGLE,Yellow,12,1|CIRCLE,Yellow,12,1,7|ARROW,Yellow,1|TEXT,Yellow,12.
        /// Numbers are written in the invariant culture, so the ',' separator never collides with a
        /// decimal comma.
        /// </summary>
        public static string GetAnnotationSetting() {
            List<string> settings = new List<string>();

            settings.Add(Line.SettingValue.Append(","));
            settings.Add(Angle.SettingValue.Append(","));
            settings.Add(Circle.SettingValue.Append(","));
            settings.Add(Arrow.SettingValue.Append(","));
            settings.Add(Text.SettingValue.Append(","));
            return settings.Append("|");
        }
        /// <summary>
        /// Applies one type's group, already split on ','. The group goes to the SettingValue
        /// setter whose AnnotationType matches the first field, and a group with any other first
        /// field changes nothing. A null or empty array makes values[0] throw; the catch logs that
        /// to the console and does not pass it on.
        /// </summary>
        public static void SetAnnotationSetting(string[] values) {
            try {
                if (values[0] == Line.AnnotationType) {
                    Line.SettingValue = values;
                } else if (values[0] == Circle.AnnotationType) {
                    Circle.SettingValue = values;
                } else if (values[0] == Angle.AnnotationType) {
                    Angle.SettingValue = values;
                } else if (values[0] == Arrow.AnnotationType) {
                    Arrow.SettingValue = values;
                } else if (values[0] == Text.AnnotationType) {
                    Text.SettingValue = values;
                }
            } catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Write-only. Pushes the factor to every current item, whose own setter recomputes
        /// StrokeThickness and LabelFontSize and notifies bindings only when the factor differs.
        /// Items added later keep the scale they were constructed or drawn with.
        /// </summary>
        public double Scale {
            set {
                foreach(IAnnotation item in Items) {
                    item.Scale = value;
                }
            }
        }
        /// <summary>
        /// アイテム数
        /// </summary>
        public int Count {
            get { return Items.Count; }
        }
        /// <summary>
        /// アノテーションリスト True:表示
        /// </summary>
        public bool Show {
            get { return _Show == Visibility.Visible; }
            // Stores the flag and forwards it to each item, whose Show setter sets its WPF
            // elements' Visibility directly, so every item must already have its elements from
            // AddElement. false maps to Hidden, not Collapsed, so the elements keep their layout
            // space.
            set {
                _Show = value ? Visibility.Visible : Visibility.Hidden;
                foreach (IAnnotation item in Items) {
                    item.Show = value;
                }
            }
        }
        /// <summary>
        /// アノテーションの有無 True:あり
        /// </summary>
        public bool HasAnnotation {
            // Returns true as soon as one item's Value, its saved record, is non-empty. An empty
            // list returns false before the loop.
            get {
                if (Items.Count == 0) {
                    return false;
                }
                foreach(IAnnotation item in Items) {
                    if (!String.IsNullOrEmpty(item.Value)) {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// アノテーション情報を保存している平面値
        /// 関連づいている画像の平面と一致すること
        /// </summary>
        public PlaneType Plane { get; private set; }
        /// <summary>
        /// アノテーションリスト
        /// </summary>
        private ObservableCollection<IAnnotation> Items { get; set; }
        /// <summary>
        /// 色文字列からBrushを取得
        /// </summary>
        /// <param name="strColor"></param>
        /// <returns></returns>
        internal static System.Windows.Media.Brush GetBrush(string strColor) {
            // ColorConverter accepts a named color such as "Yellow" or a hex form such as
            // "#FFFF0000". A string it cannot read throws here, and the calling setter decides
            // what follows.
            Color color = (Color)ColorConverter.ConvertFromString(strColor);
            System.Windows.Media.Brush brush =
                new System.Windows.Media.SolidColorBrush(color);
            // Freezing makes the brush immutable, so one instance can be shared by every element
            // of a type and read from any thread without WPF tracking changes to it.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AnnotationList(PlaneType plane) {
            // Plane is fixed here; with a private setter there is no other way to change it.
            this.Plane = plane;
            Items = new ObservableCollection<IAnnotation>();
        }
        /// <summary>
        /// お薦め出来ないけどXAMLを書き替えるには必要
        /// </summary>
        public void Update() {
            // Asks each item to re-raise change notifications for its style properties. Shapes
            // already on a canvas then reread changed static settings such as Color, FontSize or
            // LineWidth.
            foreach(IAnnotation item in this) {
                item.Update();
            }
        }
        /// <summary>
        /// アノテーション情報文字列からのコンストラクタ
        /// </summary>
        /// <param name="value">アノテーション情報文字列</param>
        public AnnotationList(PlaneType plane,string value) {
            this.Plane = plane;
            Items = new ObservableCollection<IAnnotation>();
            // A null or empty record yields an empty list, not an error.
            if (String.IsNullOrEmpty(value)) {
                return;
            }
            try {
                // Each '|'-separated piece is one item record; for example
                // "LINE,1.000,2.000,3.500,4.000,0.250|TEXT,5.000,6.000,note" gives a Line and a
                // Text. An empty piece, such as the one after a trailing '|', parses to null in
                // GetInstance and is skipped.
                string[] values = value.Split('|');
                IAnnotation anno;
                foreach (string item in values) {
                    // GetInstance logs and returns null for any record it cannot parse, so bad
                    // items are dropped one at a time instead of failing the whole list.
                    anno = GetInstance(item);
                    if (anno != null) {
                        Items.Add(anno);
                    }
                }
            } catch (Exception e) {
                // Anything that escapes the loop is logged and rethrown, so the caller gets no
                // list.
                Console.WriteLine(e.Message);
                throw;
            }
        }
        /// <summary>
        /// アノテーション情報文字列の取得
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // Joins each item's record with '|', the layout the string constructor splits. Passing
            // the result back to that constructor rebuilds the items, but not their drawn elements
            // or their scale.
            List<string> lines = new List<string>();
            foreach (IAnnotation item in this) {
                lines.Add(item.ToString());
            }
            return lines.Append(("|"));
        }
        /// <summary>
        /// アノテーション追加
        /// </summary>
        /// <param name="item"></param>
        public void Add(IAnnotation item) {
            // Appends the item without drawing it; AddElement on the item still puts it on a
            // canvas. Duplicates are not checked.
            Items.Add(item);
        }
        /// <summary>
        /// アノテーション削除
        /// </summary>
        /// <param name="item">削除するIAnnotation</param>
        /// <returns>残りのアイテム数を返します</returns>
        public int Remove(IAnnotation item) {
            // Removes the first matching reference, or nothing if the item is absent, and in both
            // cases returns the count left. It does not take the item's elements off a canvas;
            // RemoveElement does that.
            Items.Remove(item);
            return Items.Count;
        }
        /// <summary>
        /// 最後に追加したアイテムを削除
        /// </summary>
        public void RemoveLast() {
            // An empty list is left as it is; otherwise the item at the highest index, the one
            // appended last, is dropped.
            if (Items.Count != 0) {
                Items.RemoveAt(Items.Count - 1);
            }
        }
        /// <summary>
        /// 削除
        /// </summary>
        public void RemoveAll() {
            // Clears the collection only. Drawn elements stay on their canvas unless RemoveElement
            // was called on each item.
            Items.Clear();
        }
        /// <summary>
        /// IEnumerator
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator() {
            // Yields items in insertion order. Changing the collection while a foreach over this
            // list is running makes the underlying enumerator throw.
            foreach (IAnnotation item in this.Items) {
                yield return item;
            }
        }
        /// <summary>
        /// ScaleTransform、RotateTransformにImageTransformationを適用
        /// </summary>
        /// <param name="transform"></param>
        internal static void SetTransform(ImageViewModelBase.ImageTransformation transform, ScaleTransform scale, RotateTransform rotete) {
            // Sets a label's rotation to the negative of the image rotation and its flips from the
            // image's flags. At 90 or 270 degrees the flags swap axes, because after a quarter
            // turn the image's horizontal axis lies along the label's vertical. Example: Rotate 90
            // with only FlipHorizontal gives Angle -90, ScaleX 1 and ScaleY -1, while Rotate 0
            // with the same flag gives Angle 0, ScaleX -1 and ScaleY 1. Both transform objects
            // must already exist.
            rotete.Angle = -transform.Rotate;
            if (transform.Rotate == 90 || transform.Rotate == 270) {
                scale.ScaleX = transform.FlipVertical ? -1 : 1;
                scale.ScaleY = transform.FlipHorizontal ? -1 : 1;
            } else {
                scale.ScaleX = transform.FlipHorizontal ? -1 : 1;
                scale.ScaleY = transform.FlipVertical ? -1 : 1;
            }
        }
        /// <summary>
        /// 保存・読込用の文字列からIAnnotationを取得
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IAnnotation GetInstance(string value) {
            // Returns the item for one comma-separated record, chosen by its first field, or null
            // on any failure. An unknown first field throws the local exception. A wrong field
            // count or a bad number throws from the type's constructor before obj is assigned.
            // Both cases are caught, logged and returned as null.
            IAnnotation obj = null;
            try {
                // Split always returns at least one element, so values[0] exists even for an empty
                // string. A null record throws here and also ends up as null.
                string[] values = value.Split(',');
                if (values[0] == Line.AnnotationType) {
                    obj = new Line(values);
                } else if (values[0] == Circle.AnnotationType) {
                    obj = new Circle(values);
                } else if (values[0] == Angle.AnnotationType) {
                    obj = new Angle(values);
                } else if (values[0] == Arrow.AnnotationType) {
                    obj = new Arrow(values);
                } else if (values[0] == Text.AnnotationType) {
                    obj = new Text(values);
                }
                if (obj == null) {
                    throw new Exception("Annoation item is null");
                }
                return obj;
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                return obj;
            }
        }
        /// <summary>
        /// 線
        /// </summary>
        public class Line : ViewModelBase, IAnnotation {
            /// <summary>
            /// _Start and _End are the segment's endpoints in canvas coordinates, read through
            /// Start and End by the X1, Y1, X2 and Y2 bindings built in AddElement.
            /// </summary>
            private System.Windows.Point _Start = new System.Windows.Point();
            private System.Windows.Point _End = new System.Windows.Point();
            /// <summary>
            /// _Line and _Text exist only between AddElement and RemoveElement, and Show
            /// dereferences both.
            /// </summary>
            private System.Windows.Shapes.Line _Line;
            private System.Windows.Controls.TextBlock _Text;
            /// <summary>
            /// Converts a pixel length to millimetres in LabelText; 0 means no spacing is known,
            /// and the label then shows pixels only.
            /// </summary>
            private double pixelSpacing;
            private double _Scale = 1.0;
            /// <summary>
            /// The label's scale and rotate transforms are not released by RemoveElement. A later
            /// AddElement reuses them, and once the first AddElement has created them, the
            /// Transform setter has objects to update.
            /// </summary>
            private System.Windows.Media.ScaleTransform labelScaleTransform;
            private System.Windows.Media.RotateTransform labelRotateTransform;
            private System.Windows.Vector moveVec = new System.Windows.Vector(0, 0);

            /// <summary>
            /// アノテーション文字列、位置、線幅の縮小率を指定してのコンストラクタ
            /// </summary>
            /// <param name="start"></param>
            /// <param name="end"></param>
            /// <param name="pixelSpacing"></param>
            /// <param name="scale"></param>
            public Line(Point start, Point end,double pixelSpacing, double scale) {
                this.pixelSpacing = pixelSpacing;
                this._Start = start;
                this._End = end;
                this._Scale = scale;
            }
            /// <summary>
            /// DICOM保存用文字列からのコンストラクタ
            /// </summary>
            /// <param name="values"></param>
            public Line(string[] values) {
                // Throws from FromStringArray on a wrong field count, type name or number, which
                // lets GetInstance catch the error and skip the record.
                FromStringArray(values);
            }
            /// <summary>
            /// Line型からのコンストラクタ
            /// </summary>
            /// <param name="src"></param>
            public Line(Line src) {
                // Copies by writing the source's record and parsing it back. This carries the
                // endpoints and pixelSpacing rounded to three decimals, leaves scale at 1.0 and
                // creates no elements.
                Value = src.ToString();
            }
            /// <summary>
            /// 保存用文字列を返す
            /// </summary>
            /// <returns></returns>
            public override string ToString() {
                // Writes six fields: the type name, the start point, the end point and
                // pixelSpacing. Each number has three decimals in the invariant culture, so the
                // decimal point is never a ','. Example: start (1, 2), end (3.5, 4) and spacing
                // 0.25 give LINE,1.000,2.000,3.500,4.000,0.250.
                return new List<string>() {
                        AnnotationType,
                        _Start.X.ToString("F3", CultureInfo.InvariantCulture),
                        _Start.Y.ToString("F3", CultureInfo.InvariantCulture),
                        _End.X.ToString("F3", CultureInfo.InvariantCulture),
                        _End.Y.ToString("F3", CultureInfo.InvariantCulture),
                        pixelSpacing.ToString("F3", CultureInfo.InvariantCulture)
                    }.Append(",");
            }

            private void FromStringArray(string[] values) {
                // Requires exactly six fields with the LINE name first. Any other shape throws
                // before assignment. A field that Double.Parse rejects throws partway through,
                // leaving the fields before it already updated.
                if(values.Count() != 6) {
                    throw new Exception("Annotation Line items string is invalid!!");
                }
                if(values[0] != AnnotationType) {
                    throw new Exception("Annotation Line AnnotationType string is invalid!!");
                }
                _Start.X = Double.Parse(values[1], CultureInfo.InvariantCulture);
                _Start.Y = Double.Parse(values[2], CultureInfo.InvariantCulture);
                _End.X = Double.Parse(values[3], CultureInfo.InvariantCulture);
                _End.Y = Double.Parse(values[4], CultureInfo.InvariantCulture);
                pixelSpacing = Double.Parse(values[5], CultureInfo.InvariantCulture);
            }

            //static Initializer
            public static string AnnotationType = "LINE";
            /// <summary>
            /// These settings are static, so every Line shares them. A change affects all lines,
            /// and drawn lines show it after Update or AddElement re-raises their notifications.
            /// </summary>
            public static double FontSize = 12.0;
            public static double LineWidth = 1.0;
            private static string _Color = "Yellow";
            /// <summary>
            /// Caches the frozen brush for _Color. It stays null until the Color setter runs or
            /// LineColor or LabelColor builds it on first read.
            /// </summary>
            private static System.Windows.Media.Brush _Brush = null;
            public static string Color {
                get { return _Color; }
                // Stores the name before building the brush. If ColorConverter rejects the name,
                // the setter throws with _Color already changed and _Brush still holding the
                // previous brush.
                set {
                    _Color = value;
                    _Brush = AnnotationList.GetBrush(value);
                }
            }
            /// <summary>
            /// Four fields: LINE, color, font size and line width, e.g. LINE,Yellow,12,1 with the
            /// defaults.
            /// </summary>
            public static string[] SettingValue {
                get {
                    return new string[] { AnnotationType, _Color, FontSize.ToString(CultureInfo.InvariantCulture), LineWidth.ToString(CultureInfo.InvariantCulture) };
                }
                // Ignores a null array, a length other than four, or another type's name without
                // any error. Fields are applied in order inside a catch that discards errors, so a
                // bad font size leaves the new color set and the line width unchanged.
                set {
                    if (value == null) { return; }
                    if (value.Length != 4) { return; }
                    if (value[0] != AnnotationType) { return; }
                    try {
                        Color = (value[1]);
                        FontSize = Double.Parse(value[2], CultureInfo.InvariantCulture);
                        LineWidth = Double.Parse(value[3], CultureInfo.InvariantCulture);
                    } catch { }
                }
            }

            //interface IAnnotation
            public System.Windows.Point Start {
                get { return _Start; }
                // Only a real change notifies. LabelText is notified as well because the measured
                // length depends on both ends.
                set {
                    if (value != _Start) {
                        _Start = value;
                        RaisePropertyChanged("Start");
                        RaisePropertyChanged("LabelText");
                    }
                }
            }
            public System.Windows.Point End {
                get { return _End; }
                // Also notifies LabelPostion, since the label sits at whichever end lies further
                // right.
                set {
                    if (value != _End) {
                        moveVec = _End - value;
                        _End = value;
                        RaisePropertyChanged("End");
                        RaisePropertyChanged("LabelPostion");
                        RaisePropertyChanged("LabelText");
                    }
                }
            }
            /// <summary>
            /// Returns the endpoint with the larger X, or Start when both X values are equal. For
            /// Start (10, 5) and End (40, 20) the label goes at (40, 20).
            /// </summary>
            public Point LabelPostion {
                get {
                    if (_Start.X < _End.X) {
                        return _End;
                    }
                    return _Start;
                }
            }
            /// <summary>
            /// LineColor and LabelColor return the same static brush, built lazily from Color on
            /// first read.
            /// </summary>
            public System.Windows.Media.Brush LineColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            public System.Windows.Media.Brush LabelColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            /// <summary>
            /// FontSize divided by this item's Scale: 12 at Scale 2 gives 6.
            /// </summary>
            public double LabelFontSize {
                get { return FontSize / _Scale; }
            }
            /// <summary>
            /// The length is the Euclidean distance between the ends in canvas units. With spacing
            /// 0 the label shows pixels only; otherwise it shows millimetres (spacing times pixels)
            /// and pixels, both to two decimals in the current culture. Example: (0, 0) to (30, 40)
            /// is 50 px, and with spacing 0.5 the text reads 25.00 mm ( 50.00 px ).
            /// </summary>
            public string LabelText {
                get {
                    Vector vector = End - Start;
                    double length = Math.Abs(vector.Length);
                    if (pixelSpacing == 0) {
                        return String.Format("{0} px", (length).ToString("F2"));
                    } else {
                        double mmlen = pixelSpacing * length;
                        return String.Format("{0} mm ( {1} px )", mmlen.ToString("F2"), length.ToString("F2"));
                    }
                }
            }
            /// <summary>
            /// LineWidth divided by Scale, so a width of 1 at Scale 4 is drawn 0.25 canvas units
            /// thick.
            /// </summary>
            public double StrokeThickness {
                get { return LineWidth / _Scale; }
            }
            public double Scale {
                get { return _Scale; }
                // An unchanged value raises nothing, so AddElement and Update raise these names
                // themselves.
                set {
                    if (value != _Scale) {
                        _Scale = value;
                        RaisePropertyChanged("StrokeThickness");
                        RaisePropertyChanged("LabelFontSize");
                        RaisePropertyChanged("Scale");
                    }
                }
            }
            /// <summary>
            /// Pushes a new image transformation into the label transforms. Those objects are
            /// created in AddElement, so this setter is used after the first AddElement.
            /// </summary>
            public ImageViewModelBase.ImageTransformation Transform {
                set {
                    AnnotationList.SetTransform(value, labelScaleTransform, labelRotateTransform);
                }
            }
            /// <summary>
            /// Value is the saved record, not display text. Reading it returns ToString; writing it
            /// splits on ',' and parses, throwing as FromStringArray does.
            /// </summary>
            public string Value {
                get { return ToString(); }
                set { FromStringArray(value.Split(',')); }
            }
            private Visibility _Show;
            /// <summary>
            /// Hidden keeps the elements in layout. Both _Line and _Text are dereferenced, so
            /// AddElement must have created them first.
            /// </summary>
            public bool Show {
                get { return _Show == Visibility.Visible; }
                set {
                    _Show = value ? Visibility.Visible : Visibility.Hidden;
                    _Line.Visibility = _Show;
                    _Text.Visibility = _Show;
                }
            }
            /// <summary>
            /// Creates the line and its label once, binds both to this item, and adds them to the
            /// canvas on every call. Show is applied after the adds because its setter needs both
            /// elements. Scale is set next, and the explicit notifications after it refresh
            /// thickness, font size and brushes even when Scale did not change, for instance after
            /// the static settings were edited.
            /// </summary>
            public void AddElement(Canvas canvas, double scale, ImageViewModelBase.ImageTransformation transform,bool show = true) {
                // The bindings use property paths on this item, so they depend on the names raised
                // in the setters matching these paths.
                if(_Line == null) {
                    _Line = new System.Windows.Shapes.Line();
                    _Line.DataContext = this;
                    _Line.SetBinding(System.Windows.Shapes.Line.X1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start.X") });
                    _Line.SetBinding(System.Windows.Shapes.Line.Y1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start.Y") });
                    _Line.SetBinding(System.Windows.Shapes.Line.X2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End.X") });
                    _Line.SetBinding(System.Windows.Shapes.Line.Y2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End.Y") });
                    _Line.SetBinding(System.Windows.Shapes.Line.StrokeThicknessProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("StrokeThickness") });
                    _Line.SetBinding(System.Windows.Shapes.Line.StrokeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LineColor") });
                }
                canvas.Children.Add(_Line);
                if(_Text == null) {
                    _Text = new System.Windows.Controls.TextBlock();
                    _Text.DataContext = this;
                    _Text.SetBinding(TextBlock.TextProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelText") });
                    _Text.SetBinding(Canvas.LeftProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelPostion.X") });
                    _Text.SetBinding(Canvas.TopProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelPostion.Y") });
                    _Text.SetBinding(TextBlock.FontSizeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelFontSize") });
                    _Text.SetBinding(TextBlock.ForegroundProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelColor") });
                    // The label gets a scale transform, then a rotate transform, and a
                    // TransformGroup applies its children in that order. They take the current
                    // transformation only when the label is built; later changes come through the
                    // Transform setter.
                    var transformGroup = new System.Windows.Media.TransformGroup();
                    if(labelScaleTransform == null) {
                        labelScaleTransform = new System.Windows.Media.ScaleTransform();
                    }
                    if(labelRotateTransform==null) {
                        labelRotateTransform = new System.Windows.Media.RotateTransform();
                    }
                    AnnotationList.SetTransform(transform, labelScaleTransform, labelRotateTransform);

                    transformGroup.Children.Add(labelScaleTransform);
                    transformGroup.Children.Add(labelRotateTransform);
                    _Text.RenderTransform = transformGroup;
                }
                canvas.Children.Add(_Text);
                this.Show = show;
                Scale = scale;
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("LineColor");
                RaisePropertyChanged("LabelFontSize");
                RaisePropertyChanged("LabelColor");
            }

            /// <summary>
            /// Takes both elements off the canvas, clears DataContext to detach their bindings from
            /// this item, and nulls the fields so the next AddElement builds fresh ones. A second
            /// call does nothing, because both fields are then null. The label transforms are kept.
            /// </summary>
            public void RemoveElement(Canvas canvas) {
                if (_Line != null) {
                    canvas.Children.Remove(_Line);
                    _Line.DataContext = null;
                    _Line = null;
                }
                if (_Text != null) {
                    canvas.Children.Remove(_Text);
                    _Text.DataContext = null;
                    _Text = null;
                }
            }

            /// <summary>
            /// Re-raises the style properties that depend on static settings or Scale, so drawn
            /// elements reread them. Geometry and LabelText are not raised here.
            /// </summary>
            public void Update() {
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("Scale");
                RaisePropertyChanged("LineColor");
                RaisePropertyChanged("LabelColor");
                RaisePropertyChanged("LabelFontSize");
            }
        }
        /// <summary>
        /// 矢印
        /// </summary>
        public class Arrow : ViewModelBase, IAnnotation {
            /// <summary>
            /// An arrow keeps only its endpoints and scale. It has no label, pixel spacing or font
            /// setting.
            /// </summary>
            private System.Windows.Point _Start = new System.Windows.Point();
            private System.Windows.Point _End = new System.Windows.Point();
            /// <summary>
            /// The Graphics.Arrow element, present only between AddElement and RemoveElement.
            /// </summary>
            private Sycorax.Graphics.Arrow _Arrow;
            private double _Scale = 1.0;
            private System.Windows.Vector moveVec = new System.Windows.Vector(0,0);

            /// <summary>
            /// アノテーション文字列、位置、線幅の縮小率を指定してのコンストラクタ
            /// </summary>
            /// <param name="start"></param>
            /// <param name="end"></param>
            /// <param name="pixelSpacing"></param>
            /// <param name="scale"></param>
            public Arrow(Point start, Point end, double pixelSpacing, double scale) {
                // pixelSpacing is not stored, and the arrow's saved record has no spacing field.
                this._Start = start;
                this._End = end;
                this._Scale = scale;
            }
            /// <summary>
            /// DICOM保存用文字列からのコンストラクタ
            /// </summary>
            /// <param name="values"></param>
            public Arrow(string[] values) {
                // Throws on a bad record, as Line does, so GetInstance can skip the record.
                FromStringArray(values);
            }
            /// <summary>
            /// Line型からのコンストラクタ
            /// </summary>
            /// <param name="src"></param>
            public Arrow(AnnotationList.Line src) {
                // Lineの保存用文字列は種別と項目数が違うので始点と終点を取る
                this._Start = src.Start;
                this._End = src.End;
            }

            /// <summary>
            /// 保存用文字列を返す
            /// </summary>
            /// <returns></returns>
            public override string ToString() {
                // Five fields: ARROW, then the start and end points to three invariant decimals,
                // e.g. ARROW,0.000,0.000,10.000,5.000.
                return new List<string>() {
                        AnnotationType,
                        _Start.X.ToString("F3", CultureInfo.InvariantCulture),
                        _Start.Y.ToString("F3", CultureInfo.InvariantCulture),
                        _End.X.ToString("F3", CultureInfo.InvariantCulture),
                        _End.Y.ToString("F3", CultureInfo.InvariantCulture),
                    }.Append(",");
            }

            private void FromStringArray(string[] values) {
                // Exactly five fields with ARROW first, otherwise it throws.
                if (values.Count() != 5) {
                    throw new Exception("Annotation Arrow items string is invalid!!");
                }
                if (values[0] != AnnotationType) {
                    throw new Exception("Annotation Arrow AnnotationType string is invalid!!");
                }
                _Start.X = Double.Parse(values[1], CultureInfo.InvariantCulture);
                _Start.Y = Double.Parse(values[2], CultureInfo.InvariantCulture);
                _End.X = Double.Parse(values[3], CultureInfo.InvariantCulture);
                _End.Y = Double.Parse(values[4], CultureInfo.InvariantCulture);
            }

            //static Initializer
            public static string AnnotationType = "ARROW";
            /// <summary>
            /// Static style shared by all arrows; there is no FontSize because nothing is written.
            /// </summary>
            public static double LineWidth = 1.0;
            private static string _Color = "Yellow";
            private static System.Windows.Media.Brush _Brush = null;
            public static string Color {
                get { return _Color; }
                set {
                    _Color = value;
                    _Brush = AnnotationList.GetBrush(value);
                }
            }
            /// <summary>
            /// Three fields: ARROW, color and line width, e.g. ARROW,Yellow,1.
            /// </summary>
            public static string[] SettingValue {
                get {
                    return new string[] { AnnotationType, _Color, LineWidth.ToString(CultureInfo.InvariantCulture) };
                }
                // Ignores null, a length other than three, or another type's name. A bad width
                // still leaves the new color applied, since fields are set in order.
                set {
                    if (value == null) { return; }
                    if (value.Length != 3) { return; }
                    if (value[0] != AnnotationType) { return; }
                    try {
                        Color = (value[1]);
                        LineWidth = Double.Parse(value[2], CultureInfo.InvariantCulture);
                    } catch { }
                }
            }

            //interface IAnnotation
            public System.Windows.Point Start {
                get { return _Start; }
                set {
                    // Start and End notify only their own names, because the arrow has no label
                    // that depends on them.
                    if (value != _Start) {
                        _Start = value;
                        RaisePropertyChanged("Start");
                    }
                }
            }
            public System.Windows.Point End {
                get { return _End; }
                set {
                    if (value != _End) {
                        moveVec = _End - value;
                        _End = value;
                        RaisePropertyChanged("End");
                    }
                }
            }
            public System.Windows.Media.Brush LineColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            public double StrokeThickness {
                get { return LineWidth / _Scale; }
            }
            public double Scale {
                get { return _Scale; }
                set {
                    if (value != _Scale) {
                        _Scale = value;
                        RaisePropertyChanged("StrokeThickness");
                        RaisePropertyChanged("Scale");
                    }
                }
            }
            public ImageViewModelBase.ImageTransformation Transform {
                set {
                }
            }
            public string Value {
                get { return ToString(); }
                set { FromStringArray(value.Split(',')); }
            }
            private Visibility _Show;
            public bool Show {
                get { return _Show == Visibility.Visible; }
                // Sets the Graphics.Arrow element's Visibility directly, so AddElement must have
                // created it.
                set {
                    _Show = value ? Visibility.Visible : Visibility.Hidden;
                    _Arrow.Visibility = _Show;
                }
            }
            /// <summary>
            /// Builds and binds the arrow element on first use and adds it to the canvas. It then
            /// applies Show and Scale and raises the style names, so the drawn thickness and color
            /// match the current settings.
            /// </summary>
            public void AddElement(Canvas canvas,double scale, ImageViewModelBase.ImageTransformation transform,bool show=true) {
                if (_Arrow == null) {
                    _Arrow = new Graphics.Arrow();
                    _Arrow.DataContext = this;
                    _Arrow.SetBinding(Graphics.Arrow.X1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start.X") });
                    _Arrow.SetBinding(Graphics.Arrow.Y1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start.Y") });
                    _Arrow.SetBinding(Graphics.Arrow.X2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End.X") });
                    _Arrow.SetBinding(Graphics.Arrow.Y2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End.Y") });
                    _Arrow.SetBinding(Graphics.Arrow.StrokeThicknessProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("StrokeThickness") });
                    _Arrow.SetBinding(Graphics.Arrow.StrokeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LineColor") });
                }
                canvas.Children.Add(_Arrow);
                this.Show = show;
                Scale = scale;
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("LineColor");
            }

            /// <summary>
            /// Removes the element, detaches its bindings and nulls the field so the next
            /// AddElement rebuilds it. A repeated call does nothing.
            /// </summary>
            public void RemoveElement(Canvas canvas) {
                if (_Arrow != null) {
                    canvas.Children.Remove(_Arrow);
                    _Arrow.DataContext = null;
                    _Arrow = null;
                }
            }

            /// <summary>
            /// Refreshes the bindings that depend on the static LineWidth and Color or on Scale.
            /// </summary>
            public void Update() {
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("Scale");
                RaisePropertyChanged("LineColor");
            }
        }
        /// <summary>
        /// 円
        /// </summary>
        public class Circle : ViewModelBase, IAnnotation {
            /// <summary>
            /// Bit flags choosing which label lines a circle shows. They combine: Center | Area is
            /// 5, and all three together is 7, the default.
            /// </summary>
            public enum DisplayItem {
                Center = 0x01,
                Diameter = 0x02,
                Area = 0x04,
            }
            /// <summary>
            /// _Size and _TopLeft are derived from _Center and _Radius in the RadiusPosition
            /// setter. They are bound to the ellipse's Width, Height, Canvas.Left and Canvas.Top.
            /// </summary>
            private System.Windows.Size _Size = new System.Windows.Size();
            private System.Windows.Point _TopLeft = new System.Windows.Point();
            private System.Windows.Point _Center = new System.Windows.Point();
            /// <summary>
            /// _RadiusPosition is the rim point, and _Radius is its distance from _Center.
            /// </summary>
            private System.Windows.Point _RadiusPosition = new System.Windows.Point();
            private double _Radius;
            /// <summary>
            /// _Circle and _Text exist only between AddElement and RemoveElement, and Show
            /// dereferences both.
            /// </summary>
            private System.Windows.Shapes.Ellipse _Circle;
            private System.Windows.Controls.TextBlock _Text;
            private double pixelSpacing;
            private double _Scale = 1.0;
            private System.Windows.Media.ScaleTransform labelScaleTransform;
            private System.Windows.Media.RotateTransform labelRotateTransform;
            private System.Windows.Vector moveVec = new System.Windows.Vector(0,0);

            /// <summary>
            /// アノテーション文字列、位置、線幅の縮小率を指定してのコンストラクタ
            /// </summary>
            /// <param name="center"></param>
            /// <param name="pixelSpacing"></param>
            /// <param name="scale"></param>
            public Circle(Point center, double pixelSpacing, double scale) {
                // The rim and the center start at the same point, so the radius, size and label
                // values read zero until RadiusPosition moves.
                this.pixelSpacing = pixelSpacing;
                this._RadiusPosition = center;
                this._Center = center;
            }
            /// <summary>
            /// Circle型からのコンストラクタ
            /// </summary>
            /// <param name="src"></param>
            public Circle(Circle src) {
                // Copies through the saved record. FromStringArray then sets Center and
                // RadiusPosition through their setters, which also recompute radius, size and
                // top-left.
                Value = src.ToString();
            }
            /// <summary>
            /// DICOM保存用文字列からのコンストラクタ
            /// </summary>
            /// <param name="values"></param>
            public Circle(string[] values) {
                FromStringArray(values);
            }
            /// <summary>
            /// 保存用文字列を返す
            /// </summary>
            /// <returns></returns>
            public override string ToString() {
                // Six fields: CIRCLE, center X and Y, rim X and Y, and pixelSpacing, each to three
                // invariant decimals. The radius is not stored; it is recomputed when the record
                // is read.
                return new List<string>() {
                        AnnotationType,
                        _Center.X.ToString("F3", CultureInfo.InvariantCulture),
                        _Center.Y.ToString("F3", CultureInfo.InvariantCulture),
                        _RadiusPosition.X.ToString("F3", CultureInfo.InvariantCulture),
                        _RadiusPosition.Y.ToString("F3", CultureInfo.InvariantCulture),
                        pixelSpacing.ToString("F3", CultureInfo.InvariantCulture)
                    }.Append(",");
            }

            private void FromStringArray(string[] values) {
                // Exactly six fields with CIRCLE first, or it throws.
                if (values.Count() != 6) {
                    throw new Exception("Annotation Circle items string is invalid!!");
                }
                if (values[0] != AnnotationType) {
                    throw new Exception("Annotation Circle AnnotationType string is invalid!!");
                }
                // Order matters here. Spacing is set first so the label uses it. Center is set
                // before RadiusPosition because the RadiusPosition setter computes radius, size
                // and top-left from the current _Center. Going through the setters, not the
                // fields, is what fills in those derived values.
                pixelSpacing = Double.Parse(values[5], CultureInfo.InvariantCulture);
                Center = new Point(Double.Parse(values[1], CultureInfo.InvariantCulture), Double.Parse(values[2], CultureInfo.InvariantCulture));
                RadiusPosition = new Point(Double.Parse(values[3], CultureInfo.InvariantCulture), Double.Parse(values[4], CultureInfo.InvariantCulture));
            }

            //static Initializer
            public static string AnnotationType = "CIRCLE";
            public static double FontSize = 12.0;
            public static double LineWidth = 1.0;
            private static string _Color = "Yellow";
            private static System.Windows.Media.Brush _Brush = null;
            /// <summary>
            /// Static, so all circles show the same label lines.
            /// </summary>
            private static DisplayItem _ShowItem = DisplayItem.Area | DisplayItem.Center | DisplayItem.Diameter;

            public static string Color {
                get { return _Color; }
                set {
                    _Color = value;
                    _Brush = AnnotationList.GetBrush(value);
                }
            }
            /// <summary>
            /// Five fields: CIRCLE, color, font size, line width, and the DisplayItem flags as an
            /// integer, e.g. CIRCLE,Yellow,12,1,7.
            /// </summary>
            public static string[] SettingValue {
                get {
                    int itemValue = (int)_ShowItem;
                    return new string[] { AnnotationType, _Color, FontSize.ToString(CultureInfo.InvariantCulture), LineWidth.ToString(CultureInfo.InvariantCulture),itemValue.ToString() };
                }
                // Ignores null, a length other than five, or another type's name. Fields are
                // applied in order, so a parse failure keeps the ones already set and skips the
                // rest.
                set {
                    if (value == null) { return; }
                    if (value.Length != 5) { return; }
                    if (value[0] != AnnotationType) { return; }
                    try {
                        Color = (value[1]);
                        FontSize = Double.Parse(value[2], CultureInfo.InvariantCulture);
                        LineWidth = Double.Parse(value[3], CultureInfo.InvariantCulture);
                        ShowItem = (DisplayItem)Int32.Parse(value[4]);
                    } catch { }
                }
            }

            //interface IAnnotation
            public System.Windows.Point Center {
                get { return _Center; }
                // Changing Center alone does not recompute radius, size or top-left; those follow
                // only a RadiusPosition change, so Center is set before RadiusPosition.
                set {
                    if (value != _Center) {
                        _Center = value;
                        RaisePropertyChanged("Center");
                        RaisePropertyChanged("LengthString");
                    }
                }
            }
            public System.Windows.Point RadiusPosition {
                get { return _RadiusPosition; }
                set {
                    if (value != _RadiusPosition) {
                        moveVec = _RadiusPosition - value;
                        _RadiusPosition = value;
                        // Example: center (10, 10) and rim (13, 14) give radius 5, top-left (5, 5)
                        // and a size of 10 by 10.
                        _Radius = Math.Sqrt((_Center.X - _RadiusPosition.X) * (_Center.X - _RadiusPosition.X) +
                            (_Center.Y - _RadiusPosition.Y) * (_Center.Y - _RadiusPosition.Y));
                        _TopLeft.X = _Center.X - _Radius;
                        _TopLeft.Y = _Center.Y - _Radius;
                        _Size.Height = _Size.Width = _Radius * 2;
                        RaisePropertyChanged("RadiusPosition");
                        RaisePropertyChanged("Size");
                        RaisePropertyChanged("TopLeft");
                        RaisePropertyChanged("LabelPostion");
                        RaisePropertyChanged("LabelText");
                    }
                }
            }
            public System.Windows.Size Size {
                get { return _Size; }
                // Writing Size or TopLeft moves only the drawn ellipse; the next RadiusPosition
                // change overwrites both.
                set {
                    if (value != _Size) {
                        _Size = value;
                        RaisePropertyChanged("Size");
                    }
                }
            }
            public System.Windows.Point TopLeft {
                get { return _TopLeft; }
                set {
                    if (value != _TopLeft) {
                        _TopLeft = value;
                        RaisePropertyChanged("TopLeft");
                    }
                }
            }
            /// <summary>
            /// The label sits at the rim point, which is why the RadiusPosition setter also
            /// notifies LabelPostion.
            /// </summary>
            public Point LabelPostion {
                get {
                    return RadiusPosition;
                }
            }
            public double LabelFontSize {
                // FontSize divided by this circle's Scale: 12 at Scale 3 gives 4.
                get { return FontSize / _Scale; }
            }
            /// <summary>
            /// LineColor and LabelColor return the same static brush, built lazily from Color on
            /// first read.
            /// </summary>
            public System.Windows.Media.Brush LineColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            public System.Windows.Media.Brush LabelColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            /// <summary>
            /// Builds up to three lines chosen by the static ShowItem flags, each ending in a line
            /// break. The center is always given in pixel coordinates. Diameter and area are in px
            /// when spacing is 0, otherwise in mm and mm2. Example: radius 5 with spacing 0.2 gives
            /// Diameter:2.00mm and Area:3.14mm2, since the radius is 1 mm; with spacing 0 the same
            /// circle shows Diameter:10.00px and Area:78.54px.
            /// </summary>
            public string LabelText {
                get {
                    StringBuilder msg = new StringBuilder();
                    Vector vector = RadiusPosition - Center;
                    double length = Math.Abs(vector.Length);
                    string strCenter = string.Empty;
                    string strDiameter = string.Empty;
                    string strArea = string.Empty;
                    if (pixelSpacing == 0) {
                        strCenter = string.Format("Center:{0}-{1}", Center.X.ToString("F2"), Center.Y.ToString("F2"));
                        strDiameter = string.Format("Diameter:{0}px", (_Radius * 2).ToString("F2"));
                        strArea = string.Format("Area:{0}px", (Math.PI * _Radius * _Radius).ToString("F2"));
                    } else {
                        double mmlen = 0;
                        double lengnth = 0;
                        double mmArea = 0;
                        lengnth = _Radius * 2;
                        mmlen = lengnth * pixelSpacing;
                        mmArea = Math.PI * ((_Radius * pixelSpacing) * (_Radius * pixelSpacing));
                        strCenter = string.Format("Center:{0}-{1}", Center.X.ToString("F2"), Center.Y.ToString("F2"));
                        strDiameter = string.Format("Diameter:{0}mm", mmlen.ToString("F2"));
                        strArea = string.Format("Area:{0}mm2", mmArea.ToString("F2"));
                    }
                    // Flags are tested one bit at a time, so with ShowItem 5 only the Center and
                    // Area lines appear.
                    if ((ShowItem & DisplayItem.Center) == DisplayItem.Center) {
                        msg.AppendLine(strCenter);
                    }
                    if ((ShowItem & DisplayItem.Diameter) == DisplayItem.Diameter) {
                        msg.AppendLine(strDiameter);
                    }
                    if ((ShowItem & DisplayItem.Area) == DisplayItem.Area) {
                        msg.AppendLine(strArea);
                    }
                    return msg.ToString();
                }
            }
            public double StrokeThickness {
                // LineWidth divided by Scale: 1 at Scale 2 draws 0.5 canvas units thick.
                get { return LineWidth / _Scale; }
            }
            public double Scale {
                get { return _Scale; }
                // An unchanged value raises nothing, so AddElement and Update raise these names
                // themselves.
                set {
                    if (value != _Scale) {
                        _Scale = value;
                        RaisePropertyChanged("StrokeThickness");
                        RaisePropertyChanged("LabelFontSize");
                        RaisePropertyChanged("Scale");
                    }
                }
            }
            public ImageViewModelBase.ImageTransformation Transform {
                // Updates the label transforms created by AddElement, so it is used after the
                // first AddElement.
                set {
                    AnnotationList.SetTransform(value, labelScaleTransform, labelRotateTransform);
                }
            }
            /// <summary>
            /// Reads and writes the saved record; writing parses through FromStringArray and throws
            /// on a bad record.
            /// </summary>
            public string Value {
                get { return ToString(); }
                set { FromStringArray(value.Split(',')); }
            }
            private Visibility _Show;
            public bool Show {
                get { return _Show == Visibility.Visible; }
                // Sets the ellipse and the label directly, so AddElement must have created both.
                set {
                    _Show = value ? Visibility.Visible : Visibility.Hidden;
                    _Circle.Visibility = _Show;
                    _Text.Visibility = _Show;
                }
            }
            /// <summary>
            /// Static and shared by all circles. A drawn label picks up a new value when AddElement
            /// raises LabelText.
            /// </summary>
            public static DisplayItem ShowItem {
                get { return _ShowItem; }
                set { _ShowItem = value; }
            }
            /// <summary>
            /// True only when every bit of item is set. With ShowItem 5, Center gives true,
            /// Diameter gives false, and Center | Diameter gives false.
            /// </summary>
            public static bool IsShowItem(DisplayItem item) {
                return (_ShowItem & item) == item;
            }

            /// <summary>
            /// Follows the same sequence as Line: build once, add to the canvas, apply Show and
            /// Scale, then notify. It also raises LabelText, so a changed ShowItem or spacing
            /// reaches the label.
            /// </summary>
            public void AddElement(Canvas canvas,double scale, ImageViewModelBase.ImageTransformation transform,bool show = true) {
                // The ellipse is placed with Canvas.Left and Canvas.Top at TopLeft and sized 2r by
                // 2r, not by its center and radius.
                if (_Circle == null) {
                    _Circle = new System.Windows.Shapes.Ellipse();
                    _Circle.DataContext = this;
                    _Circle.SetBinding(System.Windows.Shapes.Ellipse.WidthProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Size.Width") });
                    _Circle.SetBinding(System.Windows.Shapes.Ellipse.HeightProperty, 
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Size.Height") });
                    _Circle.SetBinding(Canvas.LeftProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("TopLeft.X") });
                    _Circle.SetBinding(Canvas.TopProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("TopLeft.Y") });
                    _Circle.SetBinding(System.Windows.Shapes.Ellipse.StrokeThicknessProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("StrokeThickness") });
                    _Circle.SetBinding(System.Windows.Shapes.Ellipse.StrokeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LineColor") });
                }
                canvas.Children.Add(_Circle);
                if (_Text == null) {
                    _Text = new System.Windows.Controls.TextBlock();
                    _Text.DataContext = this;
                    _Text.SetBinding(TextBlock.TextProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelText") });
                    _Text.SetBinding(Canvas.LeftProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelPostion.X") });
                    _Text.SetBinding(Canvas.TopProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelPostion.Y") });
                    _Text.SetBinding(TextBlock.FontSizeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelFontSize") });
                    _Text.SetBinding(TextBlock.ForegroundProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelColor") });
                    var transformGroup = new System.Windows.Media.TransformGroup();
                    if (labelScaleTransform == null) {
                        labelScaleTransform = new System.Windows.Media.ScaleTransform();
                    }
                    if (labelRotateTransform == null) {
                        labelRotateTransform = new System.Windows.Media.RotateTransform();
                    }
                    AnnotationList.SetTransform(transform, labelScaleTransform, labelRotateTransform);

                    transformGroup.Children.Add(labelScaleTransform);
                    transformGroup.Children.Add(labelRotateTransform);
                    _Text.RenderTransform = transformGroup;
                }
                canvas.Children.Add(_Text);
                this.Show = show;
                Scale = scale;
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("LineColor");
                RaisePropertyChanged("LabelFontSize");
                RaisePropertyChanged("LabelColor");
                RaisePropertyChanged("LabelText");
            }

            /// <summary>
            /// Removes both elements, detaches their bindings and nulls the fields, while keeping
            /// the label transforms for reuse.
            /// </summary>
            public void RemoveElement(Canvas canvas) {
                if (_Circle != null) {
                    canvas.Children.Remove(_Circle);
                    _Circle.DataContext = null;
                    _Circle = null;
                }
                if (_Text != null) {
                    canvas.Children.Remove(_Text);
                    _Text.DataContext = null;
                    _Text = null;
                }
            }

            /// <summary>
            /// Refreshes the style bindings that depend on static settings or Scale; LabelText is
            /// not raised here.
            /// </summary>
            public void Update() {
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("Scale");
                RaisePropertyChanged("LineColor");
                RaisePropertyChanged("LabelColor");
                RaisePropertyChanged("LabelFontSize");
            }
        }
        /// <summary>
        /// 角度
        /// </summary>
        public class Angle : ViewModelBase, IAnnotation {
            private System.Windows.Point _Start1 = new System.Windows.Point();
            private System.Windows.Point _End1 = new System.Windows.Point();
            private System.Windows.Point _Start2 = new System.Windows.Point();
            private System.Windows.Point _End2 = new System.Windows.Point();
            private System.Windows.Shapes.Line _Line1;
            private System.Windows.Shapes.Line _Line2;
            private System.Windows.Controls.TextBlock _Text;
            private double pixelSpacing;
            private double _Scale = 1.0;
            /// <summary>
            /// Starts Hidden, so a new angle shows one line and no label until Start2 is set. A
            /// parsed record makes it Visible.
            /// </summary>
            private Visibility _SecondLineVisibility = Visibility.Hidden;
            private System.Windows.Media.ScaleTransform labelScaleTransform;
            private System.Windows.Media.RotateTransform labelRotateTransform;
            private System.Windows.Vector moveVec = new System.Windows.Vector(0,0);

            /// <summary>
            /// アノテーション文字列、位置、線幅の縮小率を指定してのコンストラクタ
            /// </summary>
            /// <param name="start"></param>
            /// <param name="pixelSpacing"></param>
            /// <param name="scale"></param>
            public Angle(Point start, double pixelSpacing, double scale) {
                this.pixelSpacing = pixelSpacing;
                this._Start1 = start;
                this._End1 = start;
                this._Scale = scale;
            }
            /// <summary>
            /// DICOM保存用文字列からのコンストラクタ
            /// </summary>
            /// <param name="values"></param>
            public Angle(string[] values) {
                // Throws on a bad record, so GetInstance can catch the error and skip it.
                FromStringArray(values);
            }
            /// <summary>
            /// Angle型からのコンストラクタ
            /// </summary>
            /// <param name="src"></param>
            public Angle(Angle src) {
                // Copies through the saved record, which also marks the second line as visible.
                Value = src.ToString();
            }
            /// <summary>
            /// 保存用文字列を返す
            /// </summary>
            /// <returns></returns>
            public override string ToString() {
                // Ten fields: ANGLE, the four points as X,Y pairs in the order Start1, End1,
                // Start2, End2, then pixelSpacing, each to three invariant decimals. The spacing
                // is stored even though the label shows degrees only.
                return new List<string>() {
                        AnnotationType,
                        _Start1.X.ToString("F3", CultureInfo.InvariantCulture),
                        _Start1.Y.ToString("F3", CultureInfo.InvariantCulture),
                        _End1.X.ToString("F3", CultureInfo.InvariantCulture),
                        _End1.Y.ToString("F3", CultureInfo.InvariantCulture),
                        _Start2.X.ToString("F3", CultureInfo.InvariantCulture),
                        _Start2.Y.ToString("F3", CultureInfo.InvariantCulture),
                        _End2.X.ToString("F3", CultureInfo.InvariantCulture),
                        _End2.Y.ToString("F3", CultureInfo.InvariantCulture),
                        pixelSpacing.ToString("F3", CultureInfo.InvariantCulture)
                    }.Append(",");
            }
            private void FromStringArray(string[] values) {
                // Exactly ten fields with ANGLE first, or it throws.
                if (values.Count() != 10) {
                    throw new Exception("Annotation Angle items string is invalid!!");
                }
                if (values[0] != AnnotationType) {
                    throw new Exception("Annotation Angle AnnotationType string is invalid!!");
                }
                _Start1.X = Double.Parse(values[1], CultureInfo.InvariantCulture);
                _Start1.Y = Double.Parse(values[2], CultureInfo.InvariantCulture);
                _End1.X = Double.Parse(values[3], CultureInfo.InvariantCulture);
                _End1.Y = Double.Parse(values[4], CultureInfo.InvariantCulture);
                _Start2.X = Double.Parse(values[5], CultureInfo.InvariantCulture);
                _Start2.Y = Double.Parse(values[6], CultureInfo.InvariantCulture);
                _End2.X = Double.Parse(values[7], CultureInfo.InvariantCulture);
                _End2.Y = Double.Parse(values[8], CultureInfo.InvariantCulture);
                pixelSpacing = Double.Parse(values[9], CultureInfo.InvariantCulture);
                // Any parsed angle counts as complete, so the second line and the label are shown.
                _SecondLineVisibility = Visibility.Visible;
            }

            //static Initializer
            public static string AnnotationType = "ANGLE";
            public static double FontSize = 12.0;
            public static double LineWidth = 1.0;
            private static string _Color = "Yellow";
            private static System.Windows.Media.Brush _Brush = null;
            public static string Color {
                get { return _Color; }
                set {
                    _Color = value;
                    _Brush = AnnotationList.GetBrush(value);
                }
            }
            /// <summary>
            /// Four fields like Line: ANGLE, color, font size and line width, e.g.
            /// ANGLE,Yellow,12,1.
            /// </summary>
            public static string[] SettingValue {
                get {
                    return new string[] { AnnotationType, _Color, FontSize.ToString(CultureInfo.InvariantCulture), LineWidth.ToString(CultureInfo.InvariantCulture) };
                }
                // Ignores null, a length other than four, or another type's name. A later parse
                // failure keeps the fields already applied.
                set {
                    if (value == null) { return; }
                    if (value.Length != 4) { return; }
                    if (value[0] != AnnotationType) { return; }
                    try {
                        Color = value[1];
                        FontSize = Double.Parse(value[2], CultureInfo.InvariantCulture);
                        LineWidth = Double.Parse(value[3], CultureInfo.InvariantCulture);
                    } catch { }
                }
            }

            //interface IAnnotation
            public System.Windows.Point Start1 {
                get { return _Start1; }
                set {
                    if (value != _Start1) {
                        _Start1 = value;
                        RaisePropertyChanged("Start1");
                    }
                }
            }
            public System.Windows.Point End1 {
                get { return _End1; }
                set {
                    if (value != _End1) {
                        moveVec = _End1 - value;
                        _End1 = value;
                        RaisePropertyChanged("End1");
                    }
                }
            }
            public System.Windows.Point Start2 {
                get { return _Start2; }
                set {
                    if (value != _Start2) {
                        _Start2 = value;
                        End2 = value;
                        RaisePropertyChanged("Start2");
                        RaisePropertyChanged("LabelText");
                        SecondLineVisibility = Visibility.Visible;
                    }
                }
            }
            public System.Windows.Point End2 {
                get { return _End2; }
                set {
                    if (value != _End2) {
                        moveVec = _End2 - value;
                        _End2 = value;
                        RaisePropertyChanged("End2");
                        RaisePropertyChanged("LabelPostion");
                        RaisePropertyChanged("LabelText");
                    }
                }
            }
            public Point LabelPostion {
                get {
                    if (SecondLineVisibility == Visibility.Hidden) {
                        return _End1;
                    }
                    return _End2;
                }
            }
            public double LabelFontSize {
                get { return FontSize / _Scale; }
            }
            public System.Windows.Media.Brush LineColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            public System.Windows.Media.Brush LabelColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            public string LabelText {
                get {
                    if(SecondLineVisibility==Visibility.Hidden) {
                        return null;
                    }
                    Vector vec1 = _End1 - _Start1;
                    Vector vec2 = _End2 - _Start2;
                    double angle = Math.Abs(Vector.AngleBetween(vec1, vec2));
                    angle = angle > 180.0 ? 180.0 - angle : angle;
                    return string.Format("{0} deg.",angle.ToString("F2")); 
                }
            }
            public double StrokeThickness {
                // LineWidth divided by Scale, applied to both lines.
                get { return LineWidth / _Scale; }
            }
            public double Scale {
                get { return _Scale; }
                set {
                    if (value != _Scale) {
                        _Scale = value;
                        RaisePropertyChanged("Scale");
                        RaisePropertyChanged("LabelFontSize");
                        RaisePropertyChanged("StrokeThickness");
                    }
                }
            }
            public Visibility SecondLineVisibility {
                get { return _SecondLineVisibility; }
                set {
                    if (_SecondLineVisibility != value) {
                        _SecondLineVisibility = value;
                        RaisePropertyChanged("SecondLineVisibility");
                    }
                }
            }
            public ImageViewModelBase.ImageTransformation Transform {
                set {
                    // Updates the label transforms created by AddElement, so it is used after the
                    // first AddElement.
                    AnnotationList.SetTransform(value, labelScaleTransform, labelRotateTransform);
                }
            }
            public string Value {
                get { return ToString(); }
                set { FromStringArray(value.Split(',')); }
            }
            private Visibility _Show;
            public bool Show {
                get { return _Show == Visibility.Visible; }
                set {
                    _Show = value ? Visibility.Visible : Visibility.Hidden;
                    _Line1.Visibility = _Show;
                    _Line2.Visibility = _Show;
                    _Text.Visibility = _Show;
                }
            }
            public void AddElement(Canvas canvas, double scale, ImageViewModelBase.ImageTransformation transform, bool show = true) {
                if(_Line1 == null) {
                    _Line1 = new System.Windows.Shapes.Line();
                    _Line1.DataContext = this;
                    _Line1.SetBinding(System.Windows.Shapes.Line.X1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start1.X") });
                    _Line1.SetBinding(System.Windows.Shapes.Line.Y1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start1.Y") });
                    _Line1.SetBinding(System.Windows.Shapes.Line.X2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End1.X") });
                    _Line1.SetBinding(System.Windows.Shapes.Line.Y2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End1.Y") });
                    _Line1.SetBinding(System.Windows.Shapes.Line.StrokeThicknessProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("StrokeThickness") });
                    _Line1.SetBinding(System.Windows.Shapes.Line.StrokeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LineColor") });
                }
                canvas.Children.Add(_Line1);
                
                if (_Line2 == null) {
                    _Line2 = new System.Windows.Shapes.Line();
                    _Line2.DataContext = this;
                    _Line2.SetBinding(System.Windows.Shapes.Line.X1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start2.X") });
                    _Line2.SetBinding(System.Windows.Shapes.Line.Y1Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Start2.Y") });
                    _Line2.SetBinding(System.Windows.Shapes.Line.X2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End2.X") });
                    _Line2.SetBinding(System.Windows.Shapes.Line.Y2Property,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("End2.Y") });
                    _Line2.SetBinding(System.Windows.Shapes.Line.StrokeThicknessProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("StrokeThickness") });
                    _Line2.SetBinding(System.Windows.Shapes.Line.StrokeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LineColor") });
                    _Line2.SetBinding(System.Windows.Shapes.Line.VisibilityProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("SecondLineVisibility") });
                }
                canvas.Children.Add(_Line2);
                if (_Text == null) {
                    _Text = new System.Windows.Controls.TextBlock();
                    _Text.DataContext = this;
                    _Text.SetBinding(TextBlock.TextProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelText") });
                    _Text.SetBinding(Canvas.LeftProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelPostion.X") });
                    _Text.SetBinding(Canvas.TopProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelPostion.Y") });
                    _Text.SetBinding(TextBlock.FontSizeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelFontSize") });
                    _Text.SetBinding(TextBlock.ForegroundProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelColor") });
                    var transformGroup = new System.Windows.Media.TransformGroup();
                    if (labelScaleTransform == null) {
                        labelScaleTransform = new System.Windows.Media.ScaleTransform();
                    }
                    if (labelRotateTransform == null) {
                        labelRotateTransform = new System.Windows.Media.RotateTransform();
                    }
                    AnnotationList.SetTransform(transform, labelScaleTransform, labelRotateTransform);

                    transformGroup.Children.Add(labelScaleTransform);
                    transformGroup.Children.Add(labelRotateTransform);
                    _Text.RenderTransform = transformGroup;
                }
                canvas.Children.Add(_Text);
                this.Show = show;
                Scale = scale;
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("LineColor");
                RaisePropertyChanged("LabelFontSize");
                RaisePropertyChanged("LabelColor");
            }

            /// <summary>
            /// Removes all three elements, detaches their bindings and nulls the fields. The next
            /// AddElement rebuilds them, and the label transforms are kept.
            /// </summary>
            public void RemoveElement(Canvas canvas) {
                if (_Line1 != null) {
                    canvas.Children.Remove(_Line1);
                    _Line1.DataContext = null;
                    _Line1 = null;
                }
                if (_Line2 != null) {
                    canvas.Children.Remove(_Line2);
                    _Line2.DataContext = null;
                    _Line2 = null;
                }
                if (_Text != null) {
                    canvas.Children.Remove(_Text);
                    _Text.DataContext = null;
                    _Text = null;
                }
            }

            /// <summary>
            /// Refreshes the style bindings shared by both lines and the label.
            /// </summary>
            public void Update() {
                RaisePropertyChanged("StrokeThickness");
                RaisePropertyChanged("Scale");
                RaisePropertyChanged("LineColor");
                RaisePropertyChanged("LabelColor");
                RaisePropertyChanged("LabelFontSize");
            }
        }
        /// <summary>
        /// テキスト
        /// </summary>
        public class Text : ViewModelBase, IAnnotation {
            /// <summary>
            /// _Position is the text's top-left point on the canvas, bound to Canvas.Left and
            /// Canvas.Top. _Value is the displayed text, exposed as StringValue.
            /// </summary>
            private System.Windows.Point _Position = new System.Windows.Point();
            private string _Value = String.Empty;
            private System.Windows.Controls.TextBlock _Text;
            private double _Scale = 1.0;
            private System.Windows.Media.ScaleTransform labelScaleTransform;
            private System.Windows.Media.RotateTransform labelRotateTransform;
            private System.Windows.Vector moveVec = new System.Windows.Vector(0,0);

            /// <summary>
            /// アノテーション文字列、位置、線幅の縮小率を指定してのコンストラクタ
            /// </summary>
            /// <param name="pos"></param>
            /// <param name="value"></param>
            /// <param name="scale"></param>
            public Text(Point pos,string value,double scale) {
                // value is the text to show, not a saved record, and is stored as given.
                this._Position = pos;
                this._Value = value;
                this._Scale = scale;
            }
            /// <summary>
            /// Parses a record already split on ','. Commas inside the text were escaped when it
            /// was written, so they do not add fields.
            /// </summary>
            public Text(string[] values) {
                FromStringArray(values);
            }
            public Text(Text src) {
                // Copies through the escaped record, which round-trips the position to three
                // decimals and the text exactly.
                Value = src.ToString();
            }

            /// <summary>
            /// 保存用文字列を返す
            /// </summary>
            /// <returns></returns>
            public override string ToString() {
                // Four fields: TEXT, X, Y and the escaped text. '%' is escaped first so the '%'
                // signs added for ',' and '|' are not escaped again; a,b|c% becomes a%2Cb%7Cc%25.
                return new List<string>() {
                        AnnotationType,
                        _Position.X.ToString("F3", CultureInfo.InvariantCulture),
                        _Position.Y.ToString("F3", CultureInfo.InvariantCulture),
                        // 保存用文字列の区切り文字(',' '|')と'%'はエスケープする
                        _Value.Replace("%", "%25").Replace(",", "%2C").Replace("|", "%7C")
                    }.Append(",");
            }

            private void FromStringArray(string[] values) {
                // Exactly four fields with TEXT first, or it throws.
                if (values.Count() != 4) {
                    throw new Exception("Annotation Text items string is invalid!!");
                }
                if (values[0] != AnnotationType) {
                    throw new Exception("Annotation Text AnnotationType string is invalid!!");
                }
                _Position.X = Double.Parse(values[1], CultureInfo.InvariantCulture);
                _Position.Y = Double.Parse(values[2], CultureInfo.InvariantCulture);
                // Decoding runs in reverse order with %25 last. A literal %2C in the text, stored
                // as %252C, therefore comes back as %2C and not as ','.
                _Value = values[3].Replace("%7C", "|").Replace("%2C", ",").Replace("%25", "%");
            }

            //static Initializer
            public static string AnnotationType = "TEXT";
            /// <summary>
            /// Text has a font size and a color but no line width.
            /// </summary>
            public static double FontSize = 12.0;
            private static string _Color = "Yellow";
            private static System.Windows.Media.Brush _Brush = null;
            public static string Color {
                get { return _Color; }
                set {
                    _Color = value;
                    _Brush = AnnotationList.GetBrush(value);
                }
            }
            /// <summary>
            /// Three fields: TEXT, color and font size, e.g. TEXT,Yellow,12.
            /// </summary>
            public static string[] SettingValue {
                get {
                    return new string[] { AnnotationType, _Color, FontSize.ToString(CultureInfo.InvariantCulture) };
                }
                // Ignores null, a length other than three, or another type's name. A bad font size
                // keeps the new color.
                set {
                    if (value == null) { return; }
                    if (value.Length != 3) { return; }
                    if (value[0] != AnnotationType) { return; }
                    try {
                        Color = (value[1]);
                        FontSize = Double.Parse(value[2], CultureInfo.InvariantCulture);
                    } catch { }
                }
            }

            //interface IAnnotation
            public System.Windows.Point Position {
                get { return _Position; }
                set {
                    if (value != _Position) {
                        _Position = value;
                        RaisePropertyChanged("Position");
                    }
                }
            }
            /// <summary>
            /// The text shown in the TextBlock; setting it notifies that binding. Value remains the
            /// escaped record.
            /// </summary>
            public string StringValue {
                get { return _Value; }
                set {
                    if (_Value != value) {
                        _Value = value;
                        RaisePropertyChanged("StringValue");
                    }
                }
            }
            public System.Windows.Media.Brush LabelColor {
                get {
                    if (_Brush == null) {
                        _Brush = AnnotationList.GetBrush(Color);
                    }
                    return _Brush;
                }
            }
            public double LabelFontSize {
                // FontSize divided by Scale: 12 at Scale 2 gives 6.
                get { return FontSize / _Scale; }
            }
            public double Scale {
                get { return _Scale; }
                // An unchanged value raises nothing, so AddElement raises LabelFontSize itself.
                set {
                    if (value != _Scale) {
                        _Scale = value;
                        RaisePropertyChanged("Scale");
                        RaisePropertyChanged("LabelFontSize");
                    }
                }
            }
            public ImageViewModelBase.ImageTransformation Transform {
                // Updates the label transforms created by AddElement, so it is used after the
                // first AddElement.
                set {
                    AnnotationList.SetTransform(value, labelScaleTransform, labelRotateTransform);
                }
            }
            public string Value {
                get { return ToString(); }
                set { FromStringArray(value.Split(',')); }
            }
            private Visibility _Show;
            public bool Show {
                get { return _Show == Visibility.Visible; }
                // Sets the TextBlock directly, so AddElement must have created it.
                set {
                    _Show = value ? Visibility.Visible : Visibility.Hidden;
                    _Text.Visibility = _Show;
                }
            }
            /// <summary>
            /// Builds the TextBlock once, bound to StringValue, Position, LabelFontSize and
            /// LabelColor, with the same scale-then-rotate label transforms as the other types. It
            /// then adds the TextBlock, applies Show and Scale, and raises the style names.
            /// </summary>
            public void AddElement(Canvas canvas, double scale, ImageViewModelBase.ImageTransformation transform, bool show = true) {
                if (_Text == null) {
                    _Text = new System.Windows.Controls.TextBlock();
                    _Text.DataContext = this;
                    _Text.SetBinding(TextBlock.TextProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("StringValue") });
                    _Text.SetBinding(Canvas.LeftProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Position.X") });
                    _Text.SetBinding(Canvas.TopProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("Position.Y") });
                    _Text.SetBinding(TextBlock.FontSizeProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelFontSize") });
                    _Text.SetBinding(TextBlock.ForegroundProperty,
                        new System.Windows.Data.Binding() { Path = new PropertyPath("LabelColor") });
                    var transformGroup = new System.Windows.Media.TransformGroup();
                    if (labelScaleTransform == null) {
                        labelScaleTransform = new System.Windows.Media.ScaleTransform();
                    }
                    if (labelRotateTransform == null) {
                        labelRotateTransform = new System.Windows.Media.RotateTransform();
                    }
                    AnnotationList.SetTransform(transform, labelScaleTransform, labelRotateTransform);

                    transformGroup.Children.Add(labelScaleTransform);
                    transformGroup.Children.Add(labelRotateTransform);
                    _Text.RenderTransform = transformGroup;
                }
                canvas.Children.Add(_Text);
                this.Show = show;
                Scale = scale;
                RaisePropertyChanged("LabelFontSize");
                RaisePropertyChanged("LabelColor");
            }

            /// <summary>
            /// Removes the TextBlock, detaches its bindings and nulls the field, keeping the label
            /// transforms for the next AddElement.
            /// </summary>
            public void RemoveElement(Canvas canvas) {
                if (_Text != null) {
                    canvas.Children.Remove(_Text);
                    _Text.DataContext = null;
                    _Text = null;
                }
            }

            /// <summary>
            /// Refreshes the color and font size bindings, which depend on static settings and
            /// Scale.
            /// </summary>
            public void Update() {
                RaisePropertyChanged("LabelColor");
                RaisePropertyChanged("LabelFontSize");
            }
        }
    }
}
