/*
 * Shows one page at a time beside a side column of entries, one entry per page. Choose highlights
 * the chosen entry, swaps the page into the scroll view, calls Shown, then replays the last
 * LiveData so the page fills at once. Update stores each reading and passes it only to the page on
 * show. Closing hides the window unless Quitting is set, and Open brings it back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Uplink.Ui;

namespace Uplink;

/// <summary>
/// The seven pages, one at a time, chosen in a side column. Closing the window leaves Uplink
/// recording in the notification area; Quit ends it.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The order sets the side column's order, and the first page is the one shown at start.
    /// </summary>
    private readonly PageBase[] _pages =
        [new OverviewPage(), new SpeedPage(), new ConnectionPage(), new TrendsPage(), new UsagePage(), new SettingsPage(), new LicencePage()];
    private readonly Dictionary<PageBase, Border> _entries = [];
    private readonly ScrollViewer _view = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(24, 20, 24, 24) };
    /// <summary>
    /// Set by Choose at the end of the constructor, so it is never null when Update runs.
    /// </summary>
    private PageBase _page = null!;
    /// <summary>
    /// Kept so that a page chosen later gets the newest reading straight away, without waiting for
    /// the next update.
    /// </summary>
    private LiveData? _latest;
    /// <summary>
    /// While false, closing is cancelled and the window is only hidden.
    /// </summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = "Uplink";
        Width = 1180;
        Height = 820;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kit.Bg;
        Foreground = Kit.Fg;

        var list = new StackPanel { Margin = new(10, 18, 10, 0) };
        var name = Kit.T("Uplink", 20, bold: true);
        name.Margin = new(12, 0, 0, 18);
        list.Children.Add(name);
        foreach (var page in _pages)
        {
            var entry = new Border
            {
                Padding = new(12, 9, 12, 9), CornerRadius = new(8), Margin = new(0, 0, 0, 2),
                Cursor = Cursors.Hand, Background = Brushes.Transparent, Child = Kit.T(page.Title, 13.5),
            };
            entry.MouseLeftButtonUp += (_, _) => Choose(page);
            _entries[page] = entry;
            list.Children.Add(entry);
        }
        var quit = new Button { Content = "Quit Uplink", Margin = new(20) };
        quit.Click += (_, _) => App.Quit();
        var side = new DockPanel { Background = Kit.Side, Width = 200 };
        // The quit button is docked at the bottom and added before the list, so the list, as the
        // last child, fills the remaining height.
        DockPanel.SetDock(quit, Dock.Bottom);
        side.Children.Add(quit);
        side.Children.Add(list);

        var root = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);
        root.Children.Add(_view);
        Content = root;

        // Lets pages switch to another page by title. First throws if no page has that title.
        Kit.Navigate = title => Choose(_pages.First(p => p.Title == title));
        Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;
            Hide();
        };
        Choose(_pages[0]);
    }

    private void Choose(PageBase page)
    {
        _page = page;
        foreach (var (p, entry) in _entries)
        {
            entry.Background = p == page ? Kit.Panel2 : Brushes.Transparent;
            ((TextBlock)entry.Child).Foreground = p == page ? Kit.Fg : Kit.Dim;
        }
        _view.Content = page;
        _view.ScrollToTop();
        page.Shown();
        // Before the first reading arrives, there is nothing to replay.
        if (_latest is not null) page.Update(_latest);
    }

    /// <summary>The latest readings, for the page being shown.</summary>
    public void Update(LiveData d)
    {
        _latest = d;
        // Pages that are not shown get nothing here. They catch up through _latest when they are
        // chosen.
        _page.Update(d);
    }

    public void Open()
    {
        Show();
        // Show alone does not restore a minimized window, so its state is reset before activating.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
