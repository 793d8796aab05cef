/*
 * Exposes the retail server settings held in the extended storefront configuration section. It is
 * built on the generic configuration manager, typed to IExtendedStorefrontConfiguration.
 */
using System.Configuration;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.D3651707CU12.Configuration
{
    public class ExtendedStorefrontConfigurationManager : StorefrontConfigurationManager<IExtendedStorefrontConfiguration>
    {
        private IRetailServerConfiguration _retailServerConfiguration;

        public ExtendedStorefrontConfigurationManager(System.Configuration.Configuration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Reads Section.RetailServerConfiguration on the first call and caches it. A null result
        /// is not cached, because ?? runs again, so later calls read the section again.
        /// </summary>
        public IRetailServerConfiguration GetRetailServerConfiguration() =>
            this._retailServerConfiguration ?? (this._retailServerConfiguration = this.Section.RetailServerConfiguration);
    }
}
