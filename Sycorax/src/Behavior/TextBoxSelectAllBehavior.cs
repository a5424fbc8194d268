/*
 * Adds an attached boolean property that, when set true on a TextBox, selects all its text
 * whenever the box gains focus or receives a mouse press.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Behavior {
  public class TextBoxSelectAllBehavior {

    public static readonly DependencyProperty IsFocusSelectProperty =
        DependencyProperty.RegisterAttached("IsFocusSelect", typeof(bool), typeof(TextBoxSelectAllBehavior), new UIPropertyMetadata(false, IsFocusSelectChanged));

    [AttachedPropertyBrowsableForType(typeof(TextBox))]
    public static bool GetIsFocusSelect(DependencyObject obj) {
      return (bool)obj.GetValue(IsFocusSelectProperty);
    }

    [AttachedPropertyBrowsableForType(typeof(TextBox))]
    public static void SetIsFocusSelect(DependencyObject obj, bool value) {
      obj.SetValue(IsFocusSelectProperty, value);
    }

    private static void IsFocusSelectChanged(DependencyObject sender , DependencyPropertyChangedEventArgs e) {
      TextBox _TextBox=sender as TextBox;
      // Targets that are not TextBox instances are ignored.
      if (_TextBox==null) {
        return;
      }
      bool newValue=(bool)e.NewValue;
      bool oldValue=(bool)e.OldValue;
      // The old handlers are removed before the new ones are added, so setting true twice never
      // hooks the events twice.
      if (oldValue) {
        _TextBox.GotFocus -= textBox_GotFocus;
        _TextBox.PreviewMouseDown -= textBox_GotFocus;
      }
      if (newValue) {
        _TextBox.GotFocus += textBox_GotFocus;
        // PreviewMouseDown shares the handler, so a click selects all even when the box already
        // has focus.
        _TextBox.PreviewMouseDown += textBox_GotFocus;
      }
    }

    static void textBox_GotFocus(object sender, RoutedEventArgs e) {
      var textBox = sender as TextBox;
      if (textBox==null) {
        return;
      }
      textBox.SelectAll();
    }

  }
}
