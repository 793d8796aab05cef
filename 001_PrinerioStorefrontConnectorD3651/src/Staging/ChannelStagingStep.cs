/*
 * Import step that stages channel-level data by running the SDK Publisher's channel publish with a
 * ChannelStagingPublisher. The languages come from ILanguageInformation rather than from the
 * retail server, and are passed along with the context's store id, group and set. The Publisher is
 * resolved once, at construction, from the channel configuration's store id.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Staging
{
    using System;
    using System.Threading.Tasks;
    using Prinerio.Storefront.Connector.Common;
    using Prinerio.Storefront.Connector.Common.Staging;
    using Prinerio.Storefront.Connector.Diagnostics;
    using Prinerio.Storefront.Connector.Services;
    using Prinerio.Storefront.Connector.Settings;
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;

    public class ChannelStagingStep : IImportStep
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly ILanguageInformation _languageInformation;

        private readonly Publisher _publisher;

        public ChannelStagingStep(
            IStagingRepository stagingRepository,
             ISerializer serializer,
            ILanguageInformation languageInformation,
            IPublisherFactory publisherFactory,
            IChannelConfiguration channelConfiguration
            )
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
            this._languageInformation = languageInformation ?? throw new ArgumentNullException(nameof(languageInformation));

            // Chosen once per instance, so every Execute uses the store configured at construction
            // even when ImportContext.StoreId differs.
            this._publisher = publisherFactory.GetPublisher(channelConfiguration.StoreId);
        }

        public string StepName { get; set; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            // A new channel publisher per run carries this run's store id, group, set and
            // profiling item. Its constructor throws when Languages is null or empty.
            var channelPublisher = new ChannelStagingPublisher(
                this._stagingRepository,
                this._serializer,
                this._languageInformation.Languages,
                context.StoreId,
                context.Group,
                context.CurrentSet,
                profilingItem);

            // Blocks the calling thread until the publish finishes. Exceptions surface wrapped in
            // an AggregateException.
            Task
                .Run(async () => await this._publisher.PublishChannel(channelPublisher))
                .Wait();
        }
    }
}
