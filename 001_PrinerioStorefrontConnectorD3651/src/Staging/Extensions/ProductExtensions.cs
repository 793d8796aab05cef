/*
 * Extension that turns a kit product's composition information into a map from each kit variant id
 * to the product ids of its components.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12.Staging.Extensions
{
    using Microsoft.Dynamics.Commerce.RetailProxy;
    using System.Collections.Generic;
    using System.Linq;

    using AxKitDefinition = Microsoft.Dynamics.Commerce.RetailProxy.KitDefinition;
    using AxKitVariantContent = Microsoft.Dynamics.Commerce.RetailProxy.KitVariantContent;
    using AxProduct = Microsoft.Dynamics.Commerce.RetailProxy.Product;

    public static class ProductExtensions
    {
        public static IDictionary<long, IEnumerable<long>> ExtractVariantMap(this AxProduct productKit)
        {
            ProductCompositionInformation mainInfo = productKit.CompositionInformation;
            // Missing composition information, a missing kit definition, or a null or empty
            // variant map each give an empty dictionary rather than null.
            if (mainInfo?.KitDefinition?.KitVariantToComponentMap == null || !mainInfo.KitDefinition.KitVariantToComponentMap.Any())
            {
                return new Dictionary<long, IEnumerable<long>>();
            }

            // ToDictionary throws ArgumentException when two entries share a KitVariantId. Each
            // value is a deferred Select over the component list, evaluated only when it is
            // enumerated.
            return mainInfo.KitDefinition.KitVariantToComponentMap
                .ToDictionary(
                    keySelector: k => k.KitVariantId,
                    elementSelector: v => v.KitComponentKeyList.Select(x => x.DistinctProductId));
        }
    }
}
