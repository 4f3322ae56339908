using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    static DrareNix OpenSettings(out Panel panel)
    {
        DrareNix window = StandInClient.OpenWindow();
        StandInClient.Click(window, "SETTINGS");
        panel = StandInClient.Field<Panel>(window, "settingsPanel");
        Assert.True(panel.Visible);
        return window;
    }

    static T Field<T>(DrareNix window, string name) { return StandInClient.Field<T>(window, name); }

    [Fact]
    public void Settings_show_the_stored_values_and_save_them_with_backups()
    {
        StandInClient.Reset();
        StandInClient.Write("LauncherOption.if", "Language:Eng\r\nDevModeRDPIndex:3\r\nDevModeIndex:1\r\nWindowMode:0\r\n");
        Panel panel;
        using (DrareNix window = OpenSettings(out panel))
        {
            var resolution = Field<ComboBox>(window, "resolution");
            Assert.True(resolution.Items.Count >= 2);
            Assert.Equal(1, ((DisplayMode)resolution.SelectedItem).Index);
            Assert.Equal("120", Field<ComboBox>(window, "fps").SelectedItem);
            Assert.True(Field<CheckBox>(window, "shadows").Checked);
            Assert.False(Field<CheckBox>(window, "windowed").Checked);
            Assert.False(Field<CheckBox>(window, "mute").Checked);
            resolution.SelectedIndex = 0;
            Field<ComboBox>(window, "fps").SelectedItem = "144";
            Field<CheckBox>(window, "windowed").Checked = true;
            Field<CheckBox>(window, "mute").Checked = true;
            StandInClient.Click(panel, "Save settings");
            var mode = (DisplayMode)resolution.Items[0];
            Assert.Equal("Saved " + mode.Width + " × " + mode.Height + " · windowed · applies on next launch.", StandInClient.Status(window));
            Assert.False(panel.Visible);
            Assert.Equal("Language:Eng\r\nDevModeRDPIndex:3\r\nDevModeIndex:" + mode.Index + "\r\nWindowMode:1\r\n", StandInClient.Read("LauncherOption.if"));
            foreach (string config in new[] { "config.ini", "Data/config.ini" })
            {
                Assert.Equal("144", NativeSettings.Get(StandInClient.At(config), "Performance", "RenderTargetFps", ""));
                Assert.Equal("1", NativeSettings.Get(StandInClient.At(config), "Performance", "ExperimentalHighRefresh", ""));
            }
            Assert.Equal(true, BoardMixer.ReadMix(StandInClient.At("Data/Sound/Option.ini"))["MasterMute"]);
            Assert.Equal("1", NativeSettings.Get(StandInClient.At("config.ini"), "LuaUI", "GrandBoardMasterMute", ""));
            Assert.Equal("1", NativeSettings.Get(StandInClient.At("config.ini"), "LuaUI", "GrandBoardMasterOwned", ""));
            string backup = Directory.GetDirectories(StandInClient.At("Backups")).Single();
            Assert.Equal(new[] { "Data-config.ini", "LauncherOption.if", "Sound-Option.ini", "config.ini" },
                Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Contains("WindowMode:0", File.ReadAllText(Path.Combine(backup, "LauncherOption.if")));
        }
        using (DrareNix window = OpenSettings(out panel))
        {
            Assert.Equal(0, Field<ComboBox>(window, "resolution").SelectedIndex);
            Assert.Equal("144", Field<ComboBox>(window, "fps").SelectedItem);
            Assert.True(Field<CheckBox>(window, "windowed").Checked);
            Assert.True(Field<CheckBox>(window, "mute").Checked);
        }
    }
}
