using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ZalveRex.Services;

/// <summary>
/// One running app per API address: a second launch pointed at the same
/// API asks the open one to come forward and then stops. A different
/// address gets its own name, so it may run alongside.
/// </summary>
public static class SingleInstance
{
	private static Mutex? _mutex;
	private static EventWaitHandle? _show;

	/// <summary>True when this process should carry on as the running app.</summary>
	public static bool Claim(string api)
	{
		string key = Key(api);
		// The show event and mutex share the key, so only copies using the same API address signal
		// each other.
		_show = new EventWaitHandle(false, EventResetMode.AutoReset,
			$@"Local\ZalveRex-{key}-show");
		_mutex = new Mutex(false, $@"Local\ZalveRex-{key}");

		bool first;
		try
		{
			// Wait briefly so an instance that is closing can let go first.
			first = _mutex.WaitOne(TimeSpan.FromSeconds(3));
		}
		catch (AbandonedMutexException)
		{
			// The previous owner died without releasing: the mutex is ours now.
			first = true;
		}

		if (!first)
		{
			// Already running: ask it to the front instead of opening a
			// second copy.
			_show.Set();
			_mutex.Dispose();
			_mutex = null;
			return false;
		}

		// Background thread, so a blocked WaitOne never keeps the process alive at exit.
		new Thread(Listen) { IsBackground = true, Name = "ZalveRex single instance" }.Start();
		return true;
	}

	/// <summary>Let go of the mutex on a clean exit.</summary>
	public static void Release()
	{
		// ReleaseMutex must run on the thread that called Claim, or it throws.
		try { _mutex?.ReleaseMutex(); }
		catch (ApplicationException) { /* never acquired */ }
		_mutex?.Dispose();
		_mutex = null;
	}

	private static void Listen()
	{
		while (true)
		{
			var show = _show;
			if (show is null) return;
			show.WaitOne();
			// Windows may only be touched on the UI thread, hence the dispatcher.
			Application.Current?.Dispatcher.BeginInvoke(BringForward);
		}
	}

	private static void BringForward()
	{
		var app = Application.Current;
		if (app is null) return;

		// The main window comes forward first, then the last visible
		// window - a dialog, say - on top of it.
		var open = app.Windows.OfType<Window>().Where(w => w.IsVisible).ToList();
		if (open.Count == 0) return;

		var main = app.MainWindow;
		if (main is not null && main.IsVisible) WindowFront.Bring(main);
		WindowFront.Bring(open[^1]);
	}

	/// <summary>
	/// A short object name for the API address. The same address must
	/// produce the same name however it is written, so it is hashed.
	/// </summary>
	private static string Key(string api)
	{
		if (string.IsNullOrWhiteSpace(api)) return "main";
		byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
			api.Trim().TrimEnd('/').ToLowerInvariant()));
		// Only the first 8 of 32 hash bytes are kept: 16 hex characters.
		return Convert.ToHexString(hash, 0, 8);
	}
}
