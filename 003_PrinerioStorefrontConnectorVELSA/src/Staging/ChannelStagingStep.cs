/*
 * Import step that stages channel data by building a ChannelStagingPublisher from the import
 * context and handing it to an SDK Publisher. The Publisher is resolved once in the constructor
 * from the channel's store id, so every Execute call on one instance goes through the same
 * publisher. Execute runs the asynchronous publish on a thread-pool task and blocks until it ends,
 * which keeps the step synchronous for its caller.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Prinerio.Storefront.Connector.Common;
    using Prinerio.Storefront.Connector.Common.Settings;
    using Prinerio.Storefront.Connector.Common.Staging;
    using Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders;
    using Prinerio.Storefront.Connector.Diagnostics;
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
    using Prinerio.Storefront.Connector.Settings;
    using System.Threading.Tasks;

    public class ChannelStagingStep : IImportStep
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly ILanguageInformation _languageInformation;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        /// <summary>
        /// Extender sequences are copied into arrays once, so later changes to the source
        /// enumerables do not reach this step and they are not enumerated again.
        /// </summary>
        private readonly IReadOnlyCollection<IStagingStoreExtender> _stagingStoreExtenders;
        private readonly IReadOnlyCollection<IStagingCategoryTreeExtender> _stagingCategoryTreeExtenders;
        private readonly IReadOnlyCollection<IStagingChannelMediaExtender> _stagingChannelMediaExtenders;
        private readonly Publisher _publisher;

        public ChannelStagingStep(IStagingRepository stagingRepository, ISerializer serializer, ILanguageInformation languageInformation, D3651707CU12.IPublisherFactory publisherFactory, IChannelConfiguration channelConfiguration, IDatabaseStagingSettings databaseStagingSettings, IEnumerable<IStagingStoreExtender> stagingStoreExtenders, IEnumerable<IStagingCategoryTreeExtender> stagingCategoryTreeExtenders, IEnumerable<IStagingChannelMediaExtender> stagingChannelMediaExtenders)
        {
            // The factory and the channel configuration are checked but not stored, since they are
            // needed only to resolve the publisher below.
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
            this._databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            // A null extender sequence throws; an empty one is allowed and becomes an empty array.
            this._stagingStoreExtenders = stagingStoreExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingStoreExtenders));
            this._stagingCategoryTreeExtenders = stagingCategoryTreeExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingCategoryTreeExtenders));
            this._stagingChannelMediaExtenders = stagingChannelMediaExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingChannelMediaExtenders));

            // Resolving here makes any factory failure surface when the step is constructed rather
            // than during Execute.
            this._publisher = publisherFactory.GetPublisher(channelConfiguration.StoreId);
        }

        public string StepName { set; get; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            // A fresh ChannelStagingPublisher is built on each call from the context's store id,
            // group and current set, while the repository, serializer, settings and extender
            // arrays are shared across calls.
            var channelPublisher = new ChannelStagingPublisher(_stagingRepository, _serializer, _languageInformation.Languages, context.StoreId, context.Group, context.CurrentSet, profilingItem, this._databaseStagingSettings, this._stagingStoreExtenders, this._stagingCategoryTreeExtenders, this._stagingChannelMediaExtenders);
            // Running on the thread pool keeps the awaited continuation off the caller's
            // synchronization context while Wait blocks; an exception from PublishChannel arrives
            // wrapped in an AggregateException.
            Task.Run(async () => await this._publisher.PublishChannel(channelPublisher)).Wait();
        }
    }
}
