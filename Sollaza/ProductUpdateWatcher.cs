/*
 * Watches for updates to one installed product and raises ProductUpdateAvailable or
 * NoProductUpdatesAvailable. StartAsync starts a thread that schedules a one-shot timer from the
 * NextCheckTime saved in the registry, then blocks until Dispose signals the stop event. Each
 * timer firing checks connectivity, reads the RSS feeds through CheckForUpdates, and saves its
 * notify and next-check times before restarting the timer. CheckForUpdatesNow runs the same check
 * on the caller's thread. All schedule state sits in the registry under a subkey named from the
 * upgrade code.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Sollaza
{
	public class ProductUpdateWatcher : IDisposable
	{
		#region interop stuff to check connection status
		[Flags]
		private enum InternetConnectionState_e : int
		{
			INTERNET_CONNECTION_MODEM = 0x1,
			INTERNET_CONNECTION_LAN = 0x2,
			INTERNET_CONNECTION_PROXY = 0x4,
			INTERNET_RAS_INSTALLED = 0x10,
			INTERNET_CONNECTION_OFFLINE = 0x20,
			INTERNET_CONNECTION_CONFIGURED = 0x40
		}

		[DllImport("wininet.dll", CharSet = CharSet.Auto)]
		private static extern bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags, int dwReserved);
		#endregion


		/// <summary>
		/// Sets the key shared by every RegistrySettings call before any watcher reads or writes
		/// its schedule.
		/// </summary>
		static ProductUpdateWatcher()
		{
			RegistrySettings.BaseKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Sollaza\Common");
		}

		Thread _thread;
		EventWaitHandle _threadStopEvent;
		readonly Guid _productUpgradeCode;

		public ProductUpdateWatcher(string productUpgradeCode)
			: this(new Guid(productUpgradeCode))
		{
		}

		public ProductUpdateWatcher(Guid productUpgradeCode)
		{
			_productUpgradeCode = productUpgradeCode;
		}

    public event EventHandler<ProductUpdateEventArgs> ProductUpdateAvailable;

    public event EventHandler<EventArgs> NoProductUpdatesAvailable;

		/// <summary>
		/// Dispose stops the worker only after this has run; before that it does nothing.
		/// </summary>
		public void StartAsync()
		{
			_threadStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
			_thread = new Thread(DoWork);
			_thread.Start();
		}

		/// <summary>
		/// Setting the stop event lets DoWork's WaitOne return, which ends its using block and
		/// disposes the timer before Join completes.
		/// </summary>
		public void Dispose()
		{
			if (_thread != null)
			{
				_threadStopEvent.Set();
				_thread.Join();
				_threadStopEvent.Close();
				_thread = null;
			}
		}

		/// <summary>
		/// Runs synchronously and raises exactly one of the two events;
		/// NoInternetConnectionException and feed errors reach the caller.
		/// </summary>
		public void CheckForUpdatesNow()
		{
			var eventArgs = CheckForUpdates();
			if (eventArgs != null)
				SendNotification(eventArgs);
			else
      {
        var handler = NoProductUpdatesAvailable;
        if (handler != null)
          handler(this, new EventArgs());
      }
		}

		void SendNotification(ProductUpdateEventArgs eventArgs)
		{
			var handler = ProductUpdateAvailable;
			if (handler != null)
				handler(this, eventArgs);
		}

		/// <summary>
		/// Queries the paid feed first and the free feed second; the first feed with any item
		/// decides the result, and null means neither had one.
		/// </summary>
		ProductUpdateEventArgs CheckForUpdates()
		{
      if (!IsConnectedToInternet())
        throw new NoInternetConnectionException();

			// Null when no product with this upgrade code is installed: it has no update to report.
			var product = ProductInformation.FromUpgradeCode(_productUpgradeCode);
			if (product == null) return null;

      var urls = new[] {
        "https://feeds.vendor.example/products/paidupdates?msiUpgradeCode={0}&productVersion={1}&productLanguage={2}",
        "https://feeds.vendor.example/products/freeupdates?msiUpgradeCode={0}&productVersion={1}&productLanguage={2}"
      };

			for (int i = 0; i < urls.Length; ++i)
			{
        // Index 0 is the paid feed, so only the second feed marks an update as free.
        var isFree = i != 0;
				// The upgrade code is sent braced and upper-cased, with the installed version and
				// language read from Windows Installer.
				var feedUrl = string.Format(urls[i],
					product.UpgradeCode.ToString(@"B").ToUpper(),
					product.ProductVersion,
					product.ProductLanguage);

				var updateFeed = new XmlDocument();
        using (var feedReader = XmlReader.Create(feedUrl, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
          updateFeed.Load(feedReader);

        // get first entry
				var updateEntry = updateFeed.SelectSingleNode("/rss/channel/item");
				if (updateEntry != null)
				{
					var updateProductDisplayName = updateEntry.SelectSingleNode("title/text()").Value;
          return new ProductUpdateEventArgs(product.ProductName, product.ProductVersion, updateProductDisplayName, updateEntry.SelectSingleNode("link/text()").Value, isFree);
				}
			}

			return null;
		}

		/// <summary>
		/// Subkey under BaseKey: the braced upgrade code followed by \ProductUpdates, so each
		/// product keeps its own schedule.
		/// </summary>
		string SettingsQualifier { get { return string.Format(@"{0}\ProductUpdates", _productUpgradeCode.ToString("B")); } }

		void DoWork()
		{
			// With no saved value the default is DateTime.MinValue, so the first run checks after
			// one second.
			var nextCheckTime = RegistrySettings.GetValue(SettingsQualifier, "NextCheckTime", DateTime.MinValue);
			using (var updateTimer = new Timer())
			{
				updateTimer.Elapsed += updateTimer_Elapsed;
				// A check due 3 hours from now gives an interval of 3 hours in milliseconds; a
				// time already past gives 1 second.
				updateTimer.Interval = (DateTime.Now > nextCheckTime ? TimeSpan.FromSeconds(1.0) : nextCheckTime - DateTime.Now).TotalMilliseconds;
				// One-shot timer: each handler path either calls RestartTimer or stops further
				// checks.
				updateTimer.AutoReset = false;
				updateTimer.Start();

				// Keeps this thread and its timer alive; Elapsed fires on a thread-pool thread, so
				// the events are raised there.
				_threadStopEvent.WaitOne();
			}
		}

    /// <summary>
    /// Saving the next check time lets a later session resume the same schedule.
    /// </summary>
    void RestartTimer(Timer updateTimer, TimeSpan interval)
    {
      RegistrySettings.SetValue(SettingsQualifier, "NextCheckTime", DateTime.Now + interval);
      updateTimer.Interval = interval.TotalMilliseconds;
      updateTimer.Start();
    }

		void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
      // if not connected to the internet, try again in 23 hours
      if (!IsConnectedToInternet())
      {
        RestartTimer(sender as Timer, TimeSpan.FromHours(23.0));
        return;
      }

			try
			{
				var eventArgs = CheckForUpdates();
				if (eventArgs == null) // no updates available
				{
					RestartTimer(sender as Timer, TimeSpan.FromDays(7.0));
					return;
				}

				// The update's display name stands in for its version when deciding whether this
				// update was already reported.
				var lastNotifiedProductDisplayName = RegistrySettings.GetValue(SettingsQualifier, "LastFoundVersion", "");
        if (eventArgs.UpdateProductDisplayName == lastNotifiedProductDisplayName)
        {
          // don't notify until our notify time passes
          if (DateTime.Now >= RegistrySettings.GetValue(SettingsQualifier, "NextNotifyTime", DateTime.MinValue))
          {
            SendNotification(eventArgs);

            // prevent further notifications this session
            RegistrySettings.SetValue(SettingsQualifier, "NextNotifyTime", DateTime.MaxValue);
          }

          // no more checking flagged by above return-exit
          return;
				}

				// A newly seen update is reported at once, remembered, and reported again no
				// sooner than 14 days later; the next check is in 7 days.
				SendNotification(eventArgs);

				RegistrySettings.SetValue(SettingsQualifier, "LastFoundVersion", eventArgs.UpdateProductDisplayName);
				RegistrySettings.SetValue(SettingsQualifier, "NextNotifyTime", DateTime.Now + TimeSpan.FromDays(14.0));
        
				RestartTimer(sender as Timer, TimeSpan.FromDays(7.0));
			}
			catch
			{
				RestartTimer(sender as Timer, TimeSpan.FromDays(7.0));
			}
		}

		static bool IsConnectedToInternet()
		{
			// Only the return value is used; the connection-type flags are ignored.
			var stateFlags = new InternetConnectionState_e();
			return InternetGetConnectedState(ref stateFlags, 0);
		}
	}
}
