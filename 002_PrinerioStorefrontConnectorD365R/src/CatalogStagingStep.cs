/*
 * Stages the product catalogue for one import run. The constructor gets a publisher for the
 * configured store once. Each Execute wraps the staging repository, the serializer, the configured
 * languages and the run's store, group and set in a CatalogStagingPublisher, then blocks while the
 * publisher's PublishCatalog drives it. The same publisher is both the caller and an argument of
 * that staging publisher.
 */
using System;
using System.Threading.Tasks;

using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D3651707CU12;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Settings;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;

namespace Prinerio.Storefront.Connector.D365Retail91.Staging
{
    /// <summary>
    /// Import step that stages the product catalogue with this part's publisher for the configured
    /// store, in the configured languages.
    /// </summary>
    public class CatalogStagingStep : IImportStep
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly ILanguageInformation _languageInformation;

        private readonly Publisher _publisher;

        public CatalogStagingStep(
            IStagingRepository stagingRepository,
            ISerializer serializer,
            ILanguageInformation languageInformation,
            IPublisherFactory publisherFactory,
            IChannelConfiguration channelConfiguration)
        {
            // The factory and the channel configuration are needed only here, to get the
            // publisher, so they are checked but not kept.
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
            _languageInformation = languageInformation ?? throw new ArgumentNullException(nameof(languageInformation));

            // The publisher is bound to the store id of the channel configuration, while Execute
            // stages under context.StoreId; nothing here ties the two together, and in the example
            // host both come from the same setting.
            _publisher = publisherFactory.GetPublisher(channelConfiguration.StoreId);
        }

        public string StepName { get; set; }

        /// <summary>
        /// Blocks until the whole catalogue has been published.
        /// </summary>
        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            // The languages are read again on every run, not once at construction.
            var catalogPublisher = new CatalogStagingPublisher(
                _stagingRepository,
                _serializer,
                _languageInformation.Languages,
                context.StoreId,
                context.Group,
                context.CurrentSet,
                _publisher,
                profilingItem);

            // Task.Run keeps the async publishing off any synchronization context of the blocked
            // caller; Wait rethrows a failure wrapped in an AggregateException.
            Task
                .Run(async () => await _publisher.PublishCatalog(catalogPublisher))
                .Wait();
        }
    }
}
