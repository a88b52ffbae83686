namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class TerminalInfoResponse
    {
        /// <summary>
        /// apply modifier quantity binding [1...N] on KDS
        /// </summary>
        public bool DisplayRelativeNumberOfModifiers { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Name of the host terminal's UI culture, as filled in by TerminalController.
        /// </summary>
        public string Culture { get; set; }
    }
}
