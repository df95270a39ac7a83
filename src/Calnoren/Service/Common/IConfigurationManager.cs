using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Common
{
    /// <summary>A configurable property: the type it belongs to, its name and its current value.</summary>
    public sealed class ConfigurableProperty
    {
        public ConfigurableProperty(Type scope, string name, object defaultValue)
        {
            Scope = scope;
            Name = name;
            DefaultValue = defaultValue;
        }

        public Type Scope { get; }

        public string Name { get; }

        public object DefaultValue { get; }
    }

    public interface IConfigurationManager
    {
        IEnumerable<ConfigurableProperty> GetAllProperties(bool includeHidden);

        Task RevertNetFilterConfiguration();
    }

    /// <summary>
    /// The service's configurable properties are the application options; the net-filter switch kept in the root
    /// container is hidden from the client.
    /// </summary>
    public sealed class ServiceConfigurationManager : IConfigurationManager
    {
        private readonly ApplicationOptions _options;
        private readonly IDataContainer _root;

        public ServiceConfigurationManager(ApplicationOptions options, [Container("/")] IDataContainer root)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _root = root ?? throw new ArgumentNullException(nameof(root));
        }

        public IEnumerable<ConfigurableProperty> GetAllProperties(bool includeHidden)
        {
            var properties = ApplicationOptions.All
                .Select(o => new ConfigurableProperty(typeof(ApplicationOptions), o.ToString(), _options.Get(o)))
                .ToList();
            if (includeHidden)
            {
                properties.Add(new ConfigurableProperty(typeof(StorageNames), StorageNames.ManagementServiceUseNetFilterSdkKey,
                    _root.Read(StorageNames.ManagementServiceUseNetFilterSdkKey, false)));
            }
            return properties;
        }

        /// <summary>Turns the net filter off, in the stored driver switch and in the options.</summary>
        public Task RevertNetFilterConfiguration()
        {
            _root.TryWrite(StorageNames.ManagementServiceUseNetFilterSdkKey, false);
            _options.Set(Option.VpnFirewall, false);
            return Task.CompletedTask;
        }
    }
}
