/*
 * Resolves a Publisher for an operating unit number. Both staging steps call it once, in their
 * constructors.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12
{
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;

    public interface IPublisherFactory
    {
        Publisher GetPublisher(string operatingUnitNumber);
    }
}
