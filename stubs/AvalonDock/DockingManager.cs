/*
 * Stand-in for the DockingManager of the AvalonDock docking library (namespace AvalonDock), which
 * is not served. A plain docking manager: the documents show as tabs, the anchorables (tool panes)
 * as tabs of a side panel on the left, with a splitter between the two; nothing floats or is
 * dragged. Contents come from DocumentsSource and AnchorablesSource (collections of view models,
 * followed when they notify changes); each new one is wrapped in a LayoutDocument or
 * LayoutAnchorable and placed by LayoutUpdateStrategy, else in the first pane of its kind of
 * Layout. Each tab shows its content through LayoutItemTemplateSelector; its LayoutItem gets the
 * style LayoutItemContainerStyleSelector picks. ActiveContent follows the selected document tab and
 * selects the tab of the content it is set to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

using AvalonDock.Controls;
using AvalonDock.Layout;

namespace AvalonDock
{
    [ContentProperty("Layout")]
    public class DockingManager : Control
    {
        #region Dependency properties

        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
            "Layout", typeof(LayoutRoot), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, OnLayoutChanged));

        public static readonly DependencyProperty DocumentsSourceProperty = DependencyProperty.Register(
            "DocumentsSource", typeof(IEnumerable), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register(
            "AnchorablesSource", typeof(IEnumerable), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(
            "ActiveContent", typeof(object), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnActiveContentChanged));

        public static readonly DependencyProperty LayoutItemTemplateSelectorProperty = DependencyProperty.Register(
            "LayoutItemTemplateSelector", typeof(DataTemplateSelector), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, OnSelectorChanged));

        public static readonly DependencyProperty LayoutItemContainerStyleSelectorProperty = DependencyProperty.Register(
            "LayoutItemContainerStyleSelector", typeof(StyleSelector), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, OnSelectorChanged));

        public static readonly DependencyProperty LayoutUpdateStrategyProperty = DependencyProperty.Register(
            "LayoutUpdateStrategy", typeof(ILayoutUpdateStrategy), typeof(DockingManager),
            new FrameworkPropertyMetadata(null));

        public LayoutRoot Layout
        {
            get { return (LayoutRoot)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        public IEnumerable DocumentsSource
        {
            get { return (IEnumerable)GetValue(DocumentsSourceProperty); }
            set { SetValue(DocumentsSourceProperty, value); }
        }

        public IEnumerable AnchorablesSource
        {
            get { return (IEnumerable)GetValue(AnchorablesSourceProperty); }
            set { SetValue(AnchorablesSourceProperty, value); }
        }

        public object ActiveContent
        {
            get { return GetValue(ActiveContentProperty); }
            set { SetValue(ActiveContentProperty, value); }
        }

        public DataTemplateSelector LayoutItemTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(LayoutItemTemplateSelectorProperty); }
            set { SetValue(LayoutItemTemplateSelectorProperty, value); }
        }

        public StyleSelector LayoutItemContainerStyleSelector
        {
            get { return (StyleSelector)GetValue(LayoutItemContainerStyleSelectorProperty); }
            set { SetValue(LayoutItemContainerStyleSelectorProperty, value); }
        }

        public ILayoutUpdateStrategy LayoutUpdateStrategy
        {
            get { return (ILayoutUpdateStrategy)GetValue(LayoutUpdateStrategyProperty); }
            set { SetValue(LayoutUpdateStrategyProperty, value); }
        }

        #endregion

        private readonly Grid root = new Grid();
        private readonly TabControl documentTabs = new TabControl();
        private readonly TabControl anchorableTabs = new TabControl();
        private readonly GridSplitter splitter = new GridSplitter();

        // One tab per content shown, keyed by its layout element.
        private readonly Dictionary<LayoutContent, TabItem> tabs = new Dictionary<LayoutContent, TabItem>();

        private bool updatingTabs;

        public DockingManager()
        {
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250.0), MinWidth = 0.0 });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            anchorableTabs.TabStripPlacement = Dock.Bottom;
            Grid.SetColumn(anchorableTabs, 0);

            splitter.Width = 4.0;
            splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            Grid.SetColumn(splitter, 1);

            Grid.SetColumn(documentTabs, 2);
            documentTabs.SelectionChanged += OnDocumentSelectionChanged;
            anchorableTabs.SelectionChanged += OnAnchorableSelectionChanged;

            root.Children.Add(anchorableTabs);
            root.Children.Add(splitter);
            root.Children.Add(documentTabs);

            // This stub builds its visuals in code and always reports this grid as its only visual
            // child, so a Template set on the manager is never drawn, unlike AvalonDock, whose
            // DockingManager draws itself from a control template.
            AddVisualChild(root);
            AddLogicalChild(root);

            LayoutRoot layout = new LayoutRoot();
            layout.RootPanel.Children.Add(new LayoutAnchorablePane());
            layout.RootPanel.Children.Add(new LayoutDocumentPane());
            Layout = layout;
        }

        #region Visual tree

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return root;
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { root }.GetEnumerator(); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            root.Measure(constraint);
            return root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        #endregion

        #region Layout and sources

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DockingManager manager = (DockingManager)d;
            LayoutRoot oldLayout = e.OldValue as LayoutRoot;
            if (oldLayout != null)
            {
                oldLayout.Updated -= manager.OnLayoutUpdated;
            }
            LayoutRoot newLayout = e.NewValue as LayoutRoot;
            if (newLayout != null)
            {
                newLayout.Updated += manager.OnLayoutUpdated;
            }

            manager.ClearTabs();
            manager.SyncContents(manager.DocumentsSource, true);
            manager.SyncContents(manager.AnchorablesSource, false);
            manager.UpdateTabs();
        }

        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            UpdateTabs();
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DockingManager manager = (DockingManager)d;
            bool documents = e.Property == DocumentsSourceProperty;

            INotifyCollectionChanged oldSource = e.OldValue as INotifyCollectionChanged;
            if (oldSource != null)
            {
                oldSource.CollectionChanged -= documents ? new NotifyCollectionChangedEventHandler(manager.OnDocumentsChanged) : manager.OnAnchorablesChanged;
            }
            INotifyCollectionChanged newSource = e.NewValue as INotifyCollectionChanged;
            if (newSource != null)
            {
                newSource.CollectionChanged += documents ? new NotifyCollectionChangedEventHandler(manager.OnDocumentsChanged) : manager.OnAnchorablesChanged;
            }
            manager.SyncContents(e.NewValue as IEnumerable, documents);
            manager.UpdateTabs();
        }

        private void OnDocumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SyncContents(DocumentsSource, true);
            UpdateTabs();
        }

        private void OnAnchorablesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SyncContents(AnchorablesSource, false);
            UpdateTabs();
        }

        /// <summary>
        /// Makes the layout hold exactly one content per item of the source: items that left the
        /// source leave the layout, new ones are placed in it.
        /// </summary>
        private void SyncContents(IEnumerable source, bool documents)
        {
            LayoutRoot layout = Layout;
            if (layout == null)
            {
                return;
            }

            List<object> items = source == null ? new List<object>() : source.Cast<object>().ToList();
            List<LayoutContent> contents = layout.Descendents()
                .OfType<LayoutContent>()
                .Where(c => documents ? c is LayoutDocument : c is LayoutAnchorable)
                .ToList();

            foreach (LayoutContent content in contents)
            {
                if (!items.Contains(content.Content))
                {
                    RemoveContent(content);
                }
            }

            foreach (object item in items)
            {
                if (contents.Any(c => c.Content == item && c.Parent != null))
                {
                    continue;
                }
                if (documents)
                {
                    InsertDocument(layout, new LayoutDocument { Content = item });
                }
                else
                {
                    InsertAnchorable(layout, new LayoutAnchorable { Content = item });
                }
            }
        }

        private void InsertDocument(LayoutRoot layout, LayoutDocument document)
        {
            ILayoutUpdateStrategy strategy = LayoutUpdateStrategy;
            LayoutDocumentPane pane = layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
            if (strategy == null || !strategy.BeforeInsertDocument(layout, document, pane))
            {
                if (pane == null)
                {
                    pane = new LayoutDocumentPane();
                    layout.RootPanel.Children.Add(pane);
                }
                pane.Children.Add(document);
            }
            if (strategy != null)
            {
                strategy.AfterInsertDocument(layout, document);
            }
        }

        private void InsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorable)
        {
            ILayoutUpdateStrategy strategy = LayoutUpdateStrategy;
            LayoutAnchorablePane pane = layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            if (strategy == null || !strategy.BeforeInsertAnchorable(layout, anchorable, pane))
            {
                if (pane == null)
                {
                    pane = new LayoutAnchorablePane();
                    layout.RootPanel.Children.Insert(0, pane);
                }
                pane.Children.Add(anchorable);
            }
            if (strategy != null)
            {
                strategy.AfterInsertAnchorable(layout, anchorable);
            }
        }

        private static void RemoveContent(LayoutContent content)
        {
            ILayoutContainerInternal parent = content.Parent as ILayoutContainerInternal;
            if (parent != null)
            {
                parent.RemoveChild(content);
            }
        }

        #endregion

        #region Tabs

        private void ClearTabs()
        {
            updatingTabs = true;
            documentTabs.Items.Clear();
            anchorableTabs.Items.Clear();
            tabs.Clear();
            updatingTabs = false;
        }

        /// <summary>
        /// Brings the two tab controls in line with the contents of the layout, keeping the tabs
        /// of contents that stay.
        /// </summary>
        private void UpdateTabs()
        {
            LayoutRoot layout = Layout;
            List<LayoutContent> contents = layout == null ? new List<LayoutContent>() : layout.Descendents().OfType<LayoutContent>().ToList();

            updatingTabs = true;
            try
            {
                foreach (LayoutContent gone in tabs.Keys.Where(c => !contents.Contains(c)).ToList())
                {
                    documentTabs.Items.Remove(tabs[gone]);
                    anchorableTabs.Items.Remove(tabs[gone]);
                    tabs.Remove(gone);
                }

                ArrangeTabs(documentTabs, contents.OfType<LayoutDocument>());
                ArrangeTabs(anchorableTabs, contents.OfType<LayoutAnchorable>());
            }
            finally
            {
                updatingTabs = false;
            }

            LayoutAnchorablePane pane = layout == null ? null : layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            bool showSide = anchorableTabs.Items.Count > 0;
            anchorableTabs.Visibility = showSide ? Visibility.Visible : Visibility.Collapsed;
            splitter.Visibility = anchorableTabs.Visibility;
            if (!showSide)
            {
                root.ColumnDefinitions[0].Width = new GridLength(0.0);
            }
            else if (root.ColumnDefinitions[0].Width.Value == 0.0)
            {
                root.ColumnDefinitions[0].Width = pane != null ? pane.DockWidth : new GridLength(250.0);
            }

            if (anchorableTabs.SelectedIndex < 0 && anchorableTabs.Items.Count > 0)
            {
                anchorableTabs.SelectedIndex = 0;
            }
            SelectActiveContent();
            OnDocumentSelectionChanged(documentTabs, null);
        }

        private void ArrangeTabs(TabControl tabControl, IEnumerable<LayoutContent> contents)
        {
            int index = 0;
            foreach (LayoutContent content in contents)
            {
                TabItem tab;
                if (!tabs.TryGetValue(content, out tab))
                {
                    tab = CreateTab(content);
                    tabs[content] = tab;
                }
                int current = tabControl.Items.IndexOf(tab);
                if (current != index)
                {
                    if (current >= 0)
                    {
                        tabControl.Items.RemoveAt(current);
                    }
                    tabControl.Items.Insert(index, tab);
                }
                index++;
            }
        }

        private TabItem CreateTab(LayoutContent content)
        {
            LayoutItem item;
            if (content is LayoutDocument)
            {
                item = new LayoutDocumentItem((LayoutDocument)content);
            }
            else
            {
                item = new LayoutAnchorableItem((LayoutAnchorable)content);
            }

            StyleSelector styleSelector = LayoutItemContainerStyleSelector;
            if (styleSelector != null)
            {
                item.Style = styleSelector.SelectStyle(content.Content, item);
            }

            TabItem tab = new TabItem();
            tab.Tag = item;
            tab.Content = content.Content;
            tab.ContentTemplateSelector = LayoutItemTemplateSelector;
            tab.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = item });
            tab.Header = CreateHeader(item, content is LayoutDocument);
            return tab;
        }

        private UIElement CreateHeader(LayoutItem item, bool closable)
        {
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };

            Image icon = new Image { Width = 16.0, Height = 16.0, Margin = new Thickness(0, 0, 4, 0) };
            icon.SetBinding(Image.SourceProperty, new Binding("IconSource") { Source = item });
            header.Children.Add(icon);

            TextBlock title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = item });
            header.Children.Add(title);

            // Only document tabs get a close button here, so anchorable tabs cannot be closed from
            // their header, unlike AvalonDock, where tool panes can be closed or hidden from their
            // own title bar.
            if (closable)
            {
                Button close = new Button
                {
                    Content = "\u00D7",
                    Padding = new Thickness(3, 0, 3, 0),
                    Margin = new Thickness(6, 0, 0, 0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center,
                    Focusable = false
                };
                close.Click += (sender, e) => Close(item);
                header.Children.Add(close);
            }
            return header;
        }

        /// <summary>
        /// Closes a document: through its CloseCommand when the style gave it one, else by taking it
        /// out of DocumentsSource (or of the layout).
        /// </summary>
        private void Close(LayoutItem item)
        {
            // This stub raises no DocumentClosing or DocumentClosed event around a close, unlike
            // AvalonDock, where a DocumentClosing handler can cancel the close before the document
            // leaves the layout.
            if (item.CloseCommand != null)
            {
                if (item.CloseCommand.CanExecute(null))
                {
                    item.CloseCommand.Execute(null);
                }
                return;
            }

            IList list = DocumentsSource as IList;
            if (list != null && !list.IsReadOnly && !list.IsFixedSize)
            {
                list.Remove(item.Model);
                return;
            }
            RemoveContent(item.LayoutElement);
        }

        private static void OnSelectorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DockingManager manager = (DockingManager)d;
            foreach (KeyValuePair<LayoutContent, TabItem> pair in manager.tabs)
            {
                LayoutItem item = (LayoutItem)pair.Value.Tag;
                if (e.Property == LayoutItemTemplateSelectorProperty)
                {
                    pair.Value.ContentTemplateSelector = (DataTemplateSelector)e.NewValue;
                }
                else
                {
                    StyleSelector styleSelector = (StyleSelector)e.NewValue;
                    item.Style = styleSelector == null ? null : styleSelector.SelectStyle(pair.Key.Content, item);
                }
            }
        }

        #endregion

        #region Selection

        private void OnDocumentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of controls inside the tabs bubble up here too.
            if (e != null && e.OriginalSource != documentTabs)
            {
                return;
            }
            if (updatingTabs)
            {
                return;
            }

            TabItem selected = documentTabs.SelectedItem as TabItem;
            foreach (TabItem tab in documentTabs.Items)
            {
                LayoutItem item = (LayoutItem)tab.Tag;
                item.IsSelected = tab == selected;
                item.IsActive = tab == selected;
            }

            object content = selected == null ? null : ((LayoutItem)selected.Tag).Model;
            if (!Equals(ActiveContent, content))
            {
                ActiveContent = content;
            }
        }

        /// <summary>
        /// Selecting an anchorable tab here only marks it selected and leaves ActiveContent
        /// unchanged, whereas in AvalonDock activating a tool pane makes its content the
        /// ActiveContent.
        /// </summary>
        private void OnAnchorableSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != anchorableTabs || updatingTabs)
            {
                return;
            }
            foreach (TabItem tab in anchorableTabs.Items)
            {
                ((LayoutItem)tab.Tag).IsSelected = tab == anchorableTabs.SelectedItem;
            }
        }

        private static void OnActiveContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DockingManager)d).SelectActiveContent();
        }

        /// <summary>
        /// Selects the document tab of ActiveContent.
        /// </summary>
        private void SelectActiveContent()
        {
            object content = ActiveContent;
            if (content == null)
            {
                return;
            }
            foreach (TabItem tab in documentTabs.Items)
            {
                if (((LayoutItem)tab.Tag).Model == content)
                {
                    if (documentTabs.SelectedItem != tab)
                    {
                        documentTabs.SelectedItem = tab;
                    }
                    return;
                }
            }
        }

        #endregion
    }
}
