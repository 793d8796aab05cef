// Stand-in for the publisher SDK: reads a channel and its catalogs from the retail server stand-in and hands them to a connector's publishers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Microsoft.Dynamics.Commerce.RetailProxy.Authentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing
{
    public enum PublishingAction
    {
        Add,
        Fine = Add,
        Publish = Add,
    }

    public class PublishingConfiguration
    {
        public PublishingConfiguration(int changedProductsPageSize, int deletedListingsPageSize, bool skipCatalogAndLanguageDeletions, int publishingStatusesBatchSize, bool skipListingDeletions, long maxChangedProductsPerCatalog)
        {
            ChangedProductsPageSize = changedProductsPageSize;
            DeletedListingsPageSize = deletedListingsPageSize;
            SkipCatalogAndLanguageDeletions = skipCatalogAndLanguageDeletions;
            PublishingStatusesBatchSize = publishingStatusesBatchSize;
            SkipListingDeletions = skipListingDeletions;
            MaxChangedProductsPerCatalog = maxChangedProductsPerCatalog;
        }

        public int ChangedProductsPageSize { get; }
        public int DeletedListingsPageSize { get; }
        public bool SkipCatalogAndLanguageDeletions { get; }
        public int PublishingStatusesBatchSize { get; }
        public bool SkipListingDeletions { get; }
        public long MaxChangedProductsPerCatalog { get; }
    }

    public class PublishingParameters
    {
        public IEnumerable<Category> Categories { get; set; }

        /// <summary>
        /// The attributes of each category, by the category's record id.
        /// </summary>
        public Dictionary<long, IEnumerable<AttributeCategory>> CategoriesAttributes { get; set; }
    }

    public interface IChannelPublisher
    {
        void OnChannelInformationAvailable(PublishingParameters parameters, bool isPublishingRequested);

        void OnValidateProductAttributes(IEnumerable<AttributeProduct> attributes);
    }

    public interface ICatalogPublisher
    {
        Task OnChangedProductsFound(IEnumerable<Product> changedProducts, int pageNumberInCatalog, long catalogId);

        void OnCatalogReadCompleted(long catalogId);

        Task OnDeleteProductsByCatalogIdRequested(IEnumerable<long> catalogs);

        Task OnDeleteProductsByLanguageIdRequested(IEnumerable<string> languageIds);

        void OnDeleteIndividualProductsRequested(IEnumerable<ListingIdentity> ids);
    }

    /// <summary>
    /// Publishes one operating unit of the retail server, signing in with the client credentials.
    /// </summary>
    public class Publisher
    {
        private readonly PublishingConfiguration _configuration;
        private readonly string _operatingUnitNumber;
        private readonly RetailServerContext _context;

        public Publisher(PublishingConfiguration configuration, string operatingUnitNumber, Uri retailServerUri, Uri authority, string clientId, string clientSecret)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _operatingUnitNumber = operatingUnitNumber;
            var token = new AuthenticationContext(authority.AbsoluteUri, false)
                .AcquireToken(retailServerUri.AbsoluteUri, new ClientCredential(clientId, clientSecret));
            _context = RetailServerContext.Create(retailServerUri, operatingUnitNumber, new ClientCredentialsToken(token.AccessToken));
        }

        public Task PublishChannel(IChannelPublisher channelPublisher)
        {
            var unit = _context.OperatingUnit;
            channelPublisher.OnChannelInformationAvailable(
                new PublishingParameters
                {
                    Categories = unit.Categories,
                    CategoriesAttributes = unit.CategoriesAttributes.ToDictionary(x => x.Key, x => (IEnumerable<AttributeCategory>)x.Value),
                },
                true);
            channelPublisher.OnValidateProductAttributes(unit.ProductAttributes);
            return Task.CompletedTask;
        }

        public async Task PublishCatalog(ICatalogPublisher catalogPublisher)
        {
            var unit = _context.OperatingUnit;
            if (!_configuration.SkipCatalogAndLanguageDeletions)
            {
                await catalogPublisher.OnDeleteProductsByCatalogIdRequested(unit.RemovedCatalogIds);
                await catalogPublisher.OnDeleteProductsByLanguageIdRequested(unit.RemovedLanguageIds);
            }

            foreach (var catalog in unit.Catalogs)
            {
                var pageNumber = 1;
                foreach (var page in catalog.Products.Take((int)Math.Min(int.MaxValue, _configuration.MaxChangedProductsPerCatalog)).Chunk(_configuration.ChangedProductsPageSize))
                {
                    await catalogPublisher.OnChangedProductsFound(page, pageNumber++, catalog.CatalogId);
                }

                catalogPublisher.OnCatalogReadCompleted(catalog.CatalogId);
            }

            if (!_configuration.SkipListingDeletions)
            {
                foreach (var page in unit.DeletedListings.Chunk(_configuration.DeletedListingsPageSize))
                {
                    catalogPublisher.OnDeleteIndividualProductsRequested(page);
                }
            }
        }

        public ListingPublishStatus CreatePublishingStatus(long catalogId, long productId, string language, PublishingAction action, string listingId) =>
            new ListingPublishStatus
            {
                OperatingUnitNumber = _operatingUnitNumber,
                CatalogId = catalogId,
                ProductId = productId,
                LanguageId = language,
                AppliedActionValue = (int)action,
                ChannelListingId = listingId,
            };

        public Task StorePublishingStatuses(IEnumerable<ListingPublishStatus> statuses)
        {
            foreach (var batch in statuses.Chunk(_configuration.PublishingStatusesBatchSize))
            {
                _context.Server.StoreListingStatuses(batch);
            }

            return Task.CompletedTask;
        }
    }
}
