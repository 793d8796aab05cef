// Stand-in for the retail server's client proxy: contexts and managers that call the retail server stand-in started in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Dynamics.Commerce.RetailProxy.Authentication;
using Prinerio.Storefront.Retail.Server;

namespace Microsoft.Dynamics.Commerce.RetailProxy.Authentication
{
    public class ClientCredentialsToken
    {
        public ClientCredentialsToken(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}

namespace Microsoft.Dynamics.Commerce.RetailProxy
{
    /// <summary>
    /// A connection to one operating unit of the retail server at a base URI.
    /// </summary>
    public class RetailServerContext
    {
        private RetailServerContext(RetailServerHost server, OperatingUnit operatingUnit)
        {
            Server = server;
            OperatingUnit = operatingUnit;
        }

        internal RetailServerHost Server { get; }

        internal OperatingUnit OperatingUnit { get; }

        /// <summary>
        /// Fails like an unreachable server when no retail server was started at the URI, and when
        /// the server has no such operating unit.
        /// </summary>
        public static RetailServerContext Create(Uri retailServerUri, string operatingUnitNumber, ClientCredentialsToken token)
        {
            var server = RetailServerHost.Find(retailServerUri);
            return new RetailServerContext(server, server.GetOperatingUnit(operatingUnitNumber));
        }
    }

    public interface IOrgUnitManager
    {
        Task<OrgUnitConfiguration> GetOrgUnitConfiguration();
    }

    public class ManagerFactory
    {
        private readonly RetailServerContext _context;

        private ManagerFactory(RetailServerContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public static ManagerFactory Create(RetailServerContext context) => new ManagerFactory(context);

        public T GetManager<T>() where T : class =>
            new OrgUnitManager(_context) as T ?? throw new NotSupportedException($"The retail server stand-in has no manager {typeof(T).Name}.");

        private class OrgUnitManager : IOrgUnitManager
        {
            private readonly RetailServerContext _context;

            public OrgUnitManager(RetailServerContext context)
            {
                _context = context;
            }

            public Task<OrgUnitConfiguration> GetOrgUnitConfiguration() =>
                Task.FromResult(new OrgUnitConfiguration { Languages = _context.OperatingUnit.Languages });
        }
    }
}

namespace Microsoft.Dynamics.Commerce.Runtime
{
    public static class IEnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();
    }
}
