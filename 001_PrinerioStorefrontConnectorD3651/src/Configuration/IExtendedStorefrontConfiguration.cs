/*
 * Configuration contract that joins the storefront and common storefront settings and adds access
 * to the retail server connection settings.
 */
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.D3651707CU12.Configuration
{
    public interface IExtendedStorefrontConfiguration :
        IStorefrontConfiguration,
        IStorefrontCommonConfiguration
    {
        IRetailServerConfiguration RetailServerConfiguration { get; }
    }
}
