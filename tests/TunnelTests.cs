/*
 * Runs Tunnel against relay and echo helpers. A working connection reports the public host, ports,
 * plan and expiry, and relays bytes. A wrong token stops the tunnel with the server's message, and
 * an unreachable server keeps it retrying until Stop. Callbacks may run on other threads, so the
 * state and log lists are locked.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SyveLia.Tests {
  public class TunnelTests {
    List<string> states = new List<string>(), logs = new List<string>();

    Tunnel Make() {
      Tunnel t = new Tunnel();
      t.OnState = s => { lock (states) states.Add(s); };
      t.OnLog = m => { lock (logs) logs.Add(m); };
      return t;
    }
    bool State(string s) { return Net.Until(() => { lock (states) return states.Contains(s); }); }
    bool Logged(string s) { return Net.Until(() => { lock (logs) return logs.Exists(x => x.Contains(s)); }); }

    [Fact]
    public void ConnectsRelaysCountsAndStops() {
      int pub = Net.FreePort(); Net.Echo(pub);
      string srv = Net.Relay("tok", pub);
      Tunnel t = Make(); string host = null; int[] ports = null; string plan = null; double exp = 0;
      t.OnPorts = (h, p, pl, e) => { host = h; ports = p; plan = pl; exp = e; };
      t.Start(srv, "tok", 0);
      Assert.True(State("on"));
      // Exact sequence, so no other state may appear between start and connection.
      Assert.Equal(new[] { "connecting", "on" }, states);
      Assert.Equal("127.0.0.2", host); Assert.Equal(new[] { pub }, ports); Assert.Equal("Элита", plan); Assert.Equal(4102444800000, exp);
      Assert.Contains("   публичный 127.0.0.2:" + pub + "  ->  локальный 127.0.0.1:" + pub, logs);

      Assert.Equal("pong hello", Net.Ask("127.0.0.2", pub, "hello"));
      // BytesOut must reach the 11-byte reply and BytesIn the 6-byte request, with no connection
      // left open.
      Assert.True(Net.Until(() => Interlocked.Read(ref t.BytesOut) == "pong hello\n".Length && t.Conns == 0));
      Assert.Equal("hello\n".Length, Interlocked.Read(ref t.BytesIn));

      t.Stop();
      // A plain Stop leaves LastError empty, unlike the refused-token case.
      Assert.False(t.Running); Assert.Equal("off", states[states.Count - 1]); Assert.Equal("", t.LastError);
      // With the client gone, the relay closes the public port.
      Assert.True(Net.Until(() => { try { new TcpClient("127.0.0.2", pub).Close(); return false; } catch (SocketException) { return true; } }));
    }

    [Fact]
    public void RefusedTokenStopsWithServerMessage() {
      Tunnel t = Make();
      t.Start(Net.Relay("tok", Net.FreePort()), "wrong", 0);
      Assert.True(State("off"));
      Assert.False(t.Running); Assert.Equal("неверный токен", t.LastError);
    }

    [Fact]
    public void UnreachableServerKeepsTryingUntilStop() {
      Tunnel t = Make();
      t.Start("127.0.0.1:" + Net.FreePort(), "tok", 0);
      // A retry entry appears in the log while Running stays true.
      Assert.True(Logged("повтор"));
      Assert.True(t.Running); Assert.Equal("connecting", states[states.Count - 1]);
      t.Stop();
      Assert.Equal("off", states[states.Count - 1]);
    }

    [Fact]
    public void ClosesConnectionWhenNothingListensLocally() {
      int pub = Net.FreePort(), dead = Net.FreePort();
      Tunnel t = Make();
      // dead is a free port with no listener, so the local connect fails and the public client
      // gets no reply.
      t.Start(Net.Relay("tok", pub), "tok", dead);
      Assert.True(State("on"));
      Assert.Null(Net.Ask("127.0.0.2", pub, "hello"));
      Assert.True(Logged("127.0.0.1:" + dead + " ничего не запущено"));
      t.Stop();
    }
  }
}
