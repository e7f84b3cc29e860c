/*
 * Integration tests for the launcher. They check that Launcher.IsReady accepts only a health reply
 * naming Oribit 1.2, that the built executable serves on ORBIT_PORT or on 43187 when given 80, and
 * that TrayApp.ExitThread ends the node server. Each running check polls IsReady through Within
 * until it passes or times out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class LauncherTests {
  private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

  private static int FreePort() {
    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
    // Binding port 0 lets the OS pick a free port, and the probe is stopped at once so the test
    // can use that port.
    probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    return port;
  }

  private static bool Within(int seconds, Func<bool> condition) {
    Stopwatch time = Stopwatch.StartNew();
    // Polls every 100 ms and returns false once the given seconds pass, so Within(15, ...) gives
    // up after about 150 checks.
    while (!condition()) { if (time.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(100); }
    return true;
  }

  [Fact]
  public async Task IsReadyOnlyForOribitsExactHealthLine() {
    string url = "http://127.0.0.1:" + FreePort() + "/";
    Assert.False(Launcher.IsReady(url));
    using (HttpListener listener = new HttpListener()) {
      listener.Prefixes.Add(url + "api/"); listener.Start();
      foreach (string answer in new[] { "{\"app\":\"Other\"}\n", "{\"app\":\"Oribit 1.2\"}\n" }) {
        // IsReady runs synchronously on this thread, so the reply is queued as a continuation
        // before IsReady is called.
        var served = listener.GetContextAsync().ContinueWith(context => {
          byte[] body = Encoding.UTF8.GetBytes(answer);
          context.Result.Response.OutputStream.Write(body, 0, body.Length); context.Result.Response.Close();
        });
        bool ready = Launcher.IsReady(url);
        await served;
        // Only the second answer contains Oribit 1.2, so it alone must read as ready.
        Assert.Equal(answer.Contains("Oribit 1.2"), ready);
      }
    }
  }

  // Runs the built Oribit.exe with stubs/ first on PATH, as the README's start command does.
  private static void Start(string setting, int port) {
    string url = "http://127.0.0.1:" + port + "/";
    ProcessStartInfo start = new ProcessStartInfo(Path.Combine(bin, "Oribit.exe")) { UseShellExecute = false };
    start.EnvironmentVariables["ORBIT_PORT"] = setting;
    // The stubs folder is resolved four levels above the output folder and put first, so its
    // commands come before those on the existing PATH.
    start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(bin, "../../../../stubs")) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
    using (Process launcher = Process.Start(start)) {
      // The finally kills the launcher even when readiness times out.
      try { Assert.True(Within(15, () => Launcher.IsReady(url))); }
      finally { launcher.Kill(); launcher.WaitForExit(); }
      // The killed launcher closes the server's input, so no server is left behind.
      Assert.True(Within(5, () => !Launcher.IsReady(url)));
    }
  }

  [Fact]
  public void StartServesOnTheSetPort() {
    int port = FreePort();
    Start(port.ToString(), port);
  }

  [Fact]
  public void StartFallsBackTo43187OutsideTheRange() {
    // 80 is passed as the setting, but readiness is expected on 43187.
    Start("80", 43187);
  }

  // The server is started as Main starts it; ExitThread() is what Quit Oribit calls.
  [Fact]
  public void QuitEndsTheServer() {
    int port = FreePort();
    string url = "http://127.0.0.1:" + port + "/";
    ProcessStartInfo start = new ProcessStartInfo("node", "server.mjs --launcher") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardInput = true };
    start.EnvironmentVariables["ORBIT_PORT"] = port.ToString();
    using (Process server = Process.Start(start)) {
      try {
        using (TrayApp tray = new TrayApp(server, url)) {
          Assert.True(Within(15, () => Launcher.IsReady(url)));
          tray.ExitThread();
        }
        // HasExited is checked without waiting, so the server must already have exited when the
        // tray is disposed.
        Assert.True(server.HasExited);
      }
      finally { if (!server.HasExited) server.Kill(); }
    }
  }
}
