using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    // Contract family: ISettingsService
    public interface ISettingsService
    {
        /// <summary>
        /// Returns cached settings rather than reading storage.
        /// </summary>
        KdsSettingsData GetCached();
    }
}
