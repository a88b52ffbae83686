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

        /// <summary>
        /// Fetches the configuration now and tells the result in a host message.
        /// </summary>
        System.Threading.Tasks.Task RequestSettingsAsync();
    }
}
