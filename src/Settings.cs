using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyveLia {
  // Saved as a plain key=value file in Dir, one line per public field; a missing key keeps its
  // default.
  class Settings {
    const string Brand = "LanriBex", DefaultServer = "tunnel.example:7000", ControlPort = "7000";

    public string Token = "", Server = DefaultServer, LocalPort = "auto";
    public bool Tray = true, Auto = false, Hide = false;
    public string LastPublic = "", Plan = "", Expires = "";

    public string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand); } }
    public string LogFile { get { return Path.Combine(Dir, "log.txt"); } }
    string IniFile { get { return Path.Combine(Dir, "settings.ini"); } }

    public static Settings Load() {
      Settings s = new Settings();
      if (!File.Exists(s.IniFile)) return s;
      foreach (string line in File.ReadAllLines(s.IniFile, Encoding.UTF8)) {
        int i = line.IndexOf('=');
        FieldInfo f = i > 0 ? typeof(Settings).GetField(line.Substring(0, i).Trim()) : null;
        if (f == null) continue;
        string v = line.Substring(i + 1).Trim();
        f.SetValue(s, f.FieldType == typeof(bool) ? (object)(v == "1") : v);
      }
      return s;
    }

    public void Save() {
      List<string> lines = new List<string>();
      foreach (FieldInfo f in typeof(Settings).GetFields()) {
        object v = f.GetValue(this);
        lines.Add(f.Name + "=" + (v is bool ? ((bool)v ? "1" : "0") : v));
      }
      Directory.CreateDirectory(Dir);
      File.WriteAllLines(IniFile, lines, new UTF8Encoding(false));
    }

    // 0 stands for automatic: each public port goes to the same port number here.
    public int LocalPortNumber() { int n; return int.TryParse(LocalPort, out n) && n >= 1 && n <= 65535 ? n : 0; }

    // Tidies the typed server into host:port.
    public static string FixServer(string s) {
      s = (s ?? "").Trim();
      int i = s.IndexOf("://");
      if (i >= 0) s = s.Substring(i + 3);
      s = s.TrimEnd('/');
      if (s == "") return DefaultServer;
      return s.IndexOf(':') < 0 ? s + ":" + ControlPort : s;
    }
  }

  // Autostart through the current user's Run key; Mono keeps that key in a store of its own.
  static class AutoRun {
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "LanriBex";
    public static bool Get() { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k != null && k.GetValue(Name) != null; }
    public static void Set(bool on) {
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) {
        if (on) k.SetValue(Name, "\"" + Application.ExecutablePath + "\" --minimized"); else k.DeleteValue(Name, false);
      }
    }
  }
}
