namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests
{
    /// <summary>
    /// Запрос на авторизацию в кухне повара.
    /// </summary>
    public class CookAuthRequest
    {
        /// <summary>
        /// Identifies the kitchen screen the cook is signing in on.
        /// </summary>
        public string ScreenCode { get; set; }
        public string Pin        { get; set; }
    }
}
