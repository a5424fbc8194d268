/*
 * The WL/WW presets (WindowingSettingVeiwModel over WindowingSettingManager), as the preset dialog
 * and the "save WL/WW" menu use them: the dialog edits a copy that reaches the application only
 * on OK, the presets survive the save at exit, and a preset's name, WL and WW are checked.
 */
using System.IO;
using System.Linq;
using Sycorax.Model;
using Sycorax.ViewModel;
using Xunit;

namespace Sycorax.Tests
{
    public class WindowingPresetTests
    {
        private static WindowingSettingVeiwModel AppPresets()
        {
            var app = new WindowingSettingVeiwModel();
            var manager = app.Manager;
            manager.Add(new WindowingSettingManager.WLWWSetting("Brain", 35, 80));
            manager.Add(new WindowingSettingManager.WLWWSetting("Lung", -600, 1500));
            app.Manager = manager;
            return app;
        }

        [Fact]
        public void PresetDialog_EditsReachTheApplicationOnlyOnOkAndAreSavedAtExit()
        {
            WindowingSettingVeiwModel app = AppPresets();
            Assert.Same(app.DefaultSetting, app.Settings[0]);
            Assert.Equal(3, app.Settings.Count);

            // The dialog's view model (CommnandManager.ShowWLWWSettingCommand): add, edit, remove.
            var dlg = new WindowingSettingVeiwModel();
            dlg.Manager = app.Manager;
            var added = new WindowingSettingManager.WLWWSetting { IsDefault = false };
            var form = new WindowingSettingVeiwModel.WLWWSettingItem(dlg.Manager, added);
            form.Name = "Bone";
            form.WL = "500";
            form.WW = "2500";
            Assert.True(form.IsValid);
            dlg.Add(added);
            dlg.SelectedItem = dlg.LoadedSettings.First(i => i.Name == "Brain");
            var edit = new WindowingSettingVeiwModel.WLWWSettingItem(dlg.SelectedItem);
            edit.Name = "Head";
            edit.WW = "100";
            dlg.SelectedItem.Setting = edit.Setting;
            dlg.Remove(dlg.LoadedSettings.First(i => i.Name == "Lung"));

            // Cancel: the application keeps its presets.
            Assert.Equal(new[] { "Brain", "Lung" }, app.LoadedSettings.Select(i => i.Name).OrderBy(n => n));

            // OK, then the save at exit and the load at the next start.
            app.Manager = dlg.Manager;
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "windowing.xml");
            app.Manager.Save(path);
            var loaded = new WindowingSettingManager();
            loaded.Load(path);
            Directory.Delete(Path.GetDirectoryName(path), true);

            var presets = loaded.Settings.OrderBy(s => s.Name).Select(s => s.SettingValue).ToArray();
            Assert.Equal(new[] { "Bone,500,2500", "Head,35,100" }, presets);
        }

        [Fact]
        public void PresetSave_ThatCannotWriteTheFileThrows()
        {
            // The folder to save in cannot be made: a file has its name.
            string file = Path.GetTempFileName();
            try
            {
                Assert.ThrowsAny<IOException>(() => AppPresets().Manager.Save(Path.Combine(file, "windowing.xml")));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PresetForm_RejectsTakenOrBadNamesAndBadValues()
        {
            WindowingSettingVeiwModel app = AppPresets();
            var form = new WindowingSettingVeiwModel.WLWWSettingItem(app.Manager, new WindowingSettingManager.WLWWSetting());
            Assert.NotNull(form["WL"]);                     // a new preset starts without values

            form.Name = "Lung";
            form.WL = "40";
            form.WW = "400";
            Assert.NotNull(form["Name"]);                   // name taken
            form.Name = "Soft,tissue";
            Assert.NotNull(form["Name"]);                   // ',' separates the saved values
            form.Name = "Soft tissue";
            Assert.True(form.IsValid);

            form.WL = "forty";
            Assert.NotNull(form["WL"]);
            form.WL = "40";
            form.WW = "0";
            Assert.NotNull(form["WW"]);
            Assert.False(form.IsValid);

            // Editing a preset may keep its own name.
            var edit = new WindowingSettingVeiwModel.WLWWSettingItem(app.LoadedSettings.First(i => i.Name == "Lung"));
            Assert.Null(edit["Name"]);
            Assert.True(edit.IsValid);
        }
    }
}
