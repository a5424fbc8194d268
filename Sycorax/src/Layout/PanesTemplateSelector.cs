/*
 * Chooses the WPF data template for a pane from the runtime type of its view model, using two
 * templates set on its properties.
 */
namespace Sycorax.Layout
{
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Win32;
    using NLog;
    using Sycorax.Common;
    using Sycorax.Model;
    using Sycorax.Threads;
    using Sycorax.ViewModel;
    using MessageBox = System.Windows.MessageBox;

    internal class PanesTemplateSelector : DataTemplateSelector
    {
        public PanesTemplateSelector()
        {
        }

        /// <summary>
        /// If left unset, SelectTemplate returns null for a SeriesViewModel.
        /// </summary>
        public DataTemplate SeriesViewTemplate
        {
            get;
            set;
        }

        public DataTemplate SeriesListViewTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// SeriesViewModel is tested first; any other item falls to the base selector, which
        /// returns null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Set correct template for the view model.
            if (item is SeriesViewModel)
            {
                return this.SeriesViewTemplate;
            }
            else if (item is SeriesListViewModel)
            {
                return this.SeriesListViewTemplate;
            }

            // In all other cases return defalt template.
            return base.SelectTemplate(item, container);
        }
    }
}
