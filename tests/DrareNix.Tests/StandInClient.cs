/*
 * Prepares a shared client root for the launcher tests and gives them helpers to drive the window.
 * Reset stops any running main processes, clears earlier client, release and source folders,
 * copies the stub client tree plus a built main.exe into the root, and writes an identity file
 * hashed from those copies. Publish writes path and content pairs into a version folder under
 * Sources and hands it to UpdateServer. OpenWindow, Pump, Field, Status and Click together run a
 * DrareNix window on the test thread and read or press its private controls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The launcher's client root is its own folder, here the test output folder, so the tests share it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
/// <summary>Lays out the stand-in client of stubs/ in the client root, and the release folders beside it.</summary>
static class StandInClient
{
    internal static readonly string Root = ClientFiles.Root;
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Root, "..", "..", "..", "..", "..", "stubs"));
    internal static readonly string Releases = Path.Combine(Path.GetDirectoryName(Root), "Releases", "GRAND MU", "Client");
    internal static readonly string Sources = Path.Combine(Path.GetDirectoryName(Root), "Sources");
    internal const string Prefix = "http://127.0.0.1:18480/client-updates/";

    internal static void Reset()
    {
        StopGames();
        // Taking the directory name of Releases twice deletes the whole Releases folder, not only
        // its GRAND MU/Client subfolder.
        foreach (string folder in new[] { Path.Combine(Root, "Data"), Path.Combine(Root, "Backups"),
            Path.GetDirectoryName(Path.GetDirectoryName(Releases)), Sources })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // File.Delete does not throw when the file is already absent, so a fresh root passes
        // through.
        foreach (string file in new[] { "config.ini", "LauncherOption.if", "IGC.dll", "main.exe" })
            File.Delete(Path.Combine(Root, file));
        foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "client"), "*", SearchOption.AllDirectories))
        {
            // Adding 1 to the prefix length also drops the separator, so "stubs/client/Data/x"
            // becomes "Data/x" under the root.
            string copy = Path.Combine(Root, file.Substring(Path.Combine(Stubs, "client").Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        File.Copy(Path.Combine(Stubs, "build", "main.exe"), Path.Combine(Root, "main.exe"));
        // Written after the copies, so both hashes describe the files now in the root; IGC.dll
        // therefore has to come from the stub client tree.
        Write("Data/DrareNix/client-identity.json", "{\"MainSha256\":\"" + ClientFiles.Hash(Path.Combine(Root, "main.exe")) +
            "\",\"IgcSha256\":\"" + ClientFiles.Hash(Path.Combine(Root, "IGC.dll")) + "\",\"Realm\":\"GRAND MU X100\"}");
    }

    internal static string At(string relative) { return Path.Combine(Root, relative); }

    internal static void Write(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(relative)));
        File.WriteAllText(At(relative), text);
    }

    internal static string Read(string relative) { return File.ReadAllText(At(relative)); }

    /// <summary>Publishes the given files (path, content pairs) as a release version with the update server stand-in.</summary>
    internal static void Publish(string version, params string[] files)
    {
        string folder = Path.Combine(Sources, version);
        // Entries alternate path then content, so the index steps by two; an odd count leaves the
        // last path without content and throws.
        for (int index = 0; index < files.Length; index += 2)
        {
            string file = Path.Combine(folder, files[index]);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, files[index + 1]);
        }
        UpdateServer.Publish(folder, version, Releases);
    }

    internal static Process StartGame(string folder)
    {
        Process game = Process.Start(new ProcessStartInfo(Path.Combine(folder, "main.exe")) { UseShellExecute = false });
        // The started process carries its own name once it has executed main.exe.
        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("main").Any(process => process.Id == game.Id), 5000));
        return game;
    }

    internal static void StopGames()
    {
        // Every process named main is stopped, not only ones the tests started; one that exits
        // before Kill raises InvalidOperationException, which is ignored.
        foreach (var process in Process.GetProcessesByName("main"))
            using (process) { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } }
    }

    internal static T Field<T>(object owner, string name)
    {
        // GetField returns null for an unknown name, and GetValue on it then throws
        // NullReferenceException.
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    /// <summary>Runs the window's messages until the condition holds.</summary>
    internal static void Pump(Func<bool> done, int seconds = 20, Func<string> state = null)
    {
        var clock = Stopwatch.StartNew();
        // The condition is tested before the first pass, so Pump returns at once when it already
        // holds. The assertion message, including state(), is built on every pass, not only on
        // timeout.
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out waiting for the window: " + (state == null ? "" : state()));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>The window as the program builds it, shown, after its first check.</summary>
    internal static DrareNix OpenWindow()
    {
        // As under Application.Run, the window's awaits come back to its own thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var window = new DrareNix();
        window.Show();
        // Both checks are needed: busy alone can be false before the first check has set its
        // status text.
        Pump(() => Field<bool>(window, "busy") == false && !Status(window).StartsWith("Checking"), 20,
            () => Field<bool>(window, "busy") + " " + Status(window) + " " + window.Visible + " " + window.IsHandleCreated);
        return window;
    }

    internal static string Status(DrareNix window) { return Field<Label>(window, "status").Text; }

    /// <summary>
    /// Single throws when no button, or more than one, carries the text.
    /// </summary>
    internal static void Click(Control parent, string text)
    {
        ((Button)parent.Controls.Cast<Control>().Single(control => control is Button && control.Text == text)).PerformClick();
    }
}
