/*
 * Shows a file's header elements as a tree, with sequence items nested under their parent element,
 * and exports the file as text. The nested view model rebuilds the whole tree from the file
 * whenever the group filter or either hide option changes, and applies the same filters at every
 * depth. The dialog only builds that view model from the file it is given and binds to it.
 */
using Sycorax.Common;
using Sycorax.Controls;
using Sycorax.ViewModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// DcmHeaderDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class DcmHeaderDlg : Window
    {
        /// <summary>
        /// Owns the filter state. Elements is the bound tree, and it is cleared and refilled in
        /// place, so the same collection instance stays bound.
        /// </summary>
        public class ElementsViewModel : ViewModelBase
        {
            private bool hidePrivateTag = false;
            private bool hideLengthZeroTag = false;

            /// <summary>
            /// A read-only row wrapper whose values are read from the element on each access rather
            /// than cached.
            /// </summary>
            public class ElementsRowViewModel
            {
                private Themisto.Data.DataElement element;

                public Themisto.Data.DataElement SrcItem { get { return element; } }
                public string Tag { get { return string.Format("{0} {1}", Group, Element); } }
                /// <summary>
                /// Group and element numbers print as four uppercase hex digits, so group 8 with
                /// element 0x20 shows as Tag "0008 0020".
                /// </summary>
                public string Group { get { return element.Group.ToString("X4"); } }
                public string Element { get { return element.Element.ToString("X4"); } }
                public string Description { get { return element.Description; } }
                public string VR { get { return this.element.Vr.ToString(); } }
                public string VM { get { return this.element.Vm.ToString(); } }
                public string Length { get { return element.Size.ToString(); } }
                public string Value { get { return this.element.GetValueAsString(); } }

                public ElementsRowViewModel(Themisto.Data.DataElement item)
                {
                    this.element = item;
                }
            }

            public ObservableCollection<TreeListViewItem> Elements
            {
                get;
                private set;
            }

            /// <summary>
            /// This list is filled after the first UpdateList call in the constructor; building the
            /// tree does not use it.
            /// </summary>
            public List<KeyValuePair<string, ushort?>> Groups { get; private set; }

            public bool HidePrivateTag
            {
                get
                {
                    return this.hidePrivateTag;
                }
                set
                {
                    if (this.hidePrivateTag != value)
                    {
                        this.hidePrivateTag = value;
                        UpdateList();
                    }
                }
            }

            public bool HideLengthZeroTag
            {
                get
                {
                    return this.hideLengthZeroTag;
                }
                set
                {
                    if (this.hideLengthZeroTag != value)
                    {
                        this.hideLengthZeroTag = value;
                        UpdateList();
                    }
                }
            }

            private ushort? selectedGroupNumber = null;

            /// <summary>
            /// Null means all elements. Any other value limits the top level to that group through
            /// the file's group indexer. Each assignment rebuilds the list, even when the value is
            /// unchanged.
            /// </summary>
            public ushort? SelectedGroupNumber
            {
                get
                {
                    return selectedGroupNumber;
                }
                set
                {
                    selectedGroupNumber = value;
                    UpdateList();
                }
            }

            public Themisto.IO.DcmFile File { get; private set; }

            public ElementsViewModel(Themisto.IO.DcmFile file)
            {
                this.File = file;
                this.Elements = new ObservableCollection<TreeListViewItem>();
                this.UpdateList();

                this.Groups = Common.Util.GetElementSelectorList();
            }

            /// <summary>
            /// Recurses through every item of a sequence element. Hidden children are skipped
            /// before recursion, so a hidden element's whole subtree is dropped too. The element
            /// passed in is always added, which leaves filtering of top-level elements to
            /// UpdateList.
            /// </summary>
            private TreeListViewItem GetTreeListViewItem(Themisto.Data.DataElement element, bool HideLengthZeroTag, bool HidePrivateTag)
            {
                TreeListViewItem item = new TreeListViewItem();
                item.Header = new ElementsRowViewModel(element);

                if (element.Sequence != null)
                {
                    foreach (var seq in element.Sequence)
                    {
                        foreach (var e in seq.Elements)
                        {
                            if (HidePrivateTag && e.IsPrivateTag)
                            {
                                continue;
                            }
                            if (HideLengthZeroTag && e.Size == 0)
                            {
                                continue;
                            }
                            item.Items.Add(this.GetTreeListViewItem(e, HideLengthZeroTag, HidePrivateTag));
                        }
                    }
                }
                return item;
            }

            private void UpdateList()
            {
                Elements.Clear();
                // A null file, or a group lookup that returns null, leaves the tree empty instead
                // of failing.
                if (this.File == null)
                {
                    return;
                }

                Themisto.Data.DataElement[] elements = null;

                if (this.SelectedGroupNumber == null)
                {
                    elements = this.File.GetElements();
                }
                else
                {
                    elements = this.File[this.SelectedGroupNumber.Value];
                }
                if (elements == null)
                {
                    return;
                }

                foreach (var e in elements)
                {
                    // Zero-length and private elements are dropped at the top level here, and the
                    // recursive build applies the same filters to sequences below.
                    if (HideLengthZeroTag && e.Size == 0)
                    {
                        continue;
                    }

                    if (HidePrivateTag && e.IsPrivateTag)
                    {
                        continue;
                    }
                    Elements.Add(this.GetTreeListViewItem(e, HideLengthZeroTag, HidePrivateTag));
                }
            }
        }

        public DcmHeaderDlg(Themisto.IO.DcmFile file)
        {
            this.InitializeComponent();
            this.DataContext = new ElementsViewModel(file);
        }

        /// <summary>
        /// Exports through the file itself, not through the filtered tree. A cancelled dialog
        /// returns false or null, and then nothing is written.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            dlg.DefaultExt = ".txt";
            dlg.Filter = "txt file|*.txt";

            var res = dlg.ShowDialog();
            if (res.GetValueOrDefault() == true)
            {
                var vm = this.DataContext as ElementsViewModel;
                vm.File.Export(dlg.FileName, true);
            }
        }
    }
}
