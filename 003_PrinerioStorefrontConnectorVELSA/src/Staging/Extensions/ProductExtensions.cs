/*
 * Turns a kit product's composition into a map from each kit variant id to the distinct product
 * ids of its components.
 */
namespace Prinerio.Storefront.Connector.VELSAZO.Staging.Extensions
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public static class ProductExtensions
    {
        public static IDictionary<long, IEnumerable<long>> ExtractVariantMap(this Product productKit)
        {
            var composition = productKit.CompositionInformation;

            // A missing composition, kit definition or map, or an empty map, gives an empty
            // dictionary rather than null.
            if (composition?.KitDefinition?.KitVariantToComponentMap == null
                || !composition.KitDefinition.KitVariantToComponentMap.Any())
            {
                return new Dictionary<long, IEnumerable<long>>();
            }

            // For example, variant 5 with components whose DistinctProductId values are 11 and 12
            // maps to 5 → [11, 12]. A repeated KitVariantId makes ToDictionary throw, and each
            // value is a lazy Select that is evaluated again on every enumeration.
            return composition.KitDefinition.KitVariantToComponentMap.ToDictionary(k => k.KitVariantId, v => v.KitComponentKeyList.Select(x => x.DistinctProductId));
        }
    }
}
