namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    /// <summary>
    /// Ответ со статусом кухни повара.
    /// </summary>
    public class CookStatusResponse
    {
        /// <summary>
        /// When false, the cook name is not meaningful.
        /// </summary>
        public bool IsAuthorized { get; set; }
        public string CookName   { get; set; }
    }
}
