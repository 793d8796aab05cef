// Stand-in for the retail server's client proxy: the entities that the connector reads, filled from the retail server stand-in's data file.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Dynamics.Commerce.RetailProxy
{
    public class CommercePropertyValue
    {
        public bool? BooleanValue { get; set; }
        public byte? ByteValue { get; set; }
        public DateTimeOffset? DateTimeOffsetValue { get; set; }
        public decimal? DecimalValue { get; set; }
        public int? IntegerValue { get; set; }
        public long? LongValue { get; set; }
        public string StringValue { get; set; }
    }

    public class CommerceProperty
    {
        public string Key { get; set; }
        public CommercePropertyValue Value { get; set; }
    }

    public class TextValueTranslation
    {
        public string Language { get; set; }
        public string Text { get; set; }
    }

    public class MediaLocation
    {
        public string Uri { get; set; }
        public string AltText { get; set; }
    }

    public class Category
    {
        public long RecordId { get; set; }
        public string Name { get; set; }
        public long? ParentCategory { get; set; }
        public ObservableCollection<CommerceProperty> ExtensionProperties { get; set; } = new ObservableCollection<CommerceProperty>();
        public ObservableCollection<TextValueTranslation> NameTranslations { get; set; } = new ObservableCollection<TextValueTranslation>();
        public ObservableCollection<MediaLocation> Images { get; set; } = new ObservableCollection<MediaLocation>();
    }

    public class AttributeCategory
    {
        public string KeyName { get; set; }
        public CommercePropertyValue Value { get; set; }
    }

    public class AttributeProduct
    {
        public string KeyName { get; set; }
    }

    public class RichMediaLocationsRichMediaLocation
    {
        public string Url { get; set; }
        public string AltText { get; set; }
    }

    public class RichMediaLocations
    {
        public ObservableCollection<RichMediaLocationsRichMediaLocation> Items { get; set; } = new ObservableCollection<RichMediaLocationsRichMediaLocation>();
    }

    public class ProductProperty
    {
        public string KeyName { get; set; }
        public string ValueString { get; set; }
        public int PropertyTypeValue { get; set; }
    }

    public class ProductPropertyTranslation
    {
        public string TranslationLanguage { get; set; }
        public ObservableCollection<ProductProperty> TranslatedProperties { get; set; } = new ObservableCollection<ProductProperty>();
    }

    public class ProductVariant
    {
        public long? DistinctProductVariantId { get; set; }
        public string ProductNumber { get; set; }
        public string ItemId { get; set; }
        public string Color { get; set; }
        public string ColorId { get; set; }
        public string Size { get; set; }
        public string SizeId { get; set; }
        public string Style { get; set; }
        public string StyleId { get; set; }
        public string Configuration { get; set; }
        public string ConfigId { get; set; }
        public decimal Price { get; set; }
        public decimal BasePrice { get; set; }
        public decimal AdjustedPrice { get; set; }
        public ObservableCollection<ProductPropertyTranslation> PropertiesAsList { get; set; } = new ObservableCollection<ProductPropertyTranslation>();
        public ObservableCollection<CommerceProperty> ExtensionProperties { get; set; } = new ObservableCollection<CommerceProperty>();
        public ObservableCollection<RichMediaLocations> Images { get; set; } = new ObservableCollection<RichMediaLocations>();
    }

    public class ProductVariantInformation
    {
        public ObservableCollection<ProductVariant> Variants { get; set; } = new ObservableCollection<ProductVariant>();
    }

    public class KitLineDefinition
    {
        public ObservableCollection<long> SubstituteProductIds { get; set; } = new ObservableCollection<long>();
    }

    public class KitComponentKey
    {
        public long DistinctProductId { get; set; }
    }

    public class KitVariantContent
    {
        public long KitVariantId { get; set; }
        public ObservableCollection<KitComponentKey> KitComponentKeyList { get; set; } = new ObservableCollection<KitComponentKey>();
    }

    public class KitDefinition
    {
        public ObservableCollection<KitLineDefinition> KitLineDefinitions { get; set; } = new ObservableCollection<KitLineDefinition>();
        public ObservableCollection<KitVariantContent> KitVariantToComponentMap { get; set; } = new ObservableCollection<KitVariantContent>();
    }

    public class ProductCompositionInformation
    {
        public ProductVariantInformation VariantInformation { get; set; }
        public KitDefinition KitDefinition { get; set; }
    }

    public class RelatedProduct
    {
        public string RelationName { get; set; }
        public long? RelatedProductRecordId { get; set; }
    }

    public class Product
    {
        public long RecordId { get; set; }
        public string ItemId { get; set; }
        public string ProductName { get; set; }
        public bool IsKit { get; set; }
        public long? PrimaryCategoryId { get; set; }
        public ObservableCollection<long> CategoryIds { get; set; } = new ObservableCollection<long>();
        public ProductCompositionInformation CompositionInformation { get; set; }
        public RichMediaLocations Image { get; set; }
        public ObservableCollection<ProductPropertyTranslation> ProductProperties { get; set; } = new ObservableCollection<ProductPropertyTranslation>();
        public ObservableCollection<RelatedProduct> RelatedProducts { get; set; } = new ObservableCollection<RelatedProduct>();
    }

    public class ListingIdentity
    {
        public long? ProductId { get; set; }
        public long? CatalogId { get; set; }
        public string LanguageId { get; set; }
    }

    /// <summary>
    /// The publishing status of one listing (a product or variant of a catalog, in one language).
    /// </summary>
    public class ListingPublishStatus
    {
        public string OperatingUnitNumber { get; set; }
        public long CatalogId { get; set; }
        public long ProductId { get; set; }
        public string LanguageId { get; set; }
        public string ChannelListingId { get; set; }
        public int AppliedActionValue { get; set; }
        public int PublishStatusValue { get; set; }
        public string StatusMessage { get; set; }
    }

    public class ChannelLanguage
    {
        public string LanguageId { get; set; }
    }

    public class OrgUnitConfiguration
    {
        public ObservableCollection<ChannelLanguage> Languages { get; set; } = new ObservableCollection<ChannelLanguage>();
    }
}
