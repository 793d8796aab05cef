/*
 * Stages one store's catalog. It asks the Retail Server for the store's org-unit configuration to
 * learn its language ids. It then wraps those languages, the import context and the injected
 * extenders in a CatalogStagingPublisher and hands it to the shared Publisher. The Publisher is
 * chosen once in the constructor from channelConfiguration.StoreId, while the languages and the
 * staging publisher use context.StoreId from each Execute call. Both remote calls are waited on,
 * so Execute returns only after publishing ends, and a new access token is requested on every
 * call.
 */
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
using Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Settings;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
using Microsoft.Dynamics.Commerce.RetailProxy.Authentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.VELSAZO.Staging
{
    public class CatalogStagingStep : IImportStep
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        private readonly IRetailServerConfiguration _retailServerConfiguration;
        private readonly IReadOnlyCollection<IStagingProductExtender> _stagingProductExtenders;
        private readonly IReadOnlyCollection<IStagingProductKitExtender> _stagingProductKitExtenders;
        private readonly IReadOnlyCollection<IStagingCatalogMediaExtender> _catalogMediaExtenders;
        private readonly Publisher _publisher;

        /// <summary>
        /// Validates every dependency up front, so a missing registration fails when the step is
        /// built rather than partway through an import.
        /// </summary>
        public CatalogStagingStep(IStagingRepository stagingRepository, ISerializer serializer, D3651707CU12.IPublisherFactory publisherFactory, IChannelConfiguration channelConfiguration, IDatabaseStagingSettings databaseStagingSettings, IRetailServerConfiguration retailServerConfiguration, IEnumerable<IStagingProductExtender> stagingProductExtenders, IEnumerable<IStagingProductKitExtender> stagingProductKitExtenders, IEnumerable<IStagingCatalogMediaExtender> catalogMediaExtenders)
        {
            if (publisherFactory == null)
            {
                throw new ArgumentNullException(nameof(publisherFactory));
            }

            if (channelConfiguration == null)
            {
                throw new ArgumentNullException(nameof(channelConfiguration));
            }

            _stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            _retailServerConfiguration = retailServerConfiguration ?? throw new ArgumentNullException(nameof(retailServerConfiguration));
            // ToArray copies each extender sequence once, so Execute reuses the same extender
            // instances in a fixed order and never re-enumerates the injected sequence.
            _stagingProductExtenders = stagingProductExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingProductExtenders));
            _stagingProductKitExtenders = stagingProductKitExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingProductKitExtenders));
            _catalogMediaExtenders = catalogMediaExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(catalogMediaExtenders));

            // Resolves the Publisher once for this channel's store; every Execute call reuses the
            // same instance.
            _publisher = publisherFactory.GetPublisher(channelConfiguration.StoreId);
        }

        public string StepName { get; set; }

        /// <summary>
        /// Looks up the store's languages first because CatalogStagingPublisher needs them, then
        /// publishes through the Publisher for the rest of the catalog staging.
        /// </summary>
        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            var operatingUnitNumber = context.StoreId;
            IReadOnlyCollection<string> languages = GetLanguages(operatingUnitNumber);

            var catalogPublisher = new CatalogStagingPublisher(_stagingRepository, _serializer, languages, context.StoreId, context.Group, context.CurrentSet, _publisher, profilingItem, _databaseStagingSettings, _stagingProductExtenders, _stagingProductKitExtenders, _catalogMediaExtenders);
            // Wait blocks the calling thread until PublishCatalog finishes; a failure surfaces as
            // an AggregateException.
            Task.Run(async () => await _publisher.PublishCatalog(catalogPublisher)).Wait();
        }

        /// <summary>
        /// Builds an authenticated Retail Server context for the given operating unit and reads its
        /// org-unit configuration through the IOrgUnitManager.
        /// </summary>
        private IReadOnlyCollection<string> GetLanguages(string operatingUnitNumber)
        {
            var context = CreateContext(operatingUnitNumber);
            var managerFactory = ManagerFactory.Create(context);
            var storeManager = managerFactory.GetManager<IOrgUnitManager>();

            var configurationTask = Task.Run(async () => await storeManager.GetOrgUnitConfiguration());
            configurationTask.Wait();

            // Keeps only the language ids, in the order the configuration lists them.
            return configurationTask.Result.Languages.Select(language => language.LanguageId).ToArray();
        }

        /// <summary>
        /// Gets a client-credentials access token from the configured authority and creates a
        /// RetailServerContext bound to the Retail Server URI and the operating unit.
        /// </summary>
        private RetailServerContext CreateContext(string operatingUnitNumber)
        {
            var authContext = new AuthenticationContext(_retailServerConfiguration.Authority, false);
            // Requests a token for the commerce resource with the configured client id and secret;
            // a failure here throws before any staging starts.
            var result = authContext.AcquireToken("https://commerce.dynamics.com", new ClientCredential(_retailServerConfiguration.ClientId, _retailServerConfiguration.ClientSecret));
            var userToken = new ClientCredentialsToken(result.AccessToken);

            return RetailServerContext.Create(new Uri(_retailServerConfiguration.RetailServerUri), operatingUnitNumber, userToken);
        }
    }
}
