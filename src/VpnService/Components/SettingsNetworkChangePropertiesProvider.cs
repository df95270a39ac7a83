/*
 * Wraps another network change properties provider and forwards every property read and write to
 * it, while keeping its three auto-on flags matched to the network settings value. The constructor
 * copies the current AutoOn settings into the wrapped provider and then registers a handler that
 * repeats the same copy whenever the settings change. Dispose releases that subscription but does
 * not dispose the wrapped provider.
 */
namespace VpnService.Components
{
	using System;
	using Foundation.Common;
	using Foundation.Common.Data;
	using Foundation.Vpn.Networking;
	using Foundation.Vpn.Sdk.IoC;
	using Calnoren.Common.Rpc;
	
	/// <summary>
	/// A network change properties provider which listens for settings changes and updates
	/// the next provider accordingly
	/// </summary>
	internal sealed class SettingsNetworkChangePropertiesProvider :
		INetworkChangePropertiesProvider,
		IDisposable
	{
		#region Fields
		/// <summary>
		/// Subscription handle produced by TryObserveValueChanged; it may remain null if
		/// observation was not set up, which Dispose allows for.
		/// </summary>
		private readonly IDisposable settingsObserver;
		private readonly INetworkChangePropertiesProvider nextProvider;
		#endregion
		#region Creation
		#region Construction
		public SettingsNetworkChangePropertiesProvider(
			INetworkChangePropertiesProvider nextProvider,
			[Key("VirtualLocation")] IValueProvider<string> virtualLocation,
			[Key("NetworkSettingsData")] IValueProvider<NetworkSettingsData> networkSettings)
		{
			// Guard.NotNull returns the argument it checked, which is stored here; the settings
			// provider is checked before its Value is read below.
			this.nextProvider = Guard.NotNull<INetworkChangePropertiesProvider>(nextProvider, StringTable.Get(556));
			Guard.NotNull<IValueProvider<string>>(virtualLocation, StringTable.Get(5526));
			Guard.NotNull<IValueProvider<NetworkSettingsData>>(networkSettings, StringTable.Get(5560));
			// Initial values are copied before subscribing, so the wrapped provider starts matched
			// to the settings even if no change event ever arrives.
			NextProvider.TurnOnForOtherNetworks = networkSettings.Value.AutoOn.Other;
			NextProvider.TurnOnForSafeHotspots = networkSettings.Value.AutoOn.SafeWifiHotspots;
			NextProvider.TurnOnForUnsafeHotspots = networkSettings.Value.AutoOn.UnsafeWifiHotspots;
			// The subscription is kept so that Dispose can stop further settings notifications
			// from reaching this object.
			networkSettings.TryObserveValueChanged(new ValueEventHandler<NetworkSettingsData>(OnNetworkSettingsDataChanged), out settingsObserver);
		}
		#endregion
		#endregion
		
		#region Properties
		
		private INetworkChangePropertiesProvider NextProvider
		{
			get
			{
				return nextProvider;
			}
		}
		#endregion
		
		#region INetworkChangePropertiesProvider
		/// <summary>
		/// These properties keep no state of their own, so reading one back returns whatever the
		/// wrapped provider currently holds.
		/// </summary>
		public bool IsEnabled
		{
			get { return NextProvider.IsEnabled; }
			set { NextProvider.IsEnabled = value; }
		}

		public bool TurnOnForSafeHotspots
		{
			get { return NextProvider.TurnOnForSafeHotspots; }
			set { NextProvider.TurnOnForSafeHotspots = value; }
		}

		public bool TurnOnForUnsafeHotspots
		{
			get { return NextProvider.TurnOnForUnsafeHotspots; }
			set { NextProvider.TurnOnForUnsafeHotspots = value; }
		}

		public bool TurnOnForOtherNetworks
		{
			get { return NextProvider.TurnOnForOtherNetworks; }
			set { NextProvider.TurnOnForOtherNetworks = value; }
		}
		#endregion
		/// <summary>
		/// Writes go through this class's own setters, which forward to the wrapped provider, so
		/// the result matches the constructor's direct writes; IsEnabled is not changed by settings
		/// updates.
		/// </summary>
		private void OnNetworkSettingsDataChanged(object sender, ValueEventArgs<NetworkSettingsData> e)
		{
			var autoOn = e.Value.AutoOn;
			TurnOnForOtherNetworks = autoOn.Other;
			TurnOnForSafeHotspots = autoOn.SafeWifiHotspots;
			TurnOnForUnsafeHotspots = autoOn.UnsafeWifiHotspots;
		}
		#region IDisposable
		/// <summary>
		/// Releases only the settings subscription; the wrapped provider is left undisposed and
		/// remains usable.
		/// </summary>
		public void Dispose()
		{
			if (settingsObserver != null)
			{
				settingsObserver.Dispose();
			}
		}
		#endregion
	}
}
