namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Determines which kitchen creation mode a role is allowed to use in the Order screen.
    /// </summary>
    public enum ScreenViewMode
    {
        /// <summary>Both regular and expeditor (delivery) kitchens are available.</summary>
        BOTH,

        /// <summary>Only regular kitchen screen is available.</summary>
        REGULAR,

        /// <summary>Only expeditor (delivery) kitchen screen is available.</summary>
        EXPEDITOR,
    }

    /// <summary>
    /// Backend/iikoweb storage contract is intentionally uppercase.
    /// </summary>
    public static class ScreenViewModeExtensions
    {
        public static string ToContractValue(this ScreenViewMode viewMode)
        {
            // Yields "BOTH", "REGULAR" or "EXPEDITOR"; renaming an enum member changes the stored
            // value.
            return viewMode.ToString().ToUpperInvariant();
        }
    }
}
