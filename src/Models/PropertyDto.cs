namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Code is matched case-sensitively against the codes in RoleDisplaySettings.FromProperties.
    /// Unknown codes there are only logged.
    /// </summary>
    public sealed class PropertyDto
    {
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Значение свойства. После десериализации это JToken (значение из JSON); конвертация в строку/число/bool — через ToObject&lt;T&gt;().
        /// </summary>
        public object Value { get; set; }
    }
}
