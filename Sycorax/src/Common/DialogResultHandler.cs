/*
 * An attached property lets a binding close a dialog: whenever its value changes on a Window, the
 * new value is copied to that window's DialogResult.
 */
using System.Windows;

namespace Sycorax.Common
{
    public sealed class DialogResultHandler
    {
        public static readonly DependencyProperty
        DialogResultProperty = DependencyProperty.RegisterAttached(
            "DialogResult", typeof(bool?), typeof(DialogResultHandler),
            new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            {
                // Changes on any element other than a Window are ignored.
                Window window = d as Window;
                if (window != null)
                    window.DialogResult = e.NewValue as bool?;
            }));

        public static void
        SetDialogResult(Window target, bool? value)
        {
            target.SetValue(DialogResultProperty, value);
        }
    }
}
