/*
 * Runs a tray application context (TruckyContext by default, or TachoPilotContext) end to end and
 * checks the connector it starts on port 4180. Each test creates the context and waits until the
 * dashboard URL appears once in a temp file named by OPENED_URLS. It then runs its checks, calls
 * ExitThread and waits for the port to go silent. The checks use reflection to read the private
 * trayIcon and connectorProcess fields, click menu items by their French text, and probe the
 * connector over HTTP while pumping the WinForms message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Port 4180 is fixed: every test starts and quits its own TruckyContext, one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TruckyTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test counts opened URLs in its own fresh,
    /// empty file.
    /// </summary>
    private readonly string openedUrls = Path.GetTempFileName();

    public TruckyTests()
    {
        Environment.SetEnvironmentVariable("OPENED_URLS", openedUrls);
        // Environment variables are process-wide, so every test clears CARD_READERS here;
        // StatusListsTheCardReaders sets it afterwards, just before Run.
        Environment.SetEnvironmentVariable("CARD_READERS", null);
    }

    [Fact]
    public void StartRunsTheConnectorAndOpensTheDashboard()
    {
        Run(context => Assert.Equal(200, Get("/api/status", out _)));
    }

    [Fact]
    public void OpenMenuOpensTheDashboardAgain()
    {
        Run(context =>
        {
            Click(context, "Ouvrir Trucky");
            // Run has already seen the first open, so a second matching line can only come from
            // the menu click.
            Assert.True(Wait(() => Opened() == 2, 10));
        });
    }

    [Theory]
    [InlineData(typeof(TruckyContext))]
    [InlineData(typeof(TachoPilotContext))]
    public void RestartMenuReplacesTheConnector(Type type)
    {
        Run(context =>
        {
            int oldId = Connector(context).Id;
            var watch = Stopwatch.StartNew();
            Click(context, "Relancer le connecteur");
            // The restart runs off the UI thread: the click returns before the new connector answers.
            Assert.True(watch.ElapsedMilliseconds < 500);
            // Get returns 0 when nothing answers, so 200 here means a connector is up again on the
            // port.
            Assert.True(Wait(() => !Running(oldId) && Get("/api/status", out _) == 200, 30));
            Wait(() => false, 2); // lets the restart's own poll see the new connector before the quit
            Assert.NotEqual(oldId, Connector(context).Id);
        }, type);
    }

    [Fact]
    public void HealthCheckStartsANewConnectorAfterAKill()
    {
        Run(context =>
        {
            Process old = Connector(context);
            old.Kill();
            old.WaitForExit();
            Assert.True(Wait(() => Get("/api/status", out _) == 200, 30));
            // Connector reads the field afresh on each call, so a different object shows the field
            // was replaced.
            Assert.NotEqual(old, Connector(context));
        });
    }

    [Theory]
    [InlineData(typeof(TruckyContext))]
    [InlineData(typeof(TachoPilotContext))]
    public void HealthCheckStartsNoSecondConnectorBesideOneThatHangs(Type type)
    {
        Run(context =>
        {
            Process hung = Connector(context);
            // SIGSTOP, sent through the external kill command, keeps the process alive but unable
            // to answer requests.
            Process.Start("kill", "-STOP " + hung.Id).WaitForExit();
            Wait(() => false, 15); // a health check meanwhile finds the stopped connector silent
            hung.Kill(); // frees the port, even where the context has lost this process
            // Same object means the context kept the stopped process and started no replacement.
            Assert.Same(hung, Connector(context));
        }, type);
    }

    [Fact]
    public void QuitMenuStopsTheConnector()
    {
        Run(context =>
        {
            int id = Connector(context).Id;
            Click(context, "Quitter");
            // 0 means the request failed with no HTTP response at all.
            Assert.True(Wait(() => !Running(id) && Get("/api/status", out _) == 0, 10));
        });
    }

    [Theory]
    [InlineData(null, "{\"readers\":[]}")]
    [InlineData("Lecteur A", "{\"readers\":[\"Lecteur A\"]}")]
    [InlineData("Lecteur A;Lecteur B", "{\"readers\":[\"Lecteur A\",\"Lecteur B\"]}")]
    public void StatusListsTheCardReaders(string readers, string expected)
    {
        Environment.SetEnvironmentVariable("CARD_READERS", readers);
        Run(context =>
        {
            Assert.Equal(200, Get("/api/status", out string status));
            // The body is compared as an exact string, so key order and whitespace matter.
            Assert.Equal(expected, status);
        });
    }

    [Fact]
    public void ConnectorServesTheDashboardAndNothingElse()
    {
        Run(context =>
        {
            Assert.Equal(200, Get("/", out string page));
            Assert.Contains("id=\"dashboard\"", page);
            // A 404 arrives as a WebException that carries a response, which Get turns back into
            // the status code.
            Assert.Equal(404, Get("/inconnu", out _));
        });
    }

    // Starts the context (by default TruckyContext, as Program does), waits for the dashboard to be
    // opened, runs the job, quits.
    private void Run(Action<ApplicationContext> job, Type type = null)
    {
        // Constructing the context is all it takes to start it; if the wait fails, the job is
        // skipped but finally still quits.
        var context = (ApplicationContext)Activator.CreateInstance(type ?? typeof(TruckyContext));
        try
        {
            Assert.True(Wait(() => Opened() == 1, 30));
            job(context);
        }
        finally
        {
            context.ExitThread();
            // The result is ignored, so a connector still answering after 10 s fails nothing here.
            Wait(() => Get("/api/status", out _) == 0, 10);
        }
    }

    private int Opened()
    {
        // Only exact matches count; on an empty file the count is 0.
        return File.ReadAllLines(openedUrls).Count(url => url == "http://127.0.0.1:4180/#dashboard");
    }

    private static void Click(ApplicationContext context, string text)
    {
        var trayIcon = (NotifyIcon)Field(context, "trayIcon");
        // Single throws if no item, or more than one, has this text, which fails the test.
        trayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
    }

    private static Process Connector(ApplicationContext context)
    {
        return (Process)Field(context, "connectorProcess");
    }

    private static object Field(ApplicationContext context, string name)
    {
        // GetField searches only the runtime type, so each context type must declare these private
        // fields itself; a missing name yields null and then a NullReferenceException.
        return context.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
    }

    private static bool Running(int id)
    {
        // GetProcessById throws ArgumentException when no process has this id, which counts as not
        // running.
        try { return !Process.GetProcessById(id).HasExited; }
        catch (ArgumentException) { return false; }
    }

    // Pumps the WinForms message loop, so that the health timer ticks, until done or timed out.
    private static bool Wait(Func<bool> done, int seconds)
    {
        // With done always false, as in Wait(() => false, 2), this just pumps messages for about 2
        // s as a pause.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(100);
        }
        // done is checked once more, so a condition that became true during the last sleep still
        // counts.
        return done();
    }

    private static int Get(string path, out string body)
    {
        body = null;
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:4180" + path);
            // A stopped connector would otherwise block the call; a timeout throws a WebException
            // with no response, so Get returns 0.
            request.Timeout = 1500;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                body = reader.ReadToEnd();
                return (int)response.StatusCode;
            }
        }
        catch (WebException ex)
        {
            return ex.Response == null ? 0 : (int)((HttpWebResponse)ex.Response).StatusCode;
        }
    }
}
