using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests
{
    public class UndoRequest
    {
        /// <summary>
        /// The screen on which the undo was requested.
        /// </summary>
        public string ScreenCode { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// All actions in the list belong to this one order.
        /// </summary>
        public Guid OrderId { get; set; }
        /// <summary>
        /// Целевой статус для mixed событий (блюда + гости в одном событии).
        /// </summary>
        public Brarovo.Front.Api.WebKDS.Models.KDSOrderKitchenStatus? OrderTargetStatus { get; set; }
        /// <summary>Множество отменяемых действий из одного события</summary>
        public List<UndoAction> Actions { get; set; }

        /// <summary>
        /// The client's id of the operation, the same one given with the bump it undoes.
        /// </summary>
        public Guid? OperationId { get; set; }
    }

    /// <summary>Одно отменяемое действие (блюдо, модификатор или гость)</summary>
    public class UndoAction
    {
        public Guid ItemId { get; set; }
        /// <summary>
        /// Null when the action targets the dish itself rather than one of its modifiers.
        /// </summary>
        public Guid? ModifierId { get; set; }
        /// <summary>
        /// The status the dish or modifier returns to when the action is undone.
        /// </summary>
        public Brarovo.Front.Api.WebKDS.Models.KDSItemKitchenStatus TargetStatus { get; set; }
    }
}
