/*
 * Edits overlay text settings per modality in a WPF window through nested view models.
 * OverlaySettigViewModel keeps the chosen modality's setting, a selected position and one
 * OverlayItemViewModel that edits a copy of the item at that position. SaveModifyCommand writes
 * that copy back into the stored item. DisplayItemViewModel wraps each stored item for the list
 * display, and ItemPositionConverter binds an int position to per-position bool controls. Font
 * size and color go straight to static OverlaySettingManager properties, and OK saves any pending
 * edit before closing with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sycorax.Common;
using Sycorax.Model;
using System.Windows.Data;
using System.Globalization;
using Sycorax.ViewModel;
using Sycorax.Dialogs;

namespace Sycorax.Dialogs
{
    public partial class OverlaySettingDlg : Window
    {
        public class OverlayItemViewModel : ViewModelBase
        {
            /// <summary>
            /// Pairs a display label with each item type. The entry at index 0 (DICOM Tag, Element)
            /// is the default selection, and the Item setter picks the entry whose type matches the
            /// loaded item.
            /// </summary>
            public static KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>[] OverlayTypeArray
             = new KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>[]
            {
                new KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>("DICOM Tag", OverlaySettingManager.OverlayItem.ItemType.Element),
                new KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>("Frame No",OverlaySettingManager.OverlayItem.ItemType.FrameNo),
                new KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>("WL/WW", OverlaySettingManager.OverlayItem.ItemType.WLWW),
                new KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>("Zoom", OverlaySettingManager.OverlayItem.ItemType.Zoom),
                new KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>("None ",OverlaySettingManager.OverlayItem.ItemType.None)
            };

            private KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>  selectedType = OverlayTypeArray[0];

            /// <summary>
            /// The item being edited. In the dialog this is a copy built from the stored setting,
            /// so edits stay local until saved.
            /// </summary>
            private OverlaySettingManager.OverlayItem item;
            private bool isDirty = false;

            /// <summary>
            /// Changing the selection writes the new type into Item at once and marks it dirty.
            /// Choosing an entry with the same type does nothing.
            /// </summary>
            public KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType> SelectedType 
            {
                get { return selectedType; }
                set
                {
                    if (selectedType.Value != value.Value)
                    {
                        selectedType = value;
                        Item.Type = selectedType.Value;
                        RaisePropertyChanged("SelectedType");
                        // IsElement is derived from the type, so controls bound to it must refresh
                        // as well.
                        RaisePropertyChanged("IsElement");
                        IsDirty = true;
                    }
                }
            }

            public string Prefix
            {
                get { return Item.Prefix; }
                set
                {
                    if(Item.Prefix!=value)
                    {
                        Item.Prefix = value;
                        RaisePropertyChanged("Prefix");
                        IsDirty = true;
                    }
                }
            }

            public string Suffix
            {
                get { return Item.Suffix; }
                set
                {
                    if(Item.Suffix != value)
                    {
                        Item.Suffix =value;
                        RaisePropertyChanged("Suffix");
                        IsDirty = true;
                    }
                }
            }

            /// <summary>
            /// Shown as four uppercase hex digits; for example, 16 gives "0010".
            /// </summary>
            public string Group
            {
                get { return Item.GroupNumber.ToString("X4"); }
            }

            public string Element
            {
                get { return Item.ElementNumber.ToString("X4"); }
            }

            public DelegateCommand ElementSelectCommand { get; private set; }

            /// <summary>
            /// Set when the type, prefix, suffix or tag is changed after loading. The owner reads
            /// it to prompt before discarding and to save on OK.
            /// </summary>
            public bool IsDirty
            {
                get 
                {
                    return isDirty;
                }
                set
                {
                    if (isDirty != value)
                    {
                        isDirty = value;
                        RaisePropertyChanged("IsDirty");
                    }
                }
            }

            public bool IsElement
            {
                get
                {
                    return SelectedType.Value == OverlaySettingManager.OverlayItem.ItemType.Element;
                }
            }

            public KeyValuePair<string, OverlaySettingManager.OverlayItem.ItemType>[] OverlayTypes 
            {
                get
                {
                    return OverlayTypeArray;
                }
            }
            
            /// <summary>
            /// Loading an item resets the editor state. Assigning null only clears the reference
            /// and raises no notifications.
            /// </summary>
            public OverlaySettingManager.OverlayItem Item 
            {

                get{ return item ;}

                set
                {

                        item = value;
                        if (item == null)
                        {
                            return;
                        }

                        // Selecting the matching pair goes through the SelectedType setter. That
                        // setter writes the type back and sets IsDirty when the type differs from
                        // the previous selection.
                        foreach (var pair in OverlayTypeArray)
                        {
                            if (pair.Value == item.Type)
                            {
                                SelectedType = pair;
                                break;
                            }
                        }
                        // This must come after the type selection above. Otherwise, loading an
                        // Element item while a Zoom item was selected would leave the freshly
                        // loaded copy marked dirty.
                        IsDirty = false;

                        // Raised even when the type matched, since the SelectedType setter stays
                        // silent when its value does not change.
                        RaisePropertyChanged("SelectedType");
                        RaisePropertyChanged("Group");
                        RaisePropertyChanged("Element");
                        RaisePropertyChanged("Prefix");
                        RaisePropertyChanged("Suffix");
                
                }
            }



            public OverlayItemViewModel(OverlaySettingManager.OverlayItem item)
            {
                Item = item;
                // Opens the tag picker modally. Only a confirmed choice whose group or element
                // differs from the current one changes the item and marks it dirty.
                ElementSelectCommand = new DelegateCommand(() =>
                {
                    ElementSelectViewModel vm = new ElementSelectViewModel();
                    DcmElementSelectDlg dlg = new DcmElementSelectDlg(vm);
                    if (dlg.ShowDialog() == true)
                    {
                        if (Item.GroupNumber != vm.SelectedTag.Group || Item.ElementNumber != vm.SelectedTag.Element)
                        {
                            Item.GroupNumber = vm.SelectedTag.Group;
                            Item.ElementNumber = vm.SelectedTag.Element;
                            RaisePropertyChanged("Group");
                            RaisePropertyChanged("Element");
                            IsDirty = true;
                        }
                    }
                });
            }

        }

        public class DisplayItemViewModel : ViewModelBase
        {
            private OverlaySettingManager.OverlayItem item;

            public string Description
            {
                get
                {
                    return item.ToString();
                }
            }

            public bool IsNone
            {
                get
                {
                    return item.Type == OverlaySettingManager.OverlayItem.ItemType.None;
                }
            }

            /// <summary>
            /// None items are drawn at 20% opacity so unused positions look dimmed next to used
            /// ones.
            /// </summary>
            public double Opacity
            {
                get
                {
                    if(IsNone)
                    {
                        return 0.20;
                    }
                    return 1.0;
                }
            }

            public DisplayItemViewModel(OverlaySettingManager.OverlayItem item)
            {
                this.item = item;
            }
        }

        public class OverlaySettigViewModel : ViewModelBase
        {
            private string selectedModality;
            /// <summary>
            /// Holds the settings for every modality; each OverlaySetting is indexed by position.
            /// </summary>
            private OverlaySettingManager setting;
            private OverlaySettingManager.OverlaySetting selectedModalitySetting;
            /// <summary>
            /// A single editor instance is reused for every position. It starts with no item and
            /// the Element type selected.
            /// </summary>
            private OverlayItemViewModel selectedItem
                            = new OverlayItemViewModel(null);
            /// <summary>
            /// -1 means no position is selected.
            /// </summary>
            private int selectedItemIndex = -1;


            /// <summary>
            /// Twenty display slots, refilled by the Items getter from index 0 in the order of the
            /// selected setting's items.
            /// </summary>
            private DisplayItemViewModel[] displayItem = new DisplayItemViewModel[20];
            

            /// <summary>
            /// Static, so the brush is shared by every instance of this view model.
            /// </summary>
            private static Brush fontBrush;

            public string[] Modalies
            {
                get { return setting.Modalities; }
            }

            public string SelectedModality
            {
                get { return selectedModality; }
                set
                {
                    // With unsaved edits the user is asked first. On OK, assigning a different
                    // setting reloads position 0, which replaces the edited copy and clears the
                    // dirty flag. Either answer returns here without raising SelectedModality.
                    if (IsItemModify)
                    {
                        MessageBoxResult result = Util.QuestionMessage(LocalResource.Resource.MSG_DISCARD);
                        if (result == MessageBoxResult.OK)
                        {
                            selectedModality = value;
                            SelectedModalitySetting = setting[value];
                        }
                        return;
                    }

                    if (selectedModality != value)
                    {
                        selectedModality = value;
                        SelectedModalitySetting = setting[value];
                        RaisePropertyChanged("SelectedModality");
                    }
                }
            }

            /// <summary>
            /// Proxies the dirty flag of the shared editor.
            /// </summary>
            public bool IsItemModify
            { 
                get
                {
                    return SelectedItem.IsDirty;
                }
                set
                {
                    SelectedItem.IsDirty = value;
                }
            }

            /// <summary>
            /// Each read builds a new DisplayItemViewModel for every stored item of the selected
            /// modality. So raising Items after a save shows the saved values.
            /// </summary>
            public DisplayItemViewModel[] Items
            {
                get
                {
                    int i = 0;
                    foreach( OverlaySettingManager.OverlayItem overlayItem in selectedModalitySetting.Items)
                        displayItem[i++] = new DisplayItemViewModel(overlayItem);

                     return displayItem;
                }
            }

            /// <summary>
            /// A new setting moves the selection to position 0 before notifying. The editor
            /// therefore already holds that item's copy when the list refreshes.
            /// </summary>
            public OverlaySettingManager.OverlaySetting SelectedModalitySetting
            {
                get { return selectedModalitySetting; }

                set
                {
                    if (selectedModalitySetting != value)
                    {
                        selectedModalitySetting = value;
                        SelectedItemIndex = 0;
                        RaisePropertyChanged("SelectedModalitySetting");
                        RaisePropertyChanged("Items");
                    }
                }
            }

            public DelegateCommand SaveModifyCommand { get; private set; }

            public OverlayItemViewModel SelectedItem
            {
                get { return selectedItem; }
                set
                {
                    if (selectedItem != value)
                    {
                        selectedItem = value;
                        RaisePropertyChanged("SelectedItem");
                    }
                }
            }

            /// <summary>
            /// Every assignment reloads the editor, even for the same index, which discards unsaved
            /// edits at that position.
            /// </summary>
            public int SelectedItemIndex 
            { 
                get {return selectedItemIndex;} 
                set 
                {
                
                    selectedItemIndex = value; 
                    if(value == -1 || SelectedModalitySetting == null)
                    {
                        SelectedItem.Item = null;
                    }
                    else
                    {
                        // The editor gets a new item made from the stored one, so the stored
                        // setting changes only through SaveModifyCommand.
                        SelectedItem.Item = new OverlaySettingManager.OverlayItem(SelectedModalitySetting[value]);
                    }

                    RaisePropertyChanged("SelectedItemIndex");
                }

            }

            /// <summary>
            /// Written straight to the static OverlaySettingManager value, so the change applies
            /// without Save.
            /// </summary>
            public double FontSize
            {
                get { return OverlaySettingManager.FontSize; }
                set
                {
                    if (value != OverlaySettingManager.FontSize)
                    {
                        OverlaySettingManager.FontSize = value;
                        RaisePropertyChanged("FontSize");
                    }
                }
            }

            public Brush FontColor
            {
                get
                {
                    return fontBrush;
                }
            }


            /// <summary>
            /// The color string is written to the static setting at once. It is then converted into
            /// the shared brush before FontColor is raised.
            /// </summary>
            public string SelectedFontColor 
            { 
                get { return OverlaySettingManager.FontColor; } 
                set
                {
                    if (value != OverlaySettingManager.FontColor)
                    {
                        OverlaySettingManager.FontColor = value;
                        fontBrush = GetSelectedColorBrush(value);
                        RaisePropertyChanged("SelectedFontColor");
                        RaisePropertyChanged("FontColor");
                    }
                }
            }

            public OverlaySettigViewModel(string modality, OverlaySettingManager setting)
            {
                this.setting = setting;

                // With no settings the first key is null, equal to the unset field. So no lookup
                // runs and the index becomes -1.
                SelectedModality = setting.Settings.Keys.FirstOrDefault();
                SelectedItemIndex = (SelectedModality == null ? -1 : 0);

                // A requested modality found in the setting replaces the default; otherwise the
                // first key stays selected.
                foreach (string mod in setting.Modalities)
                {
                    if (mod == modality)
                    {
                        SelectedModality = mod;
                        // Reloads position 0 even when the requested modality equals the first
                        // key, where the setter above changed nothing.
                        SelectedItemIndex = 0;
                        break;
                    }
                }

                // Made anew each time: a cancelled dialog restores FontColor but not this brush.
                fontBrush = GetSelectedColorBrush(OverlaySettingManager.FontColor);


                // Copies the five edited fields onto the stored item at the current position, so
                // it needs a selected position and a loaded editor item. Raising Items rebuilds
                // the display list with the saved text.
                SaveModifyCommand = new DelegateCommand(() =>
                {
                    SelectedModalitySetting[SelectedItemIndex].Type = SelectedItem.Item.Type;
                    SelectedModalitySetting[SelectedItemIndex].Prefix = SelectedItem.Item.Prefix;
                    SelectedModalitySetting[SelectedItemIndex].Suffix = SelectedItem.Item.Suffix;
                    SelectedModalitySetting[SelectedItemIndex].GroupNumber = SelectedItem.Item.GroupNumber;
                    SelectedModalitySetting[SelectedItemIndex].ElementNumber = SelectedItem.Item.ElementNumber;
                    SelectedItem.IsDirty = false;
                    RaisePropertyChanged("Items");
                });
            }

            /// <summary>
            /// BrushConverter parses color names or hex strings. Freezing makes the brush read-only
            /// so one instance can be shared.
            /// </summary>
            private Brush GetSelectedColorBrush(string color)
            {
                BrushConverter bc = new BrushConverter();
                Brush brush;

                brush = (Brush)bc.ConvertFrom(color);
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// Maps an int position to a bool for a control whose ConverterParameter holds that
        /// position as a string.
        /// </summary>
        public class ItemPositionConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // For example, parameter "3" with bound value 3 gives true, and bound value 5
                // gives false.
                int arg = int.Parse(parameter as string);
                int val = (int)value;

                return arg == val;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only a control turning true sets the source. A false value returns
                // Binding.DoNothing, so unchecking leaves the position unchanged.
                if (!value.Equals(true))
                {
                    return Binding.DoNothing;
                }
                else
                {
                    return int.Parse(parameter as string);
                }
            }
        }


        /// <summary>
        /// Returns a new converter on every read.
        /// </summary>
        public static ItemPositionConverter Converter
        {
            get
            {
                return new ItemPositionConverter();
            }
        }


        /// <summary>
        /// All the window's bindings go to the view model built here from the requested modality
        /// and settings.
        /// </summary>
        public OverlaySettingDlg(string modality, OverlaySettingManager setting)
        {
            InitializeComponent();
            DataContext = new OverlaySettigViewModel(modality, setting);
        }

        /// <summary>
        /// Relies on DataContext being the view model set in the constructor.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // An edit of the selected position that was not saved yet is kept, as Save would.
            OverlaySettigViewModel vm = DataContext as OverlaySettigViewModel;
            if (vm.IsItemModify)
            {
                vm.SaveModifyCommand.Execute();
            }
            // The caller takes the edited settings only when the dialog returns true.
            DialogResult = true;
        }
    }
}
