/*
 * GameSound reads the client's option file as JSON through BoardMixer and rewrites it only when
 * the mute flag changes. The new file is written under a uniquely named temporary file and swapped
 * in with File.Replace, which keeps the previous copy in the backup folder. AlertSetting builds a
 * sound list and a volume box on a panel. It loads and saves their values through NativeSettings
 * under LuaUI, writing a key only when it differs from what was last loaded or saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>Reads and writes the client's master mute preference.</summary>
internal sealed class GameSound
{
    private readonly string file;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public GameSound(string root) { file = ClientFiles.Safe(root, "Data/Sound/Option.ini"); }
    private Dictionary<string, object> Read() { return BoardMixer.ReadMix(file); }
    /// <summary>
    /// A missing MasterMute key or a non-boolean value throws rather than yielding a default.
    /// </summary>
    public bool Muted { get { return (bool)Read()["MasterMute"]; } }
    public void SetMute(bool muted, string backup)
    {
        Dictionary<string, object> options = Read();
        // Unchanged state returns without touching the file.
        if ((bool)options["MasterMute"] == muted) return;
        options["MasterMute"] = muted;
        // The GUID in N form makes the temporary name unique and places it beside the target, in
        // the same folder.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Written without a byte order mark.
            File.WriteAllText(temp, json.Serialize(options), new UTF8Encoding(false));
            // Replace needs an existing target, so a first write moves the temp file into place
            // instead; the finally block finds a leftover temp file only after a failure.
            if (File.Exists(file)) File.Replace(temp, file, Path.Combine(backup, "Sound-Option.ini"));
            else File.Move(temp, file);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>A paired sound choice and percentage volume; only changed values are saved.</summary>
internal sealed class AlertSetting
{
    /// <summary>
    /// A name's position in this list is the stored value, so order matters; index 0 is Off.
    /// </summary>
    private static readonly string[] Names =
    {
        "Off", "Horn / event start", "Jewel drop", "Character death", "Female death",
        "Level up", "Item drop", "Money drop", "Event warning", "Event end", "Beep",
        "Thunder", "Balrog death", "Gorgon death"
    };
    private readonly ComboBox sound;
    private readonly NumericUpDown volume;
    private readonly string prefix;
    private int savedSound;
    private int savedVolume;
    internal AlertSetting(Panel panel, string label, string prefix, int top)
    {
        this.prefix = prefix;
        panel.Controls.Add(new Label { Text = label, Location = new Point(350, top), Size = new Size(255, 22) });
        sound = Theme.Combo(350, top + 23, 177); sound.Items.AddRange(Names); sound.AccessibleName = label + " sound";
        volume = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 10, AccessibleName = label + " volume (%)", BackColor = sound.BackColor, ForeColor = sound.ForeColor };
        volume.SetBounds(536, top + 23, 64, 26); panel.Controls.AddRange(new Control[] { sound, volume });
    }
    internal static int Read(string file, string key, int fallback, int maximum)
    {
        int value;
        // A value that does not parse as an integer falls back; other values are clamped, so a
        // volume of 250 becomes 100 and -3 becomes 0.
        if (!Int32.TryParse(NativeSettings.Get(file, "LuaUI", key, ""), out value)) return fallback;
        return Math.Max(0, Math.Min(maximum, value));
    }
    internal void Load(string config)
    {
        // Defaults are sound index 1 and volume 100; the loaded values become the baseline that
        // Save compares against.
        sound.SelectedIndex = savedSound = Read(config, prefix + "Sound", 1, Names.Length - 1);
        volume.Value = savedVolume = Read(config, prefix + "Volume", 100, 100);
    }
    internal void Save(string config)
    {
        // Each key is written only when it differs from the last loaded or saved value, and the
        // baseline then moves to the new value.
        if (sound.SelectedIndex != savedSound)
        {
            NativeSettings.Set(config, "LuaUI", prefix + "Sound", sound.SelectedIndex.ToString(CultureInfo.InvariantCulture));
            savedSound = sound.SelectedIndex;
        }
        if ((int)volume.Value != savedVolume)
        {
            NativeSettings.Set(config, "LuaUI", prefix + "Volume", volume.Value.ToString(CultureInfo.InvariantCulture));
            savedVolume = (int)volume.Value;
        }
    }
}

/// <summary>Reads the game's sound options, which the client keeps as one JSON object.</summary>
internal static class BoardMixer
{
    internal static Dictionary<string, object> ReadMix(string file)
    {
        return ClientFiles.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
    }
}
