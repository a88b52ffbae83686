/*
 * Deserializes KdsSettingsData from hand-written JSON to check how it reads settings. Queues and
 * roles must end as dictionaries keyed by guid, and screen queue lists must accept several shapes.
 * A screen's view mode is combined with its role's, and role display properties fall back when
 * their values do not fit. Each read starts from a fresh TestHost context.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Models;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    public class SettingsJsonTests
    {
        /// <summary>
        /// Fixed, distinct ids, so the JSON and the assertions can refer to the same role and
        /// queue.
        /// </summary>
        private static readonly Guid RoleGuid = Guid.Parse("11111111-1111-1111-1111-111111111111");
        private static readonly Guid QueueGuid = Guid.Parse("22222222-2222-2222-2222-222222222222");

        private static KdsSettingsData Read(string json)
        {
            TestHost.NewContext();
            return JsonConvert.DeserializeObject<KdsSettingsData>(json);
        }

        [Fact]
        public void ArraysAndObjectsBecomeGuidKeyedDictionaries()
        {
            // Queues given as an array and as an object keyed by guid must both become a
            // dictionary; of the two array entries only Q1 may remain.
            var fromArray = Read($"{{\"queues\":[{{\"guid\":\"{QueueGuid}\",\"code\":\"Q1\"}},{{\"guid\":\"{Guid.Empty}\",\"code\":\"skipped\"}}]}}");
            var fromObject = Read($"{{\"queues\":{{\"{QueueGuid}\":{{\"guid\":\"{QueueGuid}\",\"code\":\"Q1\"}}}}}}");

            Assert.Equal("Q1", Assert.Single(fromArray.Queues).Value.Code);
            Assert.Equal("Q1", fromObject.Queues[QueueGuid].Code);
            // Serializing and reading back keeps the keyed entry, so a saved form reads the same
            // way.
            Assert.Equal("Q1", JsonConvert.DeserializeObject<KdsSettingsData>(JsonConvert.SerializeObject(fromArray)).Queues[QueueGuid].Code);
        }

        [Fact]
        public void ScreenQueueListsTakeGuidsOrObjectsWithAnId()
        {
            var other = Guid.NewGuid();
            // A plain guid string and an object with queueId are both taken; an object whose id is
            // not a guid is dropped.
            var data = Read($"{{\"screens\":[{{\"code\":\"HOT\",\"queuesGuids\":[\"{QueueGuid}\",{{\"queueId\":\"{other}\"}},{{\"id\":\"bad\"}}]}}]}}");

            Assert.Equal(new[] { QueueGuid, other }, data.Screens[0].QueuesGuids);
        }

        [Fact]
        public void ScreenViewModeComesFromTheScreenAndTheRoleOverridesIt()
        {
            // OWN sets dishes itself; ROLE also sets dishes but its role says orders, and the role
            // wins; NONE, with neither, gets Orders.
            var data = Read($@"{{
                ""roles"": [{{ ""guid"": ""{RoleGuid}"", ""code"": ""cook"", ""properties"": [{{ ""code"": ""viewMode"", ""value"": ""orders"" }}] }}],
                ""screens"": [
                    {{ ""code"": ""OWN"", ""properties"": [{{ ""code"": ""viewMode"", ""value"": ""dishes"" }}] }},
                    {{ ""code"": ""ROLE"", ""roleGuid"": ""{RoleGuid}"", ""properties"": [{{ ""code"": ""viewMode"", ""value"": ""dishes"" }}] }},
                    {{ ""code"": ""NONE"" }}
                ]}}");

            Assert.True(data.Screens.Single(s => s.Code == "OWN").IsDishesView);
            Assert.Equal(ScreenViewMode.Orders, data.Screens.Single(s => s.Code == "ROLE").ViewMode);
            Assert.Equal(ScreenViewMode.Orders, data.Screens.Single(s => s.Code == "NONE").ViewMode);
        }

        [Fact]
        public void RoleDisplayPropertiesAreParsedWithFallbacks()
        {
            var data = Read($@"{{""roles"": [{{ ""guid"": ""{RoleGuid}"", ""properties"": [
                {{ ""code"": ""showGuestsCount"", ""value"": 5 }},
                {{ ""code"": ""showComment"", ""value"": ""not a bool"" }},
                {{ ""code"": ""showCookIndicators"", ""value"": true }} ] }}]}}");

            // The 5 is read as 2, and the non-boolean showComment falls back to true.
            var display = data.Roles[RoleGuid].Display;
            Assert.Equal(2, display.ShowGuestsCount);
            Assert.True(display.ShowComment);
            Assert.True(display.ShowCookIndicators);
        }

        [Fact]
        public void OrderStatusPredicatesNeedTheirLicence()
        {
            // orderStatusPredicates is given, yet HasOrderStatusPredicates stays false, while a
            // bool written as the string "True" still parses.
            var data = Read(@"{""screens"": [{ ""code"": ""HOT"", ""properties"": [
                { ""code"": ""orderStatusPredicates"", ""value"": [{ ""status"": ""Idle"" }] },
                { ""code"": ""bumpUnpaidOrders"", ""value"": ""True"" } ] }]}");

            Assert.False(data.Screens[0].HasOrderStatusPredicates);
            Assert.True(data.Screens[0].BumpUnpaidOrders);
        }
    }
}
