/*
 * Three states for a modifier; their declaration order fixes the underlying values 0, 1 and 2.
 */
namespace Brarovo.Front.Api.WebKDS.Models
{
    public enum KitchenOrderModifierState
    {
        Active,
        Cancelled,
        CancelledBeforeCooking
    }
}
