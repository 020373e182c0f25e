// STAND-IN for the relay server, which can't be had: a small working replacement to run the
// client against on one machine. One account (--token); the public ports (--ports) are open while
// that client is connected, and bytes are relayed for real. The protocol is that of src/Tunnel.cs.
//   mono Relay.exe --port 7000 --token T --ports 31983[,...] [--host 127.0.0.2] [--plan P] [--expires MS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyveLia.Stubs {
  class Relay {
    string token = "", host = "127.0.0.2", plan = "тест", expires = "0";
    int[] ports = new int[0];
    int next;
    readonly object gate = new object();
    // Public connections waiting for the client's DATA <id>.
    readonly Dictionary<string, TcpClient> pending = new Dictionary<string, TcpClient>();
    // The client now connected and its public ports; a new client replaces the old one.
    TcpClient client; List<TcpListener> listeners = new List<TcpListener>();

    static void Main(string[] args) { Run(args); }

    public static void Run(string[] args) {
      Relay r = new Relay(); int port = 7000;
      for (int i = 0; i + 1 < args.Length; i += 2) {
        string v = args[i + 1];
        switch (args[i]) {
          case "--port": port = int.Parse(v); break;
          case "--token": r.token = v; break;
          case "--ports": r.ports = Array.ConvertAll(v.Split(','), int.Parse); break;
          case "--host": r.host = v; break;
          case "--plan": r.plan = v; break;
          case "--expires": r.expires = v; break;
        }
      }
      TcpListener l = new TcpListener(IPAddress.Loopback, port); l.Start();
      Console.WriteLine("relay: 127.0.0.1:" + port + ", публичные порты " + r.host + ":" + string.Join(",", r.ports));
      while (true) { TcpClient c = l.AcceptTcpClient(); new Thread(() => r.Serve(c)) { IsBackground = true }.Start(); }
    }

    void Serve(TcpClient c) {
      try {
        string line = ReadLine(c.GetStream());
        if (line != null && line.StartsWith("HELLO ")) Control(c, line.Substring(6));
        else if (line != null && line.StartsWith("DATA ")) Data(c, line.Substring(5));
        else c.Close();
      } catch { c.Close(); }
    }

    void Control(TcpClient c, string tok) {
      if (tok != token) { Send(c, "ERR неверный токен"); c.Close(); return; }
      List<TcpListener> ls = new List<TcpListener>();
      lock (gate) {
        Drop();
        client = c; listeners = ls;
        foreach (int p in ports) { TcpListener l = new TcpListener(IPAddress.Parse(host), p); l.Start(); ls.Add(l); }
        Send(c, "OK " + host + " " + string.Join(",", ports) + " " + expires + " " + plan);
      }
      Console.WriteLine("relay: клиент подключён");
      foreach (TcpListener l in ls) new Thread(() => Accept(c, l)) { IsBackground = true }.Start();
      // The client sends nothing more: wait for the link to drop.
      try { while (c.GetStream().Read(new byte[256], 0, 256) > 0) { } } catch { }
      lock (gate) if (client == c) Drop();
      Console.WriteLine("relay: клиент отключился");
    }

    // Under gate: closes the old client, its ports and the waiting connections.
    void Drop() {
      if (client != null) client.Close();
      foreach (TcpListener l in listeners) l.Stop();
      foreach (TcpClient p in pending.Values) p.Close();
      client = null; listeners = new List<TcpListener>(); pending.Clear();
    }

    void Accept(TcpClient c, TcpListener l) {
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      try {
        while (true) {
          TcpClient pub = l.AcceptTcpClient();
          lock (gate) {
            if (client != c) { pub.Close(); return; }
            string id = (++next).ToString();
            pending[id] = pub;
            Send(c, "CONN " + id + " " + port);
          }
        }
      } catch { }
    }

    void Data(TcpClient c, string id) {
      TcpClient pub;
      lock (gate) { if (!pending.TryGetValue(id, out pub)) { c.Close(); return; } pending.Remove(id); }
      Thread t = new Thread(() => Pump(pub, c)) { IsBackground = true }; t.Start();
      Pump(c, pub); t.Join();
      c.Close(); pub.Close();
    }

    static void Pump(TcpClient from, TcpClient to) {
      byte[] buf = new byte[16384];
      try {
        int n;
        while ((n = from.GetStream().Read(buf, 0, buf.Length)) > 0) to.GetStream().Write(buf, 0, n);
        to.Client.Shutdown(SocketShutdown.Send);
      } catch { from.Close(); to.Close(); }
    }

    // Byte by byte, so that no data after the line is taken from the stream.
    static string ReadLine(Stream s) {
      MemoryStream m = new MemoryStream(); int b;
      while ((b = s.ReadByte()) >= 0 && b != '\n') m.WriteByte((byte)b);
      return b < 0 && m.Length == 0 ? null : Encoding.UTF8.GetString(m.ToArray()).TrimEnd('\r');
    }

    static void Send(TcpClient c, string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\n"); c.GetStream().Write(b, 0, b.Length); }
  }
}
