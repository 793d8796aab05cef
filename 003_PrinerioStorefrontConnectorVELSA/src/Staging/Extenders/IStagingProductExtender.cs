/*
 * Hook that takes a product DTO and its retail Product and returns a product DTO.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingProductExtender
    {
        IProductDto Extend(IProductDto productDto, Product product);
    }
}
