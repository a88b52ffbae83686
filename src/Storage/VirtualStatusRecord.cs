/*
 * Associates an integer status with an order identifier and a screen code.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class VirtualStatusRecord
    {
        public Guid OrderId { get; set; }
        public string ScreenCode { get; set; }
        public int Status { get; set; }
    }
}
