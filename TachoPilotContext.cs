/*
 * Keeps a local PowerShell connector answering on port 4180 running behind a tray icon, and opens
 * its dashboard in the browser. At construction a thread-pool item starts the connector if the
 * status endpoint does not answer, waits until it does, then opens the dashboard. A UI timer keeps
 * probing and restarting it in the background. The tray menu opens the dashboard, restarts the
 * connector on a pool thread, or exits. connectorProcess is shared between pool threads and the UI
 * thread and is guarded by connectorLock where it is started or killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

internal sealed class TachoPilotContext : ApplicationContext {
    private const string DashboardUrl = "http://127.0.0.1:4180/#dashboard";
    private const string StatusUrl = "http://127.0.0.1:4180/api/status";
    private readonly NotifyIcon trayIcon;
    private readonly System.Windows.Forms.Timer healthTimer;
    private Process connectorProcess;
    /// <summary>
    /// Guards connectorProcess in StartConnector and RestartConnector so two threads cannot both
    /// start or kill it.
    /// </summary>
    private readonly object connectorLock = new object();

    public TachoPilotContext() {
        trayIcon = new NotifyIcon();
        trayIcon.Icon = SystemIcons.Application;
        trayIcon.Text = "TachoPilot";
        trayIcon.Visible = true;
        trayIcon.ContextMenuStrip = BuildMenu();
        trayIcon.DoubleClick += (sender, args) => OpenDashboard();

        healthTimer = new System.Windows.Forms.Timer();
        healthTimer.Interval = 10000;
        // Every 10 s the status endpoint is probed, and a new connector is started when it does
        // not answer and none of ours still runs. Failures here are swallowed, including a
        // missing script.
        healthTimer.Tick += (sender, args) => KeepConnectorAlive();
        healthTimer.Start();

        // Startup runs off the UI thread because EnsureConnector can block for 10 s of sleeps plus
        // probe timeouts.
        ThreadPool.QueueUserWorkItem(delegate {
            StartAndOpen();
        });
    }

    private ContextMenuStrip BuildMenu() {
        return new ContextMenuStrip {
            Items = {
                { "Ouvrir TachoPilot", null, (sender, args) => OpenDashboard() },
                { "Relancer le connecteur", null, (sender, args) => ThreadPool.QueueUserWorkItem(delegate { RestartConnector(); }) },
                new ToolStripSeparator(),
                { "Quitter", null, (sender, args) => this.ExitThread() }
            }
        };
    }

    private void StartAndOpen() {
        try {
            EnsureConnector();
            OpenDashboard();
            trayIcon.ShowBalloonTip(2500, "TachoPilot", "Application prête. Le lecteur de carte est surveillé localement.", ToolTipIcon.Info);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "TachoPilot", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void KeepConnectorAlive() {
        try {
            if (!IsConnectorOnline()) {
                StartConnector();
            }
        } catch {
            // Silent periodic check.
        }
    }

    private void RestartConnector() {
        try {
            // Only a connector this app started and that is still running is killed, and its exit
            // awaited. In every other case EnsureConnector decides from the status probe alone.
            lock (connectorLock) {
                if (connectorProcess != null && !connectorProcess.HasExited) {
                    connectorProcess.Kill();
                    connectorProcess.WaitForExit();
                    connectorProcess.Dispose();
                    connectorProcess = null;
                }
            }
            EnsureConnector();
            trayIcon.ShowBalloonTip(2000, "TachoPilot", "Connecteur relancé.", ToolTipIcon.Info);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "TachoPilot", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void EnsureConnector() {
        // Any server already answering on the port counts, even one this app did not start.
        if (IsConnectorOnline()) return;

        StartConnector();

        // Up to 20 polls at 500 ms give the connector about 10 s, plus up to 1.5 s per probe,
        // before the error below is thrown.
        for (int i = 0; i < 20; i++) {
            Thread.Sleep(500);
            if (IsConnectorOnline()) return;
        }

        throw new InvalidOperationException("TachoPilot n'a pas réussi à démarrer le connecteur local. Vérifiez que connector.ps1 est présent et que le port 4180 n'est pas bloqué.");
    }

    /// <summary>
    /// Returns true only for a 2xx reply. Refused connections, timeouts and non-2xx replies all end
    /// in the catch, because GetResponse throws a WebException for them.
    /// </summary>
    private static bool IsConnectorOnline() {
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StatusUrl);
            request.Method = "GET";
            request.Timeout = 1500;
            request.ReadWriteTimeout = 1500;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                return ((int)response.StatusCode) >= 200 && ((int)response.StatusCode) < 300;
            }
        } catch {
            return false;
        }
    }

    private void StartConnector() {
        // connector.ps1 must sit in the folder the executable was loaded from.
        string appFolder = AppDomain.CurrentDomain.BaseDirectory;
        string connectorPath = Path.Combine(appFolder, "connector.ps1");
        if (!File.Exists(connectorPath)) {
            throw new FileNotFoundException("Le fichier connector.ps1 est introuvable dans le dossier TachoPilot.", connectorPath);
        }

        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        // The script path is quoted so that folders containing spaces still work.
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + connectorPath + "\" -NoBrowser";
        psi.WorkingDirectory = appFolder;
        // CreateNoWindow only has an effect when UseShellExecute is false.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;

        // A connector of ours that still runs, even without answering, is not started twice.
        lock (connectorLock) {
            if (connectorProcess == null || connectorProcess.HasExited) connectorProcess = Process.Start(psi);
        }
    }

    private static void OpenDashboard() {
        // With UseShellExecute set to true, the shell opens the URL in the default browser instead
        // of treating it as an executable.
        Process.Start(new ProcessStartInfo { FileName = DashboardUrl, UseShellExecute = true });
    }

    protected override void ExitThreadCore() {
        // The timer is stopped first so that no later tick starts a new connector after the kill
        // below.
        healthTimer.Stop();
        trayIcon.Visible = false;
        trayIcon.Dispose();
        try {
            // Only a connector this app started is killed; one found already running at launch is
            // left alone.
            if (connectorProcess != null && !connectorProcess.HasExited) {
                connectorProcess.Kill();
            }
            if (connectorProcess != null) connectorProcess.Dispose();
        } catch {
            // The app is closing; do not keep the tray process alive because of cleanup issues.
        }
        // The base call ends the application's message loop.
        base.ExitThreadCore();
    }
}
