/*
 * Holds an order id, an item id and a screen code together.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests
{
    public class BumpEvent
    {
        public Guid OrderId { get; set; }
        public Guid ItemId { get; set; }
        public string ScreenCode { get; set; }
    }
}
