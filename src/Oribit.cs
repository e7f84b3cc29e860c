/*
 * Starts a local Node server on a loopback port and keeps a tray icon alive while the server runs.
 * Main picks the port and takes a named mutex for that port. If the health check already matches,
 * it just opens the browser; otherwise it starts node.exe with redirected stdin and hands the
 * process to TrayApp. TrayApp polls the health check every 300 ms until the server answers, the
 * process exits, or 15 seconds pass. Quitting asks the server to stop over stdin, then kills it
 * after two seconds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal static class Launcher {
  [STAThread]
  private static void Main() {
    int port;
    // A missing, non-numeric or out-of-range value falls back to 43187, so "80" and "70000" both
    // give 43187.
    if (!int.TryParse(Environment.GetEnvironmentVariable("ORBIT_PORT"), out port) || port < 1024 || port > 65535) port = 43187;
    string url = "http://127.0.0.1:" + port + "/";
    bool owner;
    // The mutex name includes the port, so launches on different ports do not block each other.
    using (Mutex guard = new Mutex(true, "Local\\Oribit1.2-" + port, out owner)) {
      try {
        // The health check runs before the owner test, so a second launch can still open the
        // browser while the first instance holds the mutex.
        if (IsReady(url)) { try { OpenBrowser(url); } catch (Win32Exception) { MessageBox.Show("Open " + url + " in your browser.", "Oribit"); } return; }
        if (!owner) { MessageBox.Show("Oribit is already starting.", "Oribit"); return; }
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        if (!File.Exists(Path.Combine(directory, "server.mjs"))) throw new IOException("Extract the whole Oribit ZIP before opening Oribit.exe.");
        // If node.exe cannot be found, Process.Start throws Win32Exception, which the handler
        // below turns into the install message.
        ProcessStartInfo start = new ProcessStartInfo("node.exe", "server.mjs --launcher") {
          WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true
        };
        start.EnvironmentVariables["ORBIT_PORT"] = port.ToString();
        Application.EnableVisualStyles();
        // Application.Run blocks until ExitThread is called, and only then are the tray and
        // process disposed.
        using (Process server = Process.Start(start)) using (TrayApp tray = new TrayApp(server, url)) Application.Run(tray);
      }
      catch (Win32Exception) { MessageBox.Show("Install Node.js 22 or later, then reopen Oribit.", "Oribit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
      catch (IOException error) { MessageBox.Show(error.Message, "Oribit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
  }

  internal static bool IsReady(string url) {
    try {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "api/health");
      request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 350; request.ReadWriteTimeout = 350;
      // The check passes only when the first response line matches exactly. A timeout, a refused
      // connection or an error status raises WebException, which returns false.
      using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadLine() == "{\"app\":\"Oribit 1.2\"}";
    }
    catch (WebException) { return false; }
  }

  internal static void OpenBrowser(string url) {
    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
  }
}

internal sealed class TrayApp : ApplicationContext {
  private readonly Process server;
  private readonly string url;
  private readonly NotifyIcon tray;
  private readonly Timer startup;
  private readonly Icon icon;
  private readonly Stopwatch time = Stopwatch.StartNew();

  internal TrayApp(Process server, string url) {
    this.server = server; this.url = url;
    icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
    tray = new NotifyIcon { Icon = icon, Text = "Oribit", ContextMenuStrip = new ContextMenuStrip(), Visible = true };
    tray.ContextMenuStrip.Items.Add("Open Oribit", null, delegate { Open(); });
    tray.ContextMenuStrip.Items.Add("Quit Oribit", null, delegate { ExitThread(); });
    tray.DoubleClick += delegate { Open(); };
    startup = new Timer { Interval = 300 };
    startup.Tick += delegate {
      if (Launcher.IsReady(this.url)) { startup.Stop(); Open(); }
      else if (server.HasExited || time.Elapsed.TotalSeconds > 15) {
        startup.Stop();
        MessageBox.Show("Oribit could not open. Run Start Oribit.cmd to see the startup message.", "Oribit");
        ExitThread();
      }
    };
    startup.Start();
  }
  private void Open() {
    if (!Launcher.IsReady(url)) { MessageBox.Show("Oribit is still starting or its local server stopped.", "Oribit"); return; }
    try { Launcher.OpenBrowser(url); }
    catch (Win32Exception) { MessageBox.Show("Open " + url + " in your browser.", "Oribit"); }
  }
  protected override void ExitThreadCore() {
    startup.Stop();
    if (!server.HasExited) {
      // Closing stdin after "quit" ends the input stream. IOException is ignored because the pipe
      // may already be broken.
      try { server.StandardInput.WriteLine("quit"); server.StandardInput.Close(); } catch (IOException) { }
      // Kill can throw InvalidOperationException if the process exits between the wait and the
      // kill.
      if (!server.WaitForExit(2000)) { try { server.Kill(); } catch (InvalidOperationException) { } }
    }
    tray.Visible = false;
    base.ExitThreadCore();
  }
  protected override void Dispose(bool disposing) {
    if (disposing) { startup.Dispose(); tray.ContextMenuStrip.Dispose(); tray.Dispose(); if (icon != null) icon.Dispose(); }
    base.Dispose(disposing);
  }
}
