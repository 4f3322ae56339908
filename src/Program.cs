using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // PLAY starts this executable again with --launch-client and reads the exit code.
        if (args.Length > 0 && args[0] == "--launch-client") return LaunchClient();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DrareNix());
        return 0;
    }

    /// <summary>
    /// Verifies the client files from the cached or local release, without repair or network, and
    /// starts main.exe with the High priority class. Exit codes: 0 launched, 2 files need repair, 3
    /// launched but the priority could not be set or read back, 1 failure.
    /// </summary>
    static int LaunchClient()
    {
        try
        {
            using (Mutex serial = ClientFiles.UpdateMutex())
            {
                // The update lock keeps a check or repair from changing files during the launch.
                ClientFiles.LockUpdate(serial);
                try
                {
                    Action<string> quiet = delegate { };
                    if (ClientFiles.Check(ReleaseFeed.Open(false, quiet), false, quiet) != 0) return 2;
                    using (Process game = Process.Start(new ProcessStartInfo(Path.Combine(ClientFiles.Root, "main.exe"))
                        { WorkingDirectory = ClientFiles.Root, UseShellExecute = false }))
                    {
                        try
                        {
                            game.PriorityClass = ProcessPriorityClass.High;
                            game.Refresh();
                            return game.PriorityClass == ProcessPriorityClass.High ? 0 : 3;
                        }
                        catch (Win32Exception) { return 3; }
                        catch (InvalidOperationException) { return 3; }
                    }
                }
                finally { serial.ReleaseMutex(); }
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
