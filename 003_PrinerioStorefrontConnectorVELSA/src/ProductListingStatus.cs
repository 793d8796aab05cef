/*
 * Three listing outcomes; Successful is the default value, zero.
 */
namespace Prinerio.Storefront.Connector.VELSAZO
{
    public enum ProductListingStatus
    {
        Successful,
        Failed,
        InProgress
    }
}
