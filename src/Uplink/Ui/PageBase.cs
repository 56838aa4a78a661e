using Uplink.Core;

namespace Uplink.Ui;

// The data one pass of the store gives the pages.
public sealed class LiveData
{
	public Snapshot Snap = null!;
	public SeriesData Recent = new();
	public Settings Cfg = new();
	public TestRow? LastTest;
	public TestRow? LastAttempt;
	public TestLive? Test;
	public bool Recording;
	public long Now;
	/// <summary>
	/// A test counts as running only while its phase is non-empty and its last report is less than
	/// 10 behind Now.
	/// </summary>
	public bool Testing => Test is { Phase.Length: > 0 } && Now - Test.Ts < 10;
}

// A page redraws itself when fresh data arrives.
public abstract class PageBase : System.Windows.Controls.UserControl
{
	public abstract string Title { get; }
	public virtual void Update(LiveData d) { }
	// Called when the page is shown.
	public virtual void Shown() { }
}
