/*
 * Keeps a running flag as a value in the injected data container and, when constructed, records
 * whether that flag was already false, exposing the result as IsGraceful.
 */
using System.Runtime.CompilerServices;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;
using static ServiceState.StartupGuard;
using static ServiceState.ContainerBinding;
using static ServiceState.EncryptedStrings;
using static Foundation.Common.Data.DataContainerExtensions;

namespace ServiceState
{
    internal sealed class ServiceRunState : Calnoren.Service.Common.IGracefulCloseChecker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ServiceRunState(
            [Container("Fx")] IDataContainer container)
        {
            Current.Initialize();
            Default.Bind<IDataContainer>(container, Decoder.Get(1392));
            // Creates the flag with false as its default; this must come before the next line,
            // which reads it through IsRunning.
            isRunning = container.CreateValuable(Decoder.Get(1414), false);
            isGraceful = !this.IsRunning;
        }

        public bool IsRunning
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this.isRunning.Value;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => this.isRunning.Value = value;
        }

        public bool IsGraceful
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => isGraceful;
        }

        private readonly IValuable<bool> isRunning;
        /// <summary>
        /// Fixed at construction, so later writes to IsRunning don't change it.
        /// </summary>
        private readonly bool isGraceful;
    }
}
