/*
 * Hook that takes an entry media DTO with its rich media locations and returns an entry media DTO.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders
{
    using System.Collections.Generic;
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingCatalogMediaExtender
    {
        IEntryMediaDto Extend(IEntryMediaDto entryMediaDto, IReadOnlyCollection<RichMediaLocationsRichMediaLocation> richMediaLocations);
    }
}
