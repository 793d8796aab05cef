/*
 * Extends the storefront configuration manager with access to the retail server settings, which
 * are read from the configuration section and then kept in a field.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Configuration
{
    using System.Configuration;
    using Prinerio.Storefront.Connector.Settings;

    public class ExtendedStorefrontConfigurationManager : StorefrontConfigurationManager<IExtendedStorefrontConfiguration>
    {
        private IRetailServerConfiguration _retailServerConfiguration;

        public ExtendedStorefrontConfigurationManager(Configuration configuration)
            : base(configuration)
        {
        }

        public IRetailServerConfiguration GetRetailServerConfiguration()
        {
            // Caches on the first non-null read; if the section yields null, the field stays null
            // and the section is asked again on the next call.
            return this._retailServerConfiguration ?? (this._retailServerConfiguration = this.Section.RetailServerConfiguration);
        }
    }
}
