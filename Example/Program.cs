/*
 * Runs one update check for the product named by the first argument and prints the outcome through
 * two event handlers, or a message when the check throws NoInternetConnectionException.
 */
using System;
using Sollaza;

namespace Example
{
	/// <summary>
	/// The embedding program's part: Example.exe {upgrade-code} checks once for an update.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// With no arguments, args[0] throws IndexOutOfRangeException before any check runs.
			var watcher = new ProductUpdateWatcher(args[0]);
			watcher.ProductUpdateAvailable += (sender, e) =>
				Console.WriteLine("Update for {0} {1}: {2} at {3}{4}", e.CurrentProductDisplayName, e.CurrentVersion, e.UpdateProductDisplayName, e.UpdateUrl, e.IsFree ? " (free)" : "");
			watcher.NoProductUpdatesAvailable += (sender, e) => Console.WriteLine("No update available.");
			try
			{
				watcher.CheckForUpdatesNow();
			}
			catch (NoInternetConnectionException)
			{
				Console.WriteLine("No internet connection.");
			}
		}
	}
}
