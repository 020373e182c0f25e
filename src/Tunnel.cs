using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyveLia {
  // Client of the relay server. The protocol is line-based UTF-8:
  //   client: HELLO <token>
  //   server: OK <host> <port>[,<port>...] <expiry-ms> <plan...>, or ERR <message> and a close
  //   server: CONN <id> <public port> for each public connection; the client opens a new
  //   connection, sends DATA <id>, and from there bytes pass unchanged both ways.
  class Tunnel {
    public Action<string> OnLog, OnState;
    public Action<string, int[], string, double> OnPorts;
    public long BytesIn, BytesOut;
    public int Conns;
    public string LastError = "";
    public bool Running { get { return running; } }

    volatile bool running;
    // Stop and a refusal bump the session number, so threads of the old session report nothing.
    int gen;
    readonly object gate = new object();
    readonly List<TcpClient> open = new List<TcpClient>();

    public void Start(string server, string token, int localPort) {
      int g;
      // The counters are per session, so a new start begins them again from zero.
      lock (gate) { LastError = ""; running = true; g = ++gen; Interlocked.Exchange(ref BytesIn, 0); Interlocked.Exchange(ref BytesOut, 0); OnState?.Invoke("connecting"); }
      new Thread(() => Run(g, Settings.FixServer(server), token, localPort)) { IsBackground = true }.Start();
    }

    public void Stop() {
      lock (gate) { if (!running) return; End(); OnState?.Invoke("off"); }
    }

    // Called under gate: closes everything and wakes the retry wait.
    void End() { running = false; gen++; foreach (TcpClient c in open) c.Close(); open.Clear(); Monitor.PulseAll(gate); }

    void Run(int g, string server, string token, int localPort) {
      int c = server.LastIndexOf(':'), port;
      string host = server.Substring(0, c);
      if (!int.TryParse(server.Substring(c + 1), out port)) { Refuse(g, "неверный адрес сервера: " + server); return; }
      while (true) {
        TcpClient ctl = null;
        try {
          ctl = Open(g, host, port);
          Send(ctl, "HELLO " + token);
          StreamReader rd = new StreamReader(ctl.GetStream(), Encoding.UTF8);
          string line = rd.ReadLine();
          if (line != null && line.StartsWith("ERR")) { Refuse(g, line.Substring(3).Trim()); return; }
          if (line == null || !line.StartsWith("OK ")) throw new IOException("сервер не ответил");
          string[] a = line.Split(new[] { ' ' }, 5);
          int[] ports = Array.ConvertAll(a[2].Split(','), int.Parse);
          double exp = double.Parse(a[3], CultureInfo.InvariantCulture);
          lock (gate) {
            if (g != gen) return;
            OnPorts?.Invoke(a[1], ports, a.Length > 4 ? a[4] : "", exp);
            OnState?.Invoke("on");
            OnLog?.Invoke("Подключено. Порт работает:");
            foreach (int p in ports) OnLog?.Invoke("   публичный " + a[1] + ":" + p + "  ->  локальный 127.0.0.1:" + (localPort == 0 ? p : localPort));
          }
          while ((line = rd.ReadLine()) != null) {
            string[] w = line.Split(' ');
            if (w.Length != 3 || w[0] != "CONN") continue;
            int lp = localPort == 0 ? int.Parse(w[2]) : localPort;
            new Thread(() => Relay(g, host, port, w[1], lp)) { IsBackground = true }.Start();
          }
          throw new IOException("сервер закрыл соединение");
        } catch (Exception e) {
          Close(ctl);
          lock (gate) {
            if (g != gen) return;
            OnState?.Invoke("connecting");
            OnLog?.Invoke("Нет связи с сервером " + server + " (" + e.Message + "), повтор через 5 с…");
            Monitor.Wait(gate, 5000);
            if (g != gen) return;
          }
        }
      }
    }

    void Refuse(int g, string msg) {
      lock (gate) {
        if (g != gen) return;
        LastError = msg; End();
        OnLog?.Invoke("Сервер отказал: " + msg);
        OnState?.Invoke("off");
      }
    }

    // One public connection: a new server connection with DATA <id>, joined to local port lp.
    void Relay(int g, string host, int port, string id, int lp) {
      TcpClient up = null, loc = null;
      try { up = Open(g, host, port); Send(up, "DATA " + id); } catch { Close(up); return; }
      try { loc = Open(g, "127.0.0.1", lp); } catch {
        lock (gate) if (g == gen) OnLog?.Invoke("На 127.0.0.1:" + lp + " ничего не запущено — соединение закрыто");
        Close(up); return;
      }
      Interlocked.Increment(ref Conns);
      int left = 2;
      Action done = () => { if (Interlocked.Decrement(ref left) == 0) { Close(up); Close(loc); Interlocked.Decrement(ref Conns); } };
      new Thread(() => Pump(up, loc, true, done)) { IsBackground = true }.Start();
      Pump(loc, up, false, done);
    }

    // Copies one direction; its end is passed on as a half-close, so a reply can still come back.
    void Pump(TcpClient from, TcpClient to, bool inbound, Action done) {
      byte[] buf = new byte[16384];
      try {
        NetworkStream a = from.GetStream(), b = to.GetStream();
        int n;
        while ((n = a.Read(buf, 0, buf.Length)) > 0) {
          b.Write(buf, 0, n);
          if (inbound) Interlocked.Add(ref BytesIn, n); else Interlocked.Add(ref BytesOut, n);
        }
        to.Client.Shutdown(SocketShutdown.Send);
      } catch { Close(from); Close(to); }
      done();
    }

    // Registered before connecting, so that Stop also aborts a connect in progress.
    TcpClient Open(int g, string host, int port) {
      TcpClient c = new TcpClient { NoDelay = true };
      lock (gate) { if (g != gen) throw new IOException("остановлено"); open.Add(c); }
      c.Connect(host, port);
      return c;
    }

    void Close(TcpClient c) {
      if (c == null) return;
      lock (gate) open.Remove(c);
      c.Close();
    }

    static void Send(TcpClient c, string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\n"); c.GetStream().Write(b, 0, b.Length); }
  }
}
