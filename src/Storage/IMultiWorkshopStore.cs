namespace Brarovo.Front.Api.WebKDS.Storage
{
    /// <summary>
    /// Keeps the multi-workshop state as one JSON document. Both methods throw when the store
    /// fails.
    /// </summary>
    public interface IMultiWorkshopStore
    {
        /// <summary>The saved JSON, or null when nothing has been saved.</summary>
        string LoadMultiWorkshopState();

        void SaveMultiWorkshopState(string data);
    }
}
