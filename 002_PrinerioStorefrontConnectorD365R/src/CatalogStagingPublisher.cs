/*
 * Turns catalog products from a catalog reader into serialized DTOs and saves each one as a
 * staging document tagged with the store id, group and current set. For every changed product it
 * saves either a kit or a product document, then media documents for the product image and for
 * each variant's images. Individual deletion requests become deletion documents. Catalog-wide and
 * language-wide deletions are not staged. Variant property values are recorded under the first
 * configured language, while product properties keep their own translation language. Per-language
 * listing publish statuses come from the Publisher and are serialized into each product DTO.
 */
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

namespace Prinerio.Storefront.Connector.D365Retail91.Staging
{
    /// <summary>
    /// Stages catalog data synchronously: each callback finishes its saves before returning, and
    /// the task-returning callbacks hand back an already completed task.
    /// </summary>
    public class CatalogStagingPublisher : ICatalogPublisher
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly IReadOnlyCollection<string> _languages;
        private readonly string _storeId;
        private readonly string _group;
        /// <summary>
        /// Passed unchanged into every StagingDocument, together with the store id and group, so
        /// every document from this instance carries the same set number.
        /// </summary>
        private readonly int _currentSet;
        private readonly Publisher _publisher;
        private readonly IRuntimeProfilingItem _profilingItem;
        /// <summary>
        /// Taken from the first entry of the languages collection, so the constructor throws if
        /// that collection is empty.
        /// </summary>
        private readonly string _defaultLanguage;

        public CatalogStagingPublisher(
            IStagingRepository stagingRepository,
            ISerializer serializer,
            IReadOnlyCollection<string> languages,
            string storeId,
            string group,
            int currentSet,
            Publisher publisher,
            IRuntimeProfilingItem profilingItem)
        {
            _stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _languages = languages ?? throw new ArgumentNullException(nameof(languages));
            // Store id and group are not validated and are copied into documents as given, null
            // included.
            _storeId = storeId;
            _group = group;
            _currentSet = currentSet;
            _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            _profilingItem = profilingItem ?? throw new ArgumentNullException(nameof(profilingItem));
            _defaultLanguage = _languages.First();
        }

        /// <summary>
        /// Rises by one per product, only after that product's document and media documents have
        /// been saved; deletions are not counted.
        /// </summary>
        public int ItemsPublished { get; set; }

        public Task OnChangedProductsFound(IEnumerable<Product> changedProducts, int pageNumberInCatalog, long catalogId)
        {
            // The products are materialized once so the count given to the sub-item matches the
            // loop and the source is enumerated a single time.
            Product[] products = changedProducts.ToArray();
            IRuntimeProfilingItem progress = _profilingItem.CreateSubItem($"Staging product and product media [page {pageNumberInCatalog}]", products.Length);

            foreach (Product changedProduct in products)
            {
                progress.MonitorStep(() =>
                    {
                        // Kits get a kit DTO with kit groups and a variant map but no listings;
                        // other products get variations and per-language listings.
                        if (changedProduct.IsKit)
                        {
                            ProductKitDto productKit = CreateProductKitDto(changedProduct, catalogId);
                            // The document id is "pk_" plus the record id, e.g. record 5637144576
                            // gives "pk_5637144576".
                            StagingDocument productKitStagingDocument = new StagingDocument($"pk_{productKit.RecordId}", _serializer.Serialize(productKit), StagingType.ProductKit, _storeId, _group, _currentSet);
                            _stagingRepository.Save(productKitStagingDocument);
                        }
                        else
                        {
                            ProductDto product = CreateProductDto(changedProduct, catalogId);
                            StagingDocument productStagingDocument = new StagingDocument($"p_{product.RecordId}", _serializer.Serialize(product), StagingType.Product, _storeId, _group, _currentSet);
                            _stagingRepository.Save(productStagingDocument);
                        }

                        // Media is staged after the product or kit document, for both kinds of
                        // product.
                        StageMedia(changedProduct);

                        // A product whose staging throws earlier in this step is not counted.
                        ItemsPublished++;
                    },
                    1);
            }

            // All saves have already happened in the loop, so a completed task is returned.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Nothing remains to do when a catalog read completes, because every page was saved as it
        /// arrived.
        /// </summary>
        public void OnCatalogReadCompleted(long catalogId)
        {
        }

        /// <summary>
        /// Catalog-wide deletions produce no staging documents.
        /// </summary>
        public Task OnDeleteProductsByCatalogIdRequested(IEnumerable<long> catalogs)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Language-wide deletions produce no staging documents.
        /// </summary>
        public Task OnDeleteProductsByLanguageIdRequested(IEnumerable<string> languageIds)
        {
            return Task.FromResult(false);
        }

        public void OnDeleteIndividualProductsRequested(IEnumerable<ListingIdentity> ids)
        {
            // A count of 0 is given because the ids arrive as an enumerable whose size is not
            // known up front.
            IRuntimeProfilingItem progress = _profilingItem.CreateSubItem("Staging product deletions", 0);
            foreach (ListingIdentity id in ids)
            {
                progress.MonitorStep(() =>
                    {
                        // Throws InvalidDataException when the identity lacks a product id or a
                        // catalog id.
                        ProductDeletionDto productDeletionDto = CreateProductDeletionDto(id);

                        // The id is "pd_" plus the product id only. Deletions of the same product
                        // for different languages or catalogs therefore share one document id.
                        _stagingRepository.Save(new StagingDocument($"pd_{productDeletionDto.RecordId}", _serializer.Serialize(productDeletionDto), StagingType.ProductDeletion, _storeId, _group, _currentSet));
                    },
                    1);
            }
        }

        /// <summary>
        /// Saves the product image under the product's record id, then one media document per
        /// variant.
        /// </summary>
        private void StageMedia(Product product)
        {
            // No product-level media document is saved when the product has no image.
            if (product.Image != null)
            {
                // The media type follows the kit flag, matching the document type chosen in
                // OnChangedProductsFound.
                StagingType mediaType = product.IsKit ? StagingType.ProductKitMedia : StagingType.Media;

                StageMedia(product.RecordId, product.Image.Items, mediaType);
            }

            // One media document is staged per variant; a variant with several image sets gets
            // the images of all its sets in that document.
            foreach (var variationMediaLocations in GetVariants(product)
                .Where(variation => variation.Images != null)
                .SelectMany(variation => variation.Images, (variation, locations) => new { variation, locations })
                .Where(x => x.locations != null)
                .GroupBy(x => x.variation.DistinctProductVariantId, x => x.locations.Items)
                .Select(x => new { variationId = x.Key, Items = x.SelectMany(items => items.OrEmpty()) }))
            {
                // GetVariants already rejects variants without an id, so the fallback to 0 only
                // turns the nullable group key into a long.
                StageMedia(variationMediaLocations.variationId ?? 0, variationMediaLocations.Items, StagingType.ProductVariationMedia);
            }
        }

        private void StageMedia(long recordId, IEnumerable<RichMediaLocationsRichMediaLocation> locations, StagingType stagingType)
        {
            // URLs that differ only in letter case count as one media item, e.g. ".../A.jpg" and
            // ".../a.jpg" give a single MediaDto.
            var media = locations.OrEmpty()
                .Distinct(x => x.Url, StringComparer.OrdinalIgnoreCase)
                .Select(CreateMediaDto)
                .ToArray();

            // The document is saved even when no media remain, so an image with no items still
            // produces an empty media document.
            EntryMediaDto entryMedia = new EntryMediaDto
                {
                    RecordId = recordId.ToString(), Media = media
                };

            // Product, kit and variant media all use the "m_" prefix with their own record id.
            _stagingRepository.Save(new StagingDocument($"m_{recordId}", _serializer.Serialize(entryMedia), stagingType, _storeId, _group, _currentSet));
        }

        /// <summary>
        /// Properties are built in a fixed order: the variant's translated properties, then the
        /// eight dimension properties, then extension properties with a recognized value type, then
        /// ItemId and the three prices.
        /// </summary>
        private VariationDto CreateVariationDto(ProductVariant variation)
        {
            List<IPropertyDto> variantProperties = CreatePropertyDtos(variation.PropertiesAsList).ToList();
            // These eight entries are added for every variant, even when their values are null.
            PropertyDto[] defaultVariantProperties =
                {
                    CreatePropertyDto("Color", PropertyType.String, variation.Color),
                    CreatePropertyDto("ColorId", PropertyType.String, variation.ColorId),
                    CreatePropertyDto("Configuration", PropertyType.String, variation.Configuration),
                    CreatePropertyDto("ConfigId", PropertyType.String, variation.ConfigId),
                    CreatePropertyDto("Size", PropertyType.String, variation.Size),
                    CreatePropertyDto("SizeId", PropertyType.String, variation.SizeId),
                    CreatePropertyDto("Style", PropertyType.String, variation.Style),
                    CreatePropertyDto("StyleId", PropertyType.String, variation.StyleId)
                };

            // Extension properties with no recognized value map to null and are filtered out here.
            IEnumerable<PropertyDto> extensionProperties = variation.ExtensionProperties
                .Select(CreatePropertyDto)
                .Where(property => property != null);

            variantProperties.AddRange(defaultVariantProperties);
            variantProperties.AddRange(extensionProperties);
            variantProperties.Add(CreatePropertyDto("ItemId", PropertyType.String, variation.ItemId));
            variantProperties.Add(CreatePropertyDto("Price", PropertyType.Number, variation.Price));
            variantProperties.Add(CreatePropertyDto("BasePrice", PropertyType.Number, variation.BasePrice));
            variantProperties.Add(CreatePropertyDto("AdjustedPrice", PropertyType.Number, variation.AdjustedPrice));

            // GetVariants has already rejected variants without an id, so GetValueOrDefault never
            // falls back to 0 here.
            return new VariationDto
                {
                    RecordId = variation.DistinctProductVariantId.GetValueOrDefault().ToString(),
                    ProductNumber = variation.ProductNumber,
                    Properties = variantProperties.ToArray()
                };
        }

        /// <summary>
        /// Records the value under the default language only, regardless of how many languages are
        /// configured.
        /// </summary>
        private PropertyDto CreatePropertyDto(string keyName, PropertyType propertyType, object value)
        {
            PropertyDto propertyDto = new PropertyDto
                {
                    KeyName = keyName,
                    PropertyType = propertyType
                };

            propertyDto.Value.Add(value, _defaultLanguage);

            return propertyDto;
        }

        /// <summary>
        /// Returns null when the property value has no field set, and callers drop those nulls.
        /// </summary>
        private PropertyDto CreatePropertyDto(CommerceProperty property)
        {
            var valueAndType = GetValueAndPropertyType(property.Value);

            return valueAndType == null ? null : CreatePropertyDto(property.Key, valueAndType.Item2, valueAndType.Item1);
        }

        /// <summary>
        /// For each language, builds one publish status per variant plus one for the product
        /// itself. For example, 2 languages and 3 variants give two entries of 4 statuses each.
        /// </summary>
        private ProductDto CreateProductDto(Product product, long catalogId)
        {
            string productName = product.ProductName;
            Dictionary<string, string> serializedListings = new Dictionary<string, string>();

            foreach (string language in _languages)
            {
                List<ListingPublishStatus> variantListings = CreateVariantListings(catalogId, language, product);
                variantListings.Add(_publisher.CreatePublishingStatus(catalogId, product.RecordId, language, PublishingAction.Fine, product.RecordId.ToString()));

                // Dictionary.Add throws if the languages collection lists the same language twice.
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

        /// <summary>
        /// Kits carry no variations or serialized listings; their variant relationships come from
        /// ExtractVariantMap.
        /// </summary>
        private ProductKitDto CreateProductKitDto(Product productKit, long catalogId)
        {
            string productKitName = productKit.ProductName;

            return new ProductKitDto
                {
                    RecordId = productKit.RecordId.ToString(),
                    ProductKitName = productKitName,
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
            ProductCompositionInformation compositionInformation = productKit.CompositionInformation;

            // A missing composition, missing kit definition, or null or empty line list all yield
            // an empty group list instead of an error.
            if (compositionInformation?.KitDefinition?.KitLineDefinitions == null || !compositionInformation.KitDefinition.KitLineDefinitions.Any())
            {
                return new List<ProductKitGroup>();
            }

            List<ProductKitGroup> kitGroups = new List<ProductKitGroup>();
            int kitLineNumber = 0;
            foreach (KitLineDefinition kitLine in compositionInformation.KitDefinition.KitLineDefinitions)
            {
                // GroupName is the zero-based position of the kit line, e.g. the third line is
                // named "2".
                ProductKitGroup productKitGroup = new ProductKitGroup
                    {
                        GroupName = kitLineNumber.ToString(),
                        RecordIds = kitLine.SubstituteProductIds.Select(x => x.ToString()).ToList()
                    };
                kitGroups.Add(productKitGroup);
                kitLineNumber++;
            }

            return kitGroups;
        }

        private List<ListingPublishStatus> CreateVariantListings(long catalogId, string language, Product product)
        {
            return GetVariants(product).Select(x =>
                {
                    // GetVariants has already rejected variants without an id, so the default of 0
                    // is not reached.
                    long variantId = x.DistinctProductVariantId.GetValueOrDefault();

                    return _publisher.CreatePublishingStatus(catalogId, variantId, language, PublishingAction.Fine, variantId.ToString());
                })
                .ToList();
        }

        /// <summary>
        /// Called several times per product: for variations, for each language's listings and for
        /// media. The same validation therefore runs on each call.
        /// </summary>
        private static IEnumerable<ProductVariant> GetVariants(Product product)
        {
            // A product without composition or variant information is treated as having no variants,
            // so it is staged with empty variations and no variant listings instead of failing.
            if (product.CompositionInformation?.VariantInformation == null)
            {
                return Enumerable.Empty<ProductVariant>();
            }

            // One variant without an id makes the whole product fail, because the exception is
            // thrown before any variant is returned.
            if (product.CompositionInformation.VariantInformation.Variants.Any(productVariant => !productVariant.DistinctProductVariantId.HasValue))
            {
                throw new InvalidDataException($"Product {product.RecordId} ({product.ItemId}) has a variation without a DistinctProductVariantId");
            }

            return product.CompositionInformation.VariantInformation.Variants;
        }

        /// <summary>
        /// A relation with no related product id is staged as "0".
        /// </summary>
        private static ICollection<IRelationDto> CreateRelationDtos(Product product)
        {
            return product.RelatedProducts
                .Select(x => new RelationDto
                {
                    RelationName = x.RelationName,
                    RelatedProductRecordId = x.RelatedProductRecordId.GetValueOrDefault().ToString()
                }).ToArray();
        }

        /// <summary>
        /// Merges translations by key name into one DTO per key, adding a value for each language.
        /// For example, "Brand" in two languages becomes one DTO with two values. The type is taken
        /// from the first occurrence.
        /// </summary>
        private static ICollection<IPropertyDto> CreatePropertyDtos(ObservableCollection<ProductPropertyTranslation> propertyTranslations)
        {
            var propertyDtos = new Dictionary<string, IPropertyDto>();
            foreach (ProductPropertyTranslation translation in propertyTranslations)
            {
                string language = translation.TranslationLanguage;
                foreach (ProductProperty property in translation.TranslatedProperties)
                {
                    IPropertyDto propertyDto = propertyDtos.GetValueOrDefault(property.KeyName);

                    if (propertyDto == null)
                    {
                        // The new DTO starts with no values; the value for this language is added
                        // just below.
                        propertyDto = CreatePropertyDto(property);
                        propertyDtos.Add(propertyDto.KeyName, propertyDto);
                    }

                    propertyDto.Value.Add(property.ValueString, language);
                }
            }

            return propertyDtos.Values.ToList();
        }

        private static PropertyDto CreatePropertyDto(ProductProperty property)
        {
            // Parses the name of the property's type value into PropertyType, and throws
            // ArgumentException if no member has that name.
            return new PropertyDto
                {
                    KeyName = property.KeyName, PropertyType = (PropertyType) Enum.Parse(typeof(PropertyType), property.PropertyTypeValue.ToString())
                };
        }

        /// <summary>
        /// Fields are checked in a fixed order and the first one set wins, so a value with both a
        /// string and a boolean set becomes a String property. Returns null when no field is set.
        /// </summary>
        private static Tuple<object, PropertyType> GetValueAndPropertyType(CommercePropertyValue propertyValue)
        {
            if (propertyValue.StringValue != null)
            {
                return new Tuple<object, PropertyType>(propertyValue.StringValue, PropertyType.String);
            }

            if (propertyValue.BooleanValue.HasValue)
            {
                return new Tuple<object, PropertyType>(propertyValue.BooleanValue, PropertyType.Boolean);
            }

            if (propertyValue.DecimalValue.HasValue)
            {
                return new Tuple<object, PropertyType>(propertyValue.DecimalValue, PropertyType.Number);
            }

            if (propertyValue.IntegerValue.HasValue)
            {
                return new Tuple<object, PropertyType>(propertyValue.IntegerValue, PropertyType.Integer);
            }

            if (propertyValue.LongValue.HasValue)
            {
                return new Tuple<object, PropertyType>(propertyValue.LongValue, PropertyType.Long);
            }

            if (propertyValue.ByteValue.HasValue)
            {
                return new Tuple<object, PropertyType>(propertyValue.ByteValue, PropertyType.Byte);
            }

            if (propertyValue.DateTimeOffsetValue.HasValue)
            {
                return new Tuple<object, PropertyType>(propertyValue.DateTimeOffsetValue, PropertyType.Date);
            }

            return null;
        }

        private static ProductDeletionDto CreateProductDeletionDto(ListingIdentity id)
        {
            if (!id.ProductId.HasValue)
            {
                throw new InvalidDataException("There is an ListingIdentity that doesn't have an ProductId..");
            }

            if (!id.CatalogId.HasValue)
            {
                throw new InvalidDataException($"The ListingIdentity {id.ProductId} doesn't have a CatalogId");
            }

            // LanguageId is copied as given and may be null; only the product and catalog ids are
            // validated.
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
                    Url = Uri.UnescapeDataString(media.Url),
                };
        }

        private static long GetValidCategoryId(Product product)
        {
            // Uses the primary category when it is set and non-zero, otherwise the first listed
            // category, or 0 when there are none. For example, no primary category with categories
            // [12, 40] gives 12.
            return (product.PrimaryCategoryId.GetValueOrDefault() == 0 ? product.CategoryIds.FirstOrDefault() : product.PrimaryCategoryId.GetValueOrDefault());
        }
    }
}
