/*
 * Builds the app's shared look from code: frozen colour brushes plus small factories that return
 * preset WPF text, card, stack, row, dot and pill elements which pages nest inside each other.
 * Stat, Meter and Table are controls that build their parts once and then change them through Set
 * or SetRows when new values arrive. Row and Stack overwrite or add to the margins of the elements
 * passed in, so each element should go through them once. Pills needs a style resource named
 * "Pill" in the application resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Mint.Client;
using Uplink.Core;
using HVA = System.Windows.HorizontalAlignment;

namespace Uplink.Ui;

public static class Kit
{
	public static readonly SolidColorBrush Bg = B("#0D1417");
	public static readonly SolidColorBrush Side = B("#101A1E");
	public static readonly SolidColorBrush Panel = B("#152126");
	public static readonly SolidColorBrush Panel2 = B("#1D2C32");
	public static readonly SolidColorBrush Line = B("#243840");
	public static readonly SolidColorBrush Fg = B("#E7EFF1");
	public static readonly SolidColorBrush Dim = B("#8AA0A8");
	public static readonly SolidColorBrush Faint = B("#5D737B");
	public static readonly SolidColorBrush Accent = B("#3B9EFF");
	public static readonly SolidColorBrush Good = B("#3CCB7F");
	public static readonly SolidColorBrush Watch = B("#F0B429");
	public static readonly SolidColorBrush Bad = B("#EF5B5B");
	public static readonly SolidColorBrush Purple = B("#A78BFA");
	public static readonly SolidColorBrush Orange = B("#FF9F5A");
	public static readonly SolidColorBrush Grey = B("#6B8088");
	public static readonly SolidColorBrush DownColor = Accent;
	public static readonly SolidColorBrush UpColor = Purple;

	public static SolidColorBrush B(string hex)
	{
		// Parses a "#RRGGBB" string into a colour; Freeze makes the brush read-only, so one static
		// instance can be shared by every element and thread.
		var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
		b.Freeze();
		return b;
	}

	public static SolidColorBrush Alpha(SolidColorBrush b, byte a)
	{
		var c = b.Color;
		// Keeps the red, green and blue of the source brush and only swaps the alpha, so
		// Alpha(Accent, 128) is Accent at about half opacity.
		var brushWithAlpha = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
		brushWithAlpha.Freeze();
		return brushWithAlpha;
	}

	// Speed against your plan: most of it is good, some is a warning, less is bad.
	public static Brush VsPlan(double value, double plan)
	{
		// A plan of zero or less has nothing to compare against, so the plain text colour is
		// returned. With plan 100, a value of 85 gives Good, 60 gives Watch and 30 gives Bad.
		if (plan <= 0)
			return Fg;
		if (value >= plan * 0.8)
			return Good;
		if (value >= plan * 0.5)
			return Watch;
		return Bad;
	}

	// Lets a page open another one.
	public static Action<string>? Navigate;

	/// <summary>
	/// Text that does not wrap is cut with an ellipsis instead; wrapping text is never trimmed.
	/// </summary>
	public static TextBlock T(string text, double size = 13, Brush? fg = null, bool bold = false, bool wrap = false)
	{
		return new TextBlock
		{
			Text = text,
			FontSize = size,
			Foreground = fg ?? Fg,
			FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
			TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
			TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
		};
	}

	/// <summary>
	/// The 10 unit bottom margin separates the upper-case caption from the body that Titled places
	/// under it.
	/// </summary>
	public static TextBlock Caption(string text) => new TextBlock
	{
		Text = text.ToUpperInvariant(),
		FontSize = 11,
		Foreground = Dim,
		FontWeight = FontWeights.SemiBold,
		Margin = new Thickness(0, 0, 0, 10),
	};

	public static Border Card(UIElement child, double pad = 16)
	{
		return new Border
		{
			Background = Panel,
			BorderBrush = Line,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(pad),
			Child = child,
		};
	}

	public static Border Titled(string title, UIElement body)
	{
		var s = new StackPanel();
		s.Children.Add(Caption(title));
		s.Children.Add(body);
		return Card(s);
	}

	/// <summary>
	/// Each child after the first gets gap added to its existing top margin, so Stack(8, a, b)
	/// pushes b down by 8; children that are not FrameworkElements get no gap.
	/// </summary>
	public static StackPanel Stack(double gap, params UIElement[] kids)
	{
		var s = new StackPanel();
		for (var i = 0; i < kids.Length; i++)
		{
			if (i > 0 && kids[i] is FrameworkElement f)
				f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
			s.Children.Add(kids[i]);
		}
		return s;
	}

	// Side by side cards with an even gap between them.
	public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
	{
		var g = new Grid();
		for (var i = 0; i < kids.Length; i++)
		{
			// When weights is given it needs an entry for every child, or indexing throws; without
			// it all columns share the width equally.
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights != null ? weights[i] : 1, GridUnitType.Star) });
			// The margin is replaced, not added to: inner edges get half the gap each, so
			// neighbours sit exactly gap apart. With three children and gap 14 the margins are
			// (0,0,7,0), (7,0,7,0) and (7,0,0,0).
			if (kids[i] is FrameworkElement f)
				f.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
			Grid.SetColumn(kids[i], i);
			g.Children.Add(kids[i]);
		}
		return g;
	}

	public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

	// A row of equal stat tiles.
	public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => Card(s)).ToArray());

	public static Ellipse Dot(Brush fill, double size = 10)
	{
		var e = new Ellipse { Width = size, Height = size };
		e.Fill = fill;
		e.VerticalAlignment = VerticalAlignment.Center;
		return e;
	}

	// A row of time range pills, one of them checked at a time.
	public static StackPanel Pills((string, int)[] options, int initial, Action<int> pick)
	{
		var group = new StackPanel { Orientation = Orientation.Horizontal };
		// A new random group name keeps each pill row its own radio group, so checking a pill here
		// never unchecks pills in another row.
		var name = Guid.NewGuid().ToString();
		foreach (var (label, value) in options)
		{
			var b = new RadioButton
			{
				Content = label,
				Style = (Style)Application.Current.FindResource("Pill"),
				GroupName = name,
				IsChecked = value == initial,
			};
			// The handler is attached after IsChecked is set, so the initially checked pill does
			// not call pick; only later user choices do.
			b.Checked += (_, _) => pick(value);
			group.Children.Add(b);
		}
		return group;
	}
}

// A label over a large value, with an optional line below it.
public sealed class Stat : StackPanel
{
	private readonly TextBlock _value;
	private readonly TextBlock _sub;

	/// <summary>
	/// The value shows a dash until Set is first called, and the sub line stays collapsed until Set
	/// gives it text.
	/// </summary>
	public Stat(string label, double size = 24)
	{
		Children.Add(Kit.T(label, 12, Kit.Dim));
		Children.Add(_value = Kit.T("–", size, bold: true));
		Children.Add(_sub = Kit.T("", 12, Kit.Dim));
		_sub.Visibility = Visibility.Collapsed;
	}

	public void Set(string value, string? sub = null, Brush? color = null)
	{
		_value.Text = value;
		_value.Foreground = color ?? Kit.Fg;
		_sub.Text = sub ?? "";
		// A null or empty sub hides the line, and a null color puts the value back to the default
		// text colour.
		_sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
	}
}

// Horizontal bar, the score and stability meters use these.
public sealed class Meter : Border
{
	private double _pct;
	/// <summary>
	/// Left alignment makes the fill grow from the left edge as Apply sets its width.
	/// </summary>
	private readonly Border _fill = new() { HorizontalAlignment = HVA.Left, CornerRadius = new CornerRadius(4) };

	public Meter(double height = 8)
	{
		Height = height;
		Background = Kit.Panel2;
		CornerRadius = new CornerRadius(4);
		Child = _fill;
		_fill.Background = Kit.Accent;
		// ActualWidth is zero before layout, so the fill width is worked out again on every
		// resize; without this a value set before the meter is shown would stay at zero width.
		SizeChanged += (_, _) => Apply();
	}

	public void Set(double pct, Brush? color = null)
	{
		// NaN becomes 0 and other values are held to 0 to 100, so 150 shows as full and -5 as
		// empty.
		_pct = double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);
		_fill.Background = color ?? Kit.Accent;
		Apply();
	}

	/// <summary>
	/// With an ActualWidth of 200 and a percentage of 35 the fill is 70 wide.
	/// </summary>
	private void Apply() => _fill.Width = Math.Max(0, ActualWidth * _pct / 100);
}

// ---------------------------------------------------------------------------
// A simple table with a header row above the rows.
// ---------------------------------------------------------------------------
public sealed class Table : Grid
{
	/// <summary>
	/// Each column holds its header text, its star width and whether its cells are right-aligned.
	/// </summary>
	private readonly (string Name, double Weight, bool Right)[] _cols;

	public Table(params (string, double, bool)[] cols)
	{
		_cols = cols;
		foreach (var c in cols)
			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Item2, GridUnitType.Star) });
		SetRows(Array.Empty<string[]>());
	}

	public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.")
	{
		// Every call throws away all cells and rebuilds the grid. Row 0 is always reserved for the
		// header, even when every column name is empty and no header is drawn.
		Children.Clear();
		RowDefinitions.Clear();
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		if (_cols.Any(c => c.Name != ""))
		{
			for (var i = 0; i < _cols.Length; i++)
				Add(Kit.T(_cols[i].Name, 11.5, Kit.Dim, bold: true), 0, i, top: 0, bottom: 8);
			// The rule sits in row 0, spans all columns and is pinned to the bottom, so it draws a
			// line under the header text.
			var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
			SetColumnSpan(rule, _cols.Length);
			Children.Add(rule);
		}

		// With no rows the empty message takes row 1 across all columns in place of data.
		if (rows.Count == 0)
		{
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var t = Kit.T(empty, 12.5, Kit.Faint);
			t.Margin = new Thickness(0, 10, 0, 4);
			SetRow(t, 1);
			SetColumnSpan(t, _cols.Length);
			Children.Add(t);
			return;
		}

		for (var r = 0; r < rows.Count; r++)
		{
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			// Cells past the column count are dropped, and a short row leaves its last columns
			// blank.
			for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
			{
				// The color callback gets the zero-based data row and the column; when it is
				// missing or returns null, the first column uses the main text colour and the rest
				// are dimmed.
				var brush = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
				// Data rows start at grid row 1 because row 0 holds the header.
				Add(Kit.T(rows[r][c], 12.5, brush), r + 1, c, top: 7, bottom: 0);
			}
		}
	}

	private void Add(TextBlock t, int row, int col, double top, double bottom)
	{
		// Every column except the first gets an 8 unit left gap from its neighbour.
		t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
		t.HorizontalAlignment = _cols[col].Right ? HVA.Right : HVA.Left;
		SetRow(t, row);
		SetColumn(t, col);
		Children.Add(t);
	}
}
