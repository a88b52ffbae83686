/*
 * Reports for one order whether an undo succeeded and an optional error code.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class UndoResponse
    {
        public Guid OrderId { get; set; }
        public bool Success { get; set; }
        public UndoErrorCodes? ErrorMessage { get; set; }
    }
}
