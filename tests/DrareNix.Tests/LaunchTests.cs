/*
 * Runs the launcher's entry point with --launch-client and checks two things: it starts main.exe
 * from the client root at high priority only while the client's files match the published release,
 * and a game counts as running only when its executable sits in the client folder. Both tests stop
 * every started game in finally, so no main process is left for later tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class LaunchTests
{
    /// <summary>
    /// Calls the assembly's entry point by reflection with the same argument a command line would
    /// pass, and returns its exit code. The first test expects 0 for a started game and 2 for a
    /// refused one.
    /// </summary>
    static int LaunchClient()
    {
        return (int)typeof(DrareNix).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--launch-client" } });
    }

    /// <summary>
    /// Matches on the process name alone, so it finds every main process on the machine, whatever
    /// folder it was started from.
    /// </summary>
    static Process[] Games() { return Process.GetProcessesByName("main"); }

    [Fact]
    public void Launch_client_starts_a_verified_game_and_refuses_changed_files()
    {
        StandInClient.Reset();
        StandInClient.Publish("1.0", "Data/Local/item.bmd", "one");
        StandInClient.Write("Data/Local/item.bmd", "one");
        try
        {
            Assert.Equal(0, LaunchClient());
            Process game = null;
            // SpinUntil polls for up to 5000 ms. SingleOrDefault throws if more than one main
            // process exists, so a game left over from elsewhere fails the test here.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => (game = Games().SingleOrDefault()) != null, 5000));
            Assert.Equal(Path.Combine(StandInClient.Root, "main.exe"), game.MainModule.FileName);
            Assert.Equal(ProcessPriorityClass.High, game.PriorityClass);
            StandInClient.StopGames();
            // The new content gives the file a hash that differs from the published one, so the
            // next launch returns 2 and starts no game.
            StandInClient.Write("Data/Local/item.bmd", "changed");
            Assert.Equal(2, LaunchClient());
            Assert.Empty(Games());
        }
        finally { StandInClient.StopGames(); }
    }

    [Fact]
    public void Only_a_game_from_the_client_folder_counts_as_running()
    {
        StandInClient.Reset();
        string elsewhere = Path.Combine(StandInClient.Sources, "elsewhere");
        Directory.CreateDirectory(elsewhere);
        // The copy runs under the same process name from another folder, so GameRunning must tell
        // the two apart by path, not by name.
        File.Copy(StandInClient.At("main.exe"), Path.Combine(elsewhere, "main.exe"));
        try
        {
            Assert.False(ClientFiles.GameRunning());
            StandInClient.StartGame(elsewhere).Dispose();
            Assert.False(ClientFiles.GameRunning());
            StandInClient.StartGame(StandInClient.Root).Dispose();
            Assert.True(ClientFiles.GameRunning());
        }
        finally { StandInClient.StopGames(); }
    }
}
