/*
 * Configuration section that adds a nested retail server element, read under the attribute name
 * held in the constant. It exposes that element through the extended configuration interface and
 * caches it after the first read.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Configuration
{
    using System.Configuration;
    using Prinerio.Storefront.Connector.Settings;

    public class ExtendedStorefrontConfigurationSection : StorefrontConfigurationSection, IExtendedStorefrontConfiguration
    {
        private const string RetailServerConfigurationFieldName = "retailServer";

        private IRetailServerConfiguration _retailServerConfiguration;

        [ConfigurationProperty(RetailServerConfigurationFieldName)]
        private RetailServerConfigurationElement RetailServerConfigurationElement
        {
            // The as cast yields null rather than throwing when the stored value is not a
            // RetailServerConfigurationElement.
            get { return this[RetailServerConfigurationFieldName] as RetailServerConfigurationElement; }
        }

        public IRetailServerConfiguration RetailServerConfiguration
        {
            get
            {
                // A null result is not remembered, so the element is looked up again on every call
                // until it is non-null.
                if (this._retailServerConfiguration != null)
                {
                    return this._retailServerConfiguration;
                }

                this._retailServerConfiguration = this.RetailServerConfigurationElement;

                return this._retailServerConfiguration;
            }
        }
    }
}
