/*
 * Two pages share one pattern: the constructor builds a fixed WPF layout once, Shown runs when the
 * page appears, and Update is called repeatedly with LiveData but throttled by a stored timestamp
 * so database reads happen only every so often. The usage page merges stored daily totals with
 * today's running total into a gap-free 30-day series that feeds four tiles, a bar chart and a
 * table. The settings page copies stored settings into its controls on Shown and checks every
 * numeric box before writing anything back. It also refreshes a table of installation facts every
 * 15 seconds. Start-with-sign-in is kept as a per-user Run registry value, which installed copies
 * switch on automatically the first time they run.
 */
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Uplink.Core;

namespace Uplink.Ui;

/// <summary>
/// How much data this PC has moved in and out, by day, counted on its own
/// network adapter.
/// </summary>
public sealed class UsagePage : PageBase
{
    public override string Title => "Data usage";

    /// <summary>
    /// _now shows the live transfer rate; the other three tiles show byte totals, filled only when
    /// Update reloads from the database.
    /// </summary>
    readonly Stat _now = new("Right now", 24);
    readonly Stat _today = new("Today", 24);
    readonly Stat _week = new("Last 7 days", 24);
    readonly Stat _month = new("Last 30 days", 24);
    /// <summary>
    /// Update stores chart values divided by 1e6, so Format multiplies by 1e6 to give Fmt.Size the
    /// original figure back; a bar of 250 is labelled Fmt.Size(250,000,000).
    /// </summary>
    readonly BarChart _chart = new() { Height = 220, Format = v => Fmt.Size(v * 1e6) };
    /// <summary>
    /// Each column is (header, relative width, flag): Day is twice as wide as each numeric column,
    /// and only the three numeric columns carry true.
    /// </summary>
    readonly Table _table = new(("Day", 2, false), ("Downloaded", 1, true),
                                ("Uploaded", 1, true), ("Total", 1, true));
    /// <summary>
    /// Uses the same time base as LiveData.Now; zero makes the next Update query the database at
    /// once.
    /// </summary>
    long _loadedAt;

    public UsagePage()
    {
        Content = Kit.Stack(14,
            Kit.Tiles(_now, _today, _week, _month),
            Kit.Titled("Data moved per day  ·  last 30 days", _chart),
            Kit.Card(Kit.T("Counted on this PC's network adapter while it was on. " +
                "It includes traffic to other devices in your home, and Uplink's own speed tests; " +
                "it does not include what phones, TVs and other devices use.",
                12.5, Kit.Dim, wrap: true), pad: 16),
            Kit.Titled("By day", _table));
    }

    /// <summary>
    /// Resetting the stamp makes the first Update after the page reappears reload the history,
    /// instead of showing figures up to a minute old.
    /// </summary>
    public override void Shown() => _loadedAt = 0;

    public override void Update(LiveData d)
    {
        var s = d.Snap;
        // This runs on every call, before the throttle below, so the live tile keeps moving
        // between database reads; without a snapshot, or while not recording, it keeps its last
        // text.
        if (s != null && d.Recording)                               // live first, always
            _now.Set(Fmt.Mbps(Fmt.ToMbps(s.Down)), $"down  ·  {Fmt.Mbps(Fmt.ToMbps(s.Up))} up");

        // With Now in seconds, a call at 1,000 after a load at 950 returns here (50 < 60), while a
        // call at 1,010 goes on and reloads.
        if (d.Now - _loadedAt < 60) return;                         // DB query once a minute
        _loadedAt = d.Now;

        // One row per day for the last 30, zero-filled, so the chart has no gaps.
        var byDay  = App.Data.UsageDaily(30).ToDictionary(r => r.Day.Date, r => (r.Down, r.Up));
        // Today's entry is overwritten with the running total since local midnight, so the today
        // figure does not depend on whether the daily query already holds a row for today.
        byDay[DateTime.Today] = App.Data.UsageSince(Fmt.Unix(DateTime.Today));   // today so far
        // The array runs oldest first: i = 0 gives today minus 29 days and i = 29 gives today,
        // which is why TakeLast picks the most recent days. Days with no stored row read as (0, 0)
        // through Of.
        var days = Enumerable.Range(0, 30).Select(i => DateTime.Today.AddDays(i - 29)).ToArray();
        (double Down, double Up) Of(DateTime x) => byDay.GetValueOrDefault(x);
        (double, double) Last(int n) => (days.TakeLast(n).Sum(x => Of(x).Down),
                                         days.TakeLast(n).Sum(x => Of(x).Up));
        // The tile headline is the combined total and the subtitle splits it; for 3 GB down and 1
        // GB up the headline is the size of 4 GB.
        void Put(Stat st, (double down, double up) v) =>
            st.Set(Fmt.Size(v.down + v.up), $"{Fmt.Size(v.down)} down  ·  {Fmt.Size(v.up)} up");
        // Last(1) is today alone, Last(7) is today plus the six days before it, and Last(30) is
        // the whole array.
        Put(_today, Last(1));
        Put(_week,  Last(7));
        Put(_month, Last(30));

        _chart.LabelEvery = 3;
        // The short "d MMM" strings are the axis labels, the two series are in units of 1e6, the
        // third series slot is null, and a longer weekday format is passed as the last argument.
        _chart.Set(days.Select(x => x.ToString("d MMM")).ToArray(),
                   days.Select(x => Of(x).Down / 1e6).ToArray(), "Downloaded",
                   days.Select(x => Of(x).Up / 1e6).ToArray(),   "Uploaded",
                   null, days.Select(x => x.ToString("ddd d MMM")).ToArray());

        // Reverse puts today at the top, and days whose download and upload are both zero are
        // dropped, so an empty history leaves no rows and the table shows its empty message.
        var shown = days.Reverse().Where(x => Of(x).Down + Of(x).Up > 0).ToList();
        _table.SetRows(shown.Select(x => new[]
        {
            x == DateTime.Today ? "Today" : x.ToString("ddd d MMM"),
            Fmt.Size(Of(x).Down), Fmt.Size(Of(x).Up), Fmt.Size(Of(x).Down + Of(x).Up)
        }).ToList(), null, "Nothing to show yet.");
    }
}

/// <summary>
/// Settings are read into the controls on Shown and written only by Save, except start-up and
/// install counting, which take effect as soon as their boxes change.
/// </summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// This is the per-user Run key read at sign-in; the value named "Uplink" under it is the only
    /// one this page reads or writes.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public override string Title => "Settings";

    // Static so they can be built while this object's fields are still being initialised.
    static CheckBox Check(string text) => new()
    {
        Content = text, Foreground = Kit.Fg, FontSize = 13, Margin = new(0, 0, 0, 10)
    };
    /// <summary>
    /// One narrow box serves every numeric field; Save does all range checking.
    /// </summary>
    static TextBox Box() => new() { Width = 64 };

    /// <summary>
    /// This is an instance method, unlike the builders around it, because it reads the four
    /// household check boxes; it is called from the constructor, after all field initialisers have
    /// run.
    /// </summary>
    WrapPanel HouseholdChecks()
    {
        var p = new WrapPanel { Margin = new(0, 0, 0, 4) };
        foreach (var c in new[] { _uses4K, _usesGaming, _usesCalls, _usesLarge })
            p.Children.Add(c);
        // This replaces the bottom-only margin that Check set and adds right-hand spacing, so the
        // boxes sit side by side in the wrap panel.
        foreach (var c in new[] { _uses4K, _usesGaming, _usesCalls, _usesLarge })
            c.Margin = new(0, 0, 22, 10);
        return p;
    }

    static TextBlock Note(string text)
    {
        var t = Kit.T(text, 12, Kit.Faint, wrap: true);
        t.Margin = new(0, 0, 0, 12);
        return t;
    }

    static TextBlock FreeNote()
    {
        var t = Kit.T("", 13, wrap: true);
        // The text is built from separate inlines so the site link can sit inside the sentence.
        t.Inlines.Add(new Run("Every feature, for as long as you use it: no trial, no licence key and no account. " +
            "More apps from the same maker are at "));
        t.Inlines.Add(Link("ralsatia.com", Store.SiteUrl));
        t.Inlines.Add(new Run("."));
        return t;
    }

    /// <summary>
    /// Clicking goes through the shell, so the system's default handler opens the URL. Failures are
    /// logged, not thrown, and the returned Process, if any, is disposed straight away because
    /// nothing here tracks it.
    /// </summary>
    static Hyperlink Link(string text, string url)
    {
        var l = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
        l.Foreground = Kit.Accent;
        l.RequestNavigate += (_, e) =>
        {
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
        };
        return l;
    }

    static TextBlock CountingNote()
    {
        var t = Kit.T("", 12, Kit.Faint, wrap: true);
        t.Inlines.Add(new Run("It sends only a random ID and the app version. Nothing about you, this PC or your connection. "));
        // This link is built the same way as Link, with its own fixed address, and behaves the
        // same when clicked.
        var link = new Hyperlink(new Run("Privacy policy")) { NavigateUri = new Uri("https://ralsatia.com/privacy") };
        link.Foreground = Kit.Accent;
        link.RequestNavigate += (_, e) =>
        {
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
        };
        t.Inlines.Add(link);
        return t;
    }

    /// <summary>A row of values with labels: "Download [ 500 ] Mbps   Upload [ 500 ] Mbps".</summary>
    static FrameworkElement Line(params object[] parts)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
        foreach (var part in parts)
        {
            // Every part must be either a control, used as is, or a string, turned into 13-point
            // text; any other type fails the string cast.
            var e = part as FrameworkElement ?? Kit.T((string)part, 13);
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new(0, 0, 8, 0);
            p.Children.Add(e);
        }
        return p;
    }

    readonly CheckBox _auto = Check("Test the speed automatically");
    readonly CheckBox _wait = Check("If this PC is busy on the network, wait up to 10 minutes " +
                                    "for a quiet moment before testing");
    readonly CheckBox _quick = Check("Between full tests, run a quick check every minute");
    readonly CheckBox _alerts = Check("Show a Windows notification when the internet drops, " +
                                      "comes back, or turns slow or unstable");
    readonly CheckBox _autostart = Check("Start Uplink in the notification area when I sign in");
    readonly CheckBox _counting = Check("Send an anonymous daily install count");

    readonly TextBox _planDown = Box(), _planUp = Box(), _interval = Box(),
                     _slow = Box(), _loss = Box(), _retention = Box(), _devices = Box();
    readonly CheckBox _uses4K = Check("4K video streaming"), _usesGaming = Check("Online gaming"),
                      _usesCalls = Check("Video calls"), _usesLarge = Check("Big downloads or backups");

    /// <summary>
    /// This status line sits beside the Save button; Save sets it to the good colour on success and
    /// to the bad colour with a message on a rejected field.
    /// </summary>
    readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, wrap: true);
    /// <summary>
    /// The table has two unlabelled columns, a label and its value, and the value column is three
    /// times wider.
    /// </summary>
    readonly Table _about = new(("", 1, false), ("", 3, false));
    readonly UpdatePanel _updates = new();
    /// <summary>
    /// This stays false until Shown has filled the boxes, so Save cannot write empty text back as
    /// settings.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// This works like UsagePage's timestamp and is reset in Shown.
    /// </summary>
    long _aboutAt;

    public SettingsPage()
    {
        var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        // Click fires only on user interaction, so Shown setting IsChecked from the registry does
        // not rewrite the Run value; the choice is applied at once, without Save.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        // Checked and Unchecked also fire when Shown changes IsChecked in code, which passes back
        // the value just read; like autostart, counting never goes through Save.
        _counting.Checked += (_, _) => Store.Client.SetInstallCountingEnabled(true);
        _counting.Unchecked += (_, _) => Store.Client.SetInstallCountingEnabled(false);
        _saved.VerticalAlignment = VerticalAlignment.Center;

        Content = Kit.Stack(14,
            Kit.Titled("Your internet plan", Kit.Stack(0,
                Line("Download", _planDown, "Mbps", "    Upload", _planUp, "Mbps"),
                Kit.T("The speeds your provider promises. Results are compared against these; " +
                      "leave at 0 to skip the comparison.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Your household", Kit.Stack(0,
                Line("Devices that use this connection, counting this PC:", _devices, "(0 = this PC only)"),
                Kit.T("What the household uses it for:", 13),
                HouseholdChecks(),
                Kit.T("Only used for the plan advice on the Trends page. Uplink measures this PC; " +
                      "this tells it about the phones, TVs and other computers it cannot see.",
                      12, Kit.Faint, wrap: true))),
            Kit.Titled("Speed tests", Kit.Stack(0,
                _auto,
                Line("Run a test every", _interval, "minutes"),
                _wait,
                Note("Each full test runs the line flat out for about 10 seconds, which moves real data: " +
                     "roughly 120 MB on a 100 Mbps line and 500 MB on a 400 Mbps line. " +
                     "Test less often if your plan has a data cap."),
                _quick,
                Note("A quick check is one 5 MB download, timed: about 300 MB an hour. It shows dips " +
                     "minute by minute but is too short to measure full speed."))),
            Kit.Titled("Alerts", Kit.Stack(0,
                _alerts,
                Line("Slow: two full tests, or five quick checks, in a row below", _slow,
                     "% of the plan's download speed"),
                Line("Unstable: more than", _loss, "% of test packets lost over 10 minutes"))),
            Kit.Titled("History", Kit.Stack(0,
                Line("Keep minute-by-minute connection readings for", _retention, "days"),
                Kit.T("Speed test results and the outage log are kept permanently. " +
                      "Hourly connection averages are kept for two years.",
                      12, Kit.Faint, wrap: true))),
            Kit.Row(14, [0.3, 2], save, _saved),
            Kit.Titled("Uplink is free", FreeNote()),
            Kit.Titled("Updates", _updates),
            Kit.Titled("Start-up", _autostart),
            Kit.Titled("Privacy", Kit.Stack(0, _counting, CountingNote())),
            Kit.Titled("About this installation", _about));
    }

    public override void Shown()
    {
        var s = App.Data.LoadSettings();
        // "0.##" drops trailing zeros: 500 shows as "500" and 37.5 as "37.5".
        _planDown.Text  = s.PlanDown.ToString("0.##");
        _planUp.Text    = s.PlanUp.ToString("0.##");
        _devices.Text  = s.HouseholdDevices.ToString();
        _uses4K.IsChecked = s.Uses4K; _usesGaming.IsChecked = s.UsesGaming;
        _usesCalls.IsChecked = s.UsesCalls; _usesLarge.IsChecked = s.UsesLargeFiles;
        _auto.IsChecked = s.AutoTest;
        _interval.Text  = s.TestIntervalMinutes.ToString();
        _wait.IsChecked = s.WaitWhenBusy;
        _quick.IsChecked = s.QuickCheck;
        _alerts.IsChecked = s.AlertsEnabled;
        _slow.Text      = s.SlowPct.ToString("0");
        _loss.Text      = s.LossAlertPct.ToString("0.#");
        _retention.Text = s.RetentionDays.ToString();
        // Autostart comes from the registry and counting from the store client, not from the saved
        // settings.
        _autostart.IsChecked = AutostartOn();
        _counting.IsChecked = Store.Client.IsInstallCountingEnabled;
        _updates.Refresh();
        _saved.Text = "";
        _loaded = true;
        // Zeroing the stamp makes the next Update rebuild the About table straight away.
        _aboutAt = 0;
    }

    void Save()
    {
        if (!_loaded) return;
        // Parse everything first; refuse to save half of it.
        var fields = new[]
        {
            (_planDown, 0, 100000), (_planUp, 0, 100000), (_interval, 15, 1440),
            (_slow, 10, 100), (_loss, 1, 100), (_retention, 30, 365), (_devices, 0, 50)
        };
        // v[i] holds the parsed value for fields[i], and the initialiser below reads it by index,
        // so the tuple order and those indices must change together.
        var v = new double[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            // Bounds are inclusive and parsing follows the current culture; for the interval "10"
            // fails (below 15) and "15" passes. The first bad field stops the loop, takes focus
            // and shows the allowed range, and nothing is saved.
            if (!double.TryParse(fields[i].Item1.Text.Trim(), out v[i]) ||
                v[i] < fields[i].Item2 || v[i] > fields[i].Item3)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{fields[i].Item1.Text}\" is not valid. " +
                              $"Enter a number from {fields[i].Item2:0} to {fields[i].Item3:0}.";
                fields[i].Item1.Focus();
                return;
            }
        }
        // The (int) casts truncate, so an interval of 30.9 minutes is stored as 30.
        App.Data.SaveSettings(new Uplink.Core.Settings
        {
            PlanDown = v[0], PlanUp = v[1], AutoTest = _auto.IsChecked == true,
            TestIntervalMinutes = (int)v[2], WaitWhenBusy = _wait.IsChecked == true,
            QuickCheck = _quick.IsChecked == true,
            AlertsEnabled = _alerts.IsChecked == true,
            SlowPct = v[3], LossAlertPct = v[4], RetentionDays = (int)v[5],
            HouseholdDevices = (int)v[6],
            Uses4K = _uses4K.IsChecked == true, UsesGaming = _usesGaming.IsChecked == true,
            UsesCalls = _usesCalls.IsChecked == true, UsesLargeFiles = _usesLarge.IsChecked == true,
        });
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved. The recorder picks the new values up within a minute.";
    }

    public override void Update(LiveData d)
    {
        // The table is rebuilt at most every 15 seconds because several of its rows run database
        // queries and read the file size.
        if (d.Now - _aboutAt < 15) return;
        _aboutAt = d.Now;
        var s = d.Snap;
        // The mode is described only when a snapshot exists and d.Recording is set; "service" is
        // the only Mode value singled out, and every other value gets the window-only text.
        string mode = d.Recording && s != null
            ? (s.Mode == "service" ? "Background service: records all the time, even when nobody is signed in"
                                 : "This window only: recording stops when Uplink is closed. Install with the setup program for round-the-clock recording.")
            : "Not recording";
        // "Today" starts at local midnight through Fmt.Unix, while the 30-day figures go back 30 ×
        // 86,400 seconds from Now. Quick-check data is estimated as the number of checks times
        // SpeedTest.QuickBytes. The colour callback dims column 0, the labels.
        _about.SetRows(new[]
        {
            new[] { "Version", Store.Version },
            new[] { "Recording", mode },
            new[] { "Network", s == null || s.Adapter == "" ? "–" : $"{s.Adapter}, router {s.Gateway}" },
            new[] { "Test server", d.LastTest is { } l ? $"{l.Server}, reached through {l.Asn}" : "–" },
            new[] { "Data used by full tests",
                    $"{Fmt.Size(App.Data.TestBytes(Fmt.Unix(DateTime.Today)))} today" +
                    $"  ·  {Fmt.Size(App.Data.TestBytes(d.Now - 30 * 86400))} in the last 30 days" },
            new[] { "Data used by quick checks",
                    $"{Fmt.Size(App.Data.QuickCount(Fmt.Unix(DateTime.Today)) * SpeedTest.QuickBytes)} today" +
                    $"  ·  {Fmt.Size(App.Data.QuickCount(d.Now - 30 * 86400) * SpeedTest.QuickBytes)} in the last 30 days" },
            new[] { "Data file", Paths.DbFile },
            new[] { "Data size", Fmt.Size(Db.FileSize()) },
        }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    // --- start-up registration ------------------------------------------------

    public static bool AutostartOn()
    {
        // The key is opened read-only; a missing key or a missing value both count as off.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Uplink") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so spaces in it survive, and --tray is added for launches at
            // sign-in. Turning it off deletes the value quietly if it is already gone, and
            // registry errors are logged, not thrown.
            if (on) key.SetValue("Uplink", $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue("Uplink", throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>
    /// Switch on start with Windows once, the first time an installed copy runs,
    /// and never again; the answer is remembered under the app's own registry key.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // Only an installed copy: nothing to record if this is run from a checkout.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Uplink")!;
            if (key.GetValue("AutostartSet") != null) return;    // asked once, already
            // The marker is written before autostart is switched on, so this runs at most once per
            // user even if SetAutostart only logs a failure, and a user who later turns autostart
            // off is not overridden.
            key.SetValue("AutostartSet", 1, RegistryValueKind.DWord);
            SetAutostart(true);
        }
        catch { /* offering start-up is not worth crashing over */ }
    }
}
