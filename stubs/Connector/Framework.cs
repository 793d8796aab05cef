// Stand-in for the host framework that loads a connector: sequence helpers, the registration contract and the listing contracts.
using System;
using System.Collections.Generic;
using System.Linq;
using StructureMap;

namespace Prinerio.Storefront.Connector.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        /// <summary>
        /// Keeps the first element of each key.
        /// </summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer) =>
            source.DistinctBy(keySelector, comparer);

        /// <summary>
        /// The elements in order, in chunks of at most <paramref name="size"/> elements.
        /// </summary>
        public static IEnumerable<IReadOnlyCollection<T>> ToChunks<T>(this IEnumerable<T> source, int size) => source.Chunk(size);
    }
}

namespace Prinerio.Storefront.Connector.Bootstrapper
{
    /// <summary>
    /// Hands a connector the module container's configuration while the host builds it.
    /// </summary>
    public class RegistrationContext
    {
        public RegistrationContext(ConfigurationExpression configurationExpression)
        {
            ConfigurationExpression = configurationExpression ?? throw new ArgumentNullException(nameof(configurationExpression));
        }

        public ConfigurationExpression ConfigurationExpression { get; }
    }

    public interface IProjectDependencyRegistration
    {
        void RegisterDependenciesInGlobalContainer(ConfigurationExpression configuration);

        void RegisterDependenciesInModuleContainer(RegistrationContext context);
    }
}

namespace Prinerio.Storefront.Connector.Catalog
{
    public interface IProductListingRepository
    {
        void StorePublishedIds(string catalogId, string language, IEnumerable<string> products);

        void MarkListingsAsInProgress(params string[] serializedListings);

        void MarkListingsAsFailed(string errorMessage, params string[] serializedListings);

        void MarkListingsAsSuccess(params string[] serializedListings);
    }

    /// <summary>
    /// Plain stand-in: the host's SQL staging store is not rebuilt, and no connector calls the factory.
    /// </summary>
    public interface IConnectionFactory
    {
    }

    /// <summary>
    /// Plain stand-in for the host's SQL connection factory (see <see cref="IConnectionFactory"/>).
    /// </summary>
    public class SqlConnectionFactory : IConnectionFactory
    {
    }
}
