using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace SyveLia.Tests {
  public class ProgramTests {
    [Fact]
    public void HeadlessRelaysUntilKilled() {
      int pub = Net.FreePort(); Net.Echo(pub);
      using (Process p = Net.Run("--headless", Net.Relay("tok", pub), "tok")) {
        try {
          Assert.Equal("Подключено. Порт работает:", p.StandardOutput.ReadLine());
          Assert.Equal("pong hi", Net.Ask("127.0.0.2", pub, "hi"));
        } finally { p.Kill(); }
      }
    }

    [Fact]
    public void HeadlessExitsWithOneOnARefusedToken() {
      using (Process p = Net.Run("--headless", Net.Relay("tok", Net.FreePort()), "wrong")) {
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(1, p.ExitCode);
        Assert.Contains("неверный токен", p.StandardOutput.ReadToEnd());
      }
    }

    [Fact]
    public void MinimizedStartConnectsWithTheSavedToken() {
      int pub = Net.FreePort(); Net.Echo(pub);
      Net.Fresh(); new Settings { Token = "tok", Server = Net.Relay("tok", pub) }.Save();
      using (Process p = Net.Run("--minimized")) {
        try { Assert.True(Net.Until(() => { try { return Net.Ask("127.0.0.2", pub, "hi") == "pong hi"; } catch (System.Exception) { return false; } })); }
        finally { p.Kill(); }
      }
    }

    [Fact]
    public void MakeIconWritesOne256PixelPng() {
      string ico = Path.GetTempFileName();
      using (Process p = Net.Run("--makeicon", ico)) Assert.True(p.WaitForExit(20000) && p.ExitCode == 0);
      byte[] b = File.ReadAllBytes(ico);
      Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 0, 0 }, new[] { b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7] });
      Assert.Equal(22, System.BitConverter.ToInt32(b, 18));
      using (Bitmap png = new Bitmap(new MemoryStream(b, 22, b.Length - 22))) Assert.Equal(new Size(256, 256), png.Size);
    }

    [Fact]
    public void ScreenshotWritesThreePagesWithTheirControls() {
      string pre = Path.Combine(Path.GetTempPath(), "syvelia-shot");
      using (Process p = Net.Run("--screenshot", pre)) Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
      foreach (string page in new[] { "home", "settings", "info" }) Assert.True(File.Exists(pre + "-" + page + ".png"));
      // Inside the power button, which the demo shows on, filled with the accent.
      using (Bitmap home = new Bitmap(pre + "-home.png")) Assert.Equal(T.Accent.ToArgb(), home.GetPixel(258, 172).ToArgb());
    }
  }
}
