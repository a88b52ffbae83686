using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Утилиты для проверки статусов в алгоритме балансировки.
    /// Перевод статусов API (KitchenOrderItemProcessingStatus)
    /// в статусы KDS (KDSItemKitchenStatus) и бизнес-логика классификации (активен/завершён)
    /// для позиций в заказе определяются в шаге балансировки в одном месте,
    /// вместо дублирования по всем файлам.
    /// </summary>
    public static class BalancerFinishedStatuses
    {
        /// <summary>
        /// Перевод статусов API в статусы KDS
        /// </summary>
        /// <param name="packedStatusOnCookingEnabled">если выключен, то Processed — завершение готовки</param>
        public static KDSItemKitchenStatus MapToKdsStatus(
            KitchenOrderItemProcessingStatus apiStatus, bool packedStatusOnCookingEnabled, bool hasEstimatedCookingBeginTime = false)
        {
            // Enum values are mapped one by one; any unlisted value becomes Unknown.
            switch (apiStatus)
            {
                case KitchenOrderItemProcessingStatus.Idle:
                    // An idle item with an estimated cooking start time is shown as ReadyToCook,
                    // otherwise as Waiting.
                    return hasEstimatedCookingBeginTime 
                         ? KDSItemKitchenStatus.ReadyToCook 
                         : KDSItemKitchenStatus.Waiting;
                case KitchenOrderItemProcessingStatus.Processing1:
                    return KDSItemKitchenStatus.Processing1;
                case KitchenOrderItemProcessingStatus.Processing2:
                    return KDSItemKitchenStatus.Processing2;
                case KitchenOrderItemProcessingStatus.Processing3:
                    return KDSItemKitchenStatus.Processing3;
                case KitchenOrderItemProcessingStatus.Processing4:
                    // When packedStatusOnCookingEnabled is on, every status from Processing4
                    // shifts one step: Processing4 shows as Processed and Processed shows as
                    // Packed.
                    return packedStatusOnCookingEnabled
                         ? KDSItemKitchenStatus.Processed 
                         : KDSItemKitchenStatus.Processing4;
                case KitchenOrderItemProcessingStatus.Processed:
                    return packedStatusOnCookingEnabled 
                         ? KDSItemKitchenStatus.Packed 
                         : KDSItemKitchenStatus.Processed;
                case KitchenOrderItemProcessingStatus.Served:
                    return KDSItemKitchenStatus.Served;
                default:
                    return KDSItemKitchenStatus.Unknown;
            }
        }

        /// <summary>
        /// Определение методом пограничных условий
        /// </summary>
        /// <param name="startStatus">Начало состояния "База"</param>
        /// <param name="endStatus">Конец состояния "База"</param>
        public static bool IsActive(KDSItemKitchenStatus kdsStatus, bool isDeleted, int startStatus, int endStatus)
        {
            // A deleted item is never active, whatever its status.
            if (isDeleted)
                return false;

            var status = (int)kdsStatus;
            if (status < startStatus) return false;
            // The range is half-open: start is inclusive, end exclusive. With the QueueInfo
            // defaults 1 and 7, statuses 1 to 6 count as active.
            if (status >= endStatus) return false;
            return true;
        }

        /// <summary>
        /// Определение методом пограничных условий
        /// </summary>
        /// <param name="endStatus">Конец состояния "База"</param>
        public static bool IsFinished(KDSItemKitchenStatus kdsStatus, bool isDeleted, int endStatus)
        {
            if (isDeleted)
                return true;

            // Uses the same end bound as IsActive, so an undeleted item with status at or above
            // start is either active or finished, never both.
            return (int)kdsStatus >= endStatus;
        }

        /// <summary>
        /// Выполняет перевод статуса и определяет признаки активности и завершённого состояния.
        /// </summary>
        public static (bool isActive, bool isFinished) Evaluate(
            IKitchenOrderCookingItem item,
            bool packedStatusOnCookingEnabled,
            int startStatus,
            int endStatus)
        {
            // A missing item counts as finished and inactive, so it never adds to a queue's
            // length.
            if (item == null)
                return (false, true);

            // The KDS status comes from MapToKdsStatus before the bounds are checked, so the
            // packed setting changes which numbers the bounds are compared with.
            var kdsStatus = MapToKdsStatus(item.ProcessingStatus, packedStatusOnCookingEnabled, item.EstimatedCookingBeginTime.HasValue);
            var isDeleted = item.Deleted;

            return (
                IsActive(kdsStatus, isDeleted, startStatus, endStatus),
                IsFinished(kdsStatus, isDeleted, endStatus)
            );
        }

        /// <summary>
        /// Определение того, является ли статус завершённым в смысле алгоритма балансировки
        /// (в сравнении с конечным состоянием обработки)
        /// для раннего обнаружения готовности заказа
        /// </summary>
        /// <param name="status">Статус готовности из API</param>
        /// <param name="isDeleted">Есть ли эта позиция в заказе или она была удалена</param>
        public static bool IsFinished(KitchenOrderItemProcessingStatus status, bool isDeleted)
        {
            if (isDeleted)
                return true;

            // This overload checks the API status directly and ignores the configured bounds: only
            // Processed or Served, or deletion, count as finished.
            return status == KitchenOrderItemProcessingStatus.Processed
                || status == KitchenOrderItemProcessingStatus.Served;
        }

        /// <summary>
        /// Проверка IsFinished для уже пришедшего в алгоритм KDS блюда
        /// </summary>
        /// <param name="item">Передаваемый IKitchenOrderCookingItem</param>
        public static bool IsFinished(IKitchenOrderCookingItem item)
        {
            // A null item counts as finished, matching Evaluate.
            if (item == null)
                return true;

            return IsFinished(item.ProcessingStatus, item.Deleted);
        }
    }
}
