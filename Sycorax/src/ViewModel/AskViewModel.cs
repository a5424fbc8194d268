/*
 * Holds the message and two check-box flags of a confirmation dialog. Each setter raises
 * PropertyChanged only when the value actually changes, so repeated equal assignments do not
 * refresh bindings.
 */
namespace Sycorax.ViewModel
    {
    /// <summary>
    /// 確認ダイアログ用のビューモデル
    /// 表示したいメッセージと「次から表示しない」のフラグを設定する
    /// </summary>
    public class AskViewModel : ViewModelBase
        {
        /// <summary>
        /// 表示メッセージ
        /// </summary>
        public string Message
            {
            get { return mMessage; }
            set
                {
                if( mMessage == value )
                    {
                    return;
                    }
                mMessage = value;
                this.RaisePropertyChanged( "Message" );
                }
            }
        string mMessage;

	    /// <summary>
	    /// 「次から表示しない」フラグ
	    /// </summary>
        public bool DisplayAtStartUp
            {
            get { return mDisplayAtStartup; }
            set
                {
                if( mDisplayAtStartup == value )
                    {
                    return;
                    }
                mDisplayAtStartup = value;
                // The raised name must match the property name exactly, or bindings to
                // DisplayAtStartUp will not update.
                this.RaisePropertyChanged( "DisplayAtStartUp" );
                }
            }
        bool mDisplayAtStartup;


        /// <summary>
        /// "次から表示しない"チェックボックスを表示するか
        /// </summary>
        public bool ShowDisplayAtStartUp
           {
            get { return mbShowDisplayAtStartUp; }
            set
               {
               if( mbShowDisplayAtStartUp == value )
                   {
                   return;
                   }
               mbShowDisplayAtStartUp = value;
               this.RaisePropertyChanged( "ShowDisplayAtStartUp" );
               }
            }
        /// <summary>
        /// Defaults to true, so the check box is shown unless a caller hides it.
        /// </summary>
        bool mbShowDisplayAtStartUp = true;
        }
}
