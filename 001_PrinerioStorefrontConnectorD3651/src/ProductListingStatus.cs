/*
 * Three product listing states: succeeded, failed and in progress.
 */
namespace Prinerio.Storefront.Connector.D3651707CU12
{
    public enum ProductListingStatus
    {
        Successful,
        Failed,
        InProgress,
    }
}
