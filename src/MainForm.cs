/*
 * Builds a borderless three-page window that drives a Tunnel. A power button starts or stops the
 * tunnel, the settings page edits the Settings object passed to the constructor, and the info page
 * shows the plan and an event log. The tunnel's OnLog, OnState and OnPorts callbacks are passed
 * through Ui, which posts them to the UI thread. There they update state, pubHost, pubPorts and
 * expMs and then call Render, which rewrites the labels from those fields and st. A one-second
 * timer feeds Sample with traffic counters, a three-second timer runs ProbeLocal, and a tray icon
 * keeps the window reachable while it is hidden.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;

namespace SyveLia {
  class MainForm : Form {
    const string Brand = "LanriBex";
    const string Bot = "sample_relay_bot";
    const string Version = "2.0";

    Settings st;
    Tunnel tun = new Tunnel();
    /// <summary>
    /// pages and navs are parallel: nav i shows page i, where 0 is home, 1 is settings and 2 is
    /// info.
    /// </summary>
    Panel[] pages = new Panel[3];
    Nav[] navs = new Nav[3];
    PowerButton power; Spark spark;
    Label lblState, lblSub, lblRoute, lblConns;
    Label lblDown, lblUp, lblTotal, lblSaved, lblStatusDot;
    Label vPlan, vExp, vPub, vLocal;
    Field fAddr, fPort, fToken, fServer;
    Btn btnEye, btnCopy, btnTokEye;
    Toggle tgTray, tgAuto, tgHide;
    TextBox log;
    NotifyIcon tray;
    System.Windows.Forms.Timer anim;
    /// <summary>
    /// state holds "off", "connecting" or "on" exactly as delivered by OnState, and Render and
    /// Sample compare against these literal strings.
    /// </summary>
    string state = "off";
    /// <summary>
    /// When this is set before the form is shown, a background thread waits on it and restores the
    /// window each time it is signalled.
    /// </summary>
    public EventWaitHandle ShowSignal;
    /// <summary>
    /// expMs is the plan expiry in Unix milliseconds, and values above 2e14 mean unlimited.
    /// localState is -1 until the first probe completes, then 1 for a successful local connect and
    /// 0 otherwise. probing is 1 while a probe is in flight.
    /// </summary>
    double expMs; int localState = -1; int probing;
    Toggle tgStartup;
    /// <summary>
    /// An empty pubPorts means no address is known yet; Render, copy and ProbeLocal all check
    /// Length before reading pubPorts[0].
    /// </summary>
    string pubHost = ""; int[] pubPorts = new int[0];
    /// <summary>
    /// Previous cumulative tunnel counters, kept so Sample can turn totals into per-tick deltas.
    /// </summary>
    long lastIn, lastOut;
    DateTime since;
    /// <summary>
    /// Set only by the tray exit item, so that FormClosing stops the tunnel instead of hiding the
    /// window to the tray.
    /// </summary>
    bool exiting;
    /// <summary>
    /// Must be set before construction; the form then starts at zero opacity, hides itself on Shown
    /// and connects automatically.
    /// </summary>
    public static bool StartHiddenArg;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);

    protected override CreateParams CreateParams {
      get { var cp = base.CreateParams; cp.Style |= 0x00020000; cp.ClassStyle |= 0x00020000; return cp; }
    }

    public MainForm(Settings s) {
      st = s;
      Text = Brand;
      // DPI scaling against a 96 base lets the fixed pixel coordinates used below grow on high-DPI
      // displays.
      AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
      FormBorderStyle = FormBorderStyle.None; ClientSize = new Size(460, 632);
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = T.Bg; ForeColor = T.Text; Font = T.UI(9.5f);
      Icon = MakeIcon(32);
      MouseDown += Drag;

      Panel side = new Panel { Bounds = new Rectangle(0, 0, 56, 632), BackColor = T.Side };
      side.MouseDown += Drag; Controls.Add(side);
      string[] glyphs = { "\uE945", "\uE713", "\uE946" };
      // idx is copied per iteration so each click handler captures its own page number rather than
      // the loop's final value; the buttons are spaced 52 px apart starting at y 44.
      for (int i = 0; i < navs.Length; i++) { int idx = i; navs[i] = new Nav(glyphs[i], 44 + i * 52); navs[i].Click += (a, e) => ShowPage(idx); side.Controls.Add(navs[i]); }
      lblStatusDot = L(side, "●", 0, 598, 56, 20, T.UI(8), T.Muted); lblStatusDot.TextAlign = ContentAlignment.MiddleCenter;

      Label title = L(this, Brand.ToLower(), 72, 11, 120, 20, T.UI(10, true), T.Text); title.MouseDown += Drag;
      // The subtitle's x position is measured from the rendered width of the lowercase title, so
      // it sits just after the title whatever the font.
      Label sub = L(this, "tcp · постоянный порт", 76 + TextRenderer.MeasureText(Brand.ToLower(), T.UI(10, true)).Width, 13, 170, 18, T.Mono(8.5f), T.Muted); sub.MouseDown += Drag;
      Btn bMin = new Btn("", 384, 7, 32, 26); bMin.Kind = 2; bMin.Glyph = "\uE921"; bMin.Small = true; bMin.Click += (a, e) => { WindowState = FormWindowState.Minimized; }; Controls.Add(bMin);
      Btn bClose = new Btn("", 420, 7, 32, 26); bClose.Kind = 2; bClose.Glyph = "\uE8BB"; bClose.Small = true; bClose.Click += (a, e) => Close(); Controls.Add(bClose);

      // All three pages share the same bounds to the right of the 56 px sidebar; ShowPage makes
      // exactly one of them visible.
      for (int i = 0; i < pages.Length; i++) { pages[i] = new Panel { Bounds = new Rectangle(56, 40, 404, 592), BackColor = T.Bg }; Controls.Add(pages[i]); }
      BuildHome(pages[0]); BuildSettings(pages[1]); BuildInfo(pages[2]);

      tun.OnLog = (m) => Ui(() => AddLog(m));
      // state still holds the previous value when these checks run, so they detect transitions and
      // fire once each. For example, going from "on" to "connecting" while minimized shows the
      // reconnect warning. The error balloon appears whenever an off state carries a LastError,
      // even if the window is visible.
      tun.OnState = (v) => Ui(() => {
        if (v == "on" && state != "on") { since = DateTime.Now; ProbeLocal(); }
        bool bg = !Visible || WindowState == FormWindowState.Minimized;
        if (v == "on" && state != "on") { if (bg && pubPorts.Length > 0) Balloon("Порт открыт: " + pubHost + ":" + pubPorts[0], ToolTipIcon.Info); }
        if (v == "connecting" && state == "on") { if (bg) Balloon("Связь с сервером потеряна — переподключаюсь…", ToolTipIcon.Warning); }
        if (v == "off" && tun.LastError != "") Balloon(tun.LastError, ToolTipIcon.Error);
        state = v; Render();
      });
      // Stores the public address, persists it as "host:p1,p2" and formats the expiry text. Above
      // 2e14 it becomes the unlimited word, a positive value becomes a local dd.MM.yyyy date, and
      // zero gives an empty string that Render shows as a dash.
      tun.OnPorts = (h, p, plan, exp) => Ui(() => {
        expMs = exp; pubHost = h; pubPorts = p;
        string[] ps = new string[p.Length]; for (int i = 0; i < p.Length; i++) ps[i] = p[i].ToString();
        st.LastPublic = h + ":" + string.Join(",", ps); st.Plan = plan;
        st.Expires = exp > 2e14 ? "навсегда" : (exp > 0 ? "до " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(exp).ToLocalTime().ToString("dd.MM.yyyy") : "");
        st.Save(); Render();
      });

      // LastIndexOf so a host containing ':' still splits at the last colon; colon > 0 also rejects
      // an empty host. Any bad port number resets both fields rather than keeping a partial list.
      int colon = st.LastPublic.LastIndexOf(':');
      // For example, "example.host:31983,31984" yields pubHost "example.host" and pubPorts {31983,
      // 31984}, so the last known address shows before any connection.
      if (colon > 0) { try { pubHost = st.LastPublic.Substring(0, colon); string[] sp = st.LastPublic.Substring(colon + 1).Split(','); pubPorts = new int[sp.Length]; for (int i = 0; i < sp.Length; i++) pubPorts[i] = int.Parse(sp[i]); } catch { pubHost = ""; pubPorts = new int[0]; } }

      // Sample treats each counter difference as bytes per second, which holds only because this
      // interval is 1000 ms.
      System.Windows.Forms.Timer tk = new System.Windows.Forms.Timer(); tk.Interval = 1000; tk.Tick += (a, e) => Sample(); tk.Start();
      // Each 30 ms tick turns the power button 9 degrees, one full turn in 40 ticks; Render
      // enables this timer only while connecting.
      anim = new System.Windows.Forms.Timer(); anim.Interval = 30; anim.Tick += (a, e) => { power.Phase = (power.Phase + 9) % 360; power.Invalidate(); };

      tray = new NotifyIcon(); tray.Icon = MakeIcon(16); tray.Text = Brand; tray.Visible = true;
      ContextMenuStrip cm = new ContextMenuStrip();
      cm.Items.Add("Открыть", null, (a, e) => Restore());
      cm.Items.Add("Подключить / отключить", null, (a, e) => ToggleConnect());
      // exiting is set before Close so that the FormClosing handler does not cancel the close and
      // hide to the tray.
      cm.Items.Add("Выход", null, (a, e) => { exiting = true; Close(); });
      tray.ContextMenuStrip = cm;
      tray.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) Restore(); };
      // Only a user close with the tray option on is turned into Hide. Any other close reason, or
      // the tray option off, stops the tunnel and removes the tray icon.
      FormClosing += (o, e) => { if (st.Tray && !exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else { tun.Stop(); tray.Visible = false; } };

      System.Windows.Forms.Timer probeT = new System.Windows.Forms.Timer(); probeT.Interval = 3000; probeT.Tick += (a, e) => ProbeLocal(); probeT.Start();

      // Zero opacity keeps the first show from flashing on screen before Shown hides the window.
      if (StartHiddenArg) { Opacity = 0; ShowInTaskbar = false; }
      Shown += (a, e) => {
        // ShowInTaskbar is set before Hide: under Mono setting it maps a hidden window again.
        if (StartHiddenArg) { ShowInTaskbar = true; Hide(); Opacity = 1; }
        // A hidden start forces a connect attempt even when Auto is off, but never without a token
        // or while the tunnel already runs.
        if (st.Auto || StartHiddenArg) { if (st.Token != "" && !tun.Running) ToggleConnect(); }
        ProbeLocal();
        // The waiting thread loops for the life of the process; IsBackground lets the process exit
        // without ending it.
        if (ShowSignal != null) new Thread(delegate () { while (true) { ShowSignal.WaitOne(); Ui(() => Restore()); } }) { IsBackground = true }.Start();
      };
      // ShowPage and Render touch controls on all three pages, so they run only after every Build
      // method has created them.
      ShowPage(0); Render();
      AddLog(st.Token == "" ? "Откройте настройки (шестерёнка) и вставьте токен." : "Готово к работе. Нажмите кнопку питания.");
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      // The return code is ignored, and any exception from the native call is swallowed so window
      // creation goes on.
      try { int v = 2; DwmSetWindowAttribute(Handle, 33, ref v, 4); } catch { }
    }
    /// <summary>
    /// Ignores anything but the left button. Mouse capture is released before the message is sent
    /// to this window's own handle; the form, the sidebar and the title labels all use this
    /// handler.
    /// </summary>
    void Drag(object s, MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); }
    /// <summary>
    /// Show comes first so a hidden window reappears, then the minimized state is cleared and the
    /// window is brought to the front.
    /// </summary>
    void Restore() { Show(); WindowState = FormWindowState.Normal; Activate(); }

    static Label L(Control parent, string text, int x, int y, int w, int h, Font f, Color c) {
      // The background is copied from the parent so the label blends into its card, and
      // UseMnemonic false makes '&' show literally.
      Label l = new Label(); l.Text = text; l.SetBounds(x, y, w, h); l.Font = f; l.ForeColor = c; l.BackColor = parent.BackColor; l.UseMnemonic = false; parent.Controls.Add(l); return l;
    }
    static Label Cap(Control parent, string text) { return L(parent, text, 16, 13, 200, 18, T.UI(9, true), T.Muted); }

    /// <summary>
    /// Creates the home page and assigns the power, address and traffic controls that Render and
    /// Sample later write to.
    /// </summary>
    void BuildHome(Panel p) {
      Card main = new Card(16, 8, 372, 232); p.Controls.Add(main);
      power = new PowerButton(114, 14, 144); power.Click += (a, e) => ToggleConnect(); main.Controls.Add(power);
      lblState = L(main, "", 2, 162, 368, 26, T.UI(13, true), T.Text); lblState.TextAlign = ContentAlignment.MiddleCenter;
      lblSub = L(main, "", 2, 190, 368, 20, T.UI(9), T.Muted); lblSub.TextAlign = ContentAlignment.MiddleCenter;

      Card pub = new Card(16, 252, 372, 118); p.Controls.Add(pub);
      Cap(pub, "публичный адрес");
      Label tcp = L(pub, "TCP · закреплён за вами", 176, 13, 180, 18, T.Mono(8.5f), T.Accent); tcp.TextAlign = ContentAlignment.MiddleRight;
      fAddr = new Field(16, 38, 196, 40, T.Mono(12, true), 0); fAddr.Box.ReadOnly = true; fAddr.Box.TabStop = false; pub.Controls.Add(fAddr);
      btnEye = new Btn("", 218, 38, 40, 40); btnEye.Glyph = "\uE7B3"; pub.Controls.Add(btnEye);
      // Besides persisting the flag, this keeps the settings-page toggle in step; tgHide already
      // exists because BuildSettings runs before any click can arrive.
      btnEye.Click += (a, e) => { st.Hide = !st.Hide; st.Save(); tgHide.Checked = st.Hide; tgHide.Invalidate(); Render(); };
      btnCopy = new Btn("копировать", 264, 38, 92, 40); btnCopy.Kind = 0; pub.Controls.Add(btnCopy);
      // Does nothing until a port is known and copies only the first port; clipboard errors are
      // swallowed. Render puts the button text back once the state leaves "on".
      btnCopy.Click += (a, e) => { if (pubPorts.Length == 0) return; try { Clipboard.SetText(pubHost + ":" + pubPorts[0]); btnCopy.Text = "готово ✓"; btnCopy.Invalidate(); } catch { } };
      lblRoute = L(pub, "", 16, 88, 340, 18, T.UI(8.5f), T.Muted);

      Card stat = new Card(16, 382, 372, 194); p.Controls.Add(stat);
      Cap(stat, "трафик за минуту");
      lblConns = L(stat, "", 176, 13, 180, 18, T.Mono(8.5f), T.Muted); lblConns.TextAlign = ContentAlignment.MiddleRight;
      spark = new Spark(); spark.SetBounds(16, 38, 340, 92); stat.Controls.Add(spark);
      lblDown = L(stat, "", 16, 138, 170, 20, T.Mono(10, true), T.Accent);
      lblUp = L(stat, "", 186, 138, 170, 20, T.Mono(10, true), T.Text); lblUp.TextAlign = ContentAlignment.MiddleRight;
      lblTotal = L(stat, "", 16, 162, 340, 18, T.UI(8.5f), T.Muted);
    }

    void BuildSettings(Panel p) {
      Card srv = new Card(16, 8, 372, 160); p.Controls.Add(srv);
      Cap(srv, "локальный порт");
      L(srv, "Порт вашего сервера на этом компьютере (сайт, игра, RDP…). Сюда пойдёт трафик с публичного порта.", 16, 34, 340, 32, T.UI(8.5f), T.Muted);
      fPort = new Field(16, 72, 340, 40, T.Mono(12, true), 0);
      // Shows the stored LocalPort only when LocalPortNumber returns a positive number, otherwise
      // the auto word.
      fPort.Box.Text = st.LocalPortNumber() > 0 ? st.LocalPort : "авто";
      srv.Controls.Add(fPort);
      string[] presets = { "авто", "8080", "8848", "7777", "3333", "25565" };
      int x = 16;
      foreach (string pr in presets) {
        // "25565" is longer than 4 characters and gets 58 px, the auto word gets 50 and the rest
        // 52. Each button starts 6 px after the last, so the second lands at x 72.
        string val = pr; int w = pr.Length > 4 ? 58 : (pr == "авто" ? 50 : 52);
        // val is a per-iteration copy for the closure; a preset only fills the field, and nothing
        // is stored until SaveSettings.
        Btn b = new Btn(pr, x, 122, w, 28); b.Small = true; b.Click += (a, e) => fPort.Box.Text = val; srv.Controls.Add(b); x += w + 6;
      }

      Card acc = new Card(16, 178, 372, 214); p.Controls.Add(acc);
      Cap(acc, "доступ");
      L(acc, "Токен выдаёт бот после оплаты: раздел «Мой кабинет».", 16, 34, 340, 18, T.UI(8.5f), T.Muted);
      L(acc, "токен", 16, 60, 200, 16, T.UI(8.5f), T.Muted);
      // The token is masked by default; the small button placed inside the field switches masking
      // and its own glyph.
      fToken = new Field(16, 78, 340, 38, T.Mono(10), 34); fToken.Box.Text = st.Token; fToken.Box.UseSystemPasswordChar = true; acc.Controls.Add(fToken);
      btnTokEye = new Btn("", 304, 5, 30, 28); btnTokEye.Kind = 2; btnTokEye.Glyph = "\uED1A"; btnTokEye.Small = true; btnTokEye.BackColor = T.Input;
      fToken.Controls.Add(btnTokEye); fToken.BackColor = T.Input;
      btnTokEye.Click += (a, e) => { fToken.Box.UseSystemPasswordChar = !fToken.Box.UseSystemPasswordChar; btnTokEye.Glyph = fToken.Box.UseSystemPasswordChar ? "\uED1A" : "\uE7B3"; btnTokEye.Invalidate(); };
      L(acc, "сервер", 16, 124, 200, 16, T.UI(8.5f), T.Muted);
      fServer = new Field(16, 142, 196, 38, T.Mono(10), 0); fServer.Box.Text = st.Server; acc.Controls.Add(fServer);
      Btn save = new Btn("сохранить", 222, 142, 134, 38); save.Kind = 0; save.Click += (a, e) => SaveSettings(); acc.Controls.Add(save);
      lblSaved = L(acc, "", 16, 188, 340, 18, T.UI(8.5f), T.Accent);

      Card beh = new Card(16, 402, 372, 186); p.Controls.Add(beh);
      Cap(beh, "поведение");
      // The startup toggle reads and writes AutoRun directly and is not stored in st like the
      // other three.
      tgStartup = Pref(beh, 40, "запускать вместе с Windows (в трее)", AutoRun.Get());
      tgTray = Pref(beh, 76, "сворачивать в трей при закрытии", st.Tray);
      tgAuto = Pref(beh, 112, "подключаться при запуске программы", st.Auto);
      tgHide = Pref(beh, 148, "скрывать публичный адрес (режим стримера)", st.Hide);
      tgStartup.Changed += (a, e) => AutoRun.Set(tgStartup.Checked);
      tgTray.Changed += (a, e) => { st.Tray = tgTray.Checked; st.Save(); };
      tgAuto.Changed += (a, e) => { st.Auto = tgAuto.Checked; st.Save(); };
      // Re-rendering here masks or unmasks the public address at once.
      tgHide.Changed += (a, e) => { st.Hide = tgHide.Checked; st.Save(); Render(); };
    }

    static Toggle Pref(Card c, int y, string text, bool on) {
      Toggle t = new Toggle(16, y); t.Checked = on; c.Controls.Add(t);
      // Clicking the label flips the toggle too, so the whole row is clickable.
      Label l = L(c, text, 66, y + 1, 290, 20, T.UI(9.5f), T.Text); l.Cursor = Cursors.Hand; l.Click += (a, e) => t.Flip();
      return t;
    }

    void BuildInfo(Panel p) {
      Card main = new Card(16, 8, 372, 226); p.Controls.Add(main);
      Cap(main, "аккаунт");
      vPlan = Row(main, 40, "тариф"); vExp = Row(main, 66, "действует"); vPub = Row(main, 92, "постоянный порт");
      // The protocol row is fixed text; no other code writes to it.
      vLocal = Row(main, 118, "локальный порт"); Row(main, 144, "протокол").Text = "TCP";
      Btn buy = new Btn("продлить или сменить тариф в Telegram", 16, 176, 340, 36);
      // Opens a chat link built from Bot; a failure to start it is swallowed.
      buy.Click += (a, e) => { try { Process.Start("https://t.me/" + Bot); } catch { } };
      main.Controls.Add(buy);

      Card lg = new Card(16, 246, 372, 330); p.Controls.Add(lg);
      Cap(lg, "журнал событий");
      Label ver = L(lg, "v" + Version, 256, 13, 100, 18, T.Mono(8.5f), T.Muted); ver.TextAlign = ContentAlignment.MiddleRight;
      Panel box = new Panel(); box.SetBounds(16, 38, 340, 238); box.BackColor = T.Input; lg.Controls.Add(box);
      log = new TextBox(); log.SetBounds(8, 8, 330, 222); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.None; log.BackColor = T.Input; log.ForeColor = Color.FromArgb(190, 190, 200); log.BorderStyle = BorderStyle.None; log.Font = T.Mono(8.5f); log.TabStop = false; box.Controls.Add(log);
      Btn open = new Btn("открыть файл", 16, 286, 120, 32); open.Click += (a, e) => { try { Process.Start(st.LogFile); } catch { } }; lg.Controls.Add(open);
      // The folder path is quoted so paths containing spaces reach explorer as one argument.
      Btn dir = new Btn("папка", 142, 286, 80, 32); dir.Click += (a, e) => { try { Process.Start("explorer.exe", "\"" + st.Dir + "\""); } catch { } }; lg.Controls.Add(dir);
      Btn clr = new Btn("очистить", 228, 286, 128, 32);
      // Clears both the on-screen log and the log file; a file error leaves only the screen
      // cleared.
      clr.Click += (a, e) => { log.Clear(); try { File.WriteAllText(st.LogFile, ""); } catch { } }; lg.Controls.Add(clr);
    }
    /// <summary>
    /// Adds a muted name on the left and returns the right-aligned value label, which starts as a
    /// dash.
    /// </summary>
    static Label Row(Card c, int y, string name) { L(c, name, 16, y, 160, 20, T.UI(9.5f), T.Muted); Label v = L(c, "—", 176, y, 180, 20, T.Mono(10, true), T.Text); v.TextAlign = ContentAlignment.MiddleRight; return v; }

    // --- рендер и события ---
    void Ui(MethodInvoker a) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { } }

    void ShowPage(int n) {
      for (int i = 0; i < pages.Length; i++) { pages[i].Visible = (i == n); navs[i].Active = (i == n); navs[i].Invalidate(); }
      // Clearing lblSaved keeps a save or error message from lingering after the user changes
      // pages.
      lblSaved.Text = "";
    }
    /// <summary>
    /// Must run on the UI thread, which is why the tunnel callback reaches it through Ui.
    /// </summary>
    void AddLog(string m) {
      string line = DateTime.Now.ToString("HH:mm:ss") + "  " + m + "\r\n";
      // Past 60000 characters the first 30000 are dropped, keeping the textbox bounded while
      // keeping recent lines.
      if (log.TextLength > 60000) log.Text = log.Text.Substring(30000);
      log.AppendText(line);
      // A file over 512 KiB is emptied before appending; file lines get a date prefix that the
      // on-screen lines lack.
      try { FileInfo fi = new FileInfo(st.LogFile); if (fi.Exists && fi.Length > 512 * 1024) File.WriteAllText(st.LogFile, ""); File.AppendAllText(st.LogFile, DateTime.Now.ToString("yyyy-MM-dd ") + line, Encoding.UTF8); } catch { }
    }
    /// <summary>
    /// Uses 1024-based units. For example, 1023 gives "1023 Б" and 1536 gives "1.5 КБ"; the decimal
    /// separator follows the current culture.
    /// </summary>
    static string Bytes(double n) {
      if (n < 1024) return ((long)n) + " Б";
      if (n < 1024 * 1024) return (n / 1024.0).ToString("0.0") + " КБ";
      if (n < 1024.0 * 1024 * 1024) return (n / (1024.0 * 1024)).ToString("0.0") + " МБ";
      return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " ГБ";
    }

    void Sample() {
      // Interlocked.Read gives a whole 64-bit value even while tunnel threads are updating the
      // counters.
      long cin = Interlocked.Read(ref tun.BytesIn), cout = Interlocked.Read(ref tun.BytesOut);
      // Counters are cumulative since the session began; the difference over the 1-second tick
      // gives bytes per second. A new session starts them again from zero, so a counter below its
      // last value counts from zero.
      long di = cin < lastIn ? cin : cin - lastIn, dout = cout < lastOut ? cout : cout - lastOut; lastIn = cin; lastOut = cout;
      // Example: lastIn 5000 and cin 8000 give 3000 B/s; after a new session cin 200 falls below
      // 5000, so the rate is 200.
      spark.Push(di, dout);
      lblDown.Text = "↓ " + Bytes(di) + "/с"; lblUp.Text = "↑ " + Bytes(dout) + "/с";
      lblTotal.Text = "всего за сеанс:  ↓ принято " + Bytes(cin) + "  ·  ↑ отдано " + Bytes(cout);
      lblConns.Text = "соединений: " + tun.Conns;
      if (state == "on") {
        TimeSpan up = DateTime.Now - since;
        // Hours come from TotalHours, so uptime past a day reads as, say, 26:05:09 rather than
        // wrapping to 02.
        string t = ((int)up.TotalHours).ToString("00") + ":" + up.Minutes.ToString("00") + ":" + up.Seconds.ToString("00");
        // daysLeft is 999 when there is no expiry or it is unlimited. Examples: 1.2 days rounds up
        // to 2 and shows "через 2 дн."; 0.4 rounds up to 1 and shows the today-or-tomorrow text; a
        // negative value is clamped to 0.
        double daysLeft = (expMs > 0 && expMs < 2e14) ? (expMs - (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds) / 86400000.0 : 999;
        if (daysLeft < 3) { int dd = (int)Math.Ceiling(Math.Max(daysLeft, 0)); lblSub.Text = "работает · " + t + " · тариф кончается " + (dd <= 1 ? "сегодня-завтра" : "через " + dd + " дн."); lblSub.ForeColor = T.Warn; }
        else { lblSub.Text = "порт работает и принимает трафик · " + t; lblSub.ForeColor = T.Muted; }
      }
    }

    /// <summary>
    /// Rewrites every status, address and account label from state, st and the cached address, so
    /// it is safe to call after any change.
    /// </summary>
    public void Render() {
      // PowerButton gets 2 for on, 1 for connecting and 0 otherwise, and the spin timer runs only
      // while connecting.
      power.State = state == "on" ? 2 : (state == "connecting" ? 1 : 0);
      anim.Enabled = state == "connecting";
      power.Invalidate();
      if (state == "on") { lblState.Text = "подключено"; lblState.ForeColor = T.Accent; lblStatusDot.ForeColor = T.Accent; }
      else if (state == "connecting") { lblState.Text = "подключение…"; lblState.ForeColor = T.Warn; lblSub.Text = "нажмите, чтобы отменить"; lblStatusDot.ForeColor = T.Warn; }
      else { lblState.Text = "отключено"; lblState.ForeColor = T.Text; lblStatusDot.ForeColor = T.Muted;
        if (tun.LastError != "") { lblSub.Text = tun.LastError; lblSub.ForeColor = T.Danger; } else { lblSub.Text = st.Token == "" ? "сначала вставьте токен в настройках" : "нажмите, чтобы открыть порт"; lblSub.ForeColor = T.Muted; } }
      // The connecting branch sets no sub-label colour, so this clears any danger or warning
      // colour left by an earlier state.
      if (state != "on" && state != "off") lblSub.ForeColor = T.Muted;
      tray.Text = Brand + " — " + lblState.Text;

      // 0 means auto; once ports are known the first public port stands in, matching the port
      // ProbeLocal tests.
      int lp = st.LocalPortNumber();
      if (pubPorts.Length == 0) {
        fAddr.Box.Text = "—"; fAddr.Box.ForeColor = T.Muted;
        lblRoute.Text = "появится после первого подключения и останется вашим";
        lblRoute.ForeColor = T.Muted;
        vPub.Text = "—";
      } else {
        if (lp == 0) lp = pubPorts[0];
        fAddr.Box.Text = st.Hide ? "••••••••••:•••••" : (pubHost + ":" + pubPorts[0]);
        fAddr.Box.ForeColor = state == "on" ? T.Accent : T.Text;
        string more = pubPorts.Length > 1 ? ("  (+ ещё портов: " + (pubPorts.Length - 1) + ")") : "";
        // The route line follows the last probe result: a green running notice, a warning that
        // nothing is listening, or a neutral route while no probe has finished.
        if (localState == 1) { lblRoute.Text = "● ваш сервер на 127.0.0.1:" + lp + " запущен" + more; lblRoute.ForeColor = T.Accent; }
        else if (localState == 0) { lblRoute.Text = "● на 127.0.0.1:" + lp + " ничего не запущено — включите сервер" + more; lblRoute.ForeColor = T.Warn; }
        else { lblRoute.Text = "→ трафик идёт на этот компьютер: 127.0.0.1:" + lp + more; lblRoute.ForeColor = T.Muted; }
        string ports = "";
        // At most four ports are listed, then an ellipsis: five ports show "a, b, c, d…".
        for (int i = 0; i < pubPorts.Length && i < 4; i++) ports += (i > 0 ? ", " : "") + pubPorts[i];
        vPub.Text = st.Hide ? "•••••" : (ports + (pubPorts.Length > 4 ? "…" : ""));
      }
      fAddr.Invalidate();
      btnEye.Glyph = st.Hide ? "\uED1A" : "\uE7B3"; btnEye.Invalidate();
      if (state != "on" && btnCopy.Text != "копировать") { btnCopy.Text = "копировать"; btnCopy.Invalidate(); }

      vPlan.Text = st.Plan == "" ? "—" : st.Plan;
      vExp.Text = st.Expires == "" ? "—" : st.Expires;
      // With auto and known ports this shows the first public port, because lp was replaced above.
      vLocal.Text = lp > 0 ? lp.ToString() : "авто";
    }

    /// <summary>
    /// The balloon times out after 4000 ms; tray errors are swallowed.
    /// </summary>
    void Balloon(string text, ToolTipIcon icon) { try { tray.ShowBalloonTip(4000, Brand, text, icon); } catch { } }

    /// <summary>
    /// Probes the configured local port, or the first public port under auto, and skips while
    /// another probe runs. It connects for up to 500 ms on a pool thread and posts the result back,
    /// re-rendering only when it changed.
    /// </summary>
    void ProbeLocal() {
      int lp = st.LocalPortNumber(); if (lp == 0 && pubPorts.Length > 0) lp = pubPorts[0];
      // Exchange sets probing to 1 and returns the old value, so only one caller starts a probe at
      // a time.
      if (lp == 0 || Interlocked.Exchange(ref probing, 1) == 1) return;
      ThreadPool.QueueUserWorkItem(delegate (object o) {
        int ok = 0;
        // EndConnect finishes the async attempt and its exception is ignored; a connect that is
        // not complete within 500 ms counts as 0.
        try { using (TcpClient cli = new TcpClient()) { IAsyncResult ar = cli.BeginConnect("127.0.0.1", lp, null, null); if (ar.AsyncWaitHandle.WaitOne(500) && cli.Connected) ok = 1; try { cli.EndConnect(ar); } catch { } } } catch { ok = 0; }
        // probing is reset before the result is posted, so a timer tick may start the next probe
        // right away.
        Interlocked.Exchange(ref probing, 0);
        Ui(() => { if (localState != ok) { localState = ok; Render(); } });
      });
    }

    /// <summary>
    /// A running tunnel is stopped. With a blank token the user is taken to settings with a message
    /// and a focused token field instead of starting.
    /// </summary>
    void ToggleConnect() {
      if (tun.Running) { tun.Stop(); return; }
      if (st.Token.Trim() == "") { ShowPage(1); lblSaved.ForeColor = T.Danger; lblSaved.Text = "сначала вставьте токен"; fToken.Box.Focus(); return; }
      tun.Start(st.Server, st.Token, st.LocalPortNumber());
    }

    /// <summary>
    /// "авто", "auto" and an empty field all store "auto". Any other value must parse to 1..65535,
    /// or the method shows an error and returns before changing anything; for example, "70000" is
    /// rejected and "8080" stored as typed.
    /// </summary>
    void SaveSettings() {
      string portRaw = fPort.Box.Text.Trim().ToLower();
      int n;
      if (portRaw == "авто" || portRaw == "auto" || portRaw == "") portRaw = "auto";
      else if (!int.TryParse(portRaw, out n) || n < 1 || n > 65535) { lblSaved.ForeColor = T.Danger; lblSaved.Text = "порт должен быть числом от 1 до 65535"; return; }
      string token = fToken.Box.Text.Trim();
      // The cached address, plan and expiry belong to the old token, so a changed token clears
      // them.
      if (token != st.Token) { st.LastPublic = ""; st.Plan = ""; st.Expires = ""; pubHost = ""; pubPorts = new int[0]; }
      st.LocalPort = portRaw;
      st.Token = token;
      st.Server = Settings.FixServer(fServer.Box.Text);
      // The field is refilled with the value FixServer returned, so the user sees what was stored.
      fServer.Box.Text = st.Server;
      st.Save();
      lblSaved.ForeColor = T.Accent;
      // A running tunnel is stopped and then polled every 300 ms. It restarts with the new
      // settings once it is no longer running and OnState has set state to "off", and the timer
      // then stops and disposes itself.
      if (tun.Running) {
        tun.Stop(); lblSaved.Text = "сохранено — переподключаюсь…";
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer(); t.Interval = 300;
        t.Tick += (a, e) => { if (tun.Running || state != "off") return; t.Stop(); t.Dispose(); tun.Start(st.Server, st.Token, st.LocalPortNumber()); };
        t.Start();
      } else lblSaved.Text = "сохранено ✓";
      Render();
    }

    // --- рисование ---
    public static Bitmap MakeLogo(int size) {
      Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; g.Clear(Color.Transparent);
        // A rounded square with a corner radius of 24% of the size; the glyph below is 46% of the
        // size, centred and shifted down by 3%.
        T.FillRound(g, new RectangleF(0, 0, size - 0.5f, size - 0.5f), size * 0.24f, T.Accent, Color.Empty);
        using (Font f = new Font("Segoe MDL2 Assets", size * 0.46f, FontStyle.Regular, GraphicsUnit.Pixel)) T.Centered(g, "\uE945", f, Color.FromArgb(12, 16, 6), new RectangleF(0, size * 0.03f, size, size));
      }
      return bmp;
    }
    /// <summary>
    /// The bitmap is disposed after GetHicon, and the returned Icon uses the HICON that call
    /// created.
    /// </summary>
    static Icon MakeIcon(int size) { using (Bitmap bmp = MakeLogo(size)) return Icon.FromHandle(bmp.GetHicon()); }

    /// <summary>
    /// Mono's DrawToBitmap paints the control alone, without its children, so for the screenshot
    /// mode each visible child is drawn on top of its parent, bottom of the z-order first.
    /// </summary>
    public new void DrawToBitmap(Bitmap bm, Rectangle r) {
      base.DrawToBitmap(bm, r);
      // Mono is detected by the Mono.Runtime type; elsewhere only the base drawing runs. Children
      // are placed relative to r's location.
      if (Type.GetType("Mono.Runtime") != null) using (Graphics g = Graphics.FromImage(bm)) Kids(this, g, r.Location);
    }
    /// <summary>
    /// Goes from the last index to the first so lower controls are drawn first and higher ones
    /// cover them, and recurses with the accumulated offset for nested children. Hidden and
    /// zero-size controls are skipped along with their subtrees.
    /// </summary>
    static void Kids(Control c, Graphics g, Point at) {
      for (int i = c.Controls.Count - 1; i >= 0; i--) {
        Control k = c.Controls[i]; if (!k.Visible || k.Width <= 0 || k.Height <= 0) continue;
        Point p = new Point(at.X + k.Left, at.Y + k.Top);
        using (Bitmap b = new Bitmap(k.Width, k.Height)) { k.DrawToBitmap(b, new Rectangle(0, 0, k.Width, k.Height)); g.DrawImage(b, p); }
        Kids(k, g, p);
      }
    }

    /// <summary>
    /// Fills the form with fixed sample data for screenshots, setting state directly without the
    /// tunnel callbacks. st values are changed here but not saved. since is 134 minutes back, so
    /// uptime reads 02:14. Random(7) gives the same chart each run, and the 60 points assume spark
    /// holds at least that many.
    /// </summary>
    public void Demo(int page) {
      st.Plan = "Элита"; st.Expires = "до 16.12.2026"; st.LocalPort = "8080";
      pubHost = "tunnel.example"; pubPorts = new int[] { 31983 };
      state = "on"; since = DateTime.Now.AddMinutes(-134);
      Random r = new Random(7);
      for (int i = 0; i < 60; i++) { spark.In[i] = (float)(400000 + 300000 * Math.Sin(i / 6.0) + r.Next(120000)); spark.Out[i] = (float)(90000 + 60000 * Math.Cos(i / 9.0) + r.Next(40000)); }
      // The last counters sit 612000 and 118000 below the totals, so Sample shows about 597.7 КБ/с
      // down and 115.2 КБ/с up.
      tun.BytesIn = 1288490188; tun.BytesOut = 301989888; tun.Conns = 4; lastIn = tun.BytesIn - 612000; lastOut = tun.BytesOut - 118000;
      fPort.Box.Text = "8080"; fToken.Box.Text = "0123456789abcdef0123456789abcdef";
      // Sample runs after Render so the uptime text and rates overwrite Render's sub-label.
      Render(); Sample(); ShowPage(page);
      log.Clear();
      log.AppendText("12:41:07  Подключено. Порт работает:\r\n");
      log.AppendText("12:41:07     публичный tunnel.example:31983  ->  локальный 127.0.0.1:8080\r\n");
    }
  }
}
