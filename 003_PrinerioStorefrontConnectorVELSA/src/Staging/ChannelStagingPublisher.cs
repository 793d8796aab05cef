/*
 * Receives channel data through the IChannelPublisher callbacks and writes it to the staging
 * repository as serialized StagingDocuments tagged with store id, group and current set.
 * OnChannelInformationAvailable stages three kinds of records in order: a minimal store document,
 * one category-tree document, and one media document per category. The category media documents
 * are saved in chunks sized by the staging settings. Before serialization, each DTO is passed
 * through its injected extenders in turn, with each one receiving the previous extender's result.
 * Single-language property values are stored under the first language in the list passed to the
 * constructor.
 */
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Extensions;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Microsoft.Dynamics.Commerce.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Prinerio.Storefront.Connector.VELSAZO.Staging
{
    public class ChannelStagingPublisher : IChannelPublisher
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly string _storeId;
        private readonly string _group;
        private readonly int _currentSet;
        private readonly IRuntimeProfilingItem _profilingItem;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        private readonly IReadOnlyCollection<IStagingStoreExtender> _stagingStoreExtenders;
        private readonly IReadOnlyCollection<IStagingCategoryTreeExtender> _stagingCategoryTreeExtenders;
        private readonly IReadOnlyCollection<IStagingChannelMediaExtender> _stagingChannelMediaExtenders;
        /// <summary>
        /// First language from the constructor's list, used as the language key for every
        /// non-translated property value.
        /// </summary>
        private readonly string _defaultLanguage;

        public ChannelStagingPublisher(IStagingRepository stagingRepository, ISerializer serializer, IReadOnlyCollection<string> languages, string storeId, string group, int currentSet, IRuntimeProfilingItem profilingItem, IDatabaseStagingSettings databaseStagingSettings, IReadOnlyCollection<IStagingStoreExtender> stagingStoreExtenders, IReadOnlyCollection<IStagingCategoryTreeExtender> stagingCategoryTreeExtenders, IReadOnlyCollection<IStagingChannelMediaExtender> stagingChannelMediaExtenders)
        {
            _stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _storeId = storeId;
            _group = group;
            _currentSet = currentSet;
            _profilingItem = profilingItem ?? throw new ArgumentNullException(nameof(profilingItem));
            _databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            _stagingStoreExtenders = stagingStoreExtenders ?? throw new ArgumentNullException(nameof(stagingStoreExtenders));
            _stagingCategoryTreeExtenders = stagingCategoryTreeExtenders ?? throw new ArgumentNullException(nameof(stagingCategoryTreeExtenders));
            _stagingChannelMediaExtenders = stagingChannelMediaExtenders ?? throw new ArgumentNullException(nameof(stagingChannelMediaExtenders));

            // A null or empty language list is rejected with ArgumentNullException, because there
            // would be no default language to assign.
            if (languages.IsNullOrEmpty())
            {
                throw new ArgumentNullException(nameof(languages));
            }

            _defaultLanguage = languages.First();
        }

        /// <summary>
        /// Chains the store extenders so each receives the previous one's output; with no extenders
        /// the input is returned unchanged.
        /// </summary>
        public IStoreDto StoreExtender(IStoreDto storeDto)
        {
            foreach (IStagingStoreExtender extender in _stagingStoreExtenders)
            {
                storeDto = extender.Extend(storeDto);
            }

            return storeDto;
        }

        /// <summary>
        /// Same chaining as StoreExtender, but the raw categories and their attributes are also
        /// passed to every category-tree extender.
        /// </summary>
        public ICategoryTreeDto CategoryExtender(ICategoryTreeDto categoryTreeDto, IReadOnlyCollection<Category> categories, IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory)
        {
            foreach (IStagingCategoryTreeExtender extender in _stagingCategoryTreeExtenders)
            {
                categoryTreeDto = extender.Extend(categoryTreeDto, categories, attributesByCategory);
            }

            return categoryTreeDto;
        }

        /// <summary>
        /// Same chaining for media; each extender also sees the unfiltered media locations,
        /// including any duplicates that were dropped from the DTO.
        /// </summary>
        public IEntryMediaDto MediaExtender(IEntryMediaDto mediaDto, IReadOnlyCollection<MediaLocation> mediaLocations)
        {
            foreach (IStagingChannelMediaExtender extender in _stagingChannelMediaExtenders)
            {
                mediaDto = extender.Extend(mediaDto, mediaLocations);
            }

            return mediaDto;
        }

        /// <summary>
        /// Runs the three staging phases in a fixed order, each timed under its own profiling
        /// sub-item.
        /// </summary>
        public void OnChannelInformationAvailable(PublishingParameters parameters, bool isPublishingRequested)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // Materializes the categories once, so the tree, the count and the media pass all use
            // the same array.
            Category[] axCategories = parameters.Categories.ToArray();

            // The store phase reports a count of 0 because it writes a single document that does
            // not depend on the categories.
            _profilingItem.CreateSubItem("Staging store", 0).Monitor(() =>
            {
                StoreDto store = CreateStoreDto();
                IStoreDto extendedStore = StoreExtender(store);
                var doc = new StagingDocument("store", _serializer.Serialize(extendedStore), StagingType.Store, _storeId, _group, _currentSet);
                _stagingRepository.Save(doc);
            });

            _profilingItem.CreateSubItem("Staging categories", axCategories.Length).Monitor(() =>
            {
                // All categories go into one flat tree document, and each node holds its parent's
                // record id rather than nested children.
                CategoryTreeDto categoryTree = new CategoryTreeDto(axCategories.Select(category => CreateCategoryDto(category, parameters.CategoriesAttributes)).ToArray());
                ICategoryTreeDto extendedCategoryTreeDto = CategoryExtender(categoryTree, axCategories, parameters.CategoriesAttributes);
                var categoriesDoc = new StagingDocument("categories", _serializer.Serialize(extendedCategoryTreeDto), StagingType.Categories, _storeId, _group, _currentSet);
                _stagingRepository.Save(categoriesDoc);
            });

            IRuntimeProfilingItem categoryMediaProfilingItem = _profilingItem.CreateSubItem("Staging category media", axCategories.Length);
            // Assigned inside Monitor, so the chunks are only available after that call returns
            // and the loop below can run.
            IEnumerable<IReadOnlyCollection<StagingDocument>> categoryMediaChunks = null;
            categoryMediaProfilingItem.Monitor(() =>
            {
                IEnumerable<StagingDocument> categoryMedia = axCategories.Select(x => GetStageMedia(x.RecordId, x.Images, StagingType.CategoryMedia));

                categoryMediaChunks = categoryMedia.ToChunks(_databaseStagingSettings.StagingWritingChunkSize);
            });

            // Saves each chunk as one repository call and records its document count as a step, so
            // progress reaches the category total. For example, with 250 categories and a chunk
            // size of 100, there are three saves of 100, 100 and 50.
            foreach (IReadOnlyCollection<StagingDocument> chunk in categoryMediaChunks)
            {
                categoryMediaProfilingItem.MonitorStep(() =>
                {
                    _stagingRepository.Save(chunk);
                }, chunk.Count);
            }
        }

        /// <summary>
        /// Builds properties in this order: extension properties, then at most one "Name" property
        /// with translations, then category attributes.
        /// </summary>
        private CategoryNodeDto CreateCategoryDto(Category category, Dictionary<long, IEnumerable<AttributeCategory>> attributesByCategory)
        {
            // A category with no attribute entry gets no attribute properties instead of a null
            // failure.
            IEnumerable<AttributeCategory> attributes = attributesByCategory.GetValueOrDefault(category.RecordId) ?? Enumerable.Empty<AttributeCategory>();

            return new CategoryNodeDto
            {
                Name = category.Name,
                ParentCategory = ParseParentCategory(category.ParentCategory.GetValueOrDefault()),
                RecordId = category.RecordId.ToString(),
                Properties = category.ExtensionProperties.Select(CreatePropertyDto).Concat(this.CreatePropertyForName(category.NameTranslations)).Concat(attributes.Select(CreatePropertyDto)).ToArray()
            };
        }

        /// <summary>
        /// Produces at most one property; when there are no translations it produces none. Each
        /// translation adds its text under its own language.
        /// </summary>
        private IEnumerable<PropertyDto> CreatePropertyForName(ObservableCollection<TextValueTranslation> nameTranslations)
        {
            if (nameTranslations.Count < 1)
            {
                yield break;
            }

            var localizedName = new LocalizedValue();

            foreach (TextValueTranslation textValueTranslation in nameTranslations)
            {
                localizedName.Add(textValueTranslation.Text, textValueTranslation.Language);
            }

            yield return new PropertyDto()
            {
                KeyName = "Name",
                PropertyType = PropertyType.String,
                Value = localizedName
            };
        }

        /// <summary>
        /// A value of 0 marks a root category and becomes null. A missing ParentCategory also
        /// reaches here as 0 through GetValueOrDefault. Any other id becomes its decimal string,
        /// for example 42 becomes "42".
        /// </summary>
        private string ParseParentCategory(long parentCategory)
        {
            if (parentCategory.Equals(0))
            {
                return null;
            }
            else
            {
                return parentCategory.ToString();
            }
        }

        /// <summary>
        /// Only the record id is filled in here; the name and properties are left for the store
        /// extenders.
        /// </summary>
        private StoreDto CreateStoreDto()
        {
            return new StoreDto
            {
                Name = null,
                RecordId = _storeId,
                Properties = new Collection<IPropertyDto>() { }
            };
        }

        /// <summary>
        /// A null location list is treated as empty, so a category with no images still gets a
        /// document with an empty media array. Locations with the same Uri, compared without regard
        /// to case, produce one MediaDto. The document key is "m_" plus the record id, for example
        /// "m_42".
        /// </summary>
        private StagingDocument GetStageMedia(long recordId, IEnumerable<MediaLocation> locations, StagingType stagingType)
        {
            MediaLocation[] axMediaLocations = locations.OrEmpty().ToArray();

            MediaDto[] mediaDtos = axMediaLocations
                .OrEmpty()
                .Distinct(x => x.Uri, StringComparer.OrdinalIgnoreCase)
                .Select(CreateMediaDto).ToArray();

            var entryMedia = new EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = mediaDtos
            };

            IEntryMediaDto extendedEntryMediaDto = MediaExtender(entryMedia, axMediaLocations);

            return new StagingDocument($"m_{recordId}", _serializer.Serialize(extendedEntryMediaDto), stagingType, _storeId, _group, _currentSet);
        }

        /// <summary>
        /// The stored URL is unescaped, for example "a%20b.png" becomes "a b.png".
        /// </summary>
        private static MediaDto CreateMediaDto(MediaLocation media)
        {
            return new MediaDto
            {
                AltText = media.AltText,
                Url = Uri.UnescapeDataString(media.Uri)
            };
        }

        /// <summary>
        /// Stores the property's value under the default language only, with the property type
        /// taken from the same value.
        /// </summary>
        private PropertyDto CreatePropertyDto(CommerceProperty property)
        {
            var localizedValue = new LocalizedValue();
            localizedValue.Add(ParsePropertyValue(property.Value), _defaultLanguage);

            return new PropertyDto
            {
                KeyName = property.Key,
                Value = localizedValue,
                PropertyType = ParsePropertyType(property.Value)
            };
        }

        private PropertyDto CreatePropertyDto(AttributeCategory property)
        {
            var localizedValue = new LocalizedValue();
            localizedValue.Add(ParsePropertyValue(property.Value), _defaultLanguage);

            return new PropertyDto
            {
                KeyName = property.KeyName,
                Value = localizedValue,
                PropertyType = ParsePropertyType(property.Value)
            };
        }

        /// <summary>
        /// Checks the typed fields in a fixed order and returns the first that is non-null. If
        /// every field is null, the CommercePropertyValue itself is returned.
        /// </summary>
        private static object ParsePropertyValue(CommercePropertyValue value)
        {
            if (value.BooleanValue != null)
            {
                return value.BooleanValue;
            }
            else if (value.ByteValue != null)
            {
                return value.ByteValue;
            }
            else if (value.DateTimeOffsetValue != null)
            {
                return value.DateTimeOffsetValue;
            }
            else if (value.DecimalValue != null)
            {
                return value.DecimalValue;
            }
            else if (value.IntegerValue != null)
            {
                return value.IntegerValue;
            }
            else if (value.LongValue != null)
            {
                return value.LongValue;
            }
            else if (value.StringValue != null)
            {
                return value.StringValue;
            }

            return value;
        }

        /// <summary>
        /// Uses the same check order as ParsePropertyValue, so the reported type always matches the
        /// returned value; change the two together. If no field is set, the type is Undefined.
        /// </summary>
        private static PropertyType ParsePropertyType(CommercePropertyValue value)
        {
            if (value.BooleanValue != null)
            {
                return PropertyType.Boolean;
            }
            else if (value.ByteValue != null)
            {
                return PropertyType.Byte;
            }
            else if (value.DateTimeOffsetValue != null)
            {
                return PropertyType.Date;
            }
            else if (value.DecimalValue != null)
            {
                return PropertyType.Decimal;
            }
            else if (value.IntegerValue != null)
            {
                return PropertyType.Int;
            }
            else if (value.LongValue != null)
            {
                return PropertyType.Long;
            }
            else if (value.StringValue != null)
            {
                return PropertyType.String;
            }

            return PropertyType.Undefined;
        }

        /// <summary>
        /// Left empty: product attributes are not validated or staged by this publisher.
        /// </summary>
        public void OnValidateProductAttributes(IEnumerable<AttributeProduct> attributes)
        {
        }
    }
}
