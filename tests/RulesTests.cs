/*
 * Checks staging rules for catalog parts 001, 002 and 003 and channel parts 001 and 003. Each test
 * feeds a JSON fixture to a Harness, runs one part, and inspects the staged documents by id.
 * Theories repeat one fixture for every part in CatalogParts or ChannelParts, so each rule is
 * pinned for all of those parts. The two facts cover behaviour specific to part 002 and to
 * container setup, and every Harness is disposed through a using declaration.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.D3651707CU12.Staging;
using Xunit;

namespace Prinerio.Storefront.Connector.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Every catalog theory bound to this set runs once per part, so adding a part here extends
        /// all of them.
        /// </summary>
        public static TheoryData<string> CatalogParts => new TheoryData<string> { "001", "002", "003" };

        /// <summary>
        /// Part 002 is absent, so the channel rules below are only asserted for 001 and 003.
        /// </summary>
        public static TheoryData<string> ChannelParts => new TheoryData<string> { "001", "003" };

        [Theory]
        [MemberData(nameof(CatalogParts))]
        public void VariantWithoutDistinctProductVariantIdFailsItsProductWithInvalidDataException(string part)
        {
            // Only the second variant lacks distinctProductVariantId, so the failure comes from
            // that missing field and not from an empty variant list.
            using var harness = new Harness(Harness.Unit("{recordId:1001,compositionInformation:{variantInformation:{variants:[{distinctProductVariantId:2001},{productNumber:'none'}]}}}"));

            var exception = Assert.ThrowsAny<Exception>(() => harness.RunCatalog(part));

            // ThrowsAny accepts a wrapping exception, and GetBaseException unwraps to the
            // innermost one, which must be InvalidDataException.
            Assert.IsType<InvalidDataException>(exception.GetBaseException());
            // Nothing is staged at all, so the valid first variant leaves no partial output
            // behind.
            Assert.Empty(harness.Documents(part));
        }

        [Theory]
        [MemberData(nameof(CatalogParts))]
        public void KitWithAKitDefinitionButNoVariantInformationStagesTheKitAndItsMedia(string part)
        {
            // The kit has a kitDefinition but no variantInformation, and both the kit document and
            // its media are still expected, in the order pk_2 then m_2.
            using var harness = new Harness(Harness.Unit("{recordId:2,isKit:true,image:{items:[{url:'img/kit.jpg'}]},compositionInformation:{kitDefinition:{kitLineDefinitions:[{substituteProductIds:[5]}]}}}"));

            harness.RunCatalog(part);

            Assert.Equal(new[] { "pk_2", "m_2" }, harness.Documents(part).Select(d => d.Id));
        }

        [Theory]
        [InlineData("001", "{catalogId:7}")]
        [InlineData("001", "{productId:901}")]
        [InlineData("002", "{catalogId:7}")]
        [InlineData("002", "{productId:901}")]
        [InlineData("003", "{catalogId:7}")]
        [InlineData("003", "{productId:901}")]
        public void DeletionIdentityWithoutProductIdOrCatalogIdThrowsAndTheIdentitiesBeforeItStayStaged(string part, string identity)
        {
            // The second argument starts with a comma, so it follows the empty record list as a
            // three-entry deletedListings array whose middle entry lacks either productId or
            // catalogId.
            using var harness = new Harness(Harness.Unit(string.Empty, $",deletedListings:[{{productId:900,catalogId:7}},{identity},{{productId:902,catalogId:7}}]"));

            var exception = Assert.ThrowsAny<Exception>(() => harness.RunCatalog(part));

            Assert.IsType<InvalidDataException>(exception.GetBaseException());
            // Only pd_900 remains: the identity before the bad one stays staged, and 902 after it
            // is never staged.
            Assert.Equal(new[] { "pd_900" }, harness.Documents(part).Select(d => d.Id));
        }

        [Theory]
        [MemberData(nameof(CatalogParts))]
        public void CategoryIdFallsBackToTheFirstCategoryAndToZero(string part)
        {
            // Product 1 has primaryCategoryId 0 and categoryIds [12,40], so 12 is expected; kit 2
            // has neither field, so 0 is expected.
            using var harness = new Harness(Harness.Unit("{recordId:1,primaryCategoryId:0,categoryIds:[12,40]},{recordId:2,isKit:true}"));

            harness.RunCatalog(part);

            Assert.Equal("12 0", $"{harness.Doc("p_1", part)["CategoryId"]} {harness.Doc("pk_2", part)["CategoryId"]}");
        }

        [Theory]
        [MemberData(nameof(CatalogParts))]
        public void ProductMediaUrlsThatDifferOnlyInCaseCollapseToTheFirst(string part)
        {
            // The two URLs differ only in case, so a single media entry is expected, and its
            // AltText "first" shows the earlier one wins.
            using var harness = new Harness(Harness.Unit("{recordId:1,image:{items:[{url:'img/A.jpg',altText:'first'},{url:'img/a.JPG',altText:'second'}]}}"));

            harness.RunCatalog(part);

            Assert.Equal("first", (string)harness.Doc("m_1", part)["Media"].Single()["AltText"]);
        }

        [Theory]
        [MemberData(nameof(CatalogParts))]
        public void ProductAndVariantImagesWithoutItemsStageEmptyMediaDocuments(string part)
        {
            // Both the product image and the variant image have items:null, yet m_1 and m_2 are
            // each expected with zero entries.
            using var harness = new Harness(Harness.Unit("{recordId:1,image:{items:null},compositionInformation:{variantInformation:{variants:[{distinctProductVariantId:2,images:[{items:null}]}]}}}"));

            harness.RunCatalog(part);

            Assert.Equal(new[] { 0, 0 }, new[] { "m_1", "m_2" }.Select(id => harness.Doc(id, part)["Media"].Count()));
        }

        [Theory]
        [MemberData(nameof(ChannelParts))]
        public void CategoryWithoutImagesStagesAnEmptyMediaDocument(string part)
        {
            using var harness = new Harness("{categories:[{recordId:1,images:null}]}");

            harness.RunChannel(part);

            Assert.Empty(harness.Doc("m_1", part)["Media"]);
        }

        [Theory]
        [MemberData(nameof(ChannelParts))]
        public void CategoryMediaUrlsThatDifferOnlyInCaseCollapseToTheFirst(string part)
        {
            using var harness = new Harness("{categories:[{recordId:1,images:[{uri:'img/A.jpg',altText:'first'},{uri:'img/a.JPG',altText:'second'}]}]}");

            harness.RunChannel(part);

            Assert.Equal("first", (string)harness.Doc("m_1", part)["Media"].Single()["AltText"]);
        }

        [Theory]
        [MemberData(nameof(ChannelParts))]
        public void ChannelPropertiesTakeTheFirstSetFieldAndWrapAnUnsetValueAsUnassigned(string part)
        {
            // Entry Both sets stringValue and longValue together, while None sets neither field.
            using var harness = new Harness("{categories:[{recordId:1,extensionProperties:[{key:'Both',value:{stringValue:'text',longValue:5}},{key:'None',value:{}}]}]}");

            harness.RunChannel(part);

            var properties = harness.Doc("categories", part)["Nodes"][0]["Properties"];
            // Channel staging is expected to give Both PropertyType 6 with value 5, so the long
            // value is kept here.
            Assert.Equal("Both:6:5", $"{properties[0]["KeyName"]}:{properties[0]["PropertyType"]}:{properties[0]["Value"]["en-us"][0]}");
            // An empty value object still produces the property, with type 0 and a JSON object
            // rather than a scalar under en-us.
            Assert.Equal("None:0:Object", $"{properties[1]["KeyName"]}:{properties[1]["PropertyType"]}:{properties[1]["Value"]["en-us"][0].Type}");
        }

        [Fact]
        public void Part002TakesStringFirstAndDropsUntypedExtensionProperties()
        {
            using var harness = new Harness(Harness.Unit(
                "{recordId:1,compositionInformation:{variantInformation:{variants:[{distinctProductVariantId:2,extensionProperties:[{key:'Both',value:{stringValue:'text',longValue:5}},{key:'None',value:{}}]}]}}}"));

            harness.RunCatalog("002");

            var properties = harness.Doc("p_1", "002")["Variations"][0]["Properties"];
            // Filtering to Both and None yet expecting only Both:7:text shows that part 002 keeps
            // the string value and omits None entirely, unlike channel staging.
            Assert.Equal("Both:7:text", string.Join(",", properties.Where(p => (string)p["KeyName"] == "Both" || (string)p["KeyName"] == "None").Select(p => $"{p["KeyName"]}:{p["PropertyType"]}:{p["Value"]["en-us"][0]}")));
        }

        [Theory]
        [MemberData(nameof(ChannelParts))]
        public void ChannelStagingWithoutLanguagesThrowsArgumentNullException(string part)
        {
            // An empty languages string makes the run throw ArgumentNullException and leaves
            // nothing staged.
            using var harness = new Harness("{categories:[{recordId:1}]}", languages: string.Empty);

            Assert.Throws<ArgumentNullException>(() => harness.RunChannel(part));
            Assert.Empty(harness.Documents(part));
        }

        [Fact]
        public void WithoutTheRetailServerElementResolvingAStepThatNeedsTheSettingsFails()
        {
            // With retailServerElement false, resolving CatalogStagingStep from the container
            // itself is expected to throw before any part runs.
            using var harness = new Harness(Harness.Unit(string.Empty), retailServerElement: false);

            Assert.ThrowsAny<Exception>(() => harness.Container.GetInstance<CatalogStagingStep>());
        }
    }
}
