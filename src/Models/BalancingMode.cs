namespace Brarovo.Front.Api.WebKDS.Models
{
    using System;

    /// <summary>
    /// How kitchen balancing assigns cook stations to incoming orders. Stored on KdsRoleDto.
    /// </summary>
    /// <remarks>
    /// <para><b>JSON string codes:</b> <c>byOrder</c> and <c>byDish</c> (camelCase, for KDS API and settings).</para>
    /// <para><b>C# member names</b> (this enum) follow .NET style and differ from JSON codes:</para>
    /// <list type="bullet">
    /// <item><term><see cref="ByOrder"/></term><description><c>byOrder</c> — one station line pairing per whole order.</description></item>
    /// <item><term><see cref="ByDish"/></term><description><c>byDish</c> — per-dish assignment (expand/collapse per order may follow).</description></item>
    /// </list>
    /// </remarks>
    public enum BalancingMode
    {
        // JSON "byOrder"
        ByOrder,

        // JSON "byDish"
        ByDish
    }

    /// <summary>
    /// Parses <see cref="BalancingMode"/> from settings JSON: <c>byDish</c> → <see cref="BalancingMode.ByDish"/>, anything else (including <c>byOrder</c> and missing values) → <see cref="BalancingMode.ByOrder"/>.
    /// </summary>
    public static class BalancingModeParser
    {
        /// <summary>
        /// JSON codes are camelCase and differ from the C# member names.
        /// </summary>
        public const string ByOrderCode = "byOrder";
        public const string ByDishCode = "byDish";
        public static BalancingMode Parse(string value)
        {
            // Case-insensitive, so "BYDISH" and "ByDish" also select ByDish; null, empty or
            // unknown codes fall through to ByOrder.
            if (string.Equals(value, ByDishCode, StringComparison.OrdinalIgnoreCase))
                return BalancingMode.ByDish;
            return BalancingMode.ByOrder;
        }
    }
}
