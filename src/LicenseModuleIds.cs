namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Module identifiers from the Front license.
    /// </summary>
    internal static class LicenseModuleIds
    {
        /// <summary>
        /// Values must match the module ids issued in the Front license; they are compared, not
        /// computed.
        /// </summary>
        public const int WebKdsPlugin = 21093601;
        public const int Kds = 21090909;
        public const int OrderBalancing = 21101601;
        public const int RecipesApi = 21108101;
        public const int OrderStatuses = 21131101;
    }
}
