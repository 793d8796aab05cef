/*
 * Channel callback for the SDK publisher that turns channel data into staging documents. When
 * channel information arrives it saves, in order, one store document, one category tree document
 * and one media document per category. The tree holds every category with its extension
 * properties, name translations and category attributes. Every document is tagged with the store
 * id, group and set given at construction, and is serialized with the shared serializer. Property
 * values that carry a single value are recorded under the first language passed in, and the
 * constructor requires that language to exist.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Staging
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Prinerio.Storefront.Connector.Common;
    using Prinerio.Storefront.Connector.Common.Staging;
    using Prinerio.Storefront.Connector.Diagnostics;
    using Prinerio.Storefront.Connector.Extensions;
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;

    using AxCategory = Microsoft.Dynamics.Commerce.RetailProxy.Category;
    using AxAttributeCategory = Microsoft.Dynamics.Commerce.RetailProxy.AttributeCategory;
    using AxAttributeProduct = Microsoft.Dynamics.Commerce.RetailProxy.AttributeProduct;
    using AxCommerceProperty = Microsoft.Dynamics.Commerce.RetailProxy.CommerceProperty;
    using AxCommercePropertyValue = Microsoft.Dynamics.Commerce.RetailProxy.CommercePropertyValue;
    using AxMediaLocation = Microsoft.Dynamics.Commerce.RetailProxy.MediaLocation;
    using AxTextValueTranslation = Microsoft.Dynamics.Commerce.RetailProxy.TextValueTranslation;
    using IEnumerableExtensions = Microsoft.Dynamics.Commerce.Runtime.IEnumerableExtensions;

    public class ChannelStagingPublisher : IChannelPublisher
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly string _storeId;
        private readonly string _group;
        private readonly int _currentSet;
        private readonly IRuntimeProfilingItem _profilingItem;
        /// <summary>
        /// First entry of the languages collection. It is the language used for every property
        /// value that has no translations.
        /// </summary>
        private readonly string _defaultLanguage;

        public ChannelStagingPublisher(
            IStagingRepository stagingRepository,
            ISerializer serializer,
            IReadOnlyCollection<string> languages,
            string storeId,
            string group,
            int currentSet,
            IRuntimeProfilingItem profilingItem)
        {
            this._stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            this._serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            this._storeId = storeId;
            this._group = group;
            this._currentSet = currentSet;
            this._profilingItem = profilingItem ?? throw new ArgumentNullException(nameof(profilingItem));

            // A null or an empty language list is rejected with ArgumentNullException, even when
            // the list is only empty, so First below always has an element.
            if (IEnumerableExtensions.IsNullOrEmpty(languages))
            {
                throw new ArgumentNullException(nameof(languages));
            }

            this._defaultLanguage = languages.First();
        }

        public void OnChannelInformationAvailable(PublishingParameters parameters, bool isPublishingRequested)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // Materialized once, so the same category array feeds the sub-item counts, the tree
            // document and the media loop.
            var axCategories = parameters.Categories.ToArray();

            // Each staging phase runs inside its own named profiling sub-item created from the
            // step's profiling item.
            this._profilingItem.CreateSubItem("Staging store", 0).Monitor(() =>
            {
                var store = this.CreateStoreDto();
                // The store is saved under the fixed key "store". Its DTO carries only the store
                // id, a null name and an empty property collection.
                var document = new StagingDocument("store", this._serializer.Serialize(store), StagingType.Store, this._storeId, this._group, this._currentSet);
                this._stagingRepository.Save(document);
            });

            this._profilingItem.CreateSubItem("Staging categories", axCategories.Length).Monitor(() =>
            {
                // All categories go into a single CategoryTreeDto document keyed "categories".
                // Parent links are kept as record ids rather than as nesting.
                var dto = new Common.Catalog.CategoryTreeDto(axCategories.Select(category => this.CreateCategoryDto(category, parameters.CategoriesAttributes)).ToArray());
                var document = new StagingDocument("categories", this._serializer.Serialize(dto), StagingType.Category, this._storeId, this._group, this._currentSet);
                this._stagingRepository.Save(document);
            });

            // Media are staged as one document per category, and each category counts as one
            // monitored step. A category without images still produces a document, with an empty
            // media array.
            var mediaItem = this._profilingItem.CreateSubItem("Staging category media", axCategories.Length);
            foreach (var category in axCategories)
            {
                mediaItem.MonitorStep(() => this.StageMedia(category.RecordId, category.Images, StagingType.CategoryMedia), 1);
            }
        }

        /// <summary>
        /// Properties are joined in this order: extension properties, then one Name property built
        /// from the translations, then the category attributes found by record id. Example: a
        /// category with 2 extension properties, 3 name translations and 1 attribute gets 4
        /// properties.
        /// </summary>
        private Common.Catalog.CategoryNodeDto CreateCategoryDto(AxCategory category, Dictionary<long, IEnumerable<AxAttributeCategory>> attributesByCategory)
        {
            // When the lookup for this record id yields null, no attribute properties are added
            // instead of failing.
            var categoryAttributes = attributesByCategory.GetValueOrDefault(category.RecordId) ?? Enumerable.Empty<AxAttributeCategory>();

            return new Common.Catalog.CategoryNodeDto
            {
                Name = category.Name,
                ParentCategory = this.ParseParentCategory(category.ParentCategory.GetValueOrDefault()),
                RecordId = category.RecordId.ToString(),
                Properties = category.ExtensionProperties
                    .Select(this.CreatePropertyDto)
                            .Concat(this.CreatePropertyForName(category.NameTranslations))
                    .Concat(categoryAttributes.Select(this.CreatePropertyDto))
                    .ToArray()
            };
        }

        /// <summary>
        /// Yields nothing when there are no translations, so no empty Name property is added.
        /// Otherwise it yields one String property that holds every translated text keyed by its
        /// language.
        /// </summary>
        private IEnumerable<Common.Catalog.PropertyDto> CreatePropertyForName(ObservableCollection<AxTextValueTranslation> nameTranslations)
        {
            if(nameTranslations.Count <1)
            {
                yield break;
            }

            var localizedValue = new Common.Catalog.LocalizedValue();

            foreach (var propertyTranslation in nameTranslations)
            {
                // Add takes the text first and the language second, the same order
                // CreatePropertyDto uses.
                localizedValue.Add(propertyTranslation.Text, propertyTranslation.Language);
            }

            yield return new Common.Catalog.PropertyDto
                    {
                        KeyName = "Name",
                        PropertyType = Common.Catalog.PropertyType.String,
                        Value = localizedValue
                    };
        }


        /// <summary>
        /// 0 means there is no parent. Example: 0 gives null and 42 gives "42".
        /// </summary>
        private string ParseParentCategory(long parentCategory) => parentCategory.Equals(0)
            ? null
            : parentCategory.ToString();

        /// <summary>
        /// Create dto store from ax channel 
        /// </summary>
        private Common.Catalog.StoreDto CreateStoreDto() => new Common.Catalog.StoreDto
        {
            Name = null,
            RecordId = this._storeId,
            Properties = new Collection<Common.Catalog.IPropertyDto>(),
        };

        /// <summary>
        /// Images are deduplicated by URI, ignoring case, before they are converted to media DTOs.
        /// </summary>
        private void StageMedia(long recordId, IEnumerable<AxMediaLocation> locations, StagingType stagingType)
        {
            var images = locations.OrEmpty()
                .Distinct(x => x.Uri, StringComparer.OrdinalIgnoreCase)
                .Select(CreateMediaDto)
                .ToArray();

            var dto = new Common.Catalog.EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = images,
            };
            // The document key is m_ followed by the record id, so record 42 gives m_42. The
            // staging type passed in decides which media kind the document is stored as.
            this._stagingRepository.Save(new StagingDocument($"m_{recordId}", this._serializer.Serialize(dto), stagingType, this._storeId, this._group, this._currentSet));
        }

        /// <summary>
        /// The URI is percent-decoded, so an escaped %20 becomes a space in the stored URL.
        /// </summary>
        private static Common.Catalog.MediaDto CreateMediaDto(AxMediaLocation media) => new Common.Catalog.MediaDto
        {
            AltText = media.AltText,
            Url = Uri.UnescapeDataString(media.Uri),
        };

        /// <summary>
        /// Extension properties get a single value under the default language. The value and the
        /// type both come from the same CommercePropertyValue, read in a fixed slot order.
        /// </summary>
        private Common.Catalog.PropertyDto CreatePropertyDto(AxCommerceProperty property)
        {
            var value = new Common.Catalog.LocalizedValue();
            value.Add(ParsePropertyValue(property.Value), this._defaultLanguage);

            return new Common.Catalog.PropertyDto
            {
                KeyName = property.Key,
                Value = value,
                PropertyType = ParsePropertyType(property.Value),
            };
        }

        /// <summary>
        /// Same mapping for category attributes, with KeyName as the property key.
        /// </summary>
        private Common.Catalog.PropertyDto CreatePropertyDto(AxAttributeCategory property)
        {
            var value = new Common.Catalog.LocalizedValue();
            value.Add(ParsePropertyValue(property.Value), this._defaultLanguage);

            return new Common.Catalog.PropertyDto
            {
                KeyName = property.KeyName,
                Value = value,
                PropertyType = ParsePropertyType(property.Value),
            };
        }
        /// <summary>
        /// Returns the first non-null typed slot, in the order boolean, byte, date-time offset,
        /// decimal, integer, long, string. When no slot is set, the CommercePropertyValue object
        /// itself is returned. Example: a value holding both IntegerValue 3 and StringValue "3"
        /// yields 3.
        /// </summary>
        private static object ParsePropertyValue(AxCommercePropertyValue value)
        {
            if (value.BooleanValue != null)
            {
                return value.BooleanValue;
            }

            if (value.ByteValue != null)
            {
                return value.ByteValue;
            }

            if (value.DateTimeOffsetValue != null)
            {
                return value.DateTimeOffsetValue;
            }

            if (value.DecimalValue != null)
            {
                return value.DecimalValue;
            }

            if (value.IntegerValue != null)
            {
                return value.IntegerValue;
            }

            if (value.LongValue != null)
            {
                return value.LongValue;
            }

            if (value.StringValue != null)
            {
                return value.StringValue;
            }

            return value;
        }

        /// <summary>
        /// Checks the slots in the same order as ParsePropertyValue, so the reported type matches
        /// the value returned. Unassigned matches the case where the whole object is returned.
        /// </summary>
        private static Common.Catalog.PropertyType ParsePropertyType(AxCommercePropertyValue value)
        {
            if (value.BooleanValue != null)
            {
                return Common.Catalog.PropertyType.Boolean;
            }

            if (value.ByteValue != null)
            {
                return Common.Catalog.PropertyType.Byte;
            }

            if (value.DateTimeOffsetValue != null)
            {
                return Common.Catalog.PropertyType.DateTimeOffset;
            }

            if (value.DecimalValue != null)
            {
                return Common.Catalog.PropertyType.Decimal;
            }

            if (value.IntegerValue != null)
            {
                return Common.Catalog.PropertyType.Int;
            }

            if (value.LongValue != null)
            {
                return Common.Catalog.PropertyType.Long;
            }

            if (value.StringValue != null)
            {
                return Common.Catalog.PropertyType.String;
            }

            return Common.Catalog.PropertyType.Unassigned;
        }

        /// <summary>
        /// No action is taken for product attributes during channel staging.
        /// </summary>
        public void OnValidateProductAttributes(IEnumerable<AxAttributeProduct> attributes)
        {
        }
    }
}
