/*
 * Drives the launcher window's settings panel through StandInClient. It writes LauncherOption.if
 * and the ini files, opens the window, reads and changes controls by field name, clicks Save
 * settings, and checks the files written, the backups, the status line and the values shown on
 * reopening. Cases cover fallbacks for a stored resolution or frame rate the panel doesn't offer,
 * the high-refresh key above 120, clamped alert values that are not rewritten unless changed, and
 * refusing mute while the game runs. Each test starts with Reset, so files from earlier tests
 * don't carry over.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Clicking SETTINGS opens the panel. The assert makes every caller fail at once if the click
    /// didn't show it.
    /// </summary>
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
        // DevModeIndex 1 and WindowMode 0 must show as the mode whose Index is 1 with windowed
        // off. Language and DevModeRDPIndex must pass through the save unchanged.
        StandInClient.Write("LauncherOption.if", "Language:Eng\r\nDevModeRDPIndex:3\r\nDevModeIndex:1\r\nWindowMode:0\r\n");
        Panel panel;
        using (DrareNix window = OpenSettings(out panel))
        {
            var resolution = Field<ComboBox>(window, "resolution");
            // At least two modes are needed so that selecting entry 0 below can move away from the
            // stored mode.
            Assert.True(resolution.Items.Count >= 2);
            Assert.Equal(1, ((DisplayMode)resolution.SelectedItem).Index);
            Assert.Equal("120", Field<ComboBox>(window, "fps").SelectedItem);
            Assert.True(Field<CheckBox>(window, "shadows").Checked);
            Assert.False(Field<CheckBox>(window, "windowed").Checked);
            Assert.False(Field<CheckBox>(window, "mute").Checked);
            // Changes resolution, frame rate, windowed and mute together, so one save exercises
            // every file the panel writes.
            resolution.SelectedIndex = 0;
            Field<ComboBox>(window, "fps").SelectedItem = "144";
            Field<CheckBox>(window, "windowed").Checked = true;
            Field<CheckBox>(window, "mute").Checked = true;
            StandInClient.Click(panel, "Save settings");
            var mode = (DisplayMode)resolution.Items[0];
            // The status names the chosen mode's Width × Height and adds windowed because that box
            // is checked.
            Assert.Equal("Saved " + mode.Width + " × " + mode.Height + " · windowed · applies on next launch.", StandInClient.Status(window));
            Assert.False(panel.Visible);
            // Only DevModeIndex and WindowMode change. The other lines keep their order, and every
            // line still ends with CRLF.
            Assert.Equal("Language:Eng\r\nDevModeRDPIndex:3\r\nDevModeIndex:" + mode.Index + "\r\nWindowMode:1\r\n", StandInClient.Read("LauncherOption.if"));
            // The frame rate goes to both config.ini and Data/config.ini. Since 144 is above 120,
            // ExperimentalHighRefresh is written as 1 in both.
            foreach (string config in new[] { "config.ini", "Data/config.ini" })
            {
                Assert.Equal("144", NativeSettings.Get(StandInClient.At(config), "Performance", "RenderTargetFps", ""));
                Assert.Equal("1", NativeSettings.Get(StandInClient.At(config), "Performance", "ExperimentalHighRefresh", ""));
            }
            // Mute lands in the sound option file as MasterMute and in two LuaUI keys of
            // config.ini.
            Assert.Equal(true, BoardMixer.ReadMix(StandInClient.At("Data/Sound/Option.ini"))["MasterMute"]);
            Assert.Equal("1", NativeSettings.Get(StandInClient.At("config.ini"), "LuaUI", "GrandBoardMasterMute", ""));
            Assert.Equal("1", NativeSettings.Get(StandInClient.At("config.ini"), "LuaUI", "GrandBoardMasterOwned", ""));
            // One save makes exactly one backup folder with the four files as they were before
            // saving, under flattened names. That is why the old WindowMode:0 is still found
            // there.
            string backup = Directory.GetDirectories(StandInClient.At("Backups")).Single();
            Assert.Equal(new[] { "Data-config.ini", "LauncherOption.if", "Sound-Option.ini", "config.ini" },
                Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Contains("WindowMode:0", File.ReadAllText(Path.Combine(backup, "LauncherOption.if")));
        }
        // A fresh window reads the saved files back, so every choice made above must show again.
        using (DrareNix window = OpenSettings(out panel))
        {
            Assert.Equal(0, Field<ComboBox>(window, "resolution").SelectedIndex);
            Assert.Equal("144", Field<ComboBox>(window, "fps").SelectedItem);
            Assert.True(Field<CheckBox>(window, "windowed").Checked);
            Assert.True(Field<CheckBox>(window, "mute").Checked);
        }
    }

    [Fact]
    public void Stored_choices_select_their_entries_or_fall_back()
    {
        StandInClient.Reset();
        // Uses the last mode the display service reports, so the stored index is not simply the
        // first entry.
        DisplayMode last = DisplayService.GetModes().Last();
        StandInClient.Write("LauncherOption.if", "DevModeIndex:" + last.Index + "\r\n");
        // 240 is one of the offered rates, so it must be selected as stored.
        NativeSettings.Set(StandInClient.At("config.ini"), "Performance", "RenderTargetFps", "240");
        using (DrareNix window = StandInClient.OpenWindow())
        {
            Assert.Equal(last.Index, ((DisplayMode)Field<ComboBox>(window, "resolution").SelectedItem).Index);
            Assert.Equal("240", Field<ComboBox>(window, "fps").SelectedItem);
        }
        // An index no mode has and a rate not in the list give the first mode and 120.
        StandInClient.Write("LauncherOption.if", "DevModeIndex:999\r\n");
        NativeSettings.Set(StandInClient.At("config.ini"), "Performance", "RenderTargetFps", "75");
        using (DrareNix window = StandInClient.OpenWindow())
        {
            Assert.Equal(0, Field<ComboBox>(window, "resolution").SelectedIndex);
            Assert.Equal("120", Field<ComboBox>(window, "fps").SelectedItem);
        }
    }

    [Fact]
    public void High_refresh_is_written_only_above_120()
    {
        // With 90 the save writes the rate but leaves ExperimentalHighRefresh out. The default
        // argument "absent" shows the key is missing, not merely empty.
        StandInClient.Reset();
        Panel panel;
        using (DrareNix window = OpenSettings(out panel))
        {
            Field<ComboBox>(window, "fps").SelectedItem = "90";
            StandInClient.Click(panel, "Save settings");
        }
        Assert.Equal("90", NativeSettings.Get(StandInClient.At("config.ini"), "Performance", "RenderTargetFps", ""));
        Assert.Equal("absent", NativeSettings.Get(StandInClient.At("config.ini"), "Performance", "ExperimentalHighRefresh", "absent"));
    }

    [Fact]
    public void Alerts_are_clamped_on_load_and_written_only_when_changed()
    {
        StandInClient.Reset();
        string config = StandInClient.At("config.ini");
        // 99 and -5 lie outside what the panel offers. On load they show as sound entry 13 and
        // volume 0, but the stored text is kept.
        NativeSettings.Set(config, "LuaUI", "GrandInvasionSound", "99");
        NativeSettings.Set(config, "LuaUI", "GrandInvasionVolume", "-5");
        Panel panel;
        using (DrareNix window = OpenSettings(out panel))
        {
            var invasion = panel.Controls.OfType<ComboBox>().Single(box => box.AccessibleName == "Invasion alerts sound");
            var volume = panel.Controls.OfType<NumericUpDown>().Single(box => box.AccessibleName == "Invasion alerts volume (%)");
            Assert.Equal(13, invasion.SelectedIndex);
            Assert.Equal(0, volume.Value);
            // Only the event sound is changed, so only GrandEventSound is written. The invasion
            // keys keep 99 and -5, and GrandEventVolume stays absent.
            panel.Controls.OfType<ComboBox>().Single(box => box.AccessibleName == "Event alerts sound").SelectedIndex = 4;
            StandInClient.Click(panel, "Save settings");
        }
        Assert.Equal("99", NativeSettings.Get(config, "LuaUI", "GrandInvasionSound", ""));
        Assert.Equal("-5", NativeSettings.Get(config, "LuaUI", "GrandInvasionVolume", ""));
        Assert.Equal("4", NativeSettings.Get(config, "LuaUI", "GrandEventSound", ""));
        Assert.Equal("absent", NativeSettings.Get(config, "LuaUI", "GrandEventVolume", "absent"));
    }

    [Fact]
    public void Mute_is_left_to_the_running_game_and_errors_reach_the_status()
    {
        StandInClient.Reset();
        Panel panel;
        using (DrareNix window = OpenSettings(out panel))
        {
            // Starting the game from the client root makes it count as running. Disposing the
            // Process handle doesn't end the game, which keeps running until StopGames.
            StandInClient.StartGame(StandInClient.Root).Dispose();
            try
            {
                Field<CheckBox>(window, "mute").Checked = true;
                StandInClient.Click(panel, "Save settings");
                // With the game running, saving with mute checked stops with this status and
                // leaves MasterMute false in Option.ini.
                Assert.Equal("Set master mute in the running game or close it before saving.", StandInClient.Status(window));
                Assert.Equal(false, BoardMixer.ReadMix(StandInClient.At("Data/Sound/Option.ini"))["MasterMute"]);
                // Two clicks close and reopen the panel so it rereads the state. The mute box is
                // then disabled and says mute is set in game.
                StandInClient.Click(window, "SETTINGS");
                StandInClient.Click(window, "SETTINGS");
                Assert.False(Field<CheckBox>(window, "mute").Enabled);
                Assert.Equal("Mute game audio (set in game)", Field<CheckBox>(window, "mute").Text);
            }
            finally { StandInClient.StopGames(); }
            // With the game stopped and the sound option file and Data/config.ini removed, the
            // mute box says audio settings are unavailable. Saving then puts the file error in the
            // status and leaves the panel open.
            File.Delete(StandInClient.At("Data/Sound/Option.ini"));
            File.Delete(StandInClient.At("Data/config.ini"));
            StandInClient.Click(window, "SETTINGS");
            StandInClient.Click(window, "SETTINGS");
            Assert.Equal("Game audio settings unavailable", Field<CheckBox>(window, "mute").Text);
            StandInClient.Click(panel, "Save settings");
            Assert.StartsWith("Could not find file", StandInClient.Status(window));
            Assert.True(panel.Visible);
        }
    }
}
