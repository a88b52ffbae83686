namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// State a dynamic sorter keeps between sorts of one screen; each sorter casts it to its own
    /// type.
    /// </summary>
    public interface IOrderSortState
    {
    }
}
