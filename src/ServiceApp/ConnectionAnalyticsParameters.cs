/*
 * Supplies the identification for connection analytics by mixing a machine GUID with the product's
 * device hash. The GUID source is chosen in fallback order: the machine GUID, then a GUID kept as
 * a secure value in the data container, and finally Guid.Empty. Each failure along the way is
 * logged and does not stop the next attempt.
 */
using Foundation.Analytics.ConnectionAnalytics;
using Foundation.Vpn.Sdk;
using System;
using Foundation.Analytics.Identification;
using NLog;
using Foundation.Common.Data;
using Foundation.Common.Security;

namespace ServiceApp
{
    sealed class ConnectionAnalyticsParameters : ConnectionAnalyticsParametersBase
    {
        static readonly ILogger Log;
        readonly IAnalyticsIdentification _identification;

        public ConnectionAnalyticsParameters(IProductInstance productInstance, IAnalyticsIdentificationFactory identificationFactory, IDataContainer dataContainer)
        {
            if (productInstance == null)
                throw new ArgumentNullException(nameof(productInstance));
            if (identificationFactory == null)
                throw new ArgumentNullException(nameof(identificationFactory));
            if (dataContainer == null)
                throw new ArgumentNullException(nameof(dataContainer));

            // Get the unique identifier for this machine.
            IValueProvider<Guid> guidProvider = CreateGuidProvider(dataContainer);

            // Get the Device Hash to combine with the Guid
            IValueProvider<string> hashProvider = productInstance.DeviceHash;

            // The mixed identification combines both providers, so it still has the device hash
            // when the GUID falls back to empty.
            _identification = identificationFactory.Mixed(guidProvider, hashProvider);
        }

        public override IAnalyticsIdentification Identification => _identification;
        public override string TrackingId => OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(810);

        static IValueProvider<Guid> CreateGuidProvider(IDataContainer dataContainer)
        {
            try
            {
                // If reading the machine GUID throws, the error is logged and the container-backed
                // GUID is tried instead.
                return Foundation.Common.Data.ValueProvider.Create(MachineGuid.Value);
            }
            catch(Exception ex)
            {
                Log.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(842));
            }

            try
            {
                // Guid.Empty is the default and means no GUID has been assigned yet. In that case
                // a new GUID is generated and written into the same valuable, which is then
                // returned as the provider.
                var valuable = dataContainer.CreateSecureValuable(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(922), Guid.Empty);
                if (valuable.Value == Guid.Empty)
                    valuable.Value = Guid.NewGuid();

                return valuable;
            }
            catch (Exception ex)
            {
                Log.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(942));
            }

            // returning empty is better than throwing an exception that will prevent the product from functioning at all
            return Foundation.Common.Data.ValueProvider.Create(Guid.Empty);
        }

        /// <summary>
        /// Initialises Log before any instance is built, so the catch blocks in CreateGuidProvider
        /// can use it.
        /// </summary>
        static ConnectionAnalyticsParameters()
        {
            Log = LogManager.GetCurrentClassLogger();
        }
    }
}
