/*
 * Settings page for the licence. It shows the current licence state, lets the user activate a key,
 * re-check or deactivate this PC, and check for and install updates. The constructor builds the
 * layout and wires every button to an async handler that runs inside Busy, so only one action runs
 * at a time and any uncaught exception becomes a note. Handlers pass the client's new status to
 * Licensing.Set, which raises Changed. Render is subscribed to Changed and redraws from
 * Licensing.Status. A found update is kept in Licensing.PendingUpdate, so it can be shown again
 * whenever the page is shown.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Mint.Client;
using Uplink.Core;

namespace Uplink.Ui;

public sealed class LicencePage : PageBase
{
    private readonly TextBlock _state = Kit.T("", 24, null, true);
    private readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// _note holds the outcome of the last action. It is written by Say and cleared each time the
    /// page is shown.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

    /// <summary>
    /// Typed keys are upper-cased as they are entered.
    /// </summary>
    private readonly System.Windows.Controls.TextBox _key = new()
    {
        Width = 330,
        Margin = new(0, 0, 10, 0),
        TextAlignment = System.Windows.TextAlignment.Left,
        CharacterCasing = System.Windows.Controls.CharacterCasing.Upper,
    };

    private readonly System.Windows.Controls.Button _activate = Btn("Activate");
    private readonly System.Windows.Controls.Button _buy = Btn("Buy a licence");
    /// <summary>
    /// Render shows _keyPanel when the status carries no licence and _ownerPanel when it does,
    /// never both at once.
    /// </summary>
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;
    private readonly System.Windows.Controls.Button _check = Btn("Check licence now");
    private readonly System.Windows.Controls.Button _deactivate = Btn("Deactivate this PC");
    private readonly System.Windows.Controls.Button _manage = Btn("Manage licence online");

    private readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    private readonly System.Windows.Controls.Button _updateCheck = Btn("Check for updates");
    private readonly System.Windows.Controls.Button _install = Btn("Download and install");

    /// <summary>
    /// While _busy is true, further button presses and Enter in the key box are ignored. The check
    /// needs no lock because the handlers start on the UI thread.
    /// </summary>
    private bool _busy;

    public LicencePage()
    {
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.",
                13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0,
            Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box activates, the same as clicking Activate.
        _key.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                await Activate();
            }
        };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        Table table = new(
            ("", 2.2, false),
            ("Free", .8, false),
            ("Licensed", .8, false));
        // The colour callback uses the column index. Column 2 (Licensed) is coloured good, column
        // 0 uses the foreground colour and column 1 is dim. The last argument is the text shown
        // when there are no rows.
        table.SetRows(
            [
                ["Live connection monitoring, outage log and data usage", "Yes", "Yes"],
                ["Scheduled and on-demand speed tests, with the last 24 hours of results", "Yes", "Yes"],
                ["Speed-test history for 7 days, 30 days, 90 days and 1 year", "Trial only", "Yes"],
                ["Trends by hour of day, weekday and day", "Trial only", "Yes"],
                ["Export of speed tests to CSV", "Trial only", "Yes"],
                ["Windows notifications for drops, slow results and packet loss", "Trial only", "Yes"],
            ],
            (_, c) => c switch
            {
                2 => Kit.Good,
                0 => Kit.Fg,
                _ => Kit.Dim,
            },
            "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes",
                Kit.Stack(12,
                    table,
                    Kit.T("A licence is a one-time purchase for one PC and covers every version released in the "
                        + "following 12 months. The version you have keeps working after that. Uplink keeps "
                        + "testing and recording whether or not it is licensed, so nothing is lost while you "
                        + "decide.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates",
                Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = "You have version " + Licensing.Version + ".";
        // The install button stays hidden until ShowPendingUpdate finds an update.
        _install.Visibility = System.Windows.Visibility.Collapsed;

        // Any Licensing.Set, from this page or elsewhere, redraws the page.
        Licensing.Changed += Render;
        Render();
    }

    public override string Title => "Licence";

    /// <summary>
    /// Shown drops the previous action's note before re-rendering. It also shows an update that is
    /// already pending.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private static System.Windows.Controls.Button Btn(string text) => new() { Content = text, Margin = new(0, 0, 10, 0) };

    /// <summary>
    /// Line builds a horizontal row and centres each FrameworkElement vertically, so buttons and
    /// the text box line up.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        StackPanel p = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (UIElement child in kids)
        {
            if (child is FrameworkElement fe)
            {
                fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }

            p.Children.Add(child);
        }

        return p;
    }

    private void Render()
    {
        // Reading Status may trigger a Reload if the cached status is 60 or more units old.
        LicenceStatus s = Licensing.Status;

        _state.Text = Licensing.ShortLabel(s);
        // Licensed is shown in the good colour. Other states that can still run, such as a trial,
        // use the accent colour, and the rest use the watch colour.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : (s.CanRun ? Kit.Accent : Kit.Watch);

        // The two trial states get fixed text explaining what stays available. All other states
        // show the client's own message.
        _message.Text = s.State switch
        {
            LicenceState.InTrial => "Everything is unlocked during the trial. After it ends, live monitoring and "
                + "speed tests carry on, and trends, longer history, CSV export and alerts wait for a licence.",
            LicenceState.TrialExpired => "The trial has ended. Live monitoring and speed tests still work. Enter a "
                + "licence key to bring back trends, longer history, CSV export and alerts.",
            _ => s.Message,
        };

        List<string> lines = [];
        LicenceInfo? l = s.Licence;
        if (l != null)
        {
            lines.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means the licence needs no server contact at all.
            lines.Add(l.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks "
                  + "by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }

        if (s.LicenceFileRejected)
        {
            lines.Add("A licence file on this PC was not genuine and was ignored.");
        }

        // The detail lines are joined into one paragraph, and the block is hidden when there are
        // none.
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // The panel choice depends on whether licence info is present, not on State. A status that
        // carries a licence therefore shows the owner buttons whatever its state.
        bool licenced = s.Licence != null;
        _keyPanel.Visibility = licenced ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _ownerPanel.Visibility = licenced ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Visibility is re-derived here because Render can run after Say has changed the note
        // text.
        _note.Visibility = _note.Text == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        // Empty text hides the note. When problem is true it is coloured bad, otherwise good.
        _note.Visibility = text == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private static void Open(string url)
    {
        try
        {
            // Shell execute hands the URL to the system's default handler. The returned Process,
            // which may be null, is not needed and is disposed at once. Failures are only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Open link: " + ex.Message);
        }
    }

    /// <summary>
    /// A call made while another action is running returns at once and is dropped, not queued. The
    /// flag is cleared in finally, so a throwing action does not lock the page.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user sees only its message.
            Log.Write("Licence action: " + ex);
            Say("Something went wrong: " + ex.Message, true);
        }
        finally
        {
            _busy = false;
        }
    }

    private Task Activate() => Busy(async () =>
    {
        // Surrounding whitespace is trimmed, so a key that is all spaces counts as empty.
        string? key = _key.Text.Trim();
        if (key == "")
        {
            Say("Enter your licence key first.", true);
            return;
        }

        // The old note is cleared before the server call, so a stale result is not shown while
        // waiting.
        Say("");
        ActivationResult r = await Licensing.Client.ActivateAsync(key);
        if (r.Success)
        {
            // The key box is cleared only on success, so a mistyped key stays there to correct.
            _key.Clear();
        }

        // The returned status is applied even when activation fails, so the page reflects whatever
        // the server reported.
        Licensing.Set(r.Status);
        Say(r.Success ? "Activated. Thank you." : r.Message, !r.Success);
    });

    private Task Check() => Busy(async () =>
    {
        CheckResult r = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(r.Status);
        // Any outcome not listed here leaves the note unchanged.
        switch (r.Outcome)
        {
            case CheckOutcome.Confirmed:
                Say("Confirmed with the licence server just now.");
                break;
            case CheckOutcome.Unreachable:
                Say("The licence server could not be reached, so nothing changed.", true);
                break;
            case CheckOutcome.Ended:
                Say(r.Status.Message, true);
                break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The confirmation dialog runs inside Busy, so other actions are ignored while it is open.
        if (System.Windows.MessageBox.Show(Window.GetWindow(this)!, "Deactivate this PC so the licence can be used on another one?",
                "Uplink", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
        {
            return;
        }

        bool done = await Licensing.Client.DeactivateAsync();
        // Reload fetches a fresh status but does not raise Changed. Set then republishes that
        // status so Render and other listeners update. Status returns the value just loaded
        // because Reload reset the cache time.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.", !done);
    });

    private void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } u)
        {
            return;
        }

        // Size is in bytes and is divided by 1048576 to give MB, so 52428800 shows as "50.0 MB".
        // TrimEnd removes the trailing newline when Notes is empty.
        _updateText.Text = ($"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have "
            + Licensing.Version + ".\n" + u.Notes).TrimEnd();
        _install.Visibility = System.Windows.Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // Any earlier offer is withdrawn first, so a failed or negative check leaves no stale
        // install button.
        _install.Visibility = System.Windows.Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            UpdateCheck check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update is not null)
            {
                ShowPendingUpdate();
            }
            else if (!check.Entitled)
            {
                // This case covers a newer version existing that the licence's update period does
                // not include.
                _updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has "
                    + $"ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            }
            else
            {
                _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
            }
        }
        catch (UpdateVerificationException ex)
        {
            _updateText.Text = ex.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update server could not be reached.";
        }
    });

    private Task Install() => Busy(async () =>
    {
        UpdateInfo? update = Licensing.PendingUpdate;
        // Without a pending update the install does nothing. The button is only visible when one
        // exists.
        if (update is null)
        {
            return;
        }

        try
        {
            // Progress created on the UI thread reports back on it, so the text can be set
            // directly. A value of 0.42 shows as "42%".
            Progress<double> p = new(v => _updateText.Text =
                $"Downloading version {update.Version}… {v * 100:0}%");
            string installer = await Licensing.Client.DownloadUpdateAsync(update, p);

            _updateText.Text = "Verified. Windows will ask for permission to install it.";
            Licensing.Client.LaunchInstaller(installer, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", true);

            // The app quits right after the installer is launched.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex)
        {
            _updateText.Text = ex.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _updateText.Text = "The installer was not allowed to start. Nothing was installed.";
        }
    });
}
