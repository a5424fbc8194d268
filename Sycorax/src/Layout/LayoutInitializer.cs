/*
 * Decides where the docking manager places new tool panes. Anchorables go into the pane named
 * ListPane. Documents, and anything bound for a floating window, keep the default placement.
 */
#region Imports

using System.Linq;
using AvalonDock.Layout;

#endregion


namespace Sycorax.Layout
{
    /// <summary>
    /// Docking layout update strategy
    /// </summary>
    internal class LayoutInitializer : ILayoutUpdateStrategy
    {
        /// <summary>
        /// Put anchorables into the list pane
        /// </summary>
        public bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer)
        {
            // Returning false leaves placement to the docking manager, so panes bound for a
            // floating window stay there.
            if (destinationContainer != null && destinationContainer.FindParent<LayoutFloatingWindow>() != null)
            {
                return false;
            }

            LayoutAnchorablePane listPane = layout.Descendents()
                .OfType<LayoutAnchorablePane>()
                .FirstOrDefault(d => d.Name == "ListPane");

            if (listPane != null)
            {
                listPane.Children.Add(anchorableToShow);
                // Returning true tells the docking manager the pane has already been placed.
                return true;
            }

            // With no pane named ListPane in the layout, the anchorable falls back to default
            // placement.
            return false;
        }

        public void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown)
        {
        }

        public bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer)
        {
            return false;
        }

        public void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown)
        {
        }
    }
}
