/*
 * Base of the view models: raises PropertyChanged for the property named. RaisePropertyChanged is
 * public because a view model may notify for another (MainViewModel does for each series' image
 * view).
 */
using System.ComponentModel;

namespace Sycorax.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティの変更を通知する
        /// </summary>
        /// <param name="propertyName">変更されたプロパティ名</param>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
