using System;
using System.Threading.Tasks;
using Calnoren.Service.Configuration;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Common
{
    public interface IFirstRunService
    {
        bool IsFirstInstall { get; }

        bool IsFirstUpdate { get; }

        bool IsFirstRun { get; }

        /// <summary>Forgets the cached first-run flag, so the next read takes the stored one.</summary>
        void Reset();

        Task WaitUntilFirstRunCheckCompleted();
    }

    /// <summary>
    /// Compares the stored product version with the running one (none stored: first install; another one: first
    /// update) and stores the running one. The first-run flag is the stored "FirstRun" value that the client sets
    /// when its onboarding ends; until it is stored, a first install counts as a first run.
    /// </summary>
    public sealed class FirstRunService : IFirstRunService
    {
        public const string FirstRunKey = "FirstRun";
        public const string ProductVersionKey = "ProductVersion";

        private readonly object _sync = new object();
        private readonly IDataContainer _container;
        private readonly Task _check;
        private bool _isFirstInstall;
        private bool _isFirstUpdate;
        private bool? _isFirstRun;

        public FirstRunService(IProductInstance product, [Container(RegistryKeys.ManagementChannel)] IDataContainer container)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _check = Task.Run(() =>
            {
                var current = product.Version?.ToString() ?? string.Empty;
                var stored = _container.Read<string>(ProductVersionKey, null);
                _isFirstInstall = stored == null;
                _isFirstUpdate = stored != null && stored != current;
                _container.TryWrite(ProductVersionKey, current);
            });
        }

        public bool IsFirstInstall
        {
            get { _check.Wait(); return _isFirstInstall; }
        }

        public bool IsFirstUpdate
        {
            get { _check.Wait(); return _isFirstUpdate; }
        }

        public bool IsFirstRun
        {
            get
            {
                lock (_sync)
                {
                    if (_isFirstRun == null)
                    {
                        _isFirstRun = _container.TryRead(FirstRunKey, out bool stored) ? stored : IsFirstInstall;
                    }
                    return _isFirstRun.Value;
                }
            }
        }

        public void Reset()
        {
            lock (_sync)
            {
                _isFirstRun = null;
            }
        }

        public Task WaitUntilFirstRunCheckCompleted() => _check;
    }
}
