/*
 * Configuration element that reads four string attributes of the retail server element and exposes
 * them through IRetailServerConfiguration, so callers need not touch System.Configuration types.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Configuration
{
    using System.Configuration;
    using Prinerio.Storefront.Connector.Common.Settings;

    public class RetailServerConfigurationElement : StorefrontCommonConfigurationElement, IRetailServerConfiguration
    {
        /// <summary>
        /// These constants are the attribute names matched in the configuration file, and each one
        /// is bound to a property through its ConfigurationProperty attribute.
        /// </summary>
        private const string RetailServerUriFieldName = "retailServerUri";
        private const string AuthorityFieldName = "authority";
        private const string ClientIdFieldName = "clientId";
        private const string ClientSecretFieldName = "clientSecret";

        [ConfigurationProperty(RetailServerUriFieldName)]
        public string RetailServerUri
        {
            // The as cast yields null instead of throwing when the stored value is not a string;
            // the other three getters below behave the same way.
            get { return this[RetailServerUriFieldName] as string; }
        }

        [ConfigurationProperty(AuthorityFieldName)]
        public string Authority
        {
            get { return this[AuthorityFieldName] as string; }
        }

        [ConfigurationProperty(ClientIdFieldName)]
        public string ClientId
        {
            get { return this[ClientIdFieldName] as string; }
        }

        [ConfigurationProperty(ClientSecretFieldName)]
        public string ClientSecret
        {
            get { return this[ClientSecretFieldName] as string; }
        }
    }
}
