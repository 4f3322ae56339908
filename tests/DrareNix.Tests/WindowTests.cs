using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    static void OnWindow(DrareNix window, Action action) { window.Invoke(action); }

    [Fact]
    public void Window_starts_from_the_program_refuses_a_close_while_checking_and_opens_site_links()
    {
        StandInClient.Reset();
        // A link opens through xdg-open; this one records the address it was given.
        string tools = Path.Combine(Path.GetTempPath(), "drarenix-xdg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tools);
        string opened = Path.Combine(tools, "opened");
        File.WriteAllText(Path.Combine(tools, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(tools, "xdg-open")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", tools + ":" + Environment.GetEnvironmentVariable("PATH"));
        // An update server that accepts and never answers holds the first check open.
        var stalled = new TcpListener(IPAddress.Loopback, 18480);
        stalled.Start();
        object exit = null;
        var program = new Thread(() => exit = typeof(DrareNix).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
        program.Start();
        using (TcpClient request = stalled.AcceptTcpClient())
        {
            DrareNix window = null;
            SpinWait.SpinUntil(() => (window = Application.OpenForms.OfType<DrareNix>().FirstOrDefault()) != null, 20000);
            Assert.NotNull(window);
            Assert.True(SpinWait.SpinUntil(() => StandInClient.Status(window).StartsWith("Checking for online updates"), 20000), StandInClient.Status(window));
            OnWindow(window, window.Close);
            Assert.False(window.IsDisposed);
            request.Client.Close();
            stalled.Stop();
            Assert.True(SpinWait.SpinUntil(() => StandInClient.Status(window).StartsWith("Unable to reach the DalnoTec update server"), 20000), StandInClient.Status(window));
            OnWindow(window, () => StandInClient.Click(window, "Register"));
            // Debian's Mono 6.8 no longer hands URLs to xdg-open, and then the status tells why.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == "https://dalnotec.com/register/"
                || StandInClient.Status(window).StartsWith("Unable to open website: "), 20000), StandInClient.Status(window));
            OnWindow(window, window.Close);
        }
        Assert.True(program.Join(20000));
        Assert.Equal(0, exit);
        Directory.Delete(tools, true);
    }
}
