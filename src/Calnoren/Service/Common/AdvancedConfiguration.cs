/*
 * Connects the client's view of configurable properties to ApplicationOptions. GetValues lists the
 * non-hidden properties from the configuration manager, and UpdateValues checks every incoming
 * property against that same list before writing any of them as a boolean option.
 */
using System;
using System.Globalization;
using System.Linq;
using Calnoren.Common.Rpc;

namespace Calnoren.Service.Common
{
    /// <summary>The advanced configuration the client shows and edits: the visible configurable properties.</summary>
    public sealed class AdvancedConfiguration
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly ApplicationOptions _options;

        public AdvancedConfiguration(IConfigurationManager configurationManager, ApplicationOptions options)
        {
            _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Scope is sent as the type's full name, or null when the property has no scope type.
        /// </summary>
        public ConfigurablePropertyMetadata[] GetValues()
            => _configurationManager.GetAllProperties(false)
                .Select(p => new ConfigurablePropertyMetadata { Scope = p.Scope?.FullName, Name = p.Name, Value = p.DefaultValue })
                .ToArray();

        /// <summary>Applies every given property; an unknown one fails the update before anything is written.</summary>
        public void UpdateValues(ConfigurablePropertyMetadata[] properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            var known = _configurationManager.GetAllProperties(false).ToList();
            // ToList runs every check and conversion before the loop below, so one bad entry
            // leaves all options unchanged; null entries are skipped.
            var updates = properties.Where(p => p != null).Select(p =>
            {
                // A null incoming scope matches any scope. The name must also parse as an Option,
                // so a known property whose name is not an Option is still rejected.
                if (!known.Any(k => k.Name == p.Name && (p.Scope == null || p.Scope == k.Scope?.FullName))
                    || !Enum.TryParse(p.Name, out Option option))
                {
                    throw new ArgumentException("Unknown configuration property: " + p.Scope + "." + p.Name, nameof(properties));
                }
                // Convert.ToBoolean throws for text such as "yes", which also happens before any
                // option is set.
                return (option, Convert.ToBoolean(p.Value, CultureInfo.InvariantCulture));
            }).ToList();
            foreach (var (option, value) in updates)
            {
                _options.Set(option, value);
            }
        }
    }
}
