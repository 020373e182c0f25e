/*
 * Checks that settings survive a save and load round trip, that server text typed by the user is
 * normalized to host and port, and that local port text becomes a port number or zero.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace SyveLia.Tests {
  public class SettingsTests {
    [Fact]
    public void SavedSettingsLoadBackAndMissingOnesAreDefaults() {
      Net.Fresh();
      // Before anything is saved, Load yields defaults, with "auto" as the local port.
      Assert.Equal("auto", Settings.Load().LocalPort);
      Settings s = new Settings { Token = "t=1", Server = "h:1", LocalPort = "8080", Tray = false, Auto = true, Hide = true, LastPublic = "h:5,6", Plan = "Элита", Expires = "навсегда" };
      s.Save();
      Settings l = Settings.Load();
      // Comparing every public field by reflection makes any field that Save or Load skips fail
      // this test.
      foreach (FieldInfo f in typeof(Settings).GetFields()) Assert.Equal(f.GetValue(s), f.GetValue(l));
      Assert.StartsWith(Net.Home, s.Dir);
    }

    [Fact]
    public void FixServerTidiesWhatWasTyped() {
      Assert.Equal("relay.test:7000", Settings.FixServer("  tcp://relay.test/ "));
      Assert.Equal("relay.test:81", Settings.FixServer("relay.test:81"));
      // Blank input falls back to the server of a fresh Settings.
      Assert.Equal(new Settings().Server, Settings.FixServer(" "));
    }

    [Fact]
    public void LocalPortNumberIsAPortOrZero() {
      foreach (string bad in new[] { "auto", "0", "65536", "-1", "x" }) Assert.Equal(0, new Settings { LocalPort = bad }.LocalPortNumber());
      Assert.Equal(65535, new Settings { LocalPort = "65535" }.LocalPortNumber());
    }
  }
}
