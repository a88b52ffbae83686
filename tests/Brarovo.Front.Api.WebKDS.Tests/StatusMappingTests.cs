/*
 * Checks the conversions between web, KDS and processing status enums in both directions, and pins
 * down the deliberate asymmetries and fallbacks. These cover what an unknown value maps to, and
 * what the cancelled, packed and ready flags do in the row mappers. The order tests also check
 * that StatusMappingServiceV9 parses legacy status names and drives the JSON converter. The mapper
 * and service calls run after TestHost.NewContext.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    public class StatusMappingTests
    {
        [Fact]
        public void WebStatusesMapToProcessingStatusesAndBack()
        {
            foreach (WebKitchenStatus web in Enum.GetValues(typeof(WebKitchenStatus)))
            {
                var processing = web.MapToProcessingStatus();
                // Every web status round-trips unchanged except READY_FOR_COOKING, which maps to a
                // processing status that comes back as QUEUED.
                var expectedBack = web == WebKitchenStatus.READY_FOR_COOKING ? WebKitchenStatus.QUEUED : web;
                Assert.Equal(expectedBack, processing.MapToWebKitchenStatus());
                Assert.Equal((int)expectedBack, processing.MapToWebKitchenStatusInt());
            }

            Assert.Equal(KitchenOrderItemProcessingStatus.Served, WebKitchenStatus.SERVED.MapToProcessingStatus());
            // With the flag set, Idle comes back as READY_FOR_COOKING instead of QUEUED.
            Assert.Equal(WebKitchenStatus.READY_FOR_COOKING, KitchenOrderItemProcessingStatus.Idle.MapToWebKitchenStatus(true));
            // The string is trimmed and matched regardless of case.
            Assert.Equal((int)WebKitchenStatus.COOKING_2, " cooking_2 ".MapStatusStringToInt());
            // An int matching no status falls back to QUEUED.
            Assert.Equal(WebKitchenStatus.QUEUED, 42.MapIntToWebKitchenStatus());
        }

        [Fact]
        public void KdsItemStatusesMapToProcessingStatusesByThePackedFlag()
        {
            // The packed flag turns Processed into Processing4, not Processed.
            Assert.Equal(KitchenOrderItemProcessingStatus.Processing4, KDSItemKitchenStatus.Processed.MapKdsItemStatusToProcessingStatus(true));
            Assert.Equal(KitchenOrderItemProcessingStatus.Processed, KDSItemKitchenStatus.Processed.MapKdsItemStatusToProcessingStatus(false));
            Assert.Equal(KitchenOrderItemProcessingStatus.Served, KDSItemKitchenStatus.Served.MapKdsItemStatusToProcessingStatus(false));
            // Cancelled has no processing counterpart of its own and maps to Idle.
            Assert.Equal(KitchenOrderItemProcessingStatus.Idle, KDSItemKitchenStatus.Cancelled.MapKdsItemStatusToProcessingStatus(false));

            TestHost.NewContext();
            // The fourth argument overrides the status: even Processed yields Cancelled.
            Assert.Equal(KDSItemKitchenStatus.Cancelled, KitchenItemStatusMapper.MapRowStatus(KitchenOrderItemProcessingStatus.Processed, false, false, true));
            // The third flag makes Idle read as ReadyToCook.
            Assert.Equal(KDSItemKitchenStatus.ReadyToCook, KitchenItemStatusMapper.MapRowStatus(KitchenOrderItemProcessingStatus.Idle, false, true));
            // The second flag makes Processed read as Packed.
            Assert.Equal(KDSItemKitchenStatus.Packed, KitchenItemStatusMapper.MapRowStatus(KitchenOrderItemProcessingStatus.Processed, true, false));
            Assert.Equal(KDSItemKitchenStatus.Served, KitchenItemStatusMapper.MapRowStatus(KitchenOrderItemProcessingStatus.Served, false, false));
            Assert.Equal(KDSItemKitchenStatus.Waiting, KitchenItemStatusMapper.MapBumpTargetStatus(KitchenOrderItemProcessingStatus.Idle, true));
        }

        [Fact]
        public void OrderStatusesMapBothWaysAndParseLegacyNames()
        {
            TestHost.NewContext();
            var mapper = new StatusMappingServiceV9();
            // Every order status must survive the round trip through KDSOrderKitchenStatus.
            foreach (KitchenOrderProcessingStatus status in Enum.GetValues(typeof(KitchenOrderProcessingStatus)))
                Assert.Equal(status, mapper.MapToKitchenOrderProcessingStatus(mapper.MapToKDSOrderKitchenStatus(status)));

            Assert.Equal(KitchenOrderProcessingStatus.Processing, mapper.MapToKitchenOrderProcessingStatus(KDSOrderKitchenIndependentStatus.CookingStarted));
            // Legacy numbered names collapse to Processing, null parses as Idle, and an unknown
            // name throws FormatException.
            Assert.Equal(KitchenOrderProcessingStatus.Processing, mapper.ParseProcessingStatus("Processing3"));
            Assert.Equal(KitchenOrderProcessingStatus.Idle, mapper.ParseProcessingStatus(null));
            Assert.Throws<FormatException>(() => mapper.ParseProcessingStatus("Burnt"));

            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new KitchenOrderProcessingStatusConverter(mapper));
            // The converter reads an upper-case legacy name on input but writes the plain enum
            // name, for example "Packed".
            Assert.Equal(KitchenOrderProcessingStatus.Processing, JsonConvert.DeserializeObject<KitchenOrderProcessingStatus>("\"PROCESSING1\"", settings));
            Assert.Equal("\"Packed\"", JsonConvert.SerializeObject(KitchenOrderProcessingStatus.Packed, settings));
        }
    }
}
