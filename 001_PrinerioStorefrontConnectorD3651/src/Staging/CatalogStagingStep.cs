/*
 * Import step that stages a store's catalog by driving the SDK Publisher with a
 * CatalogStagingPublisher. Before publishing, it gets a token with the client credentials from the
 * retail server settings and builds a retail server context for the store. It then reads the org
 * unit's configured languages and passes them to the catalog publisher. The Publisher is picked
 * once, at construction, from the channel configuration's store id, while the languages and staged
 * documents use the store id of each ImportContext. The asynchronous SDK calls are blocked on, so
 * Execute returns only when publishing has finished or thrown.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Staging
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Prinerio.Storefront.Connector.Common;
    using Prinerio.Storefront.Connector.Common.Staging;
    using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
    using Prinerio.Storefront.Connector.Diagnostics;
    using Prinerio.Storefront.Connector.Settings;
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
    using AuthenticationContext = Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext;
    using ClientCredentialsToken = Microsoft.Dynamics.Commerce.RetailProxy.Authentication.ClientCredentialsToken;
    using IOrgUnitManager = Microsoft.Dynamics.Commerce.RetailProxy.IOrgUnitManager;
    using ManagerFactory = Microsoft.Dynamics.Commerce.RetailProxy.ManagerFactory;
    using RetailServerContext = Microsoft.Dynamics.Commerce.RetailProxy.RetailServerContext;

    public class CatalogStagingStep : IImportStep
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly IRetailServerConfiguration _retailServerConfiguration;

        private readonly Publisher _publisher;

        public CatalogStagingStep(
            IStagingRepository stagingRepository,
            ISerializer serializer,
            IPublisherFactory publisherFactory,
            IChannelConfiguration channelConfiguration,
            IRetailServerConfiguration retailServerConfiguration)
        {
            if (publisherFactory == null)
            {
                throw new ArgumentNullException(nameof(publisherFactory));
            }

            if (channelConfiguration == null)
            {
                throw new ArgumentNullException(nameof(channelConfiguration));
            }

            this._stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            this._serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            // Stored as given. CreateContext reads Authority, ClientId, ClientSecret and
            // RetailServerUri from it on every Execute.
            this._retailServerConfiguration = retailServerConfiguration;

            // Resolved once per step instance, so every later Execute uses this publisher even
            // when the ImportContext names another store.
            this._publisher = publisherFactory.GetPublisher(channelConfiguration.StoreId);
        }

        public string StepName { get; set; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            // Languages are fetched again on each Execute, which costs one token request and one
            // org unit call per run.
            var languages = this.GetLanguages(context.StoreId);

            var catalogPublisher = new CatalogStagingPublisher(
                this._stagingRepository,
                this._serializer,
                languages,
                context.StoreId,
                context.Group,
                context.CurrentSet,
                this._publisher,
                profilingItem);

            // Task.Run moves the async publish onto the thread pool and Wait blocks until it ends.
            // A failure surfaces as an AggregateException that wraps the publisher's exception.
            Task
                .Run(async () => await this._publisher.PublishCatalog(catalogPublisher))
                .Wait();
        }

        private System.Collections.Generic.IReadOnlyCollection<string> GetLanguages(string operatingUnitNumber)
        {
            var daxContext = this.CreateContext(operatingUnitNumber);
            var manager = ManagerFactory.Create(daxContext);

            var orgUnitManager = manager.GetManager<IOrgUnitManager>();
            // Same blocking pattern as Execute: the org unit configuration is awaited on a pool
            // thread while Wait blocks the caller.
            var orgUnitConfiguration = Task.Run(async () => await orgUnitManager.GetOrgUnitConfiguration());

            orgUnitConfiguration.Wait();

            // Only the language ids are kept, in the order the org unit configuration lists them.
            // They are copied to an array so the collection passed on is fixed.
            return orgUnitConfiguration.Result.Languages.Select(language => language.LanguageId).ToArray();
        }

        private RetailServerContext CreateContext(string operatingUnitNumber)
        {
            // Authority validation is turned off, so the configured authority is used as given.
            var authenticationContext = new AuthenticationContext(this._retailServerConfiguration.Authority, validateAuthority: false);
            // Synchronous client-credentials token request for the commerce resource, using the
            // configured client id and secret.
            var result = authenticationContext.AcquireToken(
                    "https://commerce.dynamics.com",
                    new Microsoft.IdentityModel.Clients.ActiveDirectory.ClientCredential(this._retailServerConfiguration.ClientId, this._retailServerConfiguration.ClientSecret));
            var credentials = new ClientCredentialsToken(result.AccessToken);
            // The Uri constructor throws if RetailServerUri is null or is not a valid absolute
            // URI.
            var uri = new Uri(this._retailServerConfiguration.RetailServerUri);

            return RetailServerContext.Create(uri, operatingUnitNumber, credentials);
        }
    }
}
