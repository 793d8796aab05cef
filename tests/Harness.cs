// Test helper: joins the program as the example host does, on a configuration and retail server data that the test writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
using Prinerio.Storefront.Connector.Services;
using Prinerio.Storefront.Example;
using Prinerio.Storefront.Retail.Server;
using StructureMap;

namespace Prinerio.Storefront.Connector.Tests
{
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Each harness gets its own uniquely named temporary folder, which later holds the data
        /// file and the config.
        /// </summary>
        private readonly string _directory = Directory.CreateTempSubdirectory("connector-tests-").FullName;

        /// <param name="operatingUnit">The store S1 on the retail server, as JSON.</param>
        public Harness(string operatingUnit, string languages = "en-us,de-de", int chunkSize = 100, bool retailServerElement = true)
        {
            // The folder name goes into the path so that every harness has a different server key,
            // which lets tests run side by side without Start throwing for an already started URI.
            // Localhost passes the loopback check in Start.
            var uri = new Uri($"http://localhost/{Path.GetFileName(_directory)}/");
            var dataFile = Path.Combine(_directory, "data.json");
            // Doubled braces are literal braces in the interpolated string. For example, Unit("")
            // gives {operatingUnits:{S1:{languages:[...],catalogs:[{catalogId:7,products:[]}]}}}.
            // Newtonsoft accepts the unquoted names and single quotes, and it matches the
            // camelCase names to the properties.
            File.WriteAllText(dataFile, $"{{operatingUnits:{{S1:{operatingUnit}}}}}");
            // When retailServerElement is false, the storefront element gets no retailServer child
            // at all.
            var retailServer = retailServerElement
                ? $"<retailServer retailServerUri='{uri}' authority='http://localhost/authority' clientId='tests' clientSecret='secret' />"
                : string.Empty;
            ConfigFile = Path.Combine(_directory, "connector.config");
            // The section is registered under its assembly-qualified type name. storeId S1 matches
            // the unit key in the data file, and languages and chunk size come from the
            // constructor arguments.
            File.WriteAllText(ConfigFile,
                $"<configuration><configSections><section name='storefront' type='{typeof(ExtendedStorefrontConfigurationSection).AssemblyQualifiedName}' /></configSections>"
                + $"<storefront storeId='S1' languages='{languages}' stagingWritingChunkSize='{chunkSize}'>{retailServer}</storefront></configuration>");
            // The server is started before the container is built and before any step runs. A
            // RetailServerContext created for this URI before Start would fail in Find.
            Server = RetailServerHost.Start(uri, dataFile);
            // The recorder is built by its property initializer before this body runs, so it is
            // not null here. The program stores the staged documents through it.
            Container = Program.BuildContainer(Program.OpenConfiguration(ConfigFile), Recorder);
        }

        public string ConfigFile { get; }

        public RetailServerHost Server { get; }

        public InMemoryStagingRepository Repository => Recorder.Repository;

        /// <summary>
        /// The number of documents of each save, in order.
        /// </summary>
        public List<int> Saves => Recorder.Saves;

        /// <summary>
        /// Wraps the in-memory store, so Repository and Saves both read from this one recorder.
        /// </summary>
        private RecordingRepository Recorder { get; } = new RecordingRepository();

        public Container Container { get; }

        /// <summary>
        /// A store S1 with the languages en-us and de-de, one catalog 7 with these products, and more members.
        /// </summary>
        public static string Unit(string products, string more = "") =>
            $"{{languages:[{{languageId:'en-us'}},{{languageId:'de-de'}}],catalogs:[{{catalogId:7,products:[{products}]}}]{more}}}";

        /// <summary>
        /// The group defaults to "g", the same default that Documents and Doc use.
        /// </summary>
        public void Run<TStep>(string group = "g") where TStep : IImportStep => Program.RunStep<TStep>(Container, "S1", group);

        /// <summary>
        /// Stages the catalogue with the catalog staging step of the part named.
        /// </summary>
        public void RunCatalog(string part)
        {
            // 001 maps to D3651707CU12, 002 maps to D365Retail91, and any other part, such as
            // "003", maps to VELSAZO. The part also serves as the group, which keeps each part's
            // documents apart.
            switch (part)
            {
                case "001":
                    Run<D3651707CU12.Staging.CatalogStagingStep>(part);
                    break;
                case "002":
                    Run<D365Retail91.Staging.CatalogStagingStep>(part);
                    break;
                default:
                    Run<VELSAZO.Staging.CatalogStagingStep>(part);
                    break;
            }
        }

        /// <summary>
        /// Stages the channel with 001's or 003's channel staging step.
        /// </summary>
        public void RunChannel(string part)
        {
            // Every part other than "001", including "002", uses the VELSAZO step.
            if (part == "001")
            {
                Run<D3651707CU12.Staging.ChannelStagingStep>(part);
            }
            else
            {
                Run<VELSAZO.Staging.ChannelStagingStep>(part);
            }
        }

        public IEnumerable<StagingDocument> Documents(string group = "g") => Repository.Documents.Where(d => d.Group == group);

        /// <summary>
        /// Single throws when the group has no document with that id, or has more than one.
        /// </summary>
        public JObject Doc(string id, string group = "g") => JObject.Parse(Documents(group).Single(d => d.Id == id).Content);

        public void Dispose()
        {
            // Disposing the server first removes it from the started servers so its URI can be
            // used again, and then the folder, data file and config are deleted recursively.
            Server.Dispose();
            Directory.Delete(_directory, true);
        }
    }

    /// <summary>
    /// Counts the documents of each save on its way to the host's staging store.
    /// </summary>
    public class RecordingRepository : IStagingRepository
    {
        public InMemoryStagingRepository Repository { get; } = new InMemoryStagingRepository();

        public List<int> Saves { get; } = new List<int>();

        /// <summary>
        /// A single document is recorded as a save of 1.
        /// </summary>
        public void Save(StagingDocument document) => Save(new[] { document });

        public void Save(IEnumerable<StagingDocument> documents)
        {
            // The sequence is materialised once, so the count and the stored batch are the same
            // documents even when the caller passes a lazily built sequence.
            var batch = documents.ToList();
            // The lock keeps concurrent saves from corrupting the list, and the counts follow the
            // order in which the lock is taken.
            lock (Saves)
            {
                Saves.Add(batch.Count);
            }

            Repository.Save(batch);
        }
    }

    /// <summary>
    /// Retail server data that several tests stage.
    /// </summary>
    public static class Data
    {
        /// <summary>
        /// Two variants: 2001 has every dimension, all three prices, a Stock extension property and
        /// an image, while 2002 has no ItemId and no prices. The product image URL keeps %20 so
        /// that the tests can compare the escaped and unescaped forms.
        /// </summary>
        public const string Shirt = @"{recordId:1001,itemId:'SH',productName:'Shirt',primaryCategoryId:101,categoryIds:[101,100],
            image:{items:[{url:'img/shirt%20front.jpg',altText:'front'}]},
            productProperties:[{translationLanguage:'en-us',translatedProperties:[{keyName:'Material',valueString:'Cotton',propertyTypeValue:7}]},
                {translationLanguage:'de-de',translatedProperties:[{keyName:'Material',valueString:'Baumwolle',propertyTypeValue:7}]}],
            relatedProducts:[{relationName:'Accessory',relatedProductRecordId:1003}],
            compositionInformation:{variantInformation:{variants:[
                {distinctProductVariantId:2001,productNumber:'SH-R',itemId:'SH',color:'Red',colorId:'R',size:'M',sizeId:'M',price:10.5,basePrice:12,adjustedPrice:9.5,
                    extensionProperties:[{key:'Stock',value:{integerValue:4}}],images:[{items:[{url:'img/red.jpg'}]}]},
                {distinctProductVariantId:2002,productNumber:'SH-B',color:'Blue',size:'L',images:[{items:[{url:'img/blue.jpg'}]}]}]}}}";

        /// <summary>
        /// Two kit lines offer 2001 or 2002 and 1003, and kit variant 3001 is made of components
        /// 2001 and 1003. There is no primaryCategoryId, only categoryIds.
        /// </summary>
        public const string Kit = @"{recordId:1002,productName:'Kit',isKit:true,categoryIds:[102],image:{items:[{url:'img/kit.jpg'}]},
            compositionInformation:{variantInformation:{variants:[{distinctProductVariantId:3001}]},
                kitDefinition:{kitLineDefinitions:[{substituteProductIds:[2001,2002]},{substituteProductIds:[1003]}],
                    kitVariantToComponentMap:[{kitVariantId:3001,kitComponentKeyList:[{distinctProductId:2001},{distinctProductId:1003}]}]}}}";

        /// <summary>
        /// Starts with a comma so that it can be passed as Unit's more argument, or trimmed and
        /// wrapped in braces to form a unit of its own. The '101' key is a string in JSON and is
        /// read into the long-keyed dictionary.
        /// </summary>
        public const string Categories = @",categories:[
            {recordId:100,name:'Root',parentCategory:0,extensionProperties:[{key:'Featured',value:{booleanValue:true}}],
                nameTranslations:[{language:'en-us',text:'Root'},{language:'de-de',text:'Wurzel'}],images:[{uri:'img/root.jpg'}]},
            {recordId:101,name:'Shirts',parentCategory:100},{recordId:102,name:'Caps',parentCategory:100}],
            categoriesAttributes:{'101':[{keyName:'Fabric',value:{stringValue:'Cotton'}}]}";
    }
}
