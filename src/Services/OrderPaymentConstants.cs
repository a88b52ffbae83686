/*
 * A shared tolerance of one hundredth for comparisons of paid amounts.
 */
namespace Brarovo.Front.Api.WebKDS.Services
{
    internal static class OrderPaymentConstants
    {
        public const decimal PaidAmountTolerance = 0.01m;
    }
}
