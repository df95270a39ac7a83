/*
 * Answers experiment queries from a single string value in the management-channel data container,
 * translated into ClientExperiments on every call.
 */
using System;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Service.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Configuration
{
    public interface IExperimentsDiscoverer
    {
        Task<ClientExperiments> QueryExperiments();
    }

    /// <summary>The experiments stored for the client (the "Experiments" value of the channel's key).</summary>
    public sealed class ExperimentsDiscoverer : IExperimentsDiscoverer
    {
        public const string ExperimentsKey = "Experiments";

        private readonly IDataContainer _container;

        public ExperimentsDiscoverer([Container(RegistryKeys.ManagementChannel)] IDataContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        /// <summary>
        /// Reads synchronously and wraps the result in a completed task; a missing value is read as
        /// the empty string and passed to the translator as such.
        /// </summary>
        public Task<ClientExperiments> QueryExperiments()
            => Task.FromResult(ClientExperimentsTranslator.TranslateAsExperiments(_container.Read(ExperimentsKey, string.Empty)));
    }
}
