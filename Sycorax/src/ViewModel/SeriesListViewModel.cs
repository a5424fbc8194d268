/*
 * View model for the Series pane, holding the series rows, the selected row and a visibility flag.
 * SelectSeries hands the selected row to App.MainVM.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;




namespace Sycorax.ViewModel
{
    public class SeriesListViewModel : PaneViewModel
    {

        /// <summary>
        /// An ObservableCollection, so bound views see adds and removals such as those made by
        /// Remove.
        /// </summary>
        public ObservableCollection<SeriesViewModel> SeriesList { get; private set; }

        private SeriesViewModel selectedRowItem;
        public SeriesViewModel SelectedRowItem
        {
            get
            {
                return selectedRowItem;
            }
            set
            {
                if (selectedRowItem != value)
                {
                    selectedRowItem = value;
                    RaisePropertyChanged("SelectedRowItem");

                }
            }
        }

        public SeriesListViewModel()
        {
            SeriesList = new ObservableCollection<SeriesViewModel>();
            // The title is a fixed, unlocalized string.
            Title = "Series";

        }

        public void Remove(SeriesViewModel series)
        {
            SeriesList.Remove(series);
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    RaisePropertyChanged("IsVisible");
                }
            }
        }

        /// <summary>
        /// The pane starts visible.
        /// </summary>
        private bool _isVisible = true;

        public void SelectSeries()
        {

            // Passes the current selection, which is null when no row is selected.
            App.MainVM.SelectSeries(SelectedRowItem);

        }

    }

}
