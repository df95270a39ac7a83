using System;
using Foundation.Common.Data;

namespace Calnoren.Service
{
    /// <summary>A service state the client can query by key; its value is read each time.</summary>
    public sealed class ServiceState
    {
        private readonly IValueProvider<bool> _value;

        public ServiceState(Guid key, IValueProvider<bool> value)
        {
            Key = key;
            _value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public Guid Key { get; }

        public object Value => _value.Value;
    }

    /// <summary>Names of values kept in the service's data containers.</summary>
    public static class StorageNames
    {
        public const string CurrentConfiguration = "CurrentConfiguration";
        public const string ManagementServiceUseNetFilterSdkKey = "UseNetFilterSdk";
    }
}
