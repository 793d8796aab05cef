// Stand-in for the retail server itself: serves one JSON data file to the client proxy stand-in, in this process, and keeps the listing statuses it receives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Newtonsoft.Json;

namespace Prinerio.Storefront.Retail.Server
{
    /// <summary>
    /// The retail server data of one operating unit (a store).
    /// </summary>
    public class OperatingUnit
    {
        public ObservableCollection<ChannelLanguage> Languages { get; set; } = new ObservableCollection<ChannelLanguage>();
        public List<Category> Categories { get; set; } = new List<Category>();
        public Dictionary<long, List<AttributeCategory>> CategoriesAttributes { get; set; } = new Dictionary<long, List<AttributeCategory>>();
        public List<AttributeProduct> ProductAttributes { get; set; } = new List<AttributeProduct>();
        public List<ProductCatalog> Catalogs { get; set; } = new List<ProductCatalog>();
        public List<ListingIdentity> DeletedListings { get; set; } = new List<ListingIdentity>();
        public List<long> RemovedCatalogIds { get; set; } = new List<long>();
        public List<string> RemovedLanguageIds { get; set; } = new List<string>();
    }

    public class ProductCatalog
    {
        public long CatalogId { get; set; }
        public List<Product> Products { get; set; } = new List<Product>();
    }

    /// <summary>
    /// The content of a data file: the operating units by their number.
    /// </summary>
    public class RetailServerData
    {
        public Dictionary<string, OperatingUnit> OperatingUnits { get; set; } = new Dictionary<string, OperatingUnit>();
    }

    /// <summary>
    /// A retail server started in this process at a base URI on this machine.
    /// </summary>
    public sealed class RetailServerHost : IDisposable
    {
        private static readonly ConcurrentDictionary<string, RetailServerHost> Started = new ConcurrentDictionary<string, RetailServerHost>();

        private readonly RetailServerData _data;
        private readonly List<ListingPublishStatus> _listingStatuses = new List<ListingPublishStatus>();

        private RetailServerHost(Uri baseUri, RetailServerData data)
        {
            BaseUri = baseUri;
            _data = data;
        }

        public Uri BaseUri { get; }

        /// <summary>
        /// The listing statuses received, the latest for each listing, catalog and language.
        /// </summary>
        public IReadOnlyList<ListingPublishStatus> ListingStatuses
        {
            get
            {
                lock (_listingStatuses)
                {
                    return _listingStatuses.ToList();
                }
            }
        }

        /// <summary>
        /// Opens no listener: the URI is only a key that RetailServerContext.Create looks up in
        /// this process, whereas the real retail server is reached over HTTP.
        /// </summary>
        public static RetailServerHost Start(Uri baseUri, string dataFilePath)
        {
            if (!baseUri.IsLoopback)
            {
                throw new ArgumentException($"The retail server stand-in only starts on this machine, not at {baseUri}.", nameof(baseUri));
            }

            var data = JsonConvert.DeserializeObject<RetailServerData>(File.ReadAllText(dataFilePath));
            var server = new RetailServerHost(baseUri, data);
            if (!Started.TryAdd(Key(baseUri), server))
            {
                throw new InvalidOperationException($"A retail server is already started at {baseUri}.");
            }

            return server;
        }

        public void Dispose() => Started.TryRemove(Key(BaseUri), out _);

        internal static RetailServerHost Find(Uri baseUri) =>
            Started.TryGetValue(Key(baseUri), out var server)
                ? server
                : throw new InvalidOperationException($"The retail server at {baseUri} could not be reached: no retail server was started there.");

        internal OperatingUnit GetOperatingUnit(string operatingUnitNumber) =>
            operatingUnitNumber != null && _data.OperatingUnits.TryGetValue(operatingUnitNumber, out var unit)
                ? unit
                : throw new InvalidOperationException($"The retail server at {BaseUri} has no operating unit '{operatingUnitNumber}'.");

        internal void StoreListingStatuses(IEnumerable<ListingPublishStatus> statuses)
        {
            lock (_listingStatuses)
            {
                foreach (var status in statuses)
                {
                    _listingStatuses.RemoveAll(s => s.ChannelListingId == status.ChannelListingId && s.CatalogId == status.CatalogId && s.LanguageId == status.LanguageId);
                    _listingStatuses.Add(status);
                }
            }
        }

        private static string Key(Uri baseUri) => baseUri.AbsoluteUri.TrimEnd('/').ToLowerInvariant();
    }
}
