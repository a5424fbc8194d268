/*
 * The element picker's view model (ElementSelectViewModel), which the overlay and general settings
 * dialogs use to choose a DICOM element: the group filter and the choice that closes the dialog.
 */
using System.Linq;
using Sycorax.ViewModel;
using Themisto.Data;
using Xunit;

namespace Sycorax.Tests
{
    public class ElementSelectTests
    {
        [Fact]
        public void ElementSelect_GroupFilterListsItsTagsAndSelectTagClosesWithThatTag()
        {
            DcmDictionary.Load();
            ElementSelectViewModel vm = new ElementSelectViewModel();

            // "All" first: the whole dictionary, more than one group.
            Assert.Null(vm.Groups[0].Value);
            Assert.True(vm.TagList.Select(t => t.Group).Distinct().Count() > 1);

            vm.SelectedGroupNumber = 0x0010;
            Assert.NotEmpty(vm.TagList);
            Assert.All(vm.TagList, t => Assert.Equal("0010", t.Group));

            vm.SelectedItem = vm.TagList.First(t => t.Element == "0020");
            vm.SelectTag();

            Assert.True(vm.DialogResult);
            Assert.Equal((ushort)0x0010, vm.SelectedTag.Group);
            Assert.Equal((ushort)0x0020, vm.SelectedTag.Element);
        }
    }
}
