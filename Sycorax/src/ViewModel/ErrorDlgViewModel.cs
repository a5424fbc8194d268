/*
 * View model for an error dialog. It holds a headline message and a detail text, built from a
 * single string, a sequence of lines, or an exception's message and stack trace. It also supplies
 * the system error icon and a command that copies both texts to the clipboard. Every constructor
 * ends by calling Setup, which creates that command.
 */
namespace Sycorax.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;

    using Sycorax.Common;

    /// <summary>
    /// エラー通知用ダイアログビューモデル
    /// </summary>
    public class ErrorDlgViewModel : ViewModelBase
    {
        public string Errors { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// エラーのアイコンを取得します。
        /// </summary>
        public BitmapSource Icon
        {
            get
            {
                // Converts the icon handle on every read, so each access returns a new
                // BitmapSource.
                var icon = System.Drawing.SystemIcons.Error;
                return Imaging.CreateBitmapSourceFromHIcon(
                                        icon.Handle,
                                        Int32Rect.Empty,
                                        BitmapSizeOptions.FromEmptyOptions());
            }
        }


        public DelegateCommand CopyToClipbordCommand { get; set; }

        public ErrorDlgViewModel(string message, string detail)
        {
            this.Errors = detail;
            this.Message = message;
            this.Setup();
        }

        public ErrorDlgViewModel(string message, IEnumerable<string> detail)
        {

            var builder = new StringBuilder();
            foreach (var item in detail)
            {
                // AppendLine gives every detail item its own line, including a trailing newline
                // after the last one.
                builder.AppendLine(item);
            }
            this.Errors = builder.ToString();
            this.Message = message;
            this.Setup();
        }


        public ErrorDlgViewModel(Exception ex)
        {
            // StackTrace can be null for an exception that was never thrown. The copied text then
            // ends with an empty line, because AppendLine(null) writes only the newline.
            this.Errors = ex.StackTrace;
            this.Message = ex.Message;
            this.Setup();
        }

        /// <summary>
        /// 設定
        /// </summary>
        private void Setup()
        {
            this.CopyToClipbordCommand = new DelegateCommand(() =>
            {
                var content = new StringBuilder();
                content.AppendLine(this.Message);
                content.AppendLine(this.Errors);
                // The copied text is the message line followed by the details. Clipboard calls
                // need an STA thread, which the WPF UI thread is.
                Clipboard.SetData(DataFormats.Text, content.ToString());
            });
        }
    }
}
