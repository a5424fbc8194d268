/*
 * Base view model for docking panes, holding a title, icon, content id, and selection and focus
 * flags. Each setter raises PropertyChanged with its own property name. Derived panes set the icon
 * through the protected setter and inherit the rest.
 */
using System.Windows;
using System.Windows.Media;

 
using Sycorax.Common;

namespace Sycorax.ViewModel
{
    public class PaneViewModel : ViewModelBase
    {

        public PaneViewModel() { }

        private string _title;
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                // Uses ordinary string equality, so assigning an equal title raises no
                // notification.
                if (_title != value)
                {
                    _title = value;
                   

                    RaisePropertyChanged("Title");
          
                }
            }
        }

        private ImageSource _IconSource;
        public ImageSource IconSource
        {
            get { return _IconSource; }
            // Unlike the other setters, this one notifies on every assignment, even when the value
            // is unchanged.
            protected set
            {
                _IconSource = value;
                RaisePropertyChanged("IconSource");
            }
        }

        private string _contentId;
        /// <summary>
        /// Gets or sets a unique ID for the content
        /// </summary>
        public string ContentId
        {
            get
            {
                return _contentId;
            }
            set
            {
                // Notifies only when the id actually changes.
                if (_contentId != value)
                {
                    _contentId = value;
                    RaisePropertyChanged("ContentId");
          
                }
            }
        }

        private bool _isSelected;
        /// <summary>
        /// Gets or sets a value indicating whether the content is selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Assigning the current value raises no notification.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }


        private bool _isActive;
        /// <summary>
        /// Gets or sets a value indicating whether the content has the focus.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    RaisePropertyChanged("IsActive");
                }
            }
        }

             

    }
}
