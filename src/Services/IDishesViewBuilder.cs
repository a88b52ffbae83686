using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Построитель представления блюд для режима Dishes.
    /// </summary>
    public interface IDishesViewBuilder
    {
        /// <summary>
        /// Строит список ссылок на блюда для переданного экрана и заказов.
        /// </summary>
        /// <param name="screen">Экран КДС, для которого строится представление.</param>
        /// <param name="orders">Кухонные заказы.</param>
        /// <returns>Список ссылок на блюда.</returns>
        List<KitchenDishReference> Build(KdsScreenDto screen, IEnumerable<KitchenOrder> orders);
    }
}
