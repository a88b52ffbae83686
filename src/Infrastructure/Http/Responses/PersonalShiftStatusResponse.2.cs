/*
 * Response telling whether a personal session is open and for which user.
 */
namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class PersonalShiftStatusResponse
    {
        public bool IsSessionOpen { get; set; }
        public string? UserName    { get; set; }
        public string? UserCode    { get; set; }
    }
}
