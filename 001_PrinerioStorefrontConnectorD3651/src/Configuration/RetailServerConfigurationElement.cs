/*
 * Configuration element that binds four string attributes, retailServerUri, authority, clientId
 * and clientSecret, to IRetailServerConfiguration. ExtendedStorefrontConfigurationSection exposes
 * it as its retailServer child element.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Configuration
{
    using System.Configuration;
    using Prinerio.Storefront.Connector.Common.Settings;

    public class RetailServerConfigurationElement : StorefrontCommonConfigurationElement, IRetailServerConfiguration
    {
        private const string RetailServerUriFieldName = "retailServerUri";
        private const string AuthorityFieldName = "authority";
        private const string ClientIdFieldName = "clientId";
        private const string ClientSecretFieldName = "clientSecret";

        [ConfigurationProperty(RetailServerUriFieldName)]
        public string RetailServerUri
        {
            get
            {
                // Each getter reads its attribute by the declared name through the
                // ConfigurationElement indexer. The as cast yields null rather than throwing when
                // the stored value is not a string.
                return this[RetailServerUriFieldName] as string;
            }
        }

        [ConfigurationProperty(AuthorityFieldName)]
        public string Authority
        {
            get
            {
                return this[AuthorityFieldName] as string;
            }
        }

        [ConfigurationProperty(ClientIdFieldName)]
        public string ClientId
        {
            get
            {
                return this[ClientIdFieldName] as string;
            }
        }

        [ConfigurationProperty(ClientSecretFieldName)]
        public string ClientSecret
        {
            get
            {
                return this[ClientSecretFieldName] as string;
            }
        }
    }
}
