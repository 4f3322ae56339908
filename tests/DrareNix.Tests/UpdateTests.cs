/*
 * Runs ClientFiles.Check against releases that StandInClient publishes. Files are served by
 * UpdateServer at StandInClient.Prefix, or read from the local release folder when no server runs.
 * Each test checks the result message, the installed files, the server's logged requests, backups
 * and receipts. The constructor resets the client and sends Console.Out to a synchronized writer,
 * because the server writes one line per answer from pool threads; Dispose restores the saved
 * writer. Cases cover full installs, 304 confirmation, delta patches and their fallback, refusals,
 * rollback and OpenGL defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class UpdateTests : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly List<string> messages = new List<string>();
    /// <summary>
    /// A 300 KB file that the tests expect to be updated through a delta rather than downloaded in
    /// full.
    /// </summary>
    readonly string big = new string('a', 300 * 1024);

    public UpdateTests()
    {
        StandInClient.Reset();
        // The update server stand-in logs each answer to the console.
        Console.SetOut(TextWriter.Synchronized(log));
    }

    public void Dispose() { Console.SetOut(console); }

    static IDisposable Serve() { return UpdateServer.Serve(StandInClient.Releases, StandInClient.Prefix); }

    /// <summary>
    /// Check reports progress through messages.Add. Its last message is the result the tests
    /// compare.
    /// </summary>
    string Check() { ClientFiles.Check(true, messages.Add); return messages.Last(); }

    [Fact]
    public void Check_installs_a_served_release_confirms_it_and_patches_a_large_file()
    {
        StandInClient.Publish("1.0", "Data/Local/item.bmd", "one", "Data/Local/Gate.bmd", "base", "Data/Interface/big.ozt", big);
        using (Serve())
        {
            // The first check installs all three published files.
            Assert.Equal("Updated 3 files · release 1.0", Check());
            Assert.Equal("one", StandInClient.Read("Data/Local/item.bmd"));
            Assert.Equal("base", StandInClient.Read("Data/Local/Gate.bmd"));
            Assert.Equal(big, StandInClient.Read("Data/Interface/big.ozt"));
            Assert.True(File.Exists(StandInClient.At("Data/DrareNix/online-release.json")));
            // A second check gets 304 for stable.bin, because its ETag matches, and then finds
            // every file verified.
            Assert.Equal("Client files verified · release 1.0", Check());
            Assert.Contains("304 /client-updates/stable.bin", log.ToString());
            // Version 1.1 changes only the first byte of big.ozt, so exactly one file is updated.
            // The checks after the block show it came from a delta, not a full download, and that
            // the old copy went to Backups.
            StandInClient.Publish("1.1", "Data/Local/item.bmd", "one", "Data/Local/Gate.bmd", "base", "Data/Interface/big.ozt", "b" + big.Substring(1));
            Assert.Equal("Updated 1 files · release 1.1", Check());
        }
        Assert.Equal("b" + big.Substring(1), StandInClient.Read("Data/Interface/big.ozt"));
        Assert.Contains("200 /client-updates/deltas/", log.ToString());
        Assert.DoesNotContain("/files/" + ClientFiles.Hash(StandInClient.At("Data/Interface/big.ozt")), log.ToString());
        string previous = Directory.GetFiles(StandInClient.At("Backups"), "big.ozt", SearchOption.AllDirectories).Single();
        Assert.Equal(big, File.ReadAllText(previous));
        // The two checks that changed files leave two receipt.json files in Backups.
        Assert.Equal(2, Directory.GetFiles(StandInClient.At("Backups"), "receipt.json", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void A_patch_the_server_lacks_falls_back_to_the_full_file()
    {
        StandInClient.Publish("1.0", "Data/Interface/big.ozt", big);
        // The installed copy's hash matches no published file. The server therefore answers the
        // delta request with 404, and the launcher downloads the full file instead.
        StandInClient.Write("Data/Interface/big.ozt", "c" + big.Substring(1));
        using (Serve()) Assert.Equal("Updated 1 files · release 1.0", Check());
        Assert.Equal(big, StandInClient.Read("Data/Interface/big.ozt"));
        Assert.Contains("404 /client-updates/deltas/", log.ToString());
        Assert.Contains("200 /client-updates/files/", log.ToString());
    }

    [Fact]
    public void Without_server_or_cache_the_local_release_folder_repairs()
    {
        // With no server running, Check says so, repairs from the local release folder and writes
        // no online-release.json.
        StandInClient.Publish("1.0", "Data/Local/item.bmd", "one");
        Assert.Equal("Updated 1 files · release 1.0", Check());
        Assert.Equal("one", StandInClient.Read("Data/Local/item.bmd"));
        Assert.Contains("Update server unavailable. Checking installed files", messages);
        Assert.False(File.Exists(StandInClient.At("Data/DrareNix/online-release.json")));
    }

    [Fact]
    public void Bad_signatures_downgrades_foreign_clients_and_running_games_are_refused()
    {
        StandInClient.Publish("2.0", "Data/Local/item.bmd", "two");
        using (Serve())
        {
            // Installing 2.0 first makes the later 1.0 a downgrade, which is refused.
            Check();
            StandInClient.Publish("1.0", "Data/Local/item.bmd", "one");
            Assert.Equal("The update server returned an older signed release.",
                Assert.Throws<InvalidDataException>(() => Check()).Message);
            // Editing the version in stable.json after it was signed makes stable.sig no longer
            // match, even though 3.0 is newer.
            File.WriteAllText(Path.Combine(StandInClient.Releases, "stable.json"),
                File.ReadAllText(Path.Combine(StandInClient.Releases, "stable.json")).Replace("\"1.0\"", "\"3.0\""));
            Assert.Equal("The DalnoTec update signature is invalid.", Assert.Throws<InvalidDataException>(() => Check()).Message);
        }
        // None of the refused checks changed the installed file.
        Assert.Equal("two", StandInClient.Read("Data/Local/item.bmd"));
        StandInClient.Write("Data/Local/item.bmd", "changed");
        // A game running from the client root stops Check with an IOException before any file is
        // replaced.
        using (System.Diagnostics.Process game = StandInClient.StartGame(StandInClient.Root))
            try
            {
                Assert.Equal("Close the game before updating client files. Your running session is preserved.",
                    Assert.Throws<IOException>(() => Check()).Message);
            }
            finally { StandInClient.StopGames(); }
        // Adding IGC.dll to the client root makes Check refuse the folder as another client, and
        // the changed file stays as it is.
        StandInClient.Write("IGC.dll", "another client");
        Assert.Equal("This launcher requires the DalnoTec Non-Reset client it was built for.",
            Assert.Throws<InvalidDataException>(() => Check()).Message);
        Assert.Equal("changed", StandInClient.Read("Data/Local/item.bmd"));
    }

    [Fact]
    public void A_failed_install_rolls_back_what_it_replaced_and_created()
    {
        StandInClient.Publish("1.0", "Data/Interface/a.ozt", "new a", "Data/Interface/b.ozt", "new b", "Data/Interface/c.ozt", "new c");
        StandInClient.Write("Data/Interface/a.ozt", "old a");
        // A folder where c.ozt belongs makes its install fail after a and b are in place.
        Directory.CreateDirectory(StandInClient.At("Data/Interface/c.ozt"));
        // Check throws, a.ozt gets its old content back, and b.ozt, which didn't exist before, is
        // removed again.
        Assert.Throws<IOException>(() => Check());
        Assert.Equal("old a", StandInClient.Read("Data/Interface/a.ozt"));
        Assert.False(File.Exists(StandInClient.At("Data/Interface/b.ozt")));
    }

    [Fact]
    public void OpenGL_defaults_are_applied_once_with_a_backup_and_again_when_they_change()
    {
        // The Performance key is applied to config.ini, but the key under [Other] is not copied.
        StandInClient.Publish("1.0", "Data/DrareNix/OpenGL-20261202.ini", "[Performance]\nOpenGLMode=1\n; note=1\n[Other]\nSkipped=1\n");
        string config = StandInClient.At("config.ini");
        Check();
        Assert.Equal("1", NativeSettings.Get(config, "Performance", "OpenGLMode", ""));
        Assert.Equal("absent", NativeSettings.Get(config, "Performance", "Skipped", "absent"));
        Assert.Single(Directory.GetDirectories(StandInClient.At("Backups"), "OpenGL-settings-*"));
        // A user change made after the defaults were applied survives later checks while the
        // published file is unchanged. A release that changes the file applies it again.
        NativeSettings.Set(config, "Performance", "OpenGLMode", "0");
        Assert.Equal("Client files verified · release 1.0", Check());
        Assert.Equal("0", NativeSettings.Get(config, "Performance", "OpenGLMode", ""));
        StandInClient.Publish("1.1", "Data/DrareNix/OpenGL-20261202.ini", "[Performance]\nOpenGLMode=2\n");
        Check();
        Assert.Equal("2", NativeSettings.Get(config, "Performance", "OpenGLMode", ""));
    }
}
