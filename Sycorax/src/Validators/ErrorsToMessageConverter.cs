/*
 * Converts a WPF collection of validation errors into one string for display, with one line per
 * error. It works only one way: converting back is not supported.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Data;

namespace Sycorax.Validators
{
    /// <summary>
    /// ValidationErros를 문서열로 변환합니다.
    /// </summary>
    public class ErrorsToMessageConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            StringBuilder message = new StringBuilder();

            ReadOnlyCollection<ValidationError> errs = value as ReadOnlyCollection<ValidationError>;

            if (errs != null)
            {
                // Errors whose ErrorContent is null are skipped. Every other error ends with a
                // line break, so two errors give two lines plus a trailing newline. Any value that
                // is not this collection type gives an empty string.
                foreach (var e in errs.Where(e => e.ErrorContent != null))
                {
                    message.AppendLine(e.ErrorContent.ToString());
                }
            }

            return message.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
