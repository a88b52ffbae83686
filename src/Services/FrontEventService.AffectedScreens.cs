/*
 * Asks the screen update service to refresh each distinct screen code affected by an action on a
 * kitchen order.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;

#endregion

namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService
    {
        private void UpdateAffectedScreens(Guid kitchenOrderId, IReadOnlyCollection<string> screenCodes)
        {
            // A null or empty code list ends the method without any screen update call.
            if (screenCodes == null || screenCodes.Count == 0)
            {
                return;
            }

            // Удаление дубликатов в случае если статусы верхнего уровня и ремарок различны
            foreach (var code in screenCodes.Distinct())
            {
                // Every call passes the fixed action name "UndoAction"; for codes ["A","B","A"],
                // two calls are made, for "A" then "B".
                _screenUpdateService.UpdateScreen("UndoAction", kitchenOrderId, code);
            }
        }
    }
}
