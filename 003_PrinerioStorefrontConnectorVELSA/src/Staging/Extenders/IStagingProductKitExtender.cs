/*
 * Hook that takes a product kit DTO and its retail Product and returns a kit DTO.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingProductKitExtender
    {
        IProductKitDto Extend(IProductKitDto productKitDto, Product product);
    }
}
