// Stand-in for the maker's update SDK and the update server (Foundation.Update): the server offers no update unless a
// test offers one through UpdateServer.Offer.
using System;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;

namespace Foundation.Update
{
    public static class UpdateConstants
    {
        public const string ClientTagSetting = "ClientTag";
    }

    /// <summary>The update server stand-in.</summary>
    public static class UpdateServer
    {
        private static volatile Version _offered;
        private static volatile bool _major;

        public static void Offer(Version version, bool major)
        {
            _offered = version;
            _major = major;
        }

        public static void Clear() => _offered = null;

        internal static Task<(Version Version, bool Major)?> QueryAsync(IProductInstance product)
        {
            var offered = _offered;
            return Task.FromResult(offered != null && (product.Version == null || offered > product.Version)
                ? (offered, _major) : ((Version, bool)?) null);
        }
    }

    public interface IUpdateService
    {
        IValueProvider<bool> IsUpdateAvailable { get; }

        IValueProvider<bool> IsMajorUpdateAvailable { get; }

        Task CheckForUpdatesAsync();
    }

    public sealed class UpdateService : IUpdateService
    {
        private readonly IProductInstance _product;
        private readonly Valuable<bool> _isUpdateAvailable = Valuable.Create(false);
        private readonly Valuable<bool> _isMajorUpdateAvailable = Valuable.Create(false);

        public UpdateService(IProductInstance product)
        {
            _product = product ?? throw new ArgumentNullException(nameof(product));
        }

        public IValueProvider<bool> IsUpdateAvailable => _isUpdateAvailable;

        public IValueProvider<bool> IsMajorUpdateAvailable => _isMajorUpdateAvailable;

        public async Task CheckForUpdatesAsync()
        {
            var offer = await UpdateServer.QueryAsync(_product).ConfigureAwait(false);
            _isUpdateAvailable.Value = offer != null;
            _isMajorUpdateAvailable.Value = offer?.Major ?? false;
        }
    }

    public sealed class UpdateModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<IUpdateService, UpdateService>();
        }
    }
}
