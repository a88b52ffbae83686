/*
 * Contract for order bump records: read them all, append one, or remove those for a given order id
 * and screen code.
 */
using Brarovo.Front.Api.WebKDS.Storage;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public interface IOrderBumpStorageManager
    {
        IReadOnlyList<BumpOrderRecord> GetData();
        void AddData(BumpOrderRecord item);
        void RemoveData(Guid orderId, string screenCode);
    }
}
