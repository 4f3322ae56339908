/*
 * Runs a launcher window that draws animated artwork behind controls laid out on a fixed 1024×578
 * design grid and scaled to the current client size. It checks client files when first shown and
 * on Play or Repair, then launches the client by restarting its own executable elevated with
 * "--launch-client" and turning that process's exit code into status text. The busy flag keeps
 * these operations from overlapping and disables the main buttons while one runs. Worker threads
 * report progress through SetStatus and SetPercent, which move each update onto the UI thread. A
 * settings panel reads and writes LauncherOption.if and config.ini files, backing them up before
 * it changes them.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

internal sealed class DrareNix : Form
{
    /// <summary>
    /// Controls are placed in SceneWidth×SceneHeight design units, but the scale comes from
    /// WindowHeight, so the extra 96 units below the scene hold the lower halves of the round
    /// buttons.
    /// </summary>
    const int SceneWidth = 1024, SceneHeight = 578, WindowHeight = 674;
    readonly Label status = new Label();
    readonly SealButton play, repair, settings;
    readonly Button[] siteButtons = new Button[4];
    readonly Panel settingsPanel = new Panel();
    readonly ComboBox fps = Theme.Combo(200, 58, 120), resolution = Theme.Combo(160, 102, 160);
    readonly CheckBox shadows = new RubyCheckBox();
    readonly CheckBox counter = new RubyCheckBox(), windowed = new RubyCheckBox();
    readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
    /// <summary>
    /// busy is only changed through SetBusy, and gameRunning only by the clock tick.
    /// </summary>
    bool busy, gameRunning;
    string statusMessage = "Checking client files";
    /// <summary>
    /// -1 means no percent yet. reportedPercent is swapped from worker threads to drop repeated
    /// values, while displayedPercent is the UI-thread copy that RefreshStatus shows.
    /// </summary>
    int reportedPercent = -1, displayedPercent = -1;
    readonly CheckBox mute = new RubyCheckBox();
    readonly GameSound gameSound = new GameSound(ClientFiles.Root);
    readonly string audioConfig = Path.Combine(ClientFiles.Root, "config.ini");
    AlertSetting invasionAlerts, eventAlerts;
    /// <summary>
    /// Mute state read when the panel was last opened; SaveSoundSettings writes mute only when the
    /// checkbox differs from it.
    /// </summary>
    bool savedMute;
    readonly SealArtwork artwork = new SealArtwork();
    readonly Stopwatch animationTime = Stopwatch.StartNew();
    /// <summary>
    /// Seconds at the last animation frame, passed to the artwork; it stays 0 until the animation
    /// first ticks.
    /// </summary>
    double frameTime;
    readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer();
    /// <summary>
    /// Empty until LayoutSeal runs, so DrawBackdrop draws nothing before the first layout.
    /// </summary>
    Size sceneSize;
    readonly SealButton close = new SealButton("×", SealStyle.Link);
    readonly SealButton minimize = new SealButton("−", SealStyle.Link);
    readonly Label realmName = new Label
    {
        Text = "DalnoTec Non-Reset", TextAlign = ContentAlignment.MiddleCenter,
        BackColor = Color.Transparent, ForeColor = Color.FromArgb(244, 215, 163)
    };

    /// <summary>
    /// Order matters here: resolution items must be filled before the saved index is matched, and
    /// InitializeSeal must run after play, settings and repair exist because its tick handler
    /// captures them.
    /// </summary>
    internal DrareNix()
    {
        Theme.Apply(this);
        DoubleBuffered = true; AutoScroll = false;
        Text = "DalnoTec Non-Reset Launcher";
        ClientSize = new Size(SceneWidth, WindowHeight); StartPosition = FormStartPosition.CenterScreen;
        string[] labels = { "Website", "Register", "Rankings", "Guides" };
        string[] urls = { "https://dalnotec.com/", "https://dalnotec.com/register/",
            "https://dalnotec.com/rankings/", "https://dalnotec.com/#/library" };
        for (int index = 0; index < siteButtons.Length; index++)
        {
            // Copied inside the loop so each button's delegate opens its own URL.
            string url = urls[index];
            SealButton site = new SealButton(labels[index], SealStyle.Link);
            site.Click += delegate { OpenWebsite(url); };
            siteButtons[index] = site;
            Controls.Add(site);
        }
        close.AccessibleName = "Close";
        close.Click += delegate { Close(); };
        minimize.AccessibleName = "Minimize";
        minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        Controls.AddRange(new Control[] { close, minimize, status });
        status.BackColor = Color.Transparent;
        status.ForeColor = Color.FromArgb(244, 215, 163);
        status.AutoEllipsis = true; status.TextAlign = ContentAlignment.MiddleCenter;
        status.Text = statusMessage;
        play = new SealButton("PLAY", SealStyle.Play);
        play.Click += async delegate { await Launch(); }; Controls.Add(play);
        repair = new SealButton("REPAIR", SealStyle.Round);
        repair.Click += async delegate { await RunCheck("Checking files for repair"); };
        Controls.Add(repair);
        settings = new SealButton("SETTINGS", SealStyle.Round);
        settings.Click += delegate { ToggleSettings(); }; Controls.Add(settings);
        settingsPanel.Size = new Size(634, 340); settingsPanel.BorderStyle = BorderStyle.FixedSingle;
        settingsPanel.BackColor = Color.FromArgb(24, 21, 17);
        settingsPanel.Visible = false; Controls.Add(settingsPanel);
        Label heading = new Label { Text = "CLIENT SETTINGS", Location = new Point(25, 17), Size = new Size(300, 28),
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(255, 220, 150),
            Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        settingsPanel.Controls.Add(heading);
        Label fpsLabel = new Label { Text = "FPS target", Location = new Point(20, 62),
            Size = new Size(145, 24), BackColor = Color.Transparent };
        settingsPanel.Controls.Add(fpsLabel);
        fps.DropDownStyle = ComboBoxStyle.DropDownList;
        fps.Items.AddRange(new object[] { "60", "90", "120", "144", "165", "240", "360" });
        fps.SetBounds(200, 58, 120, 27); settingsPanel.Controls.Add(fps);
        Label resolutionLabel = new Label { Text = "Resolution", Location = new Point(20, 106),
            Size = new Size(130, 24), BackColor = Color.Transparent };
        settingsPanel.Controls.Add(resolutionLabel);
        resolution.DropDownStyle = ComboBoxStyle.DropDownList;
        resolution.SetBounds(160, 102, 160, 27);
        settingsPanel.Controls.Add(resolution);
        foreach (DisplayMode mode in DisplayService.GetModes()) resolution.Items.Add(mode);
        string file = Path.Combine(ClientFiles.Root, "LauncherOption.if");
        // Remote desktop sessions keep a separate resolution index; SaveSettings picks the key the
        // same way, so reading and writing agree.
        string key = SystemInformation.TerminalServerSession ? "DevModeRDPIndex" : "DevModeIndex";
        int selectedIndex = 0;
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file))
            {
                // A limit of 2 keeps colons in the value, so "DevModeIndex:3" gives
                // ["DevModeIndex", "3"]. When a key repeats, the last line wins. A failed parse
                // sets selectedIndex to 0.
                string[] parts = line.Split(new[] { ':' }, 2);
                if (parts.Length == 2 && parts[0] == key) int.TryParse(parts[1], out selectedIndex);
                if (parts.Length == 2 && parts[0] == "WindowMode") windowed.Checked = parts[1].Trim() == "1";
            }
        // Matches on DisplayMode.Index, not list position; when nothing matches, the next line
        // falls back to the first mode.
        foreach (DisplayMode mode in resolution.Items) if (mode.Index == selectedIndex) resolution.SelectedItem = mode;
        if (resolution.SelectedIndex < 0 && resolution.Items.Count > 0) resolution.SelectedIndex = 0;
        shadows.Text = "Character shadows"; shadows.SetBounds(20, 149, 290, 28); settingsPanel.Controls.Add(shadows);
        counter.Text = "FPS in game title"; counter.SetBounds(20, 186, 290, 28); settingsPanel.Controls.Add(counter);
        windowed.Text = "Windowed mode"; windowed.SetBounds(20, 223, 290, 28); settingsPanel.Controls.Add(windowed);
        heading.Width = settingsPanel.Width - 50;
        AddSoundSettings();
        SealButton save = new SealButton("Save settings", SealStyle.Action);
        save.SetBounds((settingsPanel.Width - 300) / 2, 274, 300, 47); save.Click += delegate { SaveSettings(); };
        settingsPanel.Controls.Add(save);
        string nativeConfig = Path.Combine(ClientFiles.Root, "config.ini");
        // If the stored rate is not one of the listed strings, nothing gets selected and the next
        // line picks "120".
        fps.SelectedItem = NativeSettings.Get(nativeConfig, "Performance", "RenderTargetFps", "120");
        if (fps.SelectedIndex < 0) fps.SelectedItem = "120";
        // Any stored value other than "0" counts as shadows on.
        shadows.Checked = NativeSettings.Get(nativeConfig, "Performance", "ShadowMode", "0") != "0";
        counter.Checked = NativeSettings.Get(nativeConfig, "Performance", "TitleFps", "1") == "1";
        // Polls every 2 seconds and repaints the status only when the running state changes. It
        // also re-evaluates the animation, because focus can move to another window without
        // raising an event here.
        clock.Interval = 2000; clock.Tick += delegate { bool running = ClientFiles.GameRunning();
            if (gameRunning != running) { gameRunning = running; RefreshStatus(); } UpdateAnimation(); }; clock.Start();
        InitializeSeal();
        // The first check waits for Shown because SetStatus drops messages until the window handle
        // exists.
        Shown += async delegate { LayoutSeal(); await RunCheck("Checking for client updates"); };
        // Only a user close is blocked while busy; other close reasons still go through.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
    }

    void OpenWebsite(string url)
    {
        // Shell execution hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception error) { SetStatus("Unable to open website: " + error.Message); }
    }

    void RefreshStatus()
    {
        // The percent is shown only while busy and between 0 and 99. For example, busy at 42 gives
        // "message · 42%". The "Game running" suffix appears only when idle.
        string progress = busy && displayedPercent >= 0 && displayedPercent < 100
            ? " · " + displayedPercent + "%" : "";
        status.Text = statusMessage + progress + (gameRunning && !busy ? " · Game running" : "");
    }

    void SetStatus(string text)
    {
        if (!IsHandleCreated || IsDisposed) return;
        // Called from ClientFiles.Check on a worker thread, so the update is posted to the UI
        // thread and runs later.
        if (InvokeRequired) { BeginInvoke(new Action(delegate { SetStatus(text); })); return; }
        statusMessage = text;
        RefreshStatus();
    }

    void SetPercent(int value)
    {
        // Exchange stores the new value and returns the old one, so a repeated percent is dropped
        // before anything is posted to the UI thread.
        if (!IsHandleCreated || IsDisposed || Interlocked.Exchange(ref reportedPercent, value) == value) return;
        Action update = delegate
        {
            displayedPercent = value; play.SetProgress(value); RefreshStatus(); };
        if (InvokeRequired) BeginInvoke(update); else update();
    }

    /// <summary>
    /// Runs on the UI thread before and after each await. Close and minimize stay enabled.
    /// </summary>
    void SetBusy(bool value) { busy = value; play.Enabled = repair.Enabled = settings.Enabled = !value; RefreshStatus(); }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

    async Task RunCheck(string message)
    {
        // Play, Repair and the startup check all share this gate, so a second request while one is
        // running is ignored.
        if (busy) return;
        SetBusy(true); SetStatus(message);
        // Any exception from the check becomes the status text, and finally re-enables the
        // buttons.
        try { await Task.Run(() => ClientFiles.Check(true, SetStatus, SetPercent)); }
        catch (Exception error) { SetStatus(error.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Each save creates a new backup folder before writing anything. If a later step throws, the
    /// files written earlier stay changed, the message is shown, and the panel stays open.
    /// </summary>
    void SaveSettings()
    {
        try
        {
            if (!(resolution.SelectedItem is DisplayMode mode)) throw new InvalidDataException("Select an available resolution.");
            // UTC timestamp down to milliseconds, so each save gets its own folder.
            string backup = Path.Combine(ClientFiles.Root, "Backups", "Settings-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ"));
            Directory.CreateDirectory(backup);
            string file = Path.Combine(ClientFiles.Root, "LauncherOption.if");
            if (File.Exists(file)) File.Copy(file, Path.Combine(backup, "LauncherOption.if"));
            string key = SystemInformation.TerminalServerSession ? "DevModeRDPIndex" : "DevModeIndex";
            // Only the two managed entries are removed, matched with their colon so similar key
            // names survive. Other lines keep their order, and exactly one of each managed entry
            // is added at the end.
            var lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => !l.StartsWith(key + ":")
                && !l.StartsWith("WindowMode:")).ToList() : new List<string>();
            lines.Add(key + ":" + mode.Index);
            lines.Add("WindowMode:" + (windowed.Checked ? "1" : "0"));
            string temporary = file + ".grand-settings";
            // Written without a BOM and with CRLF line endings, to a temporary file first.
            File.WriteAllText(temporary, string.Join("\r\n", lines) + "\r\n", new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing target, so a first save moves the temporary file into
            // place.
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
            foreach (string config in new[] { Path.Combine(ClientFiles.Root, "config.ini"),
                Path.Combine(ClientFiles.Root, "Data", "config.ini") })
            {
                // Both files are named config.ini, so the one under Data is backed up as
                // Data-config.ini.
                File.Copy(config, Path.Combine(backup, Path.GetDirectoryName(config) == ClientFiles.Root ? "config.ini" : "Data-config.ini"));
                NativeSettings.Set(config, "Performance", "RenderTargetFps", fps.SelectedItem.ToString());
                // ExperimentalHighRefresh is only ever set to 1. For example, 144 sets it, while
                // 90 leaves whatever value was already stored.
                if (int.Parse(fps.SelectedItem.ToString()) > 120) NativeSettings.Set(config, "Performance", "ExperimentalHighRefresh", "1");
                NativeSettings.Set(config, "Performance", "ShadowMode", shadows.Checked ? "1" : "0");
                NativeSettings.Set(config, "Performance", "TitleFps", counter.Checked ? "1" : "0");
            }
            // Sound goes last, so if it throws because the game is open, the display settings are
            // already saved.
            SaveSoundSettings(backup);
            settingsPanel.Visible = false;
            SetStatus("Saved " + mode + " · " + (windowed.Checked ? "windowed" : "fullscreen")
                + " · applies on next launch.");
        }
        catch (Exception error) { SetStatus(error.Message); }
    }

    /// <summary>
    /// The check runs again before every launch. The client is then started through this executable
    /// in elevated helper mode, and the launcher stays busy until that helper exits.
    /// </summary>
    async Task Launch()
    {
        if (busy) return;
        SetBusy(true); SetStatus("Checking for client updates");
        try
        {
            await Task.Run(() => ClientFiles.Check(true, SetStatus, SetPercent));
            SetStatus("Starting DalnoTec");
            // If the user declines elevation, Process.Start throws and the catch below shows the
            // message.
            int result = await Task.Run(delegate
            {
                Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--launch-client")
                {
                    WorkingDirectory = ClientFiles.Root, UseShellExecute = true, Verb = "runas"
                });
                try
                {
                    // No process object is treated as exit code 1, which falls through to the
                    // generic failure message.
                    if (process == null) return 1;
                    process.WaitForExit();
                    return process.ExitCode;
                }
                finally
                {
                    if (process != null) process.Dispose();
                }
            });
            // Codes 3 and 4 still mean the client started; only 0, 3 and 4 count as success.
            if (result == 2) throw new IOException("Client files changed before launch. Try Play again.");
            if (result == 4) SetStatus("Client launched. Legacy Jewel of Excess support could not start.");
            else if (result == 3) SetStatus("Client launched. Windows could not verify the combat scheduling settings.");
            else if (result == 0) SetStatus("Client launched with combat scheduling.");
            else throw new IOException("Unable to start the verified DalnoTec Non-Reset client.");
        }
        catch (Exception error) { SetStatus(error.Message); }
        finally { SetBusy(false); }
    }

    void AddSoundSettings()
    {
        mute.Text = "Mute game audio"; mute.SetBounds(350, 54, 258, 28);
        settingsPanel.Controls.Add(mute);
        // Each AlertSetting adds its own controls to the panel at the given vertical offset and
        // later reads and writes config.ini.
        invasionAlerts = new AlertSetting(settingsPanel, "Invasion alerts", "GrandInvasion", 102);
        eventAlerts = new AlertSetting(settingsPanel, "Event alerts", "GrandEvent", 175);
        settingsPanel.Controls.Add(new Label { Text = "Volume (%)", Location = new Point(533, 80), Size = new Size(82, 22) });
    }

    bool ClientIsOpen()
    {
        bool open = false;
        // Counts only processes named "main" whose executable path matches the client folder,
        // ignoring case. When the path cannot be read, a process that is still running counts as
        // open, and one that has already exited is skipped.
        foreach (var process in Process.GetProcessesByName("main"))
            using (process) try { open |= string.Equals(process.MainModule.FileName,
                Path.Combine(ClientFiles.Root, "main.exe"), StringComparison.OrdinalIgnoreCase); }
            catch (Win32Exception) { open |= !process.HasExited; }
            catch (InvalidOperationException) { }
        return open;
    }

    /// <summary>
    /// Every opening reloads values from disk, so the panel reflects edits made in game since it
    /// was last shown.
    /// </summary>
    void ToggleSettings()
    {
        if (settingsPanel.Visible) { settingsPanel.Visible = false; return; }
        try
        {
            // The inner catch lets the alert settings still load when game audio cannot be read.
            // If an alert load fails, the panel stays hidden.
            try
            {
                mute.Checked = savedMute = gameSound.Muted;
                // Mute is edited in game while the client runs, so the checkbox is locked then.
                mute.Enabled = !ClientIsOpen();
                mute.Text = mute.Enabled ? "Mute game audio" : "Mute game audio (set in game)";
            }
            catch (Exception error) { mute.Enabled = false; mute.Text = "Game audio settings unavailable"; SetStatus(error.Message); }
            invasionAlerts.Load(audioConfig);
            eventAlerts.Load(audioConfig);
            settingsPanel.Visible = true;
            settingsPanel.BringToFront();
        }
        catch (Exception error) { SetStatus("Unable to load audio settings: " + error.Message); }
    }

    void SaveSoundSettings(string backup)
    {
        // Nothing is written when mute is locked or unchanged. The client is checked again because
        // it may have started after the panel opened.
        if (mute.Enabled && mute.Checked != savedMute)
        {
            if (ClientIsOpen())
                throw new IOException("Set master mute in the running game or close it before saving.");
            gameSound.SetMute(mute.Checked, backup);
            NativeSettings.Set(audioConfig, "LuaUI", "GrandBoardMasterMute", mute.Checked ? "1" : "0");
            // Along with the mute value, config.ini records that the master mute was set here.
            NativeSettings.Set(audioConfig, "LuaUI", "GrandBoardMasterOwned", "1");
            savedMute = mute.Checked;
        }
        invasionAlerts.Save(audioConfig);
        eventAlerts.Save(audioConfig);
    }

    void InitializeSeal()
    {
        Controls.Add(realmName);
        SealButton[] actions = { play, settings, repair };
        long previousFrame = -1;
        // The 33 ms timer ticks about 30 times a second, but buttons and backdrop are repainted
        // only when the artwork frame number changes.
        animation.Interval = 33;
        animation.Tick += delegate
        {
            UpdateAnimation();
            // UpdateAnimation may just have stopped the timer, so this tick does no work.
            if (!animation.Enabled) return;
            double now = animationTime.Elapsed.TotalSeconds;
            long frame = (long)(now * SealArtwork.FramesPerSecond);
            if (frame == previousFrame) return;
            previousFrame = frame;
            frameTime = now;
            double mouse = SealArtwork.Position(now);
            foreach (SealButton button in actions)
            {
                // Button centre as a fraction of the width, minus the artwork position, scaled by
                // 1/255. For a 1024-wide window, play's centre (512) gives 0.5 minus the position.
                button.Highlight = SealArtwork.Strength((button.Left + button.Width * .5) / Math.Max(1, ClientSize.Width) - mouse) / 255f;
                button.Invalidate();
            }
            Invalidate(false);
        };
        Resize += delegate { LayoutSeal(); UpdateAnimation(); };
        VisibleChanged += delegate { UpdateAnimation(); };
        Activated += delegate { UpdateAnimation(); };
        // Losing focus stops the animation at once; Activated and the clock tick start it again.
        Deactivate += delegate { animation.Stop(); };
        LayoutSeal();
    }

    void UpdateAnimation()
    {
        // Animates only while visible, not minimized, with no game running, and while this window
        // is the foreground window.
        animation.Enabled = Visible && !gameRunning && WindowState != FormWindowState.Minimized
            && IsHandleCreated && GetForegroundWindow() == Handle;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (artwork == null) { base.OnPaintBackground(e); return; }
        DrawBackdrop(e.Graphics, ClientRectangle);
    }

    internal void DrawBackdrop(Graphics graphics, Rectangle source)
    {
        // Only the part of the request inside the scaled scene is drawn; the area below the scene
        // is left alone.
        Rectangle visible = Rectangle.Intersect(source, new Rectangle(Point.Empty, sceneSize));
        if (visible.Width <= 0 || visible.Height <= 0) return;
        artwork.Draw(graphics, sceneSize, frameTime, visible);
    }

    void Place(Control control, int x, int y, int width, int height)
    {
        // Integer math truncates, with a minimum size of 1. At scale 0.5 (a 512×289 scene),
        // Place(play, 412, 472, 200, 200) gives (206, 236) and 100×100.
        control.SetBounds(x * sceneSize.Width / SceneWidth, y * sceneSize.Height / SceneHeight,
            Math.Max(1, width * sceneSize.Width / SceneWidth), Math.Max(1, height * sceneSize.Height / SceneHeight));
    }

    void LayoutSeal()
    {
        if (ClientSize.Width < 1 || ClientSize.Height < 1 || WindowState == FormWindowState.Minimized) return;
        // The smaller of the two ratios keeps the whole design visible. For a 2048×1348 client,
        // scale is 2 and the scene is 2048×1156.
        double scale = Math.Min((double)ClientSize.Width / SceneWidth, (double)ClientSize.Height / WindowHeight);
        sceneSize = new Size((int)Math.Round(SceneWidth * scale), (int)Math.Round(SceneHeight * scale));
        for (int index = 0; index < siteButtons.Length; index++)
            Place(siteButtons[index], 22 + 73 * index, 17, 71, 23);
        Place(minimize, 939, 15, 30, 26); Place(close, 973, 15, 30, 26);
        Place(play, 412, 472, 200, 200); Place(settings, 300, 522, 100, 100); Place(repair, 624, 522, 100, 100);
        Place(realmName, 140, 400, 744, 25); Place(status, 140, 428, 744, 24);
        // The window shape is the scene from the top down to the middle of play, joined with the
        // three round button ellipses that reach below it. Clicks outside this shape go to the
        // windows underneath.
        Region region = new Region(new Rectangle(0, 0, sceneSize.Width, play.Top + play.Height / 2));
        Button[] ovals = { settings, play, repair };
        foreach (Button oval in ovals)
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            { path.AddEllipse(oval.Bounds); region.Union(path); }
        Region old = Region;
        Region = region;
        // The old region is disposed only after the new one is assigned, so the form never holds a
        // disposed region.
        if (old != null) old.Dispose();
        // The panel keeps its fixed pixel size and is only centred in the scaled scene.
        settingsPanel.Location = new Point((sceneSize.Width - settingsPanel.Width) / 2,
            (sceneSize.Height - settingsPanel.Height) / 2);
    }

    protected override void Dispose(bool disposing)
    {
        // Timers stop before the artwork is disposed, so no tick can draw with it afterwards; the
        // timers themselves are disposed after the base cleanup.
        if (disposing) { animation.Stop(); clock.Stop(); artwork.Dispose(); }
        base.Dispose(disposing);
        if (disposing) { animation.Dispose(); clock.Dispose(); }
    }
}
