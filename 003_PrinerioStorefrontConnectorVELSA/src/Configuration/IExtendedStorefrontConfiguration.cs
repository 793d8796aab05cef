/*
 * Storefront configuration contract extended with the retail server connection settings.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Configuration
{
    using Prinerio.Storefront.Connector.Settings;

    public interface IExtendedStorefrontConfiguration : IStorefrontConfiguration
    {
        IRetailServerConfiguration RetailServerConfiguration { get; }
    }
}
