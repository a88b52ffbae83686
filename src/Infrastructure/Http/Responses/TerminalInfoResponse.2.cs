/*
 * Carries the version, host UI culture name and modifier display flag to clients.
 */
namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class TerminalInfoResponse
    {
        public string Version { get; set; }
        public string Culture { get; set; }
        public bool DisplayRelativeNumberOfModifiers { get; set; }
    }
}
