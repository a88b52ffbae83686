using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    /// <summary>
    /// Коды ошибок, которые могут быть возвращены при отмене готовки
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UndoErrorCodes
    {
        /// <summary>
        /// Внутренняя ошибка сервера
        /// </summary>
        INTERNAL_ERROR,

        /// <summary>
        /// Блюда не найдены в указанном заказе
        /// </summary>
        ITEMS_NOT_FOUND,

        /// <summary>
        /// Неправильный запрос (отсутствует тело запроса)
        /// </summary>
        NULL_REQUEST,

        /// <summary>
        /// Требуется авторизация повара
        /// </summary>
        COOK_AUTH_REQUIRED,

        /// <summary>
        /// Заказ не найден
        /// </summary>
        ORDER_NOT_FOUND,

        /// <summary>
        /// Отменяемое действие уже устарело
        /// </summary>
        STALE_UNDO,

        /// <summary>
        /// Хост запретил операцию этому пользователю
        /// </summary>
        PERMISSION_DENIED
    }
}
