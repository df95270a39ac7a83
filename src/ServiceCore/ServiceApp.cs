/*
 * Hosts a management channel behind a service host and runs the service's lifecycle around it.
 * Start builds the channel and host, then on the thread pool decides from first-run state and
 * general settings whether to launch the client app. Stop closes the host, then disposes the
 * channel, within a caller-given timeout, and reports the outcome through Exited. Power, logon and
 * custom-command handlers are called from outside; they forward to the channel or start client
 * processes in the background. A single-slot semaphore serializes host creation, settings reads,
 * client launches and host closing.
 */
using NLog;
using System;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Threading;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Common;
using Calnoren.Service.Management;

namespace ServiceCore
{
	internal sealed class ServiceApp
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Completes with null when Stop finishes within its timeout, and is faulted with the
		/// TimeoutException when it does not, so waiters on Exited see the same outcome as the Stop
		/// caller.
		/// </summary>
		private readonly TaskCompletionSource<object> _exited = new TaskCompletionSource<object>();

		/// <summary>
		/// Single-slot and not reentrant: a method holding it must release it before calling
		/// another method here that waits on it, or it would block forever.
		/// </summary>
		private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

		private ICommunicationObject _host;

		private ManagementChannelImpl _channel;

		/// <summary>
		/// Bounds the graceful CloseAsync in HostClose; a close that times out is logged and the
		/// host is aborted.
		/// </summary>
		private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5d);

		public Task Exited
		{
			get
			{
				return _exited.Task;
			}
		}

		public void Bootstrap()
		{
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(248));
		}

		public async Task Start()
		{
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6640));
			await _lock.WaitAsync();
			try
			{
				ChannelEventsBehavior eventsBehavior = new ChannelEventsBehavior();
				// The same behavior instance is given to both the channel and the host endpoints,
				// which links the two.
				_channel = new ManagementChannelImpl(eventsBehavior);
				_host = await ServiceHostFactory.CreateAsync(_channel, new IEndpointBehavior[] { eventsBehavior });
				// Not awaited, so Start returns once the host exists; the client-launch decision
				// then waits on the lock this method still holds and runs only after the finally
				// releases it.
				Task.Run(new Func<Task>(StartClientAfterHostStart));
			}
			catch (Exception ex)
			{
				Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6654));
				throw;
			}
			finally
			{
				_lock.Release();
			}
		}

		private async Task TryStartClientApp(bool firstRun)
		{
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6712), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6740), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6778), firstRun);
			// Defaults to true, so if reading the settings throws, the client is still launched
			// unless this is a first run.
			bool runOnWindowsLaunch = true;
			await _lock.WaitAsync();
			try
			{
				runOnWindowsLaunch = _channel.GetGeneralSettings().RunOnWindowsLaunch;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6798));
			}
			finally
			{
				_lock.Release();
			}
			// The lock is already released here, which LaunchClientApp needs because it waits on
			// the same semaphore. With firstRun true nothing is launched whatever the setting
			// says.
			if (!firstRun && runOnWindowsLaunch)
			{
				await LaunchClientApp();
			}
		}

		private async Task LaunchClientApp()
		{
			Logger.Info(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6864));
			await _lock.WaitAsync();
			try
			{
				await ClientAppHelper.StartClientApp();
			}
			catch (Exception e)
			{
				Logger.Error(e, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6980));
			}
			finally
			{
				_lock.Release();
			}
		}

		private async Task HostClose()
		{
			// Moves the rest of the method onto the thread pool before it waits on the lock.
			await ContextEx.SwitchToThreadPool(false);
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7038));
			await _lock.WaitAsync();
			// A second call, or one made after Start failed, finds no host; it logs a warning and
			// releases the lock on this early return as well.
			if (_host == null)
			{
				Logger.Warn(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7060), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7038));
				_lock.Release();
				return;
			}
			ValueStopwatch valueStopwatch = ValueStopwatch.StartNew();
			try
			{
				await _host.CloseAsync(CloseTimeout).ConfigureAwait(false);
			}
			catch (ObjectDisposedException ex)
			{
				Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7108));
			}
			catch (CommunicationException ex)
			{
				Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7162));
				_host.Abort();
			}
			catch (System.TimeoutException ex)
			{
				Logger.Warn(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7240), CloseTimeout);
				_host.Abort();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7162));
				_host.Abort();
			}
			finally
			{
				// Runs on every path, including after a successful close, and clearing the field
				// makes a later call take the null branch above.
				_host.Abort();
				Disposable.TryDispose(_host);
				_host = null;
				Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7338), valueStopwatch.Elapsed);
				_lock.Release();
			}
		}

		public async Task Stop(TimeSpan timeout)
		{
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7390));
			ValueStopwatch stopwatch = ValueStopwatch.StartNew();
			// ShutdownAll catches and logs its own errors, so this task faults only through
			// unexpected paths; a slow shutdown is not cancelled and keeps running after a
			// timeout.
			Task shutdownTask = Task.Run(new Func<Task>(ShutdownAll));
			// Example: timeout of 10 seconds and a shutdown that needs 12 — the delay wins, Exited
			// is faulted and the caller gets the TimeoutException.
			if (await Task.WhenAny(shutdownTask, Task.Delay(timeout)) != shutdownTask)
			{
				System.TimeoutException ex = new System.TimeoutException(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7402));
				_exited.SafeSetException(ex);
				throw ex;
			}
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7456), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7390), stopwatch.Elapsed);
			_exited.TrySetResult(null);
		}

		public bool HandlePowerEvent(PowerBroadcastStatus powerStatus)
		{
			Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(270), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(290), powerStatus);
			// Forwards every status to the channel and always reports true, whatever the channel
			// does with it.
			_channel.HandlePowerEvent(powerStatus);
			return true;
		}

		public void HandleSessionLogon()
		{
			Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(326));
			// Passes false for firstRun, so on logon the launch depends only on the
			// RunOnWindowsLaunch setting; the task is not awaited.
			Task.Run(() => TryStartClientApp(false));
		}

		public void HandleExternalCommand(int command)
		{
			Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(270), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(366), command);
			string[] args = null;
			// Only 128, 129 and 130 produce arguments; any other value leaves args null and the
			// command is only logged.
			switch (command)
			{
			case 128:
				args = new[] { OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(426) };
				break;
			case 129:
				args = new[] { OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(412) };
				break;
			case 130:
				args = new[] { OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(480), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(522) };
				break;
			}
			if (args != null)
			{
				// Runs in the background; a failure to start the process is logged and never
				// reaches the caller.
				Task.Run(delegate
				{
					try
					{
						Logger.Info(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7488), string.Join(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6004), args));
						ClientAppHelper.StartInUserSession(args);
					}
					catch (Exception e)
					{
						Logger.Error(e, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(7570));
					}
				});
			}
		}

		private async Task StartClientAfterHostStart()
		{
			IFirstRunService firstRunService = _channel.FirstRunService;
			// True after either a first install or a first update, which suppresses the automatic
			// client launch.
			bool firstRun = firstRunService.IsFirstInstall || firstRunService.IsFirstUpdate;
			await TryStartClientApp(firstRun);
		}

		private async Task ShutdownAll()
		{
			try
			{
				// The host is closed before the channel is disposed; any exception from either
				// step is logged and swallowed, so the disposal is skipped when closing throws.
				await Task.Run(new Func<Task>(HostClose));
				await _channel.DisposeAsync();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}
	}
}
