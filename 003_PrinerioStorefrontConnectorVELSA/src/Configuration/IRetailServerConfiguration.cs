/*
 * Read-only contract for a retail server address plus an authority, client id and client secret,
 * all as strings.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Configuration
{
    using Prinerio.Storefront.Connector.Common.Settings;

    public interface IRetailServerConfiguration
    {
        string RetailServerUri { get; }
        string Authority { get; }
        string ClientId { get; }
        string ClientSecret { get; }
    }
}
