/*
 * Backs a dialog for picking a tag from DcmDictionary. It lists either every tag or only one
 * group's tags, tracks the selected row and signals completion through DialogResult.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Themisto.Data;
using Sycorax.Common;

namespace Sycorax.ViewModel
{
	public class ElementSelectViewModel : ViewModelBase
	{

		//----------------------------------------
		private ushort? selectedGroupNumber = null;
		private bool? result = null;
		private TagItem selectedItem = null;

		//----------------------------------------
		public ObservableCollection<TagItem> TagList { get; private set; }
		public List<KeyValuePair<string, ushort?>> Groups { get; private set; }

		public ushort? SelectedGroupNumber {
			get { return selectedGroupNumber; }
			// Setting the group rebuilds TagList at once; null lists every tag in the dictionary.
			set {
				selectedGroupNumber = value;
				UpdateList();
			}
		}

		/// <summary>
		/// Null while no row is selected.
		/// </summary>
		public DcmDictionary.Tag SelectedTag {
			get {
				if (SelectedItem == null) { return null; }
				return SelectedItem.Tag;
			}
		}

		public TagItem SelectedItem {
			get { return selectedItem; }
			set {
				if (selectedItem != value) {
					selectedItem = value;
					RaisePropertyChanged("SelectedItem");
				}
			}
		}

		public bool? DialogResult {
			get { return result; }
			set {
				result = value;
				RaisePropertyChanged("DialogResult");
			}
		}



		public ElementSelectViewModel()
		{
			Groups = Util.GetElementSelectorList();

			TagList = new ObservableCollection<TagItem>();

			UpdateList();
		}

		/// <summary>
		/// Setting DialogResult to true raises its change notification, so a view bound to it can
		/// react.
		/// </summary>
		public void SelectTag()
		{
			DialogResult = true;
		}


		/// <summary>
		/// Clears and refills the same collection instance, so bindings to TagList stay valid and
		/// see the changes.
		/// </summary>
		private void UpdateList()
		{
			TagList.Clear();
			var dict = DcmDictionary.Instance();

			if (SelectedGroupNumber == null) {
				foreach (DcmDictionary.Tag tag in dict) {
					TagList.Add(new TagItem(tag));
				}
			}
			else {
				List<DcmDictionary.Tag> list = dict.GetTagList(SelectedGroupNumber.Value);
				foreach (var tag in list) {
					TagList.Add(new TagItem(tag));
				}
			}
		}


		//----------------------------------------
		public class TagItem
		{
			public DcmDictionary.Tag Tag { get; private set; }

			/// <summary>
			/// Formats as four uppercase hex digits, so group 16 becomes "0010".
			/// </summary>
			public string Group { get { return Tag.Group.ToString("X4"); } }
			public string Element { get { return Tag.Element.ToString("X4"); } }
			public string Description { get { return Tag.Description; } }

			public TagItem(DcmDictionary.Tag tag)
			{
				Tag = tag;
			}
		}
	}
}
