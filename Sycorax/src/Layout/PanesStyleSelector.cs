/*
 * Picks a dock pane style from the type of the view model behind the pane. Series-list and series
 * view models get their configured styles, and anything else falls back to the base choice.
 */
using System.Windows;
using System.Windows.Controls;
using Sycorax.ViewModel;

namespace Sycorax.Layout
{
    class PanesStyleSelector : StyleSelector
    {
        public Style SeriesListStyle { get; set; }
        public Style SeriesStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is SeriesListViewModel)
                return SeriesListStyle;

            if (item is SeriesViewModel)
                return SeriesStyle;

            return base.SelectStyle(item, container);
        }
    }
}
