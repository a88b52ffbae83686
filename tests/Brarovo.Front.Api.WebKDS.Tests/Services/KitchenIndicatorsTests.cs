/*
 * Tests KitchenIndicatorsService, which turns kitchen order rows into per-screen cook figures:
 * in-progress and overdue counts, completions, on-time share and average cooking time. Its journal
 * lives in KdsSqliteStorage through KitchenIndicatorsJournalStore. The settings define one role
 * that shows indicators and one that does not, plus screens that differ by role and by whether
 * their predicates move K1 rows on. All times are minute offsets from a fixed _now that is passed
 * to Recalculate, so every expected figure can be worked out by hand.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    public class KitchenIndicatorsTests
    {
        private static readonly Guid K1 = Guid.NewGuid(), K2 = Guid.NewGuid(), On = Guid.NewGuid(), Off = Guid.NewGuid();
        private readonly DateTime _now = DateTime.UtcNow;
        private readonly KdsSettingsData _settings;

        public KitchenIndicatorsTests()
        {
            TestHost.NewContext();
            // Both predicates match K1. With bump false the next status is null, so the screen
            // cannot move rows on.
            JObject Screen(string code, Guid? role, bool bump) => new JObject
            {
                ["code"] = code, ["roleGuid"] = role,
                ["properties"] = new JArray(new JObject
                {
                    ["code"] = "mainItemPredicates",
                    ["value"] = new JArray(Predicate(K1.ToString(), "QUEUED", bump ? "COOKING_1" : null), Predicate(K1.ToString(), "COOKING_1", bump ? "COMPLETED" : null))
                })
            };
            _settings = SettingsFrom(new JObject
            {
                ["roles"] = new JArray(
                    new JObject { ["guid"] = On, ["properties"] = new JArray(new JObject { ["code"] = "showCookIndicators", ["value"] = true }) },
                    new JObject { ["guid"] = Off }),
                ["screens"] = new JArray(Screen("S1", On, true), Screen("S2", On, true), Screen("OFF", Off, true), Screen("NOBUMP", On, false), Screen("NOROLE", null, true))
            });
        }

        /// <summary>
        /// Packed status is off and every kitchen counts as having a screen.
        /// </summary>
        private sealed class NoPackedStatus : IRestaurantCacheService
        {
            public Data.Organization.ICurrencySettings Currency => null;
            public bool PackedStatusOnCookingEnabled => false;
            public bool DisplayRelativeNumberOfModifiers => false;
            public bool HasKitchenScreen(Guid kitchenId) => true;
        }

        /// <summary>
        /// Each time argument is a number of minutes before _now, and null leaves that time unset.
        /// Rows belong to kitchen K1 unless another kitchen is given.
        /// </summary>
        private HostKitchenItem Row(KitchenOrderItemProcessingStatus status, int? plannedAgo = null, int? norm = null, int? startedAgo = null, int? completedAgo = null, Guid? kitchen = null) =>
            new HostKitchenItem
            {
                Id = Guid.NewGuid(), ProcessingStatus = status, Kitchen = new HostSection { Id = kitchen ?? K1 },
                EstimatedCookingBeginTime = Ago(plannedAgo), CookingTime = norm.HasValue ? TimeSpan.FromMinutes(norm.Value) : (TimeSpan?)null,
                Processing1BeginTime = Ago(startedAgo), ProcessingCompleteTime = Ago(completedAgo)
            };

        private DateTime? Ago(int? minutes) => minutes.HasValue ? _now.AddMinutes(-minutes.Value) : (DateTime?)null;

        /// <summary>
        /// Each call makes a new service. The restart check depends on a new service seeing what an
        /// earlier one wrote through the journal store.
        /// </summary>
        private KitchenIndicatorsService Service() =>
            new KitchenIndicatorsService(new DefaultKitchenCookingTimeProvider(), new NoPackedStatus(), new KitchenIndicatorsJournalStore(new KdsSqliteStorage()));

        /// <summary>Rows: overdue cook, cook in time with a separate modifier, overdue ready row, on-time and late completions, and rows left out.</summary>
        private List<HostKitchenItem> Rows()
        {
            var inTime = Row(Processing1, 5, 10, 4);
            inTime.Modifiers.Add(new HostKitchenModifier { Id = Guid.NewGuid(), IsSeparate = true, ProcessingStatus = Processing2, Kitchen = new HostSection { Id = K1 } });
            var deleted = Row(Processing1, 20, 10, 18);
            deleted.Deleted = true;
            return new List<HostKitchenItem>
            {
                Row(Processing1, 20, 10, 18), inTime, Row(Idle, 15, 10),
                Row(Processed, 30, 20, 25, 12), Row(Processed, 30, 10, 28, 8), Row(Processed, 60, 10, 50, 20),
                deleted, Row(Processing1, 20, 10, 18, kitchen: K2), Row(Idle)
            };
        }

        /// <summary>
        /// All rows go into one kitchen order.
        /// </summary>
        private Dictionary<string, KitchenIndicatorsDto> Recalculate(KitchenIndicatorsService service, List<HostKitchenItem> rows) =>
            service.Recalculate(new[] { new HostKitchenOrder { Id = Guid.NewGuid(), Items = rows } }, _settings, _now);

        [Fact]
        public void ScreensWhoseRoleShowsIndicatorsGetTheirKitchensFigures()
        {
            var result = Recalculate(Service(), Rows());

            // Only S1 and S2 qualify: OFF's role lacks showCookIndicators, NOBUMP's predicates
            // have no next status, and NOROLE has no role. Both screens show K1, so they share one
            // result object.
            Assert.Equal(new[] { "S1", "S2" }, result.Keys);
            Assert.Same(result["S1"], result["S2"]);
            // Completion times are measured from cooking start to completion. The row started 25
            // minutes ago and done 12 ago took 13 minutes, and the one started 28 ago and done 8
            // ago took 20, giving (13 + 20) / 2 = 16.5 minutes = 990 s. The completion 20 minutes
            // ago is not counted, and one of the two counted completions was on time.
            var dto = result["S1"];
            Assert.Equal(3, dto.InProgress);
            Assert.Equal(2, dto.Overdue);
            Assert.Equal(2, dto.CompletedCount);
            Assert.Equal(1, dto.OnTimeCount);
            Assert.Equal(50d, dto.OnTimePercent);
            Assert.Equal(990d, dto.AverageSeconds);
            Assert.Equal("16:30", dto.AverageFormatted);
        }

        [Fact]
        public void TheJournalDropsReturnedAndDeletedRowsKeepsDeadlinesAndSurvivesARestart()
        {
            var service = Service();
            var rows = Rows();
            Recalculate(service, rows);

            // Reopening the 13-minute row removes it from the journal and puts it back in
            // progress, which leaves only the 20-minute completion and none on time. Shortening
            // the in-time row's norm to one minute checks that its stored deadline is kept.
            rows[3].ProcessingStatus = Processing1;
            rows[3].ProcessingCompleteTime = null;
            rows[1].CookingTime = TimeSpan.FromMinutes(1);
            var dto = Recalculate(service, rows)["S1"];
            Assert.Equal(4, dto.InProgress);
            Assert.Equal(3, dto.Overdue);
            Assert.Equal(1, dto.CompletedCount);
            Assert.Equal(0d, dto.OnTimePercent);
            Assert.Equal("20:00", dto.AverageFormatted);

            // A new service given no rows still reports the journaled completion, so the journal
            // survives a restart.
            Assert.Equal(1, Recalculate(Service(), new List<HostKitchenItem>())["S1"].CompletedCount);

            // Deleting the last completed row clears it from the journal too. With no completions,
            // the percentage and the average are null rather than zero.
            rows[4].Deleted = true;
            dto = Recalculate(service, rows)["S1"];
            Assert.Equal(0, dto.CompletedCount);
            Assert.Null(dto.OnTimePercent);
            Assert.Null(dto.AverageSeconds);
        }
    }
}
