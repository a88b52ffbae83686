namespace Brarovo.Front.Api.WebKDS.Services
{
    // Contract for querying screen activity status.
    public interface IScreenActivityService
    {
        /// <summary>
        /// Screens are looked up by their string code.
        /// </summary>
        bool IsScreenActive(string screenCode);
    }
}
