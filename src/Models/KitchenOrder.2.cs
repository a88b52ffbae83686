using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Кухонный заказ
    /// </summary>
    public class KitchenOrder
    {
        /// <summary>
        /// Id заказ
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Номер заказа
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Внешний номер
        /// </summary>
        public string ExternalNumber { get; set; }

        /// <summary>
        /// Статус кухни
        /// </summary>
        public KDSOrderKitchenStatus KitchenStatus { get; set; }

        /// <summary>
        /// Наименование статус кухни для отоборажения в формах
        /// </summary>
        public string KitchenStatusName { get; set; }

        /// <summary>
        /// Номер стола
        /// </summary>
        public string TableNumber { get; set; }

        /// <summary>
        /// Имя гостя
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// Количество гостей
        /// </summary>
        public int ClientsCount { get; set; }

        /// <summary>
        /// Тип обслуживания
        /// </summary>
        public string OrderServiceType { get; set; }

        /// <summary>
        /// Тип заказа
        /// </summary>
        public string OrderTypeName { get; set; }

        /// <summary>
        /// Источник заказа
        /// </summary>
        public string OriginName { get; set; }

        /// <summary>
        /// Официант
        /// </summary>
        public string Waiter { get; set; }

        /// <summary>
        /// Имя вкладки на экране KDS
        /// </summary>
        public string TabName { get; set; }

        /// <summary>
        /// Заказ заблокирован для редактирования
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Комментарий к заказу
        /// </summary>
        public string OrderComment { get; set; }

        /// <summary>
        /// Наличие блюда на текущей кухне в итоговом статусе
        /// </summary>
        public bool? IsFinalState { get; set; }

        /// <summary>
        /// Признак необходимости сделать списание при переходе блюда в финальный статус
        /// </summary>
        public bool WithWriteOff { get; set; }

        /// <summary>
        ///  Признак полной оплаты заказа
        /// </summary>
        public bool? IsPaid { get; set; }

        /// <summary>
        /// Список позиций заказа
        /// </summary>
        public KitchenOrderItem[] Items { get; set; }

        /// <summary>
        /// Исходный кухонный заказ
        /// </summary>
        [JsonIgnore]
        public IKitchenOrder SourceKitchenOrder { get; set; }

        /// <summary>
        /// Статус привязанного к заказу заказа-распределения
        /// </summary>
        [JsonIgnore]
        public KitchenOrderProcessingStatus? VirtualOrderStatus { get; set; }
    }

    /// <summary>
    /// Позиция основного заказа из POST запроса
    /// </summary>
    public class KitchenOrderItem
    {
        /// <summary>
        /// The parameterless constructor is the one a JSON deserializer uses; it still sets
        /// Modifiers to an empty list, so code reading an item never meets a null list unless the
        /// payload sets it to null.
        /// </summary>
        public KitchenOrderItem() { Modifiers = new List<KitchenOrderModifier>(); }
        /// <summary>
        /// Создание объекта KitchenOrderItem
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="kitchenStatus"></param>
        /// <param name="itemGuid"></param>
        /// <param name="amount"></param>
        /// <param name="sizeName"></param>
        /// <param name="deleted"></param>
        public KitchenOrderItem(Guid id, string name, KDSItemKitchenStatus kitchenStatus, string itemGuid, string amount = null, string sizeName = null, bool deleted = false )
        {
            this.Id = id;
            // Name is the only argument checked: a null name throws ArgumentNullException before
            // any other field is set, while a null itemGuid, amount or sizeName is stored as
            // given.
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.KitchenStatus = kitchenStatus;
            this.ItemGuid = itemGuid;
            this.Amount = amount;
            this.SizeName = sizeName;
            this.Deleted = deleted;

            // Modifiers always starts empty here; callers add to it after construction rather than
            // passing modifiers in.
            this.Modifiers = new List<KitchenOrderModifier>();
        }

        /// <summary>
        /// Идентификатор блюда в заказе
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Id фронт блюда в заказе
        /// </summary>
        public string ItemGuid { get; set; }

        /// <summary>
        /// Имя позиции
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        public string Amount { get; set; }

        /// <summary>
        /// Размер порции
        /// </summary>
        public string SizeName { get; set; }

        /// <summary>
        /// Статус позиции на кухне
        /// </summary>
        public KDSItemKitchenStatus KitchenStatus { get; set; }

        /// <summary>
        /// Наименование статуса для отображения в формах
        /// </summary>
        public string KitchenStatusName => KitchenStatus.ToString();

        /// <summary>
        /// Название кухни
        /// </summary>
        public string KitchenName { get; set; }

        /// <summary>
        ///  Идентификатор кухни
        /// </summary>
        public Guid? KitchenId { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Имя гостя для позиции
        /// </summary>
        public string GuestName { get; set; }

        /// <summary>
        /// Признак удаления вкладки
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Время подачи позиции
        /// </summary>
        public DateTime? ServeTime { get; set; }

        /// <summary>
        /// Время приготовления
        /// </summary>
        public TimeSpan? CookingTime { get; set; }

        /// <summary>
        /// Дата и время начала приготовления
        /// </summary>
        /// <remarks>Если отображается расчётное время, указывает время его окончания</remarks>
        public DateTime? EstimatedCookingBeginTime { get; set; }

        /// <summary>
        /// Время окончания последней кухонной операции
        /// </summary>
        public DateTime? ProcessingCompleteTime { get; set; }

        /// <summary>
        /// Признак необходимости сделать списание при переходе позиции в финальный статус
        /// </summary>
        public bool WithWriteOff { get; set; }

        /// <summary>
        /// Наличие блюда на текущей кухне в итоговом статусе
        /// </summary>
        public bool? IsFinalState { get; set; }

        /// <summary>
        /// Позиция в режиме только чтение
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Статус в который переведёт состав блюда метод Bump согласно настройкам кухонного дисплея.
        /// </summary>
        [JsonIgnore]
        public KitchenOrderItemProcessingStatus? BumpToProcessingStatus { get; set; }

        /// <summary>
        /// Статус в который переведёт состав блюда метод Bump согласно настройкам кухонного дисплея.
        /// </summary>
        [JsonIgnore]
        public KDSItemKitchenStatus? BumpToKdsStatus { get; set; }

        /// <summary>
        /// Отдельно
        /// </summary>
        public bool IsSeparate { get; set; }

        /// <summary>
        /// Status: Готовится
        /// </summary>
        public bool IsCookingStarted { get; set; }

        /// <summary>
        /// Номер курса 
        /// </summary>
        public int? Course { get; set; }

        /// <summary>
        /// Модификаторы
        /// </summary>
        public List<KitchenOrderModifier> Modifiers { get; set; }

        /// <summary>
        /// Неотфильтрованные отдельные модификаторы (не подходящие по курсу например)
        /// </summary>
        [JsonIgnore]
        public List<KitchenOrderModifier> UnfilteredSeparateModifiers { get; set; }

        /// <summary>
        /// Базовый блюдо
        /// </summary>
        [JsonIgnore]
        public IKitchenOrderCookingItem SourceCookingItem { get; set; }
    }

    /// <summary>
    /// Позиция заказа из POST запроса
    /// </summary>
    public class KitchenOrderModifier
    {
        /// <summary>
        /// Unlike KitchenOrderItem, nothing is initialised here, so every reference property stays
        /// null until set or deserialized.
        /// </summary>
        public KitchenOrderModifier() { }
        /// <summary>
        /// Создание объекта KitchenOrderModifier
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="kitchenStatus"></param>
        /// <param name="itemGuid"></param>
        /// <param name="amount"></param>
        /// <param name="sizeName"></param>
        /// <param name="deleted"></param>
        public KitchenOrderModifier(Guid id, string name, KDSItemKitchenStatus kitchenStatus, string itemGuid, string amount = null, string sizeName = null, bool deleted = false)
        {
            this.Id = id;
            // As with KitchenOrderItem, a null name throws; the remaining string arguments may be
            // null.
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.KitchenStatus = kitchenStatus;
            this.ItemGuid = itemGuid;
            this.Amount = amount;
            this.SizeName = sizeName;
            this.Deleted = deleted;
        }

        /// <summary>
        /// Идентификатор блюда в заказе
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Id фронт блюда в заказе
        /// </summary>
        public string ItemGuid { get; set; }

        /// <summary>
        /// Имя позиции
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        public string Amount { get; set; }

        /// <summary>
        /// Размер порции
        /// </summary>
        public string SizeName { get; set; }

        /// <summary>
        /// Статус позиции на кухне 
        /// </summary>
        public KDSItemKitchenStatus KitchenStatus { get; set; }

        /// <summary>
        /// Наименование статуса для отображения в формах
        /// </summary>
        public string KitchenStatusName => KitchenStatus.ToString();

        /// <summary>
        /// Название кухни
        /// </summary>
        public string KitchenName { get; set; }

        /// <summary>
        ///  Идентификатор кухни
        /// </summary>
        public Guid? KitchenId { get; set; }

        /// <summary>
        /// Признак удаления вкладки
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Время подачи позиции
        /// </summary>
        public DateTime? ServeTime { get; set; }

        /// <summary>
        /// Время приготовления
        /// </summary>
        public TimeSpan? CookingTime { get; set; }

        /// <summary>
        /// Дата и время начала приготовления
        /// </summary>
        /// <remarks>Если отображается расчётное время, указывает время его окончания</remarks>
        public DateTime? EstimatedCookingBeginTime { get; set; }

        /// <summary>
        /// Время окончания последней кухонной операции
        /// </summary>
        public DateTime? ProcessingCompleteTime { get; set; }

        /// <summary>
        /// Признак необходимости сделать списание при переходе модификатора в финальный статус
        /// </summary>
        public bool WithWriteOff { get; set; }

        /// <summary>
        /// Наличие блюда на текущей кухне в итоговом статусе
        /// </summary>
        public bool? IsFinalState { get; set; }

        /// <summary>
        /// Отдельно
        /// </summary>
        public bool IsSeparate { get; set; }

        /// <summary>
        /// Модификатор в режиме только чтение
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Базовый модификатор
        /// </summary>
        [JsonIgnore]
        public IKitchenOrderModifierItem SourceModifierItem { get; set; }
    }
}
