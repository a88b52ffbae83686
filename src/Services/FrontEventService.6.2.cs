// ReSharper disable once CheckNamespace
namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService
    {
    }
}
