namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Effective balancing mode for a screen.
    /// </summary>
    public enum BalancingMode
    {
        /// <summary>
        /// ByOrder balances whole orders, ByDish balances individual dishes.
        /// </summary>
        ByOrder,
        ByDish
    }
}
