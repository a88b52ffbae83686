/*
 * Contract for reading all stored item bump records as a read-only list and appending one record.
 */
using Brarovo.Front.Api.WebKDS.Storage;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public interface IItemBumpStorageManager
    {
        IReadOnlyList<BumpItemRecord> GetData();
        void AddData(BumpItemRecord item);
    }
}
