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
    /// <summary>
    /// The program in an application domain of its own, as the launcher runs in a process of its own:
    /// its Application.Run, synchronization context and exit stay there.
    /// </summary>
    public sealed class Program : MarshalByRefObject
    {
        DrareNix window;
        Thread thread;
        object exit;

        public bool Start()
        {
            thread = new Thread(() => exit = typeof(DrareNix).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            thread.Start();
            return SpinWait.SpinUntil(() => (window = Application.OpenForms.OfType<DrareNix>().FirstOrDefault()) != null, 20000);
        }

        public string Status { get { return StandInClient.Status(window); } }
        public bool Open { get { return !window.IsDisposed; } }
        public void Close() { window.Invoke(new Action(window.Close)); }
        public void Click(string text) { window.Invoke(new Action(() => StandInClient.Click(window, text))); }
        public object Exit() { return thread.Join(20000) ? exit : "running"; }
    }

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
        AppDomain domain = AppDomain.CreateDomain("DrareNix", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            var program = (Program)domain.CreateInstanceAndUnwrap(typeof(Program).Assembly.FullName, typeof(Program).FullName);
            Assert.True(program.Start());
            using (TcpClient request = stalled.AcceptTcpClient())
            {
                Assert.True(SpinWait.SpinUntil(() => program.Status.StartsWith("Checking for online updates"), 20000), program.Status);
                program.Close();
                Assert.True(program.Open);
                request.Client.Close();
                stalled.Stop();
                Assert.True(SpinWait.SpinUntil(() => program.Status.StartsWith("Unable to reach the DalnoTec update server"), 20000), program.Status);
                program.Click("Register");
                // Debian's Mono 6.8 no longer hands URLs to xdg-open, and then the status tells why.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == "https://dalnotec.com/register/"
                    || program.Status.StartsWith("Unable to open website: "), 20000), program.Status);
                program.Close();
            }
            Assert.Equal(0, program.Exit());
        }
        finally
        {
            AppDomain.Unload(domain);
            Directory.Delete(tools, true);
        }
    }
}
