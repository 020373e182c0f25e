using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SyveLia.Tests {
  // The form under Xvfb, with settings in the tests' own folder; private members by reflection.
  public class FormTests {
    const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
    static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, Own).GetValue(o); }
    static void Call(object o, string name, params object[] a) { o.GetType().GetMethod(name, Own).Invoke(o, a); }
    static void Click(Control c) { typeof(Control).GetMethod("OnClick", Own).Invoke(c, new object[] { EventArgs.Empty }); }
    static Btn Find(Control c, string text) {
      foreach (Control k in c.Controls) { Btn b = k as Btn ?? Find(k, text); if (b != null && b.Text == text) return b; }
      return null;
    }
    static MainForm Open() {
      Net.Fresh();
      new Settings { Token = "tok", Server = "relay.test:9", LocalPort = "8080", LastPublic = "127.0.0.2:5555", Plan = "Элита" }.Save();
      return new MainForm(Settings.Load());
    }

    [Fact]
    public void StartsWithSavedSettings() {
      using (MainForm f = Open()) {
        Assert.Equal("tok", Get<Field>(f, "fToken").Box.Text);
        Assert.Equal("relay.test:9", Get<Field>(f, "fServer").Box.Text);
        Assert.Equal("8080", Get<Field>(f, "fPort").Box.Text);
        Assert.Equal("127.0.0.2:5555", Get<Field>(f, "fAddr").Box.Text);
        Assert.Equal("Элита", Get<Label>(f, "vPlan").Text);
      }
    }

    [Fact]
    public void SaveChecksThePortTidiesTheServerAndForgetsTheOldAddress() {
      using (MainForm f = Open()) {
        Get<Field>(f, "fPort").Box.Text = "70000";
        Call(f, "SaveSettings");
        Assert.Equal("порт должен быть числом от 1 до 65535", Get<Label>(f, "lblSaved").Text);
        Assert.Equal("8080", Settings.Load().LocalPort);

        Get<Field>(f, "fPort").Box.Text = "авто"; Get<Field>(f, "fServer").Box.Text = " tcp://relay.test/ "; Get<Field>(f, "fToken").Box.Text = "new";
        Call(f, "SaveSettings");
        Settings s = Settings.Load();
        Assert.Equal("auto", s.LocalPort); Assert.Equal("relay.test:7000", s.Server); Assert.Equal("new", s.Token);
        Assert.Equal("", s.LastPublic); Assert.Equal("", s.Plan);
        Assert.Equal("—", Get<Field>(f, "fAddr").Box.Text);
      }
    }

    [Fact]
    public void SwitchesAreSavedAndAutostartWritesTheRunValue() {
      bool was = AutoRun.Get();
      using (MainForm f = Open()) {
        foreach (string t in new[] { "tgTray", "tgAuto", "tgHide" }) Get<Toggle>(f, t).Flip();
        Settings s = Settings.Load();
        Assert.False(s.Tray); Assert.True(s.Auto); Assert.True(s.Hide);
        Toggle start = Get<Toggle>(f, "tgStartup");
        if (was) start.Flip();
        Click(start);
        Assert.True(AutoRun.Get());
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
          Assert.Equal("\"" + Application.ExecutablePath + "\" --minimized", k.GetValue("LanriBex"));
        start.Flip();
        Assert.False(AutoRun.Get());
      }
      AutoRun.Set(was);
    }

    [Fact]
    public void LogGoesToTheFileAndClearEmptiesBoth() {
      using (MainForm f = Open()) {
        Call(f, "AddLog", "строка журнала");
        string file = Settings.Load().LogFile;
        Assert.Contains("строка журнала", File.ReadAllText(file));
        Click(Find(f, "очистить"));
        Assert.Equal("", Get<TextBox>(f, "log").Text);
        Assert.Equal("", File.ReadAllText(file));
      }
    }

    [Fact]
    public void NewSessionCountsTrafficFromZero() {
      using (MainForm f = Open()) {
        Tunnel t = Get<Tunnel>(f, "tun");
        t.BytesIn = 5000; t.BytesOut = 3000;
        Call(f, "Sample");
        t.Start("127.0.0.1:" + Net.FreePort(), "tok", 0); t.Stop();
        Call(f, "Sample");
        Spark s = Get<Spark>(f, "spark");
        Assert.Equal(0, s.In[59]); Assert.Equal(0, s.Out[59]);
        Assert.Equal("↓ 0 Б/с", Get<Label>(f, "lblDown").Text);
        Assert.Equal("всего за сеанс:  ↓ принято 0 Б  ·  ↑ отдано 0 Б", Get<Label>(f, "lblTotal").Text);
      }
    }

    [Fact]
    public void EyeHidesTheAddressAndCopyTakesIt() {
      using (MainForm f = Open()) {
        Click(Get<Btn>(f, "btnCopy"));
        Assert.Equal("127.0.0.2:5555", Clipboard.GetText());
        Click(Get<Btn>(f, "btnEye"));
        Assert.Equal("••••••••••:•••••", Get<Field>(f, "fAddr").Box.Text);
        Assert.True(Settings.Load().Hide);
      }
    }
  }
}
