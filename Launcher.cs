/*
 * Runs a Windows tray application that keeps a local PowerShell connector answering on port 4180
 * and opens its dashboard in the default browser. At start, a thread-pool task starts the
 * connector if its status endpoint does not answer, waits for it, then opens the dashboard. A UI
 * timer re-checks every ten seconds and starts the connector again when the check fails. The tray
 * menu reopens the dashboard, restarts the connector on a worker thread, or quits.
 * connectorProcess is shared by the timer, worker threads and shutdown, and connectorLock
 * serializes its replacement in StartConnector and RestartConnector.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The context keeps the message loop running with no main form until ExitThread is called.
        Application.Run(new TruckyContext());
    }
}

internal sealed class TruckyContext : ApplicationContext
{
    private const string DashboardUrl = "http://127.0.0.1:4180/#dashboard";
    private const string StatusUrl = "http://127.0.0.1:4180/api/status";
    private readonly NotifyIcon trayIcon;
    private readonly Timer healthTimer;
    private Process connectorProcess;
    private readonly object connectorLock = new object();

    public TruckyContext()
    {
        trayIcon = new NotifyIcon();
        trayIcon.Icon = System.Drawing.SystemIcons.Application;
        trayIcon.Text = "Trucky";
        trayIcon.Visible = true;
        trayIcon.ContextMenuStrip = BuildMenu();
        trayIcon.DoubleClick += delegate { OpenDashboard(); };

        healthTimer = new Timer();
        // The interval is in milliseconds, so a check runs every 10 s; Tick runs on the UI thread,
        // so each HTTP probe runs there too.
        healthTimer.Interval = 10000;
        healthTimer.Tick += delegate { KeepConnectorAlive(); };
        healthTimer.Start();

        // Startup can poll for about ten seconds, so it runs off the UI thread to keep the tray
        // responsive.
        ThreadPool.QueueUserWorkItem(delegate { StartAndOpen(); });
    }

    private ContextMenuStrip BuildMenu()
    {
        return new ContextMenuStrip
        {
            Items =
            {
                { "Ouvrir Trucky", null, delegate { OpenDashboard(); } },
                { "Relancer le connecteur", null, delegate { ThreadPool.QueueUserWorkItem(delegate { RestartConnector(); }); } },
                new ToolStripSeparator(),
                { "Quitter", null, delegate { ExitThread(); } }
            }
        };
    }

    /// <summary>
    /// The balloon tip only appears once EnsureConnector has seen the connector answer; any failure
    /// ends as a message box instead.
    /// </summary>
    private void StartAndOpen()
    {
        try
        {
            EnsureConnector();
            OpenDashboard();
            trayIcon.ShowBalloonTip(2500, "Trucky", "Application prête. Le lecteur de carte est surveillé localement.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Trucky", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void KeepConnectorAlive()
    {
        try
        {
            // StartConnector only launches the script and does not wait, so a connector that is
            // still starting is left alone by the process check inside StartConnector.
            if (!IsConnectorOnline())
            {
                StartConnector();
            }
        }
        catch
        {
            // La prochaine vérification retentera silencieusement.
        }
    }

    private void RestartConnector()
    {
        try
        {
            // The old process must be killed first and its exit awaited. Otherwise EnsureConnector
            // sees the still-running connector online and starts nothing new.
            lock (connectorLock)
            {
                if (connectorProcess != null && !connectorProcess.HasExited)
                {
                    connectorProcess.Kill();
                    connectorProcess.WaitForExit();
                    connectorProcess.Dispose();
                    connectorProcess = null;
                }
            }
            EnsureConnector();
            trayIcon.ShowBalloonTip(2000, "Trucky", "Connecteur relancé.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Trucky", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The method returns as soon as the status endpoint answers. Otherwise it starts the connector
    /// and polls 20 times at 500 ms, roughly 10 s of sleeps plus up to 1.5 s per failed probe, then
    /// throws.
    /// </summary>
    private void EnsureConnector()
    {
        if (IsConnectorOnline()) return;
        StartConnector();
        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(500);
            if (IsConnectorOnline()) return;
        }
        throw new InvalidOperationException("Trucky n'a pas réussi à démarrer le connecteur local. Vérifiez que connector.ps1 est présent et que le port 4180 n'est pas bloqué.");
    }

    /// <summary>
    /// Only a 2xx answer within 1.5 s counts as online; refused connections, timeouts and error
    /// statuses throw from GetResponse and end as false.
    /// </summary>
    private static bool IsConnectorOnline()
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StatusUrl);
            request.Method = "GET";
            request.Timeout = 1500;
            request.ReadWriteTimeout = 1500;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
            }
        }
        catch
        {
            return false;
        }
    }

    private void StartConnector()
    {
        // The script is looked up next to the executable, and that folder also becomes its working
        // directory.
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string connectorPath = Path.Combine(folder, "connector.ps1");
        if (!File.Exists(connectorPath))
        {
            throw new FileNotFoundException("Le fichier connector.ps1 est introuvable dans le dossier Trucky.", connectorPath);
        }

        var psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        // The path is quoted so that a folder containing spaces stays a single argument.
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + connectorPath + "\" -NoBrowser";
        psi.WorkingDirectory = folder;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // A connector of ours that still runs, even without answering, is not started twice.
        lock (connectorLock)
        {
            if (connectorProcess == null || connectorProcess.HasExited) connectorProcess = Process.Start(psi);
        }
    }

    private static void OpenDashboard()
    {
        // With UseShellExecute set to true, the URL is handed to the shell, which opens it in the
        // default browser.
        Process.Start(new ProcessStartInfo { FileName = DashboardUrl, UseShellExecute = true });
    }

    /// <summary>
    /// The timer is stopped first so that no check restarts the connector during shutdown. The icon
    /// is hidden before disposal so it does not linger in the notification area. Kill failures are
    /// ignored so the message loop still ends.
    /// </summary>
    protected override void ExitThreadCore()
    {
        healthTimer.Stop();
        trayIcon.Visible = false;
        trayIcon.Dispose();
        try
        {
            if (connectorProcess != null && !connectorProcess.HasExited)
            {
                connectorProcess.Kill();
            }
            if (connectorProcess != null) connectorProcess.Dispose();
        }
        catch
        {
            // Fermeture silencieuse de l'application.
        }
        base.ExitThreadCore();
    }
}
