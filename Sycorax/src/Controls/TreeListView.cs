/*
 * Makes a TreeView whose items, at every depth, are TreeListViewItem containers that know their
 * depth, and turns that depth into a left margin. WPF asks each parent ItemsControl for its
 * children's containers, so both the tree and the item override container creation. Without the
 * item override, nested children would get plain TreeViewItem containers and lose Level.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Sycorax.Controls
{
    public class TreeListView : TreeView
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListViewItem;
        }
    }

    public class TreeListViewItem : TreeViewItem
    {
        public int Level
        {
            // Itemの何階層目かを得る
            get
            {
                // -1 marks the level as not yet computed. It is found by asking the owning
                // container and adding one, with the root level at 0. The value is cached after
                // the first read, so a moved item keeps its old level.
                if (_level == -1)
                {
                    TreeListViewItem parent = ItemsControlFromItemContainer(this) as TreeListViewItem;
                    _level = (parent != null) ? parent.Level + 1 : 0;
                }
                return _level;
            }
        }
        int _level = -1;

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListViewItem;
        }
    }
    public class LevelToIndentConverter : IValueConverter
    {
        const double c_IndentSize = 19.0;
        /// <summary>
        /// o must be a boxed int such as Level; for example, level 2 gives a left margin of 38.
        /// </summary>
        public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            return new Thickness((int)o * c_IndentSize, 0, 0, 0);
        }

        public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }

    }

}
