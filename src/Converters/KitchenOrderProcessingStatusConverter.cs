/*
 * Newtonsoft.Json converter for KitchenOrderProcessingStatus: reading passes the token's text to
 * IStatusMappingService.ParseProcessingStatus, and writing emits the enum member name as a string.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using System;

namespace Brarovo.Front.Api.WebKDS.Converters
{
    /// <summary>
    /// Converter for KitchenOrderProcessingStatus that handles V9Preview7 deserialization.
    /// Delegates to IStatusMappingService for semantic mapping.
    /// </summary>
    internal sealed class KitchenOrderProcessingStatusConverter : JsonConverter<KitchenOrderProcessingStatus>
    {
        private readonly IStatusMappingService _mapper;

        public KitchenOrderProcessingStatusConverter(IStatusMappingService mapper)
        {
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public override KitchenOrderProcessingStatus ReadJson(
            JsonReader reader,
            Type objectType,
            KitchenOrderProcessingStatus existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // A JSON null token has no value, so null is passed on and the shown mapper turns it
            // into its default status. A numeric token arrives as its digits, which that mapper's
            // Enum.TryParse also accepts.
            var statusString = reader.Value?.ToString();
            return _mapper.ParseProcessingStatus(statusString);
        }

        public override void WriteJson(JsonWriter writer, KitchenOrderProcessingStatus value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
