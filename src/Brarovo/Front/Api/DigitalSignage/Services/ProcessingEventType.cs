/*
 * Names three processing event kinds, each pinned to an explicit integer.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public enum ProcessingEventType
    {
        OrderChanged = 0,
        FullRefresh = 1,
        ScreenOrderUpdate = 2
    }
}
