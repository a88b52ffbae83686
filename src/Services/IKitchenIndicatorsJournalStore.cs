using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Персистентное хранилище строк журнала кухонных показателей KDS.
    /// </summary>
    public interface IKitchenIndicatorsJournalStore
    {
        /// <summary>
        /// Загружает все строки. Возвращает false, если загрузить не удалось.
        /// </summary>
        bool TryLoadAll(out IReadOnlyList<KitchenIndicatorRowRecord> rows);

        /// <summary>
        /// Сохраняет строки.
        /// </summary>
        bool SaveAll(IReadOnlyList<KitchenIndicatorRowRecord> rows);

        /// <summary>
        /// Удаляет строки по ключам.
        /// </summary>
        bool Delete(IReadOnlyCollection<string> keys);

        /// <summary>
        /// Удаляет строки старше cutoffUtc.
        /// </summary>
        bool TryDeleteOlderThan(DateTime cutoffUtc, out int deleted);
    }
}
