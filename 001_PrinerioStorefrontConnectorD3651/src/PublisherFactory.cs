/*
 * Builds a Publisher for a given operating unit from the shared publishing settings plus the
 * retail server address, authority and client credentials.
 */
using System;
using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;

namespace Prinerio.Storefront.Connector.D3651707CU12
{
    public class PublisherFactory : IPublisherFactory
    {
        private readonly PublishingConfiguration _publishingConfiguration;
        private readonly IRetailServerConfiguration _retailServerConfiguration;

        public PublisherFactory(PublishingConfiguration publishingConfiguration,
            IRetailServerConfiguration retailServerConfiguration)
        {
            // Both dependencies are required, so a null argument fails construction at once rather
            // than when a publisher is first requested.
            _publishingConfiguration =
                publishingConfiguration ?? throw new ArgumentNullException(nameof(publishingConfiguration));
            _retailServerConfiguration = retailServerConfiguration ??
                                         throw new ArgumentNullException(nameof(retailServerConfiguration));
        }

        /// <summary>
        /// Each call creates a new Publisher; the Uri constructors throw if RetailServerUri or
        /// Authority is null or isn't an absolute URI.
        /// </summary>
        public Publisher GetPublisher(string operatingUnitNumber)
        {
            return new Publisher(
                _publishingConfiguration,
                operatingUnitNumber,
                new Uri(_retailServerConfiguration.RetailServerUri),
                new Uri(_retailServerConfiguration.Authority),
                _retailServerConfiguration.ClientId,
                _retailServerConfiguration.ClientSecret);
        }
    }
}
