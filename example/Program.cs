// The host's part, as the host framework would do it: loads the connector configuration, starts the
// retail server stand-in, joins the module container and runs every part of the connector against it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.Bootstrapper;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D3651707CU12;
using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
using Prinerio.Storefront.Connector.Services;
using Prinerio.Storefront.Connector.Settings;
using Prinerio.Storefront.Retail.Server;
using StructureMap;

namespace Prinerio.Storefront.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                var configuration = OpenConfiguration(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "connector.config"));
                var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "channel-data.json");
                // The section is cast to the extended type because only that type carries the
                // retail server address; a section of another type, a missing section or a
                // malformed address throws and ends in the catch below.
                var retailServerUri = new Uri(((ExtendedStorefrontConfigurationSection)configuration.GetSection(StorefrontConfigurationManager<StorefrontConfigurationSection>.SectionName)).RetailServerConfiguration.RetailServerUri);

                // The stand-in is started only on this machine; for any other address the connector
                // finds no retail server and the run ends with that error.
                using var server = retailServerUri.IsLoopback ? RetailServerHost.Start(retailServerUri, dataFile) : null;
                // The container holds this same repository instance and the loop below reads it
                // after the run, so what is printed is exactly what the steps saved.
                var stagingRepository = new InMemoryStagingRepository();
                Run(BuildContainer(configuration, stagingRepository), stagingRepository);

                foreach (var document in stagingRepository.Documents)
                {
                    Console.WriteLine($"{document.Group} {document.Type} {document.Id} {document.Content}");
                }

                foreach (var status in server.ListingStatuses)
                {
                    Console.WriteLine($"listing {status.ChannelListingId} catalog {status.CatalogId} {status.LanguageId}: status {status.PublishStatusValue}");
                }

                return 0;
            }
            catch (Exception exception)
            {
                // GetBaseException reaches past the AggregateException from a step's Wait to the
                // innermost cause.
                Console.Error.WriteLine($"error: {exception.GetBaseException().Message}");
                return 1;
            }
        }

        /// <summary>
        /// The path is made absolute against the current directory before mapping, so a relative
        /// argument is resolved from where the program is started.
        /// </summary>
        public static System.Configuration.Configuration OpenConfiguration(string path) =>
            ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.GetFullPath(path) }, ConfigurationUserLevel.None);

        /// <summary>
        /// The module container: the host's registrations, then the connector's.
        /// </summary>
        public static Container BuildContainer(System.Configuration.Configuration configuration, IStagingRepository stagingRepository)
        {
            // One section object serves as channel configuration, language information and staging
            // settings, so all three read the same attributes.
            var section = (StorefrontConfigurationSection)configuration.GetSection(StorefrontConfigurationManager<StorefrontConfigurationSection>.SectionName);
            return new Container(c =>
            {
                c.For<System.Configuration.Configuration>().Use(configuration);
                c.For<ISerializer>().Use<JsonSerializer>();
                c.For<IStagingRepository>().Use(stagingRepository);
                c.For<IChannelConfiguration>().Use(section);
                c.For<ILanguageInformation>().Use(section);
                c.For<IDatabaseStagingSettings>().Use(section);
                // The connector registers last, and in StructureMap the latest Use for a type
                // becomes its default, so a connector registration of a type the host already
                // registered replaces the host's.
                new ProjectDependencyRegistration().RegisterDependenciesInModuleContainer(new RegistrationContext(c));
            });
        }

        private static void Run(IContainer container, InMemoryStagingRepository stagingRepository)
        {
            // Every step runs for the one store id from the configuration.
            var storeId = container.GetInstance<IChannelConfiguration>().StoreId;
            // Each connector's channel step runs before its catalog step, and each connector
            // stages under its own group; the group is part of the staging key, so the same store,
            // type and id staged by two connectors give two documents, not one.
            RunStep<Connector.D3651707CU12.Staging.ChannelStagingStep>(container, storeId, "001");
            RunStep<Connector.D3651707CU12.Staging.CatalogStagingStep>(container, storeId, "001");
            RunStep<Connector.VELSAZO.Staging.ChannelStagingStep>(container, storeId, "003");
            RunStep<Connector.VELSAZO.Staging.CatalogStagingStep>(container, storeId, "003");
            RunStep<Connector.D365Retail91.Staging.CatalogStagingStep>(container, storeId, "002");

            // Gathers the serialized listings of the products staged under group 001. Each product
            // document's JSON has a SerializedListings object with string values, and all the
            // values are flattened into one array, so two products with two listings each give
            // four strings.
            var listings = stagingRepository.Documents
                .Where(d => d.Group == "001" && d.Type == StagingType.Product)
                .SelectMany(d => JObject.Parse(d.Content)["SerializedListings"].ToObject<Dictionary<string, string>>().Values)
                .ToArray();
            var listingRepository = container.GetInstance<IProductListingRepository>();
            // Every gathered listing is marked in progress and then succeeded; with no product
            // documents in group 001, both calls get an empty array.
            listingRepository.MarkListingsAsInProgress(listings);
            listingRepository.MarkListingsAsSuccess(listings);
        }

        /// <summary>
        /// Runs one import step, resolved from the container, under its own import group.
        /// </summary>
        public static void RunStep<TStep>(IContainer container, string storeId, string group) where TStep : IImportStep
        {
            // The item is named by group and step type, for example "001 ChannelStagingStep", has
            // zero planned steps and writes to the console.
            var profilingItem = new RuntimeProfilingItem($"{group} {typeof(TStep).Name}", 0, Console.Out);
            // Each step gets a fresh context with set 1; if the step throws, the report below is
            // not written and the exception reaches Main.
            container.GetInstance<TStep>().Execute(new ImportContext { StoreId = storeId, Group = group, CurrentSet = 1 }, profilingItem);
            // The report also lists any sub-items the step created from this item, each indented
            // under its parent.
            profilingItem.WriteReport();
        }
    }
}
