/*
 * Hosts a tab control with a single, empty image tab; the code-behind does nothing beyond loading
 * that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Controls
{
    /// <summary>
    /// w‚Ìƒƒ_ƒtƒbƒOX‚¦‚Ég—p‚·‚é XAML ƒR[ƒh‚Ì—á
    ///
    ///     ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:TabToolBar/>
    ///
    ///
    /// ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:TabToolBar/>
    ///
    /// </summary>
    public partial class TabToolBar :  System.Windows.Controls.UserControl
    {
        public TabToolBar()
        {
            this.InitializeComponent();
        }
    }
}
