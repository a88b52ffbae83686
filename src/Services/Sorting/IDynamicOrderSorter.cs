using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// Интерфейс для сортировщиков, поддерживающих динамическую сортировку.
    /// </summary>
    public interface IDynamicOrderSorter : IOrderComparator
    {
        /// <summary>
        /// Выполняет динамическую сортировку списка заказов.
        /// </summary>
        /// <param name="orders">Список заказов для сортировки.</param>
        /// <param name="sortState">Текущее состояние сортировки.</param>
        /// <returns>Новый отсортированный список заказов.</returns>
        List<KitchenOrder> SortDynamic(List<KitchenOrder> orders, IOrderSortState sortState);
    }
}
