/*
 * Lets the user check for a newer version and install it, keeping the result in
 * Store.PendingUpdate. Check asks Store.Client, saves any installable update there and shows it
 * through Refresh. Install downloads that update with progress, starts the installer with
 * elevation and then quits the app. Both run through Busy, which lets only one of them run at a
 * time and turns any uncaught error into a message.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Mint.Client;
using Uplink.Core;

namespace Uplink.Ui;

// One place in the app that checks for, and installs, an update.
public sealed class UpdatePanel : StackPanel
{
	private readonly TextBlock _text = Kit.T("", 13, wrap: true);
	private readonly Button _check = Btn("Check for updates");
	private readonly Button _install = Btn("Download and install");
	private bool _busy;

	private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

	public UpdatePanel()
	{
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
		buttons.Children.Add(_check);
		buttons.Children.Add(_install);
		Children.Add(_text);
		Children.Add(buttons);
		_install.Visibility = Visibility.Collapsed;
		_check.Click += async (_, _) => await Check();
		_install.Click += async (_, _) => await Install();
		_text.Text = $"You have version {Store.Version}.";
	}

	/// <summary>
	/// Leaves the text unchanged when nothing is pending. The size is in bytes, so 52428800 shows
	/// as 50.0 MB; TrimEnd drops the trailing line break when the notes are empty.
	/// </summary>
	public void Refresh()
	{
		var u = Store.PendingUpdate;
		if (u == null)
			return;
		_text.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Store.Version}.\n{u.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task Check() => Busy(async () =>
	{
		// The old update is cleared first, so if the check fails the install button stays hidden
		// and an earlier result cannot be installed.
		_install.Visibility = Visibility.Collapsed;
		Store.PendingUpdate = null;
		try
		{
			var result = await Store.Client.CheckForUpdateAsync();
			Store.PendingUpdate = result.Update;
			// An available version without an installable update only gets a pointer to the
			// product page.
			if (result.Update != null)
				Refresh();
			else if (result.UpdateAvailable)
				_text.Text = $"Version {result.LatestVersion} is out. Download it from {Store.ProductUrl}.";
			else
				_text.Text = $"You have the latest version ({Store.Version}).";
		}
		catch (UpdateVerificationException ex)
		{ _text.Text = ex.Message; }
		catch (MintUnreachableException)
		{ _text.Text = "The update server could not be reached."; }
	});

	private Task Install() => Busy(async () =>
	{
		var u = Store.PendingUpdate;
		if (u == null)
			return;
		try
		{
			// Progress runs its callback on the UI thread that created it, and p is a fraction, so
			// 0.42 shows as 42%.
			var progress = new Progress<double>(p => _text.Text = $"Downloading version {u.Version}… {p * 100:0}%");
			var path = await Store.Client.DownloadUpdateAsync(u, progress);
			_text.Text = "Verified. Windows will ask for permission to install it.";
			Store.Client.LaunchInstaller(path, u, "/SILENT /SUPPRESSMSGBOXES /NORESTART", elevated: true);
			// The app only quits when the installer started without throwing.
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException ex)
		{ _text.Text = ex.Message; }
		catch (MintUnreachableException)
		{ _text.Text = "The update could not be downloaded. Nothing was installed."; }
		catch (Win32Exception)
		{ _text.Text = "The installer was not allowed to start. Nothing was installed."; }
	});

	private async Task Busy(Func<Task> action)
	{
		// A second click while a check or install is still running is ignored; finally clears the
		// flag even when the action throws.
		if (_busy)
			return;
		_busy = true;
		try
		{ await action(); }
		catch (Exception ex)
		{
			Log.Write("Update: " + ex);
			_text.Text = "Something went wrong: " + ex.Message;
		}
		finally
		{ _busy = false; }
	}
}
