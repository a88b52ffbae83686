namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Registered with the shared services; nothing resolves it yet.
    /// </summary>
    public class DecimalToMoneyConverter
    {
    }
}
