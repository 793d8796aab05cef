/*
 * Updates the publish status of product listings. Each Mark method flattens one or more serialized
 * ListingPublishStatus arrays into one sequence. UpdateListingPublishingStatus then stamps every
 * listing with a status value, adding an error message on failure, and sends the whole batch
 * through one Publisher. The Publisher is fetched once in the constructor for the channel's store
 * id, so all updates from an instance go to that store. Each call blocks until the publisher
 * finishes storing the statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Settings;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.D3651707CU12
{
    public class ProductListingRepository : IProductListingRepository
    {
        private readonly ISerializer _serializer;
        private readonly Publisher _publisher;

        public ProductListingRepository(
            PublishingConfiguration publishingConfiguration,
            IChannelConfiguration channelConfiguration,
            ISerializer serializer,
            IPublisherFactory publisherFactory)
        {
            if (publishingConfiguration == null)
            {
                throw new ArgumentNullException(nameof(publishingConfiguration));
            }

            if (channelConfiguration == null)
            {
                throw new ArgumentNullException(nameof(channelConfiguration));
            }

            if (publisherFactory == null)
            {
                throw new ArgumentNullException(nameof(publisherFactory));
            }

            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            // The channel's StoreId is passed as the operating unit number, and the publisher
            // built here is reused for every later status update.
            _publisher = publisherFactory.GetPublisher(channelConfiguration.StoreId);
        }

        public void StorePublishedIds(string catalogId, string language, IEnumerable<string> products)
        {
        }

        public void MarkListingsAsInProgress(params string[] serializedListings)
        {
            // SelectMany is lazy, so deserialization only runs when UpdateListingPublishingStatus
            // enumerates the sequence; for example, two strings holding 2 and 3 listings give 5
            // listings sent in one publish call.
            var listings = serializedListings
                .SelectMany(x => _serializer.Deserialize<ListingPublishStatus[]>(x));

            UpdateListingPublishingStatus(listings, ProductListingStatus.InProgress);
        }

        public void MarkListingsAsFailed(string errorMessage, params string[] serializedListings)
        {
            var listings = serializedListings.SelectMany(x => _serializer.Deserialize<ListingPublishStatus[]>(x));
            // The same errorMessage is written to every listing in the batch, whichever serialized
            // string it came from.
            UpdateListingPublishingStatus(listings, ProductListingStatus.Failed, errorMessage);
        }

        public void MarkListingsAsSuccess(params string[] serializedListings)
        {
            var listings = serializedListings.SelectMany(x => _serializer.Deserialize<ListingPublishStatus[]>(x));
            UpdateListingPublishingStatus(listings, ProductListingStatus.Successful);
        }

        private void UpdateListingPublishingStatus(IEnumerable<ListingPublishStatus> listings,
            ProductListingStatus status, string errorMessage = null)
        {
            var publishStatuses = new List<ListingPublishStatus>();
            foreach (var listing in listings)
            {
                // A status other than the three handled here leaves PublishStatusValue unchanged,
                // but the listing is still added to the batch.
                switch (status)
                {
                    case ProductListingStatus.Successful:
                        listing.PublishStatusValue = 3;
                        break;
                    case ProductListingStatus.Failed:
                        listing.StatusMessage = errorMessage;
                        listing.PublishStatusValue = 4;
                        break;
                    case ProductListingStatus.InProgress:
                        listing.PublishStatusValue = 2;
                        break;
                }

                publishStatuses.Add(listing);
            }

            // Task.Run moves the async call off the caller's context and Wait blocks until it
            // finishes; an exception from the publisher reaches the caller wrapped in an
            // AggregateException.
            Task.Run(async () => { await _publisher.StorePublishingStatuses(publishStatuses); }).Wait();
        }
    }
}
