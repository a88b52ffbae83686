/*
 * Request body carrying an optional PIN for a personal shift request.
 */
namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests
{
    public class PersonalShiftRequest
    {
        public string? Pin { get; set; }
    }
}
