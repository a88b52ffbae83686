/*
 * Reports whether a personal session is open, plus the user's name and code.
 */
namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class PersonalShiftStatusResponse
    {
        public bool IsSessionOpen { get; set; }
        public string UserName { get; set; }
        public string UserCode { get; set; }
    }
}
