/*
 * Hook that takes a category tree DTO, the retail categories and their attribute lists keyed by
 * long, and returns a category tree DTO.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;
    using System.Collections.Generic;

    public interface IStagingCategoryTreeExtender
    {
        ICategoryTreeDto Extend(ICategoryTreeDto categoryTreeDto, IReadOnlyCollection<Category> categories, IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory);
    }
}
