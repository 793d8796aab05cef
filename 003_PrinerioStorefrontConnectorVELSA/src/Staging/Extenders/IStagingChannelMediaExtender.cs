/*
 * Hook that takes an entry media DTO with channel media locations and returns one;
 * ChannelStagingStep passes these to its staging publisher.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders
{
    using System.Collections.Generic;
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingChannelMediaExtender
    {
        IEntryMediaDto Extend(IEntryMediaDto entryMediaDto, IReadOnlyCollection<MediaLocation> mediaLocations);
    }
}
