using System.Windows;
using System.Windows.Threading;
using Uplink.Core;
using Uplink.Ui;
using Forms = System.Windows.Forms;

namespace Uplink;

/// <summary>
/// Starts the window's own recorder (it stops by itself while the service records), the window
/// (not with --tray) and the icon in the notification area. Once a second it hands the latest
/// readings to the page being shown and shows new alerts as Windows notifications.
/// </summary>
public partial class App : Application
{
    public static Db Data { get; private set; } = null!;

    private readonly CancellationTokenSource _stop = new();
    private Thread _recorder = null!;
    private Forms.NotifyIcon _icon = null!;
    private MainWindow _window = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the window does not end the process. Only Quit calls Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Data = new Db();
        SettingsPage.AutostartFirstRun();
        // A background thread, so it cannot keep the process alive if shutdown comes another way.
        _recorder = new Thread(() => new Recorder("app").Run(_stop.Token)) { IsBackground = true, Name = "Recorder" };
        _recorder.Start();

        _window = new MainWindow();
        // With --tray the window is created but stays hidden until opened from the icon.
        if (!e.Args.Contains("--tray")) _window.Show();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Uplink", null, (_, _) => _window.Open());
        menu.Items.Add("Quit Uplink", null, (_, _) => Quit());
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "Uplink",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => _window.Open();

        // DispatcherTimer ticks on the UI thread, so Refresh can touch the window and the icon
        // directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        Refresh();
    }

    private void Refresh()
    {
        // A failing tick is logged and the timer keeps going. Recording counts as live only while
        // the snapshot is under 10 s old.
        try
        {
            long now = Fmt.Now;
            var snap = Data.GetState<Snapshot>("live");
            // In the notification area only the alerts are wanted.
            if (_window.IsVisible) _window.Update(new LiveData
            {
                Snap = snap!,
                Recent = Data.GetSeries(Db.Raw, now - 1800, now),
                Cfg = Data.LoadSettings(),
                LastTest = Data.LastTest(okOnly: true),
                LastAttempt = Data.LastTest(),
                Test = Data.GetState<TestLive>("test_live"),
                Recording = snap is not null && now - snap.Ts < 10,
                Now = now,
            });
            // Alerts are taken on every tick, even with the window hidden.
            foreach (var a in Data.TakeUnshownAlerts())
                _icon.ShowBalloonTip(10000, a.Title, a.Message, a.Severity >= 2 ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
        }
        catch (Exception ex) { Log.Write("Refresh: " + ex.Message); }
    }

    /// <summary>Stops the recorder and the icon, and ends Uplink.</summary>
    public static void Quit()
    {
        var app = (App)Current;
        app._stop.Cancel();
        // Waits at most 3 s for the recorder, then shuts down regardless.
        app._recorder.Join(3000);
        // Disposing removes the icon from the notification area instead of leaving it until the
        // mouse passes over it.
        app._icon.Dispose();
        app._window.Quitting = true;
        app.Shutdown();
    }

    /// <summary>Lets go of the files, so the installer can replace them.</summary>
    public static void QuitForUpdate() => Quit();
}
