/*
 * Defines the application's option switches and stores each one as a boolean in the "Options" data
 * container, keyed by the option's name.
 */
using System;
using System.Linq;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service
{
    /// <summary>The application's feature switches.</summary>
    public enum Option
    {
        /// <summary>
        /// The numeric values are implicit, but storage uses the name. Reordering members keeps
        /// stored values, while renaming a member loses its stored value.
        /// </summary>
        DomainFronting,
        Dns64Compensation,
        Switching,
        SignIn,
        AutoConnect,
        StealthMode,
        TapDialer,
        UwpPackageFilter,
        KillSwitch,
        VpnFirewall,
        SmartBlocking,
        StartAtLogon,
        UdpAmplification,
        BandwidthLimiter
    }

    /// <summary>Keeps each option under its name in the "Options" container; an option never set is off.</summary>
    public sealed class ApplicationOptions
    {
        /// <summary>
        /// All fourteen options, in value order, built once by reflection.
        /// </summary>
        public static readonly Option[] All = Enum.GetValues(typeof(Option)).Cast<Option>().ToArray();

        private readonly IDataContainer _container;

        public ApplicationOptions([Container("Options")] IDataContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        /// <summary>
        /// Returns false for an option that was never written.
        /// </summary>
        public bool Get(Option option) => _container.Read(option.ToString(), false);

        /// <summary>
        /// The result of TryWrite is dropped, so a write that fails is not reported to the caller.
        /// </summary>
        public void Set(Option option, bool value) => _container.TryWrite(option.ToString(), value);
    }
}
