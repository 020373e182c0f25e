/*
 * Chooses one of four start-up paths from the command line: a console run of Tunnel that logs to
 * standard output until it stops, writing the generated logo into a one-image icon file, saving
 * PNG captures of three MainForm demo views, or the normal windowed app. Only the first windowed
 * launch runs the form; later launches signal the named event the form receives as ShowSignal and
 * exit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyveLia {
    static class Program {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args) {
            // Console mode needs at least the server and the token; an optional fourth argument
            // is parsed into localPort and stays 0 (automatic) when absent or not a number.
            if (args.Length >= 3 && args[0] == "--headless") {
                // The encoding writes UTF-8 without a byte-order mark, and the lock in OnLog keeps
                // log lines from interleaving.
                var log = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                var t = new Tunnel();
                var stopped = new ManualResetEvent(false);
                bool began = false;
                t.OnLog = (m) => { lock (log) log.WriteLine(m); };
                // An "off" before any other state is ignored, so the wait ends only after the
                // tunnel has reported some other state and then "off".
                t.OnState = (s) => { if (s == "off") { if (began) stopped.Set(); } else began = true; };
                int localPort = 0;
                if (args.Length > 3) int.TryParse(args[3], out localPort);
                t.Start(args[1], args[2], localPort);
                stopped.WaitOne();
                return 1;
            }
            if (args.Length >= 2 && args[0] == "--makeicon") {
                using (var bmp = MainForm.MakeLogo(256))
                using (var ms = new MemoryStream()) {
                    using (var bw = new BinaryWriter(File.Create(args[1]))) {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // Icon header: reserved 0, type 1 for icon, one image.
                        bw.Write((short)0); bw.Write((short)1); bw.Write((short)1);
                        // Width and height 0 mean 256 in the icon format, followed by no palette
                        // and a reserved byte.
                        bw.Write((byte)0); bw.Write((byte)0); bw.Write((byte)0); bw.Write((byte)0);
                        bw.Write((short)1); bw.Write((short)32);
                        // The PNG data starts at offset 22, after the 6-byte header and the single
                        // 16-byte directory entry.
                        bw.Write((int)ms.Length); bw.Write(6 + 16);
                        bw.Write(ms.ToArray());
                    }
                }
                return 0;
            }
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 2 && args[0] == "--screenshot") {
                string[] names = { "home", "settings", "info" };
                for (int i = 0; i < names.Length; i++) {
                    var f = new MainForm(new Settings());
                    f.StartPosition = FormStartPosition.Manual;
                    // The form is placed off-screen so it renders without being seen, and DoEvents
                    // lets the demo view paint before DrawToBitmap.
                    f.Location = new Point(-3000, -3000);
                    f.ShowInTaskbar = false;
                    f.Show();
                    f.Demo(i);
                    Application.DoEvents();
                    var bm = new Bitmap(f.Width, f.Height);
                    f.DrawToBitmap(bm, new Rectangle(0, 0, f.Width, f.Height));
                    bm.Save(args[1] + "-" + names[i] + ".png");
                    f.Close();
                }
                return 0;
            }

            bool first;
            var mutex = new Mutex(true, "LanriBex.SingleInstance", out first);
            var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "LanriBex.ShowWindow");
            if (!first) {
                signal.Set();
                return 0;
            }
            MainForm.StartHiddenArg = Array.IndexOf(args, "--minimized") >= 0;
            Application.Run(new MainForm(Settings.Load()) { ShowSignal = signal });
            // Keeps the mutex reachable until Run returns, so it is not collected while the window
            // is open.
            GC.KeepAlive(mutex);
            return 0;
        }
    }
}
