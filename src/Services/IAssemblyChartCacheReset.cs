namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Interface to reset assembly chart cache.
    /// </summary>
    public interface IAssemblyChartCacheReset
    {
        /// <summary>
        /// Clears cached assembly charts so the next request loads them again.
        /// </summary>
        void ResetCache();
    }
}
