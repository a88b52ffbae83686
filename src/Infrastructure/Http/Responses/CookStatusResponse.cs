/*
 * Carries whether a cook is authorized, together with the cook's name.
 */
namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class CookStatusResponse
    {
        public bool IsAuthorized { get; set; }
        public string CookName { get; set; }
    }
}
