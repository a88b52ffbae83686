using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// Фабрика сравнителей заказов.
    /// </summary>
    public interface IOrderComparatorFactory
    {
        /// <summary>
        /// Создает сравнитель по коду сортировки и строке параметров.
        /// </summary>
        /// <param name="sortOrderMode">Код сортировки.</param>
        /// <param name="sortOrderParams">Строка параметров (может быть пустой).</param>
        /// <returns>Компаратор заказов.</returns>
        IOrderComparator Create(string sortOrderMode, string sortOrderParams);

        /// <summary>
        /// Получает список поддерживаемых режимов сортировки.
        /// </summary>
        /// <returns>Список поддерживаемых режимов сортировки.</returns>
        IReadOnlyList<SortModeInfo> GetSupportedSortModes();
    }
}
