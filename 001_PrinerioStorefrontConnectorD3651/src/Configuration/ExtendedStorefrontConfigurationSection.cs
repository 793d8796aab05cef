/*
 * Configuration section that adds a retailServer child element to the base storefront section. It
 * exposes that element through IExtendedStorefrontConfiguration.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Configuration
{
    using System.Configuration;
    using Prinerio.Storefront.Connector.Common.Settings;
    using Prinerio.Storefront.Connector.Settings;

    public class ExtendedStorefrontConfigurationSection : StorefrontConfigurationSection, IExtendedStorefrontConfiguration
    {
        private const string RetailServerConfigurationFieldName = "retailServer";
        private IRetailServerConfiguration _retailServerConfiguration;

        [ConfigurationProperty(RetailServerConfigurationFieldName)]
        private RetailServerConfigurationElement RetailServerConfigurationElement
        {
            get
            {
                // Looks the element up by its declared property name. The as cast gives null
                // instead of throwing when the stored value is not a
                // RetailServerConfigurationElement.
                return this[RetailServerConfigurationFieldName] as RetailServerConfigurationElement;
            }
        }

        public IRetailServerConfiguration RetailServerConfiguration
        {
            get
            {
                // Only a non-null element is cached, so while the element is null each access
                // reads the indexer again.
                if (this._retailServerConfiguration != null) return this._retailServerConfiguration;
                this._retailServerConfiguration = this.RetailServerConfigurationElement;
                return this._retailServerConfiguration;
            }
        }
    }
}
