using System.Globalization;

namespace Brarovo.Front.Api.WebKDS.Helpers
{
    /// <summary>
    /// Turns dish and modifier amounts into the text the kitchen screen shows.
    /// </summary>
    public static class ModifierAmountHelper
    {
        private const string AmountSign = "×";

        /// <summary>
        /// A plain amount without trailing zeros: 2 gives "2", 0.250 gives "0.25".
        /// </summary>
        public static string CalculateItemAmountString(decimal amount)
        {
            return amount.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Empty when the modifier is hidden at its default amount (null would make the caller fall
        /// back to the plain amount). With relative display on, the difference from the default
        /// with its sign ("+1", "-1"); otherwise the amount itself.
        /// </summary>
        public static string CalculateModifierAmountString(
            decimal amount,
            decimal defaultAmount,
            bool hideIfDefaultAmount,
            bool absoluteAmount,
            bool amountIndependentOfParentAmount,
            bool showDeltaAmount)
        {
            if (hideIfDefaultAmount && amount == defaultAmount)
                return string.Empty;

            if (showDeltaAmount && amount != defaultAmount)
            {
                var delta = amount - defaultAmount;
                return (delta > 0 ? "+" : "-") + CalculateItemAmountString(System.Math.Abs(delta));
            }

            return CalculateItemAmountString(amount);
        }

        /// <summary>
        /// The amount as shown: a plain number gets the "×" sign; empty stays empty and text that
        /// already carries the sign or is relative stays as it is.
        /// </summary>
        public static string CalculateAmountText(string amount)
        {
            if (string.IsNullOrWhiteSpace(amount))
                return string.Empty;

            if (amount.EndsWith(AmountSign) || amount.StartsWith("+") || amount.StartsWith("-"))
                return amount;

            return amount + AmountSign;
        }
    }
}
