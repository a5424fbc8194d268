/*
 * Stand-in for the layout model of the AvalonDock docking library (namespace AvalonDock.Layout),
 * which is not served. A LayoutRoot holds a tree of panels and panes; document panes hold
 * LayoutDocuments, anchorable panes hold LayoutAnchorables, each wrapping one content object.
 * Only what Sycorax's Shell and LayoutInitializer use is here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout
{
    /// <summary>
    /// An element of the layout tree.
    /// </summary>
    public interface ILayoutElement
    {
        ILayoutContainer Parent { get; }

        LayoutRoot Root { get; }
    }

    /// <summary>
    /// A layout element that holds others.
    /// </summary>
    public interface ILayoutContainer : ILayoutElement
    {
        IEnumerable<ILayoutElement> Children { get; }

        int ChildrenCount { get; }
    }

    /// <summary>
    /// Decides where new contents go; the docking manager asks it before its own placement.
    /// </summary>
    public interface ILayoutUpdateStrategy
    {
        bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer);

        void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown);

        bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer);

        void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown);
    }

    /// <summary>
    /// Base of every layout element.
    /// </summary>
    public abstract class LayoutElement : ILayoutElement
    {
        public ILayoutContainer Parent { get; internal set; }

        public LayoutRoot Root
        {
            get
            {
                ILayoutElement element = this;
                while (element.Parent != null)
                {
                    element = element.Parent;
                }
                return element as LayoutRoot;
            }
        }

        /// <summary>
        /// Raised by the root whenever an element is added to or removed from the tree.
        /// </summary>
        internal void NotifyChanged()
        {
            LayoutRoot root = Root;
            if (root != null)
            {
                root.RaiseUpdated();
            }
        }
    }

    /// <summary>
    /// The children of a layout container: keeps each child's Parent and tells the root of changes.
    /// </summary>
    public class LayoutElementCollection<T> : ObservableCollection<T> where T : class, ILayoutElement
    {
        private readonly LayoutElement owner;

        internal LayoutElementCollection(LayoutElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            LayoutElement element = item as LayoutElement;
            if (element != null)
            {
                LayoutElement oldParent = element.Parent as LayoutElement;
                if (oldParent != null && oldParent != owner)
                {
                    ((ILayoutContainerInternal)oldParent).RemoveChild(element);
                }
                element.Parent = (ILayoutContainer)owner;
            }
            base.InsertItem(index, item);
            owner.NotifyChanged();
        }

        protected override void RemoveItem(int index)
        {
            LayoutElement element = this[index] as LayoutElement;
            base.RemoveItem(index);
            if (element != null)
            {
                element.Parent = null;
            }
            owner.NotifyChanged();
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
            {
                LayoutElement element = item as LayoutElement;
                if (element != null)
                {
                    element.Parent = null;
                }
            }
            base.ClearItems();
            owner.NotifyChanged();
        }
    }

    internal interface ILayoutContainerInternal
    {
        void RemoveChild(ILayoutElement element);
    }

    /// <summary>
    /// Root of the layout.
    /// </summary>
    [ContentProperty("RootPanel")]
    public class LayoutRoot : LayoutElement, ILayoutContainer, ILayoutContainerInternal
    {
        private LayoutPanel rootPanel;

        public LayoutRoot()
        {
            RootPanel = new LayoutPanel();
        }

        /// <summary>
        /// Raised whenever the tree changes.
        /// </summary>
        public event EventHandler Updated;

        public LayoutPanel RootPanel
        {
            get
            {
                return rootPanel;
            }
            set
            {
                if (rootPanel != null)
                {
                    rootPanel.Parent = null;
                }
                rootPanel = value;
                if (rootPanel != null)
                {
                    rootPanel.Parent = this;
                }
                RaiseUpdated();
            }
        }

        public IEnumerable<ILayoutElement> Children
        {
            get
            {
                if (rootPanel != null)
                {
                    yield return rootPanel;
                }
            }
        }

        public int ChildrenCount
        {
            get
            {
                return rootPanel == null ? 0 : 1;
            }
        }

        void ILayoutContainerInternal.RemoveChild(ILayoutElement element)
        {
            if (element == rootPanel)
            {
                RootPanel = null;
            }
        }

        internal void RaiseUpdated()
        {
            EventHandler handler = Updated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A layout element holding children of one type: the base of panels and panes.
    /// </summary>
    [ContentProperty("Children")]
    public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer, ILayoutContainerInternal where T : class, ILayoutElement
    {
        protected LayoutGroup()
        {
            Children = new LayoutElementCollection<T>(this);
        }

        public LayoutElementCollection<T> Children { get; private set; }

        IEnumerable<ILayoutElement> ILayoutContainer.Children
        {
            get
            {
                return Children;
            }
        }

        public int ChildrenCount
        {
            get
            {
                return Children.Count;
            }
        }

        void ILayoutContainerInternal.RemoveChild(ILayoutElement element)
        {
            Children.Remove(element as T);
        }
    }

    /// <summary>
    /// A panel laying its children out side by side.
    /// </summary>
    public class LayoutPanel : LayoutGroup<ILayoutElement>
    {
        public LayoutPanel()
        {
            Orientation = Orientation.Horizontal;
        }

        public Orientation Orientation { get; set; }
    }

    /// <summary>
    /// A pane holding documents.
    /// </summary>
    public class LayoutDocumentPane : LayoutGroup<LayoutDocument>
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A pane holding anchorables (tool panes), docked at the side of the documents.
    /// </summary>
    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
    {
        public LayoutAnchorablePane()
        {
            DockWidth = new GridLength(250.0);
        }

        public string Name { get; set; }

        public GridLength DockWidth { get; set; }
    }

    /// <summary>
    /// A floating window; this stand-in never floats anything, so no content ever sits in one.
    /// </summary>
    public class LayoutFloatingWindow : LayoutElement, ILayoutContainer
    {
        public IEnumerable<ILayoutElement> Children
        {
            get
            {
                return Enumerable.Empty<ILayoutElement>();
            }
        }

        public int ChildrenCount
        {
            get
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// One content object placed in the layout.
    /// </summary>
    public abstract class LayoutContent : LayoutElement
    {
        public object Content { get; set; }

        public string Title { get; set; }

        public string ContentId { get; set; }

        public bool IsSelected { get; set; }

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// A document: shown as a tab of the document area.
    /// </summary>
    public class LayoutDocument : LayoutContent
    {
    }

    /// <summary>
    /// An anchorable (tool pane): shown in the side panel.
    /// </summary>
    public class LayoutAnchorable : LayoutContent
    {
    }

    /// <summary>
    /// Walks the layout tree.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The nearest ancestor of type T, or null.
        /// </summary>
        public static T FindParent<T>(this ILayoutElement element)
        {
            ILayoutContainer parent = element.Parent;
            while (parent != null && !(parent is T))
            {
                parent = parent.Parent;
            }
            return parent is T ? (T)(object)parent : default(T);
        }

        /// <summary>
        /// Every element below this one, depth first in document order.
        /// </summary>
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            ILayoutContainer container = element as ILayoutContainer;
            if (container == null)
            {
                yield break;
            }
            foreach (ILayoutElement child in container.Children.ToList())
            {
                yield return child;
                foreach (ILayoutElement descendent in child.Descendents())
                {
                    yield return descendent;
                }
            }
        }
    }
}
