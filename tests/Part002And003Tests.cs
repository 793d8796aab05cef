/*
 * Tests for part 002 (D365Retail91) catalog staging and for part 003 (VELSAZO) channel and catalog
 * staging. The part 003 tests register extenders on the container after Harness has built it. They
 * then check that each staged document is whatever the extender returned, and that with
 * stagingWritingChunkSize 2 the saves recorded in Harness.Saves come in chunks.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.VELSAZO.Staging;
using Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders;
using Xunit;

namespace Prinerio.Storefront.Connector.Tests
{
    public class Part002And003Tests
    {
        [Fact]
        public void Part002StagesFixedVariantPropertiesTypedExtensionPropertiesPricesAndItsMediaTypes()
        {
            using var harness = new Harness(Harness.Unit($"{Data.Shirt},{Data.Kit}"));

            // RunCatalog uses the part as the group, so the documents have to be read with group
            // "002".
            harness.RunCatalog("002");

            var properties = harness.Doc("p_1001", "002")["Variations"][0]["Properties"];
            // Variant 2001's properties are expected in this order: the eight fixed dimension
            // fields, with empty values where the data has none; then the Stock extension
            // property; then ItemId and the three prices. The type numbers expected are 7 on the
            // text fields, 5 on Stock and 4 on the prices.
            Assert.Equal(
                new[]
                {
                    "Color:7:Red", "ColorId:7:R", "Configuration:7:", "ConfigId:7:", "Size:7:M", "SizeId:7:M", "Style:7:", "StyleId:7:",
                    "Stock:5:4", "ItemId:7:SH", "Price:4:10.5", "BasePrice:4:12", "AdjustedPrice:4:9.5",
                },
                properties.Select(p => $"{p["KeyName"]}:{p["PropertyType"]}:{p["Value"]["en-us"][0]}"));
            // Part 002 stages product media as Media and variant media as ProductVariationMedia,
            // where part 001 uses ProductMedia and VariationMedia.
            Assert.Equal(
                new[] { ("m_1001", StagingType.Media), ("m_2001", StagingType.ProductVariationMedia), ("m_2002", StagingType.ProductVariationMedia), ("m_1002", StagingType.ProductKitMedia) },
                harness.Documents("002").Where(d => d.Id.StartsWith("m_")).Select(d => (d.Id, d.Type)));
        }

        [Fact]
        public void Part003ChannelStagesWhatItsExtendersReturnAndSavesCategoryMediaInChunks()
        {
            using var harness = new Harness($"{{{Data.Categories.TrimStart(',')}}}", chunkSize: 2);
            // Add registers each extender next to any existing ones for its interface, after the
            // container has already been built.
            harness.Container.Configure(c =>
            {
                c.For<IStagingStoreExtender>().Add<StoreExtender>();
                c.For<IStagingCategoryTreeExtender>().Add<CategoryTreeExtender>();
                c.For<IStagingChannelMediaExtender>().Add<MediaExtender>();
            });

            harness.Run<ChannelStagingStep>();

            Assert.Equal("extended S1", (string)harness.Doc("store")["RecordId"]);
            // The extender's node ids end in ":1" because only category 101 has attributes, so
            // attributesByCategory holds one entry.
            Assert.Equal(new[] { "100:1", "101:1", "102:1" }, harness.Doc("categories")["Nodes"].Select(n => (string)n["RecordId"]));
            Assert.Equal("img/root.jpg", (string)harness.Doc("m_100")["RecordId"]);
            // Five documents are expected: store, categories, then the three category media
            // documents. The media documents are written in chunks of 2 and 1, which gives the
            // saves 1, 1, 2, 1.
            Assert.Equal(new[] { 1, 1, 2, 1 }, harness.Saves);
        }

        [Fact]
        public void Part003CatalogStagesWhatItsExtendersReturnAndSavesInChunks()
        {
            using var harness = new Harness(Harness.Unit($"{Data.Shirt},{Data.Kit}"), chunkSize: 2);
            harness.Container.Configure(c =>
            {
                c.For<IStagingProductExtender>().Add<ProductExtender>();
                c.For<IStagingProductKitExtender>().Add<ProductExtender>();
                c.For<IStagingCatalogMediaExtender>().Add<MediaExtender>();
            });

            harness.Run<CatalogStagingStep>();

            Assert.Equal("extended 1001", (string)harness.Doc("p_1001")["RecordId"]);
            Assert.Equal("extended kit 1002", (string)harness.Doc("pk_1002")["RecordId"]);
            // The extender receives the raw data URL, with %20 still in it.
            Assert.Equal("img/shirt%20front.jpg", (string)harness.Doc("m_1001")["RecordId"]);
            // Product and kit come first, followed by media ordered by id, and there is no pd_
            // document because the data has no deleted listings.
            Assert.Equal(
                new[] { "p_1001", "pk_1002", "m_1001", "m_1002", "m_2001", "m_2002" },
                harness.Documents().Select(d => d.Id));
            // Six documents written with a chunk size of 2 give three saves of 2.
            Assert.Equal(new[] { 2, 2, 2 }, harness.Saves);
        }

        private class StoreExtender : IStagingStoreExtender
        {
            /// <summary>
            /// The cast assumes the step passes a StoreDto and throws InvalidCastException for any
            /// other implementation.
            /// </summary>
            public IStoreDto Extend(IStoreDto storeDto) => new StoreDto { RecordId = $"extended {((StoreDto)storeDto).RecordId}" };
        }

        private class CategoryTreeExtender : IStagingCategoryTreeExtender
        {
            /// <summary>
            /// Ignores the tree it is given and returns one node per category, whose id joins the
            /// category id and the number of attribute entries.
            /// </summary>
            public ICategoryTreeDto Extend(ICategoryTreeDto categoryTreeDto, IReadOnlyCollection<Category> categories, IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory) =>
                new CategoryTreeDto(categories.Select(c => new CategoryNodeDto { RecordId = $"{c.RecordId}:{attributesByCategory.Count}" }));
        }

        private class MediaExtender : IStagingChannelMediaExtender, IStagingCatalogMediaExtender
        {
            /// <summary>
            /// FirstOrDefault gives a null RecordId for categories without images, such as 101 and
            /// 102.
            /// </summary>
            public IEntryMediaDto Extend(IEntryMediaDto productDto, IReadOnlyCollection<MediaLocation> mediaLocations) =>
                new EntryMediaDto { RecordId = mediaLocations.FirstOrDefault()?.Uri };

            /// <summary>
            /// First throws on an empty list, and every catalog media entry in Data has at least
            /// one URL.
            /// </summary>
            public IEntryMediaDto Extend(IEntryMediaDto productDto, IReadOnlyCollection<RichMediaLocationsRichMediaLocation> richMediaLocationsRichMediaLocation) =>
                new EntryMediaDto { RecordId = richMediaLocationsRichMediaLocation.First().Url };
        }

        private class ProductExtender : IStagingProductExtender, IStagingProductKitExtender
        {
            /// <summary>
            /// Both overloads discard the incoming DTO and build a new one from the product's
            /// RecordId.
            /// </summary>
            public IProductDto Extend(IProductDto productDto, Product product) => new ProductDto { RecordId = $"extended {product.RecordId}" };

            public IProductKitDto Extend(IProductKitDto productDto, Product product) => new ProductKitDto { RecordId = $"extended kit {product.RecordId}" };
        }
    }
}
