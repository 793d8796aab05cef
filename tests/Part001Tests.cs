/*
 * Tests for part 001 (the D3651707CU12 connector). Each test builds its own Harness, which starts
 * an in-process retail server for store S1 from JSON data. The test runs a staging step through
 * the container and then reads the staged documents back with Doc or Documents as JSON. The last
 * test goes the other way and checks the listing statuses that the listing repository writes back
 * to the server's ListingStatuses.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D3651707CU12;
using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
using Prinerio.Storefront.Connector.D3651707CU12.Staging;
using Xunit;

namespace Prinerio.Storefront.Connector.Tests
{
    public class Part001Tests
    {
        [Fact]
        public void RegistrationReadsTheRetailServerSettingsAndGivesAPublisherForTheStore()
        {
            // Unit with no products gives a store with two languages and an empty catalog 7,
            // because only the registration is checked here.
            using var harness = new Harness(Harness.Unit(string.Empty));

            var settings = harness.Container.GetInstance<IRetailServerConfiguration>();

            // The expected URI is the server's AbsoluteUri, which keeps the trailing slash that
            // Harness puts into the config, so the settings hold the URI exactly as it was
            // written.
            Assert.Equal(
                (harness.Server.BaseUri.AbsoluteUri, "http://localhost/authority", "tests", "secret"),
                (settings.RetailServerUri, settings.Authority, settings.ClientId, settings.ClientSecret));
            Assert.NotNull(harness.Container.GetInstance<IPublisherFactory>().GetPublisher("S1"));
        }

        [Fact]
        public void ChannelStagingStepStagesTheStoreTheCategoriesAndOneMediaDocumentPerCategory()
        {
            // Trimming the leading comma off Data.Categories and wrapping it in braces gives a
            // unit that has categories and attributes but no languages and no catalogs.
            using var harness = new Harness($"{{{Data.Categories.TrimStart(',')}}}");

            harness.Run<ChannelStagingStep>();

            Assert.Equal("S1", (string)harness.Doc("store")["RecordId"]);
            var nodes = harness.Doc("categories")["Nodes"];
            // Root has parentCategory 0 in the data and is expected to be staged with a null
            // parent, while 101 and 102 point to 100.
            Assert.Equal(new[] { null, "100", "100" }, nodes.Select(n => (string)n["ParentCategory"]));
            // Each property value is an object keyed by language that holds a list, and the test
            // takes item 0 of each. Root's Featured extension property appears only under en-us,
            // followed by one Name entry per translation.
            Assert.Equal(
                new[] { "Featured:en-us:True", "Name:en-us:Root", "Name:de-de:Wurzel" },
                nodes[0]["Properties"].SelectMany(p => ((JObject)p["Value"]).Properties().Select(v => $"{p["KeyName"]}:{v.Name}:{v.Value[0]}")));
            Assert.Equal("Fabric:Cotton", $"{nodes[1]["Properties"][0]["KeyName"]}:{nodes[1]["Properties"][0]["Value"]["en-us"][0]}");
            // A media document is expected for every category, including 101 and 102, which have
            // no images.
            Assert.Equal(
                new[] { "m_100", "m_101", "m_102" },
                harness.Documents().Where(d => d.Type == StagingType.CategoryMedia).Select(d => d.Id));
            Assert.Equal("img/root.jpg", (string)harness.Doc("m_100")["Media"][0]["Url"]);
        }

        [Fact]
        public void CatalogStagingStepStagesProductsKitsMediaDeletionsAndListingsPerRetailServerLanguage()
        {
            // The config asks for fr-fr only, yet the listings below are keyed en-us and de-de,
            // which are the languages the retail server data lists.
            using var harness = new Harness(
                Harness.Unit($"{Data.Shirt},{Data.Kit}", ",deletedListings:[{productId:900,catalogId:7,languageId:'en-us'}]"),
                languages: "fr-fr");

            harness.Run<CatalogStagingStep>();

            var product = harness.Doc("p_1001");
            Assert.Equal(new[] { "2001", "2002" }, product["Variations"].Select(v => (string)v["RecordId"]));
            // Variant 2001 carries only Color and Size here, with no ids and no prices, unlike the
            // part 002 expectations.
            Assert.Equal(
                new[] { "Color:Red", "Size:M" },
                product["Variations"][0]["Properties"].Select(p => $"{p["KeyName"]}:{p["Value"]["en-us"][0]}"));
            Assert.Equal("Cotton Baumwolle", $"{product["Properties"][0]["Value"]["en-us"][0]} {product["Properties"][0]["Value"]["de-de"][0]}");
            Assert.Equal("Accessory:1003", $"{product["Relations"][0]["RelationName"]}:{product["Relations"][0]["RelatedProductRecordId"]}");
            // SerializedListings maps each language to a JSON array held as a string. The array
            // lists the variants 2001 and 2002 first and then the product 1001.
            var listings = product["SerializedListings"].ToObject<Dictionary<string, string>>();
            Assert.Equal(new[] { "en-us", "de-de" }, listings.Keys);
            Assert.All(listings, l => Assert.Equal(
                new[] { $"2001:{l.Key}", $"2002:{l.Key}", $"1001:{l.Key}" },
                JArray.Parse(l.Value).Select(s => $"{s["ChannelListingId"]}:{s["LanguageId"]}")));

            // The kit has no primaryCategoryId, and its only category, 102, is the one expected.
            var kit = harness.Doc("pk_1002");
            Assert.Equal("102", (string)kit["CategoryId"]);
            Assert.Equal(new[] { "0:2001,2002", "1:1003" }, kit["ProductKitGroups"].Select(g => $"{g["GroupName"]}:{string.Join(",", g["RecordIds"])}"));
            Assert.Equal(new long[] { 2001, 1003 }, kit["ProductKitToVariationMap"]["3001"].Values<long>());

            Assert.Equal(
                new[] { ("m_1001", StagingType.ProductMedia), ("m_2001", StagingType.VariationMedia), ("m_2002", StagingType.VariationMedia), ("m_1002", StagingType.ProductKitMedia) },
                harness.Documents().Where(d => d.Id.StartsWith("m_")).Select(d => (d.Id, d.Type)));
            // The %20 in the data URL is expected as a space in the staged Url.
            Assert.Equal("img/shirt front.jpg", (string)harness.Doc("m_1001")["Media"][0]["Url"]);
            // The deleted listing becomes document pd_900, whose values are the product, the
            // catalog and the language, in that order.
            Assert.Equal("900:7:en-us", string.Join(":", harness.Doc("pd_900").Values()));
        }

        [Fact]
        public void ProductListingRepositoryStoresInProgressSuccessfulAndFailedStatuses()
        {
            using var harness = new Harness(Harness.Unit(Data.Shirt));
            harness.Run<CatalogStagingStep>();
            var listings = harness.Doc("p_1001")["SerializedListings"].ToObject<Dictionary<string, string>>();
            var repository = harness.Container.GetInstance<IProductListingRepository>();

            // Two languages times three listings (2001, 2002, 1001) gives six statuses, all with
            // status value 2.
            repository.MarkListingsAsInProgress(listings["en-us"], listings["de-de"]);
            Assert.Equal(Enumerable.Repeat(2, 6), harness.Server.ListingStatuses.Select(s => s.PublishStatusValue));

            repository.MarkListingsAsSuccess(listings["en-us"]);
            repository.MarkListingsAsFailed("rejected", listings["de-de"]);
            // After this step en-us reads 3 with an empty message and de-de reads 4 with the
            // message. The count stays 6 because the server replaces any status with the same
            // ChannelListingId, catalog and language rather than adding one.
            Assert.Equal(
                new[] { "en-us:3:", "de-de:4:rejected" },
                harness.Server.ListingStatuses.Select(s => $"{s.LanguageId}:{s.PublishStatusValue}:{s.StatusMessage}").Distinct());
            Assert.Equal(6, harness.Server.ListingStatuses.Count);
        }
    }
}
