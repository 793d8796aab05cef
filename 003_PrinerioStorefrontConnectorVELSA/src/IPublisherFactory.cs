/*
 * Supplies the SDK Publisher for a given operating unit number.
 */
namespace Prinerio.Storefront.Connector.VELSAZO
{
    using Prinerio.Storefront.Retail.Ecommerce.Sdk.Core.Publishing;

    public interface IPublisherFactory
    {
        Publisher GetPublisher(string operatingUnitNumber);
    }
}
