/*
 * Turns changed commerce products into serialized staging documents and saves them through the
 * staging repository, stamping each with the store id, group and set number. For a page of changed
 * products, OnChangedProductsFound builds three sequences: product or kit documents, product media
 * documents and variant media documents. It joins them, splits them into chunks and saves each
 * chunk as a profiled step. Each DTO is passed through its configured extender collection before
 * serialization. Deletion requests for individual listings become one document each, while
 * catalog-wide and language-wide deletions and read completion do nothing here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders;
using Prinerio.Storefront.Connector.VELSAZO.Staging.Extensions;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Extensions;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
using Microsoft.Dynamics.Commerce.RetailProxy;
using PropertyDto = Prinerio.Storefront.Connector.Common.Catalog.PropertyDto;

namespace Prinerio.Storefront.Connector.VELSAZO.Staging
{
    /// <summary>
    /// Publisher that writes catalog changes to staging storage instead of publishing them
    /// directly; every document it creates carries _storeId, _group and _currentSet.
    /// </summary>
    public class CatalogStagingPublisher : ICatalogPublisher
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        /// <summary>
        /// Each language gets its own serialized listing entry on a product, and the first language
        /// labels the Color, Size, Style and Configuration variant properties, so an empty
        /// collection makes First() throw InvalidOperationException there.
        /// </summary>
        private readonly IReadOnlyCollection<string> _languages;
        private readonly string _storeId;
        private readonly string _group;
        private readonly int _currentSet;
        /// <summary>
        /// Used only to build ListingPublishStatus entries for products and their variants.
        /// </summary>
        private readonly Publisher _publisher;
        private readonly IRuntimeProfilingItem _profilingItem;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        private readonly IReadOnlyCollection<IStagingProductExtender> _stagingProductExtenders;
        private readonly IReadOnlyCollection<IStagingProductKitExtender> _stagingProductKitExtenders;
        private readonly IReadOnlyCollection<IStagingCatalogMediaExtender> _stagingCatalogMediaExtenders;

        public CatalogStagingPublisher(
            IStagingRepository stagingRepository,
            ISerializer serializer,
            IReadOnlyCollection<string> languages,
            string storeId,
            string group,
            int currentSet,
            Publisher publisher,
            IRuntimeProfilingItem profilingItem,
            IDatabaseStagingSettings databaseStagingSettings,
            IReadOnlyCollection<IStagingProductExtender> stagingProductExtenders,
            IReadOnlyCollection<IStagingProductKitExtender> stagingProductKitExtenders,
            IReadOnlyCollection<IStagingCatalogMediaExtender> stagingCatalogMediaExtenders)
        {
            _stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _languages = languages ?? throw new ArgumentNullException(nameof(languages));
            _storeId = storeId;
            _group = group;
            _currentSet = currentSet;
            _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            _profilingItem = profilingItem ?? throw new ArgumentNullException(nameof(profilingItem));
            _databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            _stagingProductExtenders = stagingProductExtenders ?? throw new ArgumentNullException(nameof(stagingProductExtenders));
            _stagingProductKitExtenders = stagingProductKitExtenders ?? throw new ArgumentNullException(nameof(stagingProductKitExtenders));
            _stagingCatalogMediaExtenders = stagingCatalogMediaExtenders ?? throw new ArgumentNullException(nameof(stagingCatalogMediaExtenders));
        }

        /// <summary>
        /// Extenders run in collection order, each receiving the previous one's result; with no
        /// extenders the input DTO is returned unchanged.
        /// </summary>
        public IProductDto ProductExtender(IProductDto productDto, Product product)
        {
            foreach (var extender in _stagingProductExtenders)
                productDto = extender.Extend(productDto, product);
            return productDto;
        }

        /// <summary>
        /// Same chaining as ProductExtender, applied to kit DTOs.
        /// </summary>
        public IProductKitDto ProductKitExtender(IProductKitDto productKitDto, Product product)
        {
            foreach (var extender in _stagingProductKitExtenders)
                productKitDto = extender.Extend(productKitDto, product);
            return productKitDto;
        }

        /// <summary>
        /// Extenders receive the full location list, including entries whose URLs were dropped as
        /// case-insensitive duplicates when the media DTOs were built.
        /// </summary>
        public IEntryMediaDto MediaExtender(IEntryMediaDto entryMediaDto, IReadOnlyCollection<RichMediaLocationsRichMediaLocation> richMediaLocations)
        {
            foreach (var extender in _stagingCatalogMediaExtenders)
                entryMediaDto = extender.Extend(entryMediaDto, richMediaLocations);
            return entryMediaDto;
        }

        public Task OnChangedProductsFound(IEnumerable<Product> changedProducts, int pageNumberInCatalog, long catalogId)
        {
            // Materialized once because the array is read by all three document generators and its
            // Length is the profiling total.
            var changedProductsEnumerated = changedProducts.ToArray();
            var profilingItem = _profilingItem.CreateSubItem(
                $"Staging product and product media [page {pageNumberInCatalog}]",
                changedProductsEnumerated.Length);

            // The concatenated sequence is split into chunks of StagingWritingChunkSize.
            // GetVariants can throw InvalidDataException for a variant without an id, which stops
            // this page before the chunk that needed it is saved.
            var stagingDocumentChunks = profilingItem.Monitor(
                () => GetProductsWithVariantsStagingDocuments(changedProductsEnumerated, catalogId)
                    .Concat(GetProductImageStagingDocuments(changedProductsEnumerated))
                    .Concat(GetVariationImageStagingDocuments(changedProductsEnumerated)))
                .ToChunks(_databaseStagingSettings.StagingWritingChunkSize);

            foreach (var stagingDocumentChunk in stagingDocumentChunks)
                profilingItem.MonitorStep(() => _stagingRepository.Save(stagingDocumentChunk), stagingDocumentChunk.Count);

            // A completed task is returned; all work above runs synchronously.
            return Task.FromResult(false);
        }

        public void OnCatalogReadCompleted(long catalogId)
        {
            // NO-OP
        }

        /// <summary>
        /// Catalog-wide deletions are not staged; the call completes without acting.
        /// </summary>
        public Task OnDeleteProductsByCatalogIdRequested(IEnumerable<long> catalogs)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Language-wide deletions are likewise ignored.
        /// </summary>
        public Task OnDeleteProductsByLanguageIdRequested(IEnumerable<string> languageIds)
        {
            return Task.FromResult(false);
        }

        public void OnDeleteIndividualProductsRequested(IEnumerable<ListingIdentity> ids)
        {
            // The sub-item starts with a total of 0; each identity is then reported as a step of
            // 1.
            var profilingItem = _profilingItem.CreateSubItem("Staging product deletions", 0);
            foreach (var id in ids)
            {
                // Each identity is converted and saved in its own step, so an identity missing
                // ProductId or CatalogId throws and ends the loop after the earlier identities
                // were already passed to Save.
                profilingItem.MonitorStep(
                    () =>
                    {
                        var productDeletionDto = CreateProductDeletionDto(id);
                        _stagingRepository.Save(
                            new StagingDocument(
                                "pd_" + productDeletionDto.RecordId,
                                _serializer.Serialize(productDeletionDto),
                                StagingType.ProductDelete,
                                _storeId, _group, _currentSet));
                    },
                    1);
            }
        }

        private IEnumerable<StagingDocument> GetProductsWithVariantsStagingDocuments(
            IEnumerable<Product> products, long catalogId)
        {
            // One document per product, whether it is a kit or not.
            return products.Select(product => CreateProductStagingDocument(product, catalogId));
        }

        private IEnumerable<StagingDocument> GetProductImageStagingDocuments(IEnumerable<Product> products)
        {
            // Products with a null Image get no media document; kits are tagged ProductKitMedia so
            // they stay apart from ordinary product media.
            return products
                .Where(x => x.Image != null)
                .Select(x => CreateMediaStagingDocument(x.RecordId, x.Image.Items, x.IsKit ? StagingType.ProductKitMedia : StagingType.ProductMedia));
        }

        private IEnumerable<StagingDocument> GetVariationImageStagingDocuments(IEnumerable<Product> products)
        {
            // Flattens every product's variants, skips null Images collections and null entries,
            // then groups by variant id. For example, a variant 5 with two image entries of two
            // URLs each yields one VariationMedia document with four locations before
            // deduplication.
            return products
                .SelectMany(GetVariants)
                .Where(variation => variation.Images != null)
                .SelectMany(variation => variation.Images, (variation, locations) => new { variation, locations })
                .Where(x => x.locations != null)
                .GroupBy(x => x.variation.DistinctProductVariantId, x => x.locations.Items)
                .Select(x => new { DistinctProductVariantId = x.Key, Locations = x.SelectMany(items => items.OrEmpty()) })
                .Select(x => CreateMediaStagingDocument(x.DistinctProductVariantId.GetValueOrDefault(), x.Locations, StagingType.VariationMedia));
        }

        private StagingDocument CreateProductStagingDocument(Product changedProduct, long catalogId)
        {
            // Kits and plain products use different DTOs, key prefixes and staging types.
            if (changedProduct.IsKit)
            {
                var productKitDto = CreateProductKitDto(changedProduct, catalogId);
                var actualProductKitDto = ProductKitExtender(productKitDto, changedProduct);
                // The key uses the RecordId from before extension, so an extender that changes
                // RecordId does not change the document key.
                return new StagingDocument("pk_" + productKitDto.RecordId, _serializer.Serialize(actualProductKitDto),
                                            StagingType.ProductKit, _storeId,
                                            _group, _currentSet);
            }
            else
            {
                var productDto = CreateProductDto(changedProduct, catalogId);
                var actualProductDto = ProductExtender(productDto, changedProduct);
                return new StagingDocument("p_" + productDto.RecordId, _serializer.Serialize(actualProductDto),
                                            StagingType.Product, _storeId,
                                            _group, _currentSet);
            }
        }

        private StagingDocument CreateMediaStagingDocument(long recordId, IEnumerable<RichMediaLocationsRichMediaLocation> locations, StagingType stagingType)
        {
            // A null locations sequence becomes an empty array, giving an EntryMediaDto with no
            // media.
            var locationsArray = locations.OrEmpty().ToArray();

            // URLs are compared case-insensitively, so "a.jpg" and "A.JPG" produce a single
            // MediaDto.
            var mediaDtos = locationsArray.OrEmpty()
                .Distinct(x => x.Url, StringComparer.OrdinalIgnoreCase)
                .Select(CreateMediaDto)
                .ToArray();

            var entryMediaDto = new EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = mediaDtos
            };
            var actualEntryMediaDto = MediaExtender(entryMediaDto, locationsArray);

            // Product, kit and variant media all share the "m_" key prefix; only the staging type
            // tells them apart.
            return
                new StagingDocument(
                    $"m_{recordId}",
                    _serializer.Serialize(actualEntryMediaDto),
                    stagingType,
                    _storeId,
                    _group,
                    _currentSet);
        }

        private VariationDto CreateVariationDto(ProductVariant variation)
        {
            // The variant id becomes RecordId, and its own properties are merged per language by
            // CreatePropertyDtos.
            var variationDto = new VariationDto
            {
                RecordId = variation.DistinctProductVariantId.GetValueOrDefault().ToString(),
                ProductNumber = variation.ProductNumber,
                Properties = CreatePropertyDtos(variation.PropertiesAsList)
            };

            // Each of these four attributes is added only when it is not blank, always under the
            // first configured language, and after the variant's own properties.
            if (!string.IsNullOrWhiteSpace(variation.Color))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(_languages.First(), "Color", variation.Color));
            }

            if (!string.IsNullOrWhiteSpace(variation.Size))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(_languages.First(), "Size", variation.Size));
            }

            if (!string.IsNullOrWhiteSpace(variation.Style))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(_languages.First(), "Style", variation.Style));
            }

            if (!string.IsNullOrWhiteSpace(variation.Configuration))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(_languages.First(), "Configuration", variation.Configuration));
            }

            return variationDto;
        }

        private ProductKitDto CreateProductKitDto(Product productKit, long catalogId)
        {
            var productName = productKit.ProductName;

            // Unlike CreateProductDto, kits get no serialized listings or variation DTOs; kit
            // lines are mapped into ProductKitGroups.
            return new ProductKitDto
            {
                RecordId = productKit.RecordId.ToString(),

                ProductKitName = productName,

                CategoryId = GetValidCategoryId(productKit).ToString(),
                Categories = productKit.CategoryIds.Select(x => x.ToString()).ToList(),

                ProductKitGroups = GetKitLines(productKit),

                Properties = CreatePropertyDtos(productKit.ProductProperties),
                Relations = CreateRelationDtos(productKit),
                ProductKitToVariationMap = productKit.ExtractVariantMap(),
                CatalogId = catalogId.ToString()
            };
        }

        private List<ProductKitGroup> GetKitLines(Product productKit)
        {
            // A missing composition, kit definition or line list, or an empty line list, gives an
            // empty group list.
            var compositionInformation = productKit.CompositionInformation;
            if (compositionInformation?.KitDefinition?.KitLineDefinitions == null
                || !compositionInformation.KitDefinition.KitLineDefinitions.Any())
            {
                return new List<ProductKitGroup>();
            }

            var kitLines = new List<ProductKitGroup>();
            int lineGroupNumber = 0;
            // Groups are named by their zero-based position. For example, lines with substitutes
            // [11, 12] and [20] become group "0" holding "11","12" and group "1" holding "20".
            foreach (var kitLineDefinition in compositionInformation.KitDefinition.KitLineDefinitions)
            {
                var groupRecord = new ProductKitGroup
                {
                    GroupName = lineGroupNumber.ToString(),
                    RecordIds = kitLineDefinition.SubstituteProductIds.Select(x => x.ToString()).ToList()
                };
                kitLines.Add(groupRecord);
                lineGroupNumber++;
            }

            return kitLines;
        }

        private ProductDto CreateProductDto(Product product, long catalogId)
        {
            var productName = product.ProductName;

            var serializedListings = new Dictionary<string, string>();
            // For languages "en-us" and "de-de" and product 100 with variants 201 and 202, each
            // dictionary entry serializes three statuses in the order 201, 202, 100. A repeated
            // language makes Dictionary.Add throw ArgumentException.
            foreach (var language in _languages)
            {
                var variantListings = CreateVariantListings(catalogId, language, product);

                // The product's own status is appended after its variants' statuses.
                variantListings.Add(
                    _publisher.CreatePublishingStatus(
                       catalogId,
                       product.RecordId, language,
                       PublishingAction.Publish,
                       product.RecordId.ToString()));

                serializedListings.Add(language, _serializer.Serialize(variantListings));
            }

            return new ProductDto
            {
                RecordId = product.RecordId.ToString(),
                ProductName = productName,
                CategoryId = GetValidCategoryId(product).ToString(),

                Categories = product.CategoryIds.Select(x => x.ToString()).ToList(),
                Variations = GetVariants(product).Select(CreateVariationDto).ToArray(),
                Properties = CreatePropertyDtos(product.ProductProperties),
                Relations = CreateRelationDtos(product),
                SerializedListings = serializedListings,
                CatalogId = catalogId.ToString()
            };
        }

        private List<ListingPublishStatus> CreateVariantListings(long catalogId, string language, Product product)
        {
            return
                GetVariants(product)
                    .Select(x =>
                        {
                            // Safe to default because GetVariants guarantees every variant has an
                            // id; the id is also passed as the listing's string identifier.
                            var productVariantId = x.DistinctProductVariantId.GetValueOrDefault();
                            return _publisher.CreatePublishingStatus(
                                catalogId,
                                productVariantId, language,
                                PublishingAction.Publish,
                                productVariantId.ToString());
                        })
                    .ToList();
        }

        private static IEnumerable<ProductVariant> GetVariants(Product product)
        {
            // A product without composition or variant information is treated as having no variants.
            if (product.CompositionInformation?.VariantInformation == null)
                return Enumerable.Empty<ProductVariant>();

            // Rejecting missing ids here means every caller can read DistinctProductVariantId
            // without a null check.
            if (
                product.CompositionInformation.VariantInformation.Variants.Any(
                    productVariant => !productVariant.DistinctProductVariantId.HasValue))
            {
                throw new InvalidDataException(
                    $"Product {product.RecordId} ({product.ItemId}) has a variation without a DistinctProductVariantId");
            }

            return product.CompositionInformation.VariantInformation.Variants;
        }

        private static ICollection<IRelationDto> CreateRelationDtos(Product product)
        {
            // A relation without a related id gets "0" as its record id.
            return product.RelatedProducts.Select(x => new RelationDto
            {
                RelationName = x.RelationName,
                RelatedProductRecordId = x.RelatedProductRecordId.GetValueOrDefault().ToString()
            }).ToArray();
        }

        private static ICollection<IPropertyDto> CreatePropertyDtos(ObservableCollection<ProductPropertyTranslation> propertyTranslations)
        {
            // Keyed by property KeyName so that translations of the same property merge into one
            // DTO.
            var propertyDtos = new Dictionary<string, IPropertyDto>();
            foreach (ProductPropertyTranslation translation in propertyTranslations)
            {
                string language = translation.TranslationLanguage;
                foreach (ProductProperty property in translation.TranslatedProperties)
                {
                    // The first translation that contains a key creates the DTO and fixes its
                    // PropertyType; later translations only add values. For example, Weight in
                    // "en-us" and "de-de" yields one Weight DTO holding two language values.
                    var propertyDto = propertyDtos.GetValueOrDefault(property.KeyName);
                    if (propertyDto == null)
                    {
                        propertyDto = CreatePropertyDto(property);
                        propertyDtos.Add(propertyDto.KeyName, propertyDto);
                    }
                    // Each language's ValueString is added to the same DTO's Value alongside its
                    // language.
                    propertyDto.Value.Add(property.ValueString, language);
                }
            }

            return propertyDtos.Values.ToList();
        }

        private static PropertyDto CreatePropertyDto(ProductProperty property)
        {
            return new PropertyDto
            {
                KeyName = property.KeyName,
                PropertyType = (PropertyType)Enum.Parse(typeof(PropertyType), property.PropertyTypeValue.ToString())
            };
        }

        private static ProductDeletionDto CreateProductDeletionDto(ListingIdentity id)
        {
            // Both ids are required for a deletion document; LanguageId is copied as-is and may be
            // null.
            if (!id.ProductId.HasValue)
                throw new InvalidDataException("There is an ListingIdentity that doesn't have an ProductId..");
            if (!id.CatalogId.HasValue)
                throw new InvalidDataException($"The ListingIdentity {id.ProductId} doesn't have a CatalogId");

            return new ProductDeletionDto
            {
                RecordId = id.ProductId.GetValueOrDefault().ToString(),
                CatalogId = id.CatalogId.GetValueOrDefault().ToString(),
                LanguageId = id.LanguageId
            };
        }

        private static MediaDto CreateMediaDto(RichMediaLocationsRichMediaLocation media)
        {
            return new MediaDto
            {
                AltText = media.AltText,
                Url = Uri.UnescapeDataString(media.Url)
            };
        }

        private static long GetValidCategoryId(Product product)
        {
            // A null or zero primary category falls back to the first entry in CategoryIds, or 0
            // when that is empty. For example, primary null with categories [7, 9] yields 7, while
            // primary 3 yields 3.
            if (product.PrimaryCategoryId.GetValueOrDefault() == 0)
                return product.CategoryIds.FirstOrDefault();
            return product.PrimaryCategoryId.GetValueOrDefault();
        }
    }
}
