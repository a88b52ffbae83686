namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// Sort direction: ascending or descending.
    /// </summary>
    public enum SortDirection
    {
        /// <summary>Ascending order.</summary>
        Asc,

        /// <summary>Descending order.</summary>
        Desc
    }
}
