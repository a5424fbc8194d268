/*
 * Keeps a zoom factor and a fixed list of zoom presets in step, so a host can bind either the
 * number SelectedValue or the chosen list entry. Setting SelectedValue runs the change callback,
 * which looks the number up in ZoomItems and assigns SelectedItem. Assigning SelectedItem writes
 * its factor back to SelectedValue and raises PropertyChanged for the inner combo box bound in the
 * constructor. The round trip ends because the write-back carries the same factor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
namespace Sycorax.Controls
{
    /// <summary>
    /// 倍率コンボボックス
    /// </summary>
    public partial class ZoomComboBox : UserControl, INotifyPropertyChanged
    {
        //表示する倍率
        private static KeyValuePair<string, double>?[] ZoomItems = new KeyValuePair<string, double>?[] {
            new KeyValuePair<string,double>("25%",0.25),
            new KeyValuePair<string,double>("50%",0.5),
            new KeyValuePair<string,double>("75%",0.75),
            new KeyValuePair<string,double>("100%",1),
            new KeyValuePair<string,double>("150%",1.5),
            new KeyValuePair<string,double>("200%",2),
            new KeyValuePair<string,double>("250%",2.5),
            new KeyValuePair<string,double>("300%",3),
            new KeyValuePair<string,double>("350%",3.5),
            new KeyValuePair<string,double>("400%",4),
            new KeyValuePair<string,double>("450%",4.5),
            new KeyValuePair<string,double>("500%",5),
            new KeyValuePair<string,double>("550%",5.5),
            new KeyValuePair<string,double>("600%",6),
            new KeyValuePair<string,double>("650%",6.5),
            new KeyValuePair<string,double>("700%",7),
            new KeyValuePair<string,double>("750%",7.5),
            new KeyValuePair<string,double>("800%",8),
        };

        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(double), typeof(ZoomComboBox), new PropertyMetadata(Value_PropertyChanged));

        private static void Value_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ZoomComboBox cb = (o as ZoomComboBox);
            double value = (double)e.NewValue;
            // A number not in the list, such as 1.25, gives null, which the SelectedItem setter
            // stores without touching SelectedValue.
            cb.SelectedItem = cb.GetSelectedItem(value);
        }

        public ZoomComboBox()
        {
            InitializeComponent();
            // only the inner combo box binds to this control, so a host can bind SelectedValue
            this.cmb.DataContext = this;
            this.cmb.ItemsSource = ZoomItems;
        }

        /// <summary>倍率</summary>
        public double SelectedValue
        {
            get { return (double)GetValue(SelectedValueProperty); }
            set
            {
                this.SetValue(SelectedValueProperty, value);
            }
        }

        /// <summary>
        /// Starts at index 3, the "100%" entry with factor 1.
        /// </summary>
        private KeyValuePair<string, double>? _SelectedItem = ZoomItems[3];

        /// <summary>選択されている項目</summary>
        public KeyValuePair<string, double>? SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                // When old and new entries both exist, an entry with the same factor is ignored,
                // which ends the trip from SelectedValue back into this setter.
                if (value.HasValue && _SelectedItem.HasValue)
                {
                    if (_SelectedItem.Value.Value != value.Value.Value)
                    {
                        _SelectedItem = value;
                        // Example: picking "200%" while "100%" is held stores it and sets
                        // SelectedValue to 2, whose callback finds the same "200%" entry and comes
                        // back here doing nothing.
                        this.SelectedValue = value.Value.Value;
                        OnPropertyChanged("SelectedItem");
                    }
                }
                else
                {
                    // Reached when either side is null: clearing keeps the last SelectedValue, and
                    // the first entry after null writes its factor.
                    _SelectedItem = value;
                    if (_SelectedItem.HasValue)
                    {
                        SelectedValue = SelectedItem.Value.Value;
                    }
                    OnPropertyChanged("SelectedItem");
                }
            }
        }

        private KeyValuePair<string, double>? GetSelectedItem(double value)
        {
            foreach (var item in ZoomItems)
            {
                var kpv = item.Value;
                // Exact double comparison, so only a listed factor matches.
                if (kpv.Value == value)
                {
                    return kpv;
                }
            }
            return null;
        }



        /// <summary>
        /// プロパティの変更を通知するイベント。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティの変更を通知します。
        /// </summary>
        /// <param name="name">プロパティの名前。</param>
        protected virtual void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged == null)
                return;

            this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
