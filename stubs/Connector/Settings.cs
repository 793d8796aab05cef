// Stand-in for the host framework that loads a connector: the host's settings, read from the "storefront" configuration section.
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Prinerio.Storefront.Connector.Common.Settings
{
    public interface IStorefrontCommonConfiguration
    {
    }

    public interface IDatabaseStagingSettings
    {
        int StagingWritingChunkSize { get; }
    }

    public class StorefrontCommonConfigurationElement : ConfigurationElement
    {
    }
}

namespace Prinerio.Storefront.Connector.Settings
{
    using Prinerio.Storefront.Connector.Common.Settings;

    public interface IStorefrontConfiguration
    {
    }

    public interface IChannelConfiguration
    {
        string StoreId { get; }
    }

    public interface ILanguageInformation
    {
        /// <summary>
        /// The channel's languages; the first is the default language.
        /// </summary>
        IReadOnlyCollection<string> Languages { get; }
    }

    /// <summary>
    /// The host's own settings, as attributes of the storefront section.
    /// </summary>
    public class StorefrontConfigurationSection : ConfigurationSection,
        IStorefrontConfiguration, IStorefrontCommonConfiguration, IChannelConfiguration, ILanguageInformation, IDatabaseStagingSettings
    {
        [ConfigurationProperty("storeId")]
        public string StoreId => (string)this["storeId"];

        [ConfigurationProperty("stagingWritingChunkSize", DefaultValue = 100)]
        public int StagingWritingChunkSize => (int)this["stagingWritingChunkSize"];

        public IReadOnlyCollection<string> Languages =>
            LanguageList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// The languages attribute: language ids separated by commas.
        /// </summary>
        [ConfigurationProperty("languages", DefaultValue = "")]
        protected string LanguageList => (string)this["languages"];
    }

    /// <summary>
    /// Gives typed access to the storefront section of a loaded configuration.
    /// </summary>
    public class StorefrontConfigurationManager<T> where T : class
    {
        public const string SectionName = "storefront";

        private readonly System.Configuration.Configuration _configuration;

        public StorefrontConfigurationManager(System.Configuration.Configuration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public T Section => _configuration.GetSection(SectionName) as T;
    }
}
