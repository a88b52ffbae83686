/*
 * Three kinds of processing event: one order changed, a full refresh, or a per-screen order
 * update.
 */
namespace Brarovo.Front.Api.WebKDS.Services
{
    public enum ProcessingEventType
    {
        OrderChanged,
        FullRefresh,
        ScreenOrderUpdate
    }
}
