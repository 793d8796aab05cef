// Stand-in for the host framework that loads a connector: the staging DTOs that connectors fill and serialize.
using System.Collections.Generic;

namespace Prinerio.Storefront.Connector.Common.Catalog
{
    /// <summary>
    /// The numbers are the PropertyTypeValue codes of the retail server's product properties.
    /// </summary>
    public enum PropertyType
    {
        Unassigned = 0,
        Undefined = Unassigned,
        Boolean = 1,
        Byte = 2,
        DateTimeOffset = 3,
        Date = DateTimeOffset,
        Decimal = 4,
        Number = Decimal,
        Int = 5,
        Integer = Int,
        Long = 6,
        String = 7,
    }

    /// <summary>
    /// Values by language; each language keeps its values in the order they were added.
    /// </summary>
    public class LocalizedValue : Dictionary<string, List<object>>
    {
        public void Add(object value, string language)
        {
            if (!TryGetValue(language, out var values))
            {
                values = new List<object>();
                this[language] = values;
            }

            values.Add(value);
        }
    }

    public interface IPropertyDto
    {
        string KeyName { get; }
        LocalizedValue Value { get; }
    }

    public class PropertyDto : IPropertyDto
    {
        public string KeyName { get; set; }
        public PropertyType PropertyType { get; set; }
        public LocalizedValue Value { get; set; } = new LocalizedValue();

        public static PropertyDto CreateProperty(string language, string keyName, object value)
        {
            var property = new PropertyDto { KeyName = keyName, PropertyType = PropertyType.String };
            property.Value.Add(value, language);
            return property;
        }
    }

    public interface IStoreDto
    {
    }

    public class StoreDto : IStoreDto
    {
        public string Name { get; set; }
        public string RecordId { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public class CategoryNodeDto
    {
        public string Name { get; set; }
        public string ParentCategory { get; set; }
        public string RecordId { get; set; }
        public IEnumerable<IPropertyDto> Properties { get; set; }
    }

    public interface ICategoryTreeDto
    {
    }

    public class CategoryTreeDto : ICategoryTreeDto
    {
        public CategoryTreeDto(IEnumerable<CategoryNodeDto> nodes)
        {
            Nodes = nodes;
        }

        public IEnumerable<CategoryNodeDto> Nodes { get; }
    }

    public class MediaDto
    {
        public string AltText { get; set; }
        public string Url { get; set; }
    }

    public interface IEntryMediaDto
    {
    }

    public class EntryMediaDto : IEntryMediaDto
    {
        public string RecordId { get; set; }
        public ICollection<MediaDto> Media { get; set; }
    }

    public interface IRelationDto
    {
    }

    public class RelationDto : IRelationDto
    {
        public string RelationName { get; set; }
        public string RelatedProductRecordId { get; set; }
    }

    public class VariationDto
    {
        public string RecordId { get; set; }
        public string ProductNumber { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public interface IProductDto
    {
    }

    public class ProductDto : IProductDto
    {
        public string RecordId { get; set; }
        public string ProductName { get; set; }
        public string CategoryId { get; set; }
        public ICollection<string> Categories { get; set; }
        public ICollection<VariationDto> Variations { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
        public ICollection<IRelationDto> Relations { get; set; }
        public IDictionary<string, string> SerializedListings { get; set; }
        public string CatalogId { get; set; }
    }

    public class ProductKitGroup
    {
        public string GroupName { get; set; }
        public ICollection<string> RecordIds { get; set; }
    }

    public interface IProductKitDto
    {
    }

    public class ProductKitDto : IProductKitDto
    {
        public string RecordId { get; set; }
        public string ProductKitName { get; set; }
        public string CategoryId { get; set; }
        public ICollection<string> Categories { get; set; }
        public ICollection<ProductKitGroup> ProductKitGroups { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
        public ICollection<IRelationDto> Relations { get; set; }
        public IDictionary<long, IEnumerable<long>> ProductKitToVariationMap { get; set; }
        public string CatalogId { get; set; }
    }

    public class ProductDeletionDto
    {
        public string RecordId { get; set; }
        public string CatalogId { get; set; }
        public string LanguageId { get; set; }
    }
}
