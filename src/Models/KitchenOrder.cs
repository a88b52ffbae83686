using System;
using Brarovo.Front.Api.Data.Kitchen;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Points at one line of an order: a dish, or a modifier whose ParentItemId names its parent
    /// item.
    /// </summary>
    public class KitchenDishReference
    {
        /// <summary>
        /// Id заказа приложения
        /// </summary>
        public Guid OrderId { get; set; }

        /// <summary>
        /// Id блюда из заказа
        /// </summary>
        public Guid ItemId { get; set; }
        
        /// <summary>
        /// Id родительского элемента, если это модификатор
        /// </summary>
        public Guid? ParentItemId { get; set; }
        
        public bool IsModifier { get; set; }
    }

    /// <summary>
    /// Набор показателей кухни для экрана.
    /// </summary>
    public sealed class KitchenIndicatorsDto
    {
        /// <summary>
        /// Сейчас готовится.
        /// </summary>
        public int? InProgress { get; set; }

        /// <summary>
        /// Блюда, просроченные по таймеру.
        /// </summary>
        public int? Overdue { get; set; }

        /// <summary>
        /// Блюда окончены не позже норматива.
        /// </summary>
        public int? OnTimeCount { get; set; }

        /// <summary>
        /// Блюда окончены.
        /// </summary>
        public int? CompletedCount { get; set; }

        /// <summary>
        /// Доля блюд, приготовленных вовремя.
        /// </summary>
        public double? OnTimePercent { get; set; }

        /// <summary>
        /// Среднее время готовки по окончившимся (в секундах).
        /// </summary>
        public double? AverageSeconds { get; set; }

        /// <summary>
        /// Среднее время готовки в человекочитаемом формате.
        /// </summary>
        public string AverageFormatted { get; set; }

        /// <summary>
        /// Показатель «сейчас готовится» доступен.
        /// </summary>
        public bool InProgressAvailable { get; set; }

        public bool OverdueAvailable { get; set; }

        /// <summary>
        /// Ширина окна в минутах.
        /// </summary>
        public int WindowMinutes { get; set; }

        /// <summary>
        /// Unavailable clears OnTimeCount, CompletedCount and OnTimePercent together with this
        /// flag.
        /// </summary>
        public bool OnTimeAvailable { get; set; }

        /// <summary>
        /// Unavailable clears AverageSeconds and AverageFormatted together with this flag.
        /// </summary>
        public bool AverageAvailable { get; set; }

        /// <summary>
        /// All values are null and every Available flag is false. Only WindowMinutes carries
        /// through.
        /// </summary>
        public static KitchenIndicatorsDto Unavailable(int windowMinutes)
        {
            return new KitchenIndicatorsDto
            {
                InProgress = null,
                InProgressAvailable = false,
                Overdue = null,
                OverdueAvailable = false,
                OnTimeCount = null,
                CompletedCount = null,
                OnTimePercent = null,
                OnTimeAvailable = false,
                AverageSeconds = null,
                AverageFormatted = null,
                AverageAvailable = false,
                WindowMinutes = windowMinutes
            };
        }
    }

    /// <summary>
    /// Заказ кухни, который контроллер отдает КДС
    /// </summary>
    public class KitchenOrder
    {
        /// <summary>
        /// GUID Заказа
        /// </summary>
        public Guid Id { get; set; }
        
        /// <summary>
        ///  Номер заказа в системе
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Номер заказа для внешней идентификации
        /// </summary>
        public string ExternalNumber { get; set; }

        /// <summary>
        /// Состояние заказа в приложении кухни
        /// </summary>
        public KDSOrderKitchenStatus KitchenStatus { get; set; }

        /// <summary>
        /// Название состояния заказа в приложении кухни
        /// </summary>
        public string KitchenStatusName { get; set; }

        /// <summary>
        /// Номер стола
        /// </summary>
        public string TableNumber { get; set; }

        /// <summary>
        /// Имя клиента
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// Количество гостей
        /// </summary>
        public int ClientsCount { get; set; }

        /// <summary>
        /// Этот заказ в зале или вынос или доставка
        /// </summary>
        public string OrderServiceType { get; set; }

        /// <summary>
        /// Метка способа обслуживания.
        /// </summary>
        public string OrderTypeName { get; set; }

        /// <summary>
        /// Код способа обслуживания.
        /// </summary>
        public string OrderTypeId { get; set; }

        /// <summary>
        /// Название ресторана источника заказа.
        /// </summary>
        public string OriginName { get; set; }

        public string Waiter { get; set; }

        /// <summary>
        /// Имя таба на кассе.
        /// </summary>
        public string TabName { get; set; }

        /// <summary>
        /// Заказ только для чтения
        /// </summary>
        public bool IsReadOnly { get; set; }

        public bool IsCourseBumpReadOnly { get; set; }

        /// <summary>
        /// Комментарий к заказу из кассы.
        /// </summary>
        public string OrderComment { get; set; }

        public DateTime? PlannedDeliveryTime { get; set; }

        public bool? IsFinalState { get; set; }

        /// <summary>
        /// Признак что заказ был списан
        /// </summary>
        public bool WithWriteOff { get; set; }

        /// <summary>
        /// Оплачен ли заказ
        /// </summary>
        public bool? IsPaid { get; set; }

        public KitchenOrderItem[] Items { get; set; }

        /// <summary>
        /// The JsonIgnore members below stay on the server: the source order and the values used
        /// for sorting are never sent in the payload.
        /// </summary>
        [JsonIgnore]
        public IKitchenOrder SourceKitchenOrder { get; set; }
        
        [JsonIgnore]
        public KitchenOrderProcessingStatus? VirtualOrderStatus { get; set; }

        [JsonIgnore]
        public DateTime? SortOrderOpenTime { get; set; }

        /// <summary>
        /// для сортировки
        /// </summary>
        [JsonIgnore]
        public bool SortIsTopCookingPriority { get; set; }

        /// <summary>
        /// для сортировки
        /// </summary>
        [JsonIgnore]
        public int SortCookingPriority { get; set; }

        /// <summary>
        /// Минимальное время печати среди позиций, видимых на экране.
        /// </summary>
        [JsonIgnore]
        public DateTime? MinPrintTimeForScreen { get; set; }

        [JsonIgnore]
        public bool HasVipCourseForScreen { get; set; }

        /// <summary>
        /// для сортировки
        /// </summary>
        [JsonIgnore]
        public int OriginalIndex { get; set; }
    }
}
