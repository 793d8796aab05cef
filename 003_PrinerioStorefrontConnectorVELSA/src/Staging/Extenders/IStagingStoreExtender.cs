/*
 * Hook that maps a store DTO to a store DTO; ChannelStagingStep passes these on.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;

    public interface IStagingStoreExtender
    {
        IStoreDto Extend(IStoreDto storeDto);
    }
}
