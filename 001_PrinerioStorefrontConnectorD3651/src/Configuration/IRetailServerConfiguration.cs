/*
 * Read-only settings that CatalogStagingStep uses to obtain a token and build a retail server
 * context.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Configuration
{
    public interface IRetailServerConfiguration
    {
        string RetailServerUri { get; }
        string Authority { get; }
        string ClientId { get; }
        string ClientSecret { get; }
    }
}
