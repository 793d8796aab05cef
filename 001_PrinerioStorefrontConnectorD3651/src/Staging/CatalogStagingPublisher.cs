/*
 * Turns changed catalog products and deletion requests into serialized staging documents and saves
 * them to a repository, each stamped with the store id, group and current set. For each product it
 * builds a kit or product DTO, saves it, then saves one media document for the product image and
 * one per variant, and counts the product in ItemsPublished. Product DTOs embed, per language, a
 * serialized list of publishing statuses from the Publisher covering every variant plus the
 * product itself. Document ids are prefixed by kind: "pk_", "p_", "pd_" and "m_". Catalog-wide
 * deletions, language-wide deletions and read completion stage nothing.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Staging
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Prinerio.Storefront.Connector.Common;
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Prinerio.Storefront.Connector.Common.Staging;
    using Prinerio.Storefront.Connector.Diagnostics;
    using Prinerio.Storefront.Connector.D3651707CU12.Staging.Extensions;
    using Prinerio.Storefront.Connector.Extensions;
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public class CatalogStagingPublisher : ICatalogPublisher
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        /// <summary>
        /// Listings are serialized once for every language here, but the fixed variant dimensions
        /// (Color, Size, Style, Configuration) are labelled with the first language only.
        /// </summary>
        private readonly IReadOnlyCollection<string> _languages;
        private readonly string _storeId;
        private readonly string _group;
        /// <summary>
        /// Stored with the store id and group on every document this instance saves, so all
        /// documents from one run share the same set number.
        /// </summary>
        private readonly int _currentSet;
        private readonly Publisher _publisher;
        private readonly IRuntimeProfilingItem _profilingItem;

        /// <summary>
        /// The store id and group are passed to documents as given and are not null-checked, unlike
        /// the reference arguments.
        /// </summary>
        public CatalogStagingPublisher(IStagingRepository stagingRepository, ISerializer serializer, IReadOnlyCollection<string> languages, string storeId, string group, int currentSet, Publisher publisher, IRuntimeProfilingItem profilingItem)
        {
            this._stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            this._serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            this._languages = languages ?? throw new ArgumentNullException(nameof(languages));
            this._storeId = storeId;
            this._group = group;
            this._currentSet = currentSet;
            this._publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            this._profilingItem = profilingItem ?? throw new ArgumentNullException(nameof(profilingItem));
        }

        /// <summary>
        /// Incremented once per product, only after its product or kit document and its media
        /// documents have been saved; a product that throws part-way is not counted.
        /// </summary>
        public int ItemsPublished { get; set; }

        public Task OnChangedProductsFound(IEnumerable<Product> changedProducts, int pageNumberInCatalog, long catalogId)
        {
            // Materialized once so the count given to the profiling sub-item and the loop see the
            // same products without enumerating the source twice.
            var products = changedProducts.ToArray();

            // The sub-item is sized by product count and each product reports a step weight of 1.
            var profilingItem = this._profilingItem.CreateSubItem($"Staging product and product media [page {pageNumberInCatalog}]", products.Length);

            foreach (var changedProduct in products)
            {
                profilingItem.MonitorStep(() =>
                {
                    // Kits and plain products use different DTOs, staging types and id prefixes,
                    // so a kit with record id 5 is saved as "pk_5" and a product as "p_5".
                    if (changedProduct.IsKit)
                    {
                        var productKitDto = this.CreateProductKitDto(changedProduct, catalogId);
                        var productKitDocument = new StagingDocument($"pk_{productKitDto.RecordId}",
                                                                          this._serializer.Serialize(productKitDto),
                                                                          StagingType.ProductKit,
                                                                          this._storeId,
                                                                          this._group,
                                                                          this._currentSet);

                        this._stagingRepository.Save(productKitDocument);
                    }
                    else
                    {
                        var productDto = this.CreateProductDto(changedProduct, catalogId);
                        var productDocument = new StagingDocument($"p_{productDto.RecordId}",
                                                                          this._serializer.Serialize(productDto),
                                                                          StagingType.Product,
                                                                          this._storeId,
                                                                          this._group,
                                                                          this._currentSet);

                        this._stagingRepository.Save(productDocument);
                    }

                    // Runs after the product document is saved, so an exception from media staging
                    // leaves that product document in the repository.
                    this.StageMedia(changedProduct);


                    this.ItemsPublished++;
                    

                }, 1);
            }

            // All work above is synchronous; the returned task is already completed.
            return Task.FromResult(false);
        }

        public void OnCatalogReadCompleted(long catalogId)
        {
            // Do nothing.
        }

        public Task OnDeleteProductsByCatalogIdRequested(IEnumerable<long> catalogs)
        {
            // Returns a completed task without staging anything for whole-catalog deletions.
            return Task.FromResult(false);
        }

        public Task OnDeleteProductsByLanguageIdRequested(IEnumerable<string> languageIds)
        {
            // Returns a completed task without staging anything for language-wide deletions.
            return Task.FromResult(false);
        }

        public void OnDeleteIndividualProductsRequested(IEnumerable<ListingIdentity> ids)
        {
            // The sub-item is created with a count of 0 because the ids are not materialized
            // before the loop.
            var profilingItem = this._profilingItem.CreateSubItem("Staging product deletions", 0);

            foreach (var id in ids)
            {
                profilingItem.MonitorStep(
                    () =>
                    {
                        // An identity without a ProductId or CatalogId throws here, before any
                        // document is built for it.
                        var deletionDto = CreateProductDeletionDto(id);
                        var deletionDocument = new StagingDocument(string.Format("pd_{0}", deletionDto.RecordId),
                                                           _serializer.Serialize(deletionDto),
                                                           StagingType.ProductDeletion,
                                                           _storeId,
                                                           _group,
                                                           _currentSet);

                        _stagingRepository.Save(deletionDocument);
                    },
                    1);
            }
        }

        private void StageMedia(Product product)
        {
            // Product-level media is staged only when an image is present, under the product's own
            // record id, with the media type matching kit or product.
            if (product.Image != null)
            {
                var stageType = product.IsKit ? StagingType.ProductKitMedia : StagingType.ProductMedia;

                this.StageMedia(product.RecordId, product.Image.Items, stageType);
            }


            // The image sets of each variant are joined, so a variant with several image sets
            // writes one document with all their images, keyed "m_" plus the variant id.
            var variationMediaLocations = this.GetVariants(product)
                                              .Where(variation => variation.Images != null)
                                              .SelectMany(variation => variation.Images, (variation, locations) => new { variation, locations })
                                              .Where(k => k.locations != null)
                                              .GroupBy(k => k.variation.DistinctProductVariantId, k => k.locations.Items)
                                              .Select(k => new { Id = k.Key, Locations = k.SelectMany(items => items.OrEmpty()) });

            foreach (var variationMediaLocation in variationMediaLocations)
            {
                // GetVariants has already thrown for any null variant id, so the 0 fallback only
                // satisfies the nullable key.
                this.StageMedia(variationMediaLocation.Id ?? 0, variationMediaLocation.Locations, StagingType.VariationMedia);
            }
        }

        private void StageMedia(long recordId, IEnumerable<RichMediaLocationsRichMediaLocation> locations, StagingType stagingType)
        {
            // Locations whose URLs differ only in case collapse to one entry, e.g. "A.jpg" and
            // "a.jpg" give one MediaDto; comparison uses the raw URL, before CreateMediaDto
            // unescapes it. A null or empty location list still yields a saved document with no
            // media.
            var mediaDtos = locations
                            .OrEmpty()
                            .Distinct(x => x.Url, StringComparer.OrdinalIgnoreCase)
                            .Select(this.CreateMediaDto)
                            .ToArray();

            var entryMediaDto = new EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = mediaDtos
            };

            var stagingDocument = new StagingDocument(
                string.Format("m_{0}", recordId),
                _serializer.Serialize(entryMediaDto),
                stagingType,
                _storeId,
                _group,
                _currentSet);

            _stagingRepository.Save(stagingDocument);
        }

        private VariationDto CreateVariationDto(ProductVariant variation)
        {
            // The variant id is known non-null here because GetVariants rejects variants without
            // one.
            var dto = new VariationDto
            {
                RecordId = variation.DistinctProductVariantId.GetValueOrDefault().ToString(),
                ProductNumber = variation.ProductNumber,
                Properties = this.CreatePropertyDtos(variation.PropertiesAsList)
            };

            // The four fixed dimensions are appended after the translated properties; blank or
            // whitespace values are skipped. If the language collection is empty, First() throws
            // InvalidOperationException once any of these is set.
            if (!string.IsNullOrWhiteSpace(variation.Color))
            {
                dto.Properties.Add(PropertyDto.CreateProperty(this._languages.First(), "Color", variation.Color));
            }

            if (!string.IsNullOrWhiteSpace(variation.Size))
            {
                dto.Properties.Add(PropertyDto.CreateProperty(this._languages.First(), "Size", variation.Size));
            }

            if (!string.IsNullOrWhiteSpace(variation.Style))
            {
                dto.Properties.Add(PropertyDto.CreateProperty(this._languages.First(), "Style", variation.Style));
            }

            if (!string.IsNullOrWhiteSpace(variation.Configuration))
            {
                dto.Properties.Add(PropertyDto.CreateProperty(this._languages.First(), "Configuration", variation.Configuration));
            }

            return dto;
        }

        private ProductKitDto CreateProductKitDto(Product productKit, long catalogId)
        {
            var name = productKit.ProductName;

            // The kit name is taken as is, without per-language listings, unlike CreateProductDto.
            return new ProductKitDto
            {
                RecordId = productKit.RecordId.ToString(),
                ProductKitName = name,
                CategoryId = GetValidCategoryId(productKit).ToString(),
                Categories = productKit.CategoryIds.Select(x => x.ToString()).ToList(),
                ProductKitGroups = GetKitLines(productKit),
                Properties = this.CreatePropertyDtos(productKit.ProductProperties),
                Relations = CreateRelationDtos(productKit),
                ProductKitToVariationMap = productKit.ExtractVariantMap(),
                CatalogId = catalogId.ToString()
            };
        }

        private List<ProductKitGroup> GetKitLines(Product productKit)
        {
            var compositionInformation = productKit.CompositionInformation;
            // A kit without line definitions gets an empty group list rather than null.
            if (compositionInformation?.KitDefinition?.KitLineDefinitions == null || !compositionInformation.KitDefinition.KitLineDefinitions.Any())
            {
                return new List<ProductKitGroup>();
            }

            var productKitGroups = new List<ProductKitGroup>();
            var count = 0;
            foreach (var kitLineDefinition in compositionInformation.KitDefinition.KitLineDefinitions)
            {

                // Group names are zero-based positions in definition order, "0", "1" and so on,
                // each holding the line's substitute product ids as strings.
                var productKitGroup = new ProductKitGroup()
                {
                    GroupName = count.ToString(),
                    RecordIds = kitLineDefinition.SubstituteProductIds.Select(x => x.ToString()).ToList()
                };
                productKitGroups.Add(productKitGroup);
                count++;
            }

            return productKitGroups;
        }

        private ProductDto CreateProductDto(Product product, long catalogId)
        {
            var name = product.ProductName;
            var serializedListings = new Dictionary<string, string>();

            // Each language gets the variant statuses followed by one status for the product
            // itself. For product 100 with variants 101 and 102 and languages en-us and de-de, two
            // entries are added, each serializing three statuses ending with 100. A language
            // listed twice makes Dictionary.Add throw ArgumentException.
            foreach (var language in this._languages)
            {
                var variantListings = this.CreateVariantListings(catalogId, language, product);
                variantListings.Add(this._publisher.CreatePublishingStatus(catalogId, product.RecordId, language, PublishingAction.Add, product.RecordId.ToString()));
                serializedListings.Add(language, this._serializer.Serialize(variantListings));
            }

            return new ProductDto
            {
                RecordId = product.RecordId.ToString(),
                ProductName = name,
                CategoryId = GetValidCategoryId(product).ToString(),
                Categories = product.CategoryIds.Select(x => x.ToString()).ToList(),
                Variations = this.GetVariants(product).Select(this.CreateVariationDto).ToArray(),
                Properties = CreatePropertyDtos(product.ProductProperties),
                Relations = CreateRelationDtos(product),
                SerializedListings = serializedListings,
                CatalogId = catalogId.ToString()
            };
        }

        private List<ListingPublishStatus> CreateVariantListings(long catalogId, string language, Product product)
        {
            return this.GetVariants(product).Select(x =>
            {
                // Unreachable fallback in practice: GetVariants throws before any variant with a
                // null id is returned.
                var distinctProductVariantId = x.DistinctProductVariantId ?? 0;

                return this._publisher.CreatePublishingStatus(
                    catalogId,
                    distinctProductVariantId,
                    language,
                    PublishingAction.Add,
                    distinctProductVariantId.ToString());
            }).ToList();
        }

        private IEnumerable<ProductVariant> GetVariants(Product product)
        {
            // A product without composition or variant information simply has no variants; callers
            // rely on an empty sequence, never null.
            if (product.CompositionInformation?.VariantInformation == null)
            {
                return Enumerable.Empty<ProductVariant>();
            }

            // One variant without a DistinctProductVariantId fails the whole product with
            // InvalidDataException, so no product, kit or media document is written for it.
            var anyVariantWithoutId = product.CompositionInformation.VariantInformation.Variants.Any(productVariant => productVariant.DistinctProductVariantId == null);
            if (anyVariantWithoutId)
            {
                throw new InvalidDataException($"Product {product.RecordId} ({product.ItemId}) has a variation without a DistinctProductVariantId");
            }

            return product.CompositionInformation.VariantInformation.Variants;
        }

        private static ICollection<IRelationDto> CreateRelationDtos(Product product)
        {
            // A related product without a record id is written as "0".
            return product.RelatedProducts.Select(x => new RelationDto { RelationName = x.RelationName, RelatedProductRecordId = x.RelatedProductRecordId.GetValueOrDefault().ToString() }).ToArray();
        }

        private ICollection<IPropertyDto> CreatePropertyDtos(ObservableCollection<ProductPropertyTranslation> propertyTranslations)
        {
            // Translations are merged by KeyName into one DTO per key holding a value for each
            // language. "Material" with "Wood" in en-us and "Holz" in de-de becomes one DTO with
            // both values; its PropertyType comes from the first occurrence seen.
            var result = new Dictionary<string, IPropertyDto>();

            foreach (var propertyTranslation in propertyTranslations)
            {
                var language = propertyTranslation.TranslationLanguage;

                foreach (var translatedProperty in propertyTranslation.TranslatedProperties)
                {
                    var dto = result.GetValueOrDefault(translatedProperty.KeyName);

                    if (dto == null)
                    {
                        dto = CreatePropertyDto(translatedProperty);
                        
                        // KeyName on the new DTO is copied from the translated property, so this
                        // key matches the lookup above and later translations of the same key
                        // reuse this DTO.
                        result.Add(dto.KeyName, dto);
                    }

                    dto.Value.Add(translatedProperty.ValueString, language);
                }
            }

            return result.Values.ToList();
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
            // Both the product and catalog ids are required to build the deletion document; the
            // language id is copied as is, including null.
            if (!id.ProductId.HasValue)
            {
                throw new InvalidDataException("There is an ListingIdentity that doesn't have an ProductId..");
            }

            if (!id.CatalogId.HasValue)
            {
                throw new InvalidDataException(string.Format("The ListingIdentity {0} doesn't have a CatalogId", id.ProductId));
            }

            return new ProductDeletionDto
            {
                RecordId = id.ProductId.GetValueOrDefault().ToString(),
                CatalogId = id.CatalogId.GetValueOrDefault().ToString(),
                LanguageId = id.LanguageId
            };
        }

        private MediaDto CreateMediaDto(RichMediaLocationsRichMediaLocation media)
        {
            return new MediaDto
            {
                AltText = media.AltText,
                Url = Uri.UnescapeDataString(media.Url)
            };
        }

        private static long GetValidCategoryId(Product product)
        {
            // A missing or zero primary category falls back to the first listed category: null
            // primary with categories [7, 9] gives 7, and no categories at all gives 0.
            if (product.PrimaryCategoryId.GetValueOrDefault() == 0L)
            {
                return product.CategoryIds.FirstOrDefault();
            }
            return product.PrimaryCategoryId.GetValueOrDefault();
        }
    }
}
