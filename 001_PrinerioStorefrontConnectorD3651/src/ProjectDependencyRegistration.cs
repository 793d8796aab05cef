/*
 * Registers the connector's services in the module's StructureMap container and leaves the global
 * container untouched.
 */
using Prinerio.Storefront.Connector.Bootstrapper;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.D3651707CU12.Configuration;
using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;
using StructureMap;
using StructureMap.Pipeline;

namespace Prinerio.Storefront.Connector.D3651707CU12
{
    public class ProjectDependencyRegistration : IProjectDependencyRegistration
    {
        public virtual void RegisterDependenciesInGlobalContainer(ConfigurationExpression configuration)
        {
        }

        public virtual void RegisterDependenciesInModuleContainer(RegistrationContext context)
        {
            // One PublishingConfiguration object is registered as the instance, so
            // PublisherFactory and any other consumer receive that same object.
            var publishingConfiguration = new PublishingConfiguration(100, 100, false, 100, false, 100L);
            context.ConfigurationExpression.For<PublishingConfiguration>().Use(publishingConfiguration);

            context.ConfigurationExpression.For<IConnectionFactory>().Use<SqlConnectionFactory>();

            context.ConfigurationExpression.For<IProductListingRepository>().Use<ProductListingRepository>();
            context.ConfigurationExpression.For<IPublisherFactory>().Use<PublisherFactory>();
            context.ConfigurationExpression.For<ExtendedStorefrontConfigurationManager>().Use<ExtendedStorefrontConfigurationManager>();

            // IRetailServerConfiguration is produced by a lambda that asks the container for
            // ExtendedStorefrontConfigurationManager, registered just above, and calls
            // GetRetailServerConfiguration; PublisherFactory depends on this registration.
            context.ConfigurationExpression.For<IRetailServerConfiguration>()
                .Use<IRetailServerConfiguration>(c => c.GetInstance<ExtendedStorefrontConfigurationManager>().GetRetailServerConfiguration());
        }
    }
}
