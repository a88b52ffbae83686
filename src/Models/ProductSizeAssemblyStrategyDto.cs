/*
 * Two-member enum that Newtonsoft.Json reads and writes by member name, not number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.WebKDS.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProductSizeAssemblyStrategyDto
    {
        Common,
        Specific
    }
}
