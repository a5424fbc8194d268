/*
 * Stand-in for the layout items of the AvalonDock docking library (namespace AvalonDock.Controls),
 * which is not served. The docking manager makes one LayoutItem per content it shows; the style
 * that DockingManager.LayoutItemContainerStyleSelector picks is applied to it, and its DataContext
 * is the item itself, so the style's setters bind the content as "Model.X" (for example
 * {Binding Model.Title}). The tab that shows the content follows Title, Visibility, IsSelected and
 * CloseCommand of its item.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using AvalonDock.Layout;

namespace AvalonDock.Controls
{
    /// <summary>
    /// The view side of one content of the layout.
    /// </summary>
    public abstract class LayoutItem : FrameworkElement
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(LayoutItem), new FrameworkPropertyMetadata(null, OnModelPropertyChanged));

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            "IconSource", typeof(ImageSource), typeof(LayoutItem), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ContentIdProperty = DependencyProperty.Register(
            "ContentId", typeof(string), typeof(LayoutItem), new FrameworkPropertyMetadata(null, OnModelPropertyChanged));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(LayoutItem), new FrameworkPropertyMetadata(false, OnModelPropertyChanged));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(LayoutItem), new FrameworkPropertyMetadata(false, OnModelPropertyChanged));

        public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register(
            "CloseCommand", typeof(ICommand), typeof(LayoutItem), new FrameworkPropertyMetadata(null));

        internal LayoutItem(LayoutContent layoutElement)
        {
            LayoutElement = layoutElement;
            Model = layoutElement.Content;
            DataContext = this;
        }

        /// <summary>
        /// The content object (the view model) this item shows.
        /// </summary>
        public object Model { get; private set; }

        /// <summary>
        /// The layout element this item belongs to.
        /// </summary>
        public LayoutContent LayoutElement { get; private set; }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public string ContentId
        {
            get { return (string)GetValue(ContentIdProperty); }
            set { SetValue(ContentIdProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        public ICommand CloseCommand
        {
            get { return (ICommand)GetValue(CloseCommandProperty); }
            set { SetValue(CloseCommandProperty, value); }
        }

        // Keeps the layout element in step with the item.
        private static void OnModelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LayoutItem item = (LayoutItem)d;
            if (item.LayoutElement == null)
            {
                return;
            }
            if (e.Property == TitleProperty)
            {
                item.LayoutElement.Title = (string)e.NewValue;
            }
            else if (e.Property == ContentIdProperty)
            {
                item.LayoutElement.ContentId = (string)e.NewValue;
            }
            else if (e.Property == IsSelectedProperty)
            {
                item.LayoutElement.IsSelected = (bool)e.NewValue;
            }
            else if (e.Property == IsActiveProperty)
            {
                item.LayoutElement.IsActive = (bool)e.NewValue;
            }
        }
    }

    /// <summary>
    /// Layout item of a document.
    /// </summary>
    public class LayoutDocumentItem : LayoutItem
    {
        internal LayoutDocumentItem(LayoutDocument document)
            : base(document)
        {
        }
    }

    /// <summary>
    /// Layout item of an anchorable.
    /// </summary>
    public class LayoutAnchorableItem : LayoutItem
    {
        internal LayoutAnchorableItem(LayoutAnchorable anchorable)
            : base(anchorable)
        {
        }
    }
}
