namespace Brarovo.Front.Api.WebKDS.Helpers
{
    /// <summary>
    /// Decides for a simple (non-group) modifier, which has no hide-if-default flag of its own,
    /// whether its amount is hidden.
    /// </summary>
    public static class ModifierAmountFallbackHelper
    {
        /// <summary>
        /// True when the amount per portion equals the modifier's default amount.
        /// </summary>
        public static bool ShouldHideSimpleModifierAmountAtDefault(
            decimal perPortionAmount,
            decimal effectiveDefaultAmount,
            bool amountIndependentOfParentAmount,
            bool displayRelativeNumberOfModifiers)
        {
            return perPortionAmount == effectiveDefaultAmount;
        }
    }
}
