using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Forms, settings and processes share the settings folder and the registry: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyveLia.Tests {
  static class Net {
    // The settings folder of this run, instead of the user's.
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "syvelia-tests-" + Process.GetCurrentProcess().Id);
    static Net() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home); }
    public static void Fresh() { if (Directory.Exists(Home)) Directory.Delete(Home, true); }

    public static int FreePort() { TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    // The relay stand-in in this process; returns its control address once it accepts.
    public static string Relay(string token, int pub) {
      int ctl = FreePort();
      new Thread(() => SyveLia.Stubs.Relay.Run(new[] { "--port", ctl.ToString(), "--token", token, "--ports", pub.ToString(), "--plan", "Элита", "--expires", "4102444800000" })) { IsBackground = true }.Start();
      if (!Until(() => { try { new TcpClient("127.0.0.1", ctl).Close(); return true; } catch { return false; } })) throw new TimeoutException();
      return "127.0.0.1:" + ctl;
    }

    // A local server that answers a line with "pong <line>".
    public static void Echo(int port) {
      TcpListener l = new TcpListener(IPAddress.Loopback, port); l.Start();
      new Thread(() => {
        while (true) using (TcpClient c = l.AcceptTcpClient()) { string s = new StreamReader(c.GetStream()).ReadLine(); Write(c, "pong " + s); }
      }) { IsBackground = true }.Start();
    }

    public static string Ask(string host, int port, string line) {
      using (TcpClient c = new TcpClient(host, port)) { Write(c, line); return new StreamReader(c.GetStream()).ReadLine(); }
    }
    static void Write(TcpClient c, string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\n"); c.GetStream().Write(b, 0, b.Length); }

    public static bool Until(Func<bool> f, int ms = 15000) {
      for (Stopwatch w = Stopwatch.StartNew(); w.ElapsedMilliseconds < ms; Thread.Sleep(50)) if (f()) return true;
      return false;
    }

    // The program itself under mono, as a user runs it.
    public static Process Run(params string[] args) {
      ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + typeof(Tunnel).Assembly.Location + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
      return Process.Start(si);
    }
  }
}
